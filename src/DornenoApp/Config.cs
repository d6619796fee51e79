using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The settings of the application, read from its settings file: an XML file of
    /// &lt;add key="..." value="..." /&gt; entries under &lt;appSettings&gt;. A setting that the
    /// file does not hold takes the default its reader gives.
    /// </summary>
    public partial class Config
    {
        /// <summary>The name of the settings file beside the program.</summary>
        public const string C_SETTINGS_FILE = "Dorneno.config";

        private readonly Dictionary<string, string> m_Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The settings of the given file; null takes Dorneno.config beside the program.
        /// </summary>
        public Config(string sSettingsFile = null)
        {
            SettingsFile = string.IsNullOrEmpty(sSettingsFile) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, C_SETTINGS_FILE) : Path.GetFullPath(sSettingsFile);
            XmlDocument xdSettings = new XmlDocument();
            xdSettings.Load(SettingsFile);
            foreach (XmlElement xeSetting in xdSettings.SelectNodes("/configuration/appSettings/add"))
            {
                m_Settings[xeSetting.GetAttribute("key")] = xeSetting.GetAttribute("value");
            }
        }

        /// <summary>The full path of the settings file.</summary>
        public string SettingsFile { get; private set; }

        /// <summary>The folder of the settings file; relative paths in the settings start there.</summary>
        public string SettingsFolder
        {
            get { return Path.GetDirectoryName(SettingsFile); }
        }

        /// <summary>The connection string of the database: DbServer (127.0.0.1), DbPort (3306), DbName, DbUser, DbPassword.</summary>
        public string ConnectionString
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Server={0};Port={1};Database={2};User ID={3};Password={4};AllowUserVariables=True;ConvertZeroDateTime=True",
                    GetSetting("DbServer", "127.0.0.1"), GetIntSetting("DbPort", 3306), GetSetting("DbName", "dorneno"),
                    GetSetting("DbUser", "dorneno"), GetSetting("DbPassword", ""));
            }
        }

        /// <summary>The language of a user that has none: EN or NL.</summary>
        public string DefaultLanguage
        {
            get { return GetSetting("DefaultLanguage", "EN").ToUpperInvariant(); }
        }

        /// <summary>The minutes an entry of the expiring cache lives without use.</summary>
        public int CacheSlidingMinutes
        {
            get { return GetIntSetting("CacheSlidingMinutes", 20); }
        }

        /// <summary>The value of the setting; sDefault when the file does not hold it.</summary>
        protected string GetSetting(string sKey, string sDefault)
        {
            string sValue;
            return m_Settings.TryGetValue(sKey, out sValue) ? sValue : sDefault;
        }

        /// <summary>The setting as a boolean (true/false, 1/0, yes/no, j/n); bDefault when missing or not a boolean.</summary>
        protected bool GetBoolSetting(string sKey, bool bDefault)
        {
            string sValue = GetSetting(sKey, null);
            if (string.IsNullOrWhiteSpace(sValue))
            {
                return bDefault;
            }
            switch (sValue.Trim().ToUpperInvariant())
            {
                case "TRUE":
                case "1":
                case "YES":
                case "Y":
                case "J":
                    return true;
                case "FALSE":
                case "0":
                case "NO":
                case "N":
                    return false;
                default:
                    return bDefault;
            }
        }

        /// <summary>The setting as a whole number; iDefault when missing or not a number.</summary>
        protected int GetIntSetting(string sKey, int iDefault)
        {
            int iValue;
            return int.TryParse(GetSetting(sKey, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue) ? iValue : iDefault;
        }
    }
}
