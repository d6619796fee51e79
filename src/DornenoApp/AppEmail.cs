using System;
using Dorneno.DornenoItem;
using Email;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The mail services of an application.
    /// </summary>
    public class AppEmail : IAppEmail
    {
        private App m_App;

        /// <summary>
        /// Creates the mail services of an application.
        /// </summary>
        public AppEmail(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string DornenoMailBoxAddress()
        {
            throw new NotImplementedException("issue #9");
        }

        /// <inheritdoc/>
        public void SendEmail(SendEmailParameter sendEmailParameter)
        {
            throw new NotImplementedException("issue #9");
        }

        /// <inheritdoc/>
        public bool SendWFActivity(IDornenoItemWFLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
