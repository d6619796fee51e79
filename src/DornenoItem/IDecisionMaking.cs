namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The workflow instance of a decision-making workflow, implemented by
    /// <see cref="Dorneno.DornenoItems.ODecisionMakingWFInstance"/>.
    /// </summary>
    public interface IDecisionMakingWFInstance : IDornenoItemWFInstance
    {
        /// <summary>
        /// Adds an activity of a decision-making step to the instance.
        /// </summary>
        IDecisionMakingWFLinkInstance AddDecisionMakingActivity(DecisionMakingLinkType eDMLinkType);
    }

    /// <summary>
    /// The routing of a decision-making workflow, implemented by
    /// <see cref="Dorneno.DornenoItems.ODecisionMakingWFLink"/>.
    /// </summary>
    public interface IDecisionMakingWFLink : IDornenoItem
    {
        /// <summary>
        /// Creates the chapters of a decision-making document with their default text.
        /// </summary>
        void CreateDecisionChapterItems(IDornenoItem diDMD);

        /// <summary>
        /// True when the current user may edit the proposal in the stage of the document; the
        /// user role that allows it is returned.
        /// </summary>
        bool AllowedToEdit(IDecisionMakingWFLinkInstance PendingItem, out string sCurrentUserRole, string sDMDDecisionMakingStage);

        /// <summary>
        /// Assigns an approval activity of the approval route to a user role.
        /// </summary>
        void AssignApprovalActivity(IDornenoItem diDMD, string sUserRoleKey);

        /// <summary>
        /// Assigns feedback activities to users (a '|' list).
        /// </summary>
        void AssignFeedBackActivity(IDornenoItem diDMD, string sUsers, string sRemarks = "", bool bAllowEditProposal = false);

        /// <summary>
        /// Cancels (or deletes) all open activities of the document.
        /// </summary>
        void CancelAllWorkflowLinkInstance(IDornenoItemWFLinkInstance diPendingItem, string sNotes, bool bDelete = false);

        /// <summary>
        /// Goes on after the current approval of the approval route.
        /// </summary>
        void ProcessCurrentApprovalrouteLink(IDecisionMakingWFLinkInstance diPendingItem, bool bInitiateNextApproval);

        /// <summary>
        /// Goes on after the outcome of the board.
        /// </summary>
        void ProcessBoardOutcome(IDecisionMakingWFLinkInstance diPendingItem);

        /// <summary>
        /// Goes on after the outcome of the process meeting.
        /// </summary>
        void ProcessMeetingOutcome(IDecisionMakingWFLinkInstance diPendingItem);

        /// <summary>
        /// Starts a new concept after a rejection.
        /// </summary>
        void RecreateConcept(IDecisionMakingWFLinkInstance diPendingItem, string sApprovalRouteKey = null);
    }

    /// <summary>
    /// An activity of a decision-making workflow, implemented by
    /// <see cref="Dorneno.DornenoItems.ODecisionMakingWFLinkInstance"/>.
    /// </summary>
    public interface IDecisionMakingWFLinkInstance : IDornenoItemWFLinkInstance
    {
        /// <summary>
        /// The decision-making step of the activity.
        /// </summary>
        DecisionMakingLinkType DecisionMakingLinkInstanceType { get; }

        /// <summary>
        /// Creates the activity of the next step.
        /// </summary>
        void InstantiateNextStep(DecisionMakingLinkType dmlNext, bool bInitiateNextApproval = true, bool bUpdateResult = true, bool bReDo = false);

        /// <summary>
        /// Locks (or unlocks) the files of the document.
        /// </summary>
        void LockUnLockAttachments(bool bLock);

        /// <summary>
        /// Rolls the activity back, or deletes it.
        /// </summary>
        bool RollbackOrDelete(string sWFLKeyBeingRollbacked, bool bRollbackIsPossibleForFirstActivity);
    }
}
