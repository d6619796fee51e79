/*
 * Drives a sequential approval route for a decision item. Each step creates an ApproveReject
 * workflow activity for one user role, stores the role name on it and emails every member of that
 * role. HandleCurrentApprovalActivity records the approver's verdict as a note plus a TEXT5
 * outcome and hands the activity to the edit-form service. InitiateNextApprovalLink then finds the
 * role after the current one in the route and starts its activity, or moves the workflow to its
 * next step once the route is exhausted. All three methods share m_App, set once in the
 * constructor.
 */
using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using System.Diagnostics;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItems
{
    class DecisionMakingApprovalRoute
    {
        private App m_App;

        public DecisionMakingApprovalRoute(App oApp)
        {
            m_App = oApp;
        }

        /// <summary>
        /// Does nothing unless the app, item and role key are all present. Any exception from
        /// linking, committing or mailing is traced and swallowed, so the caller cannot tell
        /// whether the activity or the email was created.
        /// </summary>
        internal void InitiateApprovalActivity(IDornenoItem diDMD, string sUserRoleKey)
        {
            try
            {
                if (m_App != null
                    && diDMD != null
                    && !string.IsNullOrEmpty(sUserRoleKey))
                {
                    IDecisionMakingWFLinkInstance wFLinkInstance = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diDMD, DecisionMakingLinkType.ApproveReject);
                    // TEXT3 of an approval activity holds the role's display name rather than a
                    // user name, so one activity stands for the whole role.
                    wFLinkInstance.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = DornenoUserRole.GetUserRoleNameFromKey(sUserRoleKey, m_App);

                    wFLinkInstance.Commit();

                    // get role members
                    DornenoUserRole userRole = new DornenoUserRole(m_App, sUserRoleKey);
                    DataSet dsRoleMembers = userRole.GetUsersWithinRole(string.Empty);

                    // Recipients are built as a pipe-prefixed string: members A and B give "|A|B".
                    // A missing or empty result set leaves the string empty, and the notification
                    // call still happens.
                    string sUsers = string.Empty;
                    if (dsRoleMembers != null
                        && dsRoleMembers.Tables.Count > 0
                        && dsRoleMembers.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow drRoleMember in dsRoleMembers.Tables[0].Rows)
                        {
                            if (drRoleMember != null)
                            {
                                sUsers += "|" + DornenoUser.GetFullNameFromDataRow(m_App, drRoleMember, null);
                            }
                        }
                    }

                    // When the subject resource is empty, it is passed on unchanged.
                    string sEMAILSUBJECT = m_App.LoadString("DECISION_APPROVALROUTEEMAIL_SUBJECT");
                    if (!string.IsNullOrEmpty(sEMAILSUBJECT))
                    {
                        //replace the BOOKNAME, SEQUENCE, and Decision SUBJECT1 on the subject
                        sEMAILSUBJECT = sEMAILSUBJECT.Replace("%BOOKNAME%", diDMD.Container.Title).Replace("%SEQUENCE%", DornenoGlobal.ConvertNullAndTrim(diDMD.ItemDataRow[Const.C_ITEM_COLUMN_IT_SEQUENCE])).Replace("%SUBJECT1%", DornenoGlobal.ConvertNullAndTrim(diDMD.ItemDataRow[Const.C_ITEM_COLUMN_SUBJECT1]));
                    }

                    m_App.WorkFlow.SendEmailNotification(sUsers, wFLinkInstance, "DecisionMaking_ApprovalEmailTemplate_", sEMAILSUBJECT, "");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        internal void InitiateNextApprovalLink(IDecisionMakingWFLinkInstance diPendingItem, string sCurrentActivityUserRole, string sApprovalRouteKey)
        {
            string[] arrApprovalRoles = DornenoItemApprovalRoute.GetApprovalRouteDetails(sApprovalRouteKey, m_App, false);
            if (m_App != null
                && arrApprovalRoles != null && arrApprovalRoles.Length > 0)
            {
                // FindIndex returns -1 when the current role is not in the route, so the check
                // below then picks the first role. With route [R1,R2,R3] and current R2, index 1
                // leads to R3; with current R3, the else branch runs.
                int iCurrentIndex = Array.FindIndex<string>(arrApprovalRoles, element => element == sCurrentActivityUserRole);
                if ((iCurrentIndex + 1) < arrApprovalRoles.Length)
                {
                    string sNextUserRole = arrApprovalRoles[iCurrentIndex + 1];
                    InitiateApprovalActivity(diPendingItem.MainItem, sNextUserRole);
                }
                else
                {
                    // last user role in the Approval Route
                    diPendingItem.InstantiateNextStep(DecisionMakingLinkType.None, true, true, false);
                }
            }
        }

        /// <summary>
        /// There is no try/catch here, so failures while committing or in the service call reach
        /// the caller.
        /// </summary>
        internal void HandleCurrentApprovalActivity(IDecisionMakingWFLinkInstance diPendingItem, bool bInitiateNextApproval, string sNotes)
        {
            //add a note indicating that Decline/Approve
            string sOutcome = string.Empty;

            if (bInitiateNextApproval)
            {
                sOutcome = m_App.LoadString("DECISION_APPROVE");
            }
            else
            {
                sOutcome = m_App.LoadString("REJECT_TITLE");
            }

            string sNoteToAdd = m_App.LoadString("ACTIVITY_DECISION_ACTION").Replace("%1", m_App.User.FullName).Replace("%ACTCODE%", "\"" + DornenoGlobal.ConvertNullAndTrim(diPendingItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT7]) +  "\"").Replace("%OUTCOME%", "\"" + sOutcome + "\"");

            // User-entered notes come first, separated from the generated outcome line by a line
            // break. The combined text is XML-encoded once before AddNote.
            if (!string.IsNullOrEmpty(sNotes))
            {
                sNotes = sNotes + " \r\n ";
            }

            sNotes = sNotes + sNoteToAdd; 

            diPendingItem.AddNote(DornenoGlobal.XmlEncode(sNotes), Note.enNoteType.User);

            //Update Text 5 to 1 if bInitiateNextApproval otherwise if false 0
            //TEXT5 of the Activity is used as the 'Outcome'
            if (bInitiateNextApproval)
            {
                // 1 marks approval and 0 rejection. The commit happens before HandleActivity,
                // which receives only the item key.
                diPendingItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5] = 1;
            }
            else
            {
                diPendingItem.ItemDataRow[Const.C_ITEM_COLUMN_TEXT5] = 0;
            }

            diPendingItem.Commit();
            
            EditFormServiceClient webClient = new EditFormServiceClient(m_App);
            string response = webClient.HandleActivity(diPendingItem.ItemKey);
        }
    }
}
