namespace Dorneno.DornenoApp.Msg
{
    /// <summary>
    /// The message bus of the application (<see cref="App.Bus"/>) that delivers notifications.
    /// </summary>
    public interface IAppBus
    {
        /// <summary>
        /// Hands a notification to the bus.
        /// </summary>
        /// <returns>True when the bus took it; false when the caller has to deliver it.</returns>
        bool SendNotification(SendNotificationParameters sendNotificationParameters);

        /// <summary>
        /// Delivers a notification: stores it for its receivers.
        /// </summary>
        void ProcessNotification(SendNotificationParameters sendNotificationParameters);
    }
}
