/*
 * Represents one activity (link instance) in a decision-making case workflow. Its sub-type is read
 * from the ITEMTYPE_KEY2 column. When the activity is handled, Handle dispatches on that sub-type
 * to helper classes that create, close or evaluate the following activities. InstantiateNextStep
 * walks the chain approval, board, secretary, meeting, final outcome. It skips every step that
 * StepAvailable reports as unavailable and writes a status text into the main item's TEXT5. Commit
 * adds a note to Memo when MARK changes to handled and sets a DisplayContext flag so FetchItemData
 * leaves the numeric outcome in TEXT5 untranslated while saving. The m_bActivateMonitor field is
 * shared between InstantiateNextStep and Handle within one object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using System.Linq;
using System.Diagnostics;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// Work flow link instance of a decision making work flow.
    /// </summary>
    public class ODecisionMakingWFLinkInstance : ODornenoItemWFLinkInstance, IDecisionMakingWFLinkInstance
    {
        /// <summary>
        /// Constructor of the class. Use this constructor if the key of the work flow link instance is known.
        /// </summary>
        /// <param name="sItemKey">Item key of the work flow link instance</param>
        public ODecisionMakingWFLinkInstance(string sItemKey) : this(sItemKey, null)
        {

        }


        /// <summary>
        /// Starts true and is cleared only by the final-outcome branch of InstantiateNextStep.
        /// Handle reads it after its own possible InstantiateNextStep call, so a skipped approval
        /// phase that runs all the way to the final outcome starts no decision monitor. The value
        /// lives only in this object and is not part of the row.
        /// </summary>
        private bool m_bActivateMonitor = true;
        /// <summary>
        /// Constructor of the class. Use this constructor if the key of the work flow link instance is known.
        /// </summary>
        /// <param name="sItemKey">Item key of the work flow link instance</param>
        /// <param name="app">Instance of the DornenoX application object</param>
        public ODecisionMakingWFLinkInstance(string sItemKey, App app) : base(sItemKey, app)
        {
        }

        /// <summary>
        /// Constructor of the class. Use this constructor if the work flow link instance is know not to exist yet.
        /// </summary>
        public ODecisionMakingWFLinkInstance()
        {
        }

        /// <summary>
        /// Returns the workflow link type of the link instance
        /// </summary>
        public override LinkType LinkInstanceType
        {
            get
            {
                // This value is constant for every instance of this class whatever the row holds;
                // the finer decision-making sub-type comes from DecisionMakingLinkInstanceType.
                return LinkType.DecisionMakingLink;
            }
        }

        /// <summary>
        /// Returns the decisionmaking link type of the link instance
        /// </summary>
        public DecisionMakingLinkType DecisionMakingLinkInstanceType
        {
            get
            {
                // The result stays Undefined when no row is loaded. When the parse fails,
                // Enum.TryParse overwrites the out value with the enum's zero value.
                DecisionMakingLinkType result = DecisionMakingLinkType.Undefined;
                if (ItemDataRow != null)
                {
                    // The column text is trimmed and null becomes empty before parsing, and case
                    // is ignored, so "approval" and "Approval" give the same member. Enum.TryParse
                    // also accepts a numeric string such as "3" as the member with that value.
                    Enum.TryParse<DecisionMakingLinkType>(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]), true, out result);
                }
                return result;
            }
        }

        /// <summary>
        /// Checks if the user is allowed to edit.
        /// </summary>
        /// <param name="sCurrentActivityUserRole"></param>
        /// <param name="sDMDDecisionMakingStage"></param>
        /// <returns></returns>
        public bool AllowedToEdit(out string sCurrentActivityUserRole, string sDMDDecisionMakingStage)
        {
            // A new DecisionMakingWFLink is built for every call. The decision itself, including
            // the role returned through the out parameter, comes from that object with this
            // instance passed in.
            IDecisionMakingWFLink decisionMakingWFLink = new DecisionMakingWFLink(this.Application);

            return decisionMakingWFLink.AllowedToEdit(this, out sCurrentActivityUserRole, sDMDDecisionMakingStage);
        }

        /// <summary>
        /// Action to be performed when the link instance is handled
        /// </summary>
        /// <param name="sWFInstanceKey">The key of the link instance being handled</param>
        protected override void Handle(string sWFInstanceKey)
        {
            // Any exception is written to the trace and rethrown with its stack intact. The
            // finally block removes the main item's EndDates cache entry whether the handling
            // succeeds or fails.
            try
            {
                IDecisionMakingWFLink decisionMakingWFLink = new DecisionMakingWFLink(this.Application);

                // Sub-types without a case here, such as Revision, SecretaryMonitor and Undefined,
                // do nothing apart from the cache removal in finally.
                switch (DecisionMakingLinkInstanceType)
                {
                    case DecisionMakingLinkType.Approval:
                    case DecisionMakingLinkType.Concept:

                        // The approval phase is skipped when either the SKIPAPPROVALPHASE display
                        // flag is true or the main item's container is set to skip it. The case
                        // then jumps to the board step, which can cascade further through
                        // InstantiateNextStep when the board is not available.
                        if (DornenoGlobal.ConvertNullToBool(this.DisplayContext["SKIPAPPROVALPHASE"]) || MainItem.Container.SkipApprovalPhase)
                        {
                            this.InstantiateNextStep(DecisionMakingLinkType.None);
                        }

                        // This check runs after the possible jump above. If that jump reached the
                        // final outcome, m_bActivateMonitor is false by now and no monitor
                        // activity is created.
                        if (m_bActivateMonitor)
                        {
                            DecisionMakingDecisionMonitor decisionMakingDecisionMonitor = new DecisionMakingDecisionMonitor(this.Application);
                            decisionMakingDecisionMonitor.InitiateDecisionMonitorActivity(this);
                        }

                        break;
                    case DecisionMakingLinkType.Feedback:
                        // HandleFeedbackActivities sets DoNotSendMail on feedback activities that
                        // it closes in bulk, so those activities send no completion mail.
                        if (!DornenoGlobal.ConvertNullToBool(this.DisplayContext["DoNotSendMail"]))
                        {
                            // The mail goes to the full name resolved from the user name in the
                            // main item's ITEM_CREATED_BY column.
                            string applicantFullname = this.Application.Item.GetFullNameFromUserName(DornenoGlobal.ConvertNullAndTrim(this.MainItem.ItemDataRow["ITEM_CREATED_BY"]));
                            this.Application.WorkFlow.SendEmailNotification(applicantFullname, this, "DecisionMaking_FeedbackCompletedEmailTemplate_"
                                , this.Application.LoadString("DECISION_FEEDBACKHANDLEDEMAIL_SUBJECT"));
                        }
                        else
                        {
                            // The flag is removed after one use, so a later handling of the same
                            // object without the flag sends mail again.
                            this.DisplayContext.Remove("DoNotSendMail");
                        }
                        break;
                    case DecisionMakingLinkType.ApproveReject:
                        bool approved = false;
                        // The outcome is trimmed and upper-cased before comparing. For example, "
                        // approve " becomes "APPROVE" and counts as approval, while empty or any
                        // other text counts as rejection.
                        string selectedOutcome = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"]).ToUpper();
                        if (selectedOutcome == "1" ||  selectedOutcome == "AKKOORD" || selectedOutcome == "APPROVE")
                        {
                            approved = true;
                        }

                        // The approval result is passed as bInitiateNextApproval, so
                        // ProcessCurrentApprovalrouteLink receives whether this vote approved.
                        this.InstantiateNextStep(DecisionMakingLinkType.ApproveReject, approved);
                        break;

                    case DecisionMakingLinkType.None:
                        // A handled board-vote activity (sub-type None) lets the board approval
                        // helper compute the final outcome from this link.
                        DecisionMakingBoardApproval decisionMakingBoardApproval = new DecisionMakingBoardApproval(this.Application);
                        decisionMakingBoardApproval.CalculateFinalOutCome(this);
                        break;

                    case DecisionMakingLinkType.Agenderen:
                        // The secretary's agenda activity takes the board outcome to the meeting;
                        // the secretary monitor, closed after the votes, starts no step.
                        decisionMakingWFLink.ProcessBoardOutcome(this);
                        break;
                    case DecisionMakingLinkType.ProcessMeeting:

                        // The meeting outcome is processed before the monitor check, whatever the
                        // outcome.
                        decisionMakingWFLink.ProcessMeetingOutcome(this);

                        // Only a trimmed TEXT5 of exactly "2" (the postpone code, as mapped in
                        // GetProcessOutcomeText) leaves the decision monitor activity open; every
                        // other value handles it.
                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"]), "2") != 0) //In case not to postpone
                        {
                            DecisionMakingDecisionMonitor decisionMakingDecisionMonitor = new DecisionMakingDecisionMonitor(this.Application);
                            decisionMakingDecisionMonitor.HandleDecisionMonitorActivity(this);
                        }
                        break;
                    case DecisionMakingLinkType.FinalOutcome:
                        DecisionMakingFinalOutcome decisionMakingFinalOutcome = new DecisionMakingFinalOutcome(this.Application);
                        // The final PDF is created and the main item processed only once; check-in
                        // of all case documents and the main item commit run on every handling.
                        if (!MainItem.IsProcessed)
                        {
                            decisionMakingFinalOutcome.CreateFinalPDFandProcessMainItem(this);
                        }
                        decisionMakingFinalOutcome.CheckInAllCaseDocuments(MainItem as IDornenoItemDocument);
                        MainItem.Commit();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace after tracing.
                Trace.WriteLine(ex);
                throw;
            }
            finally
            {
                //Bust cahce when item gets handeled.
                this.Application.Cache.InMemoryCache.Remove($"EndDates_{this.MainItemKey}");
            }

        }


        /// <summary>
        /// Inititiates an approval route during approval or concept activity
        /// </summary>
        /// <param name="sApprovalRouteID">ApprovalRoute ITEM KEY</param>
        public void InitiateApprovalRouteAndHandleConcept(string sApprovalRouteID)
        {
            // Nothing happens for an empty route id, for sub-types other than the four listed, or
            // when the container skips the approval phase. Exceptions are traced and rethrown.
            try
            {
                if (!string.IsNullOrEmpty(sApprovalRouteID))
                {
                    if (this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Approval ||
                        this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Concept ||
                        this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Revision ||
                        this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.ApproveReject)
                    {
                        if (!MainItem.Container.SkipApprovalPhase)
                        {
                            // The chosen route id is stored as a user variable before any linking
                            // happens.
                            this.Application.User.SetUserVar("APPROVALROUTE", sApprovalRouteID);

                            IDornenoItemApprovalRoute dornenoItemApprovalRoute = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sApprovalRouteID, this.Application) as IDornenoItemApprovalRoute;

                            //starting from the first userrole int he approval route
                            GetRelItemKeysParameters param = new GetRelItemKeysParameters();
                            // Ordering the route details by SEQUENCE makes element 0 the first
                            // role of the route.
                            param.OrderBy = "SEQUENCE";
                            string[] sApprovalRouteDetails = dornenoItemApprovalRoute.GetRelItemKeys("USRROLE", "APPROVALROUTEDETAILS", true, param);
                            if (sApprovalRouteDetails != null)
                            {
                                // An empty first role leaves the case unchanged: no link,
                                // activity, note or status update.
                                string sFirstRole = sApprovalRouteDetails[0];
                                if (!string.IsNullOrEmpty(sFirstRole))
                                {

                                    //Link the approval route with the case
                                    MainItem.LinkItemByKey(dornenoItemApprovalRoute.ItemKey, "APPROVALROUTEINSTANCE", false, "APPROVALROUTE");

                                    IDecisionMakingWFLink decisionMakingWFLink = new DecisionMakingWFLink();
                                    decisionMakingWFLink.Application = this.Application;
                                    decisionMakingWFLink.AssignApprovalActivity(this.MainItem, sFirstRole);

                                    // The template's %1 receives the acting user's full name and
                                    // %2 the route name from the route's TEXT1 column.
                                    string sNote = this.Application.LoadString("APPROVALROUTELINKED_COMMENT");
                                    string sApprovalRoute = DornenoGlobal.ConvertNullAndTrim(dornenoItemApprovalRoute.ItemDataRow["TEXT1"]);
                                    sNote = sNote.Replace("%1", this.Application.User.FullName).Replace("%2", sApprovalRoute);
                                    // An empty template, for example when the resource string is
                                    // missing, adds no remark.
                                    if (!string.IsNullOrEmpty(sNote))
                                    {
                                        this.Application.WorkFlow.AddRemarksInItemComment(sNote, this);
                                    }

                                    //Update Case Outcome and Audit statuschange.
                                    if (this.MainItem != null)
                                    {
                                        // The main item's status text becomes "Accorderen", the
                                        // same value InstantiateNextStep writes when board or redo
                                        // approval starts.
                                        this.MainItem.ItemDataRow["TEXT5"] = "Accorderen";

                                        sNote = this.Application.LoadString("APPROVALROUTELINKEDAUDIT_COMMENT");
                                        // The route name is put in double quotes before it
                                        // replaces %name. The note is stored in the audit record
                                        // wrapped in COMMENT tags.
                                        sNote = sNote.Replace("%name", "\"" + sApprovalRoute + "\"");
                                        this.Application.AuditRecord("ITEM", this.MainItem.ItemKey, App.AuditType.Update, string.Empty, Index.None, "<COMMENT>" + sNote + "</COMMENT>", true);
                                        // The main item is committed before this activity, so the
                                        // case status is saved even when the activity itself stays
                                        // open.
                                        this.MainItem.Commit();
                                    }

                                    // Revision and ApproveReject activities stay open. Approval
                                    // and Concept activities are marked "Afgehandeld" and
                                    // committed through this class's Commit, which then finds the
                                    // changed MARK.
                                    if (this.DecisionMakingLinkInstanceType != DecisionMakingLinkType.Revision &&
                                        this.DecisionMakingLinkInstanceType != DecisionMakingLinkType.ApproveReject)
                                    {
                                        this.ItemDataRow["MARK"] = "Afgehandeld";
                                        this.Commit();
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }

        }

        /// <summary>
        /// Marks feedback activities as handled.
        /// </summary>
        public void HandleFeedbackActivities()
        {
            // Exceptions are traced and rethrown, so one failing activity stops the remaining
            // ones.
            try
            {
                DataSet dsLinkInstances = null;
                // The workflow instances are visited in SEQUENCE order, and every visible link
                // instance of each is checked.
                GetRelItemKeysParameters param = new GetRelItemKeysParameters();
                param.OrderBy = "SEQUENCE";

                string[] sWFInstanceKeys = MainItem.GetRelItemKeys("WORKFLOWINSTANCE", "DOCUMENTWF", true, param);
                foreach (string sWFInstanceKey in sWFInstanceKeys)
                {
                    IDornenoItemWFInstance instance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWFInstanceKey, Application) as IDornenoItemWFInstance;
                    if (instance != null)
                    {
                        dsLinkInstances = instance.GetVisibleWorkflowLinkInstances();
                    }

                    foreach (DataRow dr in dsLinkInstances.Tables[0].Rows)
                    {

                        // A row is closed only when its ITEMTYPE_KEY2 equals "Feedback" ignoring
                        // case and its PROCESSED column is not true, so feedback that is already
                        // processed is left alone.
                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY2"]), DecisionMakingLinkType.Feedback.ToString(), true) == 0
                            && !DornenoGlobal.ConvertNullToBool(dr["PROCESSED"]))
                        {
                            // Mark the link as handled without sending mail to the feedback provider.
                            IDornenoItemWFLinkInstance myLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), Application) as IDornenoItemWFLinkInstance;

                            if (myLinkInstance != null)
                            {
                                // The flag is set in the loaded activity's DisplayContext before
                                // its commit; Handle's Feedback case in this class reads that flag
                                // and then removes it.
                                myLinkInstance.DisplayContext["DoNotSendMail"] = "1";
                                myLinkInstance.ItemDataRow["MARK"] = "Afgehandeld";
                                myLinkInstance.Commit();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }


        /// <summary>
        /// Locks the files attached to the decisionmaking link when workflow link is active. Files are unlocked on completion of the workflow link.
        /// </summary>
        /// <param name="bLock">Lock or Unlock</param>
        public void LockUnLockAttachments(bool bLock)
        {
            // Exceptions are traced and swallowed, so the caller gets no sign that a lock or
            // unlock failed.
            try
            {
                // When file locking is disabled in the configuration, the method does nothing.
                if (Application.Config.EnableFileLocking)
                {

                    // One blob item object is reused for every attachment by reassigning its
                    // ItemKey inside the loop.
                    IDornenoItemBlob dornenoItemBlob = DornenoItem.DornenoItem.GetIDornenoItemFromType("BLOB") as IDornenoItemBlob;
                    dornenoItemBlob.Application = Application;

                    if (dornenoItemBlob != null)
                    {
                        // Only BLOB items related to the main item through the DECISIONATTACHMENT
                        // relation are locked or unlocked.
                        string[] sAttachedFiles = MainItem.GetRelItemKeys("BLOB", "DECISIONATTACHMENT", true);

                        if (sAttachedFiles != null && sAttachedFiles.Length >= 0)
                        {
                            foreach (string sFile in sAttachedFiles)
                            {
                                dornenoItemBlob.ItemKey = sFile;
                                // Keys whose blob item does not exist are skipped in both
                                // directions.
                                if (dornenoItemBlob.Exists)
                                {
                                    if (bLock)
                                    {
                                        // When locking, the main item's check-in/out status is
                                        // updated with false for each existing file. Each blob is
                                        // then locked under the owner name "~DMD" with the current
                                        // UTC time.
                                        MainItem.UpdateCheckInOutStatus(false);
                                        dornenoItemBlob.Lock("~DMD", DateTime.UtcNow);
                                    }
                                    else
                                    {
                                        // When unlocking, each locked blob is released under the
                                        // name it is locked by, whoever that is, and blobs without
                                        // a lock are left untouched.
                                        if (!string.IsNullOrEmpty(dornenoItemBlob.LockedBy))
                                            dornenoItemBlob.Unlock(dornenoItemBlob.LockedBy);
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }


        /// <summary>
        /// Builds a decision sentence and puts it at the front of this activity's Memo. Failures
        /// are only traced and leave Memo unchanged unless it was already assigned.
        /// </summary>
        private void UpdatePendingItemNotes(string sActivityOutcome, string sHandler)
        {
            try
            {
                string sAction = string.Empty;
                // The comparison is exact and case-sensitive. If the handler in TEXT3 is the
                // acting user, a one-person template is used; otherwise a template naming both the
                // handler (%1) and the acting user (%2) is used.
                if (string.Compare(sHandler, this.Application.User.FullName) == 0)
                {
                    sAction = this.Application.LoadString("ACTIVITY_DECISION_ACTION");
                    // %ACTCODE% gets the activity's TEXT7 and %OUTCOME% gets the outcome text,
                    // each wrapped in double quotes.
                    sAction = sAction.Replace("%1", this.Application.User.FullName).Replace("%ACTCODE%", "\"" + DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]) + "\"").Replace("%OUTCOME%", "\"" + sActivityOutcome + "\"");
                }
                else
                {
                    sAction = this.Application.LoadString("ACTIVITY_DECISION2_ACTION");
                    sAction = sAction.Replace("%1", sHandler).Replace("%2", this.Application.User.FullName).Replace("%ACTCODE%", "\"" + DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT7"]) + "\"").Replace("%OUTCOME%", "\"" + sActivityOutcome + "\"");

                }
                // An existing memo is kept as a comment after the action. For example, Memo "ok"
                // becomes the action, a space, and the WITH_COMMENT text with %COMMENT% replaced
                // by ": ok".
                if (!string.IsNullOrEmpty(this.Memo))
                {
                    this.Memo = sAction + " " + this.Application.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": " + this.Memo);
                }
                else
                {
                    this.Memo = sAction;
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Adds the postpone note to the main item rather than to this activity's Memo. An empty
        /// template adds nothing.
        /// </summary>
        private void AddPostponeNote()
        {
            string sPostponeNote = this.Application.LoadString("DECISION_POSTPONE_ACTION");
            if (sPostponeNote.Length > 0)
            {
                // %USERROLE% is filled from this activity's TEXT3 and %USER% from the acting
                // user's full name.
                sPostponeNote = sPostponeNote.Replace("%USERROLE%", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT3"])).Replace("%USER%", this.Application.User.FullName);
                if (!string.IsNullOrEmpty(this.Memo))
                {
                    // The return ensures that only one note is added, either with or without the
                    // memo comment.
                    this.MainItem.AddNote(sPostponeNote + " " + this.Application.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": " + this.Memo));
                    return;
                }

                this.MainItem.AddNote(sPostponeNote);

            }
        }
        /// <summary>
        /// Updates the notes of the main item when the activity is handled, then commits.
        /// </summary>
        public override void Commit()
        {
            // Exceptions are traced and rethrown. The finally block always removes the outcome
            // translation flag.
            try
            {
                // The test below fires only when MARK was changed in this edit and its current
                // value translates to "Afgehandeld". Saving an already handled
                // activity again adds no note.
                string sCurrentState = this.Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["MARK", DataRowVersion.Current]).ToUpper(), "NL");
                string sOriginalState = this.Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["MARK", DataRowVersion.Original]).ToUpper(), "NL");

                // FetchItemData turns a numeric TEXT5 into text unless this flag is set. It must
                // be set before base.Commit so the outcome stays a code while saving. It is
                // removed again when the commit ends, also when it fails.
                this.DisplayContext["DONOTTRANSLATE_OUTCOME"] = "1"; // Outcome is gonna be saved as numeric.

                if (string.Compare(sOriginalState, sCurrentState, true) != 0 && string.Compare(sCurrentState, "Afgehandeld", true) == 0) //Mark on last activity
                {
                    string sProcessAction = string.Empty;
                    // A SecretaryMonitor activity, and any sub-type without a case here, is saved
                    // without an added note.
                    switch (DecisionMakingLinkInstanceType)
                    {
                        case DecisionMakingLinkType.SecretaryMonitor:

                            break;
                        case DecisionMakingLinkType.ApproveReject:
                            // The outcome counts as approval as in Handle: "1", "AKKOORD" or
                            // "APPROVE" (the code, or its text after FetchItemData).
                            if ("|1|AKKOORD|APPROVE|".IndexOf("|" + DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"]).ToUpper() + "|") >= 0)
                            {
                                sProcessAction = this.Application.LoadString("DECISION_APPROVE");
                            }
                            else
                            {
                                sProcessAction = this.Application.LoadString("REJECT_TITLE");
                            }
                            // TEXT3 holds the handler, which decides between the one-person and
                            // the two-person note template.
                            this.UpdatePendingItemNotes(sProcessAction, DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT3"]));

                            break;
                        case DecisionMakingLinkType.ProcessMeeting:

                            sProcessAction = string.Empty;
                            // TEXT5 still holds the numeric code here because the translation flag
                            // is set, so it can be compared with "2" and looked up by code.
                            string sResult = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"]);

                            // first store the result (outcome) coded in the instance
                            // then look up the actual caption of the outcome in the table
                            if (!string.IsNullOrEmpty(sResult))
                            {
                                sProcessAction = GetProcessOutcomeText(sResult);
                                // A postpone writes a separate note on the main item; every other
                                // outcome is written into this activity's Memo.
                                if (sResult == "2") //Postpone
                                {
                                    this.AddPostponeNote();

                                }
                                else
                                {
                                    this.UpdatePendingItemNotes(sProcessAction, DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT3"]));

                                }
                            }
                            // The main item's TEXT4 gets the outcome caption, or an empty string
                            // when TEXT5 was empty. This is the same column
                            // SetOutcomeWhenNoProcessMeetingRole fills when no meeting step
                            // exists.
                            MainItem.ItemDataRow["TEXT4"] = sProcessAction;

                            break;


                        case DecisionMakingLinkType.None:

                            sProcessAction = string.Empty;
                            // Codes 0, 1 and 2 are replaced by resource texts. Any other value
                            // passes through as the outcome text unchanged; for example, "3" stays
                            // "3".
                            sProcessAction = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"]); //0 NotPresent, 1 = Approve, 2 = Discuss
                            switch (sProcessAction)
                            {
                                case "0":
                                    sProcessAction = this.Application.LoadString("DECISION_NOTPRESENT");
                                    break;
                                case "1":
                                    sProcessAction = this.Application.LoadString("DECISION_APPROVE");

                                    break;
                                case "2":
                                    sProcessAction = this.Application.LoadString("DECISION_DISCUSS");
                                    break;
                            }

                            this.UpdatePendingItemNotes(sProcessAction, DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT3"]));
                            break;
                    }
                }

                // All note and column changes above are made before the base commit runs.
                base.Commit();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
            finally
            {
                // The flag is removed only if present, so a later FetchItemData translates the
                // outcome again.
                if (this.DisplayContext.Contains("DONOTTRANSLATE_OUTCOME"))
                {
                    this.DisplayContext.Remove("DONOTTRANSLATE_OUTCOME");
                }
            }
        }


        /// <summary>
        /// Turns an outcome code into its caption. When no caption is found, the code itself is
        /// returned.
        /// </summary>
        private string GetProcessOutcomeText(string sOutcome)
        {
            IDornenoItemTable dornenoItemTable = DornenoItem.DornenoItem.GetIDornenoItemFromKey("PROCESSOUTCOMETABLE", this.Application, "TABLE") as IDornenoItemTable;
            // Without the PROCESSOUTCOMETABLE table item, codes 0 to 3 map to fixed "NL" resource
            // strings. Other codes are returned unchanged.
            if (dornenoItemTable == null || !dornenoItemTable.Exists)
            {
                // outcome table does not exist; use default texts (based on enum FinalProcessMeetingOutcomeType)
                switch (sOutcome)
                {
                    case "0":
                        sOutcome = this.Application.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHOUTCHANGES","NL");
                        break;
                    case "1":
                        sOutcome = this.Application.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHCHANGES", "NL");
                        break;
                    case "2":
                        sOutcome = this.Application.LoadString("PROCESSMEETINGOUTCOME_POSTPONE", "NL");
                        break;
                    case "3":
                        sOutcome = this.Application.LoadString("PROCESSMEETINGOUTCOME_NODECISION", "NL");
                        break;
                }
            }
            else
            {
                // outcome table exists; read from resource, then strip it from the first (tabbed) part (the number, for ordering purposes only)
                DataSet outcomeDataSet = dornenoItemTable.GetTableValues();
                // When the table yields no data set or tables, the code is returned unchanged.
                if (outcomeDataSet != null && outcomeDataSet.Tables != null && outcomeDataSet.Tables.Count > 0)
                {
                    // Single quotes are doubled so the code forms a valid DataTable.Select
                    // literal; for example, it's becomes 'it''s'. The first matching row is used.
                    DataRow dataRow = outcomeDataSet.Tables[0].Select($"VALUEMEMBER = '{sOutcome.Replace("'", "''")}'").FirstOrDefault();
                    if (dataRow != null)
                    {
                        sOutcome = dataRow["DISPLAYMEMBER"].ToString();
                        sOutcome = sOutcome.Substring(sOutcome.IndexOf('\u00A0') + 1);
                    }
                }
            }
            return sOutcome;
        }
        /// <summary>
        /// Redirects case to the next activity depending on the DecisionMakingLinkType passed
        /// </summary>
        /// <param name="dmlNext"></param>
        /// <param name="bInitiateNextApproval"></param>
        /// <param name="bUpdateResult"></param>
        /// <param name="bReDo"></param>
        public virtual void InstantiateNextStep(DecisionMakingLinkType dmlNext, bool bInitiateNextApproval = true, bool bUpdateResult = true, bool bReDo = false)
        {
            // Each step either starts its activity, sets the case status in the main item's TEXT5
            // and commits, or falls through to the next step. For example, None with an empty
            // container TEXT5 marks the board as not applicable and moves to SecretaryMonitor.
            // With no secretary role it moves to ProcessMeeting, and with no meeting role it sets
            // TEXT4 and ends at FinalOutcome.
            try
            {
                IDecisionMakingWFLink decisionMakingWFLink = new DecisionMakingWFLink(Application);

                switch (dmlNext)
                {
                    case DecisionMakingLinkType.Concept:
                        // A Concept step recreates the concept activity and resets the case status
                        // to "Concept".
                        decisionMakingWFLink.RecreateConcept(this);
                        MainItem.ItemDataRow["TEXT5"] = "Concept";
                        break;
                    case DecisionMakingLinkType.ApproveReject:

                        if (StepAvailable(DecisionMakingLinkType.ApproveReject))
                        {
                            if (bReDo)
                            {
                                // A redo reassigns approval to the last role of the first linked
                                // approval route, not to its first role.
                                string sLastRoleinApprovalRoute = Dorneno.DornenoItem.DornenoItemApprovalRoute.GetApprovalRouteDetails(MainItem.GetRelItemKeys("APPROVALROUTE", "APPROVALROUTEINSTANCE", true)[0], Application, false).Last();
                                decisionMakingWFLink.AssignApprovalActivity(MainItem, sLastRoleinApprovalRoute);
                                MainItem.ItemDataRow["TEXT5"] = "Accorderen";
                            }
                            else
                            {
                                // Without a redo, the current approval route link is processed;
                                // the approval result from Handle arrives as
                                // bInitiateNextApproval.
                                decisionMakingWFLink.ProcessCurrentApprovalrouteLink(this, bInitiateNextApproval);
                            }
                        }
                        else
                        {
                            if (bReDo)
                            {
                                // With the approval phase skipped, a redo falls back to a new
                                // concept; otherwise the case moves on to the board step without
                                // the redo flag.
                                this.InstantiateNextStep(DecisionMakingLinkType.Concept, bInitiateNextApproval, bUpdateResult, bReDo);
                            }
                            else
                            {
                                this.InstantiateNextStep(DecisionMakingLinkType.None, bInitiateNextApproval, bUpdateResult);
                            }
                        }

                        break;
                    case DecisionMakingLinkType.None:

                        if (StepAvailable(DecisionMakingLinkType.None))
                        {
                            DecisionMakingBoardApproval decisionMakingBoardApproval = new DecisionMakingBoardApproval(Application);
                            // Board-role approvals are started before the status change and the
                            // main item commit.
                            decisionMakingBoardApproval.InitiateBoardRoleApprovals(this);
                            MainItem.ItemDataRow["TEXT5"] = "Accorderen";

                            MainItem.Commit();
                        }
                        else
                        {
                            // With no board, the main item's function column is marked before the
                            // case moves on to the secretary step.
                            this.SetResultWhenNoBoard();
                            this.InstantiateNextStep(DecisionMakingLinkType.SecretaryMonitor, bInitiateNextApproval, bUpdateResult);
                        }

                        break;
                    case DecisionMakingLinkType.SecretaryMonitor:

                        if (StepAvailable(DecisionMakingLinkType.SecretaryMonitor))
                        {
                            // bUpdateResult controls whether the main item is updated for the
                            // agenda activity as a redirect to the secretary monitor.
                            if (bUpdateResult)
                            {
                                DecisionMakingBoardApproval decisionMakingBoardApproval = new DecisionMakingBoardApproval(Application);
                                decisionMakingBoardApproval.UpdateMainItemForAgenderenActivity(MainItem, Dorneno.DornenoApp.WorkFlow.BoardApprovalOutcome.RedirectToSecretaryMonitor);
                            }

                            // A decision PDF is created and linked to the main item before the
                            // secretary's agenda activity is created, and this also happens in the
                            // meeting step.
                            DecisionMakingPDF decisionPDF = new DecisionMakingPDF(Application);
                            decisionPDF.CreateandLinkPdf(MainItem);

                            DecisionMakingSecretaryApproval decisionMakingSecretaryApproval = new DecisionMakingSecretaryApproval(Application);
                            decisionMakingSecretaryApproval.CreateAgenderenActivity(MainItem);
                            MainItem.ItemDataRow["TEXT5"] = "Agenderen";

                            MainItem.Commit();
                        }
                        else
                        {
                            this.InstantiateNextStep(DecisionMakingLinkType.ProcessMeeting, bInitiateNextApproval, bUpdateResult);
                        }
                        break;
                    case DecisionMakingLinkType.ProcessMeeting:

                        if (StepAvailable(DecisionMakingLinkType.ProcessMeeting))
                        {
                            DecisionMakingPDF decisionPDF = new DecisionMakingPDF(Application);
                            decisionPDF.CreateandLinkPdf(MainItem);

                            DecisionMakingProcessMeetingRole decisionMakingProcessMeetingRole = new DecisionMakingProcessMeetingRole(Application);
                            // The meeting role comes from the configuration for the main item as a
                            // document; StepAvailable checks this same value.
                            decisionMakingProcessMeetingRole.InitiateProcessMeetingActivity(MainItem, this.Application.Config.ZTCProcessMeetingRole(MainItem as IDornenoItemDocument));
                            MainItem.ItemDataRow["TEXT5"] = "Vergaderen";

                            MainItem.Commit();
                        }
                        else
                        {
                            // Without a meeting role, TEXT4 gets a fixed outcome text before the
                            // case goes straight to the final outcome.
                            this.SetOutcomeWhenNoProcessMeetingRole();
                            this.InstantiateNextStep(DecisionMakingLinkType.FinalOutcome, bInitiateNextApproval, bUpdateResult);
                        }

                        break;
                    case DecisionMakingLinkType.FinalOutcome:
                    // The final outcome, and any sub-type not listed above such as Approval or
                    // Feedback, closes the decision monitor, starts the final outcome activity,
                    // sets the final status and creates the final PDF. It then clears
                    // m_bActivateMonitor.
                    default:

                        DecisionMakingDecisionMonitor decisionMakingDecisionMonitor = new DecisionMakingDecisionMonitor(Application);
                        decisionMakingDecisionMonitor.HandleDecisionMonitorActivity(this);

                        MoveToDecisionStage();

                        MainItem.ItemDataRow["TEXT5"] = "Besluit definitief";

                        DecisionMakingFinalOutcome decisionMakingFinalOutcome = new DecisionMakingFinalOutcome(Application);
                        decisionMakingFinalOutcome.CreateFinalPDFandProcessMainItem(this);
                      
                        this.m_bActivateMonitor = false;
                        break;
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// The value is written to DFUNCTION on Oracle and to FUNCTION on other providers.
        /// </summary>
        private void SetResultWhenNoBoard()
        {
            string sFunction = "Niet van toepassing";
            if (Application.DataConn.DbType == DbProvider.Oracle)
            {
                MainItem.ItemDataRow["DFUNCTION"] = sFunction;
            }
            else
            {
                MainItem.ItemDataRow["FUNCTION"] = sFunction;
            }
        }


        /// <summary>
        /// Set decision makingprocess meeting outcome when ProcessMEeting Step is not available.
        /// </summary>
        private void SetOutcomeWhenNoProcessMeetingRole()
        {
            string sDecision = string.Empty;
            // Only a case that went through approval but has neither a board nor a secretary
            // counts as approved without changes; every other combination gets the no-decision
            // text.
            if (StepAvailable(DecisionMakingLinkType.ApproveReject) && !StepAvailable(DecisionMakingLinkType.None) &&
                !StepAvailable(DecisionMakingLinkType.SecretaryMonitor))
            {
                sDecision = Application.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHOUTCHANGES", "NL");
            }
            else
            {
                sDecision = Application.LoadString("PROCESSMEETINGOUTCOME_NODECISION", "NL");
            }

            // TEXT4 on the main item is the column Commit fills with the meeting outcome caption
            // when a meeting step exists.
            MainItem.ItemDataRow["TEXT4"] = sDecision;
        }

        /// <summary>
        /// Checks wheter the actityvity or workflow step is availible with current settings and routes.
        /// </summary>
        /// <param name="dmlNext"></param>
        /// <returns></returns>
        public bool StepAvailable(DecisionMakingLinkType dmlNext)
        {
            // Any exception is traced and yields false, so InstantiateNextStep treats a failing
            // check as an unavailable step and skips it.
            try
            {
                switch (dmlNext)
                {
                    case DecisionMakingLinkType.ApproveReject:
                        return (!MainItem.Container.SkipApprovalPhase);
                    // The board step exists only when the main item's container has a non-empty
                    // TEXT5; a null container also gives false.
                    case DecisionMakingLinkType.None:

                        IDornenoItem dornenoItem = MainItem.Container;
                        string result = string.Empty;
                        if (dornenoItem != null)
                        {
                            result = DornenoGlobal.ConvertNullAndTrim(dornenoItem.ItemDataRow["TEXT5"]);
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            return false;
                        }
                        return true;

                    case DecisionMakingLinkType.SecretaryMonitor:
                        // The secretary step needs a non-empty secretary role in the configuration
                        // for this document.
                        return (!string.IsNullOrEmpty(Application.Config.ZTCSecretaryRole(MainItem as IDornenoItemDocument)));


                    case DecisionMakingLinkType.ProcessMeeting:
                        return (!string.IsNullOrEmpty(Application.Config.ZTCProcessMeetingRole(MainItem as IDornenoItemDocument)));
                    // Sub-types without a case, such as Concept or FinalOutcome, write a warning
                    // and count as unavailable.
                    default:
                        Trace.WriteLine(string.Format("{0} is not defined in StepAvailible", dmlNext.ToString()), "WARNING");
                        return false;
                }
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex);
                return false;
            }

        }

        /// <summary>
        /// Move the main item to decision stage.
        /// </summary>
        public void MoveToDecisionStage()
        {
            try
            {
                // The final outcome activity is started for the full name of the user who created
                // the main item.
                DecisionMakingFinalOutcome decisionMakingFinalOutcome = new DecisionMakingFinalOutcome(Application);
                string sFullname = this.Application.Item.GetFullNameFromUserName(DornenoGlobal.ConvertNullAndTrim(MainItem.ItemDataRow["ITEM_CREATED_BY"]));
                decisionMakingFinalOutcome.InitiateFinalOutcomeActivity(MainItem, sFullname);

            }
            catch (Exception ex)
            {

                // Trace.Write adds no line break, unlike the other handlers; the exception is
                // still rethrown.
                Trace.Write(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates links with decision making main case item with the given item
        /// </summary>
        /// <param name="sWFInstanceKey"></param>
        /// <param name="sSourceItem"></param>
        public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
        {
            // Link creation is passed to the base class without changes.
            base.CreateLinks(sWFInstanceKey, sSourceItem);

        }

        /// <summary>
        /// Sets the properties of displayed field on the decision making form.
        /// </summary>
        /// <param name="drField">Field being set</param>
        /// <param name="sFieldName">Field name of the field being set</param>
        public override void SetFormFieldProperties(DataRow drField, string sFieldName)
        {
            // IsCompleted is read before the common properties are applied; those properties are
            // set first and may then be overridden below.
            bool bIsCompleted = IsCompleted;

            SetCommonFormFieldProperties(drField, sFieldName, DisplayContext);

            try
            {
                // Every field becomes read-only when the activity is completed, has no row, or is
                // shown in frame mode.
                if (bIsCompleted || this.ItemDataRow == null || DornenoGlobal.ConvertNullToBool(DisplayContext["DMActionInFrameMode"]))
                {
                    drField["READONLY"] = "1";

                    //Activity has already compleated, Enable only rollback Checkbox

                    if (string.Compare(sFieldName, "MARK", true) == 0 && ItemDataRow != null
                        && !IsActive && Application.User.CanRollbackWorkflow(this) &&
                        (this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Approval
                        || this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.None
                        || this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.ProcessMeeting))
                    {
                        // Only MARK is reopened, and only for rollback. This requires that the
                        // activity is not active, the user may roll back this workflow, and the
                        // sub-type is Approval, None or ProcessMeeting.
                        drField["READONLY"] = "0";
                    }

                }
                else
                {
                    switch (sFieldName)
                    {
                        case "MARK":
                            // MARK is editable only for a user who can handle the activity.
                            // LIMITED_ENTRY is always set to "1".
                            drField["READONLY"] = CanHandleActivity() ? "0" : "1";
                            drField["LIMITED_ENTRY"] = "1";

                            break;
                        case "TEXT3":
                        case "TEXT5":
                        case "TEXT7":
                        case "DATE2":
                            // Handler, outcome, activity code and DATE2 are never editable on an
                            // open activity.
                            drField["READONLY"] = "1";
                            break;
                        case "BOL6":
                            drField["SHOW_IN_FORM"] = "0"; //Hide ProcessMeetingRequired when du decicion making workflow
                            break;
                        default: break;
                    }

                }

            }
            catch (Exception ex)
            {
                // Exceptions are traced and swallowed, so a field keeps the properties it had
                // before the failure.
                Trace.WriteLine(ex);
            }
        }
        /// <summary>
        /// Fetches data and converts outcome.
        /// </summary>
        /// <returns></returns>
        protected override bool FetchItemData()
        {
            // Fetch data from database; will also raise callbacks capable of modifying data and form fields, based on current value of DisplayMode
            bool bRet = base.FetchItemData();

            // Translation happens only when the row was loaded, the flag is absent, both columns
            // exist and TEXT5 is numeric, so an outcome that is already text is left alone.
            if (bRet && !DornenoGlobal.ConvertNullToBool(this.DisplayContext["DONOTTRANSLATE_OUTCOME"])
                && this.ItemDataRow.Table.Columns.Contains("TEXT5")
                && this.ItemDataRow.Table.Columns.Contains("ITEMTYPE_KEY2")
                && DornenoGlobal.IsNumeric(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5"])))
            {
                // The numeric code is converted to Int32 and translated for this link's sub-type,
                // so callers reading TEXT5 later may see text instead of a code.
                this.ItemDataRow["TEXT5"] = this.Application.WorkFlow.TranslateOutcome(this.DecisionMakingLinkInstanceType, DornenoGlobal.ConvertNullToInt32(this.ItemDataRow["TEXT5"]));
            }

            return bRet;
        }




        /// <summary>
        /// Rollback depends only on the user's rollback permission; both parameters are ignored.
        /// </summary>
        protected override bool RollbackIsPossible(string sWFLKeyBeingRollbacked, bool bRollbackIsPossibleForFirstActivity)
        {
            return this.Application.User.CanRollbackWorkflow(this);
        }

        public override bool RollbackFollowingActivites()
        {
            // The base rollback runs first; the extra clean-up below runs only when it succeeded.
            bool bSuccessfull = base.RollbackFollowingActivites();

            // Approval and Concept activities only get their attachments unlocked; every other
            // sub-type rolls back or deletes the decision monitor activity.
            bool bDoNotDelete = (this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Approval || this.DecisionMakingLinkInstanceType == DecisionMakingLinkType.Concept);
            bool bIsBoardApprovalLink = DecisionMakingLinkInstanceType == DecisionMakingLinkType.None;
            if (bSuccessfull && !bDoNotDelete)
            {
                DecisionMakingDecisionMonitor decisionMonitor = new DecisionMakingDecisionMonitor(this.Application);
                IDecisionMakingWFLinkInstance decisionMonitorLink = decisionMonitor.DecisionMonitorActivity(this);
                if (decisionMonitorLink != null)
                {
                    // The decision monitor activity is rolled back or deleted with an empty key
                    // and false, as for the secretary monitor below.
                    decisionMonitorLink.RollbackOrDelete(string.Empty, false);

                }

                if (bIsBoardApprovalLink)
                {
                    DecisionMakingSecretaryApproval decisionMakingSecretaryApproval = new DecisionMakingSecretaryApproval(this.Application);
                    IDecisionMakingWFLinkInstance secretaryMonitorLink = decisionMakingSecretaryApproval.SecretaryMonitorActivity(this);
                    if (secretaryMonitorLink != null)
                    {
                        // The secretary monitor is rolled back or deleted, then undeleted, and its
                        // phase date in PHONE3 is cleared. The commit saves it as a reset
                        // activity.
                        secretaryMonitorLink.RollbackOrDelete(string.Empty, false);
                        secretaryMonitorLink.UndeleteItem();
                        secretaryMonitorLink.ItemDataRow["PHONE3"] = DBNull.Value; // Remove old secretary phase date
                        secretaryMonitorLink.Commit();
                    }

                    // %User% gets the acting user and %Date% the current local time formatted in
                    // the user's language.
                    string sComment = this.Application.LoadString("DECISIONMAKING_BOARDAPPROVALREOPENED");
                    sComment = sComment.Replace("%User%", this.Application.User.FullName);
                    sComment = sComment.Replace("%Date%", DornenoGlobal.ConvertNullAndTrim(DornenoDate.CustomDateFormat(DateTime.Now, this.Application.User.Language, true)));

                    // The reopened comment replaces this activity's Memo rather than being
                    // appended to it.
                    Memo = sComment;
                }
            }
            else if (bSuccessfull && bDoNotDelete)
            {
                this.LockUnLockAttachments(false);
            }

            return bSuccessfull;
        }
        /// <summary>
        /// Loads all decisionmaking link notes for Decisionmaking frames.
        /// </summary>
        /// <returns></returns>
        public List<Note> LoadDecisionMakingActivityNotes()
        {
            // The list is always returned: empty when there are no rows, no matches or an error,
            // and partly filled if an error occurs midway.
            List<Note> notes = new List<Note>();

            try
            {
                DataSet ds = this.WorkflowInstance.GetVisibleWorkflowLinkInstances();
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // The same DefaultView is filtered three times, so the notes come in groups:
                    // ApproveReject, then board votes (None), then ProcessMeeting, each ordered by
                    // IT_SEQUENCE.
                    DataView dataView = ds.Tables[0].DefaultView;
                    // Only handled activities are taken. LIKE without wildcards matches the whole
                    // upper-cased enum name.
                    dataView.RowFilter = "MARK = 'Afgehandeld' AND ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.ApproveReject.ToString().ToUpper() + "'";
                    dataView.Sort = "IT_SEQUENCE";

                    if (dataView.Count > 0)
                    {
                        foreach (DataRowView dr in dataView)
                        {
                            Note note = new Note();
                            note.NoteType = Note.enNoteType.Custom;
                            // Each note takes its date from DATE2, its user from the handler in
                            // TEXT3 and its text from the activity's memo.
                            note.Date = DornenoGlobal.ConvertNullToDate(dr["DATE2"]);
                            note.UserName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT3"]);
                            note.Text = this.Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
                            notes.Add(note);
                        }
                    }


                    // Resetting the filter on the shared view replaces the previous group's
                    // filter.
                    dataView = ds.Tables[0].DefaultView;
                    dataView.RowFilter = "MARK = 'Afgehandeld' AND ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.None.ToString().ToUpper() + "'";
                    dataView.Sort = "IT_SEQUENCE";
                    if (dataView.Count > 0)
                    {
                        foreach (DataRowView dr in dataView)
                        {
                            Note note = new Note();
                            note.NoteType = Note.enNoteType.Custom;
                            note.Date = DornenoGlobal.ConvertNullToDate(dr["DATE2"]);
                            note.UserName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT3"]);
                            note.Text = this.Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
                            notes.Add(note);
                        }
                    }

                    dataView = ds.Tables[0].DefaultView;
                    dataView.RowFilter = "MARK = 'Afgehandeld' AND ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.ProcessMeeting.ToString().ToUpper() + "'";
                    dataView.Sort = "IT_SEQUENCE";
                    if (dataView.Count > 0)
                    {
                        foreach (DataRowView dr in dataView)
                        {
                            Note note = new Note();
                            note.NoteType = Note.enNoteType.Custom;
                            note.Date = DornenoGlobal.ConvertNullToDate(dr["DATE2"]);
                            note.UserName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT3"]);
                            note.Text = this.Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
                            notes.Add(note);
                        }
                    }

                }

            }
            catch (Exception ex)
            {

                // Errors are only traced; the notes collected so far are still returned.
                Trace.WriteLine(ex);
            }

            return notes;
        }

    }
}
