/*
 * Runs the board stage of a decision workflow and works out its result. InitiateBoardRoleApprovals
 * reads the board role from the container's TEXT5, links a PDF, creates one board activity (link
 * type None) per role member and emails each member. It then creates a secretary monitor; without
 * members or a role it marks the decision final and starts the final-outcome activity instead.
 * HandleCurrentBoardActivity stores one member's vote in TEXT5. CalculateFinalOutCome waits until
 * every board activity is 'Afgehandeld', combines the votes, writes the result to the main item
 * and moves to the SecretaryMonitor step.
 */
using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using Dorneno.DornenoDoc;
using System.Data;
using System.Diagnostics;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.Ztc.ComputerActions;

namespace Dorneno.DornenoItems
{
    class DecisionMakingBoardApproval
    {
        private App m_App;

        public DecisionMakingBoardApproval(App oApp)
        {
            m_App = oApp;
        }

        /// <summary>
        /// Exceptions anywhere in this sequence are traced and swallowed. A failure part-way can
        /// leave the PDF linked, some board activities created, or the main item committed without
        /// the later steps.
        /// </summary>
        internal void InitiateBoardRoleApprovals(IDornenoItemWFLinkInstance diPendingItem)
        {
            try
            {
                IDornenoItem diMainItem = diPendingItem.MainItem;
                if (diMainItem != null)
                {
                    IDornenoItem diContainer = diMainItem.Container;
                    string sUserRoleKey = string.Empty;
                    if (diContainer != null)
                    {
                        // The board role key comes from the container item's TEXT5, not from the
                        // decision item itself.
                        sUserRoleKey = DornenoGlobal.ConvertNullAndTrim(diContainer.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5]);
                    }

                    if (!string.IsNullOrEmpty(sUserRoleKey))
                    {
                        // The PDF is created and linked as soon as a role key exists, before the
                        // member check. It is therefore present even when the board step is
                        // skipped for lack of members.
                        DecisionMakingPDF decisionMakingPDF = new DecisionMakingPDF(m_App);
                        decisionMakingPDF.CreateandLinkPdf(diMainItem);

                        // get role members
                        DornenoUserRole userRole = new DornenoUserRole(m_App, sUserRoleKey);
                        DataSet dsRoleMembers = userRole.GetUsersWithinRole(string.Empty);

                        if (dsRoleMembers != null
                            && dsRoleMembers.Tables.Count > 0
                            && dsRoleMembers.Tables[0].Rows.Count > 0)
                        {
                            IDecisionMakingWFLinkInstance diWFLink;

                            string sUser = string.Empty;
                            // One subject is built for all members; an empty resource leaves it
                            // empty.
                            string sEMAILSUBJECT = m_App.LoadString("DECISION_BOARDAPPROVALEMAIL_SUBJECT");
                            if (!string.IsNullOrEmpty(sEMAILSUBJECT))
                            {
                                //replace the BOOKNAME, SEQUENCE, and Decision SUBJECT1 on the subject
                                sEMAILSUBJECT = sEMAILSUBJECT.Replace("%BOOKNAME%", diMainItem.Container.Title).Replace("%SEQUENCE%", DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_IT_SEQUENCE])).Replace("%SUBJECT1%", DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_SUBJECT1]));
                            }
                            // do in the reverse order, so that the action with "lower" order will get the higher 'CreatedOn"
                            for (int iIndex = dsRoleMembers.Tables[0].Rows.Count - 1; iIndex >= 0; iIndex--)
                            {
                                if (dsRoleMembers.Tables[0].Rows[iIndex] != null)
                                {
                                    // Each member gets a separate activity with their own full
                                    // name in TEXT3 and their own email. The approval route
                                    // instead puts the role name on a single activity.
                                    sUser = DornenoUser.GetFullNameFromDataRow(m_App, dsRoleMembers.Tables[0].Rows[iIndex], null);
                                    diWFLink = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diMainItem, DecisionMakingLinkType.None);

                                    diWFLink.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = sUser;
                                    diWFLink.Commit();
                                    m_App.WorkFlow.SendEmailNotification(sUser, diWFLink, "DecisionMaking_BoardApprovalEmailTemplate_", sEMAILSUBJECT, "");
                                }
                            }

                            // The secretary monitor is created only after every member activity
                            // has been committed.
                            DecisionMakingSecretaryApproval decisionMakingSecretaryApproval = new DecisionMakingSecretaryApproval(m_App);
                            decisionMakingSecretaryApproval.CreateDecisionMonitorActivity(diMainItem);
                        }
                        else
                        {
                            // if no role members, then board approval step is actually skipped. So we can skip creating and handling the board approval monitor activity
                            diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5] = "Besluit definitief";
                            diMainItem.Commit();

                            DecisionMakingFinalOutcome decisionMakingFinalOutcome = new DecisionMakingFinalOutcome(m_App);
                            // The final-outcome activity is addressed to the decision's creator,
                            // resolved from the user name in ITEM_CREATED_BY to a full name.
                            string sCreatorFullName = m_App.Item.GetFullNameFromUserName(DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_ITEM_CREATED_BY]));
                            decisionMakingFinalOutcome.InitiateFinalOutcomeActivity(diMainItem, sCreatorFullName);
                        }

                    }
                    else
                    {
                        // no UserRole under the container, handle Decision Monitor activity
                        DecisionMakingDecisionMonitor decisionMakingDecisionMonitor = new DecisionMakingDecisionMonitor(m_App);
                        // The cast yields null when the pending item is not a decision-making link
                        // instance, and HandleDecisionMonitorActivity then does nothing.
                        decisionMakingDecisionMonitor.HandleDecisionMonitorActivity(diPendingItem as IDecisionMakingWFLinkInstance);

                        // instead, initiate final outcome in this case since DecisionMonitor activity requires the board approvals to exist
                        diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5] = "Besluit definitief";
                        // Without a board, the outcome text is loaded from the NL resources, while
                        // the decision-final text above is a fixed string.
                        diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT4] = m_App.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHOUTCHANGES", "NL");
                        diMainItem.Commit();

                        DecisionMakingFinalOutcome decisionMakingFinalOutcome = new DecisionMakingFinalOutcome(m_App);
                        string sCreatorFullName = m_App.Item.GetFullNameFromUserName(DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_ITEM_CREATED_BY]));
                        decisionMakingFinalOutcome.InitiateFinalOutcomeActivity(diMainItem, sCreatorFullName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Non-empty notes are added before the outcome is stored. sOutcome is written as given;
        /// CalculateFinalOutCome accepts codes such as "1" or words such as "AKKOORD" in TEXT5.
        /// </summary>
        internal void HandleCurrentBoardActivity(IDornenoItemWFLinkInstance diPendingItem, string sOutcome, string sNotes)
        {
            try
            {
                if (!string.IsNullOrEmpty(sNotes))
                {
                    diPendingItem.AddNote(DornenoGlobal.XmlEncode(sNotes), Note.enNoteType.User);
                }
                diPendingItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5] = sOutcome;
                diPendingItem.Commit();

                EditFormServiceClient webClient = new EditFormServiceClient(m_App);
                string response = webClient.HandleActivity(diPendingItem.ItemKey);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Nothing changes unless every board activity is handled. The first row whose MARK is not
        /// 'Afgehandeld' is traced and stops the loop, and the method returns without updates, so a
        /// later call re-evaluates from scratch.
        /// </summary>
        internal void CalculateFinalOutCome(IDecisionMakingWFLinkInstance diPendingItem)
        {
            if (m_App != null
                && diPendingItem != null)
            {
                // get the WF instance key
                string sWFInstanceKey = m_App.WorkFlow.GetWorkflowFromItem(diPendingItem.MainItemKey);

                IDornenoItemWFInstance diWFInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWFInstanceKey, m_App, DornenoItemType.WORKFLOWINSTANCE) as IDornenoItemWFInstance;
                if (diWFInstance != null)
                {
                    DataSet dsAllLinks = diWFInstance.GetVisibleWorkflowLinkInstances(false);
                    if (dsAllLinks != null && dsAllLinks.Tables.Count > 0 && dsAllLinks.Tables[0].Rows.Count > 0)
                    {
                        DataView dvBoardApprovalSteps = dsAllLinks.Tables[0].DefaultView;
                        // Keeps only non-deleted rows whose ITEMTYPE_KEY2 is "NONE", the
                        // upper-cased board link type that UpdateDecisionMakingDecisionFields
                        // stores, in IT_SEQUENCE order. Setting RowFilter on DefaultView changes
                        // the table's shared default view, and that view is passed on to the
                        // secretary handling below.
                        dvBoardApprovalSteps.RowFilter = Const.C_ITEM_COLUMN_ITEMTYPE_KEY2 + " = '" + DecisionMakingLinkType.None.ToString().ToUpper() + "' AND " + Const.C_ITEM_COLUMN_ITEM_DELETED + " IS NULL";
                        dvBoardApprovalSteps.Sort = Const.C_ITEM_COLUMN_IT_SEQUENCE;

                        if (dvBoardApprovalSteps != null &&
                            dvBoardApprovalSteps.Count > 0)
                        {
                            // check for outcome...
                            bool allItemsHandled = true;
                            BoardApprovalOutcome calcOutcome = BoardApprovalOutcome.Unknown;
                            int iTotalNotPresent = 0;

                            foreach (DataRowView rowView in dvBoardApprovalSteps)
                            {
                                string mark = DornenoGlobal.ConvertNullAndTrim(rowView["MARK"]);
                                // check if completed, but could be "drafted" or "in handling now"
                                if (string.Compare(mark, "Afgehandeld", true) != 0)
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("Board action '{0}' is not 'Afgehandeld' but '{1}' for '{2}'", DornenoGlobal.ConvertNullAndTrim(rowView["ITEM_KEY"]), mark, diPendingItem.MainItemKey));
                                    allItemsHandled = false;
                                    break;
                                }

                                // Once any member votes to discuss, the result stays Discuss and
                                // later rows are no longer parsed, not even for not-present
                                // counts. A Discuss vote after an approval overrides it, and
                                // unknown values are ignored. Example: "AKKOORD", "0", "2" give
                                // Discuss with one member not present.
                                if (calcOutcome != BoardApprovalOutcome.Discuss)
                                {
                                    string sOutCome = DornenoGlobal.ConvertNullAndTrim(rowView[Const.C_ITEM_COLUMN_TEXT5]).ToUpper();
                                    switch (sOutCome)
                                    {
                                        case "1":
                                        case "AKKOORD":
                                        case "APPROVE":
                                            calcOutcome = BoardApprovalOutcome.Approved;
                                            break;
                                        case "2":
                                        case "DISCUSS":
                                        case "BESPREKEN":
                                            calcOutcome = BoardApprovalOutcome.Discuss;
                                            break;
                                        case "0":
                                        case "NOT PRESENT":
                                        case "NIET AANWEZIG":
                                            iTotalNotPresent++;
                                            break;
                                    }
                                }
                            }

                            if (allItemsHandled)
                            {

                                System.Diagnostics.Trace.WriteLine(string.Format("Initiating agenderen action for '{0}', outcome is '{1}' and iTotalNotPresent = '{2}'/{3}", diPendingItem.MainItemKey, calcOutcome.ToString(), iTotalNotPresent, dvBoardApprovalSteps.Count));
                                // if nobody was present, get an agenderen
                                if (calcOutcome == BoardApprovalOutcome.Unknown && iTotalNotPresent > 0 && dvBoardApprovalSteps.Count == iTotalNotPresent)
                                {
                                    calcOutcome = BoardApprovalOutcome.Discuss;
                                }

                                // If the result is still Unknown, for example when every vote
                                // holds an unrecognised value, the main item is left as is. The
                                // secretary handling and the next step still run.
                                if (calcOutcome != BoardApprovalOutcome.Unknown)
                                {
                                    //Update the MainItem field
                                    UpdateMainItemForAgenderenActivity(diPendingItem.MainItem, calcOutcome);
                                }

                                //Handle Current Secretary Activity here
                                DecisionMakingSecretaryApproval decisionMakingSecretaryApproval = new DecisionMakingSecretaryApproval(m_App);
                                // The view passed here is the same DefaultView, still filtered to
                                // board rows as set above.
                                decisionMakingSecretaryApproval.HandleDecisionMonitorActivity(diPendingItem.MainItem, dsAllLinks.Tables[0].DefaultView);

                                // This is the only path that starts a next step; every other path
                                // falls through without one.
                                diPendingItem.InstantiateNextStep(DecisionMakingLinkType.SecretaryMonitor, false, false, false);
                                return;
                            }
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("No board approval steps found for item: '{0}' sWFInstanceKey: '{1}'", diPendingItem.MainItemKey, sWFInstanceKey));
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("DataSet null or empty while processing board approval item: '{0}' sWFInstanceKey: '{1}'", diPendingItem.MainItemKey, sWFInstanceKey));
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("IDornenoItemWFInstance not found for item: '{0}' sWFInstanceKey: '{1}'", diPendingItem.MainItemKey, sWFInstanceKey));
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("(m_App = null or diPendingItem = null while CalculateFinalOutCome for board approval");
            }
        }

        /// <summary>
        /// The resource key is built from the enum name: Approved gives DECISION_APPROVED and
        /// Discuss gives DECISION_DISCUSS, loaded in NL.
        /// </summary>
        internal void UpdateMainItemForAgenderenActivity(IDornenoItem diMainItem, BoardApprovalOutcome eBAO)
        {
            if (diMainItem != null)
            {
                string sAgenderenOutCome = m_App.LoadString(("DECISION_" + eBAO.ToString()).ToUpper(), "NL");
                // On SQL Server the value goes to the column named DFUNCTION; other providers use
                // the C_ITEM_COLUMN_FUNCTION constant.
                if (m_App.DataConn.DbType == Dorneno.DornenoApp.Db.DbProvider.SqlServer)
                {
                    diMainItem.ItemDataRow["DFUNCTION"] = sAgenderenOutCome;
                }
                else
                {
                    diMainItem.ItemDataRow[Const.C_ITEM_COLUMN_FUNCTION] = sAgenderenOutCome;
                }
                
                diMainItem.Commit();
            }
        }
    }
}
