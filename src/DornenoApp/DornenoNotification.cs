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
        /// Bulk insert that the notification is added to; null to insert it at once.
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
        /// Stores the notification as a row of NOTIFICATIONS.
        /// </summary>
        public void Add()
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
