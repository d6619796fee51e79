using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// A notification for a user or a user role: a row of NOTIFICATIONS.
    /// </summary>
    public interface IDornenoNotification
    {
        /// <summary>
        /// Key of the item (activity) the notification is about.
        /// </summary>
        string ItemKey { get; set; }

        /// <summary>
        /// Key of the main item.
        /// </summary>
        string MainItemKey { get; set; }

        /// <summary>
        /// User name of the receiver.
        /// </summary>
        string Receiver { get; set; }

        /// <summary>
        /// Kind of notification.
        /// </summary>
        NotificationType Type { get; set; }

        /// <summary>
        /// Key of the receiving user role.
        /// </summary>
        string UserRoleKey { get; set; }

        /// <summary>
        /// Key of a related item (workflow instance, pending item, ...).
        /// </summary>
        string RelItemKey { get; set; }

        /// <summary>
        /// Bulk insert that the notification is added to; null to insert it at once.
        /// </summary>
        IDornenoBulkInsert BulkInsert { get; set; }

        /// <summary>
        /// Name of the sender.
        /// </summary>
        string Sender { get; set; }

        /// <summary>
        /// Name of the handler.
        /// </summary>
        string Handler { get; set; }

        /// <summary>
        /// Stores the notification.
        /// </summary>
        void Add();
    }
}
