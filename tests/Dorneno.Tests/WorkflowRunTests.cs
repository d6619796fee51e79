/*
 * Exercises the workflow engine end to end through xUnit tests that build a workflow definition
 * with WorkflowBuilder, link it to a fresh document and then read and handle the resulting
 * activities. Each test creates a role with a new current user so role-routed activities are
 * visible, wires links together with Connect or Decision, and starts the workflow through one of
 * the engine's entry points. Handling follows the same order throughout: change the activity's
 * data row if needed, call UpdateItemDataRowForHandling, then Commit. The private helpers at the
 * end turn the engine's DataTables into activity objects so assertions can count and inspect them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    public class WorkflowRunTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own App;
        /// RoleWithCurrentUser replaces that App's current user.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        [Fact]
        public void WorkflowStartsOnAnItemAndRoutesToTheEnd()
        {
            // The action below is routed to this role, which the new current user belongs to.
            string sRoleKey = RoleWithCurrentUser();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Review "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diAction = wf.Link(LinkType.Action, "Check the case", 2);
            DornenoItemWFLink diEnd = wf.Link(LinkType.End);
            wf.HandledByRole(diAction, sRoleKey);
            wf.Connect(diStart, diAction, diEnd);
            // The subject holds a quote and a backslash, and the SUBJECT1 assertion below checks
            // that it reaches the activity's main item unchanged.
            string sSubject = Unique("O'Brien \\ Zn ");
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, sSubject);

            // An empty string means linking produced no message; the deleted-item test shows the
            // same call returning error text.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            // Start is passed through at once, so the Action is the only open activity and must be
            // the single one listed.
            IDornenoItemWFLinkInstance diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            IDornenoItem diStarted = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.WorkflowInstanceKey, m_App, "WORKFLOWINSTANCE");
            // The started instance must carry a DATE2 exactly ten days after its DATE1.
            Assert.Equal(DornenoGlobal.ConvertNullToDate(diStarted.ItemDataRow["DATE1"]).AddDays(10), DornenoGlobal.ConvertNullToDate(diStarted.ItemDataRow["DATE2"]));
            Assert.Equal(LinkType.Action, diActivity.LinkInstanceType);
            Assert.Equal(sSubject, DornenoGlobal.ConvertNullAndTrim(diActivity.MainItem.ItemDataRow["SUBJECT1"]));
            Assert.Equal("Check the case", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
            // The document is reread from its key so the assertion sees the stored state rather
            // than the in-memory object; it stays unprocessed while the action is open.
            Assert.False(new DornenoItemDocument(diCase.ItemKey, m_App).IsProcessed);

            // Handling and committing the only action lets the route reach End, which closes the
            // instance (DATE3 set) and marks the document processed.
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();

            Assert.Empty(ActiveActivities(diCase.ItemKey));
            Assert.True(new DornenoItemDocument(diCase.ItemKey, m_App).IsProcessed);
            IDornenoItem diInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.WorkflowInstanceKey, m_App, "WORKFLOWINSTANCE");
            Assert.NotEqual(DateTime.MinValue, DornenoGlobal.ConvertNullToDate(diInstance.ItemDataRow["DATE3"]));
        }

        [Fact]
        public void WorkflowSetToStartAsynchronouslyStartsInTheBackground()
        {
            string sRoleKey = RoleWithCurrentUser();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Background "));
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diAction = wf.Link(LinkType.Action, "Check later");
            wf.HandledByRole(diAction, sRoleKey);
            wf.Connect(diStart, diAction, wf.Link(LinkType.End));
            // The workflow is committed after the setting changes so the asynchronous start is
            // stored before the workflow is linked.
            wf.Workflow.ASyncStartSetting = ASyncSettings.Asynchronous;
            wf.Workflow.Commit();
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));

            WorkflowLinkError eError;
            // With an asynchronous start the call returns null yet still reports NoError; the
            // activity is only checked after the background processes are awaited.
            Assert.Null(wf.Workflow.AddInstanceToItem(diCase, out eError));
            Assert.Equal(WorkflowLinkError.NoError, eError);
            // True means the background work finished within the 60 seconds; the test fails if it
            // did not.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromSeconds(60)));

            IDornenoItemWFLinkInstance diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal("Check later", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
        }

        [Fact]
        public void WorkflowIsNotLinkedToADeletedItemAndTheCallerIsTold()
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Refused "));
            wf.Connect(wf.Link(LinkType.Start), wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            diCase.DeleteItem();
            // The document is reloaded after DeleteItem so the object reflects its deleted state
            // before linking is attempted.
            diCase = new DornenoItemDocument(diCase.ItemKey, m_App);

            // Both entry points are tried on the same deleted item: one returns a message string,
            // the other an error code through its out parameter.
            string sMessage = Engine.LinkWorkflow(diCase, wf.Key);
            WorkflowLinkError eError;
            Assert.Null(wf.Workflow.AddInstanceToItem(diCase, out eError));

            // The expected message is the resource string with its %1 placeholder replaced by the
            // item type name "document".
            Assert.Equal(m_App.LoadString("WORKFLOWLINKERROR_CANNOTLINKWORKFLOW").Replace("%1", "document"), sMessage);
            Assert.Equal(WorkflowLinkError.CannotLinkWorkflow, eError);
            // Neither attempt may have created a workflow instance child under the DOCUMENTWF
            // relation.
            Assert.Equal(0, m_App.Item.CountChildren(diCase.ItemKey, "WORKFLOWINSTANCE", "DOCUMENTWF", string.Empty, false));
        }

        [Fact]
        public void ValidationWhileLinkingNamesEachMissingHandlerFieldAndStillStartsTheWorkflow()
        {
            // A uniquely named copy of the test settings is written next to the test binaries with
            // ValidateWorkflowWhileLinking switched on, inserted just before the closing
            // appSettings tag; the finally block deletes it.
            string sSettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Unique("Dorneno.validate.") + ".config");
            File.WriteAllText(sSettingsFile, File.ReadAllText(m_App.Config.SettingsFile)
                .Replace("</appSettings>", "<add key=\"ValidateWorkflowWhileLinking\" value=\"true\" /></appSettings>"));
            try
            {
                // A separate App reads the modified settings, so m_App and the other tests keep
                // validation off.
                App app = new App("TESTS", sSettingsFile);
                string sUserName = Unique("u");
                WorkflowBuilder.User(app, sUserName, Unique("Smit"));
                app.User = new DornenoUser(app, sUserName);
                WorkflowBuilder wf = new WorkflowBuilder(app, Unique("Validated "));
                DornenoItemWFLink diByHandler = wf.Link(LinkType.Action, "For the handler of the case");
                DornenoItemWFLink diByRole = wf.Link(LinkType.Action, "For the role of the case");
                // The %HANDLER% and %USERROLE% placeholders take their handler from fields of the
                // case type; the expected messages show the document type defines neither, so both
                // are reported.
                wf.HandledByUser(diByHandler, "%HANDLER%");
                wf.HandledByRole(diByRole, "%USERROLE%");
                wf.Connect(wf.Link(LinkType.Start), diByHandler, diByRole, wf.Link(LinkType.End));
                DornenoItemDocument diCase = WorkflowBuilder.Document(app, Unique("Case "));

                // The cast to AppWorkFlow gives access to LinkWorkflow, which returns the
                // validation text.
                string sMessage = ((AppWorkFlow)app.WorkFlow).LinkWorkflow(diCase, wf.Key);

                // The two messages are joined with CRLF in the order of the links: the handler
                // field first, then the role field.
                Assert.Equal(app.LoadString("WORKFLOWLINKERROR_CASETYPEINITIALUSERFIELDNOTDEFINED").Replace("%1", "document") + "\r\n"
                    + app.LoadString("WORKFLOWLINKERROR_CASETYPEINITIALUSERROLEFIELDNOTDEFINED").Replace("%1", "document"), sMessage);
                // Validation only reports problems; the workflow is still linked, which this
                // checks by asking for the active activities.
                Assert.NotNull(((AppWorkFlow)app.WorkFlow).GetActiveWorkflowLinkInstances(diCase.ItemKey));
            }
            finally
            {
                File.Delete(sSettingsFile);
            }
        }

        [Fact]
        public void SetProcessedLinkClosesTheCaseAndADecadeEndsItsBranch()
        {
            string sRoleKey = RoleWithCurrentUser();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Close early "));
            DornenoItemWFLink diDecade = wf.Link(LinkType.Decade, "Archive");
            DornenoItemWFLink diNever = wf.Link(LinkType.Action, "Never reached");
            wf.HandledByRole(diNever, sRoleKey);
            // The chain runs Start, Stop, Decade, Never reached; Stop closes the case during
            // linking, while the Decade keeps the branch alive.
            wf.Connect(wf.Link(LinkType.Start), wf.Link(LinkType.Stop), diDecade, diNever);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));

            // LinkAutomaticWorkflow returns the new instance's key, which the instance and
            // activity lookups below use.
            string sInstanceKey = diCase.LinkAutomaticWorkflow(wf.Key);

            // Right after linking, the document is already processed and the instance has its
            // DATE3 end date, yet the Decade activity is still active.
            Assert.True(new DornenoItemDocument(diCase.ItemKey, m_App).IsProcessed);
            IDornenoItem diInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App, "WORKFLOWINSTANCE");
            Assert.NotEqual(DateTime.MinValue, DornenoGlobal.ConvertNullToDate(diInstance.ItemDataRow["DATE3"]));
            // Activities lists completed activities too, so exactly one Decade must exist among
            // everything the instance created.
            IDornenoItemWFLinkInstance diDecadeActivity = Assert.Single(Activities(sInstanceKey), a => a.LinkInstanceType == LinkType.Decade);
            Assert.True(diDecadeActivity.IsActive);

            diDecadeActivity.UpdateItemDataRowForHandling();
            diDecadeActivity.Commit();

            // Handling the Decade ends its branch: every activity is completed and the Action
            // after it was never created.
            Assert.All(Activities(sInstanceKey), a => Assert.True(a.IsCompleted));
            Assert.DoesNotContain(Activities(sInstanceKey), a => a.LinkInstanceType == LinkType.Action);
        }

        /// <summary>
        /// Each case gives a decision condition, either SQL or XPath, together with the activity
        /// text it must lead to; %SUBJECT% is replaced with the test's unique subject, so only the
        /// conditions that name it can match.
        /// </summary>
        [Theory]
        [InlineData("<decision><sql>TEXT1='%SUBJECT%' AND NUM1 IS NULL</sql></decision>", "Matched")]
        [InlineData("<decision><sql>TEXT1='Someone else'</sql></decision>", "Other cases")]
        [InlineData("<decision><xpath>/ITEM[TEXT1='%SUBJECT%' and ITEMTYPE_KEY='DOCUMENT']</xpath><friendly templatekey=\"\"/></decision>", "Matched")]
        [InlineData("<decision><xpath>/ITEM/TEXT1='Someone else'</xpath></decision>", "Other cases")]
        public void AutomaticDecisionFollowsTheConditionThatHolds(string sCondition, string sExpectedActivity)
        {
            string sRoleKey = RoleWithCurrentUser();
            string sSubject = Unique("Case ");
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Automatic "));
            // False makes the decision automatic, in contrast to the manual decision built with
            // true.
            DornenoItemWFLink diDecision = wf.DecisionLink(false);
            DornenoItemWFLink diOther = wf.Link(LinkType.Action, "Other cases");
            DornenoItemWFLink diMatched = wf.Link(LinkType.Action, "Matched");
            wf.HandledByRole(diOther, sRoleKey);
            wf.HandledByRole(diMatched, sRoleKey);
            wf.Connect(wf.Link(LinkType.Start), diDecision);
            // The fallback outcome is added before the real condition, so the Matched cases also
            // show that adding it first does not let it take precedence.
            wf.Decision(diDecision, "<decision><sql>DECOSDOC_ALL_OTHER_CASES</sql></decision>", diOther);
            wf.Decision(diDecision, sCondition.Replace("%SUBJECT%", sSubject), diMatched);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, sSubject);

            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            IDornenoItemWFLinkInstance diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal(sExpectedActivity, DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
        }

        [Fact]
        public void ManualDecisionWaitsForItsResultAndFollowsIt()
        {
            string sRoleKey = RoleWithCurrentUser();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Manual decision "));
            DornenoItemWFLink diDecision = wf.DecisionLink(true, "Approve the case?");
            DornenoItemWFLink diApproved = wf.Link(LinkType.Action, "Send the approval");
            DornenoItemWFLink diOther = wf.Link(LinkType.Action, "Send the refusal");
            // The decision itself is handled by the role through DISTALGOASSIGNTOUSERROLE, so its
            // ActionHandler is expected to be the role's SUBJECT1.
            wf.HandledByRole(diDecision, sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.HandledByRole(diApproved, sRoleKey);
            wf.HandledByRole(diOther, sRoleKey);
            wf.Connect(wf.Link(LinkType.Start), diDecision);
            wf.Decision(diDecision, "<decision><actionResult><is>DECOSDOC_ALL_OTHER_CASES</is></actionResult></decision>", diOther);
            wf.Decision(diDecision, "<decision><actionResult><is>Approved</is></actionResult></decision>", diApproved);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            Engine.LinkWorkflow(diCase, wf.Key);
            IDornenoItemWFLinkInstance diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal(LinkType.Decision, diActivity.LinkInstanceType);
            Assert.Equal("Approve the case?", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
            Assert.Equal(m_App.Item.QueryField("SUBJECT1", sRoleKey), diActivity.ActionHandler);

            // Handling without a result leaves the manual decision open: the only active activity
            // is still a Decision.
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();
            diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal(LinkType.Decision, diActivity.LinkInstanceType);

            // The lowercase result "approved" still selects the "Approved" condition, so the match
            // on the action result ignores case.
            diActivity.ItemDataRow["TEXT5"] = "approved";
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();

            diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal("Send the approval", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
        }

        [Fact]
        public void ChecklistDecisionIsHandledOnceAllChecksAreTickedAndFollowsItsOutcome()
        {
            string sRoleKey = RoleWithCurrentUser();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Checklist "));
            string[] asChecks;
            // ChecklistLink hands back the keys of the created checks in asChecks, in the order
            // their texts are given.
            DornenoItemWFLink diChecklist = wf.ChecklistLink(out asChecks, "Identity checked", "Payment received");
            DornenoItemWFLink diAccepted = wf.Link(LinkType.Action, "Deliver");
            DornenoItemWFLink diRefused = wf.Link(LinkType.Action, "Ask again");
            wf.HandledByRole(diChecklist, sRoleKey);
            wf.HandledByRole(diAccepted, sRoleKey);
            wf.HandledByRole(diRefused, sRoleKey);
            wf.Connect(wf.Link(LinkType.Start), diChecklist);
            // The two outcomes are keyed on the checklist's accepted and rejected outcome
            // constants, not on free text.
            wf.Decision(diChecklist, "<decision><actionResult><is>" + DornenoChecklistInstance.C_OUTCOME_ACCEPTED + "</is></actionResult></decision>", diAccepted);
            wf.Decision(diChecklist, "<decision><actionResult><is>" + DornenoChecklistInstance.C_OUTCOME_REJECTED + "</is></actionResult></decision>", diRefused);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            Engine.LinkWorkflow(diCase, wf.Key);
            ODornenoItemDecisionLinkInstance diDecision = Assert.IsAssignableFrom<ODornenoItemDecisionLinkInstance>(Assert.Single(ActiveActivities(diCase.ItemKey)));

            // With only one check ticked, handling leaves the same decision activity open.
            diDecision.ChecklistInstance[asChecks[0]].Checked = true;
            diDecision.HandleChecklistActivity(null);
            diDecision.Commit();
            Assert.Equal(diDecision.ItemKey, Assert.Single(ActiveActivities(diCase.ItemKey)).ItemKey);

            // Ticking the last check lets handling finish with the accepted outcome, which routes
            // to Deliver and stores ACCEPTED in the decision's TEXT5.
            diDecision.ChecklistInstance[asChecks[1]].Checked = true;
            diDecision.HandleChecklistActivity(null);
            diDecision.Commit();

            IDornenoItemWFLinkInstance diActivity = Assert.Single(ActiveActivities(diCase.ItemKey));
            Assert.Equal("Deliver", DornenoGlobal.ConvertNullAndTrim(diActivity.ItemDataRow["TEXT7"]));
            IDornenoItem diDone = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diDecision.ItemKey, m_App, "WORKFLOWLINKINSTANCE");
            Assert.Equal("ACCEPTED", DornenoGlobal.ConvertNullAndTrim(diDone.ItemDataRow["TEXT5"]));
        }

        [Fact]
        public void ManualActivitiesShareTheItemsManualWorkflowWhichEndsWithTheLastOne()
        {
            // Only the new current user matters here; the returned role key is not needed.
            RoleWithCurrentUser();
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));

            // Both manual actions attach to the same manual workflow instance on the document
            // rather than starting separate ones.
            DornenoItemActionLinkInstance diFirst = Engine.LinkManualWorkflowAction(diCase);
            DornenoItemActionLinkInstance diSecond = Engine.LinkManualWorkflowAction(diCase);

            Assert.Equal(LinkType.Manual, diFirst.LinkInstanceType);
            Assert.Equal(diFirst.WorkflowInstanceKey, diSecond.WorkflowInstanceKey);
            Assert.True(((IDornenoItemWFInstance)diFirst.WorkflowInstance).IsManualWorkflow);
            Assert.Equal(2, ActiveActivities(diCase.ItemKey).Count);

            // Setting a result text and committing completes the first action without
            // UpdateItemDataRowForHandling, but the case stays unprocessed while the second is
            // open.
            diFirst.ItemDataRow["TEXT5"] = "Called the customer";
            diFirst.Commit();
            Assert.True(diFirst.IsCompleted);
            Assert.False(new DornenoItemDocument(diCase.ItemKey, m_App).IsProcessed);
            // Completing the last manual action ends the shared manual workflow and marks the
            // document processed.
            diSecond.UpdateItemDataRowForHandling();
            diSecond.Commit();

            Assert.Empty(ActiveActivities(diCase.ItemKey));
            Assert.True(new DornenoItemDocument(diCase.ItemKey, m_App).IsProcessed);
        }

        [Fact]
        public void AManualActivityForSeveralRolesKeepsTheFirstAndGivesEachOtherRoleACopy()
        {
            RoleWithCurrentUser();
            string sFirstRole = Unique("Lawyers ");
            string sSecondRole = Unique("Clerks ");
            WorkflowBuilder.Role(m_App, sFirstRole);
            WorkflowBuilder.Role(m_App, sSecondRole);
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            DornenoItemActionLinkInstance diManual = Engine.LinkManualWorkflowAction(diCase);

            // TEXT3 lists two roles separated by a semicolon; on commit the original activity
            // keeps the first role and a copy is opened for the second.
            diManual.ItemDataRow["TEXT3"] = sFirstRole + ";" + sSecondRole;
            diManual.Commit();

            List<IDornenoItemWFLinkInstance> lstOpen = ActiveActivities(diCase.ItemKey);
            Assert.Equal(2, lstOpen.Count);
            Assert.Equal(sSecondRole, DornenoGlobal.ConvertNullAndTrim(lstOpen.Find(d => d.ItemKey != diManual.ItemKey).ItemDataRow["TEXT3"]));
            IDornenoItem diFirst = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diManual.ItemKey, m_App, "WORKFLOWLINKINSTANCE");
            Assert.Equal(sFirstRole, DornenoGlobal.ConvertNullAndTrim(diFirst.ItemDataRow["TEXT3"]));
            // The original activity is linked for the first role through an AB_ACTIVE_ relation
            // built from that role's 18-character key, and its memo no longer holds the role list.
            Assert.True(m_App.Item.ItemRelExists("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sFirstRole), diManual.ItemKey));
            Assert.DoesNotContain(sFirstRole + ";", diFirst.Memo);
        }

        private AppWorkFlow Engine
        {
            // Every call goes through m_App, so the engine always belongs to this test's App.
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        /// <summary>A new role with a new user in it, who becomes the current user; returns the role key.</summary>
        private string RoleWithCurrentUser()
        {
            // Setting m_App.User makes the new user the one whose activities and handling the test
            // sees.
            string sRoleKey = WorkflowBuilder.Role(m_App, Unique("Team "));
            string sUserName = Unique("u");
            WorkflowBuilder.User(m_App, sUserName, Unique("Smit"), sRoleKey);
            m_App.User = new DornenoUser(m_App, sUserName);
            return sRoleKey;
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        private List<IDornenoItemWFLinkInstance> ActiveActivities(string sMainItemKey)
        {
            // Only activities the engine reports as active for the main item are returned, so
            // completed ones drop out.
            return Load(Engine.GetActiveWorkflowLinkInstances(sMainItemKey));
        }

        /// <summary>Every activity of the workflow instance.</summary>
        private List<IDornenoItemWFLinkInstance> Activities(string sInstanceKey)
        {
            // GetInstantiatedLinks returns completed activities as well, which lets the Decade
            // test check IsCompleted on all of them.
            ODornenoItemWFInstance diInstance = (ODornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App, "WORKFLOWINSTANCE");
            return Load(diInstance.GetInstantiatedLinks());
        }

        private List<IDornenoItemWFLinkInstance> Load(DataTable dt)
        {
            // WorkflowBuilder.Activities builds an object for each row of the table, and each is
            // cast to the interface the assertions use.
            return WorkflowBuilder.Activities(m_App, dt).ConvertAll(d => (IDornenoItemWFLinkInstance)d);
        }
    }
}
