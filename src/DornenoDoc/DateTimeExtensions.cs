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
        /// The date iDays days earlier; bUseWeekDays counts work days only (Saturday and Sunday
        /// are skipped).
        /// </summary>
        public static DateTime SubtractDays(this DateTime dtDate, int iDays, bool bUseWeekDays, App app)
        {
            if (bUseWeekDays)
            {
                return new DornenoMacro(app).AddWorkdaysMath(dtDate, -iDays);
            }
            return dtDate.AddDays(-iDays);
        }

        /// <summary>
        /// The next date after dtStartDate (at midnight) that falls on a day of the week: a start
        /// on that day gives the same day a week later.
        /// </summary>
        public static DateTime GetNextDateForDay(this DateTime dtStartDate, DayOfWeek dayOfWeek)
        {
            int iDays = ((int)dayOfWeek - (int)dtStartDate.DayOfWeek + 7) % 7;
            return dtStartDate.Date.AddDays(iDays == 0 ? 7 : iDays);
        }

        /// <summary>
        /// True when the date is the iWeekDayOfItsKind-th day of its kind (for example the second
        /// Tuesday) in its month; -1 stands for the last one.
        /// </summary>
        public static bool IsMatchingWeekDayInMonth(this DateTime dtDate, DayOfWeek dayOfWeek, int iWeekDayOfItsKind)
        {
            if (dtDate.DayOfWeek != dayOfWeek)
            {
                return false;
            }
            if (iWeekDayOfItsKind == -1)
            {
                return dtDate.Day + 7 > DateTime.DaysInMonth(dtDate.Year, dtDate.Month);
            }
            return (dtDate.Day - 1) / 7 + 1 == iWeekDayOfItsKind;
        }
    }
}
