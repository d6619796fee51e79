using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using static Dorneno.DornenoApp.WorkFlow;
using Db = Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// TelneTix
    /// </summary>
    public class ODornenoItemWorkFlow : ODornenoItem, IDornenoItemWorkFlow, IDornenoItem
    {
        #region "Constants"

        // This is the field where our own status field is saved in the workflow template.
        /// <summary>
        /// FieldName which store the reference to the statustable
        /// </summary>
        public const string StatusField = "TITLE";
        /// <summary>
        /// FieldName which store the reference to the outcometable
        /// </summary>
        public const string ResultTableField = "DEPARTMENT";
        /// <summary>
        /// Line feed replacement as hex value.
        /// </summary>
        private const string LineFeedHexValue = "&#xA;&#xD;";
        /// <summary>
        /// The Computer Action (O-DORNENO Manual) link fields
        /// </summary>
        public const string ComputerActionFields = "|WEBCALL_TYPE|WEBCALL_URL|WEBCALL_METHODNAME|WEBCALL_PARAMETERS|" +
                                                    "BOOK_TEXT|ITEM_PROFILE_KEY|IS_MACRO|FIELD_TYPE|";

        #endregion

        #region "Members"

        /// <summary>
        /// Keys of workflows already written during the current export; because it is static, one
        /// list is shared by every instance. ExportWorkflow clears it, ExportWorkflowToXmlNode adds
        /// the workflow being written, and ExportSubWorkflows skips keys already present.
        /// </summary>
        private static ArrayList m_AlSubWFExported;
        /// <summary>
        /// Key of the link that owns the result table; null means not looked up yet and empty means
        /// looked up without a match, so ResultLink runs its query at most once per object.
        /// </summary>
        private string m_sResultLinkKey;
        private string m_sItemKey = string.Empty;
        /// <summary>
        /// Cached workflow type; WorkflowType fills it from the parent key on a read, and
        /// ImportWorkflow sets it before imported actions are placed under the type.
        /// </summary>
        private string m_sWorkflowType = string.Empty;
        /// <summary>
        /// Result code of the last ImportWorkflow call, such as IMPORT_SUCCESS, INVALID_XML or
        /// ERROR_INVALID_LICENSE; it is also that method's return value.
        /// </summary>
        private string m_sImportError = string.Empty;
        /// <summary>
        /// Link keys in creation or export order; a link's index in this list is its Id and the
        /// FromLink/ToLink number in the XML. ImportWorkflow replaces it with a new list, and
        /// export creates it when it is null.
        /// </summary>
        private ArrayList m_alLinkKeys = null;
        /// <summary>
        /// Decision item keys indexed the same way; on export the index, prefixed with D, becomes
        /// the decision Id and the FromDecision value of a Connection.
        /// </summary>
        private ArrayList m_alDecisionKeys = null;
        // -1 means not yet evaluated
        private int m_iIsZtcFolderWorkflow = -1;
        /// <summary>
        /// Cached number of checklist relations under this workflow's links; -1 until HasChecklists
        /// has queried it.
        /// </summary>
        private int m_iChecklists = -1;

        #endregion

        #region "Constructor"
        /// <summary>
        /// Constructor
        /// </summary>
        public ODornenoItemWorkFlow()
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sItemKey"></param>
        public ODornenoItemWorkFlow(string sItemKey)
            : this(sItemKey, null)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sItemKey"></param>
        /// <param name="app"></param>
        public ODornenoItemWorkFlow(string sItemKey, App app)
            : base(sItemKey, app)
        {

        }
        #endregion

        #region "Workflow specific properties"
        /// <summary>
        /// Gets or sets the type of workflow that the item represents. 
        /// If the type is set it indicates that the workflow item is not (yet) part of a workflow system.
        /// This could be used by the backoffice to like to be able to add it to a repository.
        /// </summary>
        public string WorkflowType
        {
            get
            {
                // An empty cached type is derived again on each read by removing WORKFLOWS from
                // the parent key, for example FOLDERWORKFLOWS gives FOLDER.
                if (m_sWorkflowType.Length == 0)
                {
                    m_sWorkflowType = this.ParentItem.Replace("WORKFLOWS", string.Empty);
                }
                return m_sWorkflowType;
            }
            set
            {
                m_sWorkflowType = value;
            }
        }

        /// <summary>
        /// Get or sets the name of the workflow
        /// </summary>
        public string WorkflowName
        {
            get
            {
                return DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]);
            }
            set
            {
                this.ItemDataRow["SUBJECT1"] = value;
            }
        }

        /// <summary>
        /// Get workflow is an ZTC Folder Workflow or not. 
        /// It will return true if this workflow is used in any ZTC Case Type
        /// </summary>
        public bool IsZtcFolderWorkflow
        {
            get
            {
                // Tri-state cache: -1 not evaluated, 0 false, 1 true. It is set to 0 before the
                // lookup, so an exception below leaves a cached false and the check is not
                // retried.
                if (m_iIsZtcFolderWorkflow < 0)
                {
                    m_iIsZtcFolderWorkflow = 0;
                    try
                    {
                        // Only workflows of type FOLDER are looked up; every other type stays 0.
                        if (this.WorkflowType == "FOLDER")
                        {
                            // the latest workflow key is required to fetch the ZTC mapping
                            string sLatestWorkflow = this.ItemKey;
                            // The admin application uses the item's own key; elsewhere
                            // GetLatestWorkflowFromArchived replaces it before the casetype
                            // mapping lookup.
                            if (!this.Application.IsAdminApp) { sLatestWorkflow = this.Application.WorkFlow.GetLatestWorkflowFromArchived(sLatestWorkflow); }
                            bool bIsZtcWorkflow = this.Application.Item.MappedInZtcDataSet("casetype", "workflowitemkey", sLatestWorkflow, null, true);
                            // check the archived workflows too
                            if (!bIsZtcWorkflow && !this.Application.IsAdminApp)
                            {
                                // Outside the admin application each archived version of the
                                // latest workflow is checked in turn, and the loop stops at the
                                // first one mapped in a casetype.
                                List<string> lstArchivedWorkflowKeys = this.Application.WorkFlow.GetArchivedWorkflowKeys(sLatestWorkflow);
                                foreach (string sArchivedWorkflowKey in lstArchivedWorkflowKeys)
                                {
                                    bIsZtcWorkflow = this.Application.Item.MappedInZtcDataSet("casetype", "workflowitemkey", sArchivedWorkflowKey, null, true);
                                    if (bIsZtcWorkflow) { break; }
                                }
                            }
                            if (bIsZtcWorkflow) { m_iIsZtcFolderWorkflow = 1; }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.Write(ex);
                    }
                }
                return m_iIsZtcFolderWorkflow > 0;
            }
        }

        /// <summary>
        /// Get the IDornenoItemWFLink interface to the Result link definition per unique workflow
        /// </summary>
        public IDornenoItemWFLink ResultLink
        {
            get
            {
                try
                {
                    if (m_sResultLinkKey == null) // note we need to check on null because empty means here that we have evaluated the data already once
                    {
                        m_sResultLinkKey = string.Empty; // when first time evaluated default to whole string empty, if we don't mind about the missing of result link, we will evaluate the db just once

                        // The result table key is kept on the workflow item in the DEPARTMENT
                        // column; with no key the cached link key stays empty and null is
                        // returned.
                        string sResultTableKey = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[ODornenoItemWorkFlow.ResultTableField]);
                        if (sResultTableKey.Length > 0)
                        {
                            // Joins two ITEMREL rows. W finds the non-deleted WORKFLOWLINK
                            // children of this workflow, and C finds which of those links holds
                            // the result table as a CONTAINER child through WFOUTCOMETABLE. The
                            // first matching link key is taken.
                            string sQuery = string.Format("SELECT C.PARENT_KEY FROM ITEMREL W, ITEMREL C WHERE W.PARENT_KEY={0} AND W.CHILD_TYPE='WORKFLOWLINK' AND W.ITEMREL_DELETED IS NULL AND C.PARENT_KEY=W.CHILD_KEY AND C.CHILD_TYPE='CONTAINER' AND C.RELTYPE_KEY='WFOUTCOMETABLE' AND C.ITEMREL_DELETED IS NULL AND C.CHILD_KEY={1}", this.Application.DataConn.SqlEncode(this.ItemKey), this.Application.DataConn.SqlEncode(sResultTableKey));
                            m_sResultLinkKey = this.Application.DataConn.SqlFirstString(sQuery, Db.Index.W, "W");
                        }
                    }

                    // Only the key is cached; the link item itself is fetched from the expiring
                    // cache on every read.
                    if (!string.IsNullOrEmpty(m_sResultLinkKey))
                        return DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(m_sResultLinkKey, this.Application, "WORKFLOWLINK") as IDornenoItemWFLink;
                }
                catch (Exception ex)
                {
                    Trace.Write(ex);
                }
                return null;
            }
        }

        /// <summary>
        /// True when at least one non-deleted CHECKLIST relation hangs under a non-deleted link of
        /// this workflow; the count is queried once and then kept in m_iChecklists.
        /// </summary>
        public bool HasChecklists
        {
            get
            {
                if (m_iChecklists < 0)
                {
                    string sQueryText = string.Format("SELECT COUNT(*) FROM ITEMREL W, ITEMREL C WHERE W.PARENT_KEY={0} AND W.CHILD_TYPE='WORKFLOWLINK' AND W.ITEMREL_DELETED IS NULL AND C.PARENT_KEY=W.CHILD_KEY AND C.CHILD_TYPE='CHECKLIST' AND C.ITEMREL_DELETED IS NULL", this.Application.DataConn.SqlEncode(this.ItemKey));
                    m_iChecklists = this.Application.DataConn.SqlFirstNum(sQueryText, Db.Index.W, "W");
                }
                return m_iChecklists > 0;
            }
        }

        /// <summary>
        /// Check if workflow is defined in PartnerCasetypeSelection active profile form configuration.
        /// If so, the workflow will not be available for disposal.
        /// </summary>
        public bool IsPartnerCasetypeWorkflow
        {
            get
            {
                bool isPartnerCaseTypeWorkflow = false;
                if (ItemDataRow != null)
                {
                    // The flag comes from BOL8; with no loaded row the workflow is reported as not
                    // being a partner casetype workflow.
                    isPartnerCaseTypeWorkflow = DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL8"]);
                }
                return isPartnerCaseTypeWorkflow;
            }
        }

        /// <summary>
        /// Returns the bool representing the deleted state of the workflow
        /// When a workflow is archived the field BOL1 will be set marking the workflow as deleted using the MMR/Simple delete functionality
        /// </summary>
        public bool IsWorkflowDeleted
        {
            get
            {
                // BOL1 is the same column that DeleteItem sets to 1 when it archives the workflow.
                return DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]);
            }
        }

        /// <summary>
        /// If a user is allowed to view the workflow is dependent on the config settings
        /// </summary>
        public bool HasWorkflowRights
        {
            get
            {
                bool bMayView = true;
                // Rights are checked only when UseRightsOnWorkflows is on; otherwise every user
                // may view the workflow.
                if (this.Application.Config.UseRightsOnWorkflows)
                {
                    bMayView = this.Rights.MayView;
                }
                return bMayView;
            }
        }

        /// <summary>
        /// Gets or sets whether the workflow is started asynchronously.
        /// </summary>
        public ASyncSettings ASyncStartSetting
        {
            get
            {
                // With IsJoinNow set, the stored value is ignored and the start is always reported
                // as asynchronous.
                if (DornenoApp.Config.IsJoinNow)
                {
                    return ASyncSettings.Asynchronous;
                }
                // NUM2 holds the setting as an integer; 0 or an empty column falls back to
                // Synchronous, and any other number is cast to ASyncSettings as is.
                int iSetting = DornenoGlobal.ConvertNullToInt32(this.ItemDataRow["NUM2"]);
                if (iSetting != 0)
                {
                    return (ASyncSettings)iSetting;
                }
                return ASyncSettings.Synchronous;
            }
            set
            {
                // The enum value is written into NUM2, the column the getter reads back.
                this.ItemDataRow["NUM2"] = value;
            }
        }
        #endregion

        #region "Workflow methods"
        /// <summary>
        /// Adds a manual workflow instance to the main item, including the first activity.
        /// </summary>
        /// <param name="sMainItemKey"></param>
        /// <returns></returns>
        public IDornenoItemWFInstance AddManualWorkflow(string sMainItemKey)
        {
            // Delegates with bAddFirstAction true, so the instance gets its first manual activity
            // right away.
            return AddManualWorkflow(sMainItemKey, true);
        }

        /// <summary>
        /// Adds a manual workflow instance to the main item.
        /// </summary>
        /// <param name="sMainItemKey"></param>
        /// <param name="bAddFirstAction"></param>
        /// <returns></returns>
        public IDornenoItemWFInstance AddManualWorkflow(string sMainItemKey, bool bAddFirstAction)
        {
            try
            {
                // The instance comes from the type factory and is placed under the fixed manual
                // workflow key passed to NewItem, not under this workflow's key.
                IDornenoItemWFInstance diInstance = (IDornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromType("WORKFLOWINSTANCE");
                diInstance.Application = this.Application;
                diInstance.MainItemKey = sMainItemKey;
                diInstance.NewItem("DECOSMANUALWORKFLOW", "WORKFLOWINSTANCE");
                // Start and end both get the current time; no term is computed for a manual
                // instance.
                diInstance.CreateLinks(DateTime.Now, DateTime.Now);
                if (bAddFirstAction)
                {
                    diInstance.AddManualActivity();
                }
                return diInstance;
            }
            catch (Exception ex)
            {
                // Any failure is traced and reported as null, so callers have to check the result.
                Trace.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Links this workflow to the given item.
        /// </summary>
        /// <param name="diSourceItem"></param>
        /// <param name="WorkflowLinkErrorMessage"></param>
        /// <returns></returns>
        public IDornenoItemWFInstance AddInstanceToItem(IDornenoItem diSourceItem, out WorkflowLinkError WorkflowLinkErrorMessage)
        {
            // Uses UseWorkflowSetting, so the workflow's own NUM2 setting decides between a
            // background start and a direct one.
            return AddInstanceToItem(diSourceItem, out WorkflowLinkErrorMessage, DefaultWorklowASyncSettings.UseWorkflowSetting);
        }

        /// <summary>
        /// Links this workflow to the given item, in the background when the workflow is started asynchronously.
        /// </summary>
        /// <param name="diSourceItem"></param>
        /// <param name="WorkflowLinkErrorMessage"></param>
        /// <param name="dwsDefaultASyncSetting"></param>
        /// <returns>The new workflow instance, or null when started in the background or on failure.</returns>
        public IDornenoItemWFInstance AddInstanceToItem(IDornenoItem diSourceItem, out WorkflowLinkError WorkflowLinkErrorMessage, DefaultWorklowASyncSettings dwsDefaultASyncSetting)
        {
            // Starts at NoError; later steps only OR flags in, so several problems can be reported
            // together.
            WorkflowLinkErrorMessage = WorkflowLinkError.NoError;
            try
            {
                string sMainItemKey = diSourceItem.ItemKey;
                // The background path is taken only when EvaluateAsyncSettings asks for it and the
                // application id neither starts with CONNECT- nor equals the crawler id compared
                // here, ignoring case; those applications always link synchronously.
                if (EvaluateAsyncSettings(dwsDefaultASyncSetting, ASyncStartSetting) && !this.Application.AppId.StartsWith("CONNECT-") && string.Compare(this.Application.AppId, "DornenoXMLCrawler", true) != 0)
                {
                    try
                    {
                        // The link check runs before queuing, so a refusal is reported at once as
                        // CannotLinkWorkflow.
                        if (!diSourceItem.CanLinkWorkflow(true))
                        {
                            WorkflowLinkErrorMessage = WorkflowLinkError.CannotLinkWorkflow;
                            return null;
                        }
                        // Counts the item's existing instances of the item-type-specific kind, for
                        // example FOLDERWF for a FOLDER item, before the background start; this
                        // count is what goes into startwf in the display context.
                        int iInstanceCount = this.Application.Item.CountChildren(sMainItemKey, "WORKFLOWINSTANCE", diSourceItem.ItemType + "WF", string.Empty, false);
                        string sParameters = sMainItemKey + "|" + this.ItemKey;
                        // The parameter string is mainKey|workflowKey, with a third part when the
                        // item is created and started in one go, e.g.
                        // K1|W1|FromCreateNewItemAndStartWorkflow.
                        if (DornenoGlobal.ConvertNullToBool(((IDictionary)diSourceItem.DisplayContext)["IsFromCreateNewItemAndStartWorkflow"]))
                        {
                            sParameters += "|FromCreateNewItemAndStartWorkflow";
                        }
                        // When the process is queued no instance exists yet, so null with NoError
                        // is returned. If queuing returns false or throws, execution falls through
                        // to the synchronous linking below.
                        if (DornenoGlobal.StartBackgroundProcess("STARTWORKFLOW", sParameters, this.Application, null, null, null))
                        {
                            ((IDictionary)diSourceItem.DisplayContext)["startwf"] = iInstanceCount.ToString();
                            WorkflowLinkErrorMessage = WorkflowLinkError.NoError;
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.Write(ex);
                    }
                }

                // Times the synchronous path only; the elapsed milliseconds are written to the
                // trace at the end.
                Stopwatch swLinking = Stopwatch.StartNew();
                // Validation problems are stored in the out flags but do not stop the linking that
                // follows.
                if (this.Application.Config.ValidateWorkflowWhileLinking)
                {
                    ValidateWorkflowLinks(diSourceItem, out WorkflowLinkErrorMessage);
                }

                // NUM6 holds the workflow's total term in days; the 0 prefix makes an empty column
                // parse as 0 instead of failing.
                double dTotalTime = double.Parse("0" + DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["NUM6"]));
                if (dTotalTime == 0)
                {
                    // Only a stored term of zero triggers a recalculation through the start link,
                    // and only when the configuration allows it; the recalculated value is not
                    // written back to NUM6.
                    if (this.Application.Config.RecalculateWorkflowTotalTimeWhenLinking)
                    {
                        dTotalTime = GetTotalTime(this.ItemKey, false);
                    }
                    // A term that is still zero sets NOLEGALANDSERVICEDATE in the source item's
                    // display context.
                    if (dTotalTime == 0)
                    {
                        ((IDictionary)diSourceItem.DisplayContext)["NOLEGALANDSERVICEDATE"] = true;
                    }
                }

                // The total time is split into whole days and hours, as in the due dates of the
                // link instances. For example, 2.5 becomes 2 days and 12 hours.
                int iDays = 0;
                int iHours = 0;
                DornenoGlobal.GetDaysAndHoursFromProcessingTime(dTotalTime, ref iDays, ref iHours);

                // For case-typed folders this can be the document date or DateTime.MinValue; see
                // GetWorkflowStartDateFromMainItem.
                DateTime dtStartDate = GetWorkflowStartDateFromMainItem(diSourceItem);
                DateTime dtEndDate;
                // With BOL6 set the term is counted with CalculateWeekDate; otherwise days and
                // hours are added to the calendar, e.g. a Monday 09:00 start with term 2.5 ends
                // Wednesday 21:00.
                if (DornenoGlobal.ConvertNullToBool(this.ItemDataRow["BOL6"]))
                {
                    dtEndDate = this.Application.WorkFlow.CalculateWeekDate(dtStartDate, iDays, iHours);
                }
                else
                {
                    dtEndDate = dtStartDate.AddDays(iDays);
                    dtEndDate = dtEndDate.AddHours(iHours);
                }

                // The link check is repeated here unless the item came from create-and-start; a
                // refusal adds CannotLinkWorkflow to any validation flags already set.
                if (!DornenoGlobal.ConvertNullToBool(((IDictionary)diSourceItem.DisplayContext)["IsFromCreateNewItemAndStartWorkflow"]) && !diSourceItem.CanLinkWorkflow(true))
                {
                    WorkflowLinkErrorMessage |= WorkflowLinkError.CannotLinkWorkflow;
                    return null;
                }

                // Unlike the manual variant, the instance is created under this workflow's key and
                // gets the main item object as well as its key.
                IDornenoItemWFInstance diInstance = (IDornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromType("WORKFLOWINSTANCE");
                diInstance.Application = this.Application;
                diInstance.MainItemKey = sMainItemKey;
                diInstance.MainItem = diSourceItem;
                diInstance.NewItem(this.ItemKey, "WORKFLOWINSTANCE");
                // Creates the instance's relations with the computed start and end dates.
                diInstance.CreateLinks(dtStartDate, dtEndDate);

                // The main item's result field is cleared first, then its status field; each is
                // committed on its own when ClearFieldWithTableInMainItem returns true.
                ClearTableFieldInMainItem(diSourceItem, ResultTableField, false);
                ClearTableFieldInMainItem(diSourceItem, StatusField, true);

                // The start link is the link with NUM1 = 0 found by StartPoint; it is instantiated
                // for the new instance and the source item.
                IDornenoItemWFLink diStartLink = (IDornenoItemWFLink)DornenoItem.DornenoItem.GetIDornenoItemFromKey(StartPoint, this.Application, "WORKFLOWLINK");
                IDornenoItemWFLinkInstance diLinkInstance = diStartLink.Instantiate(diInstance.ItemKey, diSourceItem, null, false);
                diLinkInstance.MainItem = diSourceItem;
                // The link instance's row is prepared for handling, and main item macros are
                // explicitly not skipped, before the single commit.
                diLinkInstance.UpdateItemDataRowForHandling();
                diLinkInstance.SkipMainItemMacroUpdate = false;
                diLinkInstance.Commit();

                diSourceItem.ClearWorkflowSingleton();
                swLinking.Stop();
                // Formats the milliseconds with group separators and turns commas into dots, e.g.
                // 12,345 becomes 12.345 where the culture groups with commas.
                Trace.WriteLine("Linking workflow took " + swLinking.ElapsedMilliseconds.ToString("N0").Replace(',', '.') + " ms for item " + sMainItemKey + " and workflow " + this.ItemKey);
                return diInstance;
            }
            catch (Exception ex)
            {
                // Any exception on the synchronous path is traced and null is returned, with the
                // out flags left as they were at the failure.
                Trace.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Gets the start date of a workflow for the given main item.
        /// </summary>
        /// <param name="diSourceItem"></param>
        /// <returns></returns>
        internal static DateTime GetWorkflowStartDateFromMainItem(IDornenoItem diSourceItem)
        {
            // Non-folders and folders without a case type start now. Case-typed folders missing
            // Date1 or Date2 get DateTime.MinValue. With both dates present, DOCUMENT_DATE is used
            // when it is set, otherwise now.
            try
            {
                IDornenoItemFolder diFolder = diSourceItem as IDornenoItemFolder;
                if (diFolder == null)
                {
                    return DateTime.Now;
                }
                if (diFolder.CaseType != null)
                {
                    if (DornenoGlobal.ConvertNullToDate(diSourceItem.ItemDataRow["Date1"]) != DateTime.MinValue && DornenoGlobal.ConvertNullToDate(diSourceItem.ItemDataRow["Date2"]) != DateTime.MinValue)
                    {
                        DateTime dtDocumentDate = DornenoGlobal.ConvertNullToDate(diSourceItem.ItemDataRow["DOCUMENT_DATE"]);
                        if (DateTime.Compare(dtDocumentDate, DateTime.MinValue) != 0)
                        {
                            return dtDocumentDate;
                        }
                    }
                    else
                    {
                        // AddInstanceToItem passes this MinValue start on and adds the term to it
                        // for the end date.
                        return DateTime.MinValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            // Reached for folders without a case type, for case-typed folders without a document
            // date, and after any exception.
            return DateTime.Now;
        }

        /// <summary>
        /// Clears the field of the main item that refers to the status or result table.
        /// </summary>
        /// <param name="diMainItem"></param>
        /// <param name="sTableReferenceFieldInWorkflowItem"></param>
        /// <param name="bIsStatusField"></param>
        private void ClearTableFieldInMainItem(IDornenoItem diMainItem, string sTableReferenceFieldInWorkflowItem, bool bIsStatusField)
        {
            // The field is found in one of two ways: case-typed folders use fixed columns, and all
            // other items use the form field bound to the table whose key the workflow stores in
            // the given column.
            string sFieldName = null;
            IDornenoItemFolder diFolder = diMainItem as IDornenoItemFolder;
            if (diFolder != null && diFolder.CaseType != null)
            {
                if (bIsStatusField)
                {
                    sFieldName = StatusField;
                }
                else
                {
                    // The result column is named DFUNCTION on Oracle and FUNCTION elsewhere.
                    sFieldName = this.Application.DataConn.DbType == Db.DbProvider.Oracle ? "DFUNCTION" : "FUNCTION";
                }
            }
            else
            {
                // With no table key on the workflow, or no form field on the main item bound to
                // that table, nothing is cleared.
                string sTableKey = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sTableReferenceFieldInWorkflowItem]);
                if (string.IsNullOrEmpty(sTableKey))
                {
                    return;
                }
                DornenoField dfTableField = diMainItem.FormFields.GetFieldFromTableKey(sTableKey);
                if (dfTableField == null || string.IsNullOrEmpty(dfTableField.Field))
                {
                    return;
                }
                sFieldName = dfTableField.Field;
            }

            if (string.IsNullOrEmpty(sFieldName))
            {
                return;
            }
            // The main item is committed only when the clear returns true, with
            // DoNotUpdateItemCreatedNullValue set for that commit.
            if (this.Application.WorkFlow.ClearFieldWithTableInMainItem(diMainItem, sFieldName))
            {
                diMainItem.DoNotUpdateItemCreatedNullValue = true;
                diMainItem.Commit();
            }
        }

        /// <summary>
        /// Determines whether the workflow has to be started asynchronously.
        /// </summary>
        /// <param name="dwsDefaultASyncSetting"></param>
        /// <param name="wsASyncStartSetting"></param>
        /// <returns></returns>
        private bool EvaluateAsyncSettings(DefaultWorklowASyncSettings dwsDefaultASyncSetting, ASyncSettings wsASyncStartSetting)
        {
            // IsJoinNow forces background starts, whatever the caller's default and the workflow's
            // own setting say.
            if (DornenoApp.Config.IsJoinNow)
            {
                return true;
            }
            switch (dwsDefaultASyncSetting)
            {
                case DefaultWorklowASyncSettings.Synchronous:
                    return false;
                case DefaultWorklowASyncSettings.Asynchronous:
                    return true;
                case DefaultWorklowASyncSettings.UseWorkflowSetting:
                    // Here the workflow's stored setting decides; only Asynchronous counts, so any
                    // other stored value starts synchronously.
                    return wsASyncStartSetting == ASyncSettings.Asynchronous;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Links this workflow to the given item.
        /// </summary>
        /// <param name="diSourceItem"></param>
        /// <returns></returns>
        public IDornenoItemWFInstance AddInstanceToItem(IDornenoItem diSourceItem)
        {
            // The out flags are discarded; the caller gets only the instance or null.
            WorkflowLinkError workflowLinkError = WorkflowLinkError.NoError;
            return AddInstanceToItem(diSourceItem, out workflowLinkError);
        }

        /// <summary>
        /// Links this workflow to the item with the given key.
        /// </summary>
        /// <param name="sMainItemKey"></param>
        /// <returns></returns>
        public IDornenoItemWFInstance AddInstanceToItem(string sMainItemKey)
        {
            // The main item is loaded by key and handed straight to the overload above.
            IDornenoItem diMainItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sMainItemKey, this.Application);
            return AddInstanceToItem(diMainItem);
        }

        /// <summary>
        /// Gets the total time of the workflow, starting from the start link.
        /// </summary>
        /// <param name="sWFInstanceKey"></param>
        /// <param name="bIncludeTooLate"></param>
        /// <returns></returns>
        private double GetTotalTime(string sWFInstanceKey, bool bIncludeTooLate)
        {
            // An empty start link key, i.e. no link with NUM1 = 0, gives a total time of 0.
            string sStartLink = StartPoint;
            if (sStartLink.Length == 0)
            {
                return 0;
            }
            // The sum over the links comes from a link object built from the start link key with
            // LinkType.Unknown; AddInstanceToItem passes the workflow's own key as the instance
            // key.
            return new DornenoItemWFLink(sStartLink, LinkType.Unknown, this.Application).GetTotalTime(sWFInstanceKey, bIncludeTooLate, true);
        }

        /// <summary>
        /// Gets the key of the start link.
        /// </summary>
        /// <returns>Key of start link.</returns>
        public string StartPoint
        {
            get
            {
                // The start link is the WORKFLOWLINK child whose NUM1, the link type, is 0; the
                // query runs on every read and returns the first matching key.
                string sQueryText = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='WORKFLOWLINK' AND IT_PARENT_KEY=" + this.Application.DataConn.SqlEncode(this.ItemKey) + " AND NUM1=0";
                return this.Application.DataConn.SqlFirstString(sQueryText, Db.Index.XREF_ITEMTYPE);
            }
        }

        /// <summary>
        /// Overrides DeleteItem to do a logical Deletes Workflow + Multiple levels of subworkflows
        /// </summary>
        public override void DeleteItem()
        {
            // DEFAULTWORKFLOWSETTING items, matched ignoring case, are deleted with the
            // timestamped overload; every other workflow is archived instead of removed.
            if (string.Compare(this.ItemType, "DEFAULTWORKFLOWSETTING", true) != 0)
            {
                // Mark the workflow as archived
                this.Application.DataConn.SqlExec("UPDATE ITEM SET BOL1='1' WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(this.ItemKey));
                // DecrementLockValue gets the parent key, the item type and the workflow's
                // IT_SEQUENCE read from the loaded row.
                string sParentKey = this.ParentItem;
                Int64 iSequence = DornenoGlobal.ConvertNullToInt64(this.ItemDataRow["IT_SEQUENCE"]);
                this.Application.Lock.DecrementLockValue(sParentKey, this.ItemType, "", iSequence);
                // ADMINCONTREL rows whose REL_KEY is this workflow are physically deleted.
                this.Application.DataConn.SqlExec("DELETE FROM ADMINCONTREL WHERE REL_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey.Trim()));
                // Deletes the DefaultWorkFlowSettings that reference the workflow.
                RemoveInvalidWorkflowReference(this.ItemKey);
            }
            else
            {
                // Delete the defaultworkflowsetting with instance
                this.DeleteItem(System.DateTime.Now);

            }
        }

        /// <summary>
        /// Removes Workflow reference form DefaultWfSetting.
        /// </summary>
        /// <param name="sWorkflowKey"></param>
        private void RemoveInvalidWorkflowReference(string sWorkflowKey)
        {
            try
            {
                // An empty key skips the lookup entirely.
                if (sWorkflowKey.Length > 0)
                {
                    // Finds every non-deleted DEFAULTWORKFLOWSETTING whose TEXT1 holds the
                    // archived workflow's key; each one is then deleted through its own item
                    // object.
                    string sSqlQueryText = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='DEFAULTWORKFLOWSETTING' AND ITEM_DELETED IS NULL" + " AND TEXT1=" + this.Application.DataConn.SqlEncode(sWorkflowKey);
                    DataSet dsDefWfSettings = new DataSet();
                    this.Application.DataConn.SqlQuery(sSqlQueryText, dsDefWfSettings, "DEFWFSETTINGKEYS", Db.Index.W_SUBJECT);
                    if (dsDefWfSettings.Tables.Count > 0 && dsDefWfSettings.Tables["DEFWFSETTINGKEYS"].Rows.Count > 0)
                    {
                        foreach (DataRow drDefWfSetting in dsDefWfSettings.Tables["DEFWFSETTINGKEYS"].Rows)
                        {
                            DornenoItem.DornenoItem diDefWfSetting = DornenoItem.DornenoItem.GetItemFromType("DEFAULTWORKFLOWSETTING");
                            diDefWfSetting.ItemKey = DornenoGlobal.ConvertNullAndTrim(drDefWfSetting["ITEM_KEY"]);
                            diDefWfSetting.Application = this.Application;
                            diDefWfSetting.DeleteItem();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.Write(e);
            }
        }

        /// <summary>
        /// Imports a workflow from an encrypted XML file (with a .TMPL extension)
        /// </summary>
        /// <param name="sWFXmlFile"></param>
        /// <returns></returns>
        public string ImportWorkflow(string sWFXmlFile)
        {
            XmlDocument xmlWF = new XmlDocument();
            // With no resolver set, external DTDs and entities referenced by the template are not
            // fetched.
            xmlWF.XmlResolver = null;
            // Fresh position lists: link and decision indexes in this import start at 0, and
            // ImportWFLinkConnections resolves connections against these lists.
            m_alLinkKeys = new ArrayList();
            m_alDecisionKeys = new ArrayList();
            string sWorkflowName = string.Empty;
            string sworkflowType = string.Empty;
            string sWFCrc = string.Empty;
            string sStatusTableKey = string.Empty;
            string sResultTableKey = string.Empty;
            bool bParallel = false;
            double dDefaultTerm = 0;
            bool bCountWeekdays = false;
            bool bAllowPostponement = false;
            int iPostponementDuration = 0;
            XmlNode xnWF = null;
            XmlNodeList xnlLinks = null;
            XmlNodeList xnlConnections = null;
            XmlNode xnTable = null;

            try
            {
                // Defaults to IMPORT_ERROR, which is also what a missing file returns.
                m_sImportError = "IMPORT_ERROR";
                if (DornenoFSO.FileExists(sWFXmlFile))
                {
                    string sWFXml = string.Empty;
                    using (StreamReader srXmlFile = DornenoGlobal.FileSystem.File.OpenText(sWFXmlFile))
                    {
                        sWFXml = srXmlFile.ReadToEnd();
                    }

                    xmlWF.LoadXml(sWFXml);
                    xnWF = xmlWF.DocumentElement;
                    // The Crc attribute is cut from the text before validation, e.g. <TelneTix
                    // Name="A" Crc="1F"> is checked as <TelneTix Name="A">. This matches the
                    // export, which computes the Crc before adding the attribute.
                    XmlAttribute xAttr = xnWF.Attributes["Crc"];
                    if (xAttr != null)
                    {
                        sWFCrc = xAttr.Value;
                        xnWF.Attributes.Remove(xAttr);
                        sWFXml = sWFXml.Replace(" Crc=\"" + sWFCrc + "\"", "").TrimEnd();
                        // ValidCRC decides whether the template may be imported; a missing Crc
                        // attribute and a failed check both give ERROR_INVALID_LICENSE.
                        if (this.Application.ValidCRC(sWFXml, sWFCrc))
                        {
                            // A missing or blank Type attribute gives INVALID_XML before anything
                            // is created.
                            if (xnWF.Attributes["Type"] == null)
                            {
                                m_sImportError = "INVALID_XML";
                                return m_sImportError;
                            }

                            sworkflowType = xnWF.Attributes["Type"].Value.Trim();
                            if (sworkflowType.Length == 0)
                            {
                                m_sImportError = "INVALID_XML";
                                return m_sImportError;
                            }

                            // Setting WorkflowType here places imported actions under the type
                            // plus ACTION, e.g. FOLDERACTION.
                            this.WorkflowType = xnWF.Attributes["Type"].Value.Trim();
                            if (xnWF.Attributes["Name"] != null && xnWF.Attributes["Name"].Value.Trim().Length > 0)
                            {
                                sWorkflowName = xnWF.Attributes["Name"].Value.Trim();
                            }
                            else
                            {
                                // Without a Name, the workflow is named after its type, e.g. New
                                // FOLDER Workflow.
                                sWorkflowName = "New " + sworkflowType + " Workflow";
                            }
                            if (xnWF.Attributes["Parallel"] != null)
                            {
                                // Flag attributes are true only for the exact trimmed value 1;
                                // anything else, including true, gives false.
                                bParallel = xnWF.Attributes["Parallel"].Value.Trim() == "1" ? true : false;
                            }
                            if (xnWF.Attributes["DefaultTerm"] != null)
                            {
                                // DefaultTerm ends up in NUM6, the column the export reads first.
                                dDefaultTerm = DornenoGlobal.ConvertStrToNum(xnWF.Attributes["DefaultTerm"].Value.Trim());
                            }
                            if (xnWF.Attributes["CountWeekdays"] != null)
                            {
                                bCountWeekdays = xnWF.Attributes["CountWeekdays"].Value.Trim() == "1" ? true : false;
                            }
                            if (xnWF.Attributes["AllowPostponement"] != null)
                            {
                                bAllowPostponement = xnWF.Attributes["AllowPostponement"].Value.Trim() == "1" ? true : false;
                            }
                            if (xnWF.Attributes["PostponementDuration"] != null)
                            {
                                iPostponementDuration = DornenoGlobal.ConvertNullToInt32(xnWF.Attributes["PostponementDuration"].Value.Trim());
                            }

                            // Make new Workflow in Repository
                            if (NewItem(sworkflowType + "WORKFLOWS", "WORKFLOW"))
                            {
                                // Create Subject
                                this.ItemDataRow["SUBJECT1"] = sWorkflowName;
                                // Booleans are stored as the strings 1 and 0 in the BOL columns.
                                this.ItemDataRow["BOL3"] = bParallel ? "1" : "0";
                                this.ItemDataRow["NUM6"] = dDefaultTerm;
                                this.ItemDataRow["BOL6"] = bCountWeekdays ? "1" : "0";
                                this.ItemDataRow["BOL4"] = bAllowPostponement ? "1" : "0";
                                this.ItemDataRow["NUM5"] = iPostponementDuration;


                                // Create all the tables
                                xnTable = xnWF.SelectSingleNode("StatusTable");
                                // Tables are imported before the first commit so their keys can be
                                // stored on the workflow row and handed to the link import; an
                                // empty key leaves the column unchanged.
                                sStatusTableKey = ImportStatusTableFromXML(xnTable);
                                if (sStatusTableKey.Length > 0)
                                {
                                    this.ItemDataRow[StatusField] = sStatusTableKey;
                                }

                                xnTable = xnWF.SelectSingleNode("ResultTable");
                                sResultTableKey = ImportResultTableFromXml(xnTable);
                                if (sResultTableKey.Length > 0)
                                {
                                    this.ItemDataRow[ResultTableField] = sResultTableKey;
                                }

                                // The workflow is committed before its links, which are created
                                // with this.ItemKey as their parent.
                                this.Commit(); // Commit the new Workflow!

                                // Workflow Links
                                xnlLinks = xnWF.SelectNodes("Link");
                                // Only Link elements directly under the root are read; the status
                                // and result table keys are used to map each link's status and
                                // result names to item keys.
                                ImportWFLinks(xnlLinks, sStatusTableKey, sResultTableKey);

                                // Workflow Connections (link two links together).
                                xnlConnections = xnWF.SelectNodes("Connection");
                                // Connections are imported after all links, so every FromLink and
                                // ToLink index can be found in m_alLinkKeys.
                                ImportWFLinkConnections(xnlConnections);

                                m_sImportError = "IMPORT_SUCCESS";
                            }
                            else
                            {
                                m_sImportError = "IMPORT_ERROR";
                            }
                        }
                        else
                        {
                            m_sImportError = "ERROR_INVALID_LICENSE";
                        }
                    }
                    else
                    {
                        m_sImportError = "ERROR_INVALID_LICENSE";
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            finally
            {
                // The template file is deleted in every outcome: success, error code or exception.
                if (DornenoFSO.FileExists(sWFXmlFile))
                {
                    DornenoFSO.DeleteFile(sWFXmlFile);
                }
            }
            // After an exception the code set so far is returned; IMPORT_SUCCESS is set only after
            // the connections have been imported.
            return m_sImportError;
        }

        /// <summary>
        /// Imports the links of an workflow configuration.
        /// </summary>
        /// <param name="xnlLinks">xml node containing the links.</param>
        /// <param name="sStatusTableKey">actual key of the statustable.</param>
        /// <param name="sResultTableKey">actual key of the resulttable.</param>
        private void ImportWFLinks(XmlNodeList xnlLinks, string sStatusTableKey, string sResultTableKey)
        {
            // Each Link element becomes a new WORKFLOWLINK item under this workflow and is
            // committed on its own; a failing link is traced and the rest continue.
            try
            {
                string sItemFieldValue = string.Empty;
                double dXPos, dYPos;
                dXPos = dYPos = 0;
                double dStartX, dStartY;
                // Grid cursor for AUTO positions. It moves 1500 to the right for every created
                // link and starts a new row 1000 further down once X passes 10000, so X runs 3000,
                // 4500, 6000, 7500, 9000 at Y 1500, then 1500 at Y 2500.
                dStartX = dStartY = 1500;

                if (xnlLinks == null)
                {
                    return;
                }

                // One link object is reused for every node; each NewItem call points it at a newly
                // created link.
                DornenoItemWFLink diWFLink = new DornenoItemWFLink(string.Empty, this.Application);
                foreach (XmlNode xnLink in xnlLinks)
                {
                    try
                    {
                        // A Link without an Id attribute throws here, before NewItem, so it gets
                        // no position in m_alLinkKeys.
                        string sId = xnLink.Attributes["Id"].Value;
                        if (diWFLink.NewItem(this.ItemKey, "WORKFLOWLINK"))
                        {
                            // The link's position in m_alLinkKeys, its creation order, is what
                            // Connection FromLink and ToLink numbers refer to.
                            sItemFieldValue = FindOrInsertItemKey(diWFLink.ItemKey, m_alLinkKeys);

                            #region "Link Position Calculations"
                            dStartX = dStartX + 1500;
                            if (dStartX > 10000)
                            {
                                dStartY = dStartY + 1000;
                                dStartX = 1500;
                            }
                            // XPos and YPos accept AUTO, ignoring case, for the grid position; a
                            // missing attribute throws, and the per-link catch moves on to the
                            // next link.
                            if (string.Compare(xnLink.Attributes["XPos"].Value, "AUTO", true) == 0)
                            {
                                dXPos = dStartX;
                            }
                            else
                            {
                                dXPos = DornenoGlobal.ConvertStrToNum(xnLink.Attributes["XPos"].Value);
                            }

                            if (string.Compare(xnLink.Attributes["YPos"].Value, "AUTO", true) == 0)
                            {
                                dYPos = dStartY;
                            }
                            else
                            {
                                dYPos = DornenoGlobal.ConvertStrToNum(xnLink.Attributes["YPos"].Value);
                            }
                            #endregion

                            // The LinkType integer is stored in NUM1 and decides which group of
                            // attributes is read below.
                            int iLinkType = DornenoGlobal.ConvertNullToInt32(xnLink.Attributes["LinkType"].Value);
                            LinkType typeLink = (LinkType)iLinkType;
                            // Link Type Workflow Link
                            diWFLink.ItemDataRow["NUM1"] = iLinkType;
                            diWFLink.ItemDataRow["NUM2"] = dXPos;
                            diWFLink.ItemDataRow["NUM3"] = dYPos;
                            // Link types that can have an action handler read term, forwarding,
                            // profile and handler attributes; Decision links also read their
                            // decision settings.
                            if (WorkFlow.LinkTypeCanHaveActionHandler(typeLink))
                            {
                                // Default Term
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["DefaultTerm"], "NUM5", true);

                                // Forward workflow
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["ForwardType"], "NUM6", true);

                                // Countweekdays
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["CountWeekdays"], "BOL6", false);

                                // Allow forwarding
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["CanForward"], "BOL7", false);

                                // MayEditMainitem
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["MayEditMainItem"], "BOL3", false);

                                // Itemprofile
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["ItemProfileKey"], "TEXT1", false);

                                // HandlerField
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["HandlerField"], "TEXT2", false);

                                // Up to four optional attributes are turned into XML-encoded
                                // elements and appended to the link's memo, e.g. ZtcStatusId 5
                                // gives <ztcstatusid>5</ztcstatusid>. Nothing is appended when all
                                // four are empty.
                                string sZtcWorkflowInformation = string.Empty;

                                string sZtcStatusId = DornenoGlobal.GetAttributeValueFromNode(xnLink, "ZtcStatusId", string.Empty);
                                if (sZtcStatusId.Length > 0)
                                    sZtcWorkflowInformation = "<ztcstatusid>" + DornenoGlobal.XmlEncode(sZtcStatusId) + "</ztcstatusid> ";

                                string sUserRoleName = DornenoGlobal.GetAttributeValueFromNode(xnLink, "UserRoleName", string.Empty);
                                if (sUserRoleName.Length > 0)
                                    sZtcWorkflowInformation += " <userrolename>" + DornenoGlobal.XmlEncode(sUserRoleName) + "</userrolename>";

                                string sUserRoleCustomerId = DornenoGlobal.GetAttributeValueFromNode(xnLink, "UserRoleCustomerId", string.Empty);
                                if (sUserRoleCustomerId.Length > 0)
                                    sZtcWorkflowInformation += " <userrolecustomerid>" + DornenoGlobal.XmlEncode(sUserRoleCustomerId) + "</userrolecustomerid>";

                                string sUserRoleCustomerName = DornenoGlobal.GetAttributeValueFromNode(xnLink, "UserRoleCustomerName", string.Empty);
                                if (sUserRoleCustomerName.Length > 0)
                                    sZtcWorkflowInformation += " <userrolecustomername>" + DornenoGlobal.XmlEncode(sUserRoleCustomerName) + "</userrolecustomername>";

                                if (!string.IsNullOrWhiteSpace(sZtcWorkflowInformation)) { this.Application.Item.AppendXmlDataInToMemo(diWFLink.ItemKey, sZtcWorkflowInformation); }

                                if (typeLink.Equals(LinkType.Decision))
                                {
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["ManualDecision"], "BOL1", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["ProfileKey"], "TEXT5", true);
                                    // A decision link is either a checklist, with ITEMTYPE_KEY2
                                    // CHECKLIST, or a sub workflow, which
                                    // ImportSubWorkflowFromNode marks as WORKFLOWINSTANCE;
                                    // IsChecklist wins when both are set.
                                    if (DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnLink, "IsChecklist", "0")))
                                    {
                                        diWFLink.ItemDataRow["ITEMTYPE_KEY2"] = "CHECKLIST";
                                    }
                                    else if (DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnLink, "IsSubWorkflow", "0")))
                                    {
                                        ImportSubWorkflowFromNode(xnLink, diWFLink);
                                    }
                                    
                                }
                            }
                            else if (typeLink.Equals(LinkType.ComputerAction))
                            {
                                // Computer action settings arrive as encoded text in
                                // CompActionInfo. They are decoded and their hex line breaks
                                // turned back into CR LF before going into the memo, reversing the
                                // export.
                                XmlNode xnCompActionInfo = xnLink.SelectSingleNode("CompActionInfo");
                                if (xnCompActionInfo != null)
                                {
                                    string sCompActionInfoXml = DornenoGlobal.XmlDecode(DornenoGlobal.ConvertNullAndTrim(xnCompActionInfo.InnerXml));
                                    sCompActionInfoXml = sCompActionInfoXml.Replace(LineFeedHexValue, "\r\n");
                                    this.Application.Item.AppendXmlDataInToMemo(diWFLink.ItemKey, sCompActionInfoXml);
                                }
                            }
                            else
                            {
                                //specific link type fields
                                if (typeLink.Equals(LinkType.Wait))
                                {
                                    // Wait links keep WaitType, WaitPeriod and WaitWorkdays in
                                    // NUM4 to NUM6, WaitUntil in DATE1, and the other wait fields
                                    // in TEXT1, TEXT2, BOL1, PHONE1 and PHONE2.
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["WaitType"], "NUM4", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["WaitPeriod"], "NUM5", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["WaitWorkdays"], "NUM6", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["WaitUntil"], "DATE1", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["ItemProfileKey"], "TEXT1", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["DateFieldToUse"], "TEXT2", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["CountTowardsWorkDays"], "BOL1", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["StatusFieldToUse"], "PHONE1", false);
                                    SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["WaitPeriodMinute"], "PHONE2", false);
                                }
                                else
                                {
                                    // Types in this branch other than Wait get NUM6 set to 0; Wait
                                    // keeps NUM6 for WaitWorkdays.
                                    diWFLink.ItemDataRow["NUM6"] = 0;
                                }
                                // Weekday counting (BOL6) and forwarding (BOL7) are set to 0 for
                                // every type in this branch; ComputerAction links do not pass
                                // through here.
                                diWFLink.ItemDataRow["BOL6"] = "0";
                                diWFLink.ItemDataRow["BOL7"] = "0";
                            }

                            // The status is matched by its text in TEXT1 among the non-deleted
                            // values of the imported status table. A missing StatusAfterProcessing
                            // stores DBNull, and without a status table the column is not touched.
                            if (sStatusTableKey.Length > 0)
                            {
                                string sStatusAfterProcessing = DornenoGlobal.GetAttributeValueFromNode(xnLink, "StatusAfterProcessing", string.Empty);
                                if (sStatusAfterProcessing.Length > 0)
                                {
                                    sItemFieldValue = this.Application.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE TEXT1 = " + this.Application.DataConn.SqlEncode(sStatusAfterProcessing) + " AND IT_PARENT_KEY= " + this.Application.DataConn.SqlEncode(sStatusTableKey) + " AND ITEM_DELETED IS NULL", Db.Index.XREF_ITEMTYPE);
                                    diWFLink.ItemDataRow[StatusField] = sItemFieldValue;
                                }
                                else
                                {
                                    diWFLink.ItemDataRow[StatusField] = DBNull.Value;
                                }
                            }

                            // The result value gets the same lookup against the result table and
                            // is stored in the DEPARTMENT column.
                            if (sResultTableKey.Length > 0)
                            {
                                string sResultAfterProcessing = DornenoGlobal.GetAttributeValueFromNode(xnLink, "ResultAfterProcessing", string.Empty);
                                if (sResultAfterProcessing.Length > 0)
                                {
                                    sItemFieldValue = this.Application.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE TEXT1 = " + this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(xnLink.Attributes["ResultAfterProcessing"].Value)) + " AND IT_PARENT_KEY= " + this.Application.DataConn.SqlEncode(sResultTableKey) + " AND ITEM_DELETED IS NULL", Db.Index.XREF_ITEMTYPE);
                                    diWFLink.ItemDataRow[ResultTableField] = sItemFieldValue;
                                }
                                else
                                {
                                    diWFLink.ItemDataRow[ResultTableField] = DBNull.Value;
                                }
                            }

                            // DecisionDescription is read only for Decision and ComputerAction
                            // links and is reset to its type's default when absent.
                            if (typeLink.Equals(LinkType.Decision) || typeLink.Equals(LinkType.ComputerAction))
                            {
                                SetFieldValueFromAttribute(diWFLink.ItemDataRow, xnLink.Attributes["DecisionDescription"], "TEXT7", true);
                            }

                            // Users, roles, actions, tables, distributions, decisions and
                            // checklists are created and related before the link row is committed.
                            ImportWFLinkChilds(diWFLink, xnLink);

                            diWFLink.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Sets values of SubworkFlowParameters
        /// </summary>
        /// <param name="xnLink"></param>
        /// <param name="diWFLink"></param>
        private void ImportSubWorkflowFromNode(XmlNode xnLink, DornenoItemWFLink diWFLink)
        {
            try
            {
                // Marks the link as a sub workflow call and copies book and workflow from the
                // xmldata element that ResolveSubWorkflowParameters writes on export.
                if (xnLink != null && diWFLink != null)
                {
                    diWFLink.ItemDataRow["ITEMTYPE_KEY2"] = "WORKFLOWINSTANCE";
                    XmlNode xmlDataNode  = xnLink.SelectSingleNode("xmldata");
                    if (xmlDataNode != null)
                    {
                        XmlNode bookNode = xmlDataNode.SelectSingleNode("book");
                        if (bookNode != null)
                        {
                            // The book key goes into TEXT2, the column the export reads it from.
                            diWFLink.ItemDataRow["TEXT2"] = DornenoGlobal.ConvertNullAndTrim(bookNode.InnerText);
                        }
                        XmlNode workFlowNode = xmlDataNode.SelectSingleNode("workflow");
                        if (workFlowNode != null)
                        {
                            // The workflow key goes through GetOriginalWorkflowFromArchived, the
                            // same mapping the export applies, and is stored in TEXT1.
                            diWFLink.ItemDataRow["TEXT1"] = this.Application.WorkFlow.GetOriginalWorkflowFromArchived(DornenoGlobal.ConvertNullAndTrim(workFlowNode.InnerText));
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
        /// Imports the references of an workflow link like table, action, decision etc.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportWFLinkChilds(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                // Each importer looks for its own child element and does nothing when it is
                // missing. ImportDecisionFromNode appends to m_alDecisionKeys, so decision indexes
                // follow document order across all links.
                ImportUserFromNode(diWFLink, xnWFLink);
                ImportUserRoleFromNode(diWFLink, xnWFLink);
                ImportActionFromNode(diWFLink, xnWFLink);
                ImportDecisionTableFromNode(diWFLink, xnWFLink);
                ImportDistributionFromNode(diWFLink, xnWFLink);
                ImportDecisionFromNode(diWFLink, xnWFLink);
                ImportChecklistFromNode(diWFLink, xnWFLink);
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }
        /// <summary>
        /// Set field value from attribute
        /// </summary>
        /// <param name="drDataRow"></param>
        /// <param name="oAttribute"></param>
        /// <param name="sColumnName"></param>
        /// <param name="bSetDefaultValue"></param>
        private void SetFieldValueFromAttribute(DataRow drDataRow, XmlAttribute oAttribute, string sColumnName, bool bSetDefaultValue)
        {
            try
            {
                // Nothing is written without a row or a column name.
                if (drDataRow != null && sColumnName.Length > 0)
                {
                    // The value is converted according to the column's field type. Types other
                    // than number, date, string, yes/no and memo are ignored.
                    App.FieldType ftFieldType = App.ItemFieldType(sColumnName);
                    // A missing attribute counts as an empty value.
                    string sAttributeValue = oAttribute != null ? DornenoGlobal.ConvertNullAndTrim(oAttribute.Value) : string.Empty;

                    // A non-empty value is converted by the column's field type: for a Number
                    // column 7 is stored as the number 7, and for Char, Boolean and Memo the
                    // trimmed string is stored unchanged.
                    if (sAttributeValue.Length > 0)
                    {
                        switch (ftFieldType)
                        {
                            case App.FieldType.Number:
                                drDataRow[sColumnName] = DornenoGlobal.ConvertStrToNum(oAttribute.Value);
                                break;
                            case App.FieldType.Date:
                                drDataRow[sColumnName] = DornenoGlobal.StringToDate(sAttributeValue);
                                break;
                            case App.FieldType.Char:
                            case App.FieldType.Boolean:
                            case App.FieldType.Memo:
                                drDataRow[sColumnName] = sAttributeValue;
                                break;
                            default:
                                break;
                        }
                    }
                    else if (bSetDefaultValue)
                    {
                        // An empty value overwrites the column only when defaults are requested:
                        // Number becomes 0, Char, Date and Memo become DBNull, and Boolean columns
                        // are left untouched.
                        switch (ftFieldType)
                        {
                            case App.FieldType.Number:
                                drDataRow[sColumnName] = 0;
                                break;
                            case App.FieldType.Char:
                            case App.FieldType.Date:
                            case App.FieldType.Memo:
                                drDataRow[sColumnName] = DBNull.Value;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Imports the checklist related to a WFLink.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportChecklistFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                // Only a Checklist element with child nodes is imported; its inner XML is parsed
                // as a document of its own before Xml.Import.
                XmlNode xnChecklist = xnWFLink.SelectSingleNode("Checklist");
                if (xnChecklist != null && xnChecklist.ChildNodes.Count > 0)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xnChecklist.InnerXml);
                    // If 0 then there was an error importing the node.
                    if (this.Xml.Import(xmlDoc) == 0)
                    {
                        System.Diagnostics.Trace.WriteLine("Unable to Import Checklist for [" + diWFLink.ItemKey + "].");
                        return;
                    }
                    // After a successful import, the checklist named by the ItemKey attribute is
                    // related to the link unless that relation already exists.
                    string sChecklistItemKey = DornenoGlobal.GetAttributeValueFromNode(xnChecklist, "ItemKey", string.Empty);

                    if (sChecklistItemKey.Length > 0 && !this.Application.Item.ItemRelExists(diWFLink.ItemKey, sChecklistItemKey, diWFLink.ItemType))
                    {
                        diWFLink.LinkItemByKey(sChecklistItemKey, "WFLINKCHECKLIST", false, "CHECKLIST");
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Imports the Decision definition from the configuration node.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportDecisionFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                // Every Decision child becomes a new DECISION item under the link, with the
                // element's inner XML as its memo.
                XmlNodeList xnlDecision = xnWFLink.SelectNodes("Decision");
                DornenoItemGeneral diGeneral = new DornenoItemGeneral();
                diGeneral.Application = this.Application;
                foreach (XmlNode xnDecision in xnlDecision)
                {
                    // The Id is parsed after removing D, e.g. D2 gives 2; a missing Id defaults to
                    // -1 and that decision is skipped. The number is only checked; the stored
                    // index is the creation order.
                    int iDecisionId = DornenoGlobal.ConvertNullToInt32(DornenoGlobal.GetAttributeValueFromNode(xnDecision, "Id", "-1").Replace("D", string.Empty));
                    if (iDecisionId > -1)
                    {
                        if (diGeneral.NewItem(diWFLink.ItemKey, "DECISION"))
                        {
                            FindOrInsertItemKey(diGeneral.ItemKey, m_alDecisionKeys);
                            diGeneral.Memo = xnDecision.InnerXml;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Imports the Distribution Algorithm from the configuration node.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportDistributionFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                string sDistributionKey = string.Empty;

                // A distribution algorithm is never created here; the key is related only when it
                // names an existing DISTRIBUTIONALGORITHM item.
                XmlNode xnDistribution = xnWFLink.SelectSingleNode("Distribution");
                if (diWFLink != null && xnDistribution != null)
                {
                    sDistributionKey = DornenoGlobal.GetAttributeValueFromNode(xnDistribution, "Key", string.Empty);
                    // A key pointing at any other item type is discarded, not looked up by name.
                    if (sDistributionKey.Length > 0 && string.Compare(this.Application.Item.GetItemType(sDistributionKey), "DISTRIBUTIONALGORITHM", true) != 0)
                    {
                        sDistributionKey = string.Empty;
                    }

                    if (sDistributionKey.Length > 0 && !this.Application.Item.ItemRelExists(diWFLink.ItemKey, sDistributionKey, diWFLink.ItemType))
                    {
                        diWFLink.LinkItemByKey(sDistributionKey, "WFLINKDISTALGO", false, "DISTRIBUTIONALGORITHM");
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Imports the decision table from the configuration node.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportDecisionTableFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                XmlNode xnDecisionTable = xnWFLink.SelectSingleNode("DecisionTable");
                string sContainerKey = string.Empty;
                string sSqlQueryText = string.Empty;

                if (diWFLink != null && xnDecisionTable != null)
                {
                    // The table is resolved in this order: the Key if it is a CONTAINER, then a
                    // non-deleted CONTAINER under TABLEMENU with the same Name in TEXT1, then a
                    // new table.
                    string sKey = DornenoGlobal.GetAttributeValueFromNode(xnDecisionTable, "Key", string.Empty);
                    if (sKey.Length > 0)
                    {
                        if (string.Compare(this.Application.Item.GetItemType(sKey), "CONTAINER", true) == 0)
                        {
                            sContainerKey = sKey;
                        }
                        string sContainerName = DornenoGlobal.GetAttributeValueFromNode(xnDecisionTable, "Name", string.Empty);
                        if (sContainerKey.Length == 0 && sContainerName.Length > 0)
                        {
                            sSqlQueryText = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY= 'TABLEMENU' AND ITEMTYPE_KEY= 'CONTAINER' AND TEXT1= " + this.Application.DataConn.SqlEncode(sContainerName) + " AND ITEM_DELETED IS NULL";
                            sContainerKey = this.Application.DataConn.SqlFirstString(sSqlQueryText, Db.Index.XREF_ITEMTYPE);
                        }
                        string sValue = string.Empty;
                        IDornenoItemTable diTable = new DornenoItemTable(string.Empty, this.Application);
                        bool bContainerMissing = false;
                        if (sContainerKey.Length > 0)
                        {
                            diTable.ItemKey = sContainerKey;
                            bContainerMissing = !diTable.Exists;
                        }
                        // A new table is also created when the key points at a container that
                        // Exists reports as missing; NewItem gets the imported key and name.
                        if ((sContainerKey.Length == 0 || bContainerMissing) && diTable.NewItem(sKey, sContainerName))
                        {
                            sContainerKey = diTable.ItemKey;
                        }
                        if (sContainerKey.Length > 0)
                        {
                            // Every child node is read as a table value, whatever its element
                            // name.
                            foreach (XmlNode xnTableValue in xnDecisionTable.ChildNodes)
                            {
                                try
                                {
                                    // Each value is looked up by its text in the table, with the
                                    // disabled state taken from whether a Disabled attribute
                                    // exists at all.
                                    sValue = DornenoGlobal.GetAttributeValueFromNode(xnTableValue, "TextValue", string.Empty);

                                    // Do not insert duplicate decision values
                                    var tableValues = new LinkedList<string>();
                                    tableValues.AddLast(sValue);

                                    bool bDisabled = xnTableValue.Attributes["Disabled"] != null;
                                    using (DataSet dsExistingResult = diTable.GetTableValuesWithKey(sContainerKey, 0, tableValues, bDisabled))
                                    {
                                        // No match adds the value, exactly one match is left
                                        // alone, and more than one match keeps the first row and
                                        // deletes the rest.
                                        if (dsExistingResult == null ||
                                            dsExistingResult.Tables == null ||
                                            dsExistingResult.Tables.Count == 0 ||
                                            dsExistingResult.Tables[0].Rows.Count == 0)
                                        {
                                            // No decision table value exists yet
                                            diTable.AddTableValue(sValue, sValue, bDisabled);
                                        }
                                        else if (dsExistingResult.Tables[0].Rows.Count > 1)
                                        {
                                            // Possible duplicates were detected, delete duplicate rows.
                                            var tableRows = dsExistingResult.Tables[0].Rows;

                                            Trace.WriteLine(string.Format("{0} duplicates found for{3} value [{1}] in decision table [{2}]",
                                                                        tableRows.Count, sValue, sContainerName, bDisabled ? " disabled" : string.Empty));

                                            DornenoItem.DornenoItem diTableCon = DornenoItem.DornenoItem.GetItemFromType("TABLECON");
                                            diTableCon.Application = this.Application;
                                            // Starts at index 1, so the first row found survives.
                                            for (int i = 1; i < dsExistingResult.Tables[0].Rows.Count; i++)
                                            {
                                                diTableCon.ItemKey = DornenoGlobal.ConvertNullAndTrim(tableRows[i]["ITEM_KEY"]);
                                                diTableCon.DeleteItem();
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex);
                                }
                            }
                        }
                        // The container is related through WFOUTCOMETABLE, the relation ResultLink
                        // searches for.
                        if (sContainerKey.Length > 0 && !this.Application.Item.ItemRelExists(diWFLink.ItemKey, sContainerKey, diWFLink.ItemType))
                        {
                            diWFLink.LinkItemByKey(sContainerKey, "WFOUTCOMETABLE", false, "CONTAINER");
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
        /// Imports the action from the configuration node.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportActionFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                XmlNode xnAction = xnWFLink.SelectSingleNode("Action");
                string sActionKey = string.Empty;
                string sSqlQueryText = string.Empty;

                // The action is taken by key when it is an ACTION, else by name under the workflow
                // type plus ACTION, else created there from the element's attributes.
                if (diWFLink != null && xnAction != null && xnAction.Attributes["Key"] != null)
                {
                    string sKey = DornenoGlobal.GetAttributeValueFromNode(xnAction, "Key", string.Empty);
                    if (string.Compare(this.Application.Item.GetItemType(sKey), "ACTION", true) == 0)
                    {
                        sActionKey = sKey;
                    }
                    if (sActionKey.Length == 0)
                    {
                        string sActionName = DornenoGlobal.GetAttributeValueFromNode(xnAction, "Name", string.Empty);
                        if (sActionName.Length > 0)
                        {
                            //Search the action with this name in this workflow first.
                            sSqlQueryText = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + this.Application.DataConn.SqlEncode(WorkflowType + "ACTION") +
                                                " AND ITEMTYPE_KEY= " + this.Application.DataConn.SqlEncode("ACTION") +
                                                " AND SUBJECT1= " + this.Application.DataConn.SqlEncode(sActionName) + " AND ITEM_DELETED IS NULL";
                            sActionKey = this.Application.DataConn.SqlFirstString(sSqlQueryText, Db.Index.XREF_ITEMTYPE);
                        }
                        // A new action is created even when Name is empty, with the empty name as
                        // its subject.
                        if (sActionKey.Length == 0)
                        {
                            //Create a new action here within our workflow.
                            IDornenoItemAction diAction = (IDornenoItemAction)DornenoItem.DornenoItem.GetIDornenoItemFromType("ACTION");
                            diAction.Application = this.Application;
                            if (diAction.NewItem(WorkflowType + "ACTION", "ACTION"))
                            {
                                sActionKey = diAction.ItemKey;
                                diAction.ItemDataRow["SUBJECT1"] = sActionName;

                                // Each attribute is read with a default of 0, so numbers fall back
                                // to 0 and flags to false.
                                diAction.ItemDataRow["NUM1"] = DornenoGlobal.ConvertStrToNum(DornenoGlobal.GetAttributeValueFromNode(xnAction, "DefaultTerm", "0"));

                                diAction.Memo = DornenoGlobal.GetAttributeValueFromNode(xnAction, "ProcessDescription", string.Empty);

                                string sRappelDate = DornenoGlobal.GetAttributeValueFromNode(xnAction, "SetRappelDate", string.Empty);
                                if (sRappelDate.Length > 0)
                                {
                                    diAction.ItemDataRow["TEXT2"] = sRappelDate;
                                }

                                diAction.ItemDataRow["NUM2"] = DornenoGlobal.ConvertStrToNum(DornenoGlobal.GetAttributeValueFromNode(xnAction, "MinimalTerm", "0"));

                                string sRappelWorkflow = DornenoGlobal.GetAttributeValueFromNode(xnAction, "Workflow", "0");
                                if (sRappelWorkflow.Length > 0)
                                {
                                    diAction.ItemDataRow["NUM3"] = DornenoGlobal.ConvertStrToNum(sRappelWorkflow);
                                }

                                diAction.ItemDataRow["BOL2"] = DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnAction, "Workdays", "0"));

                                diAction.ItemDataRow["BOL3"] = DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnAction, "Informative", "0"));

                                diAction.ItemDataRow["BOL4"] = DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnAction, "RequireAuthentication", "0"));

                                diAction.ItemDataRow["BOL5"] = DornenoGlobal.ConvertNullToBool(DornenoGlobal.GetAttributeValueFromNode(xnAction, "CompleteAfterSigning", "0"));

                                diAction.Commit();
                            }
                        }
                    }

                    // Relating is skipped when the link already has this action as a child.
                    if (sActionKey.Length > 0 && !this.Application.Item.ItemRelExists(diWFLink.ItemKey, sActionKey, diWFLink.ItemType))
                    {
                        diWFLink.LinkItemByKey(sActionKey, "WORKFLOWLINKACTION", false, "ACTION");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Imports the userrole from the configuration node.
        /// Currently it is possible to do links without userrole and post processing will check this at initial action time.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportUserRoleFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            try
            {
                XmlNode xnUserRole = xnWFLink.SelectSingleNode("HandlingRole");
                string sUserRoleKey = string.Empty;
                string sSqlQueryText = string.Empty;

                if ((diWFLink != null) && (xnUserRole != null))
                {
                    // Only a HandlingRole with a non-empty Key is processed: the Key is used when
                    // it is a USRROLE, else the Name is searched under ROLES, else a role is
                    // created there.
                    string sKey = DornenoGlobal.GetAttributeValueFromNode(xnUserRole, "Key", string.Empty);
                    if (sKey.Length > 0)
                    {
                        if (string.Compare(this.Application.Item.GetItemType(sKey), "USRROLE", true) == 0)
                        {
                            sUserRoleKey = sKey;
                        }
                        if (sUserRoleKey.Length == 0)
                        {
                            string sName = DornenoGlobal.GetAttributeValueFromNode(xnUserRole, "Name", string.Empty);
                            if (sName.Length > 0)
                            {
                                sSqlQueryText = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = 'ROLES' AND ITEMTYPE_KEY='USRROLE' AND SUBJECT1= " + this.Application.DataConn.SqlEncode(sName) + " AND ITEM_DELETED IS NULL";
                                sUserRoleKey = this.Application.DataConn.SqlFirstString(sSqlQueryText, Db.Index.XREF_ITEMTYPE);
                            }
                            // A role is created even when Name is empty.
                            if (sUserRoleKey.Length == 0)
                            {
                                //Create userrole here.
                                DornenoItemUserRole diUserRole = new DornenoItemUserRole();
                                diUserRole.Application = this.Application;
                                if (diUserRole.NewItem("ROLES", "USRROLE"))
                                {
                                    diUserRole.ItemDataRow["SUBJECT1"] = sName;
                                    diUserRole.Commit();
                                    sUserRoleKey = diUserRole.ItemKey;
                                }
                            }
                        }
                        // The role is related through WFLINKHANDLINGROLE unless that relation
                        // already exists.
                        if (sUserRoleKey.Length > 0 && !this.Application.Item.ItemRelExists(diWFLink.ItemKey, sUserRoleKey, diWFLink.ItemType))
                        {
                            diWFLink.LinkItemByKey(sUserRoleKey, "WFLINKHANDLINGROLE", false, "USRROLE");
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
        /// This method Gets Sql condition for a field.
        /// </summary>
        /// <param name="sFieldName"></param>
        /// <param name="sFieldValue"></param>
        /// <returns></returns>
        private string GetSqlCondition(string sFieldName, string sFieldValue)
        {
            string sSqlCondition = string.Empty;
            try
            {
                // Builds one AND clause. An empty value matches NULL or the empty string, e.g.
                // FIRSTNAME with no value gives AND (FIRSTNAME IS NULL OR FIRSTNAME = ''); a
                // non-empty value gives an equality on the encoded value.
                if (sFieldName != null && sFieldName.Length > 0)
                {
                    if (sFieldValue.Length == 0)
                    {
                        sSqlCondition = sSqlCondition + " AND (" + sFieldName + " IS NULL OR " + sFieldName + " = '')";
                    }
                    else
                    {
                        sSqlCondition = sSqlCondition + " AND " + sFieldName + " = " + this.Application.DataConn.SqlEncode(sFieldValue);
                    }
                }
                else
                {
                    sSqlCondition = sSqlCondition + " AND " + sFieldName + " IS NULL ";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sSqlCondition;
        }

        /// <summary>
        /// Imports the handling user from the configuration node.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="xnWFLink"></param>
        private void ImportUserFromNode(DornenoItemWFLink diWFLink, XmlNode xnWFLink)
        {
            string sUserKey = string.Empty;
            string sSqlQuery = string.Empty;
            try
            {
                XmlNode xnUser = xnWFLink.SelectSingleNode("HandlingUser");
                if ((diWFLink != null) && (xnUser != null))
                {
                    string sKey = DornenoGlobal.GetAttributeValueFromNode(xnUser, "Key", string.Empty);

                    // The three placeholder keys are compared ignoring case and kept in upper
                    // case.
                    if (sKey.Length > 0)
                    {
                        if (string.Compare(sKey, "%HANDLER%", true) == 0)
                        {
                            sUserKey = "%HANDLER%";
                        }
                        else if (string.Compare(sKey, "%PREVHANDLER%", true) == 0)
                        {
                            sUserKey = "%PREVHANDLER%";
                        }
                        else if (string.Compare(sKey, "%USERROLE%", true) == 0)
                        {
                            sUserKey = "%USERROLE%";
                        }
                        if (sUserKey.Length == 0)
                        {
                            // A real key is accepted only when it is a USRINFO item. Otherwise a
                            // user under USERMENU is searched by surname, first name and prefix,
                            // where an absent part must be null or empty in the database. No user
                            // is created.
                            if (string.Compare(this.Application.Item.GetItemType(DornenoGlobal.ConvertNullAndTrim(sKey)), "USRINFO", true) == 0)
                            {
                                sUserKey = sKey;
                            }
                            if (sUserKey.Length == 0)
                            {
                                //search for existing userinfo in repository
                                sSqlQuery = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY ='USERMENU' AND ITEMTYPE_KEY= 'USRINFO'";
                                sSqlQuery = sSqlQuery + GetSqlCondition("SURNAME", DornenoGlobal.GetAttributeValueFromNode(xnUser, "SurName", string.Empty));
                                sSqlQuery = sSqlQuery + GetSqlCondition("FIRSTNAME", DornenoGlobal.GetAttributeValueFromNode(xnUser, "FirstName", string.Empty));
                                sSqlQuery = sSqlQuery + GetSqlCondition("PREFIX", DornenoGlobal.GetAttributeValueFromNode(xnUser, "Prefix", string.Empty));
                                sUserKey = this.Application.DataConn.SqlFirstString(sSqlQuery, Db.Index.XREF_ITEMTYPE);
                            }
                        }
                        if (sUserKey.Length > 0)
                        {
                            // %PREVHANDLER% goes through SetUsePreviousHandlerForLink; %USERROLE%
                            // is related with child type USRROLE and everything else as USRINFO.
                            if (string.Compare(sUserKey, "%PREVHANDLER%", true) == 0)
                            {
                                SetUsePreviousHandlerForLink(diWFLink, true);
                            }
                            else if (!this.Application.Item.ItemRelExists(diWFLink.ItemKey, sUserKey, diWFLink.ItemType))
                            {
                                diWFLink.LinkItemByKey(sUserKey, "WFLINKHANDLINGUSR", false, string.Compare(sUserKey, "%USERROLE%", true) == 0 ? "USRROLE" : "USRINFO");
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
        /// Sets the previoushandler=true for a Link.
        /// </summary>
        /// <param name="diWFLink"></param>
        /// <param name="bUsePreviousHandler"></param>
        private void SetUsePreviousHandlerForLink(DornenoItemWFLink diWFLink, bool bUsePreviousHandler)
        {
            try
            {
                if (bUsePreviousHandler)
                {
                    // The placeholder relation is added once per link at most.
                    if (!this.Application.Item.ItemRelExists(diWFLink.ItemKey, "%PREVHANDLER%", diWFLink.ItemType))
                    {
                        diWFLink.LinkItemByKey("%PREVHANDLER%", "WFLINKHANDLINGUSR", false, "USRINFO");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Imports the links of a start up workflow link.
        /// </summary>
        /// <param name="xnlConnections"></param>
        private void ImportWFLinkConnections(XmlNodeList xnlConnections)
        {
            DornenoItemWFLink diFromItem = null;
            try
            {
                // Each Connection is either FromDecision plus ToLink, giving a DECISIONTARGET
                // relation, or FromLink plus ToLink, giving WFNEXTLINK; FromDecision takes
                // precedence when present.
                foreach (XmlNode xnConnection in xnlConnections)
                {
                    int iFromId = 0, iToId = 0;
                    if (xnConnection.Attributes["FromDecision"] != null)
                    {
                        if (xnConnection.Attributes["FromDecision"].Value.Length > 0 && xnConnection.Attributes["ToLink"].Value.Length > 0)
                        {
                            // The D prefix is stripped, e.g. FromDecision D1 with ToLink 3 relates
                            // the second imported decision to the fourth imported link.
                            iFromId = DornenoGlobal.ConvertNullToInt32(xnConnection.Attributes["FromDecision"].Value.Replace("D", string.Empty));
                            iToId = DornenoGlobal.ConvertNullToInt32(xnConnection.Attributes["ToLink"].Value);
                            // Indexes at or beyond the size of the lists are ignored.
                            if (iFromId < m_alDecisionKeys.Count && iToId < m_alLinkKeys.Count)
                            {
                                diFromItem = new DornenoItemWFLink(m_alDecisionKeys[iFromId].ToString(), this.Application);
                                string sConnectKey = m_alLinkKeys[iToId].ToString();
                                if (!this.Application.Item.ItemRelExists(diFromItem.ItemKey, sConnectKey, diFromItem.ItemType))
                                {
                                    diFromItem.LinkItemByKey(sConnectKey, "DECISIONTARGET", false, "WORKFLOWLINK");
                                }
                            }
                        }
                    }
                    else if (xnConnection.Attributes["FromLink"] != null && xnConnection.Attributes["ToLink"] != null)
                    {
                        if (xnConnection.Attributes["FromLink"].Value.Length > 0 && xnConnection.Attributes["ToLink"].Value.Length > 0)
                        {
                            iFromId = DornenoGlobal.ConvertNullToInt32(xnConnection.Attributes["FromLink"].Value);
                            iToId = DornenoGlobal.ConvertNullToInt32(xnConnection.Attributes["ToLink"].Value);
                            // Both link indexes must fall within m_alLinkKeys; the from link
                            // becomes the parent of the WFNEXTLINK relation.
                            if (iFromId < m_alLinkKeys.Count && iToId < m_alLinkKeys.Count)
                            {
                                diFromItem = new DornenoItemWFLink(m_alLinkKeys[iFromId].ToString(), this.Application);
                                string sConnectKey = m_alLinkKeys[iToId].ToString();
                                if (!this.Application.Item.ItemRelExists(diFromItem.ItemKey, sConnectKey, diFromItem.ItemType))
                                {
                                    diFromItem.LinkItemByKey(sConnectKey, "WFNEXTLINK", false, "WORKFLOWLINK");
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.Write(ex);
            }
        }
        #endregion

        #region "Export methods"
        /// <summary>
        /// Exports Workflow to XML File.
        /// </summary>
        /// <param name="sFilePath"></param>
        public bool ExportWorkflow(string sFilePath)
        {
            XmlDocument xdWf = null;
            bool bResult = false;

            try
            {
                // Returns false without writing when the workflow has no key or no path is given.
                if (this.ItemKey.Length == 0 || sFilePath.Length == 0)
                {
                    return false;
                }

                xdWf = new XmlDocument();
                // The shared exported list is cleared so that an earlier export does not suppress
                // sub workflows in this one.
                SubWorkflowExported.Clear();
                XmlNode xnWF = GetWorkflowGeneralInfoXml(xdWf);
                if (xnWF != null)
                {
                    xdWf.AppendChild(xnWF);
                    // The root passed here is named TelneTix, which matches TELNETIX ignoring
                    // case, so ExportWorkflowToXmlNode fills it directly instead of nesting
                    // another element.
                    this.ExportWorkflowToXmlNode(xnWF);
                }

                if (xdWf.DocumentElement != null)
                {
                    String sOuterXml = xdWf.DocumentElement.OuterXml;
                    // The text goes through GetVB6CompatibleXML before it is written;
                    // ExportWorkflowToXmlNode computes the Crc over text converted the same way.
                    sOuterXml = DornenoGlobal.GetVB6CompatibleXML(sOuterXml);
                    using (StreamWriter sw = new StreamWriter(sFilePath))
                    {
                        sw.Write(sOuterXml);
                        sw.Close();
                    }
                }

                // Success is judged by a non-empty file on disk, not by the export calls.
                if (DornenoFSO.FileExists(sFilePath) && DornenoFSO.FileLength(sFilePath) > 0)
                {
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bResult;
        }


        /// <summary>
        /// Takes the input XmlNode and constructs XML with the workflow information to the given node.
        /// </summary>
        /// <param name="xnWF"></param>
        public bool ExportWorkflowToXmlNode(XmlNode xnWF)
        {
            bool bResult = true;
            int iCrc;
            XmlElement xnWFSettings = null;

            try
            {
                // All new elements are created from the given node's document.
                XmlDocument xdWf = xnWF.OwnerDocument;

                // Get XML for names, description, workflow etc. and  set the actual node
                // If exporting a 'small' node (recursively) then don't set the actual node...
                if (string.Compare(xnWF.Name, "TELNETIX", true) != 0)
                {
                    // For any other node, such as the SubWorkflows container, a new TelneTix
                    // element is appended and filled.
                    xnWFSettings = GetWorkflowGeneralInfoXml(xdWf);
                    xnWF.AppendChild(xnWFSettings);
                }
                else
                {
                    //let's use the node we sent in, this is the root.
                    xnWFSettings = (XmlElement)xnWF;
                }

                // Recorded before sub workflows are exported, so ExportSubWorkflows skips a sub
                // workflow key equal to this one.
                SubWorkflowExported.Add(ItemKey);

                // Get XML for links and set it in actual node
                ArrayList alSubWorkflows = new ArrayList();
                if (xnWFSettings != null)
                {
                    // Links are written first; this fills m_alLinkKeys, m_alDecisionKeys and the
                    // sub workflow list that the later steps read.
                    AddWorkflowLinksXml(xdWf, xnWFSettings, alSubWorkflows);
                }

                // Get xml for link connections (together links etc.)  and set it to actual node
                if (xnWFSettings != null)
                {
                    // Connections are written as indexes into those lists, so they have to follow
                    // the link export.
                    this.AddLinksConnectionsXml(xnWFSettings);
                }

                // Get xml for decision link connections and set it in actual node
                if (xnWFSettings != null)
                {
                    this.AddDecisionLinksConnectionsXml(xnWFSettings);
                }

                // Get xml for statustable and set it in actual node
                this.AddStatusTableXML(xnWFSettings);

                // Get xml for resulttable and set it in actual node
                this.AddResultTableXml(xnWFSettings);

                // Sub workflows are nested under this workflow's element before the Crc is
                // computed.
                if (alSubWorkflows != null && alSubWorkflows.Count > 0)
                {
                    ExportSubWorkflows(alSubWorkflows, xnWFSettings);
                }

                if (xdWf.DocumentElement != null)
                {
                    string sWFOuterXml = string.Empty;
                    sWFOuterXml = xnWFSettings.OuterXml;
                    // The Crc covers this element's converted outer XML, nested sub workflows
                    // included, and uses the company name from the license configuration as a
                    // second input; ImportWorkflow checks it with ValidCRC.
                    sWFOuterXml = DornenoGlobal.GetVB6CompatibleXML(sWFOuterXml);
                    if (xnWFSettings != null)
                    {
                        iCrc = (int)DornenoGlobal.XMLCrc32(sWFOuterXml, this.Application.Config.License.CompanyName);
                        // Written as uppercase hex with at least two digits, e.g. 255 gives FF; a
                        // negative int prints as eight hex digits.
                        xnWFSettings.SetAttribute("Crc", string.Format("{0:X2}", iCrc));
                    }
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bResult;
        }

        /// <summary>
        /// This method Export Subworkflows as xmlnode
        /// </summary>
        /// <param name="alSubWorkflows"></param>
        /// <param name="xnWF"></param>
        /// <returns></returns>
        private bool ExportSubWorkflows(ArrayList alSubWorkflows, XmlNode xnWF)
        {
            bool bResult = false;
            XmlNode xmlSubWFNode = null;
            try
            {
                foreach (string sSubWorkflowKey in alSubWorkflows)
                {
                    // Keys already in the shared exported list are skipped, which also covers a
                    // workflow used by several links.
                    if (!SubWorkflowExported.Contains(sSubWorkflowKey))
                    {
                        if (xmlSubWFNode == null)
                        {
                            // The SubWorkflows container is created on the first workflow actually
                            // exported, and only then does the method return true.
                            xmlSubWFNode = xnWF.OwnerDocument.CreateElement("SubWorkflows");
                            xnWF.AppendChild(xmlSubWFNode);
                            bResult = true;
                        }
                        DornenoItemWorkFlow diWorkflow = new DornenoItemWorkFlow(sSubWorkflowKey, this.Application);
                        diWorkflow.ExportWorkflowToXmlNode(xmlSubWFNode);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bResult;
        }

        /// <summary>
        /// This property Gets SubWorkflowExported
        /// </summary>
        static System.Collections.ArrayList SubWorkflowExported
        {
            get
            {
                // Created on first access and then kept in the static field for later exports.
                if (m_AlSubWFExported == null)
                {
                    m_AlSubWFExported = new System.Collections.ArrayList();
                }
                return m_AlSubWFExported;
            }
        }

        /// <summary>
        /// This method Export SubWorkfow Parameters.
        /// </summary>
        /// <param name="sSubWorkflowKey"></param>
        /// <param name="sSubWorkflowBookKey"></param>
        /// <param name="xnWFLink"></param>
        /// <returns></returns>
        private string ResolveSubWorkflowParameters(string sSubWorkflowKey, string sSubWorkflowBookKey, XmlNode xnWFLink)
        {
            string sSubWorkflow = string.Empty;
            try
            {
                // Both the sub workflow key and its book key must be non-empty; otherwise nothing
                // is appended and an empty key is returned.
                if (sSubWorkflowKey.Length > 0 && sSubWorkflowBookKey.Length > 0)
                {
                    string sOriginalWorkflow = this.Application.WorkFlow.GetOriginalWorkflowFromArchived(sSubWorkflowKey);
                    // The keys are joined into markup such as
                    // <book>B1</book><workflow>W1</workflow> inside an xmldata element;
                    // ImportSubWorkflowFromNode reads the same two elements.
                    string sParameterValueOuterXML = "<book>" + sSubWorkflowBookKey + "</book><workflow>" + sOriginalWorkflow + "</workflow>";
                    XmlElement xmlDataNode = xnWFLink.OwnerDocument.CreateElement("xmldata");
                    xmlDataNode.InnerXml = sParameterValueOuterXML;
                    xnWFLink.AppendChild(xmlDataNode);
                    // The resolved original key is returned so the caller queues that workflow for
                    // export.
                    sSubWorkflow = sOriginalWorkflow;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sSubWorkflow;
        }

        /// <summary>
        /// Adds decision connections. (Add ItemRel (RelType DECISIONTARGET) to the given XML node, so containing info which decision leads to which link.
        /// </summary>
        /// <param name="xnWFMainNode"></param>
        private void AddDecisionLinksConnectionsXml(XmlElement xnWFMainNode)
        {
            try
            {
                DataSet dsLinkDecisions = null;
                XmlElement xmlConnection = null;

                // Decision connections are written with D-prefixed decision indexes and link
                // indexes, as ImportWFLinkConnections expects.
                if (m_alDecisionKeys != null)
                {
                    string sInList = GetLinkOrDecisionInSql(m_alDecisionKeys);
                    DataRowView drLinkDecision = null;
                    if (sInList.Length > 0)
                    {
                        // One query loads all DECISIONTARGET relations of the known decisions; a
                        // view filter then groups the rows per decision.
                        string sQueryText = "SELECT CHILD_KEY, PARENT_KEY FROM ITEMREL WHERE PARENT_KEY " + sInList + " AND CHILD_TYPE='WORKFLOWLINK' AND RELTYPE_KEY='DECISIONTARGET' AND ITEMREL_DELETED IS NULL";
                        dsLinkDecisions = new DataSet();
                        this.Application.DataConn.SqlQuery(sQueryText, dsLinkDecisions, "LINKSDECISIONCONNECTIONS", Db.Index.W);
                        if (dsLinkDecisions.Tables.Count > 0 && dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].Rows.Count > 0)
                        {
                            for (int i = 0; i < m_alDecisionKeys.Count; i++)
                            {
                                dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].DefaultView.RowFilter = "PARENT_KEY = " + this.Application.DataConn.SqlEncode(m_alDecisionKeys[i]);
                                if (dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].DefaultView.Count > 0)
                                {
                                    for (int j = 0; j < dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].DefaultView.Count; j++)
                                    {
                                        drLinkDecision = dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].DefaultView[j];
                                        if (drLinkDecision != null)
                                        {
                                            xmlConnection = xnWFMainNode.OwnerDocument.CreateElement("Connection");
                                            xmlConnection.SetAttribute("FromDecision", "D" + i.ToString());
                                            // A target that is not yet in m_alLinkKeys is appended
                                            // and gets the next index.
                                            xmlConnection.SetAttribute("ToLink", this.FindOrInsertItemKey(DornenoGlobal.ConvertNullAndTrim(drLinkDecision["CHILD_KEY"]), m_alLinkKeys));
                                            xnWFMainNode.AppendChild(xmlConnection);
                                        }
                                    }
                                }
                                // The filter is cleared after each decision so the view starts
                                // unfiltered on the next pass.
                                dsLinkDecisions.Tables["LINKSDECISIONCONNECTIONS"].DefaultView.RowFilter = string.Empty;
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
        /// Adds links connections. (Add ItemRel (RelType WFNEXTLINK) to the given XML node, so containing info who is linked to who.
        /// </summary>
        /// <param name="xnWFMainNode"></param>
        private void AddLinksConnectionsXml(XmlElement xnWFMainNode)
        {
            try
            {
                DataSet dsLinks = null;
                XmlElement xmlConnection = null;

                if (m_alLinkKeys != null)
                {
                    // Same pattern for WFNEXTLINK relations between links: FromLink is the
                    // parent's index and ToLink the child's.
                    string sInList = GetLinkOrDecisionInSql(m_alLinkKeys);
                    DataRowView drLink = null;
                    if (sInList.Length > 0)
                    {
                        string sQueryText = "SELECT CHILD_KEY, PARENT_KEY "
                                     + " FROM ITEMREL WHERE PARENT_KEY " + sInList + " AND CHILD_TYPE='WORKFLOWLINK' AND RELTYPE_KEY='WFNEXTLINK' AND ITEMREL_DELETED IS NULL";

                        dsLinks = new DataSet();
                        this.Application.DataConn.SqlQuery(sQueryText, dsLinks, "LINKSCONNECTIONS", Db.Index.W);
                        if (dsLinks.Tables.Count > 0 && dsLinks.Tables["LINKSCONNECTIONS"].Rows.Count > 0)
                        {

                            for (int i = 0; i < m_alLinkKeys.Count; i++)
                            {
                                dsLinks.Tables["LINKSCONNECTIONS"].DefaultView.RowFilter = "PARENT_KEY = " + this.Application.DataConn.SqlEncode(m_alLinkKeys[i]);
                                if (dsLinks.Tables["LINKSCONNECTIONS"].DefaultView.Count > 0)
                                {
                                    for (int j = 0; j < dsLinks.Tables["LINKSCONNECTIONS"].DefaultView.Count; j++)
                                    {
                                        drLink = dsLinks.Tables["LINKSCONNECTIONS"].DefaultView[j];
                                        if (drLink != null)
                                        {
                                            xmlConnection = xnWFMainNode.OwnerDocument.CreateElement("Connection");
                                            xmlConnection.SetAttribute("FromLink", i.ToString());
                                            xmlConnection.SetAttribute("ToLink", this.FindOrInsertItemKey(DornenoGlobal.ConvertNullAndTrim(drLink["CHILD_KEY"]), m_alLinkKeys));
                                            xnWFMainNode.AppendChild(xmlConnection);
                                        }
                                    }
                                }
                                dsLinks.Tables["LINKSCONNECTIONS"].DefaultView.RowFilter = string.Empty;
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
        /// Gets the string list containing the itemkeys
        /// </summary>
        /// <param name="alItemKeys"></param>
        /// <returns></returns>
        private string GetLinkOrDecisionInSql(ArrayList alItemKeys)
        {
            string sInList = string.Empty;
            try
            {
                if (alItemKeys != null)
                {
                    // Encoded keys are joined by commas. One key yields = followed by the encoded
                    // key, several yield IN ( ... ), and no key yields an empty string, which
                    // callers treat as nothing to query.
                    DornenoStringList saItemsForSQL = new DornenoStringList(true, false, ',');
                    foreach (string sItemKey in alItemKeys)
                    {
                        saItemsForSQL.AddStringToList(this.Application.DataConn.SqlEncode(sItemKey));
                    }
                    if (saItemsForSQL.HasValues)
                    {
                        if (saItemsForSQL.Count > 1)
                        {
                            sInList = " IN ( " + saItemsForSQL.ToString(false) + " )";
                        }
                        else
                        {
                            sInList = "=" + saItemsForSQL.ToString(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sInList;
        }

        /// <summary>
        /// Add workflow links as xml to the given xmlnode.
        /// </summary>
        /// <param name="xdWf"></param>
        /// <param name="xnWFMainNode"></param>
        private void AddWorkflowLinksXml(XmlDocument xdWf, XmlElement xnWFMainNode, ArrayList alSubWorkflows)
        {
            XmlElement xmlLink = null;
            XmlElement xmlCompActionInfo = null;
            XmlDocument xmlCompActionDoc = null;
            try
            {
                if (xdWf != null)
                {
                    // first build list of all forms
                    string sQueryText = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + this.Application.DataConn.SqlEncode(this.ItemKey) + " AND CHILD_TYPE='WORKFLOWLINK' AND ITEMREL_DELETED IS NULL";
                    DataSet dsLinks = new DataSet();
                    // Reads all non-deleted WORKFLOWLINK relations of this workflow in the order
                    // the query returns them.
                    this.Application.DataConn.SqlQuery(sQueryText, dsLinks, "LINKS", Db.Index.W);
                    if (dsLinks.Tables.Count > 0 && dsLinks.Tables["LINKS"].Rows.Count > 0)
                    {
                        string sLinkId = string.Empty;
                        string sItemTypeKey2 = string.Empty;
                        foreach (DataRow drLink in dsLinks.Tables["LINKS"].Rows)
                        {
                            string sLinkKey = DornenoGlobal.ConvertNullAndTrim(drLink["CHILD_KEY"]);

                            if (m_alLinkKeys == null)
                            {
                                m_alLinkKeys = new ArrayList();
                            }
                            // Every link gets an index here, even one whose item row is not found
                            // below and so produces no Link element.
                            sLinkId = FindOrInsertItemKey(sLinkKey, m_alLinkKeys);

                            // TITLE and DEPARTMENT are read as the status and result columns; a
                            // deleted link item returns no row.
                            sQueryText = "SELECT ITEMTYPE_KEY2, TEXT1, TEXT2, NUM1, NUM2, NUM3, NUM4, NUM5, NUM6, BOL1, BOL3, BOL6, BOL7, TEXT5, TEXT7, DATE1, PHONE1, PHONE2, " +
                                         StatusField + ", " + ResultTableField +
                                         " FROM ITEM WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(sLinkKey) + " AND ITEM_DELETED IS NULL";

                            DataRow drLayoutLinkData = this.Application.DataConn.SqlFirstRow(sQueryText);
                            if (drLayoutLinkData != null)
                            {
                                #region "Link with default value"
                                xmlLink = xdWf.CreateElement("Link");

                                // Add Link Key
                                xmlLink.SetAttribute("Id", sLinkId);

                                // Base Link information
                                xmlLink.SetAttribute("LinkType", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM1"]));
                                xmlLink.SetAttribute("XPos", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM2"]));
                                xmlLink.SetAttribute("YPos", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM3"]));

                                string sStatusFieldValue = string.Empty;
                                sStatusFieldValue = DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData[StatusField]);
                                if (sStatusFieldValue.Length > 0)
                                {
                                    // Status and result are exported by their TEXT1 text, not by
                                    // key, and the import matches them by that text in the target
                                    // tables.
                                    xmlLink.SetAttribute("StatusAfterProcessing", this.Application.DataConn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(sStatusFieldValue) + " AND ITEM_DELETED IS NULL"));
                                }

                                string sResultFieldValue = string.Empty;
                                sResultFieldValue = DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData[ResultTableField]);
                                if (sResultFieldValue.Length > 0)
                                {
                                    xmlLink.SetAttribute("ResultAfterProcessing", this.Application.DataConn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(sResultFieldValue) + " AND ITEM_DELETED IS NULL"));
                                }
                                #endregion

                                int iLinkType = DornenoGlobal.ConvertNullToInt32(drLayoutLinkData["NUM1"]);
                                // Decision and Action links share the handler attributes and
                                // Decision adds its own; Wait and ComputerAction write their own
                                // sets; other types get only the base attributes.
                                switch (iLinkType)
                                {
                                    // Add action and decision information to task link
                                    case ((int)LinkType.Decision):
                                    case ((int)LinkType.Action):
                                        xmlLink.SetAttribute("DefaultTerm", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM5"]));
                                        xmlLink.SetAttribute("CountWeekdays", DornenoGlobal.ConvertNullToBool(drLayoutLinkData["BOL6"]) ? "1" : "0");
                                        xmlLink.SetAttribute("CanForward", DornenoGlobal.ConvertNullToBool(drLayoutLinkData["BOL7"]) ? "1" : "0");
                                        xmlLink.SetAttribute("ForwardType", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM6"]));
                                        xmlLink.SetAttribute("MayEditMainItem", DornenoGlobal.ConvertNullToBool(drLayoutLinkData["BOL3"]) ? "1" : "0");
                                        xmlLink.SetAttribute("ItemProfileKey", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT1"]));
                                        xmlLink.SetAttribute("HandlerField", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT2"]));

                                        // Additional info for decision links
                                        if (iLinkType == (int)LinkType.Decision)
                                        {
                                            xmlLink.SetAttribute("ManualDecision", DornenoGlobal.ConvertNullToBool(drLayoutLinkData["BOL1"]) ? "1" : "0");
                                            xmlLink.SetAttribute("DecisionDescription", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT7"]));
                                            xmlLink.SetAttribute("ProfileKey", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT5"]));

                                            // ITEMTYPE_KEY2 tells checklist and sub workflow
                                            // decisions apart, the same markers the import writes.
                                            sItemTypeKey2 = DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["ITEMTYPE_KEY2"]);
                                            xmlLink.SetAttribute("IsChecklist", (string.Compare("CHECKLIST", sItemTypeKey2, true) == 0) ? "1" : "0");

                                            // For a sub workflow decision, TEXT1 holds the
                                            // workflow key and TEXT2 the book key; the resolved
                                            // original workflow key is queued for
                                            // ExportSubWorkflows.
                                            if (string.Compare(sItemTypeKey2, "WORKFLOWINSTANCE", true) == 0 && alSubWorkflows != null)
                                            {
                                                xmlLink.SetAttribute("IsSubWorkflow", "1");
                                                alSubWorkflows.Add(ResolveSubWorkflowParameters(DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT1"]),
                                                                                                DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT2"]),
                                                                                                xmlLink));
                                            }
                                            else
                                            {
                                                xmlLink.SetAttribute("IsSubWorkflow", "0");
                                            }
                                        }
                                        break;
                                    // Add wait/pause information to task link
                                    case ((int)LinkType.Wait):
                                        xmlLink.SetAttribute("WaitType", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM4"]));
                                        xmlLink.SetAttribute("WaitPeriod", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM5"]));
                                        xmlLink.SetAttribute("WaitWorkdays", DornenoGlobal.ConvertNumToStr(drLayoutLinkData["NUM6"]));

                                        // Optional wait attributes are written only when their
                                        // column has a value, and the wait date as a timestamp
                                        // string.
                                        if (DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["DATE1"]).Length > 0)
                                        {
                                            xmlLink.SetAttribute("WaitUntil", DornenoGlobal.TimestampString(DornenoDate.StringToDate(drLayoutLinkData["DATE1"])));
                                        }

                                        #region "import/export new fields"
                                        if (DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT1"]).Length > 0)
                                        {
                                            xmlLink.SetAttribute("ItemProfileKey", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT1"]));
                                        }
                                        if (DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT2"]).Length > 0)
                                        {
                                            xmlLink.SetAttribute("DateFieldToUse", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT2"]));
                                        }
                                        // CountTowardsWorkDays is written only when true; an
                                        // absent attribute leaves BOL1 unset on import.
                                        if (DornenoGlobal.ConvertNullToBool(drLayoutLinkData["BOL1"]) == true)
                                        {
                                            xmlLink.SetAttribute("CountTowardsWorkDays", "1");
                                        }
                                        if (DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["PHONE1"]).Length > 0)
                                        {
                                            xmlLink.SetAttribute("StatusFieldToUse", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["PHONE1"]));
                                        }
                                        if (DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["PHONE2"]).Length > 0)
                                        {
                                            xmlLink.SetAttribute("WaitPeriodMinute", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["PHONE2"]));
                                        }
                                        #endregion
                                        break;
                                    // Add decision information to task link for computer action...
                                    case ((int)LinkType.ComputerAction):
                                        xmlLink.SetAttribute("DecisionDescription", DornenoGlobal.ConvertNullAndTrim(drLayoutLinkData["TEXT7"]));

                                        // The computer action settings come from the link's memo.
                                        // A non-empty memo is parsed as XML, and a parse error
                                        // reaches the outer catch, which ends the export of the
                                        // remaining links.
                                        string sComputerActionValues = this.Application.Item.GetMemoDataFromXml(sLinkKey, Dorneno.DornenoApp.Item.MemoNode.xmlLinkCalculationAction, string.Empty);
                                        if (sComputerActionValues.Length > 0)
                                        {
                                            xmlCompActionDoc = new XmlDocument();
                                            xmlCompActionDoc.LoadXml(sComputerActionValues);
                                            xmlCompActionInfo = xdWf.CreateElement("CompActionInfo");
                                            sComputerActionValues = string.Empty;
                                            if (xmlCompActionDoc != null)
                                            {
                                                //Forced the line feed to be a hex value, otherwise will not be imported.
                                                sComputerActionValues = xmlCompActionDoc.DocumentElement.InnerXml.Replace("\r\n", LineFeedHexValue);
                                            }
                                            // The inner XML, with CR LF replaced, is XML-encoded
                                            // and added as escaped text, which ImportWFLinks
                                            // decodes again.
                                            xmlCompActionInfo.InnerXml += DornenoGlobal.XmlEncode(sComputerActionValues);
                                            xmlLink.AppendChild(xmlCompActionInfo);
                                        }
                                        break;
                                }

                                if (xmlLink != null)
                                {
                                    // add workflowlink info
                                    AddWorkflowLinkInfo(xdWf, xmlLink, sLinkKey);
                                    xnWFMainNode.AppendChild(xmlLink);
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
        /// Appends one child element per related user, role, action, decision, table, distribution
        /// algorithm and checklist, reading each related item's row for its attributes.
        /// </summary>
        private void AddWorkflowLinkInfo(XmlDocument xdWf, XmlElement xmlLink, string sLinkKey)
        {
            XmlElement xmlLinkInfo = null;
            try
            {
                if (sLinkKey.Trim().Length > 0)
                {
                    // Only the listed child types through the listed relation types are exported;
                    // placeholder users are recognised by their key before the item row is read.
                    string sQueryText = "SELECT "
                                    + " CHILD_KEY, CHILD_TYPE"
                                    + " FROM ITEMREL WHERE PARENT_KEY=" + this.Application.DataConn.SqlEncode(sLinkKey)
                                    + " AND CHILD_TYPE IN ('USRINFO','ACTION','DECISION','USRROLE','CONTAINER','DISTRIBUTIONALGORITHM','CHECKLIST')"
                                    + " AND  RELTYPE_KEY IN ('WORKFLOWLINKACTION','WFOUTCOMETABLE','WFLINKDECISION','WFLINKDISTALGO','WFLINKHANDLINGUSR','WFLINKHANDLINGROLE', 'WFLINKCHECKLIST')"
                                    + " AND ITEMREL_DELETED IS NULL";

                    DataSet dsLinkInfo = new DataSet();
                    this.Application.DataConn.SqlQuery(sQueryText, dsLinkInfo, "LINKINFO", Db.Index.W);
                    if (dsLinkInfo.Tables.Count > 0 && dsLinkInfo.Tables["LINKINFO"].Rows.Count > 0)
                    {
                        DataRow drItemInfo = null;
                        DataSet dsTableValues = null;
                        string sLinkInfoItemKey = string.Empty;
                        foreach (DataRow drLinkInfo in dsLinkInfo.Tables["LINKINFO"].Rows)
                        {
                            sLinkInfoItemKey = DornenoGlobal.ConvertNullAndTrim(drLinkInfo["CHILD_KEY"]);
                            if (string.Compare(sLinkInfoItemKey, "%HANDLER%", true) == 0)
                            {
                                xmlLinkInfo = xdWf.CreateElement("HandlingUser");
                                xmlLinkInfo.SetAttribute("Key", "%HANDLER%");
                                xmlLink.AppendChild(xmlLinkInfo);
                            }
                            else if (string.Compare(sLinkInfoItemKey, "%PREVHANDLER%", true) == 0)
                            {
                                xmlLinkInfo = xdWf.CreateElement("HandlingUser");
                                xmlLinkInfo.SetAttribute("Key", "%PREVHANDLER%");
                                xmlLink.AppendChild(xmlLinkInfo);
                            }
                            else if (string.Compare(sLinkInfoItemKey, "%USERROLE%", true) == 0)
                            {
                                xmlLinkInfo = xdWf.CreateElement("HandlingUser");
                                xmlLinkInfo.SetAttribute("Key", "%USERROLE%");
                                xmlLink.AppendChild(xmlLinkInfo);
                            }
                            sQueryText = "SELECT"
                                            + " TEXT2, NUM1, NUM2, NUM3, BOL3, BOL2, BOL4, BOL5, SUBJECT1, TEXT1, FIRSTNAME, SURNAME, PREFIX"
                                        + " FROM ITEM WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(sLinkInfoItemKey);
                            drItemInfo = this.Application.DataConn.SqlFirstRow(sQueryText);
                            if (drItemInfo != null)
                            {
                                // The element kind follows CHILD_TYPE, and each branch reads only
                                // the columns of the shared row query that apply to it.
                                switch (DornenoGlobal.ConvertNullAndTrim(drLinkInfo["CHILD_TYPE"]))
                                {
                                    case "USRINFO":
                                        xmlLinkInfo = xdWf.CreateElement("HandlingUser");
                                        xmlLinkInfo.SetAttribute("Key", sLinkInfoItemKey);
                                        xmlLinkInfo.SetAttribute("FirstName", DornenoGlobal.ConvertNullAndTrim(drItemInfo["FIRSTNAME"]));
                                        xmlLinkInfo.SetAttribute("SurName", DornenoGlobal.ConvertNullAndTrim(drItemInfo["SURNAME"]));
                                        xmlLinkInfo.SetAttribute("Prefix", DornenoGlobal.ConvertNullAndTrim(drItemInfo["PREFIX"]));

                                        break;
                                    case "USRROLE":
                                        xmlLinkInfo = xdWf.CreateElement("HandlingRole");
                                        xmlLinkInfo.SetAttribute("Key", sLinkInfoItemKey);
                                        xmlLinkInfo.SetAttribute("Name", DornenoGlobal.ConvertNullAndTrim(drItemInfo["SUBJECT1"]));
                                        break;
                                    case "ACTION":
                                        xmlLinkInfo = xdWf.CreateElement("Action");
                                        xmlLinkInfo.SetAttribute("Key", sLinkInfoItemKey);
                                        xmlLinkInfo.SetAttribute("Name", DornenoGlobal.ConvertNullAndTrim(drItemInfo["SUBJECT1"]));
                                        xmlLinkInfo.SetAttribute("SetRappelDate", DornenoGlobal.ConvertNullAndTrim(drItemInfo["TEXT2"]));
                                        xmlLinkInfo.SetAttribute("DefaultTerm", DornenoGlobal.ConvertNumToStr(drItemInfo["NUM1"]));
                                        xmlLinkInfo.SetAttribute("MinimalTerm", DornenoGlobal.ConvertNumToStr(drItemInfo["NUM2"]));
                                        xmlLinkInfo.SetAttribute("Workflow", DornenoGlobal.ConvertNumToStr(drItemInfo["NUM3"]));
                                        xmlLinkInfo.SetAttribute("Informative", (DornenoGlobal.ConvertNullToBool(drItemInfo["BOL3"]) == true) ? "1" : "0");
                                        xmlLinkInfo.SetAttribute("Workdays", (DornenoGlobal.ConvertNullToBool(drItemInfo["BOL2"]) == true) ? "1" : "0");
                                        // ProcessDescription comes from the action's memo and is
                                        // XML-encoded before it is set as an attribute.
                                        xmlLinkInfo.SetAttribute("ProcessDescription", DornenoGlobal.XmlEncode(this.Application.Item.GetItemMemo(sLinkInfoItemKey)));
                                        xmlLinkInfo.SetAttribute("RequireAuthentication", (DornenoGlobal.ConvertNullToBool(drItemInfo["BOL4"]) == true) ? "1" : "0");
                                        xmlLinkInfo.SetAttribute("CompleteAfterSigning", (DornenoGlobal.ConvertNullToBool(drItemInfo["BOL5"]) == true) ? "1" : "0");
                                        break;
                                    case "DECISION":
                                        xmlLinkInfo = xdWf.CreateElement("Decision");
                                        if (m_alDecisionKeys == null)
                                        {
                                            m_alDecisionKeys = new ArrayList();
                                        }
                                        // The decision's index in m_alDecisionKeys becomes its Id,
                                        // e.g. D0 for the first decision found, and its memo is
                                        // inserted as inner XML.
                                        xmlLinkInfo.SetAttribute("Id", "D" + this.FindOrInsertItemKey(sLinkInfoItemKey, m_alDecisionKeys));
                                        xmlLinkInfo.InnerXml += this.Application.Item.GetItemMemo(sLinkInfoItemKey);
                                        break;
                                    case "DISTRIBUTIONALGORITHM":
                                        xmlLinkInfo = xdWf.CreateElement("Distribution");
                                        xmlLinkInfo.SetAttribute("Key", sLinkInfoItemKey);
                                        break;
                                    case "CONTAINER":
                                        xmlLinkInfo = xdWf.CreateElement("DecisionTable");
                                        xmlLinkInfo.SetAttribute("Key", sLinkInfoItemKey);
                                        xmlLinkInfo.SetAttribute("Name", DornenoGlobal.ConvertNullAndTrim(drItemInfo["TEXT1"]));
                                        XmlElement xmlTableValue = null;
                                        dsTableValues = new DataSet();

                                        // Only non-deleted TABLECON values are exported; a value's
                                        // text is SUBJECT1 and its description TEXT1.
                                        sQueryText = "SELECT TEXT1, SUBJECT1, BOL1"
                                                    + " FROM ITEM WHERE IT_PARENT_KEY=" + this.Application.DataConn.SqlEncode(sLinkInfoItemKey)
                                                    + " AND ITEMTYPE_KEY='TABLECON'"
                                                    + " AND ITEM_DELETED IS NULL";

                                        this.Application.DataConn.SqlQuery(sQueryText, dsTableValues, "TABLEVALUES", Db.Index.XREF_ITEMTYPE);
                                        if (dsTableValues.Tables.Count > 0 && dsTableValues.Tables["TABLEVALUES"].Rows.Count > 0)
                                        {
                                            foreach (DataRow drTableValue in dsTableValues.Tables["TABLEVALUES"].Rows)
                                            {
                                                xmlTableValue = xdWf.CreateElement("Value");
                                                xmlTableValue.SetAttribute("TextValue", DornenoGlobal.ConvertNullAndTrim(drTableValue["SUBJECT1"]));
                                                xmlTableValue.SetAttribute("Description", DornenoGlobal.ConvertNullAndTrim(drTableValue["TEXT1"]));

                                                // Disabled is written only for disabled values; the
                                                // import checks only whether the attribute exists.
                                                if (DornenoGlobal.ConvertNullToBool(drTableValue["BOL1"]))
                                                {
                                                    xmlTableValue.SetAttribute("Disabled", "1");
                                                }

                                                xmlLinkInfo.AppendChild(xmlTableValue);
                                            }
                                        }
                                        break;
                                    case "CHECKLIST":
                                        xmlLinkInfo = xdWf.CreateElement("Checklist");
                                        xmlLinkInfo.SetAttribute("ItemKey", sLinkInfoItemKey);
                                        DornenoItemChecklist diChecklist = new DornenoItemChecklist(sLinkInfoItemKey, this.Application);
                                        // The checklist is exported with content, cross references
                                        // and binary data; ImportChecklistFromNode imports it
                                        // again through Xml.Import.
                                        xmlLinkInfo.InnerXml = diChecklist.Xml.Export((XmlExport.ExportObjects.Content | XmlExport.ExportObjects.Xrefs | XmlExport.ExportObjects.BinaryData));
                                        break;
                                    default:
                                        break;
                                }
                                xmlLink.AppendChild(xmlLinkInfo);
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
        /// Gets the position of the item key is already present in the list, else add it to the list.
        /// </summary>
        /// <param name="sItemKey">itemkey of the item need to be added.</param>
        /// <param name="alItemKeys">Arraylist to which the new item will be added.</param>
        /// <returns>String value representing the position.</returns>
        private string FindOrInsertItemKey(string sItemKey, ArrayList alItemKeys)
        {
            try
            {
                // Linear search: an existing key returns its index, and a new key is appended and
                // gets Count - 1, e.g. a third distinct key gets 2.
                int iId = alItemKeys.IndexOf(sItemKey);
                if (iId >= 0)
                {
                    return iId.ToString();
                }
                alItemKeys.Add(sItemKey);
                return (alItemKeys.Count - 1).ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            // Null only after an exception, such as a null list.
            return null;
        }

        /// <summary>
        /// Gets workflow information.
        /// </summary>
        /// <param name="xmlMain"></param>
        private XmlElement GetWorkflowGeneralInfoXml(XmlDocument xmlMain)
        {
            XmlElement xmlWorkflow = null;
            try
            {
                if (xmlMain != null)
                {
                    // The root attributes mirror what ImportWorkflow reads: Name, Type (parent key
                    // without WORKFLOWS), Parallel, DefaultTerm, CountWeekdays, AllowPostponement
                    // and PostponementDuration.
                    xmlWorkflow = xmlMain.CreateElement("TelneTix");
                    xmlWorkflow.SetAttribute("Name", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]));
                    xmlWorkflow.SetAttribute("Type", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_PARENT_KEY"]).Replace("WORKFLOWS", string.Empty));
                    xmlWorkflow.SetAttribute("Parallel", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["BOL3"]));
                    // Use value from NUM6 if present, else use NUM3
                    string sTermNUM6 = DornenoGlobal.ConvertNumToStr(this.ItemDataRow["NUM6"]);
                    if (sTermNUM6.Length > 0)
                    {
                        xmlWorkflow.SetAttribute("DefaultTerm", sTermNUM6);
                    }
                    else
                    {
                        xmlWorkflow.SetAttribute("DefaultTerm", DornenoGlobal.ConvertNumToStr(this.ItemDataRow["NUM3"]));
                    }
                    xmlWorkflow.SetAttribute("CountWeekdays", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["BOL6"]));
                    // AllowPostponement comes from BOL4 and PostponementDuration from NUM5, the
                    // columns ImportWorkflow writes them to.
                    xmlWorkflow.SetAttribute("AllowPostponement", DornenoGlobal.ConvertNumToStr(this.ItemDataRow["BOL4"]));
                    xmlWorkflow.SetAttribute("PostponementDuration", DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["NUM5"]));

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return xmlWorkflow;
        }

        /// <summary>
        /// Adds the resulttable information.
        /// </summary>
        /// <param name="xnWFMainNode"></param>
        private void AddResultTableXml(XmlElement xnWFMainNode)
        {
            // Result table values are written as Result elements under ResultTable.
            AddXmlInfoForTable(xnWFMainNode, ResultTableField, "ResultTable", "Result");
        }

        /// <summary>
        /// Adds a xml node for an table containing details of a tableitem.
        /// </summary>
        /// <param name="xnWFMainNode">xml node to which the info is added.</param>
        /// <param name="sFieldName">fieldname from the database which contains the reference to the tableitem.</param>
        /// <param name="sTableRootElement">Elementname of the root element.</param>
        /// <param name="sTableChildElement">Elementname of child element.</param>
        private void AddXmlInfoForTable(XmlElement xnWFMainNode, string sFieldName, string sTableRootElement, string sTableChildElement)
        {
            try
            {
                if (xnWFMainNode != null && xnWFMainNode.OwnerDocument.DocumentElement != null)
                {
                    string sTableKey = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sFieldName]);
                    // A table element is written only when the workflow references a table and
                    // that table returns at least one value.
                    if (sTableKey.Length > 0)
                    {
                        XmlElement xnTable = xnWFMainNode.OwnerDocument.CreateElement(sTableRootElement);
                        xnTable.SetAttribute("Key", sTableKey);
                        // The name is looked up only among non-deleted containers under TABLEMENU;
                        // each value element carries its item key and its TEXT1 as Value.
                        xnTable.SetAttribute("Name", this.Application.DataConn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(sTableKey) + " AND ITEMTYPE_KEY = 'CONTAINER' AND IT_PARENT_KEY = 'TABLEMENU' AND ITEM_DELETED IS NULL"));
                        DataSet dsTableValues = new DataSet();
                        dsTableValues = new DornenoItemTable(string.Empty, this.Application).GetTableValuesWithKey(sTableKey);
                        if (dsTableValues.Tables.Count > 0 && dsTableValues.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow drRow in dsTableValues.Tables[0].Rows)
                            {
                                XmlElement xeRow = xnTable.OwnerDocument.CreateElement(sTableChildElement);
                                xeRow.SetAttribute("Key", DornenoGlobal.ConvertNullAndTrim(drRow["ITEM_KEY"]));
                                xeRow.SetAttribute("Value", DornenoGlobal.ConvertNullAndTrim(drRow["TEXT1"]));
                                xnTable.AppendChild(xeRow);
                            }
                            xnWFMainNode.AppendChild(xnTable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DornenoItemWorkflow.AddXmlInfoForTable" + ex);
            }
        }
        /// <summary>
        /// Defines the resulttable.
        /// </summary>
        /// <param name="xnResultTable">source xml node containing the resulttable definition.</param>
        /// <returns></returns>
        private string ImportResultTableFromXml(XmlNode xnResultTable)
        {
            // Status and result tables share the same import logic.
            return ImportTableFromXml(xnResultTable);
        }
        /// <summary>
        /// Defines a xml node for an table containing details of a tableitem.
        /// </summary>
        /// <param name="xnTable">source xml node containing the table definition.</param>
        /// <returns></returns>
        private string ImportTableFromXml(XmlNode xnTable)
        {
            string sTableKey = string.Empty;
            string sQueryText = string.Empty;

            try
            {
                // A Key attribute is required even when the table is found by name; a node without
                // one returns an empty key.
                if (xnTable != null && xnTable.Attributes["Key"] != null)
                {
                    if (string.Compare(this.Application.Item.GetItemType(DornenoGlobal.ConvertNullAndTrim(xnTable.Attributes["Key"].Value)), "CONTAINER", true) == 0)
                    {
                        sTableKey = xnTable.Attributes["Key"].Value;
                    }
                    if (sTableKey.Length == 0)
                    {
                        if (xnTable.Attributes["Name"] != null && xnTable.Attributes["Name"].Value.Length > 0)
                        {
                            //Let's search on the name of the table first.
                            sQueryText = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY= " + this.Application.DataConn.SqlEncode("TABLEMENU") + " AND ITEMTYPE_KEY= " +
                                            this.Application.DataConn.SqlEncode("CONTAINER") + " AND TEXT1= " + this.Application.DataConn.SqlEncode(xnTable.Attributes["Name"].Value)
                                            + " AND ITEM_DELETED IS NULL";

                            sTableKey = this.Application.DataConn.SqlFirstString(sQueryText, Db.Index.XREF_ITEMTYPE);
                        }
                    }
                    // For an existing table, a child value is added only when no non-deleted item
                    // with the child's Key exists in that table; matching is by key, not by value
                    // text.
                    if (sTableKey.Length > 0)
                    {
                        foreach (XmlNode xnTablevalue in xnTable.ChildNodes)
                        {
                            if (xnTablevalue.Attributes["Key"] != null)
                            {
                                sQueryText = "SELECT COUNT(ITEM_KEY) FROM ITEM "
                                                + " WHERE IT_PARENT_KEY=" + this.Application.DataConn.SqlEncode(sTableKey)
                                                + " AND ITEM_KEY=" + this.Application.DataConn.SqlEncode(xnTablevalue.Attributes["Key"].Value)
                                                + " AND ITEM_DELETED IS NULL";

                                if (this.Application.DataConn.SqlFirstNum(sQueryText, Db.Index.XREF_ITEMTYPE) == 0)
                                {
                                    DornenoItemGeneral diTableValue = new DornenoItemGeneral();
                                    diTableValue.Application = this.Application;
                                    if (diTableValue.NewItem(sTableKey, "TABLECON"))
                                    {
                                        // New values get the Value attribute in both SUBJECT1 and
                                        // TEXT1, written by a direct update after NewItem.
                                        this.Application.DataConn.SqlExec("UPDATE ITEM SET SUBJECT1= " + this.Application.DataConn.SqlEncode(xnTablevalue.Attributes["Value"].Value) + ", TEXT1= " + this.Application.DataConn.SqlEncode(xnTablevalue.Attributes["Value"].Value) + " WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(diTableValue.ItemKey));
                                    }
                                }
                            }
                        }
                    }
                    // When no table was found, a new one is created with the imported key and
                    // name.
                    if (sTableKey.Length == 0)
                    {
                        if (xnTable.Attributes["Name"] != null && xnTable.Attributes["Name"].Value.Length > 0)
                        {
                            //Create table here.
                            DornenoItemTable diTable = new DornenoItemTable();
                            diTable.Application = this.Application;
                            if (diTable.NewItem(xnTable.Attributes["Key"].Value, xnTable.Attributes["Name"].Value))
                            {
                                sTableKey = diTable.ItemKey;
                                //Create containervalues here
                                foreach (XmlNode xnTablevalue in xnTable.ChildNodes)
                                {
                                    // Only children with a Value attribute become values of the
                                    // new table.
                                    if (xnTablevalue.Attributes["Value"] != null)
                                    {
                                        DornenoItemGeneral diTableValue = new DornenoItemGeneral();
                                        diTableValue.Application = this.Application;
                                        if (diTableValue.NewItem(sTableKey, "TABLECON"))
                                        {
                                            this.Application.DataConn.SqlExec("UPDATE ITEM SET SUBJECT1= " + this.Application.DataConn.SqlEncode(xnTablevalue.Attributes["Value"].Value) + ", TEXT1= " + this.Application.DataConn.SqlEncode(xnTablevalue.Attributes["Value"].Value) + " WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(diTableValue.ItemKey));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DornenoItemWorkFlow.ImportTableFromXml" + ex);
            }
            // Empty when the node is null or has no Key, or when no table could be found or
            // created.
            return sTableKey;
        }

        /// <summary>
        /// Adds Statustable as xml to the given xmlnode
        /// </summary>
        /// <param name="xnWFMainNode">xmlnode to which the status table definition will be added.</param>
        private void AddStatusTableXML(XmlElement xnWFMainNode)
        {
            // Status table values are written as Status elements under StatusTable.
            AddXmlInfoForTable(xnWFMainNode, StatusField, "StatusTable", "Status");
        }
        /// <summary>
        /// Impors the statustable from the given XML.
        /// </summary>
        /// <param name="xnStatusTable">xmlnode which contains the table definition</param>
        /// <returns></returns>
        private string ImportStatusTableFromXML(XmlNode xnStatusTable)
        {
            return ImportTableFromXml(xnStatusTable);
        }
        #endregion

        #region "Workflow version methods"

        /// <summary>
        /// Gets the key of first unarchive workflow
        /// </summary>
        /// <param name="sWFItemKey"></param>
        /// <returns></returns>
        private string GetDescendentWorkflowKey(string sWFItemKey)
        {
            string sWorkflowKey = string.Empty;
            try
            {
                string sSqlQueryText = "SELECT BOL1 FROM ITEM WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(sWFItemKey) + " AND ITEM_DELETED IS NULL";
                // BOL1 is read as a string and converted, so a missing or deleted workflow counts
                // as not archived.
                bool bArchived = DornenoGlobal.ConvertNullToBool(this.Application.DataConn.SqlFirstString(sSqlQueryText));
                // Only archived workflows, where BOL1 is set, have a descendant through
                // WFORIGINALVERSION: the newer version, the parent of that relation. Others
                // return an empty key.
                if (bArchived)
                {
                    sSqlQueryText = "SELECT R.PARENT_KEY FROM ITEMREL R WHERE R.CHILD_KEY = " + this.Application.DataConn.SqlEncode(sWFItemKey)
                                     + " AND R.PARENT_TYPE = 'WORKFLOW' AND R.RELTYPE_KEY = 'WFORIGINALVERSION' AND R.ITEMREL_DELETED IS NULL";
                    sWorkflowKey = this.Application.DataConn.SqlFirstString(sSqlQueryText, Db.Index.W, "R");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sWorkflowKey;
        }

        /// <summary>
        /// Gets the key of latest archived workflow set
        /// </summary>
        /// <param name="sWFItemKey"></param>
        /// <returns></returns>
        public string GetActiveWorkflowKey(string sWFItemKey)
        {
            try
            {
                // Follows the WFORIGINALVERSION chain recursively until a workflow has no
                // descendant, e.g. archived A to archived B to active C returns C for A; a key
                // that is not archived comes back unchanged.
                string sDescendentWorkflow = GetDescendentWorkflowKey(sWFItemKey);
                if (sDescendentWorkflow.Length > 0)
                {
                    sWFItemKey = GetActiveWorkflowKey(sDescendentWorkflow);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sWFItemKey;
        }
        #endregion

        #region "Form Specific methods"
        /// <summary>
        /// Properties for form fields defined in DornenoItemWorkflow
        /// </summary>
        public override void SetFormFieldProperties(DataRow drField, string sFieldName)
        {
            // Only SUBJECT1 is changed: it is shown in form and list and placed first in both.
            if (sFieldName == "SUBJECT1")
            {
                drField["SHOW_IN_FORM"] = "1";
                drField["SHOW_IN_LIST"] = "1";
                drField["FORM_SEQUENCE"] = "1";
                drField["LIST_SEQUENCE"] = "1";
            }
        }
        #endregion

        #region Validate Workflow Links
        /// <summary>
        /// Checks whether the source item can supply the initial handler or role that the
        /// workflow's links expect through the %HANDLER% and %USERROLE% placeholders; problems are
        /// ORed into the out flags.
        /// </summary>
        private void ValidateWorkflowLinks(IDornenoItem diSourceItem, out WorkflowLinkError WorkflowLinkErrorMessage)
        {
            WorkflowLinkErrorMessage = WorkflowLinkError.NoError;
            try
            {
                string sWorkflowLinkKeys = string.Empty;
                string sQueryText = string.Empty;
                DataSet dsTemp = null;

                dsTemp = new DataSet();
                // Collects the encoded keys of all WORKFLOWLINK items under this workflow into a
                // comma list for the IN clause.
                sQueryText = "SELECT ITEM_KEY FROM ITEM"
                                 + " WHERE IT_PARENT_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey)
                                 + " AND ITEMTYPE_KEY='WORKFLOWLINK'";
                this.Application.DataConn.SqlQuery(sQueryText, dsTemp, "WFLINKKEYS", Db.Index.XREF_ITEMTYPE);
                if (dsTemp != null && dsTemp.Tables.Count > 0 && dsTemp.Tables[0].Rows.Count > 0)
                {
                    for (int iRow = 0; iRow < dsTemp.Tables[0].Rows.Count; iRow++)
                    {
                        DataRow drItemKey = dsTemp.Tables[0].Rows[iRow];
                        DornenoGlobal.AddStringToList(ref sWorkflowLinkKeys, this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drItemKey["ITEM_KEY"])), ",");
                    }
                }
                dsTemp = null;

                if (sWorkflowLinkKeys.Length > 0)
                {
                    dsTemp = new DataSet();
                    // Counts relations per placeholder key among those links; only the two
                    // placeholders can appear in the result.
                    sQueryText = "SELECT COUNT(CHILD_KEY) AS WFLINK_CNT, CHILD_KEY FROM ITEMREL WHERE PARENT_KEY IN (" + sWorkflowLinkKeys + ")";
                    sQueryText += " AND CHILD_TYPE IN ('USRINFO','USRROLE')";
                    sQueryText += " AND CHILD_KEY IN ('%HANDLER%','%USERROLE%')";
                    sQueryText += " GROUP BY CHILD_KEY";

                    this.Application.DataConn.SqlQuery(sQueryText, dsTemp, "WFLINKCHILDKEYS", Db.Index.W);
                    if (dsTemp != null && dsTemp.Tables.Count > 0 && dsTemp.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow drItemKey in dsTemp.Tables[0].Rows)
                        {
                            // Keys are upper-cased before the switch, so the placeholder match
                            // ignores case.
                            string sWFLinkChildKey = DornenoGlobal.ConvertNullAndTrim(drItemKey["CHILD_KEY"]).ToUpper();
                            switch (sWFLinkChildKey)
                            {
                                case "%HANDLER%":
                                    if (DornenoGlobal.ConvertNullToInt32(drItemKey["WFLINK_CNT"]) > 0)
                                    {
                                        // A %HANDLER% link needs a user field bound to USERMENU on
                                        // the source item's form. No such field sets
                                        // CaseTypeInitialUserFieldNotDefined, a shown field with
                                        // an empty value sets InitialUserNotDefined, and a hidden
                                        // empty field sets nothing.
                                        DornenoField dfUserField = diSourceItem.FormFields.GetFieldFromTableKey("USERMENU");
                                        if (dfUserField != null)
                                        {
                                            if (dfUserField.ShowInForm && diSourceItem.ItemDataRow != null && DornenoGlobal.ConvertNullAndTrim(diSourceItem.ItemDataRow[dfUserField.Field]).Length == 0)
                                            {
                                                WorkflowLinkErrorMessage = WorkflowLinkErrorMessage | WorkflowLinkError.InitialUserNotDefined;
                                            }
                                        }
                                        else
                                        {
                                            WorkflowLinkErrorMessage = WorkflowLinkErrorMessage | WorkflowLinkError.CaseTypeInitialUserFieldNotDefined;
                                        }
                                    }
                                    break;
                                case "%USERROLE%":
                                    if (DornenoGlobal.ConvertNullToInt32(drItemKey["WFLINK_CNT"]) > 0)
                                    {
                                        // %USERROLE% follows the same rules against a field bound
                                        // to USERROLE, setting the role flags.
                                        DornenoField dfUserRoleField = diSourceItem.FormFields.GetFieldFromTableKey("USERROLE");
                                        if (dfUserRoleField != null)
                                        {
                                            if (dfUserRoleField.ShowInForm && diSourceItem.ItemDataRow != null && DornenoGlobal.ConvertNullAndTrim(diSourceItem.ItemDataRow[dfUserRoleField.Field]).Length == 0)
                                            {
                                                WorkflowLinkErrorMessage = WorkflowLinkErrorMessage | WorkflowLinkError.InitialUserRoleNotDefined;
                                            }
                                        }
                                        else
                                        {
                                            WorkflowLinkErrorMessage = WorkflowLinkErrorMessage | WorkflowLinkError.CaseTypeInitialUserRoleFieldNotDefined;
                                        }
                                    }
                                    break;
                                default:
                                    break;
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
        #endregion
    }
}
