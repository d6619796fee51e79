/*
 * Links a process-meeting workflow activity to a decision-making dossier. Before committing, it
 * stores the handler's role name, resolved from the given role key, in the activity's TEXT3.
 */
using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    /// <summary>DecisionmakingDocument</summary>
    internal class DecisionMakingProcessMeetingRole
    {
        private App m_App;

        ///<summary>Constructor</summary>
        public DecisionMakingProcessMeetingRole(App oApp)
        {
            m_App = oApp;
        }

        /// <summary>Create new process meeting activity</summary>
        /// <param name="diDMD">Decisionmaking dossier as IDornenoItem</param>
        /// <param name="sHandler">Key of the handling user role</param>
        internal void InitiateProcessMeetingActivity(IDornenoItem diDMD, string sHandler)
        {
            try
            {

                // A null App or dossier does nothing and raises nothing.
                if (m_App != null && diDMD != null)
                {
                    IDecisionMakingWFLinkInstance oProcessMeeting = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diDMD, DecisionMakingLinkType.ProcessMeeting);
                    oProcessMeeting.ItemDataRow["TEXT3"] = DornenoUserRole.GetUserRoleNameFromKey(sHandler, m_App);
                    oProcessMeeting.Commit();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                // Unlike InitiateFinalOutcomeActivity, the failure is rethrown after tracing, so
                // the caller learns that the meeting activity was not created.
                throw;
            }
        }
    }
}
