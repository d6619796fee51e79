using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow (WORKFLOW item); the workflow itself is <see cref="ODornenoItemWorkFlow"/>.
    /// </summary>
    public class DornenoItemWorkFlow : ODornenoItemWorkFlow
    {
        /// <summary>
        /// Creates an empty workflow object.
        /// </summary>
        public DornenoItemWorkFlow()
        {
        }

        /// <summary>
        /// Creates the workflow object of a key.
        /// </summary>
        public DornenoItemWorkFlow(string sItemKey, App application)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// True when the workflow is locked against disposal: a workflow of the partner case-type
        /// selection (<see cref="ODornenoItemWorkFlow.IsPartnerCasetypeWorkflow"/>, BOL8), which
        /// is not available for disposal.
        /// </summary>
        public bool Locked()
        {
            return IsPartnerCasetypeWorkflow;
        }

        /// <summary>
        /// The message that tells the user why a workflow could not be linked to an item of a
        /// type: the text WORKFLOWLINKERROR_&lt;FLAG&gt; of each flag of the error (%1 = the item
        /// type), one a line; empty for <see cref="WorkFlow.WorkflowLinkError.NoError"/>.
        /// </summary>
        public static string GetWorkflowLinkErrorMessage(WorkFlow.WorkflowLinkError eLinkError, string sItemType, App app)
        {
            string sMessage = string.Empty;
            foreach (WorkFlow.WorkflowLinkError eFlag in Enum.GetValues(typeof(WorkFlow.WorkflowLinkError)))
            {
                if (eFlag != WorkFlow.WorkflowLinkError.NoError && (eLinkError & eFlag) == eFlag)
                {
                    string sText = app.LoadString("WORKFLOWLINKERROR_" + eFlag.ToString().ToUpperInvariant()).Replace("%1", (sItemType ?? string.Empty).ToLowerInvariant());
                    DornenoGlobal.AddStringToList(ref sMessage, sText, "\r\n");
                }
            }
            return sMessage;
        }
    }
}
