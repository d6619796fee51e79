/*
 * Exercises the workflow engine end to end: each test builds a small workflow with
 * WorkflowBuilder, starts it on a fresh case through Engine.LinkWorkflow (or an asynchronous
 * start), advances it by committing handled activities, and checks the open activities, link
 * instances, paths and action books that result. Every test runs against m_App with a freshly
 * created user as current user, and every name is made unique so tests do not see each other's
 * data. The private helpers at the end build the workflow shapes and read results. Active lists
 * open activities, Instances lists every instance of one link, and Titles turns either list into
 * sorted titles for comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// Routing of running workflows: parallel branches and their collector, the "everyone"
    /// distribution, wait points, sub-workflows through a decision and the handler assignment.
    /// </summary>
    public class WorkflowRoutingTests
    {
        /// <summary>
        /// A new App per test instance; Engine and all helpers read this field, so swapping it (as
        /// the minimum wait period test does) redirects every helper.
        /// </summary>
        private App m_App = TestApp.Create();

        /// <summary>
        /// Creates a unique user and makes it the current user, so starts and handling in every
        /// test run under a known identity.
        /// </summary>
        public WorkflowRoutingTests()
        {
            string sUserName = Unique("u");
            WorkflowBuilder.User(m_App, sUserName, Unique("Jansen"));
            m_App.User = new DornenoUser(m_App, sUserName);
        }

        [Fact]
        public void ParallelBranchesGoOnOnlyWhenTheCollectorHasAllOfThem()
        {
            DornenoItemWFLink diLeft, diRight, diCollect;
            // The three out values give the tests the link definitions, which Instances needs to
            // find the per-case instances of each link.
            DornenoItemDocument diCase = Start(ParallelWorkflow(out diLeft, out diRight, out diCollect));

            // Both branches open at once; Titles sorts, so the order the engine lists them in does
            // not matter.
            Assert.Equal(new[] { "Left", "Right" }, Titles(Active(diCase)));
            Handle(Active(diCase, "Left"));
            // With only Left handled the collector does not pass on, so nothing beyond Right is
            // open yet.
            Assert.Equal(new[] { "Right" }, Titles(Active(diCase)));
            Handle(Active(diCase, "Right"));
            Assert.Equal(new[] { "After" }, Titles(Active(diCase)));
            IDornenoItemWFLinkInstance diCollector = Assert.Single(Instances(diCase, diCollect));
            // GetPath returns comma-separated instance keys; the collector's path must hold the
            // instance key of each branch, showing it joined both.
            Assert.Contains(Assert.Single(Instances(diCase, diLeft)).ItemKey, Engine.GetPath(diCollector.ItemKey).Split(','));
            Assert.Contains(Assert.Single(Instances(diCase, diRight)).ItemKey, Engine.GetPath(diCollector.ItemKey).Split(','));
        }

        [Fact]
        public void ACollectorDeletedBeforeItIsHandledIsNotTakenUpAgain()
        {
            DornenoItemWFLink diLeft, diRight, diCollect;
            DornenoItemDocument diCase = Start(ParallelWorkflow(out diLeft, out diRight, out diCollect));
            Handle(Active(diCase, "Left"));
            // After Left is handled exactly one collector instance exists, which is deleted before
            // Right arrives.
            IDornenoItemWFLinkInstance diDeleted = Assert.Single(Instances(diCase, diCollect));
            diDeleted.DeleteItem();

            Handle(Active(diCase, "Right"));

            IDornenoItemWFLinkInstance diCollector = Assert.Single(Instances(diCase, diCollect));
            // Handling Right creates a fresh collector instead of reusing the deleted one, and
            // that fresh collector completes at once, so After opens.
            Assert.NotEqual(diDeleted.ItemKey, diCollector.ItemKey);
            Assert.True(diCollector.IsCompleted);
            Assert.Equal(new[] { "After" }, Titles(Active(diCase)));
        }

        [Fact]
        public void EveryoneGetsTheActivityAndTheNextLinkWaitsForAllOfThem()
        {
            List<string> lstMembers = new List<string>();
            // Three members are made and their keys collected, to compare against the handlers the
            // distribution assigns.
            string sRoleKey = RoleWithMembers(3, lstMembers);
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Everyone "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diAdvise = wf.Link(LinkType.Action, "Advise", 1);
            DornenoItemWFLink diDecide = wf.Link(LinkType.Action, "Decide", 1);
            // DISTALGOEVERYONE makes one Advise activity per role member.
            wf.HandledByRole(diAdvise, sRoleKey, "DISTALGOEVERYONE");
            wf.Connect(diStart, diAdvise, diDecide);
            DornenoItemDocument diCase = Start(wf);

            List<IDornenoItemWFLinkInstance> lstAdvice = Active(diCase);
            Assert.Equal(new[] { "Advise", "Advise", "Advise" }, Titles(lstAdvice));
            List<string> lstHandlers = lstAdvice.ConvertAll(d => d.ActionHandlerKey);
            lstHandlers.Sort(StringComparer.Ordinal);
            lstMembers.Sort(StringComparer.Ordinal);
            // Both lists are sorted ordinally so the comparison checks that each member got
            // exactly one activity, whatever the creation order.
            Assert.Equal(lstMembers, lstHandlers);
            // Exactly one of the three activities carries two keys in the WFLINKINSTDISTEVERYONE
            // relation, i.e. one per sibling; a null result counts as not matching.
            Assert.Single(lstAdvice, d => d.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFLINKINSTDISTEVERYONE", true)?.Length == 2);

            Handle(lstAdvice[0]);
            Handle(lstAdvice[1]);
            // After two of three are handled the remaining Advise is still the only open activity;
            // Decide waits for all of them.
            Assert.Equal(new[] { "Advise" }, Titles(Active(diCase)));
            Handle(lstAdvice[2]);
            Assert.Equal(new[] { "Decide" }, Titles(Active(diCase)));
            // Decide's path must hold all three Advise instances, showing the link joined every
            // distributed activity.
            string[] asPath = Engine.GetPath(Active(diCase, "Decide").ItemKey).Split(',');
            Assert.All(lstAdvice, d => Assert.Contains(d.ItemKey, asPath));
        }

        [Fact]
        public void AWaitPointIsDueAsItsWaitingTypeSays()
        {
            DornenoItemWFLink diToday;
            // A wait until today is already due, so no wait instance is kept and the workflow goes
            // straight on to the next action.
            DornenoItemDocument diCase = Start(WaitWorkflow(WaitingType.UntilDate, dr => dr["DATE1"] = DateTime.Today, out diToday));
            Assert.Empty(Instances(diCase, diToday));
            Assert.Equal(new[] { "After the wait" }, Titles(Active(diCase)));
            // The per-user expiring cache flag must not be left set after the start.
            Assert.False(DornenoGlobal.ConvertNullToBool(m_App.Cache.ExpiringCache[m_App.User.UserName + "AlreadyInstantiatingWfAction"]));

            DateTime dtUntil = DateTime.Today.AddDays(3).AddHours(9);
            // A future date 3 days plus 9 hours ahead; the due date (DATE3) must be that exact
            // moment and the workflow instance's DATE2 must match it too.
            IDornenoItemWFLinkInstance diWait = WaitPoint(WaitingType.UntilDate, dr => { dr["DATE1"] = dtUntil; dr["BOL1"] = "1"; });
            Assert.Equal(dtUntil, Due(diWait));
            Assert.Equal(dtUntil, DornenoGlobal.ConvertNullToDate(new DornenoItemWFInstance(diWait.WorkflowInstanceKey, m_App).ItemDataRow["DATE2"]));

            // NUM5 days, PHONE1 hours and PHONE2 minutes are added to the start moment: started +
            // 2 days + 3 hours + 15 minutes.
            diWait = WaitPoint(WaitingType.UntilNumberOfDays, dr => { dr["NUM5"] = 2; dr["PHONE1"] = "3"; dr["PHONE2"] = "15"; });
            Assert.Equal(Started(diWait).AddDays(2).AddHours(3).AddMinutes(15), Due(diWait));
            // With NUM6 set to the work-hours count type the due date must instead come from the
            // engine's own CalculateWeekDate for 2 days and 3 hours.
            diWait = WaitPoint(WaitingType.UntilNumberOfDays, dr => { dr["NUM5"] = 2; dr["PHONE1"] = "3"; dr["NUM6"] = (int)WaitHoursCountInType.WorkHoursBetwBeginAndEndTime; });
            Assert.Equal(Engine.CalculateWeekDate(Started(diWait), 2, 3), Due(diWait));

            DateTime dtIn3Days = DateTime.Today.AddDays(3);
            // Maps DayOfWeek (Sunday 0) to Monday 1 to Sunday 7: a Sunday gives (0+6)%7+1 = 7, a
            // Monday (1+6)%7+1 = 1.
            diWait = WaitPoint(WaitingType.UntilNextDayOfWeek, dr => dr["NUM5"] = ((int)dtIn3Days.DayOfWeek + 6) % 7 + 1);
            Assert.Equal(dtIn3Days, Due(diWait));

            // Yields a day from 1 to 28 that exists in every month: the 5th gives 6, the 28th
            // gives 1, the 31st gives 4.
            int iDay = DateTime.Today.Day % 28 + 1;
            // When the day wrapped to below today (the 31st giving 4), the expected date is that
            // day next month; otherwise it is this month.
            DateTime dtDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, iDay).AddMonths(DateTime.Today.Day > iDay ? 1 : 0);
            diWait = WaitPoint(WaitingType.UntilNextDayOfMonth, dr => dr["NUM5"] = iDay);
            Assert.Equal(dtDay, Due(diWait));

            DateTime dtTomorrow = DateTime.Today.AddDays(1);
            // NUM6 is tomorrow's weekday (Monday = 1) and NUM5 its week of the month, e.g. day 15
            // gives 14/7+1 = 3; only the date part of the due moment is compared.
            diWait = WaitPoint(WaitingType.UntilNextWeekOfDay, dr => { dr["NUM6"] = ((int)dtTomorrow.DayOfWeek + 6) % 7 + 1; dr["NUM5"] = (dtTomorrow.Day - 1) / 7 + 1; });
            Assert.Equal(dtTomorrow, Due(diWait).Date);

            DateTime dtField = DateTime.Today.AddDays(4).AddHours(10);
            // TEXT2 on the link names the case field to read, and the case's DATE5 is filled
            // before the start so the due date is that field's value.
            diWait = WaitPoint(WaitingType.UntilDateInDatefield, dr => dr["TEXT2"] = "DATE5", dr => dr["DATE5"] = dtField);
            Assert.Equal(dtField, Due(diWait));
        }

        [Fact]
        public void TheWorkflowGoesOnWhenTheWaitIsCompleted()
        {
            // PHONE1 names the case field TEXT4 and TEXT2 the value it must reach; the case starts
            // without it, so the wait stays open.
            IDornenoItemWFLinkInstance diWait = WaitPoint(WaitingType.UntilWaitingPointStatusHasBeenAchieved, dr => { dr["PHONE1"] = "TEXT4"; dr["TEXT2"] = "Ready"; });
            // The cast to the concrete wait point type is needed to call WaitCompleted.
            Dorneno.DornenoItems.ODornenoItemWaitPointLinkInstance diWaitPoint = (Dorneno.DornenoItems.ODornenoItemWaitPointLinkInstance)diWait;
            Assert.False(diWaitPoint.WaitCompleted());
            // While waiting, the case has no open activities at all.
            Assert.Empty(Active(diWait.MainItem));

            DornenoItemDocument diCase = new DornenoItemDocument(diWait.MainItemKey, m_App);
            diCase.ItemDataRow["TEXT4"] = "Ready";
            diCase.Commit();
            // Reloads the instance so WaitCompleted is evaluated on the stored state after the
            // case change.
            diWait = Load(diWait.ItemKey);
            Assert.True(((Dorneno.DornenoItems.ODornenoItemWaitPointLinkInstance)diWait).WaitCompleted());
            Handle(diWait);
            Assert.Equal(new[] { "After the wait" }, Titles(Active(diWait.MainItem)));
        }

        [Fact]
        public void AWaitPointPassedAgainWithinTheMinimumPeriodKeepsWaiting()
        {
            // The original app is kept so the finally block can restore it even when an assertion
            // fails.
            App app = m_App;
            try
            {
                // An app with a minimum wait period of 10 minutes; the current user is recreated
                // on it, since users are built per app.
                m_App = WorkflowBuilder.AppWith("MinimumWaitLinkPeriodInMinutes", "10");
                m_App.User = new DornenoUser(m_App, app.User.UserName);
                // The case already holds TEXT4 = "Ready" and the loop leads After back to the
                // wait, so the first pass completes at once.
                IDornenoItemWFLinkInstance diWait = WaitPoint(WaitingType.UntilWaitingPointStatusHasBeenAchieved, dr => { dr["PHONE1"] = "TEXT4"; dr["TEXT2"] = "Ready"; }, dr => dr["TEXT4"] = "Ready", true);
                Assert.True(diWait.IsCompleted);
                Handle(Active(diWait.MainItem, "After the wait"));

                // Handling After reaches the wait point a second time within the 10 minutes,
                // giving a second instance that stays open and leaves nothing active.
                IDornenoItemWFLinkInstance diAgain = Assert.Single(Instances(diWait.MainItem, diWait.WorkflowLink), d => d.ItemKey != diWait.ItemKey);
                Assert.False(diAgain.IsCompleted);
                Assert.Empty(Active(diWait.MainItem));
            }
            finally
            {
                m_App = app;
            }
        }

        [Fact]
        public void ASubWorkflowDecisionGoesOnWithTheResultOfTheSubWorkflowsEnd()
        {
            WorkflowBuilder sub = new WorkflowBuilder(m_App, Unique("Sub "));
            DornenoItemWFLink diSubStart = sub.Link(LinkType.Start);
            DornenoItemWFLink diSubTask = sub.Link(LinkType.Action, "Sub task", 1);
            DornenoItemWFLink diSubEnd = sub.Link(LinkType.End);
            // The end link's DEPARTMENT holds a table value with the text "Approved", which the
            // parent decision compares against.
            diSubEnd.ItemDataRow["DEPARTMENT"] = TableValue("Approved");
            diSubEnd.Commit();
            sub.Connect(diSubStart, diSubTask, diSubEnd);

            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // LinkWorkflow returns an empty string on success; the parent starts and its decision
            // launches the sub-workflow.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, SubWorkflowCaller(sub.Key, diCase).Key));

            IDornenoItemWFLinkInstance diWaiting = Assert.Single(Active(diCase));
            // The waiting decision instance links to exactly one sub-workflow instance through the
            // SUBWORKFLOWINSTANCE relation.
            string sSubInstanceKey = Assert.Single(diWaiting.GetRelItemKeys("WORKFLOWINSTANCE", "SUBWORKFLOWINSTANCE", true));
            DornenoItemDocument diSubCase = new DornenoItemDocument(Engine.GetItemFromWorkFlowInstance(sSubInstanceKey), m_App);
            Assert.NotEqual(diCase.ItemKey, diSubCase.ItemKey);
            // The sub-workflow runs on a separate case that sits under the same parent as the
            // calling case.
            Assert.Equal(diCase.ParentItem, diSubCase.ParentItem);

            Handle(Active(diSubCase, "Sub task"));
            // Handling the only sub task ends the sub-workflow, marks the sub case processed and
            // routes the parent to Approved.
            Assert.True(new DornenoItemDocument(diSubCase.ItemKey, m_App).IsProcessed);
            Assert.Equal(new[] { "Approved" }, Titles(Active(diCase)));
        }

        [Fact]
        public void ASubWorkflowThatEndsAtOnceGivesItsResultToTheDecisionOfADutchUser()
        {
            string sUserName = Unique("u");
            // A new user whose TEXT1 is "NL" becomes the current user, so the start and the
            // sub-workflow's immediate end both run under that user.
            DornenoItemGeneral diUser = new DornenoItemGeneral(WorkflowBuilder.User(m_App, sUserName, Unique("de Vries")), m_App);
            diUser.ItemDataRow["TEXT1"] = "NL";
            diUser.Commit();
            m_App.User = new DornenoUser(m_App, sUserName);
            WorkflowBuilder sub = new WorkflowBuilder(m_App, Unique("Sub "));
            DornenoItemWFLink diSubEnd = sub.Link(LinkType.End);
            diSubEnd.ItemDataRow["DEPARTMENT"] = TableValue("Approved");
            diSubEnd.Commit();
            // Start connects straight to End, so the sub-workflow finishes during the parent's
            // start.
            sub.Connect(sub.Link(LinkType.Start), diSubEnd);

            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, SubWorkflowCaller(sub.Key, diCase).Key));

            // The decision must still receive the result and open Approved.
            Assert.Equal(new[] { "Approved" }, Titles(Active(diCase)));
        }

        [Fact]
        public void TheLinksUserOrTheCasesHandlerOrThePreviousHandlerHandlesTheActivityFromTheirActionBook()
        {
            string sUserName = Unique("u");
            string sUserKey = WorkflowBuilder.User(m_App, sUserName, Unique("Visser"));
            string sOtherName = Unique("u");
            string sOtherKey = WorkflowBuilder.User(m_App, sOtherName, Unique("Bakker"));
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Handlers "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diByUser = wf.Link(LinkType.Action, "By the user", 1);
            DornenoItemWFLink diByPrevious = wf.Link(LinkType.Action, "By the previous handler", 1);
            DornenoItemWFLink diByCase = wf.Link(LinkType.Action, "By the handler of the case", 1);
            wf.HandledByUser(diByUser, sUserKey);
            // %PREVHANDLER% takes the handler of the activity before; %HANDLER% takes the handler
            // named in a case field.
            wf.HandledByUser(diByPrevious, "%PREVHANDLER%");
            wf.HandledByUser(diByCase, "%HANDLER%");
            // TEXT2 on the link names the case field (TEXT4) that holds the handler.
            diByCase.ItemDataRow["TEXT2"] = "TEXT4";
            diByCase.Commit();
            wf.Connect(diStart, diByUser, diByPrevious, diByCase, wf.Link(LinkType.End));
            // The case's TEXT4 is a USERMENU list field holding the other user's full name, which
            // must resolve to that user's key.
            DornenoItemDocument diCase = CaseWithField("TEXT4", "USERMENU", new DornenoUser(m_App, sOtherName).FullName);
            // The action book relation of the first user, keyed by the 18-character user key.
            string sActiveBook = "AB_ACTIVE_" + DornenoUser.ToUserKey18(sUserName);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            IDornenoItemWFLinkInstance diActivity = Active(diCase, "By the user");
            Assert.Equal(sUserKey, diActivity.ActionHandlerKey);
            Assert.Equal(new DornenoUser(m_App, sUserName).FullName, diActivity.ActionHandler);
            Assert.True(m_App.Item.ItemRelExists(sActiveBook, diActivity.ItemKey));
            // The cached pending count of that book is 1 right after the start.
            Assert.Equal(1, CommonWeb.UpdateCachedPendingItemsCount(m_App, sActiveBook, 0));

            Handle(diActivity);
            // Handling moves the activity from the active book to the handled book of the same
            // user.
            Assert.False(m_App.Item.ItemRelExists(sActiveBook, diActivity.ItemKey));
            Assert.True(m_App.Item.ItemRelExists("AB_HANDLED_" + DornenoUser.ToUserKey18(sUserName), diActivity.ItemKey));
            diActivity = Active(diCase, "By the previous handler");
            Assert.Equal(sUserKey, diActivity.ActionHandlerKey);
            // The count stays 1: the handled activity left the book but the previous-handler
            // activity went to the same user.
            Assert.Equal(1, CommonWeb.UpdateCachedPendingItemsCount(m_App, sActiveBook, 0));

            Handle(diActivity);
            // After the second activity the book is empty, since the third goes to the other user
            // named in the case.
            Assert.Equal(0, CommonWeb.UpdateCachedPendingItemsCount(m_App, sActiveBook, 0));
            diActivity = Active(diCase, "By the handler of the case");
            Assert.Equal(sOtherKey, diActivity.ActionHandlerKey);
            Assert.True(m_App.Item.ItemRelExists("AB_ACTIVE_" + DornenoUser.ToUserKey18(sOtherName), diActivity.ItemKey));
        }

        [Fact]
        public void TheRoleOfTheCaseKeepsTheActivityInItsActionBook()
        {
            string sRoleName = Unique("Desk ");
            string sRoleKey = WorkflowBuilder.Role(m_App, sRoleName);
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Role of the case "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diByRole = wf.Link(LinkType.Action, "By the role of the case", 1);
            // %USERROLE% with DISTALGOASSIGNTOUSERROLE takes the role named in the case field
            // TEXT2 points to, here TEXT4.
            wf.HandledByRole(diByRole, "%USERROLE%", "DISTALGOASSIGNTOUSERROLE");
            diByRole.ItemDataRow["TEXT2"] = "TEXT4";
            diByRole.Commit();
            wf.Connect(diStart, diByRole, wf.Link(LinkType.End));
            // The case's TEXT4 is a USERROLE list field holding the role name.
            DornenoItemDocument diCase = CaseWithField("TEXT4", "USERROLE", sRoleName);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            IDornenoItemWFLinkInstance diActivity = Active(diCase, "By the role of the case");
            // The activity stays with the role itself: its role key, role name as handler, and the
            // role's active book.
            Assert.Equal(sRoleKey, diActivity.UserRoleKey);
            Assert.Equal(sRoleName, diActivity.ActionHandler);
            Assert.Equal(WFActionHandlerType.UserRole, diActivity.ActionHandlerType);
            Assert.True(m_App.Item.ItemRelExists("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sRoleName), diActivity.ItemKey));
        }

        [Fact]
        public void TheDistributionAlgorithmHandsTheActivityToAMemberOfTheRole()
        {
            string sRoleKey = RoleWithMembers(3);
            List<string> lstMembers = new List<string>();
            // Members are taken in the order the role returns them, which is the order the
            // round-robin assertions expect.
            foreach (DataRow dr in new DornenoUserRole(m_App, sRoleKey).GetUsersWithinRole().Tables[0].Rows)
            {
                lstMembers.Add(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
            }
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Distributed "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diRoundRobin = wf.Link(LinkType.Action, "In turn", 1);
            DornenoItemWFLink diPrevious = wf.Link(LinkType.Action, "Again", 1);
            wf.HandledByRole(diRoundRobin, sRoleKey, "DISTALGOROUNDROBIN");
            wf.HandledByRole(diPrevious, sRoleKey, "DISTALGOPREVIOUSHANDLER");
            wf.Connect(diStart, diRoundRobin, diPrevious, wf.Link(LinkType.End));
            // A separate workflow, so shortest-queue distribution is checked on its own link.
            WorkflowBuilder wfQueue = new WorkflowBuilder(m_App, Unique("Shortest queue "));
            DornenoItemWFLink diQueue = wfQueue.Link(LinkType.Action, "Shortest queue", 1);
            wfQueue.HandledByRole(diQueue, sRoleKey, "DISTALGOEMPTYQUEUE");
            wfQueue.Connect(wfQueue.Link(LinkType.Start), diQueue, wfQueue.Link(LinkType.End));

            List<string> lstHandlers = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                lstHandlers.Add(Active(Start(wf), "In turn").ActionHandlerKey);
            }
            // Four starts cycle through three members and wrap to the first: 0, 1, 2, 0.
            Assert.Equal(new[] { lstMembers[0], lstMembers[1], lstMembers[2], lstMembers[0] }, lstHandlers);
            // The role's TEXT1 then holds the member given the activity last.
            Assert.Equal(lstMembers[0], m_App.Item.QueryField("TEXT1", sRoleKey));

            DornenoItemDocument diCase = Start(wf);
            Handle(Active(diCase, "In turn"));
            // The fifth start gives In turn to member 1; DISTALGOPREVIOUSHANDLER then gives Again
            // to that same member.
            Assert.Equal(lstMembers[1], Active(diCase, "Again").ActionHandlerKey);

            // Open activities so far: member 0 has two In turn, member 1 one In turn and Again,
            // member 2 one, so the shortest queue is member 2's.
            Assert.Equal(lstMembers[2], Active(Start(wfQueue), "Shortest queue").ActionHandlerKey);

            // A start in the background, with an application of its own, goes on in turn, and so does the next start
            // here, although this application has the role cached from the shortest queue.
            WorkflowBuilder wfBackground = new WorkflowBuilder(m_App, Unique("Distributed in the background "));
            DornenoItemWFLink diBackground = wfBackground.Link(LinkType.Action, "In turn", 1);
            wfBackground.HandledByRole(diBackground, sRoleKey, "DISTALGOROUNDROBIN");
            wfBackground.Connect(wfBackground.Link(LinkType.Start), diBackground, wfBackground.Link(LinkType.End));
            // The asynchronous start setting is committed, so AddInstanceToItem returns before the
            // workflow has run.
            wfBackground.Workflow.ASyncStartSetting = ASyncSettings.Asynchronous;
            wfBackground.Workflow.Commit();
            DornenoItemDocument diBackgroundCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            WorkflowLinkError eError;
            // A null result means the instance was added without error.
            Assert.Null(wfBackground.Workflow.AddInstanceToItem(diBackgroundCase, out eError));
            // Waits up to 60 seconds for background processing to finish before checking the
            // result.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromSeconds(60)));
            // The last round-robin pick was member 1, so the background start gets member 2 and
            // the next foreground start wraps to member 0.
            Assert.Equal(lstMembers[2], Active(diBackgroundCase, "In turn").ActionHandlerKey);
            Assert.Equal(lstMembers[0], Active(Start(wf), "In turn").ActionHandlerKey);
        }

        [Fact]
        public void RoundRobinOverARoleWithoutMembersStillMakesTheActivity()
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Nobody "));
            DornenoItemWFLink diRoundRobin = wf.Link(LinkType.Action, "In turn", 1);
            // A role with no members; BOL3 on the link is set to check it is carried to the
            // activity.
            wf.HandledByRole(diRoundRobin, RoleWithMembers(0), "DISTALGOROUNDROBIN");
            diRoundRobin.ItemDataRow["BOL3"] = "1";
            diRoundRobin.Commit();
            wf.Connect(wf.Link(LinkType.Start), diRoundRobin, wf.Link(LinkType.End));

            IDornenoItemWFLinkInstance diActivity = Active(Start(wf), "In turn");
            // The activity is still created, with an empty handler key and BOL3 copied from the
            // link.
            Assert.Equal(string.Empty, diActivity.ActionHandlerKey);
            Assert.Equal("1", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["BOL3"]));
        }

        // ---------------------------------------------------------------------------------

        /// <summary>
        /// A workflow whose decision starts the sub-workflow on a new case in the book of diCase, and goes on with
        /// "Approved" when the sub-workflow ends with that result, else with "Other".
        /// </summary>
        private WorkflowBuilder SubWorkflowCaller(string sSubKey, DornenoItemDocument diCase)
        {
            // The decision's ITEMTYPE_KEY2, TEXT1 and TEXT2 give the item type to start, the
            // sub-workflow key and the parent under which the new case is made.
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Parent "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diDecision = wf.DecisionLink(false, "Sub-workflow");
            diDecision.ItemDataRow["ITEMTYPE_KEY2"] = "WORKFLOWINSTANCE";
            diDecision.ItemDataRow["TEXT1"] = sSubKey;
            diDecision.ItemDataRow["TEXT2"] = diCase.ParentItem;
            diDecision.Commit();
            DornenoItemWFLink diApproved = wf.Link(LinkType.Action, "Approved", 1);
            DornenoItemWFLink diOther = wf.Link(LinkType.Action, "Other", 1);
            wf.Connect(diStart, diDecision);
            wf.Decision(diDecision, "<decision><actionResult><is>Approved</is></actionResult></decision>", diApproved);
            // The DECOSDOC_ALL_OTHER_CASES condition catches every result other than Approved.
            wf.Decision(diDecision, "<decision><actionResult><is>DECOSDOC_ALL_OTHER_CASES</is></actionResult></decision>", diOther);
            return wf;
        }

        /// <summary>Two parallel actions, Left and Right, their collector and then the action After.</summary>
        private WorkflowBuilder ParallelWorkflow(out DornenoItemWFLink diLeft, out DornenoItemWFLink diRight, out DornenoItemWFLink diCollect)
        {
            // Both chains start at the same Start and end at the same Collect link, so the
            // collector has two incoming links and only the first chain goes on to After.
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Parallel "), bParallel: true);
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            diLeft = wf.Link(LinkType.Action, "Left", 1);
            diRight = wf.Link(LinkType.Action, "Right", 1);
            diCollect = wf.Link(LinkType.Collect);
            wf.Connect(diStart, diLeft, diCollect, wf.Link(LinkType.Action, "After", 1));
            wf.Connect(diStart, diRight, diCollect);
            return wf;
        }

        /// <summary>
        /// The wait point instance of a new case with a workflow of <see cref="WaitWorkflow"/>;
        /// fnCase sets columns of the case before the start.
        /// </summary>
        private IDornenoItemWFLinkInstance WaitPoint(WaitingType eType, Action<DataRow> fnLink, Action<DataRow> fnCase = null, bool bLoop = false)
        {
            DornenoItemWFLink diWait;
            WorkflowBuilder wf = WaitWorkflow(eType, fnLink, out diWait, bLoop);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // Case values are set and committed before the start, so the wait point sees them when
            // it is first reached.
            if (fnCase != null)
            {
                fnCase(diCase.ItemDataRow);
                diCase.Commit();
            }
            // Only one instance of the wait link is expected, which holds for a single pass; the
            // loop test reads further passes through Instances.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            return Assert.Single(Instances(diCase, diWait));
        }

        /// <summary>
        /// A workflow start, wait point (of the type, link columns set by fnLink), action "After
        /// the wait" and end (or back to the wait point when bLoop).
        /// </summary>
        private WorkflowBuilder WaitWorkflow(WaitingType eType, Action<DataRow> fnLink, out DornenoItemWFLink diWait, bool bLoop = false)
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Wait "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            diWait = wf.Link(LinkType.Wait);
            DornenoItemWFLink diAfter = wf.Link(LinkType.Action, "After the wait", 1);
            // The waiting type and link columns must be set before Commit, as the link is stored
            // only once.
            diWait.WaitingType = eType;
            fnLink(diWait.ItemDataRow);
            diWait.Commit();
            // With bLoop, After leads back to the wait point instead of an end link.
            wf.Connect(diStart, diWait, diAfter, bLoop ? diWait : wf.Link(LinkType.End));
            return wf;
        }

        /// <summary>
        /// The start moment of a link instance, read from DATE1; the wait tests add offsets to it.
        /// </summary>
        private static DateTime Started(IDornenoItem diLinkInstance)
        {
            return DornenoGlobal.ConvertNullToDate(diLinkInstance.ItemDataRow["DATE1"]);
        }

        /// <summary>
        /// The due moment of a wait instance, read from DATE3.
        /// </summary>
        private static DateTime Due(IDornenoItem diLinkInstance)
        {
            return DornenoGlobal.ConvertNullToDate(diLinkInstance.ItemDataRow["DATE3"]);
        }

        /// <summary>A value of a new table (TABLECON under the table) with that text; returns its key.</summary>
        private string TableValue(string sText)
        {
            // A new table per call, so each value has a unique parent.
            DornenoItemTable diTable = new DornenoItemTable(null, m_App);
            diTable.NewItem(null, Unique("Results "));
            DornenoItemGeneral diValue = new DornenoItemGeneral(null, m_App);
            // The value item sits under the table with the table's value item type; its text goes
            // in both SUBJECT1 and TEXT1.
            diValue.NewItem(diTable.ItemKey, DornenoItemTable.C_VALUE_TYPE);
            diValue.ItemDataRow["SUBJECT1"] = sText;
            diValue.ItemDataRow["TEXT1"] = sText;
            diValue.ItemDataRow["NUM1"] = 1;
            diValue.Commit();
            return diValue.ItemKey;
        }

        /// <summary>A new case whose profile has the field (a list of the table) with that value.</summary>
        private DornenoItemDocument CaseWithField(string sField, string sTableKey, string sValue)
        {
            // A unique profile, so the inserted profile field belongs to this case alone.
            string sProfile = Unique("PROFILE");
            // Registers the field as a list of the given table in the profile, with parameters for
            // every value taken from the test.
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILEFIELD (ITEMPROFILE_KEY, FIELD, TABLE_KEY, TABLELEVEL, USED_LEN, FORM_SEQUENCE) VALUES ("
                + "@profile, @field, @table, 1, 100, 1)", DornenoApp.Db.Index.A1_IX, "@profile", sProfile, "@field", sField, "@table", sTableKey);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // The profile is set together with the field value and committed before any workflow
            // is started.
            diCase.ItemDataRow["ITEMPROFILE_KEY"] = sProfile;
            diCase.ItemDataRow[sField] = sValue;
            diCase.Commit();
            return diCase;
        }

        private AppWorkFlow Engine
        {
            // Cast each time from the current m_App, so it follows an app swap.
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        /// <summary>A role with iMembers new users (their keys added to lstUserKeys).</summary>
        private string RoleWithMembers(int iMembers, List<string> lstUserKeys = null)
        {
            string sRoleKey = WorkflowBuilder.Role(m_App, Unique("Team "));
            // Zero members gives an empty role, as the round-robin test needs.
            for (int i = 0; i < iMembers; i++)
            {
                string sUserKey = WorkflowBuilder.User(m_App, Unique("u"), Unique("Smit"), sRoleKey);
                lstUserKeys?.Add(sUserKey);
            }
            return sRoleKey;
        }

        /// <summary>A new case with the workflow started on it.</summary>
        private DornenoItemDocument Start(WorkflowBuilder wf)
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // LinkWorkflow returns an empty string on success; any other text fails the test.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            return diCase;
        }

        private static void Handle(IDornenoItemWFLinkInstance diActivity)
        {
            // Marks the activity as handled; the commit that follows is what makes the engine
            // route on.
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        private List<IDornenoItemWFLinkInstance> Active(IDornenoItem diMainItem)
        {
            // Cast so the callers can read handler and instance fields.
            return WorkflowBuilder.ActiveActivities(m_App, diMainItem.ItemKey).ConvertAll(d => (IDornenoItemWFLinkInstance)d);
        }

        /// <summary>The one open activity of the main item with that title.</summary>
        private IDornenoItemWFLinkInstance Active(IDornenoItem diMainItem, string sTitle)
        {
            // Fails when no activity or more than one activity has the title.
            return Assert.Single(Active(diMainItem), d => Title(d) == sTitle);
        }

        /// <summary>All instances of the link in the main item's workflow instance.</summary>
        private List<IDornenoItemWFLinkInstance> Instances(IDornenoItem diMainItem, IDornenoItem diLink)
        {
            List<IDornenoItemWFLinkInstance> lstInstances = new List<IDornenoItemWFLinkInstance>();
            // The main item's workflow instance; its instantiated links include every link
            // instance for the case.
            string sInstanceKey = Engine.GetWorkflowFromItem(diMainItem.ItemKey);
            Dorneno.DornenoItems.ODornenoItemWFInstance diInstance = (Dorneno.DornenoItems.ODornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App, "WORKFLOWINSTANCE");
            DataTable dt = diInstance.GetInstantiatedLinks();
            foreach (DataRow dr in dt.Rows)
            {
                IDornenoItemWFLinkInstance diLinkInstance = Load(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
                // Each link instance sits under its link definition, so comparing the parent keeps
                // just the instances of that link.
                if (diLinkInstance.ParentItem == diLink.ItemKey)
                {
                    lstInstances.Add(diLinkInstance);
                }
            }
            return lstInstances;
        }

        private IDornenoItemWFLinkInstance Load(string sKey)
        {
            return (IDornenoItemWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sKey, m_App, "WORKFLOWLINKINSTANCE");
        }

        private static string Title(IDornenoItem diItem)
        {
            // Activities are identified by the title stored in TEXT7.
            return DornenoGlobal.ConvertNullAndTrim(diItem.ItemDataRow["TEXT7"]);
        }

        private static string[] Titles(List<IDornenoItemWFLinkInstance> lstActivities)
        {
            List<string> lst = lstActivities.ConvertAll(d => Title(d));
            // Sorted ordinally so comparisons do not depend on engine order; duplicates stay, as
            // the three Advise activities need.
            lst.Sort(StringComparer.Ordinal);
            return lst.ToArray();
        }
    }
}
