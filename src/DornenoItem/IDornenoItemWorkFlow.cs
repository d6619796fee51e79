using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow definition (a WORKFLOW item), implemented by
    /// <see cref="Dorneno.DornenoItems.ODornenoItemWorkFlow"/>.
    /// </summary>
    public interface IDornenoItemWorkFlow : IDornenoItem
    {
        /// <summary>
        /// The item type the workflow is for.
        /// </summary>
        string WorkflowType { get; set; }

        /// <summary>
        /// Whether the workflow is started asynchronously.
        /// </summary>
        WorkFlow.ASyncSettings ASyncStartSetting { get; set; }

        /// <summary>
        /// Adds an instance of the (manual) workflow to an item; bAddFirstAction adds its first
        /// activity.
        /// </summary>
        IDornenoItemWFInstance AddManualWorkflow(string sMainItemKey, bool bAddFirstAction);
    }
}
