/*
 * Checks what the workflow engine reports about running workflows, using one App per test and
 * reaching the engine through the Engine property. Most tests build a workflow with
 * WorkflowBuilder, link it to a new folder or document through LinkWorkflow, then take the open
 * activities with Active and move the flow on with Handle. The helpers build on each other:
 * Handler makes a role whose new member becomes m_App.User, Action adds an action link handled by
 * a role, and StartedActivity joins start, action and end and returns the one open activity. The
 * search index test instead uses its own App from SearchApp, with a SearchEngineServer started on
 * that App's index address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Dorneno.Search.Entities;
using Dorneno.Stubs;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// What the engine tells of running workflows: their state, handlers and work queue graph,
    /// form field rules, batch repair and the search index of activities.
    /// </summary>
    public class InformationTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own App;
        /// Handler and the batch repair test replace its User.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        [Fact]
        public void TheStateOfACaseFollowsItsActivitiesAndTheStatusesOfItsCaseType()
        {
            string[] asStatusKeys;
            // The out array gives the status keys the test uses: asStatusKeys[0] for the Intake
            // status and asStatusKeys[1] for Decision.
            string sCaseTypeKey = WorkflowBuilder.CaseType(m_App, Unique("Permit "), out asStatusKeys, "Intake", "Decision");
            string sRoleName = Handler();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Permit "), "FOLDER");
            // The workflow's TITLE holds the case type key;
            // TheStatusesOfTheCaseTypeAreListedWhenTheWorkflowNamesNoCaseType leaves it unset and
            // expects the same status list.
            wf.Workflow.ItemDataRow["TITLE"] = sCaseTypeKey;
            wf.Workflow.Commit();
            DornenoItemWFLink diIntake = Action(wf, "Intake", sRoleName, asStatusKeys[0]);
            DornenoItemWFLink diDecide = Action(wf, "Decide", sRoleName, asStatusKeys[1]);
            // Connect joins the links in the order given, so the flow runs start, Intake, Decide,
            // end.
            wf.Connect(wf.Link(LinkType.Start), diIntake, diDecide, wf.Link(LinkType.End));
            DornenoItemFolder diCase = WorkflowBuilder.Folder(m_App, Unique("Case "), sCaseTypeKey);
            // The test expects an empty string back from LinkWorkflow; any other text fails here.
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            // Only the first action, Intake, is open right after the workflow starts.
            ODornenoItemWFLinkInstance diFirst = Assert.Single(Active(diCase.ItemKey));
            bool bByZtc;
            // The list holds the status names of the case type in their order, and the out flag is
            // expected to be true.
            Assert.Equal(new[] { "Intake", "Decision" }, diFirst.GetStatusList(out bByZtc));
            Assert.True(bByZtc);
            Assert.False(Engine.ItemIsHandled(diCase.ItemKey));
            Handle(diFirst);

            // Handling Intake must open Decide as the one open activity, and its path must end
            // with the key of the handled Intake activity.
            ODornenoItemWFLinkInstance diSecond = Assert.Single(Active(diCase.ItemKey));
            Assert.EndsWith(diFirst.ItemKey, Engine.GetPath(diSecond.ItemKey));
            // Two rows are expected both from the case and from the workflow instance: the handled
            // Intake and the open Decide.
            Assert.Equal(2, Engine.GetAllVisibleWorkflowLinkInstancesFromItem(diCase.ItemKey).Rows.Count);
            ODornenoItemWFInstance diInstance = (ODornenoItemWFInstance)diSecond.WorkflowInstance;
            Assert.Equal(2, diInstance.GetVisibleWorkflowLinkInstances().Tables[0].Rows.Count);
            Dictionary<string, DateTime> dicDone = diInstance.GetStatusCompletionDates();
            // Only statuses already reached get a completion date, so Intake has one and Decision
            // has none yet.
            Assert.True(dicDone.ContainsKey("Intake") && !dicDone.ContainsKey("Decision"));
            Handle(diSecond);

            // Handling the last action lets the flow reach its end, so both the instance and the
            // case count as handled.
            Assert.True(Engine.WorkflowInstanceIsHandled(diInstance.ItemKey));
            Assert.True(Engine.ItemIsHandled(diCase.ItemKey));
        }

        [Fact]
        public void ADeletedWorkflowInstanceShowsItsHandledActivitiesAlsoThroughAFilter()
        {
            // Deletes every instantiated link and then the instance itself, each through a newly
            // read object.
            ODornenoItemWFLinkInstance diActivity = StartedActivity(Handler(), Unique("Case "));
            Handle(diActivity);
            string sInstanceKey = diActivity.WorkflowInstanceKey;
            foreach (ODornenoItemWFLinkInstance diLinkInstance in WorkflowBuilder.Activities(m_App, new ODornenoItemWFInstance(sInstanceKey, m_App).GetInstantiatedLinks()))
            {
                diLinkInstance.DeleteItem();
            }
            new ODornenoItemWFInstance(sInstanceKey, m_App).DeleteItem();

            ODornenoItemWFInstance diInstance = new ODornenoItemWFInstance(sInstanceKey, m_App);
            // The instance is read again after deletion and must report IsDeleted.
            Assert.True(diInstance.IsDeleted);
            // TEXT7 is filtered on the default action name that StartedActivity uses, and only the
            // handled activity row must still come through.
            diInstance.Filter.AddFilter("TEXT7", "Check the case");
            DataRow drShown = Assert.Single(diInstance.GetVisibleWorkflowLinkInstances().Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(diActivity.ItemKey, drShown["ITEM_KEY"]);
        }

        [Fact]
        public void TheStatusesOfTheCaseTypeAreListedWhenTheWorkflowNamesNoCaseType()
        {
            string[] asStatusKeys;
            string sCaseTypeKey = WorkflowBuilder.CaseType(m_App, Unique("Permit "), out asStatusKeys, "Intake", "Decision");
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Permit "), "FOLDER");
            // Only Intake exists in this workflow and no TITLE is set, yet both statuses of the
            // folder's case type are listed.
            wf.Connect(wf.Link(LinkType.Start), Action(wf, "Intake", Handler(), asStatusKeys[0]), wf.Link(LinkType.End));
            DornenoItemFolder diCase = WorkflowBuilder.Folder(m_App, Unique("Case "), sCaseTypeKey);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            bool bByZtc;
            Assert.Equal(new[] { "Intake", "Decision" }, Assert.Single(Active(diCase.ItemKey)).GetStatusList(out bByZtc));
            Assert.True(bByZtc);
        }

        [Fact]
        public void TheHandlersAndTheWorkQueueGraphShowAnOpenActivity()
        {
            string sRoleName = Handler();
            ODornenoItemWFLinkInstance diActivity = StartedActivity(sRoleName, Unique("Case "));

            // The details are keyed by role name, and each entry is a '|' joined string that
            // starts with the activity key and then the action name.
            ArrayList alDetails = Engine.GetActiveHandlersDetail(diActivity.MainItemKey)[sRoleName];
            Assert.StartsWith(diActivity.ItemKey + "|Check the case|", (string)Assert.Single(alDetails));
            // The graph key is "AB_ACTIVE_" plus the role's 18 character key, and today's point
            // must count this one open activity.
            SortedDictionary<DateTime, PendingItemCount> sdGraph = Engine.GetDashboardGraphData("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sRoleName));
            Assert.Equal(1, sdGraph[DateTime.Today].Active);
        }

        [Fact]
        public void AnOpenActivityWithoutAProcessedValueIsStillActive()
        {
            ODornenoItemWFLinkInstance diActivity = StartedActivity(Handler(), Unique("Case "));
            // PROCESSED is cleared straight in the database, outside the item objects, to show
            // that a null value still counts as active.
            m_App.DataConn.SqlExec("UPDATE ITEM SET PROCESSED=NULL WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", diActivity.ItemKey);

            Assert.True(Engine.HasActiveWorkflowLinks(diActivity.MainItemKey));
            Assert.Equal(diActivity.ItemKey, Assert.Single(Active(diActivity.MainItemKey)).ItemKey);
        }

        [Fact]
        public void TheFormFieldsOfAnActivityFollowWhetherItCanBeHandled()
        {
            string sProfileKey = Unique("P");
            string sAction = Unique("Check ");
            // A profile for activities whose MARK field is stored read only (READONLY 1), so the
            // test can see the engine change that flag.
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILE (ITEMPROFILE_KEY, ITEMTYPE_KEY) VALUES (@profile, 'WORKFLOWLINKINSTANCE')", DornenoApp.Db.Index.A1_IX, "@profile", sProfileKey);
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILEFIELD (ITEMPROFILE_KEY, FIELD, READONLY, FORM_SEQUENCE) VALUES (@profile, 'MARK', 1, 1)", DornenoApp.Db.Index.A1_IX, "@profile", sProfileKey);
            ODornenoItemWFLinkInstance diActivity = StartedActivity(Handler(), Unique("Case "), sAction);
            // The profile is set on the ACTION item after StartedActivity created it; the unique
            // action name makes this the only row that matches.
            m_App.DataConn.SqlExec("UPDATE ITEM SET ITEMPROFILE_KEY=@profile WHERE ITEMTYPE_KEY='ACTION' AND SUBJECT1=@action", DornenoApp.Db.Index.A1_IX, "@profile", sProfileKey, "@action", sAction);
            DataRow drMark = ProfileField(diActivity, "MARK");

            // For an open activity MARK is tied to ACTSTATUSTBL and READONLY goes from the stored
            // 1 to 0.
            diActivity.SetFormFieldProperties(drMark, "MARK");
            Assert.Equal("ACTSTATUSTBL", drMark["TABLE_KEY"]);
            Assert.Equal(0, Convert.ToInt32(drMark["READONLY"]));
            ((ODornenoItemWFInstance)diActivity.WorkflowInstance).SetFormFieldProperties(drMark = ProfileField(diActivity, "MARK"), "MARK");
            Assert.Equal("ACTSTATUSTBL", drMark["TABLE_KEY"]);
            Handle(diActivity);
            // Once the activity is handled, MARK on a fresh row stays read only.
            diActivity.SetFormFieldProperties(drMark = ProfileField(diActivity, "MARK"), "MARK");
            Assert.Equal(1, Convert.ToInt32(drMark["READONLY"]));
        }

        [Fact]
        public void BatchRepairPutsBackTheFieldsOfActivitiesThatWereCleared()
        {
            string sAction = Unique("Check ");
            string sUserName = Unique("u");
            string sUserKey = WorkflowBuilder.User(m_App, sUserName, Unique("Smit"));
            m_App.User = new DornenoUser(m_App, sUserName);
            // With no role name and a user key, the action is handled by that user directly.
            ODornenoItemWFLinkInstance diActivity = StartedActivity(null, Unique("Case "), sAction, sUserKey);
            string sQuery = "SELECT TEXT3, TEXT7, TEXT9, URL FROM ITEM WHERE ITEM_KEY=@key";
            // Snapshot of the four fields that the following updates clear, so the repair can be
            // compared value for value.
            object[] aoBefore = m_App.DataConn.SqlFirstRow(sQuery, DornenoApp.Db.Index.A1_IX, "@key", diActivity.ItemKey).ItemArray;
            m_App.DataConn.SqlExec("UPDATE ITEM SET TEXT3=NULL, TEXT7=NULL, TEXT9=NULL, URL=NULL WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", diActivity.ItemKey);
            // ITEMTYPE_KEY2 of the action is cleared as well, for RecalcActionTypes to rebuild.
            m_App.DataConn.SqlExec("UPDATE ITEM SET ITEMTYPE_KEY2=NULL WHERE ITEMTYPE_KEY='ACTION' AND SUBJECT1=@action", DornenoApp.Db.Index.A1_IX, "@action", sAction);

            // The four recalculations are expected to rebuild the cleared values from the workflow
            // data that is still stored.
            Engine.RecalcActionTypes();
            Engine.RecalcActivityActions();
            Engine.RecalcActivityHandlers();
            Engine.RecalcItemReferences();

            Assert.Equal(aoBefore, m_App.DataConn.SqlFirstRow(sQuery, DornenoApp.Db.Index.A1_IX, "@key", diActivity.ItemKey).ItemArray);
            // The action was used on a document case, so its recalculated ITEMTYPE_KEY2 must be
            // DOCUMENT.
            Assert.Equal("DOCUMENT", m_App.DataConn.SqlFirstString("SELECT ITEMTYPE_KEY2 FROM ITEM WHERE ITEMTYPE_KEY='ACTION' AND SUBJECT1=@action", DornenoApp.Db.Index.A1_IX, "@action", sAction));
        }

        [Fact]
        public void TheSearchIndexFollowsManualActivitiesAndIsRepairedFromThePendingOnes()
        {
            App app = SearchApp();
            // The fake search server listens on the URL that SearchApp wrote into the settings, so
            // the App's index client reaches it.
            SearchEngineServer server = SearchEngineServer.Start(app.Config.ExternalSearchEngineUrl);
            string sRoleName = Unique("Team ");
            string sRoleKey = WorkflowBuilder.Role(app, sRoleName);
            string sUserName = Unique("u");
            WorkflowBuilder.User(app, sUserName, Unique("Smit"), sRoleKey);
            app.User = new DornenoUser(app, sUserName);
            AppWorkFlow engine = (AppWorkFlow)app.WorkFlow;

            DornenoItemActionLinkInstance diManual = engine.LinkManualWorkflowAction(WorkflowBuilder.Document(app, Unique("Case ")));
            // Indexing happens in the background, so this polls up to 100 times at 100 ms, about
            // ten seconds, for the manual action to arrive.
            for (int i = 0; i < 100 && server[diManual.ItemKey] == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.NotNull(server[diManual.ItemKey]);
            diManual.DeleteExternalSearchIndex();
            Assert.Null(server[diManual.ItemKey]);

            WorkflowBuilder wf = new WorkflowBuilder(app, Unique("Review "));
            DornenoItemWFLink diAction = wf.Link(LinkType.Action, "Check the case", 2);
            wf.HandledByRole(diAction, sRoleKey, "DISTALGOASSIGNTOUSERROLE");
            wf.Connect(wf.Link(LinkType.Start), diAction, wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(app, Unique("Case "));
            Assert.Equal(string.Empty, engine.LinkWorkflow(diCase, wf.Key));
            string sActivityKey = DornenoGlobal.ConvertNullAndTrim(engine.GetActiveWorkflowLinkInstances(diCase.ItemKey).Rows[0]["ITEM_KEY"]);
            // Two books, the role's active and assign lists, joined with '|'; the test splits the
            // same string into a list and also passes it whole.
            string sBooks = "AB_ACTIVE_" + app.UserRole.ToUserRoleKey18(sRoleName) + "|AB_ASSIGN_" + app.UserRole.ToUserRoleKey18(sRoleName);
            for (int i = 0; i < 2; i++)
            {
                // Two stale entries with fresh keys that belong to no item are filed in both
                // books, for the repair to remove.
                app.ExternalSearchEngineServiceClient.AddOrUpdateItem(new IndexItemObject { ItemKey = Unique("GONE"), PendingItemContainerKeys = sBooks.Split('|').ToList() });
            }
            // After the repair, the books must hold just the real open activity, with both stale
            // keys gone.
            engine.RecalAndReindexPendingItemActivityForUserAndUserRoles();
            Assert.Equal(new[] { sActivityKey }, Indexed(app, sBooks));
        }

        private AppWorkFlow Engine
        {
            // The cast runs on each use, reading whatever WorkFlow m_App holds at that moment.
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        /// <summary>A role with the current user as its member; returns the role name.</summary>
        private string Handler()
        {
            string sRoleName = Unique("Team ");
            string sUserName = Unique("u");
            // The new user is made a member of the new role and then becomes the App's current
            // user, so that user can handle the role's activities.
            WorkflowBuilder.User(m_App, sUserName, Unique("Smit"), WorkflowBuilder.Role(m_App, sRoleName));
            m_App.User = new DornenoUser(m_App, sUserName);
            return sRoleName;
        }

        /// <summary>An action link handled by the role, setting the status (a status key) when handled.</summary>
        private DornenoItemWFLink Action(WorkflowBuilder wf, string sName, string sRoleName, string sStatusKey = null)
        {
            DornenoItemWFLink diLink = wf.Link(LinkType.Action, sName, 2);
            // The role key is looked up from the name that Handler returned.
            wf.HandledByRole(diLink, DornenoUserRole.GetUserRoleKeyFromName(sRoleName, m_App, false), "DISTALGOASSIGNTOUSERROLE");
            // With a status key, the link's TITLE holds it and is committed, which makes handling
            // the link set that status.
            if (sStatusKey != null)
            {
                diLink.ItemDataRow["TITLE"] = sStatusKey;
                diLink.Commit();
            }
            return diLink;
        }

        /// <summary>The open activity of a start - action - end workflow for the role (or the user), started on a new document.</summary>
        private ODornenoItemWFLinkInstance StartedActivity(string sRoleName, string sSubject, string sAction = "Check the case", string sUserKey = null)
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Review "));
            // A user key makes the action handled by that user; otherwise Action assigns it to the
            // role, which must then exist.
            DornenoItemWFLink diAction = sUserKey == null ? Action(wf, sAction, sRoleName) : wf.Link(LinkType.Action, sAction, 2);
            if (sUserKey != null)
            {
                wf.HandledByUser(diAction, sUserKey);
            }
            wf.Connect(wf.Link(LinkType.Start), diAction, wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, sSubject);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            // Assert.Single fails when the new workflow opened no activity or more than one.
            return Assert.Single(Active(diCase.ItemKey));
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        private ODornenoItemWFLinkInstance[] Active(string sMainItemKey)
        {
            return WorkflowBuilder.ActiveActivities(m_App, sMainItemKey).ToArray();
        }

        private static void Handle(IDornenoItemWFLinkInstance diActivity)
        {
            // Handle updates the activity row for handling and commits it; the tests call it to
            // move the flow on to the next link.
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();
        }

        /// <summary>The row of a field of the item profile of the item.</summary>
        private DataRow ProfileField(ODornenoItem diItem, string sField)
        {
            // A fresh row on each call; Rows[0] throws IndexOutOfRangeException when the profile
            // has no such field.
            return m_App.DataConn.GetDataTable("SELECT * FROM ITEMPROFILEFIELD WHERE ITEMPROFILE_KEY=@profile"
                + " AND FIELD=@field", DornenoApp.Db.Index.A1_IX, "ITEMPROFILEFIELD", "@profile", diItem.ItemProfileKey, "@field", sField).Rows[0];
        }

        /// <summary>
        /// An application whose activities go into the search index: the settings file with
        /// UseExternalSearchEngine on and ExternalSearchEngineUrl on a free port of this machine.
        /// </summary>
        private static App SearchApp()
        {
            // Port 0 makes the system pick a free port; the listener stops at once so the search
            // server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return WorkflowBuilder.AppWith("UseExternalSearchEngine", "true", "ExternalSearchEngineUrl", "http://127.0.0.1:" + iPort + "/search/");
        }

        /// <summary>The keys the search engine finds pending in the books (a '|' list).</summary>
        private static string[] Indexed(App app, string sBooks)
        {
            // The whole '|' list goes in BookKey, and the search looks in pending item containers.
            BookSearchResult result = app.ExternalSearchEngineServiceClient.BookSearch(new BookSearchRequest { BookKey = sBooks, SearchInPendingItemContainerKeys = true, Take = -1 });
            return result.SearchResult.Select(r => r.ItemKey).ToArray();
        }
    }
}
