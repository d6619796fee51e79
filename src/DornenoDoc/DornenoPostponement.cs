/*
 * Postpones and resumes a workflow link instance by way of the POSTPONEMENT table, where a row
 * whose ENDDATE is null is the active postponement. The caller supplies the App, WFLinkInstanceKey
 * and MainItemKey before using PostPone, Resume or ShowResume. PostPone closes any active row
 * through Resume before inserting a new one. It then recalculates due dates, sets the activity
 * status in MARK, appends a memo note and optionally writes an audit record. Resume closes the
 * row, stores the postponed days, recalculates due dates and clears the cached row. The link
 * instance and the active row are fetched lazily and shared by all of these steps.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoItem;
using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using static Dorneno.DornenoApp.App;

namespace Dorneno.DornenoDoc
{
    public class DornenoPostponement : IDornenoPostponement
    {
        #region Private Fields
        /// <summary>Dorneno application object</summary>
        private App m_App;

        /// <summary>Postponement datarow in postponement database</summary>
        private DataRow m_drPostponeDataRow;

        /// <summary>WFLinkInstance that is postponed</summary>
        private IDornenoItemWFLinkInstance m_WFLinkInstance;

        /// <summary>Is postponed by Add command?</summary>
        private bool m_bRePostpone = false;
        /// <summary>
        /// When true, PostPone and Resume put a DoNotAddPostponementNote entry in the link
        /// instance's DisplayContext.
        /// </summary>
        private bool m_bDoNotAddPostponementNote;

        /// <summary>Key of WFLinkInstance that is Postponed</summary>
        private string m_sWFlinkInstanceKey = string.Empty;

        /// <summary>Key of the main item of WFLinkInstance that is postponed</summary>
        private string m_sMainItemKey = string.Empty;

        #endregion

        #region Public Properties

        /// <summary>Gets or sets Dorneno Application Object</summary>
        public App Application
        {
            get 
            { 
                return m_App; 
            }
            set 
            { 
                m_App = value; 
            }
        }

        /// <summary>Gets or sets Key of WFLinkInstance that is Postponed</summary>
        public string WFLinkInstanceKey
        {
            get 
            {
                return m_sWFlinkInstanceKey;
            }
            set
            {
                m_sWFlinkInstanceKey = value;
            }
        }

        /// <summary>Gets or sets Key of the main item of WFLinkInstance that is postponed</summary>
        public string MainItemKey
        {
            get 
            { 
                return m_sMainItemKey; 
            }
            set
            {
                m_sMainItemKey = value;
            }
        }

        /// <summary>Gets active postponement datarow</summary>
        public DataRow PostponeDataRow
        {
            get
            {
                // While no active row exists, every read repeats the database query, because a
                // null result is not cached.
                if (m_drPostponeDataRow == null)
                {
                    FetchPostponement();
                }
                return m_drPostponeDataRow;
            }
            set
            {
                // Lets a caller supply the row directly. This skips the fetch until the row is
                // cleared again by Resume.
                m_drPostponeDataRow = value;
            }
        }

        /// <summary>Wheter the Postponement settings have DONOTUPDATEDUEDATE flag</summary>
        public bool DoNotUpdateDueDate
        {
            get
            {
                // Reads the flag from the active row, so it is false whenever no postponement is
                // active.
                if (PostponeDataRow != null && DornenoGlobal.ConvertNullToBool(PostponeDataRow["DONOTUPDATEDUEDATE"]))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>DoNotAddPostponementNote</summary>
        public bool DoNotAddPostponementNote
        {
            get { return m_bDoNotAddPostponementNote; }
            set { m_bDoNotAddPostponementNote = value; }
        }

        #endregion

        #region Contructor

        /// <summary>
        /// Constructor
        /// Do not call directly outside the DLL!!
        /// Get an instance with App.Postponement
        /// </summary>
        /// <param name="app">Dorneno App</param>

        public DornenoPostponement(App app)
        {
            // Only the App is stored. The keys must be set afterwards through their properties.
            m_App = app;
        }
        
        /// <summary>
        /// Default constructor
        /// Use to get object with default interface for ZTC scripting
        /// </summary>
        public DornenoPostponement()
        {
        }

        #endregion

        #region Helper Methods

        /// <summary>Gets the WF Link instance</summary>
        private IDornenoItemWFLinkInstance WFLinkInstance
        {
            get
            {
                // A lookup that returns null is retried on the next access. A non-null result is
                // kept for the lifetime of this object.
                if (m_WFLinkInstance == null)
                {
                    m_WFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(
                        WFLinkInstanceKey, Application, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                }
                return m_WFLinkInstance;
            }
        }

        /// <summary>
        /// Fetches postponement record for the Workflow link instance from database 
        /// </summary>
        private void FetchPostponement()
        {
            StringBuilder sb;

            try
            {
                // With an empty key, no query runs and the cached row keeps its current value.
                if (WFLinkInstanceKey.Length > 0)
                {
                    sb = new StringBuilder();
                    // Only a row with ENDDATE null matches, and SqlFirstRow keeps just the first
                    // of them.
                    sb.Append("SELECT WFLINKINSTANCE_KEY, ITEM_KEY, STARTDATE, EXPECTED_ENDDATE, ENDDATE, REASON," +
                        "\tAUTORESUME, DONOTUPDATEDUEDATE, POSTPONED_DAYS FROM POSTPONEMENT WHERE WFLINKINSTANCE_KEY=" +
                        Application.DataConn.SqlEncode(WFLinkInstanceKey) + " AND ENDDATE IS NULL");
                    m_drPostponeDataRow = Application.DataConn.SqlFirstRow(sb.ToString(), Index.cnPostponementIndex1);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>Updates actvity status based on current postpone status of WFLinkInstance</summary>
        /// <returns>True if success</returns>
        private bool UpdateActivityStatus()
        {
            bool bSuccess = false;

            try
            {
                if (WFLinkInstance != null && WFLinkInstance.Exists)
                {
                    // This flips the status rather than setting a fixed value. A suspended
                    // instance becomes Actief, and any other instance becomes Wacht. Callers
                    // therefore invoke it only when a change is due.
                    if (WFLinkInstance.IsSuspended)
                    {
                        WFLinkInstance.ItemDataRow["MARK"] = "Actief";
                    }
                    else
                    {
                        WFLinkInstance.ItemDataRow["MARK"] = "Wacht";
                    }

                    // The commit stores MARK on the link instance. Success means the commit
                    // returned without throwing.
                    WFLinkInstance.Commit();
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            
            return bSuccess;
        }

        /// <summary>Update WFLinkIstance memo with postponed details</summary>
        private void UpdateWFLinkInstanceMemo()
        {
            try
            {
                if (WFLinkInstance != null && WFLinkInstance.ItemDataRow != null)
                {
                    // The note depends on MARK after translation. WACHT adds the POSTPONEDBY text,
                    // ACTIEF adds the RESUMEDBY text, and any other status adds no note.
                    string sActivityStatus = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["MARK"]);
                    string sNote = string.Empty;

                    if (string.Compare(Application.Item.TranslateActivityStatus(sActivityStatus),
                        "WACHT", true) == 0)
                    {
                        // The %1 placeholder in the loaded string is replaced with the current
                        // user's full name.
                        sNote = Application.LoadString("POSTPONEDBY").Replace("%1", Application.User.FullName);
                    }
                    else if (string.Compare(Application.Item.TranslateActivityStatus(sActivityStatus),
                        "ACTIEF", true) == 0)
                    {
                        sNote = Application.LoadString("RESUMEDBY").Replace("%1", Application.User.FullName);
                    }

                    if (sNote.Length > 0)
                    {
                        // The current time is appended in the user's language format. The note
                        // goes on a new line only when the memo already has text.
                        sNote += " (" + DornenoDate.DateFormat(DateTime.Now, false, true, 
                            Application.User.Language, false) + ")";
                        if (WFLinkInstance.Memo.Length > 0)
                        {
                            WFLinkInstance.Memo += "\r\n" + sNote;
                        }
                        else
                        {
                            WFLinkInstance.Memo += sNote;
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

        #region Public Methods

        /// <summary>
        /// Postpone the WF Link Instance
        /// </summary>
        /// <param name="oParameters">PostponeParameters object as parameters</param>
        /// <returns>true if successful</returns>
        public bool PostPone(PostPonementParameters oParameters)
        {
            bool bSuccess = false;
            StringBuilder sb;
            DateTime dtStart;

            try
            {
                // Both keys are required. Without either one, nothing is written and false is
                // returned.
                if (WFLinkInstanceKey.Length > 0 && MainItemKey.Length > 0)
                {
                    if (DoNotAddPostponementNote)
                    {
                        WFLinkInstance.DisplayContext["DoNotAddPostponementNote"] = true;
                    }

                    // An already active postponement is closed first, with m_bRePostpone set, so
                    // that Resume leaves the activity status alone. The new row then replaces the
                    // old one.
                    if (PostponeDataRow != null) //Requstpone command used to update postponement
                    {
                        m_bRePostpone = true;
                        Resume();
                    }

                    // The start is the current time, so a re-postpone restarts the period from
                    // now.
                    dtStart = DateTime.Now;
                    sb = new StringBuilder();
                    sb.Append("INSERT INTO POSTPONEMENT (WFLINKINSTANCE_KEY, ITEM_KEY, STARTDATE, EXPECTED_ENDDATE, " +
                        "REASON, AUTORESUME, DONOTUPDATEDUEDATE) VALUES (");
                    sb.Append(Application.DataConn.SqlEncode(WFLinkInstanceKey) + ", ");
                    sb.Append(Application.DataConn.SqlEncode(MainItemKey) + ", ");
                    sb.Append(Application.DataConn.DateToSql(dtStart, false) + ", ");
                    sb.Append(Application.DataConn.DateToSql(oParameters.ExpectedEndDate, false) + ", ");
                    sb.Append(Application.DataConn.SqlEncode(oParameters.Reason) + ", ");
                    sb.Append((oParameters.AutoResume ? "1" : "0") + ", ");
                    // The boolean options are stored as 1 or 0 in the insert, in the same column
                    // order as the column list.
                    sb.Append(oParameters.DoNotUpdateDueDate ? "1" : "0");
                    sb.Append(")");

                    // The insert counts as successful only when exactly one row is affected.
                    // Without that, no status, memo or audit step runs.
                    bSuccess = (Application.DataConn.SqlExec(sb.ToString()) == 1);

                    if (bSuccess)
                    {
                        // Refetching loads the inserted row, so the DoNotUpdateDueDate read by
                        // CalculateDueDates and the audit values come from the new postponement.
                        FetchPostponement();
                        if (oParameters.ExpectedEndDate != DateTime.MinValue)
                        {
                            CalculateDueDates();
                        }
                        // DATE3 original and current versions are compared to detect a due date
                        // changed by the recalculation in memory, which forces a status update
                        // even on a re-postpone; an activity that is already suspended stays so.
                        bool dueDatesChanged = DateTime.Compare(DornenoDate.StringToDate(WFLinkInstance.ItemDataRow[DOCUMENT.FIELD_DATE3, DataRowVersion.Original]),
                            DornenoDate.StringToDate(WFLinkInstance.ItemDataRow[DOCUMENT.FIELD_DATE3, DataRowVersion.Current])) != 0;
                        // The status is set to Wacht only for an instance that is not suspended.
                        // On a re-postpone, it is changed only when the due date moved.
                        if (!WFLinkInstance.IsSuspended && (!m_bRePostpone || dueDatesChanged))
                        {
                            UpdateActivityStatus();
                        }
                        UpdateWFLinkInstanceMemo();
                    }

                    if (bSuccess && Application.Config.AuditEnabled(AuditType.atPostPoned))
                    {
                        string sTrail;
                        // REASON and EXPECTED_ENDDATE are taken from the refetched row rather than
                        // from the parameters, so the audit records the stored values.
                        sTrail = "<POSTPONED><REASON>" + DornenoGlobal.ConvertNullAndTrim(PostponeDataRow["REASON"]) + "</REASON>";
                        sTrail += "<UNTILDATE>" + DornenoGlobal.ConvertNullAndTrim(PostponeDataRow["EXPECTED_ENDDATE"]) + "</UNTILDATE></POSTPONED>";
                        Application.AuditRecord("POSTPONED", WFLinkInstanceKey, AuditType.atPostPoned, string.Empty, Index.None, sTrail, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            finally
            {
                // The finally block clears the flag even when an exception is thrown, so a later
                // direct Resume behaves normally.
                m_bRePostpone = false;
            }

            return bSuccess;
        }

        /// <summary>Resumes a postponed WFLnkInstance</summary>
        /// <returns></returns>
        public bool Resume()
        {
            bool bSuccess = false;
            StringBuilder sb;
            DateTime dtNow, dtStart;
            int iPostponedDays;

            try
            {
                if (WFLinkInstanceKey.Length > 0)
                {
                    if (DoNotAddPostponementNote)
                    {
                        WFLinkInstance.DisplayContext["DoNotAddPostponementNote"] = true;
                    }

                    dtNow = DateTime.Now;
                    // The start date comes from the active row. With no active row, this indexer
                    // access throws, and the catch returns false.
                    dtStart = DornenoGlobal.ConvertNullToDate(PostponeDataRow["STARTDATE"]);
                    // Days are counted between calendar dates, ignoring the time of day. A start
                    // on the 10th at 23:00 and a resume on the 12th at 01:00 gives 2.
                    // DONOTUPDATEDUEDATE stores 0.
                    iPostponedDays = DoNotUpdateDueDate ? 0 :
                        DornenoGlobal.ConvertNullToInt32(dtNow.Date.Subtract(dtStart.Date).TotalDays);

                    sb = new StringBuilder();
                    sb.Append("UPDATE POSTPONEMENT SET " +
                        "ENDDATE=" + Application.DataConn.DateToSql(DateTime.Now, true) + ", " +
                        "POSTPONED_DAYS = " + iPostponedDays.ToString() +
                        " WHERE WFLINKINSTANCE_KEY = " + Application.DataConn.SqlEncode(WFLinkInstanceKey) +
                        " AND ITEM_KEY = " + Application.DataConn.SqlEncode(MainItemKey) +
                        " AND ENDDATE IS NULL");

                    // The update must match both keys and an open row, and it counts as successful
                    // only when exactly one row changes.
                    bSuccess = Application.DataConn.SqlExec(sb.ToString(), Index.cnPostponementIndex1) == 1;

                    // This call runs whether or not the update succeeded. It must run before the
                    // cached row is cleared, because it reads DoNotUpdateDueDate from that row.
                    CalculateDueDates();
                    // The closed row is not kept, so a later PostPone starts a new postponement.
                    m_drPostponeDataRow = null;

                    // Only a suspended instance is flipped back to Actief, and not during a
                    // re-postpone, where PostPone handles the status itself.
                    if (WFLinkInstance.IsSuspended && !m_bRePostpone)
                    {
                        UpdateActivityStatus();
                    }
                    // Automatic resumes, which run under the id POSTPONEMENTAUTORESUME in any
                    // casing, add no memo note.
                    if (string.Compare(Application.UserNameOrAppId, "POSTPONEMENTAUTORESUME", true) != 0)
                    {
                        UpdateWFLinkInstanceMemo();
                    }

                    if (bSuccess && Application.Config.AuditEnabled(AuditType.atResume))
                    {
                        string sTrail;
                        // The trail stores the postponement's start date under RESUMEONDATE.
                        sTrail = "<RESUME><RESUMEONDATE>" + 
                            DornenoGlobal.ConvertNullAndTrim(dtStart) + "</RESUMEONDATE></RESUME>";
                        Application.AuditRecord("POSTPONED", WFLinkInstanceKey, 
                            AuditType.atResume, string.Empty, Index.None, sTrail, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bSuccess;
        }

        /// <summary>Show Resume icon?</summary>
        /// <returns>True if a postponement record can be found that has not ended yet</returns>
        public bool ShowResume()
        {
            bool showResume = false;
            try
            {
                if (WFLinkInstanceKey.Length > 0)
                {
                    // This counts only open rows for the key, so the resume icon shows exactly
                    // while a postponement is active. Any error results in false.
                    string sql = "SELECT COUNT(WFLINKINSTANCE_KEY) FROM POSTPONEMENT WHERE WFLINKINSTANCE_KEY=" + Application.DataConn.SqlEncode(WFLinkInstanceKey) + " AND ENDDATE IS NULL";
                    if (Application.DataConn.SqlFirstNum(sql, Index.cnPostponementIndex1) > 0)
                    {
                        showResume = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return showResume;
        }

        /// <summary>Calculates planned service end and legal end based on postponement record</summary>
        /// <param name="iExtendUntilDays">iExtendUntilDays</param>
        private void CalculateDueDates(int iExtendUntilDays = -1)
        {
            bool incDays = false;
            // Nothing is recalculated when the active row asks not to update due dates, or when
            // the link instance or its main item row is missing.
            if (!DoNotUpdateDueDate && this.WFLinkInstance != null && this.WFLinkInstance.MainItem != null
                && this.WFLinkInstance.MainItem.ItemDataRow != null)
            {
                // BOL5 on the main item is passed as the same flag to both the service end and the
                // legal end calculations. iExtendUntilDays is -1 unless Extend supplies a number.
                incDays = DornenoGlobal.ConvertNullToBool(this.WFLinkInstance.MainItem.ItemDataRow[DOCUMENT.FIELD_BOL5]);
                this.WFLinkInstance.MainItem.CalculatePlannedServiceEndDate(incDays, iExtendUntilDays);
                this.WFLinkInstance.MainItem.CalculatePlannedLegalEndDate(incDays, iExtendUntilDays);

                //Do not catch due date changes on the doc/zaak whilst refreshing queue position
                this.WFLinkInstance.MainItem.DisplayContext["DoNotCalculateServiceAndLegalEndDate"] = true;
                this.WFLinkInstance.MainItem.Commit();
                this.WFLinkInstance.MainItem.DisplayContext.Remove("DoNotCalculateServiceAndLegalEndDate");
                // Dropping the main item from the expiring cache makes later lookups load the
                // committed dates.
                DornenoItem.DornenoItem.RemoveIDornenoItemFromExpiringCache(this.WFLinkInstance.MainItemKey, Application);

                // The link instance and the workflow instance recalculate their due dates only
                // after the main item has been committed and evicted from the cache.
                this.WFLinkInstance.CalculateDueDate();
                this.WFLinkInstance.WorkflowInstance.CalculateDueDate();
            }
        }

        /// <summary>Extend planned service end and legal end days based on number of days entered by user</summary>
        /// <param name="iExtendUntilDays">Number of days</param>
        public void Extend(int iExtendUntilDays)
        {
            try
            {
                // Both main items are reset before the extension field is set and the dates are
                // recalculated.
                this.WFLinkInstance.MainItem.Reset();
                this.WFLinkInstance.WorkflowInstance.MainItem.Reset();
                // The extension field named in the configuration is marked with "1" on the link
                // instance row.
                this.WFLinkInstance.ItemDataRow[m_App.Config.WorkflowExtensionField] = "1";
                // The extension is applied only when the active row does not carry
                // DONOTUPDATEDUEDATE. Exceptions are traced and not rethrown.
                this.CalculateDueDates(iExtendUntilDays);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        #endregion

    }
}
