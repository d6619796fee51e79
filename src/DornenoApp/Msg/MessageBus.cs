using System;

namespace Dorneno.DornenoApp.Msg
{
    /// <summary>
    /// The program's own, in-process message bus.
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

        /// <inheritdoc/>
        public bool SendNotification(SendNotificationParameters sendNotificationParameters)
        {
            throw new NotImplementedException("issue #9");
        }

        /// <inheritdoc/>
        public void ProcessNotification(SendNotificationParameters sendNotificationParameters)
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
