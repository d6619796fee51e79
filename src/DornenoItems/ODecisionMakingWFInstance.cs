/*
 * Workflow instance type for decision making, built on ODornenoItemWFInstance. CreateLinks ties
 * the instance to its main item and stores its reference, key, book key and date range.
 * AddDecisionMakingActivity creates a manual activity under this instance, copies macro values,
 * fills the action description and type fields and reopens a processed main item.
 * LinkManualWFandChapters adds a concept activity by hand and then creates chapter items. The
 * private helpers map each DecisionMakingLinkType to an action type name, to the ITEMTYPE_KEY2
 * text the board and monitor code filter on, and to the BOL1 flag.
 */
using System;
using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using System.Diagnostics;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    public class ODecisionMakingWFInstance : ODornenoItemWFInstance, IDecisionMakingWFInstance
    {
        /// <summary>
        /// The one-argument form passes a null App to the base constructor.
        /// </summary>
        public ODecisionMakingWFInstance(string sItemKey) : this(sItemKey, null)
        {
        }

        public ODecisionMakingWFInstance(string sItemKey, App app) : base(sItemKey, app)
        {
        }

        /// <summary>
        /// WfItemFactory uses this parameterless constructor.
        /// </summary>
        public ODecisionMakingWFInstance() : base()
        {
        }

        /// <summary>
        /// Manually add a DecisionMakingWFLinkInstance action to the existing workflow for a chapter.
        /// </summary>
        /// <param name="diDMD">The chapter Item</param>
        public void LinkManualWFandChapters(IDornenoItem diDMD)
        {
            try
            {
                // The concept activity is created before the action type is checked. When
                // DECISIONMAKING_CONCEPT does not exist, this code neither fills nor commits the
                // activity, and no chapter items are created.
                IDecisionMakingWFLinkInstance wFLinkInstance = this.Application.WorkFlow.LinkDecisionMakingWorkflowAction(diDMD, DecisionMakingLinkType.Concept);
                string sActionCode = string.Empty;
                if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_CONCEPT", out sActionCode))
                {
                    IDornenoItemAction diAction = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sActionCode, Application, Const.C_ITEM_TYPE_ACTION) as IDornenoItemAction;
                    string sActionTitle = string.Empty;
                    if (diAction != null)
                    {
                        sActionTitle = diAction.Description;
                    }
                    // TEXT3 holds the current user's full name. TEXT7 holds the action's
                    // description, which is empty when the action item cannot be loaded.
                    wFLinkInstance.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = this.Application.User.FullName;
                    wFLinkInstance.ItemDataRow[Const.C_ITEM_COLUMN_TEXT7] = sActionTitle;
                    wFLinkInstance.Commit();

                    // Chapter items are created through a new DecisionMakingWFLink only after the
                    // activity is committed.
                    IDecisionMakingWFLink di = new DecisionMakingWFLink();
                    di.CreateDecisionChapterItems(diDMD);
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and passed on; a partly created chapter activity can
                // remain.
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Workflow initial action.
        /// </summary>
        public void CreateLinks(DateTime dtStartDate, DateTime dEndDate)
        {
            // The link name is the workflow type followed by "WF"; type "DM" gives "DMWF".
            LinkItemByKey(MainItemKey, WorkflowType + "WF", true);

            // These fields are set after linking and saved together by the single Commit below.
            this.ItemDataRow[Const.C_ITEM_COLUMN_TEXT9] = this.MainItem.GetActItemReference();
            this.ItemDataRow[Const.C_ITEM_COLUMN_URL] = MainItemKey;
            this.ItemDataRow[Const.C_ITEM_COLUMN_INITIALS] = MainItemBookKey;
            this.ItemDataRow[Const.C_ITEM_COLUMN_DATE1] = dtStartDate;
            this.ItemDataRow[Const.C_ITEM_COLUMN_DATE2] = dEndDate;

            this.Commit();
        }

        /// <summary>
        /// Add decision making activity to the workflow instance
        /// </summary>
        /// <param name="eDMLinkType">Decision Making Link type</param>
        /// <returns>Newly added DecisionMakingWFLinkInstance</returns>
        public IDecisionMakingWFLinkInstance AddDecisionMakingActivity(DecisionMakingLinkType eDMLinkType)
        {
            // Application, main item and IsManual are set before NewItem creates the record with
            // this instance's key. CreateLinks then ties the new activity to this instance.
            IDecisionMakingWFLinkInstance newDMActivity = new DecisionMakingWFLinkInstance();
            newDMActivity.Application = Application;
            newDMActivity.MainItemKey = MainItemKey;
            newDMActivity.MainItem = MainItem;
            newDMActivity.IsManual = true;	//Don't link WF definition

            newDMActivity.NewItem(this.ItemKey, DornenoItemType.WORKFLOWLINKINSTANCE);
            newDMActivity.CreateLinks(ItemKey, "");

            // Copy Macro values to the new WorkFlow Activity
            DornenoMacro macro = new DornenoMacro(Application);
            // Macro values are copied from the main item as it stands when the activity is
            // created.
            macro.CopyMacroValues(MainItem, newDMActivity);

            // TEXT7 gets the matching action's SUBJECT1, or an empty string when no action type
            // matches.
            newDMActivity.ItemDataRow[Const.C_ITEM_COLUMN_TEXT7] = GetActionCodeDescription(eDMLinkType);
            UpdateDecisionMakingDecisionFields(newDMActivity, eDMLinkType);
            
            //Save the changes already made.
            newDMActivity.Commit();

            // Adding an activity to a processed main item sets PROCESSED back to "N", committed
            // separately from the activity.
            if (MainItem.IsProcessed)
            {
                MainItem.ItemDataRow[Const.C_ITEM_COLUMN_PROCESSED] = "N";
                MainItem.Commit();
            }

            return newDMActivity;
        }

        #region private methods

        /// <summary>
        /// ITEMTYPE_KEY2 stores the upper-cased link type name, for example "APPROVEREJECT"; the
        /// board and monitor views filter on that text, so renaming enum members changes the stored
        /// value.
        /// </summary>
        private void UpdateDecisionMakingDecisionFields(IDecisionMakingWFLinkInstance dmLinkInst, DecisionMakingLinkType eDMLinkType)
        {
            // Undefined writes nothing. Every other type stores its name, and only ApproveReject,
            // None and ProcessMeeting also set BOL1 to 1.
            if (dmLinkInst != null
                && eDMLinkType != DecisionMakingLinkType.Undefined)
            {
                dmLinkInst.ItemDataRow[Const.C_ITEM_COLUMN_ITEMTYPE_KEY2] = eDMLinkType.ToString().ToUpper();
                if (eDMLinkType == DecisionMakingLinkType.ApproveReject
                    || eDMLinkType == DecisionMakingLinkType.None
                    || eDMLinkType == DecisionMakingLinkType.ProcessMeeting)
                {
                    dmLinkInst.ItemDataRow["BOL1"] = 1;
                }
            }
        }

        /// <summary>
        /// Each link type maps to one named action type: None uses DECISIONMAKING_BOARDAPPROVAL,
        /// SecretaryMonitor uses DECISIONMAKING_BOARDAPPROVALMONITOR and Agenderen uses
        /// DECISIONMAKING_SECRETARYMEETING. The result is SUBJECT1 of the found action code. A
        /// missing action type, or an unlisted link type such as Undefined, gives an empty string.
        /// </summary>
        private string GetActionCodeDescription(DecisionMakingLinkType eDMLinkType)
        {
            string sActionCodeDescription = string.Empty;
            string sActionCode = string.Empty;

            switch (eDMLinkType)
            {
                case DecisionMakingLinkType.Concept:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_CONCEPT", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.DecisionRecreateConcept:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_RECREATECONCEPT", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.ApproveReject:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_APPROVAL", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.None:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_BOARDAPPROVAL", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.ProcessMeeting:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_PROCESSMEETINGOUTCOME", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.SecretaryMonitor:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_BOARDAPPROVALMONITOR", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.Agenderen:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_SECRETARYMEETING", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.Feedback:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_FEEDBACK", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.FinalOutcome:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_FINALOUTCOME", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
                case DecisionMakingLinkType.DecisionFinalMonitor:
                    if (Application.Item.ActionTypeforManualDecisionExists("DECISIONMAKING_DECISIONMONITOR", out sActionCode))
                    {
                        sActionCodeDescription = Application.Item.QueryField("SUBJECT1", sActionCode);
                    }
                    break;
            }

            return sActionCodeDescription;
        }

        #endregion
    }
}
