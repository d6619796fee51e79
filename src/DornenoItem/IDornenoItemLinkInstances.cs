using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An action: an activity handled by a user or a user role.
    /// </summary>
    public interface IDornenoItemActionLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A collector: waits for the parallel branches before it.
    /// </summary>
    public interface IDornenoItemCollectLinkInstance : IDornenoItemWFLinkInstance
    {
        /// <summary>
        /// True when all branches before the collector are completed.
        /// </summary>
        bool IsCollectorCompleted();
    }

    /// <summary>
    /// A computer action: runs a web service or a method of the program.
    /// </summary>
    public interface IDornenoItemComputerActionLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A decade link.
    /// </summary>
    public interface IDornenoItemDecadeLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A decision: automatic, manual, checklist or sub-workflow.
    /// </summary>
    public interface IDornenoItemDecisionLinkInstance : IDornenoItemWFLinkInstance
    {
        /// <summary>
        /// Kind of decision.
        /// </summary>
        LinkDecisionType DecisionType { get; }

        /// <summary>
        /// The result of the decision.
        /// </summary>
        string DecisionResult { get; set; }

        /// <summary>
        /// The checklist of a checklist decision.
        /// </summary>
        DornenoChecklistInstance ChecklistInstance { get; }

        /// <summary>
        /// Completes the decision with a result.
        /// </summary>
        WFCompleteResult CompleteDecision(WFCompleteMode wfcMode, string sWFResult);
    }

    /// <summary>
    /// The end of a workflow.
    /// </summary>
    public interface IDornenoItemEndLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A link instance of a type without a class of its own.
    /// </summary>
    public interface IDornenoItemGeneralLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// Sets the main item processed.
    /// </summary>
    public interface IDornenoItemSetProcessedLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// The start of a workflow.
    /// </summary>
    public interface IDornenoItemStartLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A sub-workflow (obsolete: sub-workflows run through a decision).
    /// </summary>
    public interface IDornenoItemSubWFLinkInstance : IDornenoItemWFLinkInstance
    {
    }

    /// <summary>
    /// A wait point.
    /// </summary>
    public interface IDornenoItemWaitPointLinkInstance : IDornenoItemWFLinkInstance
    {
        /// <summary>
        /// The date the wait point waits until.
        /// </summary>
        new DateTime CalculateDueDate();
    }
}
