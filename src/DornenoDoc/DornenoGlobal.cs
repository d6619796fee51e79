using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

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
            Equals = 0
        }

        /// <summary>The format of an item timestamp (ITEM_TIMESTAMP, <see cref="TimestampString"/>).</summary>
        internal const string C_TIMESTAMP_FORMAT = "yyyyMMddHHmmssfff";

        /// <summary>The most keys one IN list holds (Oracle's limit).</summary>
        private const int C_KEY_BATCH_SIZE = 1000;

        /// <summary>The characters a folder name may not hold on any system the program runs on.</summary>
        private const string C_ILLEGAL_DIR_CHARS = "\\/:*?\"<>|";

        /// <summary>The background processes <see cref="StartBackgroundProcess"/> runs.</summary>
        private static readonly string[] s_asBackgroundProcesses = { "STARTWORKFLOW", "CREATEANDLINKPDF", "CREATEITEMANDSTARTWORKFLOW", "SendDocumentsDigitally", "POSTPONEMENTAUTORESUME" };

        private static readonly IFileSystem s_FileSystem = new DornenoFileSystem();

        /// <summary>The background processes started and not yet seen finished.</summary>
        private static readonly List<Task> s_lstBackgroundProcesses = new List<Task>();

        /// <summary>The applications of the background processes, with their process names.</summary>
        private static readonly ConditionalWeakTable<App, string> s_BackgroundApps = new ConditionalWeakTable<App, string>();

        /// <summary>The CRC-32 value of each byte (<see cref="XMLCrc32"/>).</summary>
        private static readonly uint[] s_auCrc32Table = CreateCrc32Table();

        /// <summary>One entry LANGUAGE[index]=value of a translation list (<see cref="TranslateValue"/>).</summary>
        private static readonly Regex s_rxTranslation = new Regex(@"([A-Za-z]{2})\[(\d+)\]=(.*?)(?=\||[A-Za-z]{2}\[\d+\]=|$)", RegexOptions.Compiled);

        /// <summary>The Dutch date formats a date text may have (the NL format of <see cref="DornenoDate"/>).</summary>
        private static readonly string[] s_asDutchDateFormats = { "d-M-yyyy", "d-M-yyyy H:mm", "d-M-yyyy H:mm:ss" };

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
        /// dropped: a duration of 2.5 days is 2 days (and 0.5 * 24 = 12 hours, as
        /// ODornenoItemWFLinkInstance reads it).
        /// </summary>
        public static int ConvertNullToInt32(object oValue)
        {
            return (int)Math.Truncate(ConvertNullToDouble(oValue));
        }

        /// <summary>
        /// The value as a long integer; 0 for null, DBNull and text that is no number. Fractions
        /// are dropped.
        /// </summary>
        public static long ConvertNullToInt64(object oValue)
        {
            return (long)Math.Truncate(ConvertNullToDouble(oValue));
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
            return TryParseDate(ConvertNullAndTrim(oValue), out dtValue) ? dtValue : DateTime.MinValue;
        }

        /// <summary>
        /// Reads a date from a text: an item timestamp (<see cref="C_TIMESTAMP_FORMAT"/>), a Dutch
        /// date (d-M-yyyy, with or without H:mm[:ss]), or what the invariant culture reads (the
        /// database's yyyy-MM-dd HH:mm:ss, ISO 8601, and M/d/yyyy as ConvertNullAndTrim writes a
        /// date).
        /// </summary>
        internal static bool TryParseDate(string sValue, out DateTime dtValue)
        {
            dtValue = DateTime.MinValue;
            if (string.IsNullOrEmpty(sValue))
            {
                return false;
            }
            sValue = sValue.Trim();
            if (IsTimestamp(sValue))
            {
                dtValue = DateTime.ParseExact(sValue, C_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                return true;
            }
            return DateTime.TryParseExact(sValue, s_asDutchDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dtValue)
                || DateTime.TryParse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dtValue);
        }

        /// <summary>
        /// The number in a text, fraction included; 0 when the text is no number.
        /// </summary>
        public static double ConvertStrToNum(string sValue)
        {
            return ConvertNullToDouble(sValue);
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
            return ConvertNullToDate(sValue);
        }

        /// <summary>
        /// A date as a timestamp text; the current time when no date is given.
        /// </summary>
        public static string TimestampString(DateTime dtDate = default)
        {
            return (dtDate == default(DateTime) ? DateTime.Now : dtDate).ToString(C_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The date of a timestamp text; DateTime.MinValue when the text is no timestamp.
        /// </summary>
        public static DateTime TimestampToDate(string sValue)
        {
            return IsTimestamp(sValue) ? DateTime.ParseExact(sValue, C_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture) : DateTime.MinValue;
        }

        /// <summary>
        /// True when the text is a timestamp.
        /// </summary>
        public static bool IsTimestamp(string sValue)
        {
            DateTime dtValue;
            return sValue != null && sValue.Length == C_TIMESTAMP_FORMAT.Length
                && DateTime.TryParseExact(sValue, C_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValue);
        }

        /// <summary>
        /// Splits a processing time (in days, with the hours as fraction) into days and hours.
        /// </summary>
        public static void GetDaysAndHoursFromProcessingTime(double dProcessingTime, ref int iDays, ref int iHours)
        {
            // The fraction is a part of a day of 24 hours: 2.5 is 2 days and 12 hours.
            iDays = (int)Math.Truncate(dProcessingTime);
            iHours = (int)Math.Round((dProcessingTime - iDays) * 24);
        }

        /// <summary>
        /// A value of a column as the designer's XML writes it.
        /// </summary>
        public static string Parse(string sColumnName, object oValue)
        {
            if (oValue == null || oValue == DBNull.Value)
            {
                return string.Empty;
            }
            if (oValue is DateTime)
            {
                return ((DateTime)oValue).ToString(C_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
            }
            if (oValue is bool)
            {
                return (bool)oValue ? "1" : "0";
            }
            if (oValue is IConvertible && !(oValue is string) && !(oValue is char))
            {
                return ConvertNumToStr(oValue);
            }
            return Convert.ToString(oValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets a column of a row from the text of the designer, converted to the column's type.
        /// </summary>
        public static void TextValueToDataColumn(string sColumnName, string sValue, DataRow drItem)
        {
            Type tColumn = drItem.Table.Columns[sColumnName].DataType;
            if (string.IsNullOrEmpty(sValue))
            {
                drItem[sColumnName] = DBNull.Value;
            }
            else if (tColumn == typeof(DateTime))
            {
                DateTime dtValue = ConvertNullToDate(sValue);
                drItem[sColumnName] = dtValue == DateTime.MinValue ? (object)DBNull.Value : dtValue;
            }
            else if (tColumn == typeof(bool))
            {
                drItem[sColumnName] = ConvertNullToBool(sValue);
            }
            else if (tColumn == typeof(string) || tColumn == typeof(object))
            {
                drItem[sColumnName] = sValue;
            }
            else
            {
                drItem[sColumnName] = Convert.ChangeType(ConvertNullToDouble(sValue), tColumn, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Translates a value with a translation list such as "EN[0]=ACTIVE|NL[0]=ACTIEF|": the
        /// value found in one language is given in the target language.
        /// </summary>
        public static string TranslateValue(string sTranslations, string sValue, string sTargetLanguage)
        {
            if (string.IsNullOrEmpty(sTranslations) || string.IsNullOrEmpty(sValue) || string.IsNullOrEmpty(sTargetLanguage))
            {
                return sValue;
            }
            // An entry ends at its '|' or where the next LANGUAGE[n]= begins, so a list with a
            // missing '|' ("EN[3]=FORWARDEDNL[0]=ACTIEF") still reads.
            MatchCollection mcEntries = s_rxTranslation.Matches(sTranslations);
            string sIndex = null;
            foreach (Match mEntry in mcEntries)
            {
                if (string.Compare(mEntry.Groups[3].Value.Trim(), sValue.Trim(), true) == 0)
                {
                    sIndex = mEntry.Groups[2].Value;
                    break;
                }
            }
            if (sIndex != null)
            {
                foreach (Match mEntry in mcEntries)
                {
                    if (string.Compare(mEntry.Groups[1].Value, sTargetLanguage.Trim(), true) == 0 && mEntry.Groups[2].Value == sIndex)
                    {
                        return mEntry.Groups[3].Value;
                    }
                }
            }
            return sValue;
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
        /// Makes a text valid as XML content that its writer encodes (bEncode), as the designer's
        /// DataSet is written: the characters that XML 1.0 cannot hold are dropped, the rest stays.
        /// </summary>
        public static string CorrectXML(string sValue, bool bEncode)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            StringBuilder sbValue = new StringBuilder(sValue.Length);
            foreach (char cValue in sValue)
            {
                // Only the characters that XML 1.0 allows are kept.
                if (cValue == '\t' || cValue == '\n' || cValue == '\r' || (cValue >= ' ' && cValue != '\uFFFE' && cValue != '\uFFFF'))
                {
                    sbValue.Append(cValue);
                }
            }
            return sbValue.ToString();
        }

        /// <summary>
        /// XML written the way the former (VB6) program wrote it, so that its CRC is the same.
        /// </summary>
        public static string GetVB6CompatibleXML(string sOuterXml)
        {
            if (string.IsNullOrEmpty(sOuterXml))
            {
                return string.Empty;
            }
            // The former program closed an empty element as <name/>, where .NET writes
            // <name />; text and attribute values cannot hold " />", because '>' and '<' in them
            // are written as entities.
            return sOuterXml.Replace(" />", "/>");
        }

        /// <summary>
        /// CRC-32 of a text, salted with the name of the licensed company.
        /// </summary>
        public static long XMLCrc32(string sXml, string sCompanyName)
        {
            uint uCrc = 0xFFFFFFFF;
            uCrc = UpdateCrc32(uCrc, Encoding.UTF8.GetBytes(sCompanyName ?? string.Empty));
            uCrc = UpdateCrc32(uCrc, Encoding.UTF8.GetBytes(sXml ?? string.Empty));
            return uCrc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Runs bytes through the CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).
        /// </summary>
        private static uint UpdateCrc32(uint uCrc, byte[] abData)
        {
            foreach (byte bData in abData)
            {
                uCrc = s_auCrc32Table[(uCrc ^ bData) & 0xFF] ^ (uCrc >> 8);
            }
            return uCrc;
        }

        /// <summary>
        /// The CRC-32 value of each byte.
        /// </summary>
        private static uint[] CreateCrc32Table()
        {
            uint[] auTable = new uint[256];
            for (uint uByte = 0; uByte < 256; uByte++)
            {
                uint uCrc = uByte;
                for (int iBit = 0; iBit < 8; iBit++)
                {
                    uCrc = (uCrc & 1) != 0 ? 0xEDB88320 ^ (uCrc >> 1) : uCrc >> 1;
                }
                auTable[uByte] = uCrc;
            }
            return auTable;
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
        /// Adds a value to a list text, with sSeparator (a comma when none is given) between the
        /// values. An empty value adds nothing.
        /// </summary>
        public static void AddStringToList(ref string sList, string sValue, string sSeparator = null)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return;
            }
            if (string.IsNullOrEmpty(sList))
            {
                sList = sValue;
            }
            else
            {
                sList = sList + (sSeparator ?? ",") + sValue;
            }
        }

        /// <summary>
        /// Adds a field (or another value) to a comma list of fields, as for an SQL IN list.
        /// </summary>
        public static void AddFieldToFieldList(ref string sFieldList, string sField)
        {
            AddStringToList(ref sFieldList, sField, ",");
        }

        /// <summary>
        /// The non-empty values of one column of the first table of a data set as a '|' list.
        /// </summary>
        public static string GetStringFromDataSet(this DataSet ds, string sColumn)
        {
            string sList = string.Empty;
            if (ds != null && ds.Tables.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    AddStringToList(ref sList, ConvertNullAndTrim(dr[sColumn]), "|");
                }
            }
            return sList;
        }

        /// <summary>
        /// A SQL condition that the column is one of the keys of a list, split into batches that
        /// the database accepts.
        /// </summary>
        /// <param name="lstKeys">The keys.</param>
        /// <param name="dbType">The database the condition is for.</param>
        /// <param name="bEncodeKeys">The keys are SQL-encoded.</param>
        /// <param name="sColumnName">The column compared.</param>
        /// <param name="eOperator">The comparison: equals.</param>
        /// <param name="sTableAlias">Alias of the table of the column; the callers give none.</param>
        public static string GetFilterQueryFromKeyBatch(List<string> lstKeys, DornenoApp.Db.DbProvider dbType, bool bEncodeKeys, string sColumnName, FilterQueryOperator eOperator = FilterQueryOperator.Equals, string sTableAlias = null)
        {
            if (lstKeys == null || lstKeys.Count == 0)
            {
                // No key: nothing equals one.
                return "1=0";
            }
            List<string> lstConditions = new List<string>();
            for (int iStart = 0; iStart < lstKeys.Count; iStart += C_KEY_BATCH_SIZE)
            {
                List<string> lstBatch = new List<string>();
                for (int i = iStart; i < Math.Min(iStart + C_KEY_BATCH_SIZE, lstKeys.Count); i++)
                {
                    lstBatch.Add(bEncodeKeys ? SqlEncodeKey(lstKeys[i], dbType) : lstKeys[i]);
                }
                lstConditions.Add(sColumnName + " IN (" + string.Join(",", lstBatch) + ")");
            }
            return "(" + string.Join(" OR ", lstConditions) + ")";
        }

        /// <summary>
        /// A key as an SQL string literal of the database.
        /// </summary>
        private static string SqlEncodeKey(string sKey, DornenoApp.Db.DbProvider dbType)
        {
            string sEncoded = (sKey ?? string.Empty).Replace("'", "''");
            if (dbType == DornenoApp.Db.DbProvider.MySql)
            {
                // MySQL reads a backslash as an escape character in a literal.
                sEncoded = sEncoded.Replace("\\", "\\\\");
            }
            return "'" + sEncoded + "'";
        }

        /// <summary>
        /// A copy of a table with one row per value of a column: the first row of each value when
        /// bKeepFirst is set, else the last.
        /// </summary>
        public static DataTable DeduplicateDataTable(string sColumnName, DataTable dtTable, bool bKeepFirst)
        {
            if (dtTable == null)
            {
                return null;
            }
            DataTable dtResult = dtTable.Clone();
            Dictionary<string, DataRow> dicRows = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            List<string> lstValues = new List<string>();
            foreach (DataRow dr in dtTable.Rows)
            {
                string sValue = ConvertNullAndTrim(dr[sColumnName]);
                if (!dicRows.ContainsKey(sValue))
                {
                    lstValues.Add(sValue);
                    dicRows[sValue] = dr;
                }
                else if (!bKeepFirst)
                {
                    dicRows[sValue] = dr;
                }
            }
            foreach (string sValue in lstValues)
            {
                dtResult.ImportRow(dicRows[sValue]);
            }
            return dtResult;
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
            sBaseUrl = sBaseUrl ?? string.Empty;
            sLink = sLink ?? string.Empty;
            if (sBaseUrl.Length == 0 || sLink.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || sLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return sLink;
            }
            if (sLink.Length == 0)
            {
                return sBaseUrl;
            }
            return sBaseUrl.TrimEnd('/') + "/" + sLink.TrimStart('/');
        }

        /// <summary>
        /// The text without the characters a folder name may not hold.
        /// </summary>
        public static string StripIlligalDirChars(string sValue)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            StringBuilder sbValue = new StringBuilder(sValue.Length);
            foreach (char cValue in sValue)
            {
                if (cValue >= ' ' && C_ILLEGAL_DIR_CHARS.IndexOf(cValue) < 0 && Array.IndexOf(Path.GetInvalidFileNameChars(), cValue) < 0)
                {
                    sbValue.Append(cValue);
                }
            }
            return sbValue.ToString();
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
            // The .NET container images set DOTNET_RUNNING_IN_CONTAINER=true.
            return string.Compare(GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", true) == 0;
        }

        /// <summary>
        /// True when the application is the application of a background process that
        /// <see cref="StartBackgroundProcess"/> started.
        /// </summary>
        public static bool RunningOnBackgroundService(App application)
        {
            string sProcessName;
            return application != null && s_BackgroundApps.TryGetValue(application, out sProcessName);
        }

        /// <summary>
        /// True when the program runs in test mode: a completed activity of a case then goes
        /// through the case handling even when the case has no case type. Off unless set.
        /// </summary>
        public static bool TestMode { get; set; }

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
            if (application == null || Array.FindIndex(s_asBackgroundProcesses, s => string.Compare(s, sProcessName, true) == 0) < 0)
            {
                Trace.WriteLine("Unknown background process: " + sProcessName, "WARNING");
                return false;
            }
            // The process runs as the given user, else as the caller's user; the automatic resume
            // runs as itself.
            string sSettingsFile = application.Config.SettingsFile;
            if (string.IsNullOrEmpty(sUserName) && application.User != null)
            {
                sUserName = application.User.UserName;
            }
            Task tProcess = Task.Factory.StartNew(() => RunBackgroundProcess(sProcessName, sParams, sSettingsFile, sUserName),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            lock (s_lstBackgroundProcesses)
            {
                s_lstBackgroundProcesses.Add(tProcess);
            }
            Trace.WriteLine("Started background process " + sProcessName + " (" + sParams + ") for item " + sItemKey + ": " + sDescription);
            return true;
        }

        /// <summary>
        /// Waits until every background process started so far, and every process these start,
        /// has finished.
        /// </summary>
        /// <returns>False when processes still run after the timeout.</returns>
        public static bool WaitForBackgroundProcesses(TimeSpan tsTimeout)
        {
            DateTime dtUntil = DateTime.Now.Add(tsTimeout);
            while (true)
            {
                Task[] atRunning;
                lock (s_lstBackgroundProcesses)
                {
                    s_lstBackgroundProcesses.RemoveAll(t => t.IsCompleted);
                    atRunning = s_lstBackgroundProcesses.ToArray();
                }
                if (atRunning.Length == 0)
                {
                    return true;
                }
                TimeSpan tsLeft = dtUntil - DateTime.Now;
                if (tsLeft <= TimeSpan.Zero || !Task.WaitAll(atRunning, tsLeft))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs a background process with an application of its own (its id is the process name,
        /// over the caller's settings file) through the code that does its work. Errors are traced.
        /// </summary>
        private static void RunBackgroundProcess(string sProcessName, string sParams, string sSettingsFile, string sUserName)
        {
            try
            {
                App app = new App(sProcessName, sSettingsFile);
                s_BackgroundApps.Add(app, sProcessName);
                if (string.Compare(sProcessName, "POSTPONEMENTAUTORESUME", true) == 0)
                {
                    app.User = new DornenoUser(app, sProcessName);
                }
                else if (!string.IsNullOrEmpty(sUserName))
                {
                    app.User = new DornenoUser(app, sUserName);
                }
                switch (sProcessName.ToUpperInvariant())
                {
                    case "STARTWORKFLOW":
                        StartWorkflow(app, sParams);
                        break;
                    case "CREATEITEMANDSTARTWORKFLOW":
                        string[] asParams = (sParams ?? string.Empty).Split('|');
                        Array.Resize(ref asParams, Math.Max(asParams.Length, 5));
                        if (!new DefaultComputerAction(app, true).CreateItemAndStartWorkflow(asParams[0] ?? string.Empty, asParams[1] ?? string.Empty, asParams[2] ?? string.Empty, asParams[3] ?? string.Empty, asParams[4] ?? string.Empty))
                        {
                            Trace.WriteLine("CREATEITEMANDSTARTWORKFLOW did not create the item: " + sParams, "WARNING");
                        }
                        break;
                    case "CREATEANDLINKPDF":
                        IDornenoItem diDocument = DornenoItem.DornenoItem.GetIDornenoItemFromKey(GetProcessParameters(sParams)["DMDKEY"], app);
                        new DornenoItems.DecisionMakingPDF(app).CreateandLinkPdf(diDocument);
                        break;
                    case "SENDDOCUMENTSDIGITALLY":
                        SendDocumentsDigitally(app, sParams);
                        break;
                    case "POSTPONEMENTAUTORESUME":
                        ResumePostponements(app);
                        break;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// STARTWORKFLOW "mainKey|workflowKey[|FromCreateNewItemAndStartWorkflow]": links the
        /// workflow to the main item synchronously.
        /// </summary>
        private static void StartWorkflow(App app, string sParams)
        {
            string[] asParams = sParams.Split('|');
            IDornenoItem diMainItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(asParams[0], app);
            DornenoItems.ODornenoItemWorkFlow diWorkflow = DornenoItem.DornenoItem.GetIDornenoItemFromKey(asParams[1], app, "WORKFLOW") as DornenoItems.ODornenoItemWorkFlow;
            if (diMainItem == null || diWorkflow == null)
            {
                Trace.WriteLine("STARTWORKFLOW: no main item or workflow: " + sParams, "WARNING");
                return;
            }
            if (asParams.Length > 2 && string.Compare(asParams[2], "FromCreateNewItemAndStartWorkflow", true) == 0)
            {
                ((IDictionary)diMainItem.DisplayContext)["IsFromCreateNewItemAndStartWorkflow"] = true;
            }
            WorkFlow.WorkflowLinkError eError;
            if (diWorkflow.AddInstanceToItem(diMainItem, out eError, WorkFlow.DefaultWorklowASyncSettings.Synchronous) == null)
            {
                Trace.WriteLine("STARTWORKFLOW: the workflow was not linked (" + eError + "): " + sParams, "WARNING");
            }
        }

        /// <summary>
        /// SendDocumentsDigitally: mails the file (FILES, a <see cref="SendDigitallyFile"/> in JSON)
        /// of the main item (MainItemKey), attached, to the e-mail address of the address item (ADDRESSES).
        /// </summary>
        private static void SendDocumentsDigitally(App app, string sParams)
        {
            Dictionary<string, string> dicParams = GetProcessParameters(sParams);
            IDornenoItem diMainItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(dicParams["MainItemKey"], app);
            IDornenoItem diAddress = DornenoItem.DornenoItem.GetIDornenoItemFromKey(dicParams["ADDRESSES"], app);
            SendDigitallyFile sdFile = Newtonsoft.Json.JsonConvert.DeserializeObject<SendDigitallyFile>(dicParams["FILES"]);
            string sTo = diAddress == null ? string.Empty : ConvertNullAndTrim(diAddress.ItemDataRow["EMAIL1"]);
            if (diMainItem == null || sTo.Length == 0 || sdFile == null)
            {
                Trace.WriteLine("SendDocumentsDigitally: no item, address or file: " + sParams, "WARNING");
                return;
            }
            IDornenoItemBlob diFile = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sdFile.FileKey, app, "BLOB") as IDornenoItemBlob;
            if (diFile == null || !diFile.FileExists)
            {
                Trace.WriteLine("SendDocumentsDigitally: no file to send: " + sParams, "WARNING");
                return;
            }
            Email.SendEmailParameter sendEmailParameter = new Email.SendEmailParameter
            {
                To = sTo,
                From = app.Email.DornenoMailBoxAddress(),
                Subject = ConvertNullAndTrim(diMainItem.ItemDataRow["SUBJECT1"]),
                HtmlBodyText = HtmlEncode(sdFile.FileName)
            };
            sendEmailParameter.Attachments.Add(diFile.FilePath);
            app.Email.SendEmail(sendEmailParameter);
        }

        /// <summary>
        /// POSTPONEMENTAUTORESUME: resumes the activities whose postponement is to end by itself
        /// (AUTORESUME) and whose expected end date has come.
        /// </summary>
        private static void ResumePostponements(App app)
        {
            string sQuery = "SELECT WFLINKINSTANCE_KEY, ITEM_KEY FROM POSTPONEMENT WHERE ENDDATE IS NULL AND AUTORESUME=1 AND EXPECTED_ENDDATE <= @now";
            foreach (DataRow dr in app.DataConn.GetDataTable(sQuery, DornenoApp.Db.Index.Postponement, "POSTPONEMENT", "@now", DateTime.Now).Rows)
            {
                IDornenoPostponement postponement = (IDornenoPostponement)DornenoObjectManager.InstantiatePluggableObject(typeof(IDornenoPostponement));
                postponement.Application = app;
                postponement.WFLinkInstanceKey = ConvertNullAndTrim(dr["WFLINKINSTANCE_KEY"]);
                postponement.MainItemKey = ConvertNullAndTrim(dr["ITEM_KEY"]);
                if (!postponement.Resume())
                {
                    Trace.WriteLine("POSTPONEMENTAUTORESUME: activity " + postponement.WFLinkInstanceKey + " was not resumed", "WARNING");
                }
            }
        }

        /// <summary>
        /// The KEY and VALUE of each PARAMETER of a "&lt;PARAMETERS&gt;&lt;PARAMETER KEY='..'
        /// VALUE='..'/&gt;...&lt;/PARAMETERS&gt;" text.
        /// </summary>
        private static Dictionary<string, string> GetProcessParameters(string sParams)
        {
            Dictionary<string, string> dicParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XmlDocument xdParams = new XmlDocument();
            xdParams.XmlResolver = null;
            xdParams.LoadXml(sParams);
            foreach (XmlNode xnParam in xdParams.SelectNodes("/PARAMETERS/PARAMETER"))
            {
                dicParams[GetAttributeValueFromNode(xnParam, "KEY", string.Empty)] = GetAttributeValueFromNode(xnParam, "VALUE", string.Empty);
            }
            return dicParams;
        }

        /// <summary>
        /// Has the PDF conversion server convert the file of an item into a new PDF item (a copy,
        /// see the other form).
        /// </summary>
        /// <returns>The key of the PDF file (BLOB); empty when there was no conversion.</returns>
        public static string SendCallToConvertToPdf(App dornenoApplication, string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPDF)
        {
            return SendCallToConvertToPdf(dornenoApplication, sSourceKey, sTargetFileDesc, sUserName, true, false, bSignPDF);
        }

        /// <summary>
        /// Has the PDF conversion server (Config.PdfConversionUrl: it is posted the file and
        /// answers with it as PDF) convert the file of an item (the source when it is a BLOB, else
        /// the first stored file of the source item) into a PDF in place (a new version of the
        /// file, named .pdf), or into a copy (a new BLOB of the item, made by sUserName) when
        /// bCreateCopy is set; sTargetFileDesc is the title of the PDF, bScanPdf has the PDF
        /// scanned (OCR) and bSignPDF signed.
        /// </summary>
        /// <returns>The key of the PDF file (BLOB); empty when there was no conversion.</returns>
        public static string SendCallToConvertToPdf(App dornenoApplication, string sSourceKey, string sTargetFileDesc, string sUserName, bool bCreateCopy, bool bScanPdf, bool bSignPDF)
        {
            string sResult = string.Empty;
            string sTempFolder = Path.Combine(dornenoApplication.Config.TempPath, DornenoGetUID());
            try
            {
                IDornenoItemBlob diSource = null;
                string[] asBlobKeys = string.Compare(dornenoApplication.Item.GetItemType(sSourceKey), "BLOB", true) == 0 ? new string[] { sSourceKey }
                    : new DornenoItem.DornenoItem(sSourceKey, dornenoApplication).GetRelItemKeys("BLOB", string.Empty, true);
                foreach (string sBlobKey in asBlobKeys)
                {
                    diSource = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sBlobKey, dornenoApplication, "BLOB") as IDornenoItemBlob;
                    if (diSource != null && diSource.FileExists)
                    {
                        break;
                    }
                    diSource = null;
                }
                if (diSource == null)
                {
                    Trace.WriteLine("SendCallToConvertToPdf: no file to convert for " + sSourceKey, "WARNING");
                    return sResult;
                }

                string sUrl = dornenoApplication.Config.PdfConversionUrl + "?file=" + Uri.EscapeDataString(diSource.FileName) + "&sign=" + (bSignPDF ? "1" : "0") + "&scan=" + (bScanPdf ? "1" : "0");
                byte[] abPdf;
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    abPdf = client.UploadData(sUrl, "POST", File.ReadAllBytes(diSource.FilePath));
                }
                string sPdfName = Path.GetFileNameWithoutExtension(diSource.FileName) + ".pdf";
                string sPdfFile = Path.Combine(sTempFolder, sPdfName);
                Directory.CreateDirectory(sTempFolder);
                File.WriteAllBytes(sPdfFile, abPdf);

                IDornenoItemBlob diPdf = diSource;
                if (bCreateCopy)
                {
                    diPdf = new DornenoItemBlob { Application = dornenoApplication };
                    diPdf.NewItem(diSource.ParentItem, "BLOB");
                    if (!string.IsNullOrEmpty(sUserName))
                    {
                        diPdf.ItemDataRow["ITEM_CREATED_BY"] = sUserName;
                    }
                    diPdf.StoreFile(diSource.ParentItem, sPdfFile, sPdfName);
                }
                else
                {
                    diPdf.ItemDataRow["SUBJECT2"] = sPdfName;
                    diPdf.Update(sPdfFile, true);
                }
                if (!string.IsNullOrEmpty(sTargetFileDesc))
                {
                    diPdf.ItemDataRow["TEXT1"] = sTargetFileDesc;
                    diPdf.Commit();
                }
                sResult = diPdf.ItemKey;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            finally
            {
                if (Directory.Exists(sTempFolder))
                {
                    Directory.Delete(sTempFolder, true);
                }
            }
            return sResult;
        }

        #endregion
    }
}
