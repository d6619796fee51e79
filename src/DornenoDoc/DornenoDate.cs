using System;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A date written and read in the formats of the application's languages.
    /// </summary>
    public class DornenoDate
    {
        private readonly DateTime m_dtDate;

        /// <summary>
        /// Creates the date.
        /// </summary>
        public DornenoDate(DateTime dtDate)
        {
            m_dtDate = dtDate;
        }

        /// <summary>
        /// The date as text in a language, with or without its time.
        /// </summary>
        public string ToString(string sLanguage, bool bIncludeTime)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the date has a time of day other than midnight.
        /// </summary>
        public static bool HasTimePart(DateTime dtDate)
        {
            return dtDate.TimeOfDay != TimeSpan.Zero;
        }

        /// <summary>
        /// The date in a value (a date, or a text in one of the application's formats);
        /// DateTime.MinValue when it holds no date.
        /// </summary>
        public static DateTime StringToDate(object oValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The date in a value; bInvalidDate tells that the value was given but holds no date.
        /// </summary>
        public static DateTime StringToDate(object oValue, ref bool bInvalidDate)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A date in the custom (long) format of a language, with or without its time.
        /// </summary>
        public static string CustomDateFormat(DateTime dtDate, string sLanguage, bool bIncludeTime)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A date in the format of a language.
        /// </summary>
        /// <param name="dtDate">The date.</param>
        /// <param name="bLongDate">Write the month as a name.</param>
        /// <param name="bIncludeTime">Write the time.</param>
        /// <param name="sLanguage">The language.</param>
        /// <param name="bIncludeSeconds">Write the seconds of the time.</param>
        public static string DateFormat(DateTime dtDate, bool bLongDate, bool bIncludeTime, string sLanguage, bool bIncludeSeconds)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
