// Stand-in for the TelneTix designer program's enums: Workflow.DayOfWeek and
// Workflow.WeekOfMonth, in which the designer stores the days and weeks that a wait point waits
// for (NUM5/NUM6 of the workflow link), and their conversions to System.DayOfWeek.
using System;

namespace TelneTix
{
    /// <summary>
    /// The designer's workflow enums.
    /// </summary>
    public static class Workflow
    {
        /// <summary>
        /// A day of the week, Monday first.
        /// </summary>
        public enum DayOfWeek
        {
            /// <summary>Monday.</summary>
            Monday = 1,
            /// <summary>Tuesday.</summary>
            Tuesday = 2,
            /// <summary>Wednesday.</summary>
            Wednesday = 3,
            /// <summary>Thursday.</summary>
            Thursday = 4,
            /// <summary>Friday.</summary>
            Friday = 5,
            /// <summary>Saturday.</summary>
            Saturday = 6,
            /// <summary>Sunday.</summary>
            Sunday = 7
        }

        /// <summary>
        /// A week of the month.
        /// </summary>
        public enum WeekOfMonth
        {
            /// <summary>The first week.</summary>
            First = 1,
            /// <summary>The second week.</summary>
            Second = 2,
            /// <summary>The third week.</summary>
            Third = 3,
            /// <summary>The fourth week.</summary>
            Fourth = 4,
            /// <summary>The last week.</summary>
            Last = 5
        }
    }

    /// <summary>
    /// Conversions of the designer's enums.
    /// </summary>
    public static class TelneTixExtensions
    {
        /// <summary>
        /// The System.DayOfWeek of a day of the week.
        /// </summary>
        public static System.DayOfWeek ToSystemDayOfWeek(this Workflow.DayOfWeek dayOfWeek)
        {
            if (dayOfWeek < Workflow.DayOfWeek.Monday || dayOfWeek > Workflow.DayOfWeek.Sunday)
            {
                throw new ArgumentOutOfRangeException(nameof(dayOfWeek), dayOfWeek, "Not a day of the week.");
            }
            return (System.DayOfWeek)((int)dayOfWeek % 7);
        }

        /// <summary>
        /// Which day of its kind in the month a week of the month means: 1 to 4, or -1 for the
        /// last one.
        /// </summary>
        public static int ToWeekDayOfItsKind(this Workflow.WeekOfMonth weekOfMonth)
        {
            switch (weekOfMonth)
            {
                case Workflow.WeekOfMonth.First:
                case Workflow.WeekOfMonth.Second:
                case Workflow.WeekOfMonth.Third:
                case Workflow.WeekOfMonth.Fourth:
                    return (int)weekOfMonth;
                case Workflow.WeekOfMonth.Last:
                    return -1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(weekOfMonth), weekOfMonth, "Not a week of the month.");
            }
        }
    }
}
