using System;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// A notification for a user or a user role, stored in NOTIFICATIONS.
    /// </summary>
    public class DornenoNotification : IDornenoNotification
    {
        private App m_App;

        /// <summary>
        /// Creates an empty notification of the application.
        /// </summary>
        public DornenoNotification(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Key of the item (activity) the notification is about.
        /// </summary>
        public string ItemKey { get; set; }

        /// <summary>
        /// Key of the main item.
        /// </summary>
        public string MainItemKey { get; set; }

        /// <summary>
        /// User name of the receiver.
        /// </summary>
        public string Receiver { get; set; }

        /// <summary>
        /// Kind of notification.
        /// </summary>
        public NotificationType Type { get; set; }

        /// <summary>
        /// Key of the receiving user role.
        /// </summary>
        public string UserRoleKey { get; set; }

        /// <summary>
        /// Key of a related item (workflow instance, pending item, ...).
        /// </summary>
        public string RelItemKey { get; set; }

        /// <summary>
        /// Bulk insert of the distribution the notification belongs to; the row is inserted at
        /// once either way.
        /// </summary>
        public IDornenoBulkInsert BulkInsert { get; set; }

        /// <summary>
        /// Name of the sender.
        /// </summary>
        public string Sender { get; set; }

        /// <summary>
        /// Name of the handler.
        /// </summary>
        public string Handler { get; set; }

        /// <summary>
        /// Stores the notification as a row of NOTIFICATIONS (NOTIFICATIONTYPE = the number of
        /// <see cref="Type"/>, CREATED = now).
        /// </summary>
        public void Add()
        {
            m_App.DataConn.SqlExec("INSERT INTO NOTIFICATIONS (ITEMKEY, MAINITEMKEY, RELITEMKEY, RECEIVER, USERROLEKEY, SENDER, HANDLER, NOTIFICATIONTYPE, CREATED)"
                + " VALUES (@key, @mainkey, @relkey, @receiver, @role, @sender, @handler, @type, @created)", Db.Index.NOTIFICATIONS,
                "@key", ItemKey, "@mainkey", MainItemKey, "@relkey", RelItemKey, "@receiver", Receiver, "@role", UserRoleKey, "@sender", Sender,
                "@handler", Handler, "@type", (int)Type, "@created", DateTime.Now);
        }
    }
}
