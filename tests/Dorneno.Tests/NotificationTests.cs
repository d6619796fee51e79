/*
 * Checks two ways the workflow engine notifies users about a new activity: inbox rows in
 * NOTIFICATIONS for the members of the handling role, and mail files written to a pickup folder.
 * Both tests build the same workflow: start, one action handled by a role, end. They link it to a
 * new document and then read what the engine stored or wrote. The role's members, their
 * unsubscriptions and the starting user are all set up through WorkflowBuilder against one App
 * before the workflow is linked, because the rows are written while LinkWorkflow runs.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// Notifications into the inbox of users and the mails of running workflows.
    /// </summary>
    public class NotificationTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own App
        /// here.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        [Fact]
        public void ANewActivityOfARoleGoesToTheInboxOfTheMembersWhoDidNotUnsubscribe()
        {
            string sRoleName = Unique("Team ");
            string sRoleKey = WorkflowBuilder.Role(m_App, sRoleName);
            string sReader = Unique("u");
            string sNoAssignments = Unique("u");
            string sNoNews = Unique("u");
            foreach (string sMember in new[] { sReader, sNoAssignments, sNoNews })
            {
                WorkflowBuilder.User(m_App, sMember, Unique("Smit"), sRoleKey);
            }
            // One member is unsubscribed from TaskAssigned and another from NEW_NOTIFICATION, both
            // for this role; the third stays subscribed to both.
            Unsubscribe(sNoAssignments, sRoleName, NotificationType.TaskAssigned);
            Unsubscribe(sNoNews, sRoleName, NotificationType.NEW_NOTIFICATION);
            string sStarter = Unique("u");
            WorkflowBuilder.User(m_App, sStarter, Unique("Visser"));
            m_App.User = new DornenoUser(m_App, sStarter);

            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Review "));
            DornenoItemWFLink diAction = wf.Link(LinkType.Action, "Check the case", 2);
            wf.HandledByRole(diAction, sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.Connect(wf.Link(LinkType.Start), diAction, wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Roof "));
            // The test expects an empty string back from LinkWorkflow on success; the
            // notifications are already stored when it returns.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            // The action is the only open activity after the start, so the first row of the active
            // link instances is its key.
            string sActivityKey = DornenoGlobal.ConvertNullAndTrim(Engine.GetActiveWorkflowLinkInstances(diCase.ItemKey).Rows[0]["ITEM_KEY"]);

            // The rows are read for the activity's key, not the document's, and ordered by
            // receiver so they can be compared as a list.
            DataRow[] adrNotifications = m_App.DataConn.GetDataTable("SELECT RECEIVER, NOTIFICATIONTYPE, USERROLEKEY, SENDER FROM NOTIFICATIONS WHERE ITEMKEY="
                + "@key ORDER BY RECEIVER", DornenoApp.Db.Index.NOTIFICATIONS, "NOTIFICATIONS", "@key", sActivityKey).Rows.Cast<DataRow>().ToArray();
            // Only the member unsubscribed from NEW_NOTIFICATION is left out; unsubscribing from
            // TaskAssigned does not stop this kind. The expected names are sorted ordinally to
            // line up with the ORDER BY.
            Assert.Equal(new[] { sReader, sNoAssignments }.OrderBy(s => s, StringComparer.Ordinal), adrNotifications.Select(dr => (string)dr["RECEIVER"]));
            // The ItemArray follows the SELECT's column order: receiver, the type as an int, the
            // role in its 18-form key, and the current user as sender.
            Assert.Equal(new object[] { sReader, (int)NotificationType.NEW_NOTIFICATION, m_App.UserRole.ToUserRoleKey18(sRoleName), sStarter }, adrNotifications.First(dr => (string)dr["RECEIVER"] == sReader).ItemArray);
            // The text is built from the same type, role key, receiver and activity as the stored
            // row, with the document as the main item.
            string sText = Engine.GetNotificationText(NotificationType.NEW_NOTIFICATION, m_App.UserRole.ToUserRoleKey18(sRoleName), sReader, sActivityKey, diCase.ItemKey, string.Empty, string.Empty);
            // The activity name and the role name are expected as element content, hence the
            // surrounding angle brackets.
            Assert.Contains(">Check the case<", sText);
            Assert.Contains(">" + sRoleName + "<", sText);
        }

        [Fact]
        public void ANewActivityAndAFeedbackRequestAreMailedToTheirUsers()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), Unique("mails"));
            // This App is configured with the pickup folder, so the engine writes mails as files
            // there instead of sending them.
            App app = WorkflowBuilder.AppWith("MailPickupFolder", sFolder);
            string sRoleKey = WorkflowBuilder.Role(app, Unique("Team "));
            string sUserName = Unique("u");
            string sUserKey = WorkflowBuilder.User(app, sUserName, Unique("Smit"), sRoleKey);
            // The test sets BOL3 on the user's item row directly in the database before logging in
            // as that user and expecting a mail.
            app.DataConn.SqlExec("UPDATE ITEM SET BOL3=1 WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sUserKey);
            app.User = new DornenoUser(app, sUserName);

            WorkflowBuilder wf = new WorkflowBuilder(app, Unique("Review "));
            DornenoItemWFLink diAction = wf.Link(LinkType.Action, "Check the case", 2);
            wf.HandledByRole(diAction, sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.Connect(wf.Link(LinkType.Start), diAction, wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(app, Unique("Roof "));
            // The workflow is linked through this App's engine, not the shared m_App, so the
            // pickup folder setting applies.
            Assert.Equal(string.Empty, ((AppWorkFlow)app.WorkFlow).LinkWorkflow(diCase, wf.Key));
            // Exactly one file is expected: the mail about the new activity for the only role
            // member.
            string sMail = File.ReadAllText(Assert.Single(Directory.GetFiles(sFolder)));
            // The receiver's address is expected as the user name followed by @example.org.
            Assert.Contains(sUserName + "@example.org", sMail);
            Assert.Contains("Check the case", sMail);

            // A feedback request is linked to the same case; its instance supplies the key used in
            // the mail's link.
            IDecisionMakingWFLinkInstance diRequest = app.WorkFlow.LinkDecisionMakingWorkflowAction(diCase, DecisionMakingLinkType.Feedback);
            string sOther = Unique("u");
            WorkflowBuilder.User(app, sOther, Unique("Geel"));
            // The receiver's full name is what the recipient list and the subject use, not the
            // login name.
            string sOtherName = new DornenoUser(app, sOther).FullName;
            // The recipient list starts with the current user's full name, then "||", then the
            // other user's name and a trailing "|". The subject template carries %USER% and %1,
            // and the last argument is the message body.
            app.WorkFlow.SendEmailNotification(app.User.FullName + "||" + sOtherName + "|", diRequest, "DecisionMaking_FeedbackEmailTemplate_", "Dear %USER%, from %1", "Please look at the roof");
            // The folder now holds two mails, so the feedback mail is picked by its wording and
            // the receiver's address, and exactly one such mail must exist.
            sMail = Assert.Single(Directory.GetFiles(sFolder).Select(File.ReadAllText), m => m.Contains("asks for your feedback") && m.Contains(sOther + "@example.org"));
            // %USER% is expected to become the receiver's full name and %1 the current user's full
            // name.
            Assert.Contains("Subject: Dear " + sOtherName + ", from " + app.User.FullName, sMail);
            Assert.Contains("Please look at the roof", sMail);
            // The mail links to the decision-making details page with the request's item key as I.
            Assert.Contains("DecisionMakingDetails.aspx?I=" + diRequest.ItemKey, sMail);
            // The folder is removed with its mails so later runs start empty.
            Directory.Delete(sFolder, true);
        }

        /// <summary>The user unsubscribes from notifications of a kind about the work of the role.</summary>
        private void Unsubscribe(string sUserName, string sRoleName, NotificationType eType)
        {
            // Stores one unsubscription row: the user name, the role's 18-form key as the
            // unsubscribed users, and the type as an int. This is the shape the engine reads when
            // it picks receivers.
            m_App.DataConn.SqlExec("INSERT INTO UNSUBSCRIBEDNOTIFICATIONS (USERNAME, UNSUBSCRIBEDUSERS, UNSUBSCRIBEDNOTIFICATIONTYPE) VALUES ("
                + "@user, @users, @type)", DornenoApp.Db.Index.A1_IX, "@user", sUserName, "@users", m_App.UserRole.ToUserRoleKey18(sRoleName), "@type", (int)eType);
        }

        /// <summary>
        /// Typed access to the test App's engine, for members that WorkFlow does not expose.
        /// </summary>
        private AppWorkFlow Engine
        {
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }
    }
}
