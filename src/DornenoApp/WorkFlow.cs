using System.Data;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Static workflow helpers and the enums of the workflow engine. Not to be confused with
    /// <see cref="App.WorkFlow"/>, the application's <see cref="IAppWorkFlow"/> service.
    /// </summary>
    public static class WorkFlow
    {
        /// <summary>
        /// Type of a workflow link and of its link instances. The values of the link types that the
        /// database stores are the NUM1 codes of <see cref="AppWorkFlow.GetLinkType(int)"/>; a link
        /// instance stores the code of its own type in NUM1 too.
        /// </summary>
        public enum LinkType
        {
            /// <summary>Not known (yet); GetLinkType gives it for every code it does not map.</summary>
            Unknown = -1,
            /// <summary>Start of the workflow (NUM1 0).</summary>
            Start = 0,
            /// <summary>Decision: automatic, manual, checklist or sub-workflow (NUM1 1).</summary>
            Decision = 1,
            /// <summary>Action handled by a user or a role (NUM1 2).</summary>
            Action = 2,
            /// <summary>End of the workflow (NUM1 3).</summary>
            End = 3,
            /// <summary>Sub-workflow (NUM1 4).</summary>
            SubWorkflow = 4,
            /// <summary>Wait point (NUM1 5).</summary>
            Wait = 5,
            /// <summary>Sets the main item processed (code 6, which GetLinkType does not map).</summary>
            Stop = 6,
            /// <summary>Collector that waits for the parallel branches before it (NUM1 7).</summary>
            Collect = 7,
            /// <summary>Split into parallel branches (NUM1 8).</summary>
            Split = 8,
            /// <summary>Computer action (NUM1 9).</summary>
            ComputerAction = 9,
            /// <summary>Manual activity added to an item by hand (code 10).</summary>
            Manual = 10,
            /// <summary>Activity of a decision-making workflow (code 11).</summary>
            DecisionMakingLink = 11,
            /// <summary>Decade link, run after a computer action (code 12).</summary>
            Decade = 12,

            // The link types below are tested by the code but no class of the engine reports
            // them and no database code is known for them.

            /// <summary>Ordinary (main) step of a workflow.</summary>
            Main = 20,
            /// <summary>Main step that allows postponement.</summary>
            MainWithPostponement,
            /// <summary>Link that notifies another workflow.</summary>
            LinkTypeNotification,
            /// <summary>Link instance of a workflow, as opposed to a manual one.</summary>
            LINKTYPE_WORKFLOW,
            /// <summary>Action of an event node.</summary>
            EventNodeActionLink,
            /// <summary>Button link.</summary>
            Button,
            /// <summary>Result link.</summary>
            Result,
            /// <summary>Result link that is indexed by the search engine.</summary>
            ResultLink,
            /// <summary>Concept link that is indexed by the search engine.</summary>
            ConceptLink,
            /// <summary>Handling step.</summary>
            Handle,
            /// <summary>Delegated step.</summary>
            Delegate,
            /// <summary>Status step.</summary>
            Status,
            /// <summary>Assignment to the work of a status.</summary>
            AssignToStatusWork,
            /// <summary>Authorisation step.</summary>
            Authorise,
            /// <summary>Outcome of a process.</summary>
            ProcessOutcome,
            /// <summary>Check of the output of a process.</summary>
            ProcessOutputCheck,
            /// <summary>Action that was forwarded.</summary>
            ForwardedAction,
            /// <summary>Step that creates a document.</summary>
            Document,
            /// <summary>Signature step.</summary>
            Signature,
            /// <summary>Verdict step: the first action of a jurisprudence action.</summary>
            Verdict
        }

        /// <summary>
        /// How the handler of an action may forward it (NUM6 of the workflow link).
        /// </summary>
        public enum ForwardType
        {
            /// <summary>Forwarding is not allowed.</summary>
            DoNotForward = 0,
            /// <summary>Forwarding is always allowed.</summary>
            AllAllowed = 1,
            /// <summary>Forwarding is allowed within the user role of the process.</summary>
            AllowedWithinUserRole = 2,
            /// <summary>The workflow of the new user is started automatically.</summary>
            AutoStartVnUser = 3,
            /// <summary>The link is forwarded manually; its handler stays fixed.</summary>
            ForwardManual = 4
        }

        /// <summary>
        /// What a wait point waits for (NUM4 of the workflow link).
        /// </summary>
        public enum WaitingType
        {
            /// <summary>Until the date in DATE1.</summary>
            UntilDate = 0,
            /// <summary>A number of days, hours and minutes.</summary>
            UntilNumberOfDays = 1,
            /// <summary>Until the next given day of the week.</summary>
            UntilNextDayOfWeek = 2,
            /// <summary>Until the next given day of the month.</summary>
            UntilNextDayOfMonth = 3,
            /// <summary>Until a given day of a given week of the month.</summary>
            UntilNextWeekOfDay = 4,
            /// <summary>Until the date in a date field of the main item.</summary>
            UntilDateInDatefield = 5,
            /// <summary>Until the main item reaches a status.</summary>
            UntilWaitingPointStatusHasBeenAchieved = 6
        }

        /// <summary>
        /// How a workflow is started (NUM2 of the workflow).
        /// </summary>
        public enum ASyncSettings
        {
            /// <summary>Started in the calling process.</summary>
            Synchronous = 0,
            /// <summary>Started by a background process.</summary>
            Asynchronous = 1
        }

        /// <summary>
        /// The caller's choice of how to start a workflow.
        /// </summary>
        public enum DefaultWorklowASyncSettings
        {
            /// <summary>As the workflow's own <see cref="ASyncSettings"/> says.</summary>
            UseWorkflowSetting = 0,
            /// <summary>Always in the calling process.</summary>
            Synchronous = 1,
            /// <summary>Always by a background process.</summary>
            Asynchronous = 2
        }

        /// <summary>
        /// Why a workflow could not be linked to an item, or what is missing for it; the
        /// validation of the links combines the flags.
        /// </summary>
        [System.Flags]
        public enum WorkflowLinkError
        {
            /// <summary>The workflow was linked.</summary>
            NoError = 0,
            /// <summary>The workflow cannot be linked to the item.</summary>
            CannotLinkWorkflow = 1,
            /// <summary>The item has no initial user (%HANDLER%) in its user field.</summary>
            InitialUserNotDefined = 2,
            /// <summary>The item has no user field for the initial user.</summary>
            CaseTypeInitialUserFieldNotDefined = 4,
            /// <summary>The item has no initial user role (%USERROLE%) in its role field.</summary>
            InitialUserRoleNotDefined = 8,
            /// <summary>The item has no role field for the initial user role.</summary>
            CaseTypeInitialUserRoleFieldNotDefined = 16
        }

        /// <summary>
        /// Outcome of the votes of a board in a decision-making workflow.
        /// </summary>
        public enum BoardApprovalOutcome
        {
            /// <summary>No outcome yet.</summary>
            Unknown = 0,
            /// <summary>The board approved.</summary>
            Approved,
            /// <summary>The board wants to discuss the proposal.</summary>
            Discuss,
            /// <summary>The proposal goes to the secretary monitor.</summary>
            RedirectToSecretaryMonitor
        }

        /// <summary>
        /// Columns of a link instance that the workflow fills itself and that
        /// <see cref="FillEmptyWorkflowLinkInstanceTextFieldsFromMainItem"/> leaves alone.
        /// </summary>
        private const string C_WORKFLOW_TEXT_FIELDS = "|ITEM_KEY|ITEMTYPE_KEY|ITEMTYPE_KEY2|IT_PARENT_KEY|ITEMPROFILE_KEY|ITEMPROFILE_KEY2|ITEM_CREATED_BY|ITEM_TIMESTAMP|TEXT1|TEXT2|TEXT3|TEXT5|TEXT6|TEXT7|TEXT8|TEXT9|MARK|PROCESSED|URL|INITIALS|PHONE3|MEMO|";

        /// <summary>
        /// Fills the empty text fields of a new link instance with the values of the same fields of
        /// its main item: the text fields of the link instance's form that the workflow does not
        /// fill itself (handler, title, result, path, ...). bOverwriteFilledFields fills the
        /// filled fields too.
        /// </summary>
        /// <returns>True when a field was filled.</returns>
        public static bool FillEmptyWorkflowLinkInstanceTextFieldsFromMainItem(App application, DataRow drLinkInstance, DornenoFieldCollection formFields, bool bOverwriteFilledFields, DataRow drMainItem, string sMainItemType)
        {
            bool bFilled = false;
            if (drLinkInstance == null || formFields == null || drMainItem == null)
            {
                return false;
            }
            foreach (DornenoField field in formFields)
            {
                string sField = field.Field ?? string.Empty;
                if (field.FieldType != App.FieldType.Char || C_WORKFLOW_TEXT_FIELDS.IndexOf("|" + sField.ToUpperInvariant() + "|") >= 0
                    || string.Compare(sField, application.Config.WorkflowDelayField, true) == 0 || string.Compare(sField, application.Config.WorkflowExtensionField, true) == 0
                    || !drLinkInstance.Table.Columns.Contains(sField) || !drMainItem.Table.Columns.Contains(sField))
                {
                    continue;
                }
                string sMainValue = DornenoGlobal.ConvertNullAndTrim(drMainItem[sField]);
                if (sMainValue.Length > 0 && (bOverwriteFilledFields || DornenoGlobal.ConvertNullAndTrim(drLinkInstance[sField]).Length == 0)
                    && string.Compare(DornenoGlobal.ConvertNullAndTrim(drLinkInstance[sField]), sMainValue) != 0)
                {
                    int iMaxLength = drLinkInstance.Table.Columns[sField].MaxLength;
                    drLinkInstance[sField] = iMaxLength > 0 && sMainValue.Length > iMaxLength ? sMainValue.Substring(0, iMaxLength) : sMainValue;
                    bFilled = true;
                }
            }
            return bFilled;
        }

        /// <summary>
        /// Creates the new, not yet stored link instance object for a link type, of the class the
        /// item factory gives for that type: start, decision, action (manual activities too), end,
        /// wait point, collect, computer action, set processed (stop), decade, decision-making
        /// activity, else general.
        /// </summary>
        public static IDornenoItemWFLinkInstance GetLinkInstanceFromLinkType(LinkType linkType)
        {
            string sInterface;
            switch (linkType)
            {
                case LinkType.Start:
                    sInterface = "IDornenoItemStartLinkInstance";
                    break;
                case LinkType.Decision:
                    sInterface = "IDornenoItemDecisionLinkInstance";
                    break;
                case LinkType.Action:
                case LinkType.Manual:
                    sInterface = "IDornenoItemActionLinkInstance";
                    break;
                case LinkType.End:
                    sInterface = "IDornenoItemEndLinkInstance";
                    break;
                case LinkType.Wait:
                    sInterface = "IDornenoItemWaitPointLinkInstance";
                    break;
                case LinkType.Collect:
                    sInterface = "IDornenoItemCollectLinkInstance";
                    break;
                case LinkType.ComputerAction:
                    sInterface = "IDornenoItemComputerActionLinkInstance";
                    break;
                case LinkType.Stop:
                    sInterface = "IDornenoItemSetProcessedLinkInstance";
                    break;
                case LinkType.Decade:
                    sInterface = "IDornenoItemDecadeLinkInstance";
                    break;
                case LinkType.DecisionMakingLink:
                    sInterface = "IDecisionMakingWFLinkInstance";
                    break;
                default:
                    sInterface = "IDornenoItemGeneralLinkInstance";
                    break;
            }
            return new WfItemFactory().CreateItemInstance(sInterface) as IDornenoItemWFLinkInstance;
        }

        /// <summary>
        /// The role a rejected case goes back to: the RejectionTo of the case type status that the
        /// main item (a case) is in (its TITLE); empty when there is none.
        /// </summary>
        public static string GetRejectionToUserRole(IDornenoItemWFLinkInstance wfLinkInstance)
        {
            ODornenoItemWFLinkInstance oLinkInstance = wfLinkInstance as ODornenoItemWFLinkInstance;
            IDornenoItemFolder diCase = wfLinkInstance == null ? null : wfLinkInstance.MainItem as IDornenoItemFolder;
            if (oLinkInstance == null || diCase == null || diCase.CaseType == null)
            {
                return string.Empty;
            }
            CaseTypeStatus[] aStatuses = oLinkInstance.GetCaseTypeStatuses(diCase.CaseType);
            string sCurrentStatus = DornenoGlobal.ConvertNullAndTrim(((IDornenoItem)diCase).ItemDataRow["TITLE"]);
            if (aStatuses != null)
            {
                foreach (CaseTypeStatus status in aStatuses)
                {
                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(status.Description), sCurrentStatus, true) == 0)
                    {
                        return DornenoGlobal.ConvertNullAndTrim(status.RejectionTo);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Key of the workflow instance of a link instance (the parent of its WFINSTANCELINK
        /// relation, which stays when the link instance is deleted); empty when there is none.
        /// </summary>
        public static string GetWorkflowInstanceKeyFromLinkInstanceKey(App application, string sLinkInstanceKey)
        {
            if (string.IsNullOrEmpty(sLinkInstanceKey))
            {
                return string.Empty;
            }
            string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=@child"
                + " AND RELTYPE_KEY='WFINSTANCELINK' ORDER BY CASE WHEN ITEMREL_DELETED IS NULL THEN 0 ELSE 1 END";
            return application.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey, "@child", sLinkInstanceKey);
        }

        /// <summary>
        /// Key of the main item of the workflow of a link instance row: its URL, else the main item
        /// of its workflow instance.
        /// </summary>
        public static string GetWorkflowMainItemKeyFromDataRow(App application, DataRow drLinkInstance)
        {
            string sMainItemKey = DornenoGlobal.ConvertNullAndTrim(drLinkInstance["URL"]);
            if (sMainItemKey.Length == 0)
            {
                string sInstanceKey = GetWorkflowInstanceKeyFromLinkInstanceKey(application, DornenoGlobal.ConvertNullAndTrim(drLinkInstance["ITEM_KEY"]));
                if (sInstanceKey.Length > 0)
                {
                    sMainItemKey = application.WorkFlow.GetItemFromWorkFlowInstance(sInstanceKey);
                }
            }
            return sMainItemKey;
        }

        /// <summary>
        /// True when the link instance belongs to a workflow instance that was unlinked from its
        /// main item: the main item relates to the instance as '&lt;MAINTYPE&gt;ARCHIVEWF'.
        /// </summary>
        public static bool IsLinkInstanceForUnlinkedWorkflow(App application, string sLinkInstanceKey)
        {
            string sInstanceKey = GetWorkflowInstanceKeyFromLinkInstanceKey(application, sLinkInstanceKey);
            if (sInstanceKey.Length == 0)
            {
                return false;
            }
            string sQuery = "SELECT COUNT(*) FROM ITEMREL WHERE CHILD_KEY=@child"
                + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY LIKE '%ARCHIVEWF' AND ITEMREL_DELETED IS NULL";
            return application.DataConn.SqlFirstNum(sQuery, Db.Index.ItemRelationChildKey, "@child", sInstanceKey) > 0;
        }

        /// <summary>
        /// True when links of this type get a handler (a user or a user role): actions, manual
        /// activities, decisions (a manual decision is handled by a user) and decision-making
        /// activities.
        /// </summary>
        public static bool LinkTypeCanHaveActionHandler(LinkType linkType)
        {
            switch (linkType)
            {
                case LinkType.Action:
                case LinkType.Manual:
                case LinkType.Decision:
                case LinkType.DecisionMakingLink:
                    return true;
                default:
                    return false;
            }
        }
    }
}
