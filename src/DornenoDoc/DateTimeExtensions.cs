using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Date arithmetic on DateTime.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The date iDays days earlier; bUseWeekDays counts work days only.
        /// </summary>
        public static DateTime SubtractDays(this DateTime dtDate, int iDays, bool bUseWeekDays, App app)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The next date after dtStartDate that falls on a day of the week.
        /// </summary>
        public static DateTime GetNextDateForDay(this DateTime dtStartDate, DayOfWeek dayOfWeek)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the date is the iWeekDayOfItsKind-th day of its kind (for example the second
        /// Tuesday) in its month; -1 stands for the last one.
        /// </summary>
        public static bool IsMatchingWeekDayInMonth(this DateTime dtDate, DayOfWeek dayOfWeek, int iWeekDayOfItsKind)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
