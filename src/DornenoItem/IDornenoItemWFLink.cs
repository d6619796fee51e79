using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow link: a step of a workflow definition (a WORKFLOWLINK item), implemented by
    /// <see cref="Dorneno.DornenoItems.ODornenoItemWFLink"/>.
    /// </summary>
    public interface IDornenoItemWFLink : IDornenoItem
    {
        /// <summary>
        /// Type of the link (its NUM1 code).
        /// </summary>
        WorkFlow.LinkType LinkType { get; set; }

        /// <summary>
        /// The workflow the link belongs to.
        /// </summary>
        DornenoItemWorkFlow Workflow { get; set; }

        /// <summary>
        /// Key of the action of the link.
        /// </summary>
        string ActionCodeKey { get; }

        /// <summary>
        /// Name of the action of the link.
        /// </summary>
        string ActionCodeName { get; }

        /// <summary>
        /// Key of the user that handles the link, or of a placeholder such as %HANDLER%.
        /// </summary>
        string UserItemKey { get; }

        /// <summary>
        /// Key of the user role that handles the link.
        /// </summary>
        string UserRoleKey { get; }

        /// <summary>
        /// Key of the distribution algorithm of the link.
        /// </summary>
        string DistributionAlgorithm { get; }

        /// <summary>
        /// The link distributes its activity to everyone of its user role.
        /// </summary>
        bool UsesDistAlgoEveryone { get; }

        /// <summary>
        /// How the handler may forward the activity.
        /// </summary>
        WorkFlow.ForwardType ForwardType { get; }

        /// <summary>
        /// What a wait point waits for.
        /// </summary>
        WorkFlow.WaitingType WaitingType { get; set; }

        /// <summary>
        /// Key of the decision (outcome) table of a decision.
        /// </summary>
        string DecisionTableKey { get; set; }

        /// <summary>
        /// Key of the value of the status table that handling the link sets.
        /// </summary>
        string StatusTableValueKey { get; }

        /// <summary>
        /// Key of the value of the result table that handling the link sets.
        /// </summary>
        string ResultTableValueKey { get; }

        /// <summary>
        /// The standard time (term) of the link.
        /// </summary>
        double StandardTime { get; }

        /// <summary>
        /// The term of the link counts week days only.
        /// </summary>
        bool UseWeekDays();

        /// <summary>
        /// The links that follow this one (for a decision, those behind each outcome), with the
        /// columns NUM1 and CHILD_KEY.
        /// </summary>
        DataSet GetSubLinks();

        /// <summary>
        /// The total time from this link to the end of the workflow.
        /// </summary>
        double GetTotalTime(string sWFInstanceKey, bool bIncludeTooLate, bool bIncludeSubLinks);

        /// <summary>
        /// Creates the instance of the link in a workflow instance.
        /// </summary>
        IDornenoItemWFLinkInstance Instantiate(string sWFInstanceKey, IDornenoItem diMainItem, IDornenoItemWFLinkInstance diWflSourceItem, bool bInstantiatedFromForwardedAction = false);

        /// <summary>
        /// Restores the decision table and table values that the link's decisions refer to.
        /// </summary>
        bool RestoreDecisionTableValues();
    }
}
