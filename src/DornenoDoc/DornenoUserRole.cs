using System;
using System.Data;
using System.Text;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A user role: a USRROLE item (IT_PARENT_KEY 'ROLES', SUBJECT1 = name) and its members, the
    /// USRINFO items related to it through ITEMREL (PARENT_KEY = role, CHILD_KEY = user,
    /// RELTYPE_KEY 'USRROLEMEMBER').
    /// </summary>
    public class DornenoUserRole
    {
        private App m_App;
        private string m_sUserRoleKey;

        /// <summary>
        /// Creates the user role of a key.
        /// </summary>
        public DornenoUserRole(App app, string sUserRoleKey = null)
        {
            m_App = app;
            m_sUserRoleKey = sUserRoleKey;
        }

        /// <summary>
        /// The members of the user role that are not locked, in Config.UserSortOrder, as table 0
        /// (USRINFO columns); sFilter (a condition on ITEM) limits them.
        /// </summary>
        public DataSet GetUsersWithinRole(string sFilter = null)
        {
            DataSet dsUsers = new DataSet();
            dsUsers.Tables.Add(GetRoleMembers(m_App, m_sUserRoleKey, sFilter, false));
            return dsUsers;
        }

        /// <summary>
        /// True when the current user is a member of the user role of that name.
        /// </summary>
        public bool IsUserExistInCurrentRole(string sUserRoleName)
        {
            string sUserRoleKey = GetUserRoleKeyFromName(sUserRoleName, m_App, false);
            return sUserRoleKey.Length > 0 && m_App.User.LinkedWithUserRole(sUserRoleKey);
        }

        /// <summary>
        /// Creates the action books (active, waiting, assigned, handled) of the user role when they
        /// do not exist yet.
        /// </summary>
        public void CreateActionBooks()
        {
            string sUserRoleName = GetUserRoleNameFromKey(m_sUserRoleKey, m_App);
            if (sUserRoleName.Length > 0)
            {
                m_App.Item.InitActionBook("ACTIVE", "Actief", sUserRoleName, true);
                m_App.Item.InitActionBook("INACTIVE", "Wacht", sUserRoleName, true);
                m_App.Item.InitActionBook("ASSIGN", "Toewijzen", sUserRoleName, true);
                m_App.Item.InitActionBook("HANDLED", "Afgehandeld", sUserRoleName, true);
            }
        }

        /// <summary>
        /// Key of the user role of a name; empty when there is none. bIncludeDeleted finds deleted
        /// roles too (a role that is not deleted comes first).
        /// </summary>
        public static string GetUserRoleKeyFromName(string sUserRoleName, App app, bool bIncludeDeleted)
        {
            if (string.IsNullOrEmpty(sUserRoleName))
            {
                return string.Empty;
            }
            return app.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='USRROLE' AND SUBJECT1=@name"
                + (bIncludeDeleted ? " ORDER BY ITEM_DELETED IS NULL DESC" : " AND ITEM_DELETED IS NULL"), DornenoApp.Db.Index.A1_IX, "@name", sUserRoleName);
        }

        /// <summary>
        /// Name of the user role of a key; empty when there is none.
        /// </summary>
        public static string GetUserRoleNameFromKey(string sUserRoleKey, App app)
        {
            if (string.IsNullOrEmpty(sUserRoleKey))
            {
                return string.Empty;
            }
            return app.DataConn.SqlFirstString("SELECT SUBJECT1 FROM ITEM WHERE ITEM_KEY=@key AND ITEMTYPE_KEY='USRROLE'", DornenoApp.Db.Index.A1_IX, "@key", sUserRoleKey);
        }

        /// <summary>
        /// The name with every character that is not a letter, a digit, a space, '-' or '.'
        /// replaced by sReplacement.
        /// </summary>
        public static string ReplaceIllegalCharacters(string sName, string sReplacement)
        {
            StringBuilder sbName = new StringBuilder();
            foreach (char c in sName)
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.')
                {
                    sbName.Append(c);
                }
                else
                {
                    sbName.Append(sReplacement);
                }
            }
            return sbName.ToString();
        }

        /// <summary>
        /// The members (USRINFO rows that are not deleted) of a user role, in Config.UserSortOrder;
        /// sFilter (a condition on ITEM) limits them, bIncludeLocked keeps the locked users.
        /// </summary>
        internal static DataTable GetRoleMembers(App app, string sUserRoleKey, string sFilter, bool bIncludeLocked)
        {
            string sQuery = "SELECT I.ITEM_KEY, I.TEXT1, I.TEXT2, I.TEXT7, I.TEXT8, I.FIRSTNAME, I.PREFIX, I.SURNAME, I.EMAIL1, I.BOL1, I.BOL3 FROM ITEMREL R, ITEM I"
                + " WHERE R.PARENT_KEY=@parent AND R.RELTYPE_KEY='USRROLEMEMBER' AND R.ITEMREL_DELETED IS NULL"
                + " AND I.ITEM_KEY=R.CHILD_KEY AND I.ITEMTYPE_KEY='USRINFO' AND I.ITEM_DELETED IS NULL"
                + (bIncludeLocked ? string.Empty : " AND (I.BOL1 IS NULL OR I.BOL1 = 0)")
                + (string.IsNullOrEmpty(sFilter) ? string.Empty : " AND (" + sFilter + ")")
                + " ORDER BY " + app.Config.UserSortOrder;
            return app.DataConn.GetDataTable(sQuery, DornenoApp.Db.Index.A1_IX, "ITEM", "@parent", sUserRoleKey ?? string.Empty);
        }
    }
}
