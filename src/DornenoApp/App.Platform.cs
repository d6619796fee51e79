using System;
using System.Collections.Generic;
using System.Net;
using Dorneno.DornenoApp.Msg;
using Dorneno.DornenoDoc;
using Dorneno.Search.Entities;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The services of the application that the engine reaches through <see cref="App"/>.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Kind of change an audit record tells of.
        /// </summary>
        public enum AuditType
        {
            /// <summary>The item was changed.</summary>
            Update = 0,
            /// <summary>An activity of the workflow was rolled back.</summary>
            RollbackWorkFlowActivity,
            /// <summary>A computer action found a cycle in the workflow.</summary>
            WFComputerActionEvaluationCycle,
            /// <summary>An activity was postponed.</summary>
            atPostPoned,
            /// <summary>A postponed activity was resumed.</summary>
            atResume
        }

        /// <summary>
        /// Properties of a book (container).
        /// </summary>
        public enum BookProperty
        {
            /// <summary>The items of the book are preprocessed in the background.</summary>
            BOOK_PROP_BACKGROUND_PREPROCESS
        }

        /// <summary>
        /// Whether an item may be checked out or in.
        /// </summary>
        public enum CheckInOutStatus
        {
            /// <summary>The item is not checked out and may be.</summary>
            Allowed = 0,
            /// <summary>The current user has checked the item out.</summary>
            AlreadyCheckedByCurrentUser,
            /// <summary>Another user has checked the item out.</summary>
            AlreadyCheckedByOtherUser,
            /// <summary>The item may not be checked out.</summary>
            NotAllowed
        }

        /// <summary>
        /// Type of a column of ITEM.
        /// </summary>
        public enum FieldType
        {
            /// <summary>Text (TEXT*, SUBJECT1, ...).</summary>
            Char = 0,
            /// <summary>Number (NUM*).</summary>
            Number,
            /// <summary>Date (DATE*).</summary>
            Date,
            /// <summary>Yes/no (BOL*).</summary>
            Boolean,
            /// <summary>Long text (the memo).</summary>
            Memo
        }

        private AppItem m_Item;
        private AppUserRole m_UserRole;
        private AppWorkFlow m_WorkFlow;
        private AppLock m_Lock;
        private AppBlob m_Blob;
        private MessageBus m_Bus;
        private AppEmail m_Email;
        private AppDBXML m_DBXML;
        private EditFormServiceClient m_EditFormService;
        private IExternalSearchEngineServiceClient m_ExternalSearchEngineServiceClient;
        private PerformanceCounters m_Performance;
        private readonly List<string> m_lstItemDeleted = new List<string>();

        /// <summary>
        /// Item services: queries and updates on ITEM and ITEMREL.
        /// </summary>
        public IAppItem Item
        {
            get { return m_Item ?? (m_Item = new AppItem(this)); }
        }

        /// <summary>
        /// The user the application works for.
        /// </summary>
        public DornenoUser User { get; set; }

        /// <summary>
        /// User role services.
        /// </summary>
        public IAppUserRole UserRole
        {
            get { return m_UserRole ?? (m_UserRole = new AppUserRole(this)); }
        }

        /// <summary>
        /// Workflow services.
        /// </summary>
        public IAppWorkFlow WorkFlow
        {
            get
            {
                if (m_WorkFlow == null)
                {
                    m_WorkFlow = new AppWorkFlow();
                    m_WorkFlow.Init(this);
                }
                return m_WorkFlow;
            }
        }

        /// <summary>
        /// Locks, sequences and counts.
        /// </summary>
        public IAppLock Lock
        {
            get { return m_Lock ?? (m_Lock = new AppLock(this)); }
        }

        /// <summary>
        /// File (blob) services.
        /// </summary>
        public IAppBlob Blob
        {
            get { return m_Blob ?? (m_Blob = new AppBlob(this)); }
        }

        /// <summary>
        /// The message bus that delivers notifications.
        /// </summary>
        public IAppBus Bus
        {
            get { return m_Bus ?? (m_Bus = new MessageBus(this)); }
        }

        /// <summary>
        /// Mail services.
        /// </summary>
        public IAppEmail Email
        {
            get { return m_Email ?? (m_Email = new AppEmail(this)); }
        }

        /// <summary>
        /// XML queries on items.
        /// </summary>
        public IAppDBXML DBXML
        {
            get { return m_DBXML ?? (m_DBXML = new AppDBXML(this)); }
        }

        /// <summary>
        /// Handles activities as the edit form would.
        /// </summary>
        public EditFormServiceClient EditFormService
        {
            get { return m_EditFormService ?? (m_EditFormService = new EditFormServiceClient(this)); }
        }

        /// <summary>
        /// Client of the external search engine that indexes the activities.
        /// </summary>
        public IExternalSearchEngineServiceClient ExternalSearchEngineServiceClient
        {
            get { return m_ExternalSearchEngineServiceClient ?? (m_ExternalSearchEngineServiceClient = new Search.ExternalSearchEngineServiceClient(this)); }
        }

        /// <summary>
        /// Performance counters.
        /// </summary>
        public PerformanceCounters Performance
        {
            get { return m_Performance ?? (m_Performance = new PerformanceCounters(this)); }
        }

        /// <summary>
        /// True when this application is the administration application.
        /// </summary>
        public bool IsAdminApp { get; set; }

        /// <summary>
        /// Keys of the items deleted in this application whose removal from the search index is
        /// postponed.
        /// </summary>
        public List<string> ItemDeleted
        {
            get { return m_lstItemDeleted; }
        }

        /// <summary>
        /// Item types (a '|' list with '|' at both ends) whose items can hold a file; the host may
        /// set others.
        /// </summary>
        public string FileMainItemTypes { get; set; } = "|DOCUMENT|FOLDER|";

        /// <summary>
        /// Item types (a '|' list with '|' at both ends) that workflows can be linked to; the host
        /// may set others.
        /// </summary>
        public string WorkflowMainItemTypes { get; set; } = "|ADDRESS|DOCUMENT|FOLDER|";

        /// <summary>
        /// The name of the current user, or the <see cref="AppId"/> when the application works
        /// without a user (for example in a background process).
        /// </summary>
        public string UserNameOrAppId
        {
            get { return string.IsNullOrEmpty(User?.UserName) ? AppId : User.UserName; }
        }

        /// <summary>
        /// Type of a column of ITEM.
        /// </summary>
        public static FieldType ItemFieldType(string sField)
        {
            return DornenoField.ColumnFieldType(sField);
        }

        /// <summary>
        /// A new, empty item of a type, bound to this application.
        /// </summary>
        public DornenoItem.DornenoItem GetItemOfType(string sItemType)
        {
            DornenoItem.DornenoItem diItem = (DornenoItem.DornenoItem)DornenoItem.DornenoItem.GetIDornenoItemFromType(sItemType);
            diItem.Application = this;
            return diItem;
        }

        /// <summary>
        /// Writes an audit record on an item (a row of AUDITTRAIL) when Config.AuditEnabled allows
        /// its type. sTable names what the key belongs to, sField the changed field, if any; sTrail
        /// holds the details; sUserName overrides the current user. Records are always written at
        /// once, whatever bImmediate asks.
        /// </summary>
        public void AuditRecord(string sTable, string sItemKey, AuditType eAuditType, string sField, Db.Index eIndex, string sTrail, bool bImmediate = false, string sUserName = null)
        {
            if (Config.AuditEnabled(eAuditType))
            {
                DataConn.SqlExec("INSERT INTO AUDITTRAIL (TABLENAME, ITEM_KEY, AUDITTYPE, FIELDNAME, TRAIL, USERNAME, AUDIT_DATE) VALUES (@table, @key, @type, @field, @trail, @user, @date)",
                    Db.Index.A1_IX, "@table", sTable, "@key", sItemKey, "@type", eAuditType.ToString(), "@field", sField, "@trail", sTrail,
                    "@user", string.IsNullOrEmpty(sUserName) ? UserNameOrAppId : sUserName, "@date", DateTime.Now);
            }
        }

        /// <summary>
        /// True when sWFCrc is the CRC of the workflow XML sWFXml for the licensed company.
        /// </summary>
        public bool ValidCRC(string sWFXml, string sWFCrc)
        {
            if (string.IsNullOrEmpty(sWFXml) || string.IsNullOrEmpty(sWFCrc))
            {
                return false;
            }
            // As the export writes it: the CRC as an int, in hexadecimal.
            int iCrc = (int)DornenoGlobal.XMLCrc32(sWFXml, Config.License.CompanyName);
            return string.Compare(string.Format("{0:X2}", iCrc), sWFCrc, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Marks the cached notification count of a user or user role as outdated: drops
        /// NOTIFICATIONCOUNT_&lt;NAME&gt; (the name in upper case) from the expiring cache.
        /// </summary>
        public void UpdateNotificationCountCacheKey(string sUserNameOrRoleName)
        {
            Cache.ExpiringCache.Remove("NOTIFICATIONCOUNT_" + sUserNameOrRoleName.ToUpperInvariant());
        }

        /// <summary>
        /// True when the host name is an IP address.
        /// </summary>
        public bool IsIPAddress(string sServiceHost)
        {
            IPAddress ipAddress;
            return !string.IsNullOrEmpty(sServiceHost) && IPAddress.TryParse(sServiceHost, out ipAddress);
        }
    }
}
