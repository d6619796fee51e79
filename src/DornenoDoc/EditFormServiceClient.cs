using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Handles activities in-process, as the edit form of the web application would: it loads
    /// the stored activity through the link instance classes, sets it handled
    /// (UpdateItemDataRowForHandling) and commits it, which routes the workflow on.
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
        /// Handles an activity with its stored data, as the current user.
        /// </summary>
        /// <returns>The response of the edit form: empty when the activity was handled, else why
        /// it was not.</returns>
        public string HandleActivity(string sItemKey)
        {
            return HandleActivity(sItemKey, m_App.User, false, false);
        }

        /// <summary>
        /// Handles activities (a comma list of keys) for a user.
        /// </summary>
        /// <param name="sUserName">Name of the user.</param>
        /// <param name="dornenoUser">The user; when null, the user of the name.</param>
        /// <param name="sItemKeys">Keys of the activities.</param>
        /// <param name="bValidateOnly">Only validate, do not handle.</param>
        /// <param name="bFromUnlinkWorkflow">The workflow of the activities is being unlinked.</param>
        public void HandleActivity(string sUserName, DornenoUser dornenoUser, string sItemKeys, bool bValidateOnly, bool bFromUnlinkWorkflow)
        {
            if (dornenoUser == null && !string.IsNullOrEmpty(sUserName))
            {
                dornenoUser = new DornenoUser(m_App, sUserName);
            }
            foreach (string sItemKey in (sItemKeys ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string sResponse = HandleActivity(sItemKey.Trim(), dornenoUser, bValidateOnly, bFromUnlinkWorkflow);
                if (sResponse.Length > 0)
                {
                    Trace.WriteLine("EditFormService: " + sResponse, "WARNING");
                }
            }
        }

        /// <summary>
        /// Handles one activity as the user: refused when it does not exist, is completed already
        /// or the user may not handle it; with bValidateOnly it is only checked.
        /// </summary>
        /// <returns>Empty when the activity was (or, validating, may be) handled, else why not.</returns>
        private string HandleActivity(string sItemKey, DornenoUser dornenoUser, bool bValidateOnly, bool bFromUnlinkWorkflow)
        {
            DornenoUser userBefore = m_App.User;
            try
            {
                if (dornenoUser != null)
                {
                    m_App.User = dornenoUser;
                }
                IDornenoItemWFLinkInstance diActivity = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItemKey, m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                if (diActivity == null || !diActivity.Exists)
                {
                    return "Activity " + sItemKey + " does not exist";
                }
                if (diActivity.IsCompleted)
                {
                    return "Activity " + sItemKey + " is handled already";
                }
                if (m_App.User != null && !diActivity.CanHandleActivity(m_App.User, true))
                {
                    return "User " + m_App.User.UserName + " may not handle activity " + sItemKey;
                }
                if (!bValidateOnly)
                {
                    diActivity.DisplayContext["WindowName"] = "EditFormService";
                    if (bFromUnlinkWorkflow)
                    {
                        diActivity.DisplayContext["UNLINKWORKFLOW"] = true;
                    }
                    diActivity.UpdateItemDataRowForHandling();
                    diActivity.Commit();
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return e.Message;
            }
            finally
            {
                m_App.User = userBefore;
            }
        }
    }
}
