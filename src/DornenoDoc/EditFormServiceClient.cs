using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Handles activities in-process, as the edit form of the web application would.
    /// </summary>
    public class EditFormServiceClient
    {
        private App m_App;

        /// <summary>
        /// Creates the edit form service of an application.
        /// </summary>
        public EditFormServiceClient(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Handles an activity with its stored data.
        /// </summary>
        /// <returns>The response of the edit form.</returns>
        public string HandleActivity(string sItemKey)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Handles activities (a comma list of keys) for a user.
        /// </summary>
        /// <param name="sUserName">Name of the user.</param>
        /// <param name="dornenoUser">The user.</param>
        /// <param name="sItemKeys">Keys of the activities.</param>
        /// <param name="bValidateOnly">Only validate, do not handle.</param>
        /// <param name="bFromUnlinkWorkflow">The workflow of the activities is being unlinked.</param>
        public void HandleActivity(string sUserName, DornenoUser dornenoUser, string sItemKeys, bool bValidateOnly, bool bFromUnlinkWorkflow)
        {
            throw new NotImplementedException("issue #7");
        }
    }
}
