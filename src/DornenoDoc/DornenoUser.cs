using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A user of the application: a USRINFO item, with its language and rights.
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

        private App m_App;
        private string m_sUserName;

        /// <summary>
        /// Creates the user of a user name.
        /// </summary>
        public DornenoUser(App app, string sUserName)
        {
            m_App = app;
            m_sUserName = sUserName;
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
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The full name of the user.
        /// </summary>
        public string FullName
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The mail address of the user.
        /// </summary>
        public string EmailAddress
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The language of the user (for example "NL" or "EN").
        /// </summary>
        public string Language
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// Key of the USRINFO item of the user.
        /// </summary>
        public string UserItemKey
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The 18-character key form of the user name, as used in action book keys.
        /// </summary>
        public string UserKey18
        {
            get { return ToUserKey18(UserName); }
        }

        /// <summary>
        /// The user may change the handlers of activities.
        /// </summary>
        public bool MayChangeHandlers
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// True when the user is an administrator; bIncludeApplicationAdmin counts the
        /// administrators of the application too.
        /// </summary>
        public bool IsAdminUser(bool bIncludeApplicationAdmin)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the account of the user is locked.
        /// </summary>
        public bool IsAccountLocked()
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user has the action button right.
        /// </summary>
        public bool CheckActionButtonRight(DornenoActionButtonRights eRight)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user has the bulk action right.
        /// </summary>
        public bool CheckBulkActionRight(DornenoBulkActionRights eRight)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user may roll back the workflow (of the activity, when given).
        /// </summary>
        public bool CanRollbackWorkflow(IDornenoItemWFLinkInstance wfLinkInstance = null)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user is a delegate of the handler.
        /// </summary>
        public bool IsDelegateFor(string sHandlerUserName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user is a delegate of a member of the user role.
        /// </summary>
        public bool IsDelegateForUserRole(string sUserRoleKey)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// True when the user is a member of the user role.
        /// </summary>
        public bool LinkedWithUserRole(string sUserRoleKey)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Item key of the user or user role of a full name; bAllowLockedUser finds locked users
        /// too.
        /// </summary>
        public string ItemKeyFromFullName(string sUserOrUserRoleName, bool bAllowLockedUser = false)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// User name of a USRINFO item.
        /// </summary>
        public string UserNameFromItemKey(string sUserItemKey)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// User name of an 18-character user key; bIncludeLocked finds locked users too.
        /// </summary>
        public string FromUserKey18(string sUserKey18, bool bIncludeLocked = false)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The user of a login name.
        /// </summary>
        public DornenoUser FromLoginName(string sLoginName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Stores a variable of the user.
        /// </summary>
        public void SetUserVar(string sName, string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The value of ITEM_APPLIES_TO in the form the user's items store it.
        /// </summary>
        public string NormalizeItemAppliesToValue(string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The 18-character key form of a user name, as used in action book keys.
        /// </summary>
        public static string ToUserKey18(string sUserName)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// All users of the application.
        /// </summary>
        public static DataTable GetAllUserList(App app)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The full name of the user of a USRINFO row (SURNAME, FIRSTNAME, PREFIX); sNameOrder
        /// tells which part comes first.
        /// </summary>
        public static string GetFullNameFromDataRow(App app, DataRow drUser, string sNameOrder = null)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// The user of a full name, or null.
        /// </summary>
        public static DornenoUser GetUserFromFullName(string sFullName, App application)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
