using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Dorneno.DornenoApp.Cache;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The application object: what a host (the web application, a background process) creates
    /// first, from the settings file. It holds the database connection, the settings, the caches
    /// and the strings, and every service the workflow engine reaches.
    /// </summary>
    public partial class App
    {
        private const string C_STRINGS_RESOURCE = "Dorneno.DornenoApp.Strings.xml";

        private static readonly object s_StringsLock = new object();
        private static Dictionary<string, Dictionary<string, string>> s_Strings;

        private readonly string m_sInstanceId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The application with the given id (the host's name, such as the web application's or a
        /// background process's), over the settings of the given file (null: Dorneno.config beside
        /// the program).
        /// </summary>
        public App(string sAppId, string sSettingsFile = null)
        {
            AppId = sAppId;
            Config = new Config(sSettingsFile);
            DataConn = new DataConn(Config.ConnectionString);
            Cache = new AppCache(m_sInstanceId, Config.CacheSlidingMinutes);
            Dorneno.DornenoItem.ItemFactory.Register(new Dorneno.DornenoItems.WfItemFactory());
        }

        /// <summary>The id of the host that created the application.</summary>
        public string AppId { get; private set; }

        /// <summary>The settings.</summary>
        public Config Config { get; private set; }

        /// <summary>The database connection.</summary>
        public IDornenoDataConn DataConn { get; private set; }

        /// <summary>The caches.</summary>
        public IAppCache Cache { get; private set; }

        /// <summary>
        /// The string of the resource key in the language (EN or NL; null: the current user's
        /// language). A key without a text in that language gives the English text, and an unknown
        /// key gives "" (callers fall back to another key on an empty text).
        /// </summary>
        public string LoadString(string sResourceKey, string sLanguage = null)
        {
            if (string.IsNullOrEmpty(sResourceKey))
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(sLanguage))
            {
                sLanguage = CurrentLanguage;
            }
            Dictionary<string, string> texts;
            if (!Strings.TryGetValue(sResourceKey, out texts))
            {
                return string.Empty;
            }
            string sText;
            if (texts.TryGetValue(sLanguage.ToUpperInvariant(), out sText) || texts.TryGetValue("EN", out sText))
            {
                return sText;
            }
            return string.Empty;
        }

        /// <summary>The language strings are loaded in when the caller names none: the current user's.</summary>
        private string CurrentLanguage
        {
            get { return User != null ? User.Language : Config.DefaultLanguage; }
        }

        /// <summary>The strings file embedded in the assembly: key, then language (EN, NL), then text.</summary>
        private static Dictionary<string, Dictionary<string, string>> Strings
        {
            get
            {
                lock (s_StringsLock)
                {
                    if (s_Strings == null)
                    {
                        var strings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                        using (Stream s = typeof(App).Assembly.GetManifestResourceStream(C_STRINGS_RESOURCE))
                        {
                            XmlDocument xdStrings = new XmlDocument();
                            xdStrings.Load(s);
                            foreach (XmlElement xeString in xdStrings.DocumentElement.SelectNodes("string"))
                            {
                                var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                foreach (XmlElement xeText in xeString.ChildNodes.OfType<XmlElement>())
                                {
                                    texts[xeText.Name.ToUpperInvariant()] = xeText.InnerText;
                                }
                                strings[xeString.GetAttribute("key")] = texts;
                            }
                        }
                        s_Strings = strings;
                    }
                    return s_Strings;
                }
            }
        }
    }
}
