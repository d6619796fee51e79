using System;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A user role: a USRROLE item and its members.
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
        /// The members of the user role; sFilter limits them.
        /// </summary>
        public DataSet GetUsersWithinRole(string sFilter = null)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the current user is a member of the user role of that name.
        /// </summary>
        public bool IsUserExistInCurrentRole(string sUserRoleName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Creates the action books of the user role.
        /// </summary>
        public void CreateActionBooks()
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Key of the user role of a name; bIncludeDeleted finds deleted roles too.
        /// </summary>
        public static string GetUserRoleKeyFromName(string sUserRoleName, App app, bool bIncludeDeleted)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Name of the user role of a key.
        /// </summary>
        public static string GetUserRoleNameFromKey(string sUserRoleKey, App app)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The name with the characters that keys may not hold replaced by sReplacement.
        /// </summary>
        public static string ReplaceIllegalCharacters(string sName, string sReplacement)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
