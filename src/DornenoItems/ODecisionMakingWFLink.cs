/*
 * Runs the decision-making workflow for a decision item, which is either the DMD passed in or the
 * main item of a pending link instance. It creates chapter items from configuration, assigns
 * feedback and approval activities, moves approval routes, board and meeting outcomes forward, and
 * decides whether editing is allowed. Activities are workflow link instances made through
 * Application.WorkFlow, and their TEXT3 column holds the assigned user or role name. Recreating a
 * concept cancels every visible link of the workflow and then adds a new Concept activity. Most
 * public methods catch every exception and only write it to Trace, so callers see no exception and
 * commits made before a failure stay in place.
 */
using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using System.Data;
using Dorneno.DornenoDoc; // DornenoGlobal, DornenoUser
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// Decision-making workflow link item; every member works through base.Application and the item
    /// types loaded by key or type from DornenoItem.
    /// </summary>
    public class ODecisionMakingWFLink : ODornenoItem, IDecisionMakingWFLink
    {
        #region IDecisionMakingWFLink Members

        public void CreateDecisionChapterItems(IDornenoItem diDMD)
        {
            try
            {
                if (diDMD != null)
                {
                    App oApp = diDMD.Application;

                    // Chapter names come from configuration for this document; an empty result
                    // creates no chapters.
                    string sChaptersList = oApp.Config.GetChapters(diDMD as IDornenoItemDocument);

                    if (sChaptersList.Length > 0)
                    {
                        // Chapters is split by "|" for example "Inleiding|Standpunt B&W|.....|Ondertekening|"
                        string[] aChapters = sChaptersList.Split('|');

                        // A single chapter object is reused for all chapters, and each pass calls
                        // NewItem under the DMD key and then commits, so each name becomes its own
                        // chapter item.
                        IDornenoItemDecisionChapter diChapter = DornenoItem.DornenoItem.GetIDornenoItemFromType(DornenoItemType.DECISIONCHAPTER) as IDornenoItemDecisionChapter;
                        diChapter.Application = oApp;

                        foreach (string chapter in aChapters)
                        {
                            // A trailing separator leaves an empty last element, for example
                            // "A|B|" splits into "A", "B" and "", which makes two chapters; the
                            // empty one is skipped here.
                            if (chapter.Length > 0)
                            {
                                diChapter.NewItem(diDMD.ItemKey, DornenoItemType.DECISIONCHAPTER);
                                diChapter.ItemDataRow["TEXT1"] = chapter;
                                // The default text is looked up by organizational unit, the
                                // container's chapter set and "DEFAULTTEXT" plus the chapter name,
                                // for example "DEFAULTTEXTA" for chapter "A".
                                string sMemoKey = oApp.Config.GetZTCChaptersMemoKey(diDMD.OrganizationalUnitId, diDMD.Container.ChapterSetId, "DEFAULTTEXT" + chapter);
                                string sGlobalMemo = oApp.Config.GetGlobalMemo(sMemoKey, false);

                                // The memo is set only when a global default text exists, and it
                                // is wrapped as "htmldata" memo XML.
                                if (!String.IsNullOrEmpty(sGlobalMemo)) diChapter.Memo = oApp.Item.CreateMemoXml("htmldata", sGlobalMemo, true);
                                diChapter.Commit();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public void AssignFeedBackActivity(IDornenoItem diDMD, string sUsers, string sRemarks = "", bool bAllowEditProposal = false)
        {
            try
            {
                // An empty or null user list does nothing.
                if (diDMD != null && !String.IsNullOrEmpty(sUsers))
                {
                    IDecisionMakingWFLinkInstance PendingItem = null;
                    // Users are separated by ';' and empty entries are dropped, so "a;;b;" gives
                    // two users and two feedback activities.
                    string[] asUsers = sUsers.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    if (asUsers != null && asUsers.Length > 0)
                    {
                        // Each user gets their own Feedback link with the user in TEXT3 and the
                        // edit-proposal flag stored as "1" or "0" in the column named by
                        // configuration.
                        foreach (string sUser in asUsers)
                        {
                            PendingItem = base.Application.WorkFlow.LinkDecisionMakingWorkflowAction(diDMD, DecisionMakingLinkType.Feedback);
                            PendingItem.ItemDataRow["TEXT3"] = sUser;
                            PendingItem.ItemDataRow[diDMD.Application.Config.AllowEditProposalField] = bAllowEditProposal ? "1" : "0";
                            // The link is committed before the notification is sent, so the
                            // committed link is what the mail refers to.
                            PendingItem.Commit();
                            // Sending release mail to the user(s) (if requested by workflow). TelneTix will determine how and to whom an e-mail has to be send.
                            base.Application.WorkFlow.SendEmailNotification(sUser, PendingItem, "DecisionMaking_FeedbackEmailTemplate_", base.Application.LoadString("DECISION_FEEDBACKEMAIL_SUBJECT"), sRemarks);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Not wrapped in try/catch, so exceptions from the background process or the approval
        /// route reach the caller.
        /// </summary>
        public void AssignApprovalActivity(IDornenoItem  diDMD, string sUserRoleKey)
        {

            if (diDMD != null)
            {
                // The DMD key is concatenated directly into the XML parameter string read by the
                // CREATEANDLINKPDF background process.
                string sArguments = "<PARAMETERS><PARAMETER KEY='DMDKEY' VALUE='" + diDMD.ItemKey + "'/></PARAMETERS>";

                // The background process is started before the approval route is initiated; this
                // method does not wait for it.
                DornenoGlobal.StartBackgroundProcess("CREATEANDLINKPDF", sArguments, base.Application, null, null, null);
                DecisionMakingApprovalRoute objDecisionMakingApprovalRoute = new DecisionMakingApprovalRoute(Application);
                objDecisionMakingApprovalRoute.InitiateApprovalActivity(diDMD, sUserRoleKey);
            }

        }

        public void ProcessCurrentApprovalrouteLink(IDecisionMakingWFLinkInstance diPendingItem, bool bInitiateNextApproval)
        {

            try
            {
                //Fetch the userrole current active in the instance
                string sCurrentActiveRoleName = DornenoGlobal.ConvertNullAndTrim(diPendingItem.ItemDataRow["TEXT3"]);
                // TEXT3 holds a role name here; it is turned into a role key, and an empty key
                // skips all further processing.
                string sCurrentActiveRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sCurrentActiveRoleName, base.Application, true);
                DecisionMakingApprovalRoute objDecisionMakingApprovalRoute = new DecisionMakingApprovalRoute(Application);

                if (!string.IsNullOrEmpty(sCurrentActiveRoleKey))
                {
                    // Ordered by SEQUENCE descending, so element 0 is the approval route instance
                    // with the highest sequence.
                    string[] sRelItemKeys = diPendingItem.MainItem.GetRelItemKeys(DornenoItemType.APPROVALROUTE, DornenoItemType.APPROVALROUTEINSTANCE, true, new GetRelItemKeysParameters { OrderBy = "SEQUENCE DESC" });
                    if (sRelItemKeys != null && sRelItemKeys.Length > 0)
                    {
                        //Fetch the current instance of approvalroute
                        string sCurrentApprovalrouteKey = sRelItemKeys[0];
                        // True moves on to the next approver in that route; false sends the
                        // proposal back to concept.
                        if (bInitiateNextApproval)
                        {
                            objDecisionMakingApprovalRoute.InitiateNextApprovalLink(diPendingItem, sCurrentActiveRoleKey, sCurrentApprovalrouteKey);
                        }
                        else
                        {
                            //ReCreateConcept
                            RecreateConcept(diPendingItem, sCurrentApprovalrouteKey);
                            // After the workflow is reset, the main item's TEXT5 is set to
                            // "Concept" and committed separately from the reset.
                            diPendingItem.MainItem.ItemDataRow["TEXT5"] = "Concept";
                            diPendingItem.MainItem.Commit();

                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public bool AllowedToEdit(IDecisionMakingWFLinkInstance PendingItem, out string sCurrentUserRole, string sDMDDecisionMakingStage)
        {
            // The out value stays empty unless a matching approval route detail is found in the
            // "Accorderen" stage.
            sCurrentUserRole = String.Empty;
            // Because sCurrentUserRole was just cleared, the role name always comes from the
            // pending item's TEXT3.
            string sCurrentActivityUserRole = String.IsNullOrEmpty(sCurrentUserRole) ? DornenoGlobal.ConvertNullAndTrim(PendingItem.ItemDataRow["TEXT3"]) : sCurrentUserRole;                        
            try
            {
                // When the decision is in Accorderen phase, the user needs to have approval rights AND be the current active user in the workflow
                if (string.Compare(sDMDDecisionMakingStage, "Accorderen", true) == 0)
                {
                    DornenoUserRole objDornenoUserRole = new DornenoUserRole(Application);
                    //check if the user has the authorization to edit the proposal
                    if (!objDornenoUserRole.IsUserExistInCurrentRole(sCurrentActivityUserRole))
                        return false;

                    // From here on the variable holds the role key instead of the role name; an
                    // unknown name gives an empty key and a false result.
                    sCurrentActivityUserRole = DornenoUserRole.GetUserRoleKeyFromName(sCurrentActivityUserRole, base.Application, true);

                    if (!string.IsNullOrEmpty(sCurrentActivityUserRole))
                    {
                        string[] sApprovalRouteKeys = PendingItem.MainItem.GetRelItemKeys(DornenoItemType.APPROVALROUTE, DornenoItemType.APPROVALROUTEINSTANCE, true);
                        if (sApprovalRouteKeys != null && sApprovalRouteKeys.Length > 0)
                        {
                            // Each detail string is '|'-separated, with the role key in field 0
                            // and an item key in field 1; for "K1|K2" and active role K1, item K2
                            // is loaded.
                            string sCurrentUserRoleDetail = Array.Find(DornenoItemApprovalRoute.GetApprovalRouteDetails(sApprovalRouteKeys[0], base.Application, true), delegate(string element)
                            {
                                //return true if the specified predicate is true.
                                return element.Split('|')[0].Equals(sCurrentActivityUserRole);
                            });

                            if (!string.IsNullOrEmpty(sCurrentUserRoleDetail))
                            {
                                // A detail with only one field leaves the out value empty and
                                // falls through to false.
                                if (sCurrentUserRoleDetail.Split('|').Length >= 2)
                                {
                                    IDornenoItem diApprovalRoute = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sCurrentUserRoleDetail.Split('|')[1], base.Application);
                                    sCurrentUserRole = sCurrentActivityUserRole;
                                    if (diApprovalRoute != null)
                                    {
                                        // The final answer is the BOL1 flag of the item named in
                                        // the detail; a missing item returns false, but the out
                                        // value still holds the role key.
                                        return DornenoGlobal.ConvertNullToBool(diApprovalRoute.ItemDataRow["BOL1"]);
                                    }
                                }
                            }
                        }
                    }
                }

                // When the decision is in Vergaderen phase, the user needs to be member of the MANAGER or SECRETARY role OR be the current active user in the workflow
                else if (string.Compare(sDMDDecisionMakingStage, "Vergaderen", true) == 0)
                {
                    // To check the manager or secretary role
                    DornenoUserRole objDornenoUserRole = new DornenoUserRole(base.Application);
                    // In this stage, membership of the active role is enough, without checking an
                    // approval route.
                    if (objDornenoUserRole.IsUserExistInCurrentRole(sCurrentActivityUserRole))
                    {
                        // Substitute or existing managers may discuss the agendapoint
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            // Reached for unmatched stages, failed checks and caught exceptions alike.
            return false;
        }



        public void RecreateConcept(IDecisionMakingWFLinkInstance diPendingItem, string sApprovalRouteKey = null)
        {
            // The main item is taken before the links are cancelled and is then used for the new
            // activity and the unlink.
            IDornenoItem diMainItem = diPendingItem.MainItem;
            // Cancels every visible link of the workflow without deleting it and with empty notes,
            // which also closes the current pending activity if it is listed.
            CancelAllWorkflowLinkInstance(diPendingItem, String.Empty);
            CreateActivitytoRecreateConcept(diMainItem);
            // Attachments are unlocked so the proposal can be edited again as a concept.
            diPendingItem.LockUnLockAttachments(false);
            if (!string.IsNullOrEmpty(sApprovalRouteKey))
            {
                // Only done when a route key is given; the default null leaves approval route
                // links in place.
                diMainItem.UnlinkItemByKey(sApprovalRouteKey, DornenoItemType.APPROVALROUTEINSTANCE, false);
            }
        }

        private void CreateActivitytoRecreateConcept(IDornenoItem diMainItem)
        {
            if (diMainItem != null)
            {
                // The concept is assigned back to the login name in ITEM_CREATED_BY, and TEXT3
                // stores that user's full name.
                DornenoUser user = base.Application.User.FromLoginName(DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow["ITEM_CREATED_BY"]));
                IDecisionMakingWFLinkInstance PendingItem = base.Application.WorkFlow.LinkDecisionMakingWorkflowAction(diMainItem, DecisionMakingLinkType.Concept);
                PendingItem.ItemDataRow["TEXT3"] = user.FullName;
                PendingItem.Commit();
            }
        }

        public void CancelAllWorkflowLinkInstance(IDornenoItemWFLinkInstance diPendingItem, string sNotes, bool bDelete = false)
        {
            try
            {
                // First, get the workflow
                IDornenoItemWFInstance diWFInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(base.Application.WorkFlow.GetWorkflowFromItem(diPendingItem.MainItemKey), base.Application, DornenoItemType.WORKFLOWINSTANCE) as IDornenoItemWFInstance;
                if (diWFInstance != null)
                {
                    //Get all visible links for the workflow
                    DataSet dsLinkInstances = diWFInstance.GetVisibleWorkflowLinkInstances(false);
                    if (dsLinkInstances != null && dsLinkInstances.Tables.Count > 0 && dsLinkInstances.Tables[0].Rows.Count > 0)
                    {
                        IDornenoItemWFLinkInstance diWFLinkInstance = null;
                        foreach (DataRow dr in dsLinkInstances.Tables[0].Rows)
                        {
                            string sLinkItemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                            diWFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sLinkItemKey, base.Application, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                            if (diWFLinkInstance != null)
                            {
                                // Delete or cancel instance
                                if (bDelete)
                                {
                                    // With bDelete the link items are removed outright, and sNotes
                                    // is not used.
                                    diWFLinkInstance.DeleteItem();
                                }
                                else
                                {
                                    // Cancelling marks the link "Afgehandeld" and appends the
                                    // notes on a new line after the existing memo.
                                    diWFLinkInstance.ItemDataRow["MARK"] = "Afgehandeld";
                                    diWFLinkInstance.Memo = diWFLinkInstance.Memo + "\r\n" + sNotes;
                                    // To avoid updating MATH Macros
                                    diWFLinkInstance.DisableUpdateLinkedMathMacros = true;
                                    diWFLinkInstance.SkipMainItemMacroUpdate = true;
                                    diWFLinkInstance.Commit();
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public void HandleCurrentBoardActivity(IDornenoItemWFLinkInstance diPendingItem, string sOutcome, string sNotes)
        {
            DecisionMakingBoardApproval objBoardApproval = new DecisionMakingBoardApproval(Application);
            // Board handling is delegated entirely to DecisionMakingBoardApproval, with no
            // exception handling here.
            objBoardApproval.HandleCurrentBoardActivity(diPendingItem, sOutcome, sNotes);
        }

        public void ProcessBoardOutcome(IDecisionMakingWFLinkInstance diPendingItem)
        {
            try
            {
                if (diPendingItem != null)
                {
                    string sFunction = string.Empty;
                    // The function field has a different column name per database: DFUNCTION on
                    // SQL Server and FUNCTION on any other provider.
                    if (base.Application.DataConn.DbType == DornenoApp.Db.DbProvider.SqlServer)
                    {
                        sFunction = DornenoGlobal.ConvertNullAndTrim(diPendingItem.MainItem.ItemDataRow["DFUNCTION"]);
                    }
                    else
                    {
                        sFunction = DornenoGlobal.ConvertNullAndTrim(diPendingItem.MainItem.ItemDataRow["FUNCTION"]);
                    }

                    // Next activity, the meeting (ProcessMeeting), after Approving or Discussing in the board
                    if (string.Compare(sFunction, base.Application.LoadString("DECISION_APPROVE", "NL"), true) == 0 ||
                       string.Compare(sFunction, base.Application.LoadString("DECISION_DISCUSS", "NL"), true) == 0)
                    {
                        diPendingItem.InstantiateNextStep(DecisionMakingLinkType.ProcessMeeting);
                    }
                    // The main item is committed even when no next step was started.
                    diPendingItem.MainItem.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }

        public void ProcessMeetingOutcome(IDecisionMakingWFLinkInstance diPendingItem)
        {
            try
            {
                //Fetch the MeetingLinkType from PENDINGITEM
                string sMeetingType = DornenoGlobal.ConvertNullAndTrim(diPendingItem.ItemDataRow["TEXT5"]);
                // 0-Approved, 1-Discuss
                if ("|0|1|".IndexOf("|" + sMeetingType + "|") >= 0)
                {
                    // Approved and discussed proposals go to the FinalOutcome step.
                    diPendingItem.InstantiateNextStep(DecisionMakingLinkType.FinalOutcome);
                }
                else if (sMeetingType == "2") //2-Postponed
                {
                    // Order matters on postpone: attachments are locked and the assignee in TEXT3
                    // cleared, the earlier activities removed, and only then is the next meeting
                    // (ProcessMeeting) started.
                    diPendingItem.LockUnLockAttachments(true);
                    // Clearing the main item's TEXT3 removes the current assignee before the next
                    // meeting is created.
                    diPendingItem.MainItem.ItemDataRow["TEXT3"] = System.DBNull.Value;
                    // Delete all pending activities
                    DeleteActivitiesforPostpone(diPendingItem);
                    //Initiate the next meeting activity
                    diPendingItem.InstantiateNextStep(DecisionMakingLinkType.ProcessMeeting, true, true, true);
                }
                else if (sMeetingType == "3") //3-Retracted
                {
                    // A retracted proposal still moves to the final outcome but is flagged PROCESSED.
                    diPendingItem.InstantiateNextStep(DecisionMakingLinkType.FinalOutcome);
                    // Set after the step is started but before the single main item Commit below,
                    // so both reach the database in that commit.
                    diPendingItem.MainItem.ItemDataRow["PROCESSED"] = 1;
                }
                diPendingItem.MainItem.Commit();
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// all current activities will be deleted that have lead to the current meeting activity.
        /// e.g: Definition, Transport, Feedback (before reaching the meeting activity)
        /// </summary>
        /// <param name="diPendingItem"></param>
        private void DeleteActivitiesforPostpone(IDecisionMakingWFLinkInstance diPendingItem)
        {
            try
            {
                // Uses the same lookup of the workflow instance as CancelAllWorkflowLinkInstance;
                // without an instance nothing changes.
                IDornenoItemWFInstance diWFInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(base.Application.WorkFlow.GetWorkflowFromItem(diPendingItem.MainItemKey), base.Application, DornenoItemType.WORKFLOWINSTANCE) as IDornenoItemWFInstance;
                if (diWFInstance != null)
                {
                    DataSet dsLinkInstances = diWFInstance.GetVisibleWorkflowLinkInstances(false);
                    if (dsLinkInstances != null && dsLinkInstances.Tables.Count > 0 && dsLinkInstances.Tables[0].Rows.Count > 0)
                    {
                        // Postpone all transport activities
                        DeleteOrPostponeAllActivitiesInDataSetOfDecissionLinkType(dsLinkInstances, DecisionMakingLinkType.TRANSPORT, false);
                        DeleteOrPostponeAllActivitiesInDataSetOfDecissionLinkType(dsLinkInstances, DecisionMakingLinkType.MANAGEMENT, true);
                        DeleteOrPostponeAllActivitiesInDataSetOfDecissionLinkType(dsLinkInstances, DecisionMakingLinkType.MANAGEMENTPROXY, true);
                        DeleteOrPostponeAllActivitiesInDataSetOfDecissionLinkType(dsLinkInstances, DecisionMakingLinkType.DEFINITION, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }

        private void DeleteOrPostponeAllActivitiesInDataSetOfDecissionLinkType(DataSet ds, DecisionMakingLinkType dmltLinksToDelete, bool bDelete)
        {
            try
            {
                // Each call has its own try/catch, so a failure for one link type stops only that
                // type and the following calls still run.
                using (DataView view = new DataView(ds.Tables[0]))
                {
                    // The filter compares ITEMTYPE_KEY2 with the upper-case enum name passed
                    // through SqlEncode, for example DecisionMakingLinkType.TRANSPORT gives
                    // "TRANSPORT".
                    view.RowFilter = "ITEMTYPE_KEY2 = " + base.Application.DataConn.SqlEncode(dmltLinksToDelete.ToString().ToUpper());
                    if (view != null && view.Count > 0)
                    {
                        IDornenoItemWFLinkInstance diLinkInstance = null;
                        foreach (DataRowView linkKeyDataRow in view)
                        {
                            string sLinkItemKey = DornenoGlobal.ConvertNullAndTrim(linkKeyDataRow["ITEM_KEY"]);
                            // Rows only supply keys; each link is loaded as a full item so that it
                            // can be deleted or committed.
                            diLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sLinkItemKey, base.Application, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                            if (diLinkInstance != null)
                            {
                                // Delete or postpone the activity
                                if (bDelete)
                                {
                                    diLinkInstance.DeleteItem();
                                }
                                else
                                {
                                    // Postponing writes "POSTPONED" into PHONE3 and keeps the
                                    // link.
                                    diLinkInstance.ItemDataRow["PHONE3"] = "POSTPONED";
                                    diLinkInstance.Commit();
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }
        #endregion
    }
}
