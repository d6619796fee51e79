using System;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A document template (TEMPLATE item) whose file is in the template folder (Config.DotRoot,
    /// relative to the settings folder): SUBJECT1 = its title, SUBJECT2 = its file name (or a
    /// full path). The templates are HTML, RTF or text files with merge fields %FIELD% (see
    /// <see cref="DornenoMerge"/>).
    /// </summary>
    public class DornenoItemTemplate : DornenoItem
    {
        /// <summary>
        /// Creates the template object of a key.
        /// </summary>
        public DornenoItemTemplate(string sTemplateKey, App app)
            : base(sTemplateKey, app)
        {
        }

        /// <summary>
        /// File name of the template.
        /// </summary>
        public string TemplateFileName
        {
            get { return Path.GetFileName(TemplateFilePath); }
        }

        /// <summary>
        /// Full path of the file of the template; empty when the template does not exist.
        /// </summary>
        public string TemplateFilePath
        {
            get
            {
                string sFile = ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]);
                return sFile.Length == 0 ? string.Empty : Path.GetFullPath(Path.Combine(Application.Config.SettingsFolder, Application.Config.DotRoot, sFile));
            }
        }
    }
}
