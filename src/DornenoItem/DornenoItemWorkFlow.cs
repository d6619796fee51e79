using System;
using Dorneno.DornenoApp;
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
        /// True when the workflow is locked against changes.
        /// </summary>
        public bool Locked()
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The message that tells the user why a workflow could not be linked to an item of a
        /// type; empty for <see cref="WorkFlow.WorkflowLinkError.NoError"/>.
        /// </summary>
        public static string GetWorkflowLinkErrorMessage(WorkFlow.WorkflowLinkError eLinkError, string sItemType, App app)
        {
            throw new NotImplementedException("issue #5");
        }
    }
}
