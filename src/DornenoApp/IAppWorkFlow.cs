using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Workflow services of the application (<see cref="App.WorkFlow"/>), implemented by
    /// <see cref="AppWorkFlow"/>.
    /// </summary>
    public interface IAppWorkFlow
    {
        /// <summary>
        /// Keys of the workflow links the computer action being run has passed, to detect cycles.
        /// </summary>
        string ComputerActionPath { get; set; }

        /// <summary>
        /// Adds a workflow link to <see cref="ComputerActionPath"/>.
        /// </summary>
        void ComputerActionPathAppend(string sWorkflowLinkKey);

        /// <summary>
        /// True when <see cref="ComputerActionPath"/> holds the workflow link.
        /// </summary>
        bool ComputerActionPathContains(string sWorkflowLinkKey);

        /// <summary>
        /// The link type of a NUM1 code of a workflow link.
        /// </summary>
        WorkFlow.LinkType GetLinkType(int iLinkType);

        /// <summary>
        /// Keys of the links that follow a workflow link.
        /// </summary>
        string[] GetNextLinksForLink(IDornenoItemWFLink it);

        /// <summary>
        /// Keys of the links that follow a workflow link within a workflow.
        /// </summary>
        string[] GetNextLinksForLink(string sWorkflowLinkKey, string sWorkflowKey);

        /// <summary>
        /// Key of the result link that a workflow chooses.
        /// </summary>
        string FindChooseResultLink(string sWorkflowKey);

        /// <summary>
        /// Key of the action of a workflow link.
        /// </summary>
        string GetActionCodeForLink(string sLinkKey);

        /// <summary>
        /// Key of the action of a workflow link; bAllowDeleted finds deleted actions too.
        /// </summary>
        string GetActionCodeForLink(string sLinkKey, bool bAllowDeleted);

        /// <summary>
        /// Key of the action of a name and type.
        /// </summary>
        string GetActionCodeKeyFromName(string sActionCodeName, string sActionCodeType);

        /// <summary>
        /// Key of the item profile of an action.
        /// </summary>
        string GetProfileFromActionCodeKey(string sActionCodeKey);

        /// <summary>
        /// Key of the item profile of the action of a name and type.
        /// </summary>
        string GetProfileFromActionName(string sActionCodeName, string sActionCodeType);

        /// <summary>
        /// True when the handler has to authenticate to handle the action.
        /// </summary>
        bool IsAuthenticationRequiredForAction(string sActionCodeKey);

        /// <summary>
        /// True when the action is only informative (it does not block the workflow).
        /// </summary>
        bool IsInformativeAction(string sActionKey);

        /// <summary>
        /// True when the action is handled by signing it.
        /// </summary>
        bool HandleAfterSigning(string sActionCodeKey);

        /// <summary>
        /// True when the workflow link distributes its activities manually.
        /// </summary>
        bool IsManualDistribution(string sLinkItemKey);

        /// <summary>
        /// Key of the user role of a workflow link (or another item).
        /// </summary>
        string GetUserRoleKey(string sKey);

        /// <summary>
        /// Key of the user role that the main item names.
        /// </summary>
        string GetMainItemUserRoleKey(IDornenoItem diMainItem);

        /// <summary>
        /// Key of the main item of a workflow instance.
        /// </summary>
        string GetItemFromWorkFlowInstance(string sInstanceKey);

        /// <summary>
        /// Key of the main item of a link instance.
        /// </summary>
        string GetItemFromWorkFlowLinkInstance(string sLinkInstanceKey, bool bRolledBack = false);

        /// <summary>
        /// Key of the workflow instance of a link instance.
        /// </summary>
        string GetWorkflowInstanceFromLinkInstance(string sLinkInstanceKey, bool bRolledBack = false);

        /// <summary>
        /// Key of the (active) workflow instance of an item.
        /// </summary>
        string GetWorkflowFromItem(string sItemKey);

        /// <summary>
        /// The workflow instance of the manual workflow of an item, or null.
        /// </summary>
        IDornenoItemWFInstance GetManualWorkflowInstanceFromItem(string sItemKey, string sItemType);

        /// <summary>
        /// The end link instance of a workflow instance, or null.
        /// </summary>
        IDornenoItemEndLinkInstance GetEndLinkInstance(string sWfInstanceKey);

        /// <summary>
        /// True when the workflow instance has an end link instance.
        /// </summary>
        bool HasEndLinkInstance(string sWFInstKey);

        /// <summary>
        /// True when the workflow instance is handled.
        /// </summary>
        bool WorkflowInstanceIsHandled(IDornenoItemWFInstance it);

        /// <summary>
        /// True when all workflow instances of the main item except the given one are handled.
        /// </summary>
        bool AllWFInstanceExceptCurrentAreHandled(string sMainItem, string sWFInstanceKey);

        /// <summary>
        /// True when the item has active workflow links; explanatory actions count when
        /// bConsiderExplanatoryActions is set.
        /// </summary>
        bool HasActiveWorkflowLinks(string sItemKey, bool bConsiderExplanatoryActions);

        /// <summary>
        /// True when the workflow of the main item is one for a contracting partner.
        /// </summary>
        bool IsWorkflowForContractingPartner(IDornenoItem diMainItem);

        /// <summary>
        /// Ends a workflow instance of a main item.
        /// </summary>
        void TerminateWorkflowInstance(IDornenoItem diMainItem, string sWFInstKey);

        /// <summary>
        /// Keys of the archived versions of a workflow.
        /// </summary>
        List<string> GetArchivedWorkflowKeys(string sWorkflowItemKey);

        /// <summary>
        /// Key of the latest version of an archived workflow.
        /// </summary>
        string GetLatestWorkflowFromArchived(string sArchivedWFKey);

        /// <summary>
        /// Key of the original version of an archived workflow.
        /// </summary>
        string GetOriginalWorkflowFromArchived(string sArchivedWFKey);

        /// <summary>
        /// The path (the links passed) of a link instance.
        /// </summary>
        string GetPath(string sLinkInstanceKey);

        /// <summary>
        /// The path (the links passed) of a link instance row.
        /// </summary>
        string GetPath(DataRow drLinkInstance);

        /// <summary>
        /// Stores the path of a link instance.
        /// </summary>
        void SavePath(string sLinkInstanceKey, string sPath);

        /// <summary>
        /// SQL filter on the link instances a user sees; sTableAlias prefixes the columns.
        /// </summary>
        string GetVisibleWfLinkInstanceFilter(string sTableAlias);

        /// <summary>
        /// The rows of a result table, based on its TABLE_SQL.
        /// </summary>
        DataTable GetResultTable(string sTableKey, bool bSkipDeactivatedResults = true);

        /// <summary>
        /// Adds iDays days and iHours hours to a date, counting week days only.
        /// </summary>
        DateTime CalculateWeekDate(DateTime dStart, int iDays, int iHours);

        /// <summary>
        /// The term of the active postponement of the main item.
        /// </summary>
        int GetActivePostponementTerm(string sMainItemKey);

        /// <summary>
        /// Clears a field of the main item that takes its values from a table.
        /// </summary>
        bool ClearFieldWithTableInMainItem(IDornenoItem diMainItem, string sFieldName);

        /// <summary>
        /// Adds remarks to the comment of the main item of an activity.
        /// </summary>
        void AddRemarksInItemComment(string sRemarks, IDornenoItemWFLinkInstance WFLinkInstance);

        /// <summary>
        /// The status of an activity in the user's language.
        /// </summary>
        string TranslateStatus(string sValue);

        /// <summary>
        /// The status of an activity in the given language.
        /// </summary>
        string TranslateStatus(string sValue, string sTargetLanguage);

        /// <summary>
        /// The outcome of a checklist in the given language.
        /// </summary>
        string TranslateChekclistOutcome(string sValue, string sTargetLanguage);

        /// <summary>
        /// The outcome of a decision-making activity as text.
        /// </summary>
        string TranslateOutcome(DecisionMakingLinkType eLinkType, int iOutcome);

        /// <summary>
        /// Sends a notification to a user or a user role.
        /// </summary>
        void SendNotification(WFActionHandlerType enumActionHandlingType, NotificationType enumNotificationType, string sWfItemKey, string sMainItemKey, string sUserNameOrRoleName, string sRelItemKey, string sHandler = "");

        /// <summary>
        /// Mails users about a decision-making activity with an HTML template.
        /// </summary>
        void SendEmailNotification(string sUsers, IDecisionMakingWFLinkInstance diAli, string sTemplateName, string sSubject, string sRemarks = "");

        /// <summary>
        /// Adds an activity of a decision-making workflow to an item.
        /// </summary>
        IDecisionMakingWFLinkInstance LinkDecisionMakingWorkflowAction(IDornenoItem di, DecisionMakingLinkType eDMLinkType);

        /// <summary>
        /// The choices of approval of a decision-making activity.
        /// </summary>
        System.Web.UI.WebControls.ListItemCollection GetApprovalListItemCollection(DecisionMakingLinkType eLinkType);

        /// <summary>
        /// Path of a template of a decision-making PDF.
        /// </summary>
        string GetDecisionMakingPdfTemplatePath(bool bIsFinalPdf, bool bIsProposal, IDornenoItem di, string sTemplateName, string sTemplateFolder);

        /// <summary>
        /// The HTML of a template of a decision-making PDF.
        /// </summary>
        string GetDecisionMakingPdfTemplateHtml(string sTemplatePath, string sTemplateName);

        /// <summary>
        /// Puts access tokens into the image links of the HTML of a decision-making PDF.
        /// </summary>
        /// <returns>The tokens that were made.</returns>
        string InsertImgToken(IDornenoItem diMainItem, StringBuilder sbFullHTML);
    }
}
