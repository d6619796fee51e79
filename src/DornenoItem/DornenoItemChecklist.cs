using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A checklist (CHECKLIST item) with its checks.
    /// </summary>
    public class DornenoItemChecklist : DornenoItem
    {
        /// <summary>
        /// Creates the checklist object of a key.
        /// </summary>
        public DornenoItemChecklist(string sChecklistKey, App application)
            : base(sChecklistKey, application)
        {
        }

        /// <summary>
        /// A deleted checklist is read too.
        /// </summary>
        public bool AllowDeleted { get; set; }

        /// <summary>
        /// The checks as the &lt;checklist&gt; XML of a checklist decision.
        /// </summary>
        public string GetChecksAsXml()
        {
            throw new NotImplementedException("issue #5");
        }
    }
}
