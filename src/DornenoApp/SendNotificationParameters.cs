using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// What a notification is about and to whom it goes; handed to <see cref="IAppBus"/>.
    /// </summary>
    public class SendNotificationParameters
    {
        /// <summary>
        /// The application that sends the notification.
        /// </summary>
        public App DornenoApp { get; set; }

        /// <summary>
        /// Whether the receiver is a user or a user role.
        /// </summary>
        public WFActionHandlerType ActionHandlingType { get; set; }

        /// <summary>
        /// Kind of notification.
        /// </summary>
        public NotificationType NotificationType { get; set; }

        /// <summary>
        /// Key of the activity the notification is about.
        /// </summary>
        public string WfItemKey { get; set; }

        /// <summary>
        /// Key of the main item of the activity.
        /// </summary>
        public string MainItemKey { get; set; }

        /// <summary>
        /// Name of the receiving user or user role.
        /// </summary>
        public string UserNameOrRoleName { get; set; }

        /// <summary>
        /// Key of a related item.
        /// </summary>
        public string RelItemKey { get; set; }

        /// <summary>
        /// Name of the (new) handler.
        /// </summary>
        public string Handler { get; set; }
    }
}
