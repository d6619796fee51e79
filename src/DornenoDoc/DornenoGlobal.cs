using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Conversions and helpers used all over the engine. The conversions of database values are
    /// extension methods as well, so both DornenoGlobal.ConvertNullAndTrim(o) and
    /// o.ConvertNullAndTrim() work.
    /// </summary>
    public static class DornenoGlobal
    {
        /// <summary>
        /// Comparison of a column with each key of a key batch.
        /// </summary>
        public enum FilterQueryOperator
        {
            /// <summary>COLUMN = key (or COLUMN IN (keys)).</summary>
            Equals = 0,
            /// <summary>COLUMN &lt;&gt; key (or COLUMN NOT IN (keys)).</summary>
            NotEquals
        }

        private static readonly IFileSystem s_FileSystem = new DornenoFileSystem();

        #region Conversions

        /// <summary>
        /// The value as a trimmed string; an empty string for null and DBNull.
        /// </summary>
        public static string ConvertNullAndTrim(this object oValue)
        {
            if (oValue == null || oValue == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(oValue, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// The value as a boolean: true for true, a non-zero number and "1", "Y", "J", "YES", "JA"
        /// and "TRUE" (in any case); false for everything else, null and DBNull included.
        /// </summary>
        public static bool ConvertNullToBool(this object oValue)
        {
            if (oValue == null || oValue == DBNull.Value)
            {
                return false;
            }
            if (oValue is bool)
            {
                return (bool)oValue;
            }
            string sValue = ConvertNullAndTrim(oValue).ToUpperInvariant();
            switch (sValue)
            {
                case "1":
                case "Y":
                case "J":
                case "YES":
                case "JA":
                case "TRUE":
                case "-1":
                    return true;
            }
            double dValue;
            return double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue) && dValue != 0;
        }

        /// <summary>
        /// The value as an integer; 0 for null, DBNull and text that is no number. Fractions are
        /// rounded.
        /// </summary>
        public static int ConvertNullToInt32(object oValue)
        {
            return (int)Math.Round(ConvertNullToDouble(oValue));
        }

        /// <summary>
        /// The value as a long integer; 0 for null, DBNull and text that is no number.
        /// </summary>
        public static long ConvertNullToInt64(object oValue)
        {
            return (long)Math.Round(ConvertNullToDouble(oValue));
        }

        /// <summary>
        /// The value as a double; 0 for null, DBNull and text that is no number.
        /// </summary>
        public static double ConvertNullToDouble(object oValue)
        {
            if (oValue == null || oValue == DBNull.Value)
            {
                return 0;
            }
            if (oValue is bool)
            {
                return (bool)oValue ? 1 : 0;
            }
            if (oValue is IConvertible && !(oValue is string) && !(oValue is DateTime) && !(oValue is char))
            {
                return Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
            }
            double dValue;
            string sValue = ConvertNullAndTrim(oValue);
            if (double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                return dValue;
            }
            if (double.TryParse(sValue, NumberStyles.Float, CultureInfo.CurrentCulture, out dValue))
            {
                return dValue;
            }
            return 0;
        }

        /// <summary>
        /// The value as a date; DateTime.MinValue for null, DBNull and text that is no date.
        /// </summary>
        public static DateTime ConvertNullToDate(object oValue)
        {
            if (oValue == null || oValue == DBNull.Value)
            {
                return DateTime.MinValue;
            }
            if (oValue is DateTime)
            {
                return (DateTime)oValue;
            }
            DateTime dtValue;
            string sValue = ConvertNullAndTrim(oValue);
            if (DateTime.TryParse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValue)
                || DateTime.TryParse(sValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out dtValue))
            {
                return dtValue;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The number in a text as an integer; 0 when the text is no number.
        /// </summary>
        public static int ConvertStrToNum(string sValue)
        {
            return ConvertNullToInt32(sValue);
        }

        /// <summary>
        /// A number as text, without trailing zeros, with a point as decimal separator.
        /// </summary>
        public static string ConvertNumToStr(double dValue)
        {
            return dValue.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A numeric value as text; an empty string for null and DBNull.
        /// </summary>
        public static string ConvertNumToStr(object oValue)
        {
            if (oValue == null || oValue == DBNull.Value || ConvertNullAndTrim(oValue).Length == 0)
            {
                return string.Empty;
            }
            return ConvertNumToStr(ConvertNullToDouble(oValue));
        }

        /// <summary>
        /// True when the text is a number.
        /// </summary>
        public static bool IsNumeric(string sValue)
        {
            double dValue;
            return double.TryParse(ConvertNullAndTrim(sValue), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
        }

        /// <summary>
        /// A date in a text (as written in workflow XML); DateTime.MinValue when it is no date.
        /// </summary>
        public static DateTime StringToDate(string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A date as a timestamp text; the current time when no date is given.
        /// </summary>
        public static string TimestampString(DateTime dtDate = default)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The date of a timestamp text.
        /// </summary>
        public static DateTime TimestampToDate(string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the text is a timestamp.
        /// </summary>
        public static bool IsTimestamp(string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Splits a processing time (in days, with the hours as fraction) into days and hours.
        /// </summary>
        public static void GetDaysAndHoursFromProcessingTime(double dProcessingTime, ref int iDays, ref int iHours)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A value of a column as the designer's XML writes it.
        /// </summary>
        public static string Parse(string sColumnName, object oValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Sets a column of a row from the text of the designer, converted to the column's type.
        /// </summary>
        public static void TextValueToDataColumn(string sColumnName, string sValue, DataRow drItem)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Translates a value with a translation list such as "EN[0]=ACTIVE|NL[0]=ACTIEF|": the
        /// value found in one language is given in the target language.
        /// </summary>
        public static string TranslateValue(string sTranslations, string sValue, string sTargetLanguage)
        {
            throw new NotImplementedException("issue #4");
        }

        #endregion

        #region Text, XML and HTML

        /// <summary>
        /// The text with its first letter in upper case.
        /// </summary>
        public static string FirstUpper(string sValue)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            return char.ToUpper(sValue[0]) + sValue.Substring(1);
        }

        /// <summary>
        /// The text with the characters that XML reserves written as entities.
        /// </summary>
        public static string XmlEncode(string sValue)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            return sValue.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// The text of <see cref="XmlEncode"/> back as it was.
        /// </summary>
        public static string XmlDecode(string sValue)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            return sValue.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// The text HTML-encoded.
        /// </summary>
        public static string HtmlEncode(string sValue)
        {
            return System.Web.HttpUtility.HtmlEncode(sValue ?? string.Empty);
        }

        /// <summary>
        /// Makes a text valid as XML content; bEncode XML-encodes it.
        /// </summary>
        public static string CorrectXML(string sValue, bool bEncode)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// XML written the way the former (VB6) program wrote it, so that its CRC is the same.
        /// </summary>
        public static string GetVB6CompatibleXML(string sOuterXml)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// CRC-32 of a text, salted with the name of the licensed company.
        /// </summary>
        public static long XMLCrc32(string sXml, string sCompanyName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Value of an attribute of a node; sDefault when the node or the attribute is missing.
        /// </summary>
        public static string GetAttributeValueFromNode(XmlNode xnNode, string sAttributeName, string sDefault)
        {
            if (xnNode == null || xnNode.Attributes == null)
            {
                return sDefault;
            }
            XmlAttribute xaAttribute = xnNode.Attributes[sAttributeName];
            return xaAttribute == null ? sDefault : xaAttribute.Value;
        }

        /// <summary>
        /// Value of an attribute of a node; empty when the attribute is missing.
        /// </summary>
        public static string GetAttributeValue(ref XmlNode xnNode, string sAttributeName)
        {
            return GetAttributeValueFromNode(xnNode, sAttributeName, string.Empty);
        }

        /// <summary>
        /// Inner text of the node that an XPath selects; empty when it selects none.
        /// </summary>
        public static string GetXmlNodeValue(XmlDocument xdDocument, string sXPath)
        {
            XmlNode xnNode = xdDocument == null ? null : xdDocument.SelectSingleNode(sXPath);
            return xnNode == null ? string.Empty : xnNode.InnerText;
        }

        #endregion

        #region Lists

        /// <summary>
        /// Adds a value to a list text, with sSeparator between the values.
        /// </summary>
        public static void AddStringToList(ref string sList, string sValue, string sSeparator = null)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Adds a field (or another value) to a comma list of fields.
        /// </summary>
        public static void AddFieldToFieldList(ref string sFieldList, string sField)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The values of one column of the first table of a data set as a comma list.
        /// </summary>
        public static string GetStringFromDataSet(this DataSet ds, string sColumn)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A SQL condition that compares a column with each key of a list, split into batches that
        /// the database accepts.
        /// </summary>
        /// <param name="lstKeys">The keys.</param>
        /// <param name="dbType">The database the condition is for.</param>
        /// <param name="bEncodeKeys">The keys are SQL-encoded.</param>
        /// <param name="sColumnName">The column compared.</param>
        /// <param name="eOperator">The comparison.</param>
        /// <param name="sTableAlias">Alias of the table of the column, if any.</param>
        public static string GetFilterQueryFromKeyBatch(List<string> lstKeys, DornenoApp.Db.DbProvider dbType, bool bEncodeKeys, string sColumnName, FilterQueryOperator eOperator = FilterQueryOperator.Equals, string sTableAlias = null)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// A copy of a table with one row per value of a column.
        /// </summary>
        public static DataTable DeduplicateDataTable(string sColumnName, DataTable dtTable, bool bKeepFirst)
        {
            throw new NotImplementedException("issue #4");
        }

        #endregion

        #region Files, paths and environment

        /// <summary>
        /// The file system.
        /// </summary>
        public static IFileSystem FileSystem
        {
            get { return s_FileSystem; }
        }

        /// <summary>
        /// A folder and a file name (or subfolder) joined into one path.
        /// </summary>
        public static string AssemblePath(string sFolder, string sFileName)
        {
            return Path.Combine(sFolder ?? string.Empty, sFileName ?? string.Empty);
        }

        /// <summary>
        /// A base URL and a relative link joined into one URL.
        /// </summary>
        public static string AssembleURL(string sBaseUrl, string sLink)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The text without the characters a folder name may not hold.
        /// </summary>
        public static string StripIlligalDirChars(string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Value of an environment variable; empty when it is not set.
        /// </summary>
        public static string GetEnvironmentVariable(string sName)
        {
            return Environment.GetEnvironmentVariable(sName) ?? string.Empty;
        }

        /// <summary>
        /// True when the program runs in a container.
        /// </summary>
        public static bool RunningInContainer()
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the application runs as the background service.
        /// </summary>
        public static bool RunningOnBackgroundService(App application)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the program runs in test mode.
        /// </summary>
        public static bool TestMode
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// A new unique key: 32 hexadecimal characters.
        /// </summary>
        public static string DornenoGetUID()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        #endregion

        #region Processes and services

        /// <summary>
        /// Starts a named background process (STARTWORKFLOW, CREATEANDLINKPDF,
        /// CREATEITEMANDSTARTWORKFLOW, SendDocumentsDigitally, POSTPONEMENTAUTORESUME) with its
        /// parameters.
        /// </summary>
        /// <returns>True when the process was started.</returns>
        public static bool StartBackgroundProcess(string sProcessName, string sParams, App application, string sUserName, string sItemKey, string sDescription)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Has the PDF conversion server convert the file of an item into a new PDF item.
        /// </summary>
        /// <returns>The result of the conversion.</returns>
        public static string SendCallToConvertToPdf(App dornenoApplication, string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPDF)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Has the PDF conversion server convert the file of an item into a PDF in place, or into
        /// a copy when bCreateCopy is set; bScanPdf has the PDF scanned (OCR).
        /// </summary>
        /// <returns>The result of the conversion.</returns>
        public static string SendCallToConvertToPdf(App dornenoApplication, string sSourceKey, string sTargetFileDesc, string sUserName, bool bCreateCopy, bool bScanPdf, bool bSignPDF)
        {
            throw new NotImplementedException("issue #8");
        }

        #endregion
    }
}
