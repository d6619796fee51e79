using System;
using System.Data;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The user role services of an application over the USRROLE items.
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
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public bool UserRoleExists(string sUserRoleName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public string ToUserRoleKey18(string sUserRoleName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public string FromUserRoleKey18(string sUserRoleKey18)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public string GetUserItemKeyLinkedWithRole(string sUserName, string sUserRoleKey, bool bAllowLockedUser = false)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public string GetUserKeysFromUserRole(string sUserRoleKey)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
