using System.Data;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// User role services of the application (<see cref="App.UserRole"/>): the USRROLE items and
    /// their members.
    /// </summary>
    public interface IAppUserRole
    {
        /// <summary>
        /// All user roles (ITEM_KEY, SUBJECT1) whose item parent is sParentKey; the roles hang
        /// below "ROLES".
        /// </summary>
        DataTable GetAllUserRoles(string sParentKey);

        /// <summary>
        /// True when a user role of that name exists.
        /// </summary>
        bool UserRoleExists(string sUserRoleName);

        /// <summary>
        /// The 18-character key form of a user role name, as used in action book keys: the same as
        /// <see cref="DornenoDoc.DornenoUser.ToUserKey18"/> of the name.
        /// </summary>
        string ToUserRoleKey18(string sUserRoleName);

        /// <summary>
        /// The user role name of an 18-character user role key.
        /// </summary>
        string FromUserRoleKey18(string sUserRoleKey18);

        /// <summary>
        /// Item key of the member of the user role whose full name sUserName is; null when the
        /// role has no such member. bAllowLockedUser finds locked members too.
        /// </summary>
        string GetUserItemKeyLinkedWithRole(string sUserName, string sUserRoleKey, bool bAllowLockedUser = false);

        /// <summary>
        /// Item keys of the members of a user role, as a '|' list.
        /// </summary>
        string GetUserKeysFromUserRole(string sUserRoleKey);
    }
}
