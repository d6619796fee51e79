/*
 * Looks up user roles, the USRROLE items in ITEM, by parent, name or key form, and the users
 * linked to them. Role keys come from the same conversion as user keys. FromUserRoleKey18 has no
 * reverse conversion, so it converts every role name and compares. Member lookups go through
 * DornenoUserRole.
 */
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The user role services of an application over the USRROLE items (see
    /// <see cref="DornenoUserRole"/> for the items and relations).
    /// </summary>
    public class AppUserRole : IAppUserRole
    {
        private App m_App;

        /// <summary>
        /// Creates the user role services of an application.
        /// </summary>
        public AppUserRole(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public DataTable GetAllUserRoles(string sParentKey)
        {
            // Only live roles of this parent, sorted by name.
            return m_App.DataConn.GetDataTable("SELECT ITEM_KEY, SUBJECT1 FROM ITEM WHERE ITEMTYPE_KEY='USRROLE' AND IT_PARENT_KEY=@parent"
                + " AND ITEM_DELETED IS NULL ORDER BY SUBJECT1", Db.Index.A1_IX, "ITEM", "@parent", sParentKey);
        }

        /// <inheritdoc/>
        public bool UserRoleExists(string sUserRoleName)
        {
            // An empty key from the lookup means no such role.
            return DornenoUserRole.GetUserRoleKeyFromName(sUserRoleName, m_App, false).Length > 0;
        }

        /// <inheritdoc/>
        public string ToUserRoleKey18(string sUserRoleName)
        {
            // Uses the user-key conversion, so FromUserRoleKey18 can match its result.
            return DornenoUser.ToUserKey18(sUserRoleName);
        }

        /// <inheritdoc/>
        public string FromUserRoleKey18(string sUserRoleKey18)
        {
            // Searches roles under every parent. Live roles sort first, so when a live and a
            // deleted role convert to the same key, the live name wins.
            DataTable dtUserRoles = m_App.DataConn.GetDataTable("SELECT SUBJECT1 FROM ITEM WHERE ITEMTYPE_KEY='USRROLE' AND SUBJECT1 IS NOT NULL ORDER BY ITEM_DELETED IS NULL DESC", Db.Index.A1_IX, "ITEM");
            foreach (DataRow drUserRole in dtUserRoles.Rows)
            {
                string sUserRoleName = DornenoGlobal.ConvertNullAndTrim(drUserRole["SUBJECT1"]);
                // Ignores case, so keys differing only in case match.
                if (string.Compare(ToUserRoleKey18(sUserRoleName), sUserRoleKey18, true) == 0)
                {
                    return sUserRoleName;
                }
            }
            // Empty when no role name converts to the key.
            return string.Empty;
        }

        /// <inheritdoc/>
        public string GetUserItemKeyLinkedWithRole(string sUserName, string sUserRoleKey, bool bAllowLockedUser = false)
        {
            foreach (DataRow drMember in DornenoUserRole.GetRoleMembers(m_App, sUserRoleKey, null, bAllowLockedUser).Rows)
            {
                // Compares the full name built from the member row with the trimmed user name,
                // ignoring case. The first match wins.
                if (string.Compare(DornenoUser.GetFullNameFromDataRow(m_App, drMember), DornenoGlobal.ConvertNullAndTrim(sUserName), true) == 0)
                {
                    return DornenoGlobal.ConvertNullAndTrim(drMember["ITEM_KEY"]);
                }
            }
            // Returns null, not empty, when no member matches.
            return null;
        }

        /// <inheritdoc/>
        public string GetUserKeysFromUserRole(string sUserRoleKey)
        {
            // Joins the ITEM_KEY values of the role's users into one string.
            return new DornenoUserRole(m_App, sUserRoleKey).GetUsersWithinRole().GetStringFromDataSet("ITEM_KEY");
        }
    }
}
