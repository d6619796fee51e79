using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A user of the application: a USRINFO item (IT_PARENT_KEY 'USERMENU'). Its columns:
    /// TEXT7 = user (login) name, TEXT8 = alternate user name, TEXT1 = language ('EN' or 'NL';
    /// empty: Config.DefaultLanguage), TEXT2 = the user names of the user's delegates (';' list),
    /// TEXT9 = rights (';' list of the names of <see cref="DornenoActionButtonRights"/> and
    /// <see cref="DornenoBulkActionRights"/> values, "RollbackWorkflow" and "ApplicationAdmin"),
    /// FIRSTNAME, PREFIX, SURNAME = the name parts (full name: "FIRSTNAME PREFIX SURNAME"),
    /// EMAIL1 = mail address, BOL1 = account locked, BOL2 = administrator, BOL3 = receives the
    /// mails of new activities. A user is member of a user role through ITEMREL
    /// (role → user, RELTYPE_KEY 'USRROLEMEMBER').
    /// The 18-character key of a user or user role name (<see cref="ToUserKey18"/>) is the first
    /// 18 hex digits of the MD5 of the name without illegal characters, in upper case.
    /// </summary>
    public class DornenoUser
    {
        /// <summary>
        /// Rights on the action buttons of an activity.
        /// </summary>
        public enum DornenoActionButtonRights
        {
            /// <summary>Handle workflow actions.</summary>
            ERightWorkflowAction = 0,
            /// <summary>Cancel an activity.</summary>
            CancelActivity,
            /// <summary>Change the handler of an activity.</summary>
            ActionButtonRight_ChangeActionHandler
        }

        /// <summary>
        /// Rights on the bulk actions on activities.
        /// </summary>
        public enum DornenoBulkActionRights
        {
            /// <summary>Handle any activity in bulk.</summary>
            WorkFlowAll = 0,
            /// <summary>Handle one's own activities in bulk.</summary>
            WorkFlowUserAction
        }

        private const string C_USER_COLUMNS = "ITEM_KEY, TEXT1, TEXT2, TEXT7, TEXT8, TEXT9, FIRSTNAME, PREFIX, SURNAME, EMAIL1, BOL1, BOL2, BOL3";
        private const string C_FULLNAME_SQL = "CONCAT_WS(' ', NULLIF(TRIM(FIRSTNAME), ''), NULLIF(TRIM(PREFIX), ''), NULLIF(TRIM(SURNAME), ''))";
        private const string C_NOT_LOCKED_SQL = " AND (BOL1 IS NULL OR BOL1 = 0)";

        private App m_App;
        private string m_sUserName;
        private DataRow m_drUser;

        /// <summary>
        /// Creates the user of a user name and loads the user's USRINFO item.
        /// </summary>
        public DornenoUser(App app, string sUserName)
        {
            m_App = app;
            m_sUserName = sUserName ?? string.Empty;
            if (m_sUserName.Length > 0)
            {
                m_drUser = app.DataConn.SqlFirstRow("SELECT " + C_USER_COLUMNS + " FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND TEXT7=@user AND ITEM_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@user", m_sUserName);
            }
        }

        /// <summary>
        /// The user name (login name).
        /// </summary>
        public string UserName
        {
            get { return m_sUserName; }
        }

        /// <summary>
        /// The alternate user name of the user.
        /// </summary>
        public string AlternateUserName
        {
            get { return Field("TEXT8"); }
        }

        /// <summary>
        /// The full name of the user; the user name when the user has no USRINFO item.
        /// </summary>
        public string FullName
        {
            get { return m_drUser == null ? m_sUserName : GetFullNameFromDataRow(m_App, m_drUser); }
        }

        /// <summary>
        /// The mail address of the user.
        /// </summary>
        public string EmailAddress
        {
            get { return Field("EMAIL1"); }
        }

        /// <summary>
        /// The language of the user ("NL" or "EN"); Config.DefaultLanguage when the user has none.
        /// </summary>
        public string Language
        {
            get
            {
                string sLanguage = Field("TEXT1").ToUpperInvariant();
                return sLanguage.Length > 0 ? sLanguage : m_App.Config.DefaultLanguage;
            }
        }

        /// <summary>
        /// Key of the USRINFO item of the user; empty when there is none.
        /// </summary>
        public string UserItemKey
        {
            get { return Field("ITEM_KEY"); }
        }

        /// <summary>
        /// The 18-character key form of the user name, as used in action book keys.
        /// </summary>
        public string UserKey18
        {
            get { return ToUserKey18(UserName); }
        }

        /// <summary>
        /// The user may change the handlers of activities: the administrators may.
        /// </summary>
        public bool MayChangeHandlers
        {
            get { return IsAdminUser(true); }
        }

        /// <summary>
        /// True when the user is an administrator (BOL2); bIncludeApplicationAdmin counts the
        /// users with the right "ApplicationAdmin" too.
        /// </summary>
        public bool IsAdminUser(bool bIncludeApplicationAdmin)
        {
            return DornenoGlobal.ConvertNullToBool(Field("BOL2")) || (bIncludeApplicationAdmin && HasRight("ApplicationAdmin"));
        }

        /// <summary>
        /// True when the account of the user is locked (BOL1).
        /// </summary>
        public bool IsAccountLocked()
        {
            return DornenoGlobal.ConvertNullToBool(Field("BOL1"));
        }

        /// <summary>
        /// True when the user has the action button right, or is an administrator.
        /// </summary>
        public bool CheckActionButtonRight(DornenoActionButtonRights eRight)
        {
            return IsAdminUser(true) || HasRight(eRight.ToString());
        }

        /// <summary>
        /// True when the user has the bulk action right, or is an administrator.
        /// </summary>
        public bool CheckBulkActionRight(DornenoBulkActionRights eRight)
        {
            return IsAdminUser(true) || HasRight(eRight.ToString());
        }

        /// <summary>
        /// True when the user may roll back workflows (the right "RollbackWorkflow"), or is an
        /// administrator; the right holds for every activity.
        /// </summary>
        public bool CanRollbackWorkflow(IDornenoItemWFLinkInstance wfLinkInstance = null)
        {
            return IsAdminUser(true) || HasRight("RollbackWorkflow");
        }

        /// <summary>
        /// True when the user is a delegate of the handler: the handler's delegates (TEXT2) hold the
        /// user's name or alternate name.
        /// </summary>
        public bool IsDelegateFor(string sHandlerUserName)
        {
            return IsDelegateIn(m_App.DataConn.SqlFirstString("SELECT TEXT2 FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND TEXT7=@user AND ITEM_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@user", sHandlerUserName ?? string.Empty));
        }

        /// <summary>
        /// True when the user is a delegate of a member of the user role.
        /// </summary>
        public bool IsDelegateForUserRole(string sUserRoleKey)
        {
            foreach (DataRow drMember in DornenoUserRole.GetRoleMembers(m_App, sUserRoleKey, null, false).Rows)
            {
                if (IsDelegateIn(DornenoGlobal.ConvertNullAndTrim(drMember["TEXT2"])))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the user is a member of the user role. The key may also be an action book key
        /// of the role (AB_&lt;type&gt;_&lt;key18&gt;), as the activity's display context holds.
        /// </summary>
        public bool LinkedWithUserRole(string sUserRoleKey)
        {
            if (sUserRoleKey.StartsWith("AB_"))
            {
                sUserRoleKey = DornenoUserRole.GetUserRoleKeyFromName(m_App.UserRole.FromUserRoleKey18(sUserRoleKey.Substring(sUserRoleKey.LastIndexOf('_') + 1)), m_App, false);
            }
            return UserItemKey.Length > 0 && sUserRoleKey.Length > 0 && m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY=@parent"
                + " AND CHILD_KEY=@child AND RELTYPE_KEY='USRROLEMEMBER' AND ITEMREL_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@parent", sUserRoleKey, "@child", UserItemKey) > 0;
        }

        /// <summary>
        /// Item key of the user of a full name; empty when there is none. bAllowLockedUser finds
        /// locked users too.
        /// </summary>
        public string ItemKeyFromFullName(string sUserOrUserRoleName, bool bAllowLockedUser = false)
        {
            return DornenoGlobal.ConvertNullAndTrim(FindUserByFullName(m_App, sUserOrUserRoleName, bAllowLockedUser)?["ITEM_KEY"]);
        }

        /// <summary>
        /// User name of a USRINFO item; empty when there is none.
        /// </summary>
        public string UserNameFromItemKey(string sUserItemKey)
        {
            if (string.IsNullOrEmpty(sUserItemKey))
            {
                return string.Empty;
            }
            return m_App.DataConn.SqlFirstString("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY=@key AND ITEMTYPE_KEY='USRINFO'", DornenoApp.Db.Index.A1_IX, "@key", sUserItemKey);
        }

        /// <summary>
        /// User name of an 18-character user key; empty when there is none. bIncludeLocked finds
        /// locked users too.
        /// </summary>
        public string FromUserKey18(string sUserKey18, bool bIncludeLocked = false)
        {
            string sQuery = "SELECT TEXT7 FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND TEXT7 IS NOT NULL AND ITEM_DELETED IS NULL" + (bIncludeLocked ? string.Empty : C_NOT_LOCKED_SQL);
            foreach (DataRow drUser in m_App.DataConn.GetDataTable(sQuery, DornenoApp.Db.Index.A1_IX, "ITEM").Rows)
            {
                string sName = DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]);
                if (string.Compare(ToUserKey18(sName), sUserKey18, true) == 0)
                {
                    return sName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The user of a login name: the user whose user name or alternate user name it is (a user
        /// of that name without a USRINFO item when there is none).
        /// </summary>
        public DornenoUser FromLoginName(string sLoginName)
        {
            string sUserName = m_App.DataConn.SqlFirstString("SELECT TEXT7 FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL AND (TEXT7=@login OR TEXT8=@login)", DornenoApp.Db.Index.A1_IX, "@login", sLoginName);
            return new DornenoUser(m_App, sUserName.Length > 0 ? sUserName : sLoginName);
        }

        /// <summary>
        /// Stores a variable of the user in the application's memory.
        /// </summary>
        public void SetUserVar(string sName, string sValue)
        {
            m_App.Cache.InMemoryCache["USERVAR|" + UserName.ToUpperInvariant() + "|" + sName] = sValue;
        }

        /// <summary>
        /// The value of ITEM_APPLIES_TO in the form the user's items store it: the user name; a
        /// user's full name is turned into that user's name, other values stay as they are.
        /// </summary>
        public string NormalizeItemAppliesToValue(string sValue)
        {
            DataRow drUser = FindUserByFullName(m_App, sValue, true);
            return drUser == null ? sValue : DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]);
        }

        /// <summary>
        /// The 18-character key form of a user (or user role) name, as used in action book keys:
        /// the first 18 hex digits of the MD5 of the name without illegal characters, in upper
        /// case; empty for an empty name.
        /// </summary>
        public static string ToUserKey18(string sUserName)
        {
            string sName = DornenoUserRole.ReplaceIllegalCharacters(sUserName ?? string.Empty, string.Empty).Trim().ToUpperInvariant();
            if (sName.Length == 0)
            {
                return string.Empty;
            }
            using (MD5 md5 = MD5.Create())
            {
                byte[] bHash = md5.ComputeHash(Encoding.UTF8.GetBytes(sName));
                return BitConverter.ToString(bHash).Replace("-", string.Empty).Substring(0, 18);
            }
        }

        /// <summary>
        /// All users of the application (locked users too), in Config.UserSortOrder.
        /// </summary>
        public static DataTable GetAllUserList(App app)
        {
            return app.DataConn.GetDataTable("SELECT " + C_USER_COLUMNS + " FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL ORDER BY " + app.Config.UserSortOrder, DornenoApp.Db.Index.A1_IX, "ITEM");
        }

        /// <summary>
        /// The full name of the user of a USRINFO row: "FIRSTNAME PREFIX SURNAME" without the empty
        /// parts. The code asks for the first name first only (sNameOrder null or "FIRSTNAME").
        /// </summary>
        public static string GetFullNameFromDataRow(App app, DataRow drUser, string sNameOrder = null)
        {
            StringBuilder sbFullName = new StringBuilder();
            foreach (string sColumn in new[] { "FIRSTNAME", "PREFIX", "SURNAME" })
            {
                string sPart = drUser.Table.Columns.Contains(sColumn) ? DornenoGlobal.ConvertNullAndTrim(drUser[sColumn]) : string.Empty;
                if (sPart.Length > 0)
                {
                    sbFullName.Append(sbFullName.Length > 0 ? " " : string.Empty).Append(sPart);
                }
            }
            return sbFullName.ToString();
        }

        /// <summary>
        /// The user of a full name, or null.
        /// </summary>
        public static DornenoUser GetUserFromFullName(string sFullName, App application)
        {
            DataRow drUser = FindUserByFullName(application, sFullName, false);
            return drUser == null ? null : new DornenoUser(application, DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]));
        }

        /// <summary>
        /// The USRINFO row (ITEM_KEY, TEXT7) of a full name, or null; bAllowLockedUser finds locked
        /// users too.
        /// </summary>
        private static DataRow FindUserByFullName(App app, string sFullName, bool bAllowLockedUser)
        {
            if (string.IsNullOrWhiteSpace(sFullName))
            {
                return null;
            }
            return app.DataConn.SqlFirstRow("SELECT ITEM_KEY, TEXT7 FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL AND " + C_FULLNAME_SQL + "=@name"
                + (bAllowLockedUser ? string.Empty : C_NOT_LOCKED_SQL), DornenoApp.Db.Index.A1_IX, "@name", sFullName.Trim());
        }

        /// <summary>
        /// The value of a column of the user's USRINFO row; empty when the user has none.
        /// </summary>
        private string Field(string sColumn)
        {
            return m_drUser == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(m_drUser[sColumn]);
        }

        /// <summary>
        /// True when the user's rights (TEXT9) hold the right of that name.
        /// </summary>
        private bool HasRight(string sRight)
        {
            return Array.Exists(Field("TEXT9").Split(';'), s => string.Compare(s.Trim(), sRight, true) == 0);
        }

        /// <summary>
        /// True when a delegates list (';' list of user names) holds the user's name or alternate
        /// name.
        /// </summary>
        private bool IsDelegateIn(string sDelegates)
        {
            return Array.Exists(sDelegates.Split(';'), s => s.Trim().Length > 0 && (string.Compare(s.Trim(), UserName, true) == 0 || string.Compare(s.Trim(), AlternateUserName, true) == 0));
        }
    }
}
