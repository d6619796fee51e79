using System;
using System.Data;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow instance: a workflow running on a main item (a WORKFLOWINSTANCE item),
    /// implemented by <see cref="Dorneno.DornenoItems.ODornenoItemWFInstance"/>.
    /// </summary>
    public interface IDornenoItemWFInstance : IDornenoItem
    {
        /// <summary>
        /// The workflow of the instance.
        /// </summary>
        DornenoItemWorkFlow Workflow { get; set; }

        /// <summary>
        /// Name of the workflow.
        /// </summary>
        string WorkflowName { get; }

        /// <summary>
        /// The main item the workflow runs on.
        /// </summary>
        IDornenoItem MainItem { get; set; }

        /// <summary>
        /// Key of the main item.
        /// </summary>
        string MainItemKey { get; set; }

        /// <summary>
        /// The instance is one of the manual workflow.
        /// </summary>
        bool IsManualWorkflow { get; }

        /// <summary>
        /// The activities of the instance may be postponed.
        /// </summary>
        bool AllowPostponement { get; }

        /// <summary>
        /// ORDER BY of the lists of children.
        /// </summary>
        string OrderBy { get; set; }

        /// <summary>
        /// Fills the new instance: its start and due date.
        /// </summary>
        void CreateLinks(DateTime dtStartDate, DateTime dtEndDate);

        /// <summary>
        /// Adds a manual activity to the instance.
        /// </summary>
        DornenoItemActionLinkInstance AddManualActivity();

        /// <summary>
        /// Calculates the due date of the instance and stores it.
        /// </summary>
        bool CalculateDueDate();

        /// <summary>
        /// The activities of the instance that the user sees.
        /// </summary>
        DataSet GetVisibleWorkflowLinkInstances(bool bIncludeDeleted = false);

        /// <summary>
        /// Unlinks the instance from its main item.
        /// </summary>
        void UnlinkFromItem();

        /// <summary>
        /// True when the instance has children of a type through a relation type.
        /// </summary>
        bool HasChildren(string sChildType, string sRelType);

        /// <summary>
        /// Number of children of a type through a relation type.
        /// </summary>
        int CountChildren(string sChildType, string sRelType);
    }
}
