using Dorneno.DornenoItem;
using Email;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Mail services of the application (<see cref="App.Email"/>).
    /// </summary>
    public interface IAppEmail
    {
        /// <summary>
        /// The mail address of the program's own mailbox.
        /// </summary>
        string DornenoMailBoxAddress();

        /// <summary>
        /// Sends a mail.
        /// </summary>
        void SendEmail(SendEmailParameter sendEmailParameter);

        /// <summary>
        /// Mails a new activity to its handler.
        /// </summary>
        /// <returns>True when a mail was sent.</returns>
        bool SendWFActivity(IDornenoItemWFLinkInstance wfLinkInstance);
    }
}
