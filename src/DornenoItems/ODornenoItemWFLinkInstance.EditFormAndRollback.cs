/*
 * Saves edits made to a workflow activity through its edit form and rolls back workflow activities
 * when a completed activity is reopened. UpdateByEditFormXml reads the handler, handle date,
 * status and action from the form XML and decides whether an authentication window is needed. It
 * checks that the user may complete the activity and passes the XML to the base update. When the
 * stored status moves from AFGEHANDELD back to ACTIEF or WACHT, it calls
 * RollbackFollowingActivites, which resets this activity, deletes or resets later activities by
 * SEQUENCE, clears result and processed data on the main item, and repeats the rollback on a
 * parent decision activity. The helpers share ItemDataRow, MainItem and WorkflowInstance and
 * commit as they go, so the order of steps decides what ends up stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoApp.Msg;
using Dorneno.DornenoDoc;
using System.Text;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// Abstract class for workflow link instances
    /// </summary>
    public abstract partial class ODornenoItemWFLinkInstance : Dorneno.DornenoItems.ODornenoItem, Dorneno.DornenoItem.IDornenoItemWFLinkInstance
    {
        #region Private Methods

        /// <summary>
        /// Updates TEXT9 in the workflow link header with the act item reference from the main item
        /// </summary>
        void UpdateActItemReference()
        {
            // TEXT9 is filled only when it is empty or when the main item's display context has a
            // truthy MAINITEMMOVED entry, so an existing reference is kept unless the main item
            // was moved.
            if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT9"]).Length == 0 || Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(MainItem.DisplayContext["MAINITEMMOVED"]))
            {
                ItemDataRow["TEXT9"] = MainItem.GetActItemReference();
            }
        }

        /// <summary>
        /// Passes this instance to the application-level item helper, which records the handler
        /// change in the memo.
        /// </summary>
        private void WriteHandlerUpdateToMemo(string sOldHandler, string sNewHandler)
        {
            Application.Item.WriteHandlerUpdateToMemo(sOldHandler, sNewHandler, this);
        }

        /// <summary>
        /// Creates the next activity for the given handler and copies this activity's data onto it.
        /// Nothing happens when neither branch yields an instance, that is, when the link is not
        /// manual and WorkflowLink is null.
        /// </summary>
        private void CreateForwardedAction(string sHandler)
        {
            Dorneno.DornenoItem.IDornenoItemWFLinkInstance wfForwardLinkInstance = null;

            // A manual activity gets its successor as a new manual activity on the main item's
            // manual workflow. Otherwise the configured WorkflowLink is instantiated on the same
            // workflow instance.
            if (IsManual)
            {
                wfForwardLinkInstance = Application.WorkFlow.GetManualWorkflowInstanceFromItem(MainItem.ItemKey, MainItem.ItemType).AddManualActivity();
                // TEXT7 is copied only when the new activity has none and this one has a value, so
                // the new activity's own action value is left in place here.
                if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(wfForwardLinkInstance.ItemDataRow["TEXT7"]).Length == 0 &&
                    Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]).Length > 0)
                {
                    //Copy TEXT7 of previous manual activity for displaying it in the Ontvangen table
                    wfForwardLinkInstance.ItemDataRow["TEXT7"] = ItemDataRow["TEXT7"];
                }
                // The same guarded copy is applied to DATE3: it happens only when the new
                // activity's DATE3 is empty and this one's is filled.
                if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(wfForwardLinkInstance.ItemDataRow["DATE3"]).Length == 0 &&
                    Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE3"]).Length > 0)
                {
                    //Copy DATE3 of previous manual activity for copying text response in the forwarded activity
                    wfForwardLinkInstance.ItemDataRow["DATE3"] = ItemDataRow["DATE3"];
                }
            }
            else if (WorkflowLink != null)
            {
                wfForwardLinkInstance = WorkflowLink.Instantiate(WorkflowInstanceKey, MainItem, null, true);

            }
            if (wfForwardLinkInstance != null)
            {
                // CreatedFromForwardedAction is set true before fields are copied and committed,
                // and set back to false at the end. Any code that checks the flag during the copy
                // or the commit therefore sees that the activity came from forwarding.
                wfForwardLinkInstance.Reset();
                wfForwardLinkInstance.CreatedFromForwardedAction = true;

                // TEXT6 is copied along with the other fields only when the target handler matches
                // this activity's assignee field exactly, case included. For any other handler the
                // five remaining fields are copied.
                if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD]), sHandler) == 0)
                {
                    wfForwardLinkInstance.CopyFieldsFromSource(this, "MEMO|DATE2|TEXT5|MARK|TEXT3|TEXT6", true);
                }
                else
                {
                    wfForwardLinkInstance.CopyFieldsFromSource(this, "MEMO|DATE2|TEXT5|MARK|TEXT3", true);
                }
                // The handler field is overwritten after the copy, so the new activity is always
                // assigned to sHandler whatever the copy put there.
                wfForwardLinkInstance.ItemDataRow["TEXT5"] = ItemDataRow["TEXT5"];
                wfForwardLinkInstance.ItemDataRow[HANDLERFIELD] = sHandler;
                // If the handler name resolves to a user role key, that key is stored in
                // ITEMPROFILE_KEY2 and the role's action books are created. An empty key means no
                // role matched, and neither step runs.
                string sUserRoleKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(Dorneno.DornenoDoc.DornenoUserRole.GetUserRoleKeyFromName(sHandler, Application, true));
                if (sUserRoleKey.Length > 0)
                {
                    wfForwardLinkInstance.ItemDataRow["ITEMPROFILE_KEY2"] = sUserRoleKey;
                    Dorneno.DornenoDoc.DornenoUserRole dcsUserRole = new Dorneno.DornenoDoc.DornenoUserRole(Application, sUserRoleKey);
                    if (dcsUserRole != null)
                    {
                        dcsUserRole.CreateActionBooks();
                    }
                }

                // The delay field name comes from the application configuration. Its value is
                // carried over only when a name is configured and this row holds a non-null value
                // for it.
                string sDelayFieldName = wfForwardLinkInstance.Application.Config.WorkflowDelayField;
                if (!string.IsNullOrEmpty(sDelayFieldName) && !ItemDataRow.IsNull(sDelayFieldName))
                {
                    wfForwardLinkInstance.ItemDataRow[sDelayFieldName] = ItemDataRow[sDelayFieldName];
                }
                // DATE1, DATE2, MARK and DATE3 are copied only when they are non-null here, so a
                // DBNull on this row never clears a value the new activity already has.
                if (!ItemDataRow.IsNull("DATE1"))
                {
                    wfForwardLinkInstance.ItemDataRow["DATE1"] = ItemDataRow["DATE1"];
                }
                if (!ItemDataRow.IsNull("DATE2"))
                {
                    wfForwardLinkInstance.ItemDataRow["DATE2"] = ItemDataRow["DATE2"];
                }
                if (!ItemDataRow.IsNull("MARK"))
                {
                    wfForwardLinkInstance.ItemDataRow["MARK"] = ItemDataRow["MARK"];
                }
                if (!ItemDataRow.IsNull("DATE3"))
                {
                    wfForwardLinkInstance.ItemDataRow["DATE3"] = ItemDataRow["DATE3"];
                }
                wfForwardLinkInstance.ItemDataRow["TEXT7"] = ItemDataRow["TEXT7"];
                // Process outcome activities also pass on NUM1 and ITEMTYPE_KEY2. Authorise
                // activities of type CHECKLIST pass on ITEMTYPE_KEY2 and their checklist XmlData.
                if (LinkInstanceType == LinkType.ProcessOutcome)
                {
                    wfForwardLinkInstance.ItemDataRow["NUM1"] = ItemDataRow["NUM1"];
                    wfForwardLinkInstance.ItemDataRow["ITEMTYPE_KEY2"] = ItemDataRow["ITEMTYPE_KEY2"];
                }
                if (LinkInstanceType == LinkType.Authorise && string.Compare(ItemType2, "CHECKLIST") == 0)
                {
                    wfForwardLinkInstance.ItemDataRow["ITEMTYPE_KEY2"] = ItemDataRow["ITEMTYPE_KEY2"];
                    wfForwardLinkInstance.XmlData = XmlData;
                }
                // Postponement rows that point at this activity for the main item are repointed to
                // the new activity's key, provided this activity has a postponement row loaded.
                if (Postponement.PostponeDataRow != null)
                {
                    Application.DataConn.SqlExec("UPDATE POSTPONEMENT SET WFLINKINSTANCE_KEY=" + Application.DataConn.SqlEncode(wfForwardLinkInstance.ItemKey) + " WHERE WFLINKINSTANCE_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_KEY = " + Application.DataConn.SqlEncode(MainItemKey));
                }
                wfForwardLinkInstance.Commit();

                // ItemFieldChanged compares the original and current TEXT7 versions of this row.
                // When the action changed, both codes are written to the memo against the new
                // activity.
                if (ItemFieldChanged("TEXT7"))
                {
                    Application.Item.UpdateActionCodeInMemo(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7",DataRowVersion.Original]), Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Current]), wfForwardLinkInstance);
                }
                // If this link uses the dist algorithm everyone then change the relation to the DornenoApprovalObject with the new created workflow link instance
                if (WorkflowLink != null && WorkflowLink.UsesDistAlgoEveryone)
                {
                    // Distribution relations are first moved where this activity is the parent.
                    // Only when that update affects no rows is the child side updated instead, so
                    // a relation is moved on one side only.
                    string sSql = "UPDATE ITEMREL SET PARENT_KEY=" + Application.DataConn.SqlEncode(wfForwardLinkInstance.ItemKey) + " WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(this.ItemKey) + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND RELTYPE_KEY='WFLINKINSTDISTEVERYONE' AND ITEMREL_DELETED IS NULL";
                    if (Application.DataConn.SqlExec(sSql, Index.IX_ITEMR_PARENT_TYPE) <= 0)
                    {
                        sSql = "UPDATE ITEMREL SET CHILD_KEY=" + Application.DataConn.SqlEncode(wfForwardLinkInstance.ItemKey) + " WHERE CHILD_KEY=" + Application.DataConn.SqlEncode(this.ItemKey) + " AND PARENT_TYPE='WORKFLOWLINKINSTANCE' AND RELTYPE_KEY='WFLINKINSTDISTEVERYONE' AND ITEMREL_DELETED IS NULL";
                        Application.DataConn.SqlExec(sSql, Index.IX_ITEMR_CHILD_TYPE);
                    }
                }
                wfForwardLinkInstance.CreatedFromForwardedAction = false;

            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the record with data from the edit form
        /// </summary>
        /// <param name="xdItemData"></param>
        /// <returns></returns>
        public override bool UpdateByEditFormXml(XmlDocument xdItemData)
        {
            // Stays false unless the base update runs. An exception is traced and swallowed, and
            // the value held at that moment is returned.
            bool bRetVal = false;

            try
            {
                bool bToNextAction = false;
                // If action is "naar volgende actie" don't perform the
                // post actions. 
                if (xdItemData != null && xdItemData.FirstChild != null)
                {
                    // BOL7 is inverted: a true BOL7 means a normal update, while a false or empty
                    // BOL7 selects the next-action path. Without a BOL7 element the update stays
                    // normal.
                    if (xdItemData.FirstChild["BOL7"] != null)
                    {
                        bToNextAction = !Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(xdItemData.FirstChild["BOL7"].InnerText);
                    }
                    // This is the same node as FirstChild. Only its Action attribute is read from
                    // it, further down.
                    XmlNode xnActionNode = xdItemData.ChildNodes[0];

                    string sHandler = string.Empty;
                    if (xdItemData.FirstChild["TEXT5"] != null)
                    {
                        sHandler = xdItemData.FirstChild["TEXT5"].InnerText;
                    }
                    string sHandleDate = string.Empty;
                    if (xdItemData.FirstChild["DATE2"] != null)
                    {
                        sHandleDate = xdItemData.FirstChild["DATE2"].InnerText;
                    }
                    string sHandlerStatus = string.Empty;
                    if (xdItemData.FirstChild["MARK"] != null)
                    {
                        sHandlerStatus = xdItemData.FirstChild["MARK"].InnerText;
                    }

                    // The DisplayContext entry marks a data-only update. If present, it must hold
                    // a bool, because the cast otherwise throws and the catch below returns false.
                    bool bUpdateItemData = (DisplayContext["UpdateItemDataFromEditForm"] != null) && ((bool)DisplayContext["UpdateItemDataFromEditForm"]);

                    if (!bToNextAction)
                    {
                        bool bIsAuthenticationRequired = IsAuthenticationRequired;
                        string sAction = string.Empty;
                        if (xdItemData.FirstChild["TEXT7"] != null)
                        {
                            sAction = xdItemData.FirstChild["TEXT7"].InnerText;
                        }
                        // The authentication requirement comes from this activity unless the
                        // form's TEXT7 differs from the stored action, ignoring case. In that case
                        // it is looked up for the new action's key within the main item's type.
                        if (string.Compare(sAction, Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]), true) != 0)
                        {
                            string sActionKey = Application.WorkFlow.GetActionCodeKeyFromName(sAction, MainItem.ItemType);
                            bIsAuthenticationRequired = Application.WorkFlow.IsAuthenticationRequiredForAction(sActionKey);
                        }
                        string sActionHandle = Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(xnActionNode, "Action", string.Empty);
                        // The status is translated to English and uppercased so it can be matched
                        // against COMPLETED, whatever language the form used.
                        sHandlerStatus = Application.WorkFlow.TranslateStatus(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sHandlerStatus), "EN").ToUpper();

                        // Authentication is shown only when required and at least one of these
                        // holds: status COMPLETED, a handler given, a handle date given, or the
                        // Action attribute is HANDLEAFTERSIGN. For example, a required action with
                        // only TEXT5 filled sets the flag true.
                        if (((String.Compare(sHandlerStatus, "COMPLETED", true) == 0) ||
                            (sHandler.Length > 0) || (sHandleDate.Length > 0) ||
                            (String.Compare(sActionHandle, "HANDLEAFTERSIGN", true) == 0)) && bIsAuthenticationRequired)
                        {
                            ShowAuthenticationWindows = true;
                        }
                        else
                        {
                            ShowAuthenticationWindows = false;
                        }

                        // When the window will be shown and this is not a data-only update, the
                        // completing fields in the XML are reset. MARK goes back to the stored
                        // status in the user's language, and TEXT5 and DATE2 are emptied, so the
                        // base update below does not store them.
                        if (bIsAuthenticationRequired && ShowAuthenticationWindows && !bUpdateItemData)
                        {
                            if (xdItemData.FirstChild["MARK"] != null)
                            {
                                xdItemData.FirstChild["MARK"].InnerText = Application.WorkFlow.TranslateStatus(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["MARK"]), Application.User.Language);
                            }
                            if (xdItemData.FirstChild["TEXT5"] != null)
                            {
                                xdItemData.FirstChild["TEXT5"].InnerText = string.Empty;
                            }
                            if (xdItemData.FirstChild["DATE2"] != null)
                            {
                                xdItemData.FirstChild["DATE2"].InnerText = string.Empty;
                            }
                        }
                    }
                    else if (sHandler.Length > 0 || sHandleDate.Length > 0)
                    {   // With the "naar volgende actie" option the login window for
                        // the DigitalSignature will not be shown thus the status
                        // should be completed
                        sHandlerStatus = Application.WorkFlow.TranslateStatus("Completed", Application.User.Language);
                        // On the next-action path a given handler or date forces the completed
                        // status into the XML, because no signing window follows.
                        if (xdItemData.FirstChild["MARK"] != null)
                        {
                            xdItemData.FirstChild["MARK"].InnerText = sHandlerStatus;
                        }
                    }

                    // The old state is read from the row's Original version. The new state comes
                    // from sHandlerStatus rather than from the XML's MARK, so the reset in the
                    // authentication branch does not change it.
                    string sOldState = Application.WorkFlow.TranslateStatus(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["MARK", DataRowVersion.Original]));
                    string sNewState = Application.WorkFlow.TranslateStatus(sHandlerStatus);
                    // check if the user is allowed to complete an activity
                    if (String.Compare(sNewState, "AFGEHANDELD", true) == 0 && !(String.Compare(sOldState, sNewState) == 0))
                    {
                        // Permission is checked only on a transition into AFGEHANDELD. A refusal
                        // traces the attempt and returns false before anything is saved.
                        if (!this.CanHandleActivity(Application.User, true))
                        {
                            // we can break
                            System.Diagnostics.Trace.WriteLine(String.Format("Unauthorized attempt to handle workflow activity: item {0} user {1}", this.ItemKey, Application.User.UserName), "ERROR");
                            return false;
                        }
                    }

                    bRetVal = base.UpdateByEditFormXml(xdItemData);

                    // Rollback runs only for a form update, not a data-only one, and only when an
                    // old status is stored and it moves from AFGEHANDELD to ACTIEF or WACHT,
                    // compared without case.
                    if (!bUpdateItemData && sOldState.Length > 0)
                    {
                        if (String.Compare(sOldState, "AFGEHANDELD", true) == 0 &&
                            String.Compare(sOldState, sNewState) != 0)
                        {
                            if (sNewState.ToUpper() == "ACTIEF" || sNewState.ToUpper() == "WACHT")
                            {
                                //Reset the Sequence to the original value, so that it doesn't rollback to a higher value! (#26492)
                                if (ItemDataRow.Table.Columns.Contains("IT_SEQUENCE"))
                                {
                                    // RollbackFollowingActivites selects later activities with
                                    // SEQUENCE greater than IT_SEQUENCE. Restoring the original
                                    // value before that call keeps the selection based on the
                                    // stored position.
                                    ItemDataRow["IT_SEQUENCE"] = ItemDataRow["IT_SEQUENCE", DataRowVersion.Original];
                                }

                                //Rollback activities following the activity when the status of an activity has changed back to active or on holder from compelted
                                RollbackFollowingActivites();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bRetVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <value></value>
        public bool ShowAuthenticationWindows
        {
            // UpdateByEditFormXml writes this on every update that is not on the next-action path.
            // Otherwise the flag keeps its previous value.
            set
            {
                m_bShowAuthenticationWindows = value;
            }
            get
            {
                return m_bShowAuthenticationWindows;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="htItemFields"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public override string ValidateItem(System.Collections.Hashtable htItemFields, Dorneno.DornenoDoc.DornenoProfile.ValidateItemFormat format)
        {
            string sMsg = string.Empty;

            try
            {
                // The base validation message comes first. The handle-date check can only append
                // to it or reshape it.
                sMsg = base.ValidateItem(htItemFields, format);

                // The handle-date check is skipped for ProcessOutputCheck activities and when the
                // fields contain no DATE2.
                if (LinkInstanceType != LinkType.ProcessOutputCheck)
                {
                    if (htItemFields.Contains("DATE2"))
                    {
                        bool bInvalidDate = false;
                        // A MinValue result means no handle date was parsed, and no check is made.
                        // When the flag stays false, only dates before the start day fail. When it
                        // is set, any date up to and including the exact start time fails.
                        // Example: start 10:00 and handle 09:00 on the same day pass with the flag
                        // false (09:00 is not before midnight) but fail with it true.
                        DateTime dtHandleDate = Dorneno.DornenoDoc.DornenoDate.StringToDate(htItemFields["DATE2"], ref bInvalidDate);
                        if (dtHandleDate != DateTime.MinValue)
                        {
                            DateTime dtStartDate = Dorneno.DornenoDoc.DornenoDate.StringToDate(htItemFields["DATE1"]);
                            if ((!bInvalidDate && dtHandleDate < dtStartDate.Date) ||
                               (bInvalidDate && dtHandleDate <= dtStartDate))
                            {
                                string ignoreString = string.Empty;
                                // Any pipe-suffixed ignore part of the existing message is moved
                                // behind the new text. Example: "A|DATE1", holding no
                                // IGNOREMESSAGE text, becomes "A" plus the INVALID_HANDLEDATE
                                // string plus "|DATE1|DATE2". A message without a pipe after its
                                // first character keeps its text, and only "|DATE2" follows the
                                // new text.
                                if (sMsg.Length > 0)
                                {
                                    if (sMsg.IndexOf("|") > 0)
                                    {
                                        sMsg = sMsg.Replace(Application.LoadString("IGNOREMESSAGE"), string.Empty).Replace("|ALLOWIGNORE", string.Empty);
                                        if (sMsg.IndexOf("|") >= 0)
                                        {
                                            ignoreString = sMsg.Substring(sMsg.IndexOf("|"));
                                            sMsg = sMsg.Replace(ignoreString, string.Empty);
                                        }
                                    }
                                }
                                ignoreString += "|DATE2";
                                sMsg += Application.LoadString("INVALID_HANDLEDATE") + ignoreString;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return sMsg;
        }

        /// <summary>
        /// This function roll backs the following activities based on the current activity.
        /// </summary>        
        /// <returns>True if rolled back successfully</returns>
        public virtual bool RollbackFollowingActivites()
        {
            // Only receives the out value of GetCurrentStatusFromWFLInstance and is not read
            // afterwards.
            string sCurrentStatus = string.Empty;
            bool bRollBacked = false;
            try
            {
                // first rollback this activity
                bRollBacked = RollbackOrDelete(string.Empty, false);
                // When this activity was reset and the main item is a folder with a case type, the
                // folder's TITLE is replaced by the current status description, provided it is not
                // empty.
                if (bRollBacked && this.MainItem is Dorneno.DornenoItem.IDornenoItemFolder && ((Dorneno.DornenoItem.IDornenoItemFolder)MainItem).CaseType != null)
                {
                    string sCurrentStatusDescription = GetCurrentStatusFromWFLInstance(out sCurrentStatus);

                    if (!string.IsNullOrEmpty(sCurrentStatusDescription))
                    {
                        MainItem.ItemDataRow["TITLE"] = sCurrentStatusDescription;
                    }
                }

                //Only start rollback of following activities when the caller wants to rollback this activity
                bool bRollBackIsPossible = RollbackIsPossible(string.Empty);
                // Later activities are handled only when this activity was rolled back and
                // RollbackIsPossible allows it. Otherwise the method returns the result of
                // resetting this activity alone.
                if (bRollBacked & bRollBackIsPossible)
                {
                    // iterate through following activities for rollback
                    string[] sNextLinkKeys = GetWFInstanceKeysForRollback(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]));

                    // if not found, then find manually
                    if (sNextLinkKeys == null)
                    {
                        // Fallback when the IT_SEQUENCE query returns null, which happens when it
                        // throws. GetCorrectSequence is used only when it gives a positive number.
                        int iSequence = GetCorrectSequence();
                        if (iSequence > 0)
                            sNextLinkKeys = GetWFInstanceKeysForRollback(iSequence.ToString());
                    }

                    if (sNextLinkKeys != null && sNextLinkKeys.Length > 0)
                    {
                        ODornenoItemWFLinkInstance wfLinkInstance = null;
                        bool bRollbackNext = false;
                        StringBuilder sbRollbackItemKeys = new StringBuilder();

                        // Each later activity is loaded by key and passed this activity's key, so
                        // RollbackOrDelete takes its path for following activities: delete, or
                        // reset or suspend. For process outcome activities,
                        // AllowedtoRollbackBoardActivity can skip a key.
                        foreach (string sWFLKey in sNextLinkKeys)
                        {
                            bool bNextRolledBack = false;

                            wfLinkInstance = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWFLKey, Application, "WORKFLOWLINKINSTANCE") as ODornenoItemWFLinkInstance;

                            if (LinkInstanceType != LinkType.ProcessOutcome || AllowedtoRollbackBoardActivity(sWFLKey))
                            {
                                bNextRolledBack = wfLinkInstance.RollbackOrDelete(ItemKey, bRollBackIsPossible);
                            }
                            if (bNextRolledBack)
                            {
                                // For decision-making activities, the TEXT7 action of each
                                // rolled-back activity is gathered as an XML fragment, which
                                // becomes the audit record's data.
                                if (this is Dorneno.DornenoItem.IDecisionMakingWFLinkInstance)
                                {
                                    sbRollbackItemKeys.Append("<WFLINKINSTANCE>" + wfLinkInstance.ItemDataRow["TEXT7"]?.ToString() + "</WFLINKINSTANCE>");
                                }
                            }
                            if (bNextRolledBack && bRollbackNext == false)
                            {
                                bRollbackNext = true;
                            }
                        }
                        // The workflow instance is marked Rolledback in PHONE3 and committed only
                        // when at least one later activity was rolled back.
                        if (bRollbackNext)
                        {
                            // Set the rollback
                            WorkflowInstance.ItemDataRow["PHONE3"] = "Rolledback";
                            WorkflowInstance.Commit();
                        }
                        if (sbRollbackItemKeys.Length > 0)
                        {
                            Application.AuditRecord("WFLINKINSTANCE", MainItemKey, DornenoApp.App.AuditType.RollbackWorkFlowActivity, string.Empty, Index.None, sbRollbackItemKeys.ToString(), true);
                        }
                        bRollBacked = true;
                    }

                    Trace.WriteLine("Rollback d");
                    // The main item cleanup runs in this order: the workflow result NUM3 is
                    // cleared and committed, the status comes from the previous activity, and the
                    // chosen result is cleared. Then the processed data is cleared, which commits
                    // the main item itself, the decision-making TEXT5 is reset, and the main item
                    // is committed again.
                    if (bRollBacked)
                    {
                        Trace.WriteLine("Rollback e");

                        //Set result of link instance to NULL
                        WorkflowInstance.ItemDataRow["NUM3"] = DBNull.Value;
                        WorkflowInstance.Commit();

                        //Set memo status and "Actie" on main item
                        SetStatusFromPrevLinkInstance();

                        //Clear possible chosen result from main item
                        ClearResultFromMainItem();

                        //As an extra the following fields are set to null:
                        //PROCESSED	(USER)
                        //DATE(PROCESSED)
                        //RECEIVED_DATE
                        UpdateMainItemDataForRollback();
                        RollbackMainItemForDecisionMakingRollback();
                        
                        MainItem.Commit();

                        //Update the parent decisionmaking workflow activity when exists
                        //Find item key related to the current activity
                        string sParentKeyForWFLInstance = Application.Item.GetRelParentKey(this.ItemKey, "WORKFLOWLINKINSTANCE", "SUBWORKFLOWINSTANCE");
                        // A parent activity related through SUBWORKFLOWINSTANCE is reopened: TEXT5
                        // is cleared, MARK set to Actief and the change committed. Its own
                        // following activities are then rolled back, so the rollback climbs up
                        // nested workflows. The cast throws if the parent is another class, and
                        // the catch below traces it.
                        if (sParentKeyForWFLInstance.Length > 0)
                        {
                            //Specific design class needed for using "RollbackWorkflowLinkInstance" method
                            ODornenoItemDecisionLinkInstance dcGWTask = (ODornenoItemDecisionLinkInstance)Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sParentKeyForWFLInstance, Application, "WORKFLOWLINKINSTANCE");
                            dcGWTask.ItemDataRow["TEXT5"] = DBNull.Value;
                            dcGWTask.ItemDataRow["MARK"] = "Actief";
                            dcGWTask.Commit();
                            dcGWTask.RollbackFollowingActivites();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            return bRollBacked;
        }

        private void RollbackMainItemForDecisionMakingRollback()
        {
            // Only process outcome activities are affected. This row's TEXT5 is cleared, and the
            // main item's TEXT5 is set from ItemType2, compared without case. Any other ItemType2
            // leaves the main item's TEXT5 unchanged.
            if (LinkInstanceType == LinkType.ProcessOutcome)
            {
                ItemDataRow["TEXT5"] = DBNull.Value;
                switch (ItemType2.ToUpper())
                {
                    case "CONCEPT":
                        MainItem.ItemDataRow["TEXT5"] = "Concept";
                        break;
                    case "BOARDAPPROVAL":
                        MainItem.ItemDataRow["TEXT5"] = "Accorderen";
                        break;
                    case "PROCESSOUTCOME":
                        MainItem.ItemDataRow["TEXT5"] = "Vergaderen";
                        break;
                    default:
                        break;
                }

            }
        }

        /// <summary>
        /// PROCESSED is set to N and every main item field whose macro is DATE(PROCESSED) is
        /// cleared. RECEIVED_DATE is cleared only for folders with a case type. The method commits
        /// the main item itself.
        /// </summary>
        private void UpdateMainItemDataForRollback()
        {
            Trace.WriteLine("Updating MainItem For Rollback");
            MainItem.ItemDataRow["PROCESSED"] = "N";
            // A null list means no field carries that macro, and none is cleared.
            List<Dorneno.DornenoDoc.DornenoField> dcMacroFields = MainItem.FormFields.GetMacroFields("DATE(PROCESSED)");
            if (dcMacroFields != null)
            {
                foreach (Dorneno.DornenoDoc.DornenoField dcMacroField in dcMacroFields)
                {
                    Trace.WriteLine(dcMacroField.Field + " cleared");
                    MainItem.ItemDataRow[dcMacroField.Field] = System.DBNull.Value;
                }
            }
            if (MainItem is Dorneno.DornenoItem.IDornenoItemFolder && ((Dorneno.DornenoItem.IDornenoItemFolder)MainItem).CaseType != null)
            {
                MainItem.ItemDataRow["RECEIVED_DATE"] = System.DBNull.Value;
                Trace.WriteLine("RECEIVED_DATE cleared");
            }
            MainItem.Commit();
        }

        private bool SetStatusFromPrevLinkInstance()
        {
            // TEXT8 holds the key of the previous activity. That activity sets the main item's
            // status fields. An empty TEXT8 returns false with nothing changed.
            string sPrevLinkInstanceKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]);

            if (sPrevLinkInstanceKey.Length > 0)
            {
                Dorneno.DornenoItem.IDornenoItemWFLinkInstance wfPrevLinkInstance =
                    Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sPrevLinkInstanceKey, Application, "WORKFLOWLINKINSTANCE") as Dorneno.DornenoItem.IDornenoItemWFLinkInstance;
                return ((ODornenoItemWFLinkInstance)wfPrevLinkInstance).UpdateStatusFieldForMainItem();
            }

            return false;
        }

        /// <summary>
        /// Actually it clears when there is no result table so set in rollback
        /// </summary>
        /// <returns></returns>
        private bool ClearResultFromMainItem()
        {
            //MainItem is already set in this class
            if (MainItem is Dorneno.DornenoItem.IDornenoItemFolder)
            {
                Dorneno.DornenoItem.IDornenoItemFolder myFolder = MainItem as Dorneno.DornenoItem.IDornenoItemFolder;
                if (myFolder.CaseType != null && myFolder.CaseType.CaseTypeResults != null)
                {
                    // The function table name depends on the database provider: DFUNCTION on SQL
                    // Server, FUNCTION on any other. The clear runs only for folder main items
                    // whose case type has CaseTypeResults, and false is returned otherwise.
                    string functionTable = (Application.DataConn.DbType == DbProvider.SqlServer) ? "DFUNCTION" : "FUNCTION";
                    return Application.WorkFlow.ClearFieldWithTableInMainItem(MainItem, functionTable);
                }
            }
            return false;
        }

        private bool AllowedtoRollbackBoardActivity(string sWFLinkInstanceKey)
        {

            // Allows rollback by default. A decision-making board activity refuses only targets
            // whose ITEMTYPE_KEY2 equals the BoardActivity member name, ignoring case, so one
            // board activity does not roll back another.
            bool bAllow = true;
            if (this is Dorneno.DornenoItem.IDecisionMakingWFLinkInstance && !string.IsNullOrEmpty(sWFLinkInstanceKey))
            {
                Dorneno.DornenoItem.IDecisionMakingWFLinkInstance currentLink = this as Dorneno.DornenoItem.IDecisionMakingWFLinkInstance;
                if (currentLink != null && currentLink.DecisionMakingLinkInstanceType == Dorneno.DornenoItem.DecisionMakingLinkType.BoardActivity)
                {
                    bAllow = string.Compare(Application.Item.QueryField("ITEMTYPE_KEY2", sWFLinkInstanceKey), Dorneno.DornenoItem.DecisionMakingLinkType.BoardActivity.ToString(), true)!=0;
                }
            }
            return bAllow;
        }


        /// <summary>
        /// This function gets the WFInstance Keys of the next activities
        /// </summary>        
        /// <param name="sSequence">The sequence of this activity</param>
        /// <returns>The array of WFInstance keys found</returns>
        private string[] GetWFInstanceKeysForRollback(string sSequence)
        {
            string[] arKeys = null;
            try
            {
                // Asks the workflow instance for its related activities through WFINSTANCELINK
                // with SEQUENCE greater than the given value, in ascending SEQUENCE order. An
                // exception is traced and yields null, which makes the caller fall back to
                // GetCorrectSequence.
                Dorneno.DornenoItem.GetRelItemKeysParameters parameters = new Dorneno.DornenoItem.GetRelItemKeysParameters();
                parameters.ItemFilterCondition = "SEQUENCE > " + sSequence;
                parameters.OrderBy = "SEQUENCE";
                arKeys = WorkflowInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true, parameters);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return arKeys;
        }

        /// <summary>
        /// This function rollbacks a WFInstance with the given key, if it is the
        /// last one of the workflow. Otherwise it will be deleted
        /// </summary>        
        /// <param name="sWFLKeyBeingRollbacked">The workflow instance being rolled back</param>
        /// <param name="bRollbackIsPossibleForFirstActivity">If true, does not check firstwflinkinstance and lastwflinkinstance for rollback</param>
        /// <returns>True upon success</returns>
        public bool RollbackOrDelete(string sWFLKeyBeingRollbacked, bool bRollbackIsPossibleForFirstActivity)
        {
            bool bSuccess = false;

            //Rollback is only allowed when one of the linktypes is committal with database changes (KA,KR,KM and KPA (4, 9, 5, 8)
            //Rollback is also always allowed
            //1. after a manual activity (4)
            //2. after a distribution activity (9)
            //3. after a manually added activity that comes (5) after
            //   a manual distribution (check) (10) or a manual action (2)
            //4. after a process activity with checklist ontvangst result link (KPA) (8)
            //5. when the user is invoked manually 
            //6. when a forwarded action in kader delaying activity

            //Case 5 for rollbackisposible and case 6(Forwarded action) is for next activities of the current activity being rolled back

            try
            {
                // A non-empty key means this activity is one of the following activities of the
                // one named by the key. An empty key means this is the activity being reopened.
                sWFLKeyBeingRollbacked = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sWFLKeyBeingRollbacked);
                if (sWFLKeyBeingRollbacked.Length > 0)
                {
                    // A following activity is deleted and marked Rolledback in PHONE3 when it is
                    // decision-making or RollbackIsPossible allows it. The method returns at once,
                    // skipping the reset below.
                    if (this is Dorneno.DornenoItem.IDecisionMakingWFLinkInstance || RollbackIsPossible(sWFLKeyBeingRollbacked, bRollbackIsPossibleForFirstActivity))
                    {
                        this.DeleteItem();
                        bSuccess = true;
                        ItemDataRow["PHONE3"] = "Rolledback";
                        Commit();
                        return bSuccess;
                    }
                }

                //Only for first activity and forwarded actions
                if (sWFLKeyBeingRollbacked.Length == 0 || this.LinkInstanceType == LinkType.ForwardedAction)
                {
                    // The activity being reopened, and any forwarded action, is reset: an
                    // AFGEHANDELD status goes back to Actief, PROCESSED becomes N and the handle
                    // date DATE2 is cleared.
                    string sMark = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK"]);
                    if (String.Compare(Application.WorkFlow.TranslateStatus(sMark), "AFGEHANDELD", true) == 0)
                    {
                        ItemDataRow["MARK"] = "Actief";
                    }
                    ItemDataRow["PROCESSED"] = "N";
                    ItemDataRow["DATE2"] = DBNull.Value;
                    // For a manual distribution the distribution users are linked again and the
                    // handler is cleared, so a new handler can be chosen.
                    if (Application.WorkFlow.IsManualDistribution(this.ParentItem))
                    {
                        this.LinkManualDistribUsers();
                        ItemDataRow[HANDLERFIELD] = DBNull.Value;
                    }

                    // An Authorise activity has its TEXT5 cleared and is cast to a decision link
                    // instance, which throws if it is not one. A checklist decision rolls back its
                    // checklist and stores the checklist XML, encoded, as XmlData.
                    if (this.LinkInstanceType == LinkType.Authorise)
                    {
                        ItemDataRow["TEXT5"] = DBNull.Value;

                        Dorneno.DornenoItem.IDornenoItemDecisionLinkInstance iGWT = (Dorneno.DornenoItem.IDornenoItemDecisionLinkInstance)this;
                        if (iGWT.DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist)
                        {
                            iGWT.ChecklistInstance.Rollback(false);
                            XmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(iGWT.ChecklistInstance.ChecklistNode.OuterXml);
                        }
                    }

                    //Reset possibility to select a forwarded handler
                    ItemDataRow["BOL10"] = DBNull.Value;

                    // A role-assigned activity gets its assignment within the role redone with
                    // false before the commit.
                    if (AssignedToUserRole)
                    {
                        AssignedToUserWithinUserRole(false);
                    }

                    Commit();
                    bSuccess = true;
                }
                else if (sWFLKeyBeingRollbacked.Length > 0 && IsManual)
                {
                    // A manual following activity that was not deleted is suspended and counted as
                    // rolled back only when the triggering activity's TEXT7 action runs
                    // automatically for the main item's type. Otherwise the method returns false.
                    Dorneno.DornenoItem.IDornenoItemWFLinkInstance wfLinkInstance =
                        Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWFLKeyBeingRollbacked, Application, "WORKFLOWLINKINSTANCE") as Dorneno.DornenoItem.IDornenoItemWFLinkInstance;

                    if (GetActionExecutionType(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(wfLinkInstance.ItemDataRow["TEXT7"]), Application.Item.GetItemType(MainItemKey))
                       == Dorneno.DornenoItem.ActionExecutionType.Automatic)
                    {
                        // we have computer action.. so we do not need to rollback this one
                        // just assume rolledback
                        this.SuspendCurrentActivity();
                        Commit();
                        bSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            return bSuccess;
        }
        #endregion

        /// <summary>
        /// Function that gets the current workflow status
        /// </summary>
        /// <param name="sCurrentStatus">The current status (output parameter).</param>
        /// <returns>Current status description</returns>
        public string GetCurrentStatusFromWFLInstance(out string sCurrentStatus)
        {
            sCurrentStatus = string.Empty;
            bool bManualAction;
            // StatusList is filled here and then searched by GetCurrentStatusIndex. The
            // bManualAction value from GetStatusList is overwritten before it is used.
            StatusList = GetStatusList(out bManualAction);
            string currentStatusDesc = string.Empty;
            try
            {
                // TEXT8 names the previously handled activity, which is loaded from the expiring
                // cache. An unusable key throws, and the catch returns an empty description.
                string sHandledItemKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT8"]);
                Dorneno.DornenoItem.IDornenoItemWFLinkInstance handledLinkInstance = (Dorneno.DornenoItem.IDornenoItemWFLinkInstance)Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sHandledItemKey, this.Application, null);
                bManualAction = false;
                // Sub links are fetched only for AssignToStatusWork and Authorise activities. Any
                // other type returns a DataSet with no tables, so the TEXT8 key itself is used for
                // the lookup.
                System.Data.DataSet subLinks = GetSubLinksDataset(handledLinkInstance, ref bManualAction);
                if (subLinks != null && subLinks.Tables.Count > 0 && subLinks.Tables[0].Rows.Count > 0)
                {
                    // The key is taken from the handled activity's sub links first, then from this
                    // link's configured sub links, and last from the checklist fallback when
                    // configured links exist.
                    sHandledItemKey = GetComputerActionKey(subLinks);
                    if (string.IsNullOrEmpty(sHandledItemKey))
                    {
                        DataSet configuredLinks = WorkflowLink.GetSubLinks();
                        sHandledItemKey = GetComputerActionKey(configuredLinks);
                        if (string.IsNullOrEmpty(sHandledItemKey) && configuredLinks != null && configuredLinks.Tables[0].Rows.Count > 0)
                        {
                            sHandledItemKey = GetComputeractionKeyWhenLastStatusIsChecklist(configuredLinks);
                        }

                    }
                }

                if (!string.IsNullOrEmpty(sHandledItemKey))
                {
                    // An index of -1 or lower means no status matched, and the description stays
                    // empty.
                    int iIndex = GetCurrentStatusIndex(sHandledItemKey, bManualAction);
                    if (iIndex > -1)
                    {
                        currentStatusDesc = SetCurrentStatus(iIndex, handledLinkInstance, out sCurrentStatus);
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return currentStatusDesc;
        }

        private System.Data.DataSet GetSubLinksDataset(Dorneno.DornenoItem.IDornenoItemWFLinkInstance diHandledItem, ref bool bManualAction)
        {
            System.Data.DataSet retDataSet = new System.Data.DataSet();
            // Returns an empty DataSet for every link type except the two handled here.
            switch (diHandledItem.LinkInstanceType)
            {
                case DornenoApp.WorkFlow.LinkType.AssignToStatusWork:
                    retDataSet = diHandledItem.WorkflowLink.GetSubLinks();
                    break;
                // this used not to be needed, but we need this in case of creating 
                // a Gewone taak or voeg checklist toe activity
                case DornenoApp.WorkFlow.LinkType.Authorise:
                    bool bCurrentLinkIsChecklist = string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(this.ItemType2), Dorneno.DornenoItem.LinkDecisionType.Checklist.ToString(), true) == 0;
                    bool bParentLinkIsChecklist = string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(diHandledItem.ItemType2), Dorneno.DornenoItem.LinkDecisionType.Checklist.ToString(), true) == 0;
                    // note that we verify if only one of the parents is a checklist otherwise there will the same actioncode for this workflow activity
                    if ((bCurrentLinkIsChecklist && !bParentLinkIsChecklist) || (!bCurrentLinkIsChecklist && bParentLinkIsChecklist))
                    {
                        if (LinkInstanceType == LinkType.Authorise)
                        {
                            bManualAction = true;
                        }
                    }
                    retDataSet = diHandledItem.WorkflowLink.GetSubLinks();
                    break;

            }
            return retDataSet;
        }


        private int GetCurrentStatusIndex(string sHandledItemKey, bool bManualAction)
        {
            string sLastAction = Application.Item.QueryField("TEXT7", Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sHandledItemKey));
            // The stored action is split at its first dash, and the trimmed part after it is
            // matched against StatusList without case. Example: "X-Review" matches an entry
            // "review". A value without a dash or without a match goes to the result-link lookup.
            string[] sArrAction = sLastAction.Split(new char[] { '-' }, 2);
            int iIndex = -1;
            if (sArrAction.Length > 1)
            {
                iIndex = StatusList.FindIndex(delegate(string s)
                {
                    return s.ToLower() == sArrAction[1].ToLower().Trim();
                });
            }
            if (iIndex < 0)
            {
                // maybe the last handled action is a result link so we have to get it's parent for the status
                iIndex = GetStatusIndexForResult(sHandledItemKey, iIndex);
            }
            // if the xml is described then the next status will be used instead
            return bManualAction ? --iIndex : iIndex;
        }

        /// <summary>
        /// This function gets the status index for a result based on the previous workflow activity.
        /// 
        /// If the last action was a result action and its possible next link is a status edit link then we have to use
        /// the status edit link for the current status instead of the result link action 
        /// (the result is not needed any more when the status edit link is entered into the workflow status)
        /// </summary>        
        /// <param name="sHandledItemKey">The key of the result action handled</param>
        /// <param name="iIndex">The current index</param>
        /// <returns>The status index found/returned</returns>
        private int GetStatusIndexForResult(string sHandledItemKey, int iIndex)
        {
            // The handled key is loaded as a workflow link, and null leaves the index unchanged.
            // Only the first next link is checked. When it is a Status link, the index comes from
            // the handled link's status table instead.
            Dorneno.DornenoItem.IDornenoItemWFLink handledLink = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sHandledItemKey, Application) as Dorneno.DornenoItem.IDornenoItemWFLink;
            if (handledLink == null)
                return iIndex;

            string[] sNextLinks = Application.WorkFlow.GetNextLinksForLink(handledLink);
            if (sNextLinks.Length > 0)
            {
                Dorneno.DornenoItem.IDornenoItemWFLink nextLink = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sNextLinks[0], Application) as Dorneno.DornenoItem.IDornenoItemWFLink;
                if (nextLink != null)
                {
                    if (nextLink.LinkType == DornenoApp.WorkFlow.LinkType.Status)
                    {
                        iIndex = GetStatusIndexFromStatusTable(handledLink);
                    }
                }
            }

            return iIndex;
        }




    }
}
