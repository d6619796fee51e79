/*
 * Creates workflow link instances, calculates their due date and keeps the external search index
 * in step with them. NewItem attaches the main item, workflow link and instance key, then hands
 * creation to the base item. The due-date calculation starts from DATE1, adds the link's standard
 * time, then applies postponements, main-item extensions and a configured delay, and stores the
 * result in DATE3. Search methods send add-or-update or delete requests for concept, result and
 * manual link instances to the external search engine client. Every public path catches exceptions
 * and writes them to Trace instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoItems
{
    public abstract partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItemWFLinkInstance
    {
        #region ODornenoItem members
        /// <summary>
        /// Creates a workflow item from a specific related main item and workflow link
        /// </summary>
        /// <param name="itMainItem">The main item (can be null)</param>
        /// <param name="itWfLink">The workflow link (cannot be null)</param>
        /// <param name="sWorkflowInstanceKey">The workflow instance</param>
        /// <returns>True if successful</returns>
        public bool NewItem(IDornenoItem itMainItem, IDornenoItemWFLink itWfLink, string sWorkflowInstanceKey)
        {
            try
            {
                // MainItem and WorkflowLink are set before base.NewItem, and m_bDontResetMainItem
                // stays true only while that call runs. If an exception is thrown, the flag is not
                // cleared back to false and false is returned.
                this.MainItem = itMainItem;
                this.WorkflowLink = itWfLink;
                m_sWFInstanceKey = sWorkflowInstanceKey;
                m_bDontResetMainItem = true;

                // Set next sequence number
                Application.Lock.SetNextSequence(itWfLink.ItemKey, "WORKFLOWLINKINSTANCE", 0);
                // itWfLink must not be null: its ItemKey is read for both the sequence and the
                // base call. A null link throws here and the method returns false.
                bool bResult = base.NewItem(itWfLink.ItemKey, "WORKFLOWLINKINSTANCE");
                m_bDontResetMainItem = false;

                // The NewItem display flag is set even when base.NewItem returned false.
                DisplayContext["NewItem"] = true;
                return bResult;
            }
            catch (Exception eX)
            {
                Trace.Write(eX);
            }
            return false;
		}
        #endregion

        #region IDornenoItemWFLinkInstance Members
        public bool CalculateDueDate()
        {
            // The public entry point always commits after writing DATE3.
            // CalculateDueDateInternal(false) leaves committing to the caller.
            return CalculateDueDateInternal(true);
        }

        private bool CalculateDueDateInternal(bool bPerformCommit)
        {
            bool bResult = false;

            try
            {
                // Without a data row or a workflow link, nothing is written and false is returned.
                if ((ItemDataRow != null) && (WorkflowLink != null))
                {
                    // When DATE1 yields DateTime.MinValue, the standard time is skipped, but
                    // postponements, extensions and delay are still applied to that value.
                    DateTime dtReferenceDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE1"]);

                    // Known workflow deadline
                    double dStandardTime = WorkflowLink.StandardTime;

                    if (dStandardTime > 0.0)
                    {
                        int iStandardTimeDays = 0;
                        int iStandardTimeHours = 0;
                        // The helper splits the standard time into whole days and hours. The date
                        // moves only when at least one of them is positive.
                        DornenoGlobal.GetDaysAndHoursFromProcessingTime(dStandardTime, ref iStandardTimeDays, ref iStandardTimeHours);

                        if ((iStandardTimeDays > 0) || (iStandardTimeHours > 0))
                        {
                            if (dtReferenceDate != DateTime.MinValue)
                            {
                                // The weekday calculation runs whether or not the result link is
                                // instantiated. Only the calendar-day path checks that.
                                if (UseWeekDays())
                                {
                                    dtReferenceDate = Application.WorkFlow.CalculateWeekDate(dtReferenceDate, iStandardTimeDays, iStandardTimeHours);
                                }
                                else
                                {
                                    if (!ResultLinkIsInstantiated())
                                    {
                                        // Only calculate duedate if result link is not yet instantiated.

                                        // Add Calendar days
                                        dtReferenceDate = dtReferenceDate.AddDays(iStandardTimeDays).AddHours(iStandardTimeHours);
                                    }
                                }
                            }
                        }
                    }

                    // Concordantie met workflow duedate
                    int iPostponedDays = Application.DataConn.SqlFirstNum(
                        @"SELECT SUM(POSTPONED_DAYS) FROM POSTPONEMENT WHERE WFLINKINSTANCE_KEY = " + Application.DataConn.SqlEncode(ItemKey) +
                        @" AND ENDDATE IS NOT NULL AND (DONOTUPDATEDUEDATE IS NULL OR DONOTUPDATEDUEDATE='0')", Index.Postponement);
                    // Sums only closed postponements that are not marked DONOTUPDATEDUEDATE. For
                    // example, closed postponements of 3 and 4 days move the date 7 days later.
                    dtReferenceDate = dtReferenceDate.AddDays(iPostponedDays);

                    // An open postponement has ENDDATE null. Only the first row returned is used.
                    string sQuery = 
                        "SELECT STARTDATE, EXPECTED_ENDDATE FROM POSTPONEMENT WHERE WFLINKINSTANCE_KEY=" + Application.DataConn.SqlEncode(ItemKey) +
                        " AND ENDDATE IS NULL";
                    System.Data.DataRow drPostponement = Application.DataConn.SqlFirstRow(sQuery, Index.Postponement);
                    // A postponement without an expected end date adds no days.
                    if (drPostponement != null && DornenoGlobal.ConvertNullToDate(drPostponement["EXPECTED_ENDDATE"]) != DateTime.MinValue)
                    {
                        DateTime dtStartDate = DornenoGlobal.ConvertNullToDate(drPostponement["STARTDATE"]);
                        // The span counts whole calendar days between the date parts, so the time
                        // of day is ignored. A start at 15:00 and an expected end four days later
                        // at 09:00 adds 4.
                        int iPostponementDays = DornenoGlobal.ConvertNullToInt32(DornenoGlobal.ConvertNullToDate(drPostponement["EXPECTED_ENDDATE"]).Date.Subtract(dtStartDate.Date).TotalDays);
                        dtReferenceDate = dtReferenceDate.AddDays(iPostponementDays);
                    }

                    #region Zaakopschorten verwerken
                    // Adds days only when both the main item's BOL5 and this item's configured
                    // extension field are true. The number of days comes from NUM3 on the main
                    // item's container metadata item.
                    if (MainItem != null &&
                        MainItem.ItemDataRow != null &&
                        DornenoGlobal.ConvertNullToBool(MainItem.ItemDataRow["BOL5"]) &&
                        DornenoGlobal.ConvertNullToBool(ItemDataRow[Application.Config.WorkflowExtensionField]))
                    {
                        if (MainItem.Container != null &&
                            MainItem.Container.MetaDataItem != null &&
                            MainItem.Container.MetaDataItem.ItemDataRow != null)
                        {
                            dtReferenceDate = dtReferenceDate.AddDays(
                                DornenoGlobal.ConvertNullToInt32(MainItem.Container.MetaDataItem.ItemDataRow["NUM3"]));
                        }
                    }
                    #endregion

                    #region Doorlooptijdacceleratie
                    // The configured delay is subtracted and may be fractional. A value of 2.5
                    // moves the date 60 hours earlier, and a negative value moves it later.
                    double dWorkflowDelayDays = 0;

                    if (!string.IsNullOrEmpty(Application.Config.WorkflowDelayField))
                    {
                        // Don't account for the fact that there could be multiple or no workflow extensions 
                        dWorkflowDelayDays = DornenoGlobal.ConvertNullToDouble(ItemDataRow[Application.Config.WorkflowDelayField]);

                        if (dWorkflowDelayDays != 0)
                        {
                            // Subtracting from a date near DateTime.MinValue throws
                            // ArgumentOutOfRangeException. That exception is caught below, so
                            // false is returned and DATE3 is left unchanged.
                            dtReferenceDate = dtReferenceDate.AddDays(-dWorkflowDelayDays);
                        }
                    }
                    #endregion

                    // DATE3 is assigned only here, after every adjustment, so a failure at any
                    // earlier step leaves the stored due date untouched.
                    ItemDataRow["DATE3"] = dtReferenceDate;
                    if (bPerformCommit)
                    {
                        Commit();
                    }
                    bResult = true;
                }
            }
            catch (Exception eX)
            {
                Trace.WriteLine(eX);
            }
            return bResult;
        }

        /// <summary>
        /// Method that gives an indication whether the link instance is a manual activity where the main item has been blocked by a user role
        /// </summary>
        public bool IsManualActivityAssignedToUserRole
        {
            get
            {
                // True only when the instance is manual and has a non-empty user role key.
                return (IsManual && !string.IsNullOrEmpty(UserRoleKey));
            }
        }
        #endregion

        #region Search Handling        
        public override void AddOrUpdateExternalSearchIndex()
        {
            // Both conditions of ShouldIndexLinkInstance must hold; otherwise the skipped request
            // is only logged, and only when logging of index requests is enabled.
            if (ShouldIndexLinkInstance)
            {
                if (DornenoGlobal.RunningOnBackgroundService(Application))
                {
                    // On the background service the index call runs synchronously. Elsewhere it is
                    // queued with Task.Run and not awaited, so the caller returns before the
                    // request is sent.
                    AddOrUpdateItemInSearchIndex();
                }
                else
                {
                    System.Threading.Tasks.Task.Run(() => AddOrUpdateItemInSearchIndex());
                }
            }
            else if (Application.Config.LogActivitiesIndexRequests)
            {
                Trace.TraceInformation($"Function name : {nameof(AddOrUpdateExternalSearchIndex)}() -> clsDornenoItemWFLinkInstance.cs . Add or Update index request has not been sent for the workflow link instance with ItemKey : {ItemKey}, LinkType : {LinkInstanceType}, Handler : {DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD])}");
            }
        }

        private bool ShouldIndexLinkInstance
        {
            get
            {
                // Requires a non-null Application with the external search engine configured.
                // Concept, result and manual link types are always indexed, and any other type is
                // indexed only when IsManual is true.
                if (Application != null && Application.Config.ExternalSearchEngineConfigured)
                {
                    switch (LinkInstanceType)
                    {
                        case LinkType.ConceptLink:
                        case LinkType.ResultLink:
                        case LinkType.Manual:
                            return true;
                        default:
                            return IsManual;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Exceptions are caught here, so a failure inside the unawaited Task.Run path is traced
        /// rather than left unobserved.
        /// </summary>
        private void AddOrUpdateItemInSearchIndex()
        {
            try
            {
                if (Application.Config.LogActivitiesIndexRequests)
                {
                    Trace.TraceInformation($"Function name : {nameof(AddOrUpdateExternalSearchIndex)}() -> clsDornenoItemWFLinkInstance.cs . Add or Update index request has been sent for the workflow link instance with ItemKey : {ItemKey}, Handler : {DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD])}");
                }

                // Only the item key and item type are sent for add or update. The delete request
                // below also carries MainItemKey.
                Search.Entities.IndexItemObject itemObject = new Search.Entities.IndexItemObject()
                {
                    ItemKey = ItemKey,
                    ItemType = ItemType
                };

                Application.ExternalSearchEngineServiceClient.AddOrUpdateItem(itemObject);
            }
            catch (Exception eX)
            {
                Trace.WriteLine(eX);
            }
        }

        /// <summary>
        /// Returns a new DataSet on every read, holding an ITEMREL table of non-deleted relations
        /// in which this instance is the child of a container. On a query failure the DataSet is
        /// returned empty.
        /// </summary>
        public DataSet PendingItemRelation
        {
            get
            {
                DataSet dsPendingItemRelation = new DataSet();
                try
                {
                    string sQueryWhere = " CHILD_KEY = " + Application.DataConn.SqlEncode(ItemKey);

                    string sQuery = "SELECT PARENT_KEY, SEQUENCE, RELTYPE_KEY FROM ITEMREL WHERE " + sQueryWhere + " AND PARENT_TYPE = 'CONTAINER' AND ITEMREL_DELETED IS NULL";
                    Application.DataConn.SqlQuery(sQuery, dsPendingItemRelation, "ITEMREL", Index.ItemRel);
                }
                catch (Exception eX)
                {
                    Trace.WriteLine(eX);
                }
                return dsPendingItemRelation;
            }
        }

        public override void DeleteExternalSearchIndex()
        {
            try
            {
                // Deletion checks UseExternalSearchEngine, while indexing checks
                // ExternalSearchEngineConfigured. The link types accepted here match those in
                // ShouldIndexLinkInstance.
                if (Application != null && Application.Config.UseExternalSearchEngine)
                {
                    if (LinkInstanceType == LinkType.ConceptLink || LinkInstanceType == LinkType.ResultLink || LinkInstanceType == LinkType.Manual || IsManual)
                    {
                        if (Application.Config.SearchPostponeIndexDeletion)
                        {
                            // With postponed deletion, only the key is added to
                            // Application.ItemDeleted and nothing is sent to the search engine
                            // here.
                            Application.ItemDeleted.Add(ItemKey);
                        } else 
                        {
                            Search.Entities.IndexItemObject itemObject = new Search.Entities.IndexItemObject()
                            {
                                ItemKey = ItemKey,
                                ItemType = ItemType,
                                MainItemKey = MainItemKey
                            };

                            // Immediate deletion sends the key, type and main item key in one
                            // request. Any failure is traced and not rethrown.
                            Application.ExternalSearchEngineServiceClient.DeleteItem(itemObject, false);
                        }  
                    }
                }
            }
            catch (Exception eX)
            {
                Trace.WriteLine(eX);
            }
        }
        #endregion
    }
}
