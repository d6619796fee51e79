using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp.Msg
{
    /// <summary>
    /// The program's own, in-process message bus: a notification handed to it is delivered at
    /// once, into the inbox (NOTIFICATIONS) of each receiver.
    /// </summary>
    public class MessageBus : IAppBus
    {
        private App m_App;

        /// <summary>
        /// Creates the message bus of an application.
        /// </summary>
        public MessageBus(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Delivers the notification at once (<see cref="ProcessNotification"/>).
        /// </summary>
        /// <returns>True: the bus took the notification.</returns>
        public bool SendNotification(SendNotificationParameters sendNotificationParameters)
        {
            ProcessNotification(sendNotificationParameters);
            return true;
        }

        /// <summary>
        /// Delivers a notification: a notification for a user goes to that user, one for a user
        /// role to each member of the role (with the role's key18 as its user role key). A
        /// receiver who unsubscribed from this kind of notification for that user or role, or
        /// whose account is locked, gets none (AppWorkFlow.CanSendNotification). The sender is
        /// the current user (or the application id).
        /// </summary>
        public void ProcessNotification(SendNotificationParameters sendNotificationParameters)
        {
            SendNotificationParameters p = sendNotificationParameters;
            App app = p.DornenoApp ?? m_App;
            AppWorkFlow wf = (AppWorkFlow)app.WorkFlow;
            string sUserNameOrRoleName = DornenoGlobal.ConvertNullAndTrim(p.UserNameOrRoleName);
            if (sUserNameOrRoleName.Length == 0)
            {
                return;
            }
            string sSender = app.UserNameOrAppId;
            if (p.ActionHandlingType == WFActionHandlerType.UserRole)
            {
                string sUserRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sUserNameOrRoleName, app, false);
                if (sUserRoleKey.Length == 0)
                {
                    return;
                }
                string sUserRoleKey18 = app.UserRole.ToUserRoleKey18(sUserNameOrRoleName);
                foreach (DataRow drMember in new DornenoUserRole(app, sUserRoleKey).GetUsersWithinRole().Tables[0].Rows)
                {
                    string sMember = DornenoGlobal.ConvertNullAndTrim(drMember["TEXT7"]);
                    if (sMember.Length > 0 && wf.CanSendNotification(sMember, sUserNameOrRoleName, p.NotificationType))
                    {
                        wf.PushNotification(p.WfItemKey, p.MainItemKey, sMember, p.NotificationType, sUserRoleKey18, p.RelItemKey, null, sSender, p.Handler);
                    }
                }
            }
            else if (wf.CanSendNotification(sUserNameOrRoleName, sUserNameOrRoleName, p.NotificationType))
            {
                wf.PushNotification(p.WfItemKey, p.MainItemKey, sUserNameOrRoleName, p.NotificationType, string.Empty, p.RelItemKey, null, sSender, p.Handler);
            }
        }
    }
}
