using System;
using System.Globalization;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A date written and read in the formats of the application's languages: NL writes
    /// dd-MM-yyyy (long: d MMMM yyyy in Dutch), EN writes MM/dd/yyyy (long: MMMM d, yyyy); the time
    /// is HH:mm (HH:mm:ss with seconds).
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
            return DateFormat(m_dtDate, false, bIncludeTime, sLanguage, false);
        }

        /// <summary>
        /// True when the date has a time of day other than midnight.
        /// </summary>
        public static bool HasTimePart(DateTime dtDate)
        {
            return dtDate.TimeOfDay != TimeSpan.Zero;
        }

        /// <summary>
        /// The date in a value (a date, or a text in one of the application's formats, an item
        /// timestamp or a database date); DateTime.MinValue when it holds no date.
        /// </summary>
        public static DateTime StringToDate(object oValue)
        {
            return DornenoGlobal.ConvertNullToDate(oValue);
        }

        /// <summary>
        /// The date in a value; bInvalidDate tells that the value was given but holds no date.
        /// </summary>
        public static DateTime StringToDate(object oValue, ref bool bInvalidDate)
        {
            DateTime dtDate = StringToDate(oValue);
            bInvalidDate = dtDate == DateTime.MinValue && DornenoGlobal.ConvertNullAndTrim(oValue).Length > 0;
            return dtDate;
        }

        /// <summary>
        /// A date in the custom (long) format of a language, with or without its time.
        /// </summary>
        public static string CustomDateFormat(DateTime dtDate, string sLanguage, bool bIncludeTime)
        {
            return DateFormat(dtDate, true, bIncludeTime, sLanguage, false);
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
            bool bDutch = string.Compare(sLanguage, "NL", true) == 0;
            string sFormat;
            if (bLongDate)
            {
                sFormat = bDutch ? "d MMMM yyyy" : "MMMM d, yyyy";
            }
            else
            {
                sFormat = bDutch ? "dd-MM-yyyy" : "MM/dd/yyyy";
            }
            if (bIncludeTime)
            {
                sFormat += bIncludeSeconds ? " HH:mm:ss" : " HH:mm";
            }
            return dtDate.ToString(sFormat, bDutch ? CultureInfo.GetCultureInfo("nl-NL") : CultureInfo.GetCultureInfo("en-US"));
        }
    }
}
