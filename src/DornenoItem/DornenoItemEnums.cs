namespace Dorneno.DornenoItem
{
    /// <summary>
    /// Kind of decision of a decision link.
    /// </summary>
    public enum LinkDecisionType
    {
        /// <summary>No decision (the link is no decision).</summary>
        None = -1,
        /// <summary>The program decides from the conditions (BOL1 0).</summary>
        Automatic = 0,
        /// <summary>A user chooses the result (BOL1 1).</summary>
        Manual = 1,
        /// <summary>The result of a checklist (ITEMTYPE_KEY2 CHECKLIST).</summary>
        Checklist = 2,
        /// <summary>The result of a sub-workflow (ITEMTYPE_KEY2 WORKFLOWINSTANCE).</summary>
        SubWorkflow = 3,
        /// <summary>The result of a signature check.</summary>
        CheckSign = 4
    }

    /// <summary>
    /// How an action is executed.
    /// </summary>
    public enum ActionExecutionType
    {
        /// <summary>By the program (a computer action).</summary>
        Automatic = 0,
        /// <summary>By a user (a manual step).</summary>
        Manual = 1
    }

    /// <summary>
    /// Steps of a decision-making workflow. The activity of a step stores the upper-case name of
    /// its step in ITEMTYPE_KEY2, and the name is parsed back without regard to case, so these
    /// names are stored values.
    /// </summary>
    public enum DecisionMakingLinkType
    {
        /// <summary>No step (a name that does not parse).</summary>
        Undefined = 0,
        /// <summary>The board votes.</summary>
        None,
        /// <summary>The concept of the proposal.</summary>
        Concept,
        /// <summary>A new concept after a rejection.</summary>
        DecisionRecreateConcept,
        /// <summary>Approval of the concept.</summary>
        Approval,
        /// <summary>Approve or reject.</summary>
        ApproveReject,
        /// <summary>Revision of the concept.</summary>
        Revision,
        /// <summary>An activity of the board.</summary>
        BoardActivity,
        /// <summary>The secretary monitors the board.</summary>
        SecretaryMonitor,
        /// <summary>Putting the proposal on the agenda.</summary>
        Agenderen,
        /// <summary>Final monitor of the decision.</summary>
        DecisionFinalMonitor,
        /// <summary>The process meeting.</summary>
        ProcessMeeting,
        /// <summary>The final outcome.</summary>
        FinalOutcome,
        /// <summary>Feedback on the proposal.</summary>
        Feedback,
        /// <summary>Stage: decision.</summary>
        Besluit,
        /// <summary>Stage: hearing.</summary>
        Hoorzitting,
        /// <summary>Stage: approval.</summary>
        Accorderen,
        /// <summary>Advice.</summary>
        ADVICE,
        /// <summary>Suggestion.</summary>
        SUGGESTION,
        /// <summary>Definition.</summary>
        DEFINITION,
        /// <summary>Management.</summary>
        MANAGEMENT,
        /// <summary>Management by proxy.</summary>
        MANAGEMENTPROXY,
        /// <summary>Transport.</summary>
        TRANSPORT
    }
}
