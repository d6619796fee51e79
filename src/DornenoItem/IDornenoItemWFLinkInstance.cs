using System.Collections;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow link instance (activity): the instance of a workflow link in a workflow
    /// instance on a main item. Implemented by the classes derived from
    /// <see cref="Dorneno.DornenoItems.ODornenoItemWFLinkInstance"/>.
    /// </summary>
    public interface IDornenoItemWFLinkInstance : IDornenoItem
    {
        /// <summary>
        /// Type of the link instance.
        /// </summary>
        WorkFlow.LinkType LinkInstanceType { get; }

        /// <summary>
        /// The workflow link this is an instance of.
        /// </summary>
        IDornenoItemWFLink WorkflowLink { get; set; }

        /// <summary>
        /// The workflow instance of the activity.
        /// </summary>
        IDornenoItemWFInstance WorkflowInstance { get; set; }

        /// <summary>
        /// Key of the workflow instance of the activity.
        /// </summary>
        string WorkflowInstanceKey { get; set; }

        /// <summary>
        /// The main item of the workflow.
        /// </summary>
        IDornenoItem MainItem { get; set; }

        /// <summary>
        /// Key of the main item of the workflow.
        /// </summary>
        string MainItemKey { get; set; }

        /// <summary>
        /// The handler (a user's full name or a user role name).
        /// </summary>
        string ActionHandler { get; }

        /// <summary>
        /// Item key of the handler.
        /// </summary>
        string ActionHandlerKey { get; }

        /// <summary>
        /// Whether the handler is a user or a user role.
        /// </summary>
        WFActionHandlerType ActionHandlerType { get; }

        /// <summary>
        /// Key of the handler that the distribution calculated.
        /// </summary>
        string CalculatedHandlerKey { get; set; }

        /// <summary>
        /// Key of the user role of the activity.
        /// </summary>
        string UserRoleKey { get; set; }

        /// <summary>
        /// Name of the user role of the activity.
        /// </summary>
        string UserRoleName { get; }

        /// <summary>
        /// The activity is assigned to a user role.
        /// </summary>
        bool AssignedToUserRole { get; }

        /// <summary>
        /// The activity is a manual activity assigned to a user role.
        /// </summary>
        bool IsManualActivityAssignedToUserRole { get; }

        /// <summary>
        /// The activity is a manual activity.
        /// </summary>
        bool IsManual { get; set; }

        /// <summary>
        /// The activity is active (not handled, not suspended).
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// The activity is completed.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// The activity is suspended (postponed or on hold).
        /// </summary>
        bool IsSuspended { get; }

        /// <summary>
        /// The activity was created from a forwarded action.
        /// </summary>
        bool CreatedFromForwardedAction { get; set; }

        /// <summary>
        /// Committing the activity does not update the macros of the main item.
        /// </summary>
        bool SkipMainItemMacroUpdate { get; set; }

        /// <summary>
        /// The link instances that handling this one created.
        /// </summary>
        ArrayList InstantiatedWFLinkInstances { get; }

        /// <summary>
        /// The postponement of the activity.
        /// </summary>
        IDornenoPostponement Postponement { get; }

        /// <summary>
        /// Creates the link instance of a workflow link in a workflow instance.
        /// </summary>
        bool NewItem(IDornenoItem itMainItem, IDornenoItemWFLink itWfLink, string sWorkflowInstanceKey);

        /// <summary>
        /// Fills the new activity, picks its handler and files it in the handler's action book.
        /// </summary>
        void CreateLinks(string sWFInstanceKey, string sSourceItem);

        /// <summary>
        /// Copies the default values of the profile fields into the activity, except the fields
        /// in sExceptFields (a '|' list, which gets the copied fields added).
        /// </summary>
        void UpdateDefaultFields(ref string sExceptFields, string sParentKey, bool bCopyFrom);

        /// <summary>
        /// Copies fields (a '|' list such as "MEMO|DATE2|TEXT5") from another activity;
        /// bOnlyEmpty copies into empty fields only.
        /// </summary>
        void CopyFieldsFromSource(IDornenoItemWFLinkInstance wfSourceLinkInstance, string sFields, bool bOnlyEmpty);

        /// <summary>
        /// Sets the fields that handling the activity changes.
        /// </summary>
        void UpdateItemDataRowForHandling();

        /// <summary>
        /// Handles the activity as in a case-type workflow and goes on to the next activities.
        /// </summary>
        /// <returns>The activity the workflow arrived at.</returns>
        IDornenoItemWFLinkInstance HandleCaseTypeWorkflow(WFCompleteMode wfcMode = WFCompleteMode.NoUserInteraction, string sWFResult = null);

        /// <summary>
        /// Calculates the due date of the activity and stores it.
        /// </summary>
        bool CalculateDueDate();

        /// <summary>
        /// True when the user may handle the activity; bAllowDelegated counts delegates.
        /// </summary>
        bool CanHandleActivity(DornenoUser dUser, bool bAllowDelegated = true);

        /// <summary>
        /// True when the current user may change the handler.
        /// </summary>
        bool CanChangeHandler();

        /// <summary>
        /// Assigns the activity back to its user role.
        /// </summary>
        void BackToUserRole(bool bSendNotification);

        /// <summary>
        /// True when all instances of an "everyone" distribution are handled; the path of those
        /// instances is returned.
        /// </summary>
        bool EveryoneLinkInstancesHandled(out string sEveryoneLinkInstsPath);

        /// <summary>
        /// The users to choose from for a manual distribution.
        /// </summary>
        DataTable GetUserListForManualDistribution();

        /// <summary>
        /// Mails the activity to its handler.
        /// </summary>
        bool EmailActivity();

        /// <summary>
        /// Creates a new item in a book from the activity.
        /// </summary>
        IDornenoItem NewItemFromWFLinkInstance(string sContainerKey, string sContainerType);

        /// <summary>
        /// Creates a new item in a book from the activity, with the items related to a role.
        /// </summary>
        IDornenoItem NewItemFromWFLinkInstance(string sContainerKey, string sContainerType, string sRoleKey);

        /// <summary>
        /// Creates a new item in a book and starts a workflow on it.
        /// </summary>
        bool CreateNewItemAndStartWorkflow(string sBookKey, string sBookType, string sWFKey);

        /// <summary>
        /// Removes the activity from the search index.
        /// </summary>
        void DeleteExternalSearchIndex();

        /// <summary>
        /// Deletes the activity.
        /// </summary>
        void DeleteItem();
    }
}
