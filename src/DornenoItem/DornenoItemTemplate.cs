using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A document template (TEMPLATE item) whose file is in the template folder.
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
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <summary>
        /// Full path of the file of the template.
        /// </summary>
        public string TemplateFilePath
        {
            get { throw new NotImplementedException("issue #8"); }
        }
    }
}
