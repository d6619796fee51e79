using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The settings of the application that the engine reads.
    /// </summary>
    public partial class Config
    {
        private bool? m_bDisableAutomaticWorkflow;
        private bool? m_bDisableItemEvents;
        private bool? m_bDisableWriteFTIndex;
        private bool m_bAuditingSuspended;
        private LicenseInfo m_License;
        private Db.IDornenoDataConn m_GlobalVarConn;

        /// <summary>
        /// True in the JoinNow edition, which starts every workflow asynchronously.
        /// </summary>
        public static bool IsJoinNow { get; set; }

        #region Site and folders

        /// <summary>
        /// Root URL of the web application (ASPX site).
        /// </summary>
        public string AspxSite => GetSetting("AspxSite", "http://127.0.0.1/dorneno/");

        /// <summary>
        /// Base URL of the pages that mails link to.
        /// </summary>
        public string BaseUrl => GetSetting("BaseUrl", AspxSite);

        /// <summary>
        /// Root URL of the computer actions given by a relative URL; empty to use
        /// <see cref="AspxSite"/>.
        /// </summary>
        public string ComputerActionRootUrl => GetSetting("ComputerActionRootUrl", string.Empty);

        /// <summary>
        /// Folder of the templates of the application (the decision-making templates are in its
        /// "decisions" subfolder).
        /// </summary>
        public string DotRoot => GetSetting("DotRoot", "templates");

        /// <summary>
        /// Folder for temporary files.
        /// </summary>
        public string TempPath => GetSetting("TempPath", System.IO.Path.GetTempPath());

        /// <summary>
        /// Folder of the intermediate files of decision-making PDFs; %TEMP% stands for
        /// <see cref="TempPath"/>.
        /// </summary>
        public string DMIntermediateFilesFolder => GetSetting("DMIntermediateFilesFolder", "%TEMP%");

        /// <summary>
        /// Folder of the file store, where the files of the BLOB items are (relative to the
        /// settings folder).
        /// </summary>
        public string BlobFolder => Path.GetFullPath(Path.Combine(SettingsFolder, GetSetting("BlobFolder", "files")));

        /// <summary>
        /// URL of the PDF conversion server: it is posted a file and answers with the file as PDF.
        /// </summary>
        public string PdfConversionUrl => GetSetting("PdfConversionUrl", "http://127.0.0.1:8095/DornenoPDFConversion/");

        /// <summary>
        /// Keep the intermediate files of decision-making PDFs.
        /// </summary>
        public bool DMKeepIntermediateFiles => GetBoolSetting("DMKeepIntermediateFiles", false);

        /// <summary>
        /// The languages of the application, a '|' list.
        /// </summary>
        public string Languages => GetSetting("Languages", "NL|EN");

        /// <summary>
        /// ORDER BY clause of lists of users.
        /// </summary>
        public string UserSortOrder => GetSetting("UserSortOrder", "SURNAME, FIRSTNAME");

        /// <summary>
        /// Measure and trace the time of the engine's steps.
        /// </summary>
        public bool IsProfiling => GetBoolSetting("IsProfiling", false);

        #endregion

        #region Workflow

        /// <summary>
        /// Workflows are used (instead of activity definitions).
        /// </summary>
        public bool UseWorkflow => GetBoolSetting("UseWorkflow", true);

        /// <summary>
        /// The MARK field holds the status of an item.
        /// </summary>
        public bool UseMark => GetBoolSetting("UseMark", true);

        /// <summary>
        /// Rights on workflows decide who may see them.
        /// </summary>
        public bool UseRightsOnWorkflows => GetBoolSetting("UseRightsOnWorkflows", false);

        /// <summary>
        /// A workflow is validated before it is linked to an item.
        /// </summary>
        public bool ValidateWorkflowWhileLinking => GetBoolSetting("ValidateWorkflowWhileLinking", false);

        /// <summary>
        /// The total time of a workflow is recalculated when it is linked to an item.
        /// </summary>
        public bool RecalculateWorkflowTotalTimeWhenLinking => GetBoolSetting("RecalculateWorkflowTotalTimeWhenLinking", false);

        /// <summary>
        /// No workflow is started automatically (for example while items are imported).
        /// </summary>
        public bool DisableAutomaticWorkflow
        {
            get { return m_bDisableAutomaticWorkflow ?? GetBoolSetting("DisableAutomaticWorkflow", false); }
            set { m_bDisableAutomaticWorkflow = value; }
        }

        /// <summary>
        /// Item events are not raised.
        /// </summary>
        public bool DisableItemEvents
        {
            get { return m_bDisableItemEvents ?? GetBoolSetting("DisableItemEvents", false); }
            set { m_bDisableItemEvents = value; }
        }

        /// <summary>
        /// The full-text index is not written.
        /// </summary>
        public bool DisableWriteFTIndex
        {
            get { return m_bDisableWriteFTIndex ?? GetBoolSetting("DisableWriteFTIndex", false); }
            set { m_bDisableWriteFTIndex = value; }
        }

        /// <summary>
        /// Completing an activity of a workflow that was unlinked from its item handles its open
        /// activities.
        /// </summary>
        public bool HandleActivityWithUnlinkWorkflow => GetBoolSetting("HandleActivityWithUnlinkWorkflow", false);

        /// <summary>
        /// The macros of a workflow instance are updated after it is completed.
        /// </summary>
        public bool UpdateCompletedWFMacros => GetBoolSetting("UpdateCompletedWFMacros", false);

        /// <summary>
        /// A forwarded activity is kept in the forwarded-actions book.
        /// </summary>
        public bool StoreForwardedActions => GetBoolSetting("StoreForwardedActions", false);

        /// <summary>
        /// An activity assigned to a user role may not be forwarded to a user.
        /// </summary>
        public bool DoNotAllowForwardActionFromUserroleToUser => GetBoolSetting("DoNotAllowForwardActionFromUserroleToUser", false);

        /// <summary>
        /// The "assigned to" field of an activity may be edited.
        /// </summary>
        public bool WFAllowToEditAssignedTo => GetBoolSetting("WFAllowToEditAssignedTo", false);

        /// <summary>
        /// Field of a link instance that holds its delay (acceleration) in days; empty when not
        /// used.
        /// </summary>
        public string WorkflowDelayField => GetSetting("WorkflowDelayField", string.Empty);

        /// <summary>
        /// Field of a link instance that marks that the case was extended.
        /// </summary>
        public string WorkflowExtensionField => GetSetting("WorkflowExtensionField", "BOL5");

        /// <summary>
        /// Shortest period of a wait point in minutes.
        /// </summary>
        public int MinimumWaitLinkPeriodInMinutes => GetIntSetting("MinimumWaitLinkPeriodInMinutes", 0);

        /// <summary>
        /// Wait points are checked less often.
        /// </summary>
        public bool ReduceWaitlinkMonitorLoad => GetBoolSetting("ReduceWaitlinkMonitorLoad", false);

        /// <summary>
        /// Case types shared with contracting partners are present.
        /// </summary>
        public bool SharedCaseTypesPresent => GetBoolSetting("SharedCaseTypesPresent", false);

        /// <summary>
        /// Customer id of the ZTC (case type catalogue).
        /// </summary>
        public string ZtcCustomerId => GetSetting("ZtcCustomerId", string.Empty);

        #endregion

        #region Notifications, mail and search

        /// <summary>
        /// Notifications are sent.
        /// </summary>
        public bool EnableNotifications => GetBoolSetting("EnableNotifications", true);

        /// <summary>
        /// The mail service is off.
        /// </summary>
        public bool EmailServiceIsDisabled => GetBoolSetting("EmailServiceIsDisabled", false);

        /// <summary>
        /// Documents may be sent digitally.
        /// </summary>
        public bool DigitallySendEnabled => GetBoolSetting("DigitallySendEnabled", false);

        /// <summary>
        /// Address of the program's own mailbox, the sender of its mails.
        /// </summary>
        public string MailBoxAddress => GetSetting("MailBoxAddress", "dorneno@localhost");

        /// <summary>
        /// Folder (relative to the settings folder) that mails are written to as .eml files
        /// instead of being sent to <see cref="SmtpServer"/>; empty to send them.
        /// </summary>
        public string MailPickupFolder => GetSetting("MailPickupFolder", string.Empty).Length == 0 ? string.Empty : Path.GetFullPath(Path.Combine(SettingsFolder, GetSetting("MailPickupFolder", string.Empty)));

        /// <summary>
        /// SMTP server that mails are sent through.
        /// </summary>
        public string SmtpServer => GetSetting("SmtpServer", "127.0.0.1");

        /// <summary>
        /// Port of <see cref="SmtpServer"/>.
        /// </summary>
        public int SmtpPort => GetIntSetting("SmtpPort", 25);

        /// <summary>
        /// Activities are indexed by the external search engine.
        /// </summary>
        public bool UseExternalSearchEngine => GetBoolSetting("UseExternalSearchEngine", false);

        /// <summary>
        /// An external search engine is configured.
        /// </summary>
        public bool ExternalSearchEngineConfigured => GetBoolSetting("ExternalSearchEngineConfigured", UseExternalSearchEngine);

        /// <summary>
        /// Removing deleted activities from the search index is postponed.
        /// </summary>
        public bool SearchPostponeIndexDeletion => GetBoolSetting("SearchPostponeIndexDeletion", false);

        /// <summary>
        /// The requests to index activities are traced.
        /// </summary>
        public bool LogActivitiesIndexRequests => GetBoolSetting("LogActivitiesIndexRequests", false);

        #endregion

        #region Decision making

        /// <summary>
        /// Field of a feedback activity that tells whether the proposal may be edited.
        /// </summary>
        public string AllowEditProposalField => GetSetting("AllowEditProposalField", "BOL4");

        /// <summary>
        /// Files of a decision-making document are locked.
        /// </summary>
        public bool EnableFileLocking => GetBoolSetting("EnableFileLocking", false);

        /// <summary>
        /// The files of a decision-making document stay locked after the final outcome.
        /// </summary>
        public bool KeepDecisionmakingFilesLocked => GetBoolSetting("KeepDecisionmakingFilesLocked", false);

        /// <summary>
        /// The final PDF of the concept is saved separately.
        /// </summary>
        public bool SaveConceptFinalPdfSeparate => GetBoolSetting("SaveConceptFinalPdfSeparate", false);

        /// <summary>
        /// Decision-making PDFs use the default font of the HTML editor.
        /// </summary>
        public bool UseDefaultFontOfHtmlEditorForDecisionMakingPDF => GetBoolSetting("UseDefaultFontOfHtmlEditorForDecisionMakingPDF", false);

        /// <summary>
        /// Default font of the HTML (Quill) editor.
        /// </summary>
        public string QuillDefaultFont => GetSetting("QuillDefaultFont", "Arial");

        /// <summary>
        /// Default font size of the HTML (Quill) editor.
        /// </summary>
        public string QuillDefaultFontSize => GetSetting("QuillDefaultFontSize", "10pt");

        /// <summary>
        /// CSS border of the table cells of the HTML (Quill) editor; empty for none.
        /// </summary>
        public string QuillTableGridlineStyle => GetSetting("QuillTableGridlineStyle", string.Empty);

        /// <summary>
        /// The chapters of a decision-making document, a '|' list ending in '|' (for example
        /// "Inleiding|Standpunt|Ondertekening|"): the values (SUBJECT1, in their order, not
        /// disabled) of the table that is the chapter set of the document's book (its key in TEXT3
        /// of the book); empty when the book names none.
        /// </summary>
        public string GetChapters(IDornenoItemDocument diDocument)
        {
            string sChapters = string.Empty;
            try
            {
                if (diDocument != null && diDocument.Container != null && diDocument.Container.ChapterSetId.Length > 0)
                {
                    Db.IDornenoDataConn conn = diDocument.Application.DataConn;
                    DataTable dtChapters = conn.GetDataTable("SELECT SUBJECT1 FROM ITEM WHERE IT_PARENT_KEY=@parent AND ITEMTYPE_KEY=@type"
                        + " AND ITEM_DELETED IS NULL AND (BOL1 IS NULL OR BOL1=0) ORDER BY IT_SEQUENCE, SUBJECT1", Db.Index.ItemITParentKeyNumeric, "ITEM",
                        "@parent", diDocument.Container.ChapterSetId, "@type", DornenoItemTable.C_VALUE_TYPE);
                    foreach (DataRow drChapter in dtChapters.Rows)
                    {
                        sChapters += Convert.ToString(drChapter["SUBJECT1"], CultureInfo.InvariantCulture).Trim() + "|";
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            return sChapters;
        }

        /// <summary>
        /// Key of the global memo that holds the default text of a chapter (sChapterName, such as
        /// "DEFAULTTEXTInleiding") of a chapter set: "ZTCCHAPTERS|&lt;unit&gt;|&lt;set&gt;|&lt;name&gt;" of the
        /// organisational unit when that memo exists, else the one of all units
        /// ("ZTCCHAPTERS||&lt;set&gt;|&lt;name&gt;").
        /// </summary>
        public string GetZTCChaptersMemoKey(string sOrganizationalUnitId, string sChapterSetId, string sChapterName)
        {
            string sMemoKey = "ZTCCHAPTERS|" + (sOrganizationalUnitId ?? string.Empty) + "|" + (sChapterSetId ?? string.Empty) + "|" + sChapterName;
            if (string.IsNullOrEmpty(sOrganizationalUnitId)
                || GlobalVarConn.SqlFirstNum("SELECT COUNT(*) FROM GLOBALMEMO WHERE MEMO_KEY=@key", Db.Index.A1_IX, "@key", sMemoKey) > 0)
            {
                return sMemoKey;
            }
            return "ZTCCHAPTERS||" + (sChapterSetId ?? string.Empty) + "|" + sChapterName;
        }

        /// <summary>
        /// Text of a global memo (a row of GLOBALMEMO); bXmlEncoded asks for it XML-encoded; empty
        /// when there is none.
        /// </summary>
        public string GetGlobalMemo(string sMemoKey, bool bXmlEncoded)
        {
            string sMemo = GlobalVarConn.SqlFirstString("SELECT MEMO FROM GLOBALMEMO WHERE MEMO_KEY=@key", Db.Index.A1_IX, "@key", sMemoKey ?? string.Empty);
            return bXmlEncoded ? DornenoDoc.DornenoGlobal.XmlEncode(sMemo) : sMemo;
        }

        /// <summary>
        /// Key of the user role of the secretary of decision-making documents: the role (USRROLE)
        /// that the setting ZTCSecretaryRole names; empty when it is not set or there is no such
        /// role.
        /// </summary>
        public string ZTCSecretaryRole(IDornenoItemDocument diDocument)
        {
            return RoleKeyOfSetting("ZTCSecretaryRole", diDocument);
        }

        /// <summary>
        /// Key of the user role of the process meeting of decision-making documents: the role
        /// (USRROLE) that the setting ZTCProcessMeetingRole names; empty when it is not set or
        /// there is no such role.
        /// </summary>
        public string ZTCProcessMeetingRole(IDornenoItemDocument diDocument)
        {
            return RoleKeyOfSetting("ZTCProcessMeetingRole", diDocument);
        }

        /// <summary>
        /// Key of the user role whose name a setting holds; empty when there is none.
        /// </summary>
        private string RoleKeyOfSetting(string sSetting, IDornenoItemDocument diDocument)
        {
            string sRoleName = GetSetting(sSetting, string.Empty);
            if (sRoleName.Length == 0 || diDocument == null || diDocument.Application == null)
            {
                return string.Empty;
            }
            return DornenoDoc.DornenoUserRole.GetUserRoleKeyFromName(sRoleName, diDocument.Application, false);
        }

        #endregion

        #region Global variables, licence and audit

        /// <summary>
        /// Value of a global variable of the application; sDefault when it is not set.
        /// </summary>
        public string GetGlobalVar(string sGlobalVar, string sDefault)
        {
            DataRow drVar = GlobalVarConn.SqlFirstRow("SELECT VARVALUE FROM GLOBALVAR WHERE VARNAME=@name", Db.Index.A1_IX, "@name", sGlobalVar);
            return drVar == null ? sDefault : Convert.ToString(drVar["VARVALUE"], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets a global variable of the application (a row of GLOBALVAR).
        /// </summary>
        public void SetGlobalVar(string sGlobalVar, string sValue)
        {
            GlobalVarConn.SqlExec("INSERT INTO GLOBALVAR (VARNAME, VARVALUE) VALUES (@name, @value)"
                + " ON DUPLICATE KEY UPDATE VARVALUE=VALUES(VARVALUE)", Db.Index.A1_IX, "@name", sGlobalVar, "@value", sValue);
        }

        /// <summary>
        /// The connection to the database that holds the global variables.
        /// </summary>
        private Db.IDornenoDataConn GlobalVarConn
        {
            get { return m_GlobalVarConn ?? (m_GlobalVarConn = new Db.DataConn(ConnectionString)); }
        }

        /// <summary>
        /// The licence of the program, read from the licence file (setting LicenseFile, relative to
        /// the folder of the settings file; Dorneno.license by default):
        /// &lt;license&gt;&lt;company&gt;name&lt;/company&gt;&lt;/license&gt;.
        /// </summary>
        public LicenseInfo License
        {
            get
            {
                if (m_License == null)
                {
                    XmlDocument xdLicense = new XmlDocument();
                    xdLicense.XmlResolver = null;
                    xdLicense.Load(Path.Combine(SettingsFolder, GetSetting("LicenseFile", "Dorneno.license")));
                    XmlNode xnCompany = xdLicense.SelectSingleNode("/license/company");
                    if (xnCompany == null || xnCompany.InnerText.Trim().Length == 0)
                    {
                        throw new InvalidDataException("The licence file names no company.");
                    }
                    m_License = new LicenseInfo(xnCompany.InnerText.Trim());
                }
                return m_License;
            }
        }

        /// <summary>
        /// True when audit records of that type are written.
        /// </summary>
        public bool AuditEnabled(App.AuditType eAuditType)
        {
            return !m_bAuditingSuspended && GetBoolSetting("Audit" + eAuditType, true);
        }

        /// <summary>
        /// Stops writing audit records.
        /// </summary>
        /// <returns>The auditing state before, to hand to <see cref="ResumeAuditing"/>.</returns>
        public string SuspendAuditing()
        {
            string sAuditSetting = m_bAuditingSuspended ? "1" : "0";
            m_bAuditingSuspended = true;
            return sAuditSetting;
        }

        /// <summary>
        /// Restores the auditing state that <see cref="SuspendAuditing"/> returned.
        /// </summary>
        public void ResumeAuditing(string sAuditSetting)
        {
            m_bAuditingSuspended = sAuditSetting == "1";
        }

        #endregion
    }
}
