/*
 * Exercises the operations a user can apply to an open workflow activity and checks each one's
 * effect on the stored activity, its workflow instance and the case. Each test builds a fresh
 * Case, whose constructor creates a workflow, links it to a new document or folder and keeps the
 * single open check activity. The test then calls one engine operation as the current user and
 * reloads the activity from storage to read its state, since the object held in the Case is not
 * refreshed by the engine. The class constructor creates one role with the handler and the
 * colleague as members and a stranger outside it, and logs in as the handler. Tests that change
 * the user, a setting or a privilege do so before building the Case or before the call they test.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// The operations a user applies to an activity (complete, skip, hold, postpone, extend, forward,
    /// assign, cancel, reject, unlink, roll back, privileges, due dates), each on a running workflow
    /// start - check (role) - approve (role) - end, started on a new case.
    /// </summary>
    public class OperationTests
    {
        /// <summary>
        /// A new App per test, because xUnit creates a new class instance for each test.
        /// </summary>
        private readonly App m_App = TestApp.Create();
        private readonly string m_sRoleName = Unique("Team ");
        /// <summary>
        /// Set in the constructor once the role exists; Case hands it to HandledByRole for both
        /// actions.
        /// </summary>
        private readonly string m_sRoleKey;
        private readonly string m_sHandler = Unique("h");
        private readonly string m_sHandlerName = Unique("Handler ");
        private readonly string m_sColleague = Unique("c");
        private readonly string m_sColleagueName = Unique("Colleague ");
        /// <summary>
        /// The stranger is never put in the role, so tests use this user as someone who may not
        /// take the activity.
        /// </summary>
        private readonly string m_sStranger = Unique("s");
        private readonly string m_sStrangerName = Unique("Stranger ");

        public OperationTests()
        {
            // The role has to exist before its members are created, because each member is created
            // with the role key.
            m_sRoleKey = WorkflowBuilder.Role(m_App, m_sRoleName);
            WorkflowBuilder.User(m_App, m_sHandler, m_sHandlerName, m_sRoleKey);
            WorkflowBuilder.User(m_App, m_sColleague, m_sColleagueName, m_sRoleKey);
            WorkflowBuilder.User(m_App, m_sStranger, m_sStrangerName);
            // Everything below runs as the handler unless a test logs in as someone else.
            m_App.User = new DornenoUser(m_App, m_sHandler);
        }

        [Fact]
        public void CompleteProcessOpensTheResultLinkAndReportsTheCaseHandled()
        {
            // On a document case CompleteProcess returns Continue and leaves the activity open;
            // the folder case below is what yields a result link.
            Case cDocument = new Case(this, false);
            Assert.Equal(WFCompleteResult.Continue, Engine.CompleteProcess(cDocument.Activity, "A document has no process"));
            Assert.False(Reload(cDocument.Activity).IsCompleted);
            Case c = new Case(this, true);
            // A table container is created so the workflow can point at it through DEPARTMENT and
            // the end link can be tied to it as the outcome table.
            DornenoItemGeneral diTable = new DornenoItemGeneral(null, m_App);
            diTable.NewItem("TABLEMENU", "CONTAINER");
            diTable.ItemDataRow["ITEMTYPE_KEY2"] = "TABLECON";
            diTable.Commit();
            c.Workflow.Workflow.ItemDataRow["DEPARTMENT"] = diTable.ItemKey;
            c.Workflow.Workflow.Commit();
            // The relation type WFOUTCOMETABLE ties the table to the end link; with it in place,
            // completing on a folder case is expected to return HandleResultLink.
            c.End.LinkItemByKey(diTable.ItemKey, "WFOUTCOMETABLE", false, "CONTAINER");

            Assert.Equal(WFCompleteResult.HandleResultLink, Engine.CompleteProcess(c.Activity, "All papers checked"));

            Assert.True(Reload(c.Activity).IsCompleted);
            // Completing the check is expected to close the whole workflow, so no activity is left
            // open, not even the approve step.
            Assert.Empty(ActiveActivities(c.ItemKey));
            // The case counts as processed and the completion remark ends up in its memo.
            Assert.True(c.MainItem.IsProcessed);
            Assert.Contains("All papers checked", c.MainItem.Memo);
        }

        [Fact]
        public void SkipWorkflowActivityHandlesTheActivityAndGivesTheNextOne()
        {
            Case c = new Case(this, false);
            bool bSkipped;

            // The first argument is the remark, the third the title stored on the skipped
            // activity; the result is the key of the activity opened next.
            string sNextKey = Engine.SkipWorkflowActivity("Not needed here", c.Activity, "Skipped", out bSkipped);

            Assert.True(bSkipped);
            ODornenoItemWFLinkInstance diNext = Assert.Single(ActiveActivities(c.ItemKey));
            Assert.Equal(diNext.ItemKey, sNextKey);
            // The next activity is the approve step, recognised by its action name in TEXT7.
            Assert.Equal(c.ApproveAction, DornenoGlobal.ConvertNullAndTrim(diNext.ItemDataRow["TEXT7"]));
            ODornenoItemWFLinkInstance diSkipped = Reload(c.Activity);
            Assert.True(diSkipped.IsCompleted);
            Assert.Equal("Skipped", DornenoGlobal.ConvertNullAndTrim(diSkipped.ItemDataRow["TITLE"]));
            Assert.Contains("Not needed here", c.MainItem.Memo);
        }

        [Fact]
        public void ChangeStatusPutsAnActivityOnHoldAndBack()
        {
            Case c = new Case(this, false);
            // The role is written to the AB_ relations in its 18-form key, so the test converts
            // the name the same way.
            string sRoleKey18 = m_App.UserRole.ToUserRoleKey18(m_sRoleName);

            // "WAIT" suspends the activity and moves its role relation from AB_ACTIVE_ to
            // AB_INACTIVE_; the reason goes to the activity's memo.
            Assert.True(Engine.ChangeStatus(c.Activity, "Waiting for papers", "WAIT"));
            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.True(diActivity.IsSuspended);
            Assert.True(m_App.Item.ItemRelExists("AB_INACTIVE_" + sRoleKey18, diActivity.ItemKey));
            Assert.False(m_App.Item.ItemRelExists("AB_ACTIVE_" + sRoleKey18, diActivity.ItemKey));
            Assert.Contains("Waiting for papers", diActivity.Memo);

            // "RESUME" moves the relation back; the remark may be empty here.
            Assert.True(Engine.ChangeStatus(diActivity, string.Empty, "RESUME"));
            diActivity = Reload(diActivity);
            Assert.True(diActivity.IsActive);
            Assert.True(m_App.Item.ItemRelExists("AB_ACTIVE_" + sRoleKey18, diActivity.ItemKey));
            Assert.False(m_App.Item.ItemRelExists("AB_INACTIVE_" + sRoleKey18, diActivity.ItemKey));
        }

        [Fact]
        public void PostponeActivityMovesTheDueDateUntilItIsResumedByHand()
        {
            Case c = new Case(this, false);
            // DATE1 is the activity's start; with the check's 2-day term its due date (DATE3) is
            // DATE1 plus 2.
            DateTime dtStart = DornenoGlobal.ConvertNullToDate(c.Activity.ItemDataRow["DATE1"]);

            // The activity is postponed until five days from today, with both flags false.
            Assert.True(Engine.PostponeActivity(c.Activity, "Waiting for the applicant", DateTime.Today.AddDays(5), false, false));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.True(diActivity.IsSuspended);
            Assert.True(diActivity.Postponement.ShowResume());
            Assert.Equal("Waiting for the applicant", DornenoGlobal.ConvertNullAndTrim(diActivity.Postponement.PostponeDataRow["REASON"]));
            // The postponement's five days are added to the due date: a start on a Monday gives a
            // Wednesday due date, which moves to the next Monday.
            Assert.Equal(dtStart.AddDays(2 + 5), DornenoGlobal.ConvertNullToDate(diActivity.ItemDataRow["DATE3"]));
            Assert.Contains("Waiting for the applicant", c.MainItem.Memo);
            // The postponement reason is recorded in the case memo and in the audit trail of the
            // case.
            Assert.Contains("Waiting for the applicant", AuditTrail(c.ItemKey));

            // Resuming by hand before the end date is expected to take the postponed days back
            // off.
            Assert.True(Engine.ChangeStatus(diActivity, string.Empty, "RESUME"));

            diActivity = Reload(diActivity);
            Assert.True(diActivity.IsActive);
            Assert.False(diActivity.Postponement.ShowResume());
            // Back at the start plus the 2-day term, with no postponed days left.
            Assert.Equal(dtStart.AddDays(2), DornenoGlobal.ConvertNullToDate(diActivity.ItemDataRow["DATE3"]));
            DataRow drPostponement = m_App.DataConn.SqlFirstRow("SELECT ENDDATE, POSTPONED_DAYS FROM POSTPONEMENT WHERE WFLINKINSTANCE_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", diActivity.ItemKey);
            // The postponement row is closed with an end date and zero postponed days instead of
            // being removed.
            Assert.NotEqual(DateTime.MinValue, DornenoGlobal.ConvertNullToDate(drPostponement["ENDDATE"]));
            Assert.Equal(0, DornenoGlobal.ConvertNullToInt32(drPostponement["POSTPONED_DAYS"]));
            // A second Resume on a postponement that has already ended returns false.
            Assert.False(diActivity.Postponement.Resume());
        }

        [Fact]
        public void PostponeActivityAfterAResumeSuspendsTheActivityAgain()
        {
            Case c = new Case(this, false);
            // The first postponement is set up and resumed by hand, so the second call acts on an
            // activity with an ended postponement row.
            Assert.True(Engine.PostponeActivity(c.Activity, "Waiting for the applicant", DateTime.Today.AddDays(5), false, false));
            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.True(Engine.ChangeStatus(diActivity, string.Empty, "RESUME"));
            Assert.True(Reload(diActivity).IsActive);

            // Postponing again has to suspend the activity anew; the reason read afterwards is the
            // new one.
            Assert.True(Engine.PostponeActivity(diActivity, "Waiting again", DateTime.Today.AddDays(5), false, false));

            diActivity = Reload(diActivity);
            Assert.True(diActivity.IsSuspended);
            Assert.Equal("Waiting again", DornenoGlobal.ConvertNullAndTrim(diActivity.Postponement.PostponeDataRow["REASON"]));
        }

        [Fact]
        public void AnActivityPostponedWithoutAnEndDateKeepsItsDueDate()
        {
            Case c = new Case(this, false);
            DateTime dtStart = DornenoGlobal.ConvertNullToDate(c.Activity.ItemDataRow["DATE1"]);
            // DateTime.MinValue as the end date postpones with no end, and the due date is
            // expected to stay where it was.
            Assert.True(Engine.PostponeActivity(c.Activity, "Until the applicant answers", DateTime.MinValue, false, false));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            // Recalculating due dates on a suspended activity and its instance is expected to
            // succeed.
            Assert.True(diActivity.CalculateDueDate());
            ODornenoItemWFInstance diInstance = new ODornenoItemWFInstance(diActivity.WorkflowInstanceKey, m_App);
            Assert.True(diInstance.CalculateDueDate());
            // The instance's due date is its start plus the workflow's term: 10 days, because this
            // Case counts in calendar days.
            Assert.Equal(DornenoGlobal.ConvertNullToDate(diInstance.ItemDataRow["DATE1"]).AddDays(10), DornenoGlobal.ConvertNullToDate(diInstance.ItemDataRow["DATE2"]));

            // The activity still has its start plus 2, so an open-ended postponement adds nothing.
            Assert.Equal(dtStart.AddDays(2), DornenoGlobal.ConvertNullToDate(Reload(c.Activity).ItemDataRow["DATE3"]));
        }

        [Fact]
        public void PostponementEndsByItselfThroughTheBackgroundProcess()
        {
            Case c = new Case(this, false);
            // The end date is yesterday and the fourth argument is true, unlike the other
            // postponements; the remark is empty.
            Assert.True(Engine.PostponeActivity(c.Activity, string.Empty, DateTime.Today.AddDays(-1), true, false));
            Assert.True(Reload(c.Activity).IsSuspended);

            // The auto-resume background process is started by name, with this App and no further
            // arguments.
            Assert.True(DornenoGlobal.StartBackgroundProcess("POSTPONEMENTAUTORESUME", string.Empty, m_App, null, null, null));
            // Background processes run asynchronously, so the test waits up to two minutes for
            // them before reading the result.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromMinutes(2)));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.True(diActivity.IsActive);
            // Once resumed by the background process there is nothing left to resume by hand.
            Assert.False(diActivity.Postponement.ShowResume());
        }

        [Fact]
        public void ExtendCaseMovesTheTermsOnceOnly()
        {
            // Only a folder case has a case type with the terms and the extension of 7 days that
            // ExtendCase uses.
            Case c = new Case(this, true);
            DateTime dtStart = DornenoGlobal.ConvertNullToDate(c.Activity.ItemDataRow["DATE1"]);

            // The case key is passed alongside the activity; the remark goes to the case memo.
            Assert.True(Engine.ExtendCase(c.Activity, "The applicant needs more time", c.ItemKey));

            IDornenoItem diCase = c.MainItem;
            // The test expects BOL5 to be set on the case after its first extension.
            Assert.True(DornenoGlobal.ConvertNullToBool(diCase.ItemDataRow["BOL5"]));
            // Both case terms move by the 7-day extension: the service term from today plus 10 to
            // today plus 17, and the legal term from today plus 20 to today plus 27.
            Assert.Equal(DateTime.Today.AddDays(10 + 7), DornenoGlobal.ConvertNullToDate(diCase.ItemDataRow["DATE1"]));
            Assert.Equal(DateTime.Today.AddDays(20 + 7), DornenoGlobal.ConvertNullToDate(diCase.ItemDataRow["DATE2"]));
            Assert.Contains("The applicant needs more time", diCase.Memo);
            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            // The open activity moves with the case: its start plus 2 becomes its start plus 9.
            Assert.Equal(dtStart.AddDays(2 + 7), DornenoGlobal.ConvertNullToDate(diActivity.ItemDataRow["DATE3"]));

            // A second extension is refused, and the case terms stay as the first extension left
            // them.
            Assert.False(Engine.ExtendCase(diActivity, "Once more", c.ItemKey));
            Assert.Equal(DateTime.Today.AddDays(10 + 7), DornenoGlobal.ConvertNullToDate(c.MainItem.ItemDataRow["DATE1"]));
        }

        [Fact]
        public void ForwardItemHandsTheActivityToAKnownRoleOnly()
        {
            Case c = new Case(this, false);
            string sOtherRoleName = Unique("Lawyers ");
            WorkflowBuilder.Role(m_App, sOtherRoleName);
            bool bValid;

            // A role name that does not exist gives false, with bValid false as well.
            Assert.False(Engine.ForwardItem(c.Activity, string.Empty, Unique("Nobody "), out bValid));
            Assert.False(bValid);
            // Forwarding to an existing role sets bValid and takes the role by name.
            Assert.True(Engine.ForwardItem(c.Activity, "For the lawyers", sOtherRoleName, out bValid));

            Assert.True(bValid);
            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            // TEXT3 holds the handling role by name, and the AB_ACTIVE_ relation moves from the
            // old role's key to the new one.
            Assert.Equal(sOtherRoleName, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT3"]));
            Assert.True(m_App.Item.ItemRelExists("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sOtherRoleName), diActivity.ItemKey));
            Assert.False(m_App.Item.ItemRelExists("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(m_sRoleName), diActivity.ItemKey));
        }

        [Fact]
        public void ForwardAndAssignActivityTakesAMemberOfTheNewRoleOnly()
        {
            // The check is built with forward type AutoStartVnUser in NUM6, which this operation
            // acts on.
            Case c = new Case(this, false, false, ForwardType.AutoStartVnUser);
            string sOtherRoleName = Unique("Lawyers ");
            string sOtherRoleKey = WorkflowBuilder.Role(m_App, sOtherRoleName);
            string sLawyer = Unique("l");
            string sLawyerName = Unique("Lawyer ");
            WorkflowBuilder.User(m_App, sLawyer, sLawyerName, sOtherRoleKey);

            // The stranger is no member of the target role, so the call throws FormatException
            // instead of returning false.
            Assert.Throws<FormatException>(() => Engine.ForwardAndAssignActivity(c.Activity, string.Empty, sOtherRoleName, m_sStrangerName));
            // The activity is reloaded for the valid call; the lawyer is a member of the target
            // role.
            Assert.True(Engine.ForwardAndAssignActivity(Reload(c.Activity), "Please take this one", sOtherRoleName, sLawyerName));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.Equal(sOtherRoleName, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT3"]));
            // The assignee's full name goes to TEXT6 and an AB_ASSIGN_ relation is made with the
            // user's 18-form key.
            Assert.Equal(sLawyerName, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT6"]));
            Assert.True(m_App.Item.ItemRelExists("AB_ASSIGN_" + DornenoUser.ToUserKey18(sLawyer), diActivity.ItemKey));
        }

        [Fact]
        public void AssignActivityToARoleMemberAndBackToTheRole()
        {
            Case c = new Case(this, false);
            string sUserItemKey;

            // Assigning to the stranger, who is not in the role, returns false.
            Assert.False(Engine.AssignActivity(c.Activity, string.Empty, m_sStrangerName, out sUserItemKey));
            Assert.True(Engine.AssignActivity(c.Activity, "You know the applicant", m_sColleagueName, out sUserItemKey));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            // The out value is the assignee's user item key, the same one the full-name lookup
            // gives.
            Assert.Equal(m_App.User.ItemKeyFromFullName(m_sColleagueName), sUserItemKey);
            Assert.Equal(m_sColleagueName, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT6"]));
            Assert.True(m_App.Item.ItemRelExists("AB_ASSIGN_" + DornenoUser.ToUserKey18(m_sColleague), diActivity.ItemKey));

            // Handing the activity back to the role clears the assignee and puts the remark in the
            // case memo.
            Assert.True(Engine.BackToUserRole(diActivity, "On holiday"));

            diActivity = Reload(diActivity);
            Assert.Equal(string.Empty, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT6"]));
            Assert.False(m_App.Item.ItemRelExists("AB_ASSIGN_" + DornenoUser.ToUserKey18(m_sColleague), diActivity.ItemKey));
            Assert.Contains("On holiday", c.MainItem.Memo);
            // With no assignee left, a second hand-back returns false.
            Assert.False(Engine.BackToUserRole(diActivity, string.Empty));
        }

        [Fact]
        public void AnActivityAssignedToAUserWhoWasRenamedGoesBackToTheRole()
        {
            Case c = new Case(this, false);
            string sUserItemKey;
            Assert.True(Engine.AssignActivity(c.Activity, string.Empty, m_sColleagueName, out sUserItemKey));
            // The colleague's surname is changed after the assignment, so the full name stored in
            // TEXT6 no longer matches the user.
            DornenoItemGeneral diColleague = new DornenoItemGeneral(sUserItemKey, m_App);
            diColleague.ItemDataRow["SURNAME"] = Unique("Married ");
            diColleague.Commit();

            // The hand-back is still expected to succeed and to drop the assignment relation.
            Assert.True(Engine.BackToUserRole(Reload(c.Activity), "On holiday"));

            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.Equal(string.Empty, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT6"]));
            Assert.False(m_App.Item.ItemRelExists("AB_ASSIGN_" + DornenoUser.ToUserKey18(m_sColleague), diActivity.ItemKey));
        }

        [Fact]
        public void ASuspendedActivityGivenAnotherAssigneeLeavesTheFormerAssigneesInactiveBook()
        {
            Case c = new Case(this, false);
            string sUserItemKey;
            Assert.True(Engine.AssignActivity(c.Activity, string.Empty, m_sColleagueName, out sUserItemKey));
            // Suspending an assigned activity puts the assignee in an AB_INACTIVE_ relation, as
            // checked next.
            Assert.True(Engine.ChangeStatus(Reload(c.Activity), "Waiting for papers", "WAIT"));
            ODornenoItemWFLinkInstance diActivity = Reload(c.Activity);
            Assert.True(m_App.Item.ItemRelExists("AB_INACTIVE_" + DornenoUser.ToUserKey18(m_sColleague), diActivity.ItemKey));

            // The assignee is changed by writing TEXT6 directly; Commit is expected to move the
            // inactive relation to the new assignee.
            diActivity.ItemDataRow["TEXT6"] = m_sHandlerName;
            diActivity.Commit();

            Assert.True(m_App.Item.ItemRelExists("AB_INACTIVE_" + DornenoUser.ToUserKey18(m_sHandler), diActivity.ItemKey));
            Assert.False(m_App.Item.ItemRelExists("AB_INACTIVE_" + DornenoUser.ToUserKey18(m_sColleague), diActivity.ItemKey));
        }

        [Fact]
        public void CancelItemEndsTheWorkflowAndClosesTheCase()
        {
            Case c = new Case(this, true);

            // The second argument is false; the remark goes to the case memo.
            Assert.True(Engine.CancelItem(c.Activity, false, "Withdrawn by the applicant"));

            Assert.True(Reload(c.Activity).IsCompleted);
            Assert.Empty(ActiveActivities(c.ItemKey));
            // Cancelling closes the workflow through an end link instance instead of leaving it
            // without one.
            Assert.True(Engine.HasEndLinkInstance(c.Activity.WorkflowInstanceKey));
            IDornenoItem diCase = c.MainItem;
            Assert.True(diCase.IsProcessed);
            // The case title becomes the text loaded for WFENDLINKINSTANCE_CANCEL_STATUS in the
            // App's language.
            Assert.Equal(m_App.LoadString("WFENDLINKINSTANCE_CANCEL_STATUS"), DornenoGlobal.ConvertNullAndTrim(diCase.ItemDataRow["TITLE"]));
            Assert.Contains("Withdrawn by the applicant", diCase.Memo);
        }

        [Fact]
        public void RejectCaseWithARemarkGivesTheCaseToTheRejectionRole()
        {
            Case c = new Case(this, true);
            string sIntakeName = Unique("Intake ");
            WorkflowBuilder.Role(m_App, sIntakeName);
            // The role is written to the case status; rejecting is expected to hand the case to
            // that role.
            c.SetStatusRejectedTo(sIntakeName);

            // An empty remark is refused.
            Assert.False(Engine.RejectCase(c.Activity, string.Empty));
            Assert.True(Engine.RejectCase(c.Activity, "The papers are incomplete"));

            // The rejection opens one manual activity for the intake role and deletes the check,
            // so only that one is open.
            ODornenoItemWFLinkInstance diRejected = Assert.Single(ActiveActivities(c.ItemKey));
            Assert.True(diRejected.IsManual);
            Assert.Equal(sIntakeName, DornenoGlobal.ConvertNullAndTrim(diRejected.ItemDataRow["TEXT3"]));
            Assert.True(Reload(c.Activity).IsDeleted);
            Assert.Contains("The papers are incomplete", c.MainItem.Memo);
        }

        [Fact]
        public void UnlinkWorkflowArchivesTheInstanceAndDeletesItsOpenActivities()
        {
            Case c = new Case(this, false);
            // The instance object is made from its type name and then given the App and the key,
            // instead of being loaded.
            IDornenoItemWFInstance diInstance = DornenoItem.DornenoItem.GetIDornenoItemFromType("WORKFLOWINSTANCE") as IDornenoItemWFInstance;
            diInstance.Application = m_App;
            diInstance.ItemKey = c.Activity.WorkflowInstanceKey;

            Assert.True(Engine.UnlinkWorkflow(diInstance, c.Activity.WorkflowInstanceKey, c.ItemKey));

            Assert.Empty(ActiveActivities(c.ItemKey));
            Assert.True(Reload(c.Activity).IsDeleted);
            // The instance moves from the DOCUMENTWF relation to DOCUMENTARCHIVEWF on the case.
            Assert.Equal(new string[] { c.Activity.WorkflowInstanceKey }, c.MainItem.GetRelItemKeys("WORKFLOWINSTANCE", "DOCUMENTARCHIVEWF", true));
            // The ?? lets an empty result be either null or an empty array.
            Assert.Empty(c.MainItem.GetRelItemKeys("WORKFLOWINSTANCE", "DOCUMENTWF", true) ?? new string[0]);
        }

        [Fact]
        public void UnlinkWorkflowsFromMainItemHasTheEditFormHandleTheOpenActivitiesWhenSetSo()
        {
            // The setting is only in a copy of the settings file, so only the App built from it
            // sees it; m_App keeps the usual settings.
            string sSettingsFile = SettingsWith("HandleActivityWithUnlinkWorkflow", "true");
            App app = new App("TESTS", sSettingsFile);
            // The file is deleted right after the App is built, so the test relies on the
            // constructor having read it.
            File.Delete(sSettingsFile);
            app.User = new DornenoUser(app, m_sHandler);
            // The fourth argument is true here, and start is connected to both actions, so both
            // open at once when the workflow is linked.
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Parallel "), "DOCUMENT", true);
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diCheck = wf.Link(LinkType.Action, Unique("Check "), 2);
            DornenoItemWFLink diInform = wf.Link(LinkType.Action, Unique("Inform "), 2);
            wf.HandledByRole(diCheck, m_sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.HandledByRole(diInform, m_sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.Connect(diStart, diCheck);
            wf.Connect(diStart, diInform);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // The workflow is linked through m_App; only the unlinking runs through the App with
            // the setting.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            ODornenoItemWFLinkInstance[] aOpen = ActiveActivities(diCase.ItemKey);
            // Two open activities are expected, one for each action.
            Assert.Equal(2, aOpen.Length);

            ((AppWorkFlow)app.WorkFlow).UnlinkWorkflowsFromMainItem(DornenoItem.DornenoItem.GetIDornenoItemFromKey(diCase.ItemKey, app));

            foreach (ODornenoItemWFLinkInstance diOpen in aOpen)
            {
                // With the setting on, the open activities are completed and kept, not deleted.
                ODornenoItemWFLinkInstance diActivity = Reload(diOpen);
                Assert.False(diActivity.IsDeleted);
                Assert.True(diActivity.IsCompleted);
            }
            // The one shared instance ends up archived on the case.
            Assert.Equal(new string[] { aOpen[0].WorkflowInstanceKey }, new DornenoItemDocument(diCase.ItemKey, m_App).GetRelItemKeys("WORKFLOWINSTANCE", "DOCUMENTARCHIVEWF", true));
        }

        [Fact]
        public void RollbackFollowingActivitesReopensTheActivityAndDropsTheNextOne()
        {
            DornenoItemGeneral diHandler = new DornenoItemGeneral(m_App.User.UserItemKey, m_App);
            // TEXT9 on the handler's own item is set to RollbackWorkflow; the user is built again
            // afterwards so the new value is read.
            diHandler.ItemDataRow["TEXT9"] = "RollbackWorkflow";
            diHandler.Commit();
            m_App.User = new DornenoUser(m_App, m_sHandler);
            Case c = new Case(this, false);
            // The check is marked as handled and committed, which opens the approve step as the
            // single open activity.
            c.Activity.UpdateItemDataRowForHandling();
            c.Activity.Commit();
            ODornenoItemWFLinkInstance diNext = Assert.Single(ActiveActivities(c.ItemKey));

            // Rolling back from the reloaded check reopens it and deletes the activity that
            // followed.
            Assert.True(Reload(c.Activity).RollbackFollowingActivites());

            ODornenoItemWFLinkInstance diReopened = Assert.Single(ActiveActivities(c.ItemKey));
            Assert.Equal(c.Activity.ItemKey, diReopened.ItemKey);
            Assert.True(Reload(diNext).IsDeleted);
        }

        [Fact]
        public void ActionsAreOfferedOnAnActivityUntilItIsHandled()
        {
            Case c = new Case(this, false);
            // Before handling, the handler, a role member, is offered both COMPLETE and ASSIGN.
            Assert.True(Engine.ValidatePrivilegeForActions(c.Activity, "COMPLETE"));
            Assert.True(Engine.ValidatePrivilegeForActions(c.Activity, "ASSIGN"));

            // Once handled and committed, the activity is no longer open to the handler for these
            // actions.
            c.Activity.UpdateItemDataRowForHandling();
            c.Activity.Commit();

            ODornenoItemWFLinkInstance diHandled = Reload(c.Activity);
            Assert.False(diHandled.CanHandleActivity(m_App.User, true));
            Assert.False(Engine.ValidatePrivilegeForActions(diHandled, "COMPLETE"));
            Assert.False(Engine.ValidatePrivilegeForActions(diHandled, "ASSIGN"));
            string sAdmin = Unique("a");
            DornenoItemGeneral diAdmin = new DornenoItemGeneral(WorkflowBuilder.User(m_App, sAdmin, Unique("Admin ")), m_App);
            // BOL2 set on a new user's item is expected to let that user handle the activity even
            // after it has been handled.
            diAdmin.ItemDataRow["BOL2"] = "1";
            diAdmin.Commit();
            Assert.True(diHandled.CanHandleActivity(new DornenoUser(m_App, sAdmin), true));
        }

        [Fact]
        public void AnEditFormNamingTheHandlerOfAnActivityThatNeedsASignatureAsksForItAndSavesTheRest()
        {
            Case c = new Case(this, false);
            // GetActionInfo returns a '|'-separated value whose first part is the action's item
            // key; BOL4 is set on that action.
            DornenoItemGeneral diAction = new DornenoItemGeneral(m_App.Item.GetActionInfo(c.CheckAction, "DOCUMENT").Split('|')[0], m_App);
            diAction.ItemDataRow["BOL4"] = "1";
            diAction.Commit();
            XmlDocument xdForm = new XmlDocument();
            // The edit form names the check action in TEXT7, the handler in TEXT5 and a memo.
            xdForm.LoadXml("<ITEM><TEXT7>" + c.CheckAction + "</TEXT7><TEXT5>" + m_sHandlerName + "</TEXT5><MEMO>Papers are complete</MEMO></ITEM>");

            Assert.True(c.Activity.UpdateByEditFormXml(xdForm));

            // Because the action has BOL4 set, the update asks for authentication, leaves TEXT5
            // empty and still stores the memo.
            Assert.True(c.Activity.ShowAuthenticationWindows);
            Assert.Equal(string.Empty, DornenoGlobal.ConvertNullAndTrim(c.Activity.ItemDataRow["TEXT5"]));
            Assert.Equal("Papers are complete", c.Activity.Memo);
        }

        [Fact]
        public void TheCreatorAndTheRoleOfAManualActivityMayChangeItsHandlerAndAStrangerMayNot()
        {
            Case c = new Case(this, false);
            // The manual action is created while the handler is the current user, and TEXT3 gives
            // it the role.
            DornenoItemActionLinkInstance diManual = Engine.LinkManualWorkflowAction(c.MainItem);
            diManual.ItemDataRow["TEXT3"] = m_sRoleName;
            diManual.Commit();

            foreach (string sUser in new string[] { m_sHandler, m_sColleague, m_sStranger })
            {
                // Each user is logged in before the check; the activity is reloaded every time.
                m_App.User = new DornenoUser(m_App, sUser);
                // The handler is the creator and the colleague a role member; the stranger is
                // neither.
                bool bMayChange = sUser != m_sStranger;
                Assert.Equal(bMayChange, Reload(diManual).CanChangeHandler());
                // Offering FORWARD follows the same rule as CanChangeHandler.
                Assert.Equal(bMayChange, Engine.ValidatePrivilegeForActions(Reload(diManual), "FORWARD"));
            }
        }

        [Fact]
        public void AnActivityTellsEachUserWhetherHeMayHandleIt()
        {
            Case c = new Case(this, false);
            // A freshly linked manual activity is reloaded from storage before being asked.
            ODornenoItemWFLinkInstance diManual = Reload(Engine.LinkManualWorkflowAction(c.MainItem));

            Assert.True(diManual.CanHandleActivity(new DornenoUser(m_App, m_sHandler), true));
            // The stranger, outside the role, may not handle it.
            Assert.False(diManual.CanHandleActivity(new DornenoUser(m_App, m_sStranger), true));
        }

        [Fact]
        public void DueDatesCountWeekdaysWhereTheWorkflowSays()
        {
            // The Case counts weekdays: the workflow and the check each get a 1-day term with BOL6
            // set.
            Case c = new Case(this, false, true);
            // Finds the next Friday from today, or today if it is one: on a Wednesday (5 - 3 + 7)
            // % 7 = 2, on a Saturday (5 - 6 + 7) % 7 = 6. The 10 hours keep the time part in the
            // comparison.
            DateTime dtFriday = DateTime.Today.AddDays(((int)DayOfWeek.Friday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(10);

            c.Activity.ItemDataRow["DATE1"] = dtFriday;
            // The due date is recalculated from the new start before it is committed by the reload
            // below.
            Assert.True(c.Activity.CalculateDueDate());
            IDornenoItemWFInstance diInstance = Reload(c.Activity).WorkflowInstance;
            diInstance.ItemDataRow["DATE1"] = dtFriday;
            Assert.True(diInstance.CalculateDueDate());

            // One weekday after a Friday is the Monday, three calendar days later; the instance's
            // due date gives the same.
            Assert.Equal(dtFriday.AddDays(3), DornenoGlobal.ConvertNullToDate(Reload(c.Activity).ItemDataRow["DATE3"]));
            Assert.Equal(dtFriday.AddDays(3), DornenoGlobal.ConvertNullToDate(new DornenoItemGeneral(diInstance.ItemKey, m_App).ItemDataRow["DATE2"]));
        }

        [Fact]
        public void RemindersAreDueTheirDaysBeforeTheDueDateOnce()
        {
            Case c = new Case(this, false);
            // The activity's due date is set three days from today.
            c.Activity.ItemDataRow["DATE3"] = DateTime.Today.AddDays(3);
            string sField = null;

            // A first reminder 5 days before a due date 3 days away is due and names BOL9 as its
            // field.
            Assert.True(c.Activity.SendFirstNotificationMail(5, ref sField));
            Assert.Equal("BOL9", sField);
            // A second reminder 1 day before is not due yet, and the field comes back empty.
            Assert.False(c.Activity.SendSecondNotificationMail(1, ref sField));
            Assert.Equal(string.Empty, sField);
            // At 3 days before, the second reminder is due and names BOL10.
            Assert.True(c.Activity.SendSecondNotificationMail(3, ref sField));
            Assert.Equal("BOL10", sField);
            // With BOL9 set the first reminder counts as sent and is not due again.
            c.Activity.ItemDataRow["BOL9"] = "1";
            Assert.False(c.Activity.SendFirstNotificationMail(5, ref sField));
        }

        private AppWorkFlow Engine
        {
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        /// <summary>The activity as it is stored now.</summary>
        private ODornenoItemWFLinkInstance Reload(IDornenoItem diActivity)
        {
            // Loads a new object of the WORKFLOWLINKINSTANCE type by key, so all state comes from
            // storage and not from the object passed in.
            return (ODornenoItemWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.ItemKey, m_App, "WORKFLOWLINKINSTANCE");
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        private ODornenoItemWFLinkInstance[] ActiveActivities(string sMainItemKey)
        {
            // The list WorkflowBuilder returns for the main item, as an array for Assert.Single
            // and Assert.Empty.
            return WorkflowBuilder.ActiveActivities(m_App, sMainItemKey).ToArray();
        }

        /// <summary>The audit trail of an item: the trails of its audit records, one a line.</summary>
        private string AuditTrail(string sItemKey)
        {
            // Every audit record of the item, with no index hint.
            DataTable dt = m_App.DataConn.GetDataTable("SELECT TRAIL FROM AUDITTRAIL WHERE ITEM_KEY=@key", DornenoApp.Db.Index.None, "AUDITTRAIL", "@key", sItemKey);
            string sTrail = string.Empty;
            foreach (DataRow dr in dt.Rows)
            {
                // Each trail is trimmed and ends with a newline; no records give an empty string.
                sTrail += DornenoGlobal.ConvertNullAndTrim(dr["TRAIL"]) + "\n";
            }
            return sTrail;
        }

        /// <summary>The settings file of the tests with one setting added.</summary>
        private string SettingsWith(string sKey, string sValue)
        {
            // Reads the settings file of the running App and adds an add element with key and
            // value under appSettings.
            XmlDocument xdSettings = new XmlDocument();
            xdSettings.Load(m_App.Config.SettingsFile);
            XmlElement xeSetting = xdSettings.CreateElement("add");
            xeSetting.SetAttribute("key", sKey);
            xeSetting.SetAttribute("value", sValue);
            xdSettings.SelectSingleNode("/configuration/appSettings").AppendChild(xeSetting);
            // Saved as a new file in the temp folder; the caller deletes it.
            string sFile = Path.Combine(Path.GetTempPath(), Unique("Dorneno.") + ".config");
            xdSettings.Save(sFile);
            return sFile;
        }

        /// <summary>
        /// A case with a running workflow start - check (role, 2 days) - approve (role) - end: a
        /// document, or a folder of a case type (service term 10 days, legal term 20, extension
        /// 7, extensible) with its status "In behandeling"; bWeekdays counts the terms of the
        /// workflow (1 day) and the check (1 day) in weekdays; eForward is how the check may be
        /// forwarded.
        /// </summary>
        private class Case
        {
            private readonly OperationTests m_Tests;
            /// <summary>
            /// Set only for a folder case; for a document case it stays null.
            /// </summary>
            private readonly string m_sStatusKey;

            public Case(OperationTests tests, bool bFolder, bool bWeekdays = false, ForwardType eForward = ForwardType.DoNotForward)
            {
                m_Tests = tests;
                App app = tests.m_App;
                string sType = bFolder ? "FOLDER" : "DOCUMENT";
                // The workflow's term is 1 day when counting weekdays, otherwise 10.
                Workflow = new WorkflowBuilder(app, Unique("Permit "), sType, false, bWeekdays ? 1 : 10);
                CheckAction = Unique("Check ");
                ApproveAction = Unique("Approve ");
                DornenoItemWFLink diStart = Workflow.Link(LinkType.Start);
                // The check's term is 1 day when counting weekdays, otherwise 2; the approve step
                // always has 2.
                Check = Workflow.Link(LinkType.Action, CheckAction, bWeekdays ? 1 : 2);
                DornenoItemWFLink diApprove = Workflow.Link(LinkType.Action, ApproveAction, 2);
                End = Workflow.Link(LinkType.End);
                Workflow.HandledByRole(Check, tests.m_sRoleKey, "DISTALGOASSIGNTOUSERROLE");
                Workflow.HandledByRole(diApprove, tests.m_sRoleKey, "DISTALGOASSIGNTOUSERROLE");
                // Links are connected in the order given, so the check is the first activity after
                // the start.
                Workflow.Connect(diStart, Check, diApprove, End);
                // The forward type is stored in NUM6 of the check link and committed before the
                // workflow is linked.
                Check.ItemDataRow["NUM6"] = (int)eForward;
                Check.Commit();
                // BOL6 set on both the workflow and the check makes their terms count in weekdays.
                if (bWeekdays)
                {
                    Workflow.Workflow.ItemDataRow["BOL6"] = "1";
                    Workflow.Workflow.Commit();
                    Check.ItemDataRow["BOL6"] = "1";
                    Check.Commit();
                }

                IDornenoItem diCase;
                if (bFolder)
                {
                    // The case type carries BOL1 and the terms of 10, 20 and 7 days; the folder
                    // gets its dates from these.
                    DornenoItemGeneral diCaseType = new DornenoItemGeneral(null, app);
                    diCaseType.NewItem("CASETYPES", "CASETYPE");
                    diCaseType.ItemDataRow["SUBJECT1"] = Unique("Permit ");
                    diCaseType.ItemDataRow["BOL1"] = "1";
                    diCaseType.ItemDataRow["NUM1"] = 10;
                    diCaseType.ItemDataRow["NUM2"] = 20;
                    diCaseType.ItemDataRow["NUM3"] = 7;
                    diCaseType.Commit();
                    // The status "In behandeling" belongs to the case type, and its key is kept
                    // for SetStatusRejectedTo.
                    DornenoItemGeneral diStatus = new DornenoItemGeneral(null, app);
                    diStatus.NewItem(diCaseType.ItemKey, "CASETYPESTATUS");
                    diStatus.ItemDataRow["TEXT1"] = "In behandeling";
                    diStatus.Commit();
                    m_sStatusKey = diStatus.ItemKey;
                    // The book container holds folders, and TEXT4 ties it to the case type.
                    DornenoItemGeneral diBook = new DornenoItemGeneral(null, app);
                    diBook.NewItem("FOLDERMENU", "CONTAINER");
                    diBook.ItemDataRow["TEXT1"] = "Cases";
                    diBook.ItemDataRow["ITEMTYPE_KEY2"] = "FOLDER";
                    diBook.ItemDataRow["TEXT4"] = diCaseType.ItemKey;
                    diBook.Commit();
                    DornenoItemFolder diFolder = new DornenoItemFolder(null, app);
                    diFolder.NewItem(diBook.ItemKey, "FOLDER");
                    diFolder.ItemDataRow["SUBJECT1"] = Unique("Case ");
                    diFolder.ItemDataRow["TITLE"] = "In behandeling";
                    diFolder.ItemDataRow["DOCUMENT_DATE"] = DateTime.Today;
                    // The folder's terms are filled in by hand to match the case type: today plus
                    // 10 and today plus 20.
                    diFolder.ItemDataRow["DATE1"] = DateTime.Today.AddDays(10);
                    diFolder.ItemDataRow["DATE2"] = DateTime.Today.AddDays(20);
                    diFolder.Commit();
                    diCase = diFolder;
                }
                else
                {
                    diCase = WorkflowBuilder.Document(app, Unique("Case "));
                }
                ItemKey = diCase.ItemKey;
                // Linking has to return an empty string, and then exactly one activity, the check,
                // is open.
                Assert.Equal(string.Empty, tests.Engine.LinkWorkflow(diCase, Workflow.Key));
                Activity = Assert.Single(tests.ActiveActivities(ItemKey));
            }

            public WorkflowBuilder Workflow { get; private set; }

            public DornenoItemWFLink Check { get; private set; }

            public DornenoItemWFLink End { get; private set; }

            public string CheckAction { get; private set; }

            public string ApproveAction { get; private set; }

            public string ItemKey { get; private set; }

            /// <summary>The open check activity after the start.</summary>
            public ODornenoItemWFLinkInstance Activity { get; private set; }

            /// <summary>The case as it is stored now.</summary>
            public IDornenoItem MainItem
            {
                get { return DornenoItem.DornenoItem.GetIDornenoItemFromKey(ItemKey, m_Tests.m_App); }
            }

            /// <summary>A case rejected in its status goes back to the role.</summary>
            public void SetStatusRejectedTo(string sRoleName)
            {
                // Writes the role name to SURNAME of the folder's status, for RejectCase to read;
                // it depends on m_sStatusKey, so only a folder case has one.
                DornenoItemGeneral diStatus = new DornenoItemGeneral(m_sStatusKey, m_Tests.m_App);
                diStatus.ItemDataRow["SURNAME"] = sRoleName;
                diStatus.Commit();
            }
        }
    }
}
