namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Who handles an activity.
    /// </summary>
    public enum WFActionHandlerType
    {
        /// <summary>No handler.</summary>
        None = 0,
        /// <summary>A user.</summary>
        User = 1,
        /// <summary>A user role.</summary>
        UserRole = 2
    }

    /// <summary>
    /// How an activity is completed.
    /// </summary>
    public enum WFCompleteMode
    {
        /// <summary>By the program, without a user.</summary>
        NoUserInteraction = 0,
        /// <summary>By a user.</summary>
        ByUser = 1,
        /// <summary>A previous completion is cancelled.</summary>
        Cancel = 2
    }

    /// <summary>
    /// Result of completing an activity.
    /// </summary>
    public enum WFCompleteResult
    {
        /// <summary>The activity could not be completed.</summary>
        Failed = 0,
        /// <summary>The activity is completed.</summary>
        Completed,
        /// <summary>The activity is not completed.</summary>
        NotCompleted,
        /// <summary>The activity is (set back to) unhandled.</summary>
        Unhandled,
        /// <summary>The workflow goes on.</summary>
        Continue,
        /// <summary>The result link is to be handled.</summary>
        HandleResultLink,
        /// <summary>A result is available.</summary>
        ResultAvailable,
        /// <summary>No result was set.</summary>
        ResultNotSet,
        /// <summary>The checklist still waits for checks.</summary>
        CheckListWaiting,
        /// <summary>The activity has to be signed first.</summary>
        SigningRequired,
        /// <summary>Finished, but another mandatory decision link exists.</summary>
        FinishedButAnotherMandatoryDecisionLinkExists
    }
}
