using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Dorneno.Search.Entities;
using Dorneno.Stubs;
using Xunit;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// What the engine tells of running workflows: their state, handlers and work queue graph,
    /// form field rules, batch repair and the search index of activities.
    /// </summary>
    public class InformationTests
    {
        private readonly App m_App = TestApp.Create();

        [Fact]
        public void TheStateOfACaseFollowsItsActivitiesAndTheStatusesOfItsCaseType()
        {
            string[] asStatusKeys;
            string sCaseTypeKey = WorkflowBuilder.CaseType(m_App, Unique("Permit "), out asStatusKeys, "Intake", "Decision");
            string sRoleName = Handler();
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Permit "), "FOLDER");
            wf.Workflow.ItemDataRow["TITLE"] = sCaseTypeKey;
            wf.Workflow.Commit();
            DornenoItemWFLink diIntake = Action(wf, "Intake", sRoleName, asStatusKeys[0]);
            DornenoItemWFLink diDecide = Action(wf, "Decide", sRoleName, asStatusKeys[1]);
            wf.Connect(wf.Link(LinkType.Start), diIntake, diDecide, wf.Link(LinkType.End));
            DornenoItemFolder diCase = WorkflowBuilder.Folder(m_App, Unique("Case "), sCaseTypeKey);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));

            ODornenoItemWFLinkInstance diFirst = Assert.Single(Active(diCase.ItemKey));
            bool bByZtc;
            Assert.Equal(new[] { "Intake", "Decision" }, diFirst.GetStatusList(out bByZtc));
            Assert.True(bByZtc);
            Assert.False(Engine.ItemIsHandled(diCase.ItemKey));
            Handle(diFirst);

            ODornenoItemWFLinkInstance diSecond = Assert.Single(Active(diCase.ItemKey));
            Assert.EndsWith(diFirst.ItemKey, Engine.GetPath(diSecond.ItemKey));
            Assert.Equal(2, Engine.GetAllVisibleWorkflowLinkInstancesFromItem(diCase.ItemKey).Rows.Count);
            ODornenoItemWFInstance diInstance = (ODornenoItemWFInstance)diSecond.WorkflowInstance;
            Assert.Equal(2, diInstance.GetVisibleWorkflowLinkInstances().Tables[0].Rows.Count);
            Assert.Equal(new[] { "Intake" }, diInstance.GetStatusCompletionDates().Keys);
            Handle(diSecond);

            Assert.True(Engine.WorkflowInstanceIsHandled(diInstance.ItemKey));
            Assert.True(Engine.ItemIsHandled(diCase.ItemKey));
        }

        [Fact]
        public void TheHandlersAndTheWorkQueueGraphShowAnOpenActivity()
        {
            string sRoleName = Handler();
            ODornenoItemWFLinkInstance diActivity = StartedActivity(sRoleName, Unique("Case "));

            ArrayList alDetails = Engine.GetActiveHandlersDetail(diActivity.MainItemKey)[sRoleName];
            Assert.StartsWith(diActivity.ItemKey + "|Check the case|", (string)Assert.Single(alDetails));
            SortedDictionary<DateTime, PendingItemCount> sdGraph = Engine.GetDashboardGraphData("AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sRoleName));
            Assert.Equal(1, sdGraph[DateTime.Today].Active);
        }

        [Fact]
        public void TheFormFieldsOfAnActivityFollowWhetherItCanBeHandled()
        {
            string sRoleName = Handler();
            ODornenoItemWFLinkInstance diActivity = StartedActivity(sRoleName, Unique("Case "));
            string sProfileKey = Unique("P");
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILE (ITEMPROFILE_KEY, ITEMTYPE_KEY) VALUES (" + m_App.DataConn.SqlEncode(sProfileKey) + ", 'WORKFLOWLINKINSTANCE')");
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILEFIELD (ITEMPROFILE_KEY, FIELD, READONLY, FORM_SEQUENCE) VALUES (" + m_App.DataConn.SqlEncode(sProfileKey) + ", 'MARK', 1, 1)");
            diActivity.ItemDataRow["ITEMPROFILE_KEY"] = sProfileKey;
            DataRow drMark = ProfileField(diActivity, "MARK");

            diActivity.SetFormFieldProperties(drMark, "MARK");
            Assert.Equal("ACTSTATUSTBL", drMark["TABLE_KEY"]);
            Assert.Equal(0, Convert.ToInt32(drMark["READONLY"]));
            ((ODornenoItemWFInstance)diActivity.WorkflowInstance).SetFormFieldProperties(drMark = ProfileField(diActivity, "MARK"), "MARK");
            Assert.Equal("ACTSTATUSTBL", drMark["TABLE_KEY"]);
            Handle(diActivity);
            diActivity.SetFormFieldProperties(drMark = ProfileField(diActivity, "MARK"), "MARK");
            Assert.Equal(1, Convert.ToInt32(drMark["READONLY"]));
        }

        [Fact]
        public void BatchRepairPutsBackTheFieldsOfActivitiesThatWereCleared()
        {
            string sRoleName = Handler();
            ODornenoItemWFLinkInstance diActivity = StartedActivity(sRoleName, Unique("Case "));
            string sFields = "TEXT3, TEXT7, TEXT9, URL";
            string sQuery = "SELECT " + sFields + " FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(diActivity.ItemKey);
            object[] aoBefore = m_App.DataConn.SqlFirstRow(sQuery).ItemArray;
            m_App.DataConn.SqlExec("UPDATE ITEM SET TEXT7=NULL, TEXT9=NULL, URL=NULL WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(diActivity.ItemKey));
            m_App.DataConn.SqlExec("UPDATE ITEM SET ITEMTYPE_KEY2=NULL WHERE ITEMTYPE_KEY='ACTION' AND SUBJECT1='Check the case'");

            Engine.RecalcActionTypes();
            Engine.RecalcActivityActions();
            Engine.RecalcActivityHandlers();
            Engine.RecalcItemReferences();

            Assert.Equal(aoBefore, m_App.DataConn.SqlFirstRow(sQuery).ItemArray);
            Assert.Equal(0, m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY='ACTION' AND SUBJECT1='Check the case' AND ITEMTYPE_KEY2 IS NULL"));
        }

        [Fact]
        public void TheSearchIndexKeepsThePendingManualActivitiesOfAUser()
        {
            App app = SearchApp();
            SearchEngineServer server = SearchEngineServer.Start(app.Config.ExternalSearchEngineUrl);
            string sUserName = Unique("u");
            WorkflowBuilder.User(app, sUserName, Unique("Smit"));
            app.User = new DornenoUser(app, sUserName);
            AppWorkFlow engine = (AppWorkFlow)app.WorkFlow;
            DornenoItemActionLinkInstance diActivity = engine.LinkManualWorkflowAction(WorkflowBuilder.Document(app, Unique("Case ")));
            string sBooks = "AB_ACTIVE_" + DornenoUser.ToUserKey18(sUserName) + "|AB_ASSIGN_" + DornenoUser.ToUserKey18(sUserName);
            for (int i = 0; i < 100 && server[diActivity.ItemKey] == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { diActivity.ItemKey }, Indexed(app, sBooks));

            app.ExternalSearchEngineServiceClient.DeleteItem(new IndexItemObject { ItemKey = diActivity.ItemKey }, false);
            app.ExternalSearchEngineServiceClient.AddOrUpdateItem(new IndexItemObject { ItemKey = Unique("GONE"), PendingItemContainerKeys = sBooks.Split('|').ToList() });
            engine.RecalAndReindexPendingItemActivityForUserAndUserRoles();
            Assert.Equal(new[] { diActivity.ItemKey }, Indexed(app, sBooks));

            diActivity.DeleteExternalSearchIndex();
            Assert.Empty(Indexed(app, sBooks));
        }

        private AppWorkFlow Engine
        {
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        private static string Unique(string sPrefix)
        {
            return sPrefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>A role with the current user as its member; returns the role name.</summary>
        private string Handler()
        {
            string sRoleName = Unique("Team ");
            string sUserName = Unique("u");
            WorkflowBuilder.User(m_App, sUserName, Unique("Smit"), WorkflowBuilder.Role(m_App, sRoleName));
            m_App.User = new DornenoUser(m_App, sUserName);
            return sRoleName;
        }

        /// <summary>An action link handled by the role, setting the status (a status key) when handled.</summary>
        private DornenoItemWFLink Action(WorkflowBuilder wf, string sName, string sRoleName, string sStatusKey = null)
        {
            DornenoItemWFLink diLink = wf.Link(LinkType.Action, sName, 2);
            wf.HandledByRole(diLink, DornenoUserRole.GetUserRoleKeyFromName(sRoleName, m_App, false));
            if (sStatusKey != null)
            {
                diLink.ItemDataRow["TITLE"] = sStatusKey;
                diLink.Commit();
            }
            return diLink;
        }

        /// <summary>The open activity of a start - action - end workflow for the role, started on a new document.</summary>
        private ODornenoItemWFLinkInstance StartedActivity(string sRoleName, string sSubject)
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Review "));
            wf.Connect(wf.Link(LinkType.Start), Action(wf, "Check the case", sRoleName), wf.Link(LinkType.End));
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, sSubject);
            Assert.Equal(string.Empty, Engine.LinkWorkflow(diCase, wf.Key));
            return Assert.Single(Active(diCase.ItemKey));
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        private ODornenoItemWFLinkInstance[] Active(string sMainItemKey)
        {
            DataTable dt = Engine.GetActiveWorkflowLinkInstances(sMainItemKey);
            return dt == null ? new ODornenoItemWFLinkInstance[0] : dt.Rows.Cast<DataRow>()
                .Select(dr => (ODornenoItemWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), m_App, "WORKFLOWLINKINSTANCE")).ToArray();
        }

        private static void Handle(IDornenoItemWFLinkInstance diActivity)
        {
            diActivity.UpdateItemDataRowForHandling();
            diActivity.Commit();
        }

        /// <summary>The row of a field of the item profile of the item.</summary>
        private DataRow ProfileField(ODornenoItem diItem, string sField)
        {
            return m_App.DataConn.GetDataTable("SELECT * FROM ITEMPROFILEFIELD WHERE ITEMPROFILE_KEY=" + m_App.DataConn.SqlEncode(diItem.ItemProfileKey)
                + " AND FIELD=" + m_App.DataConn.SqlEncode(sField), DornenoApp.Db.Index.A1_IX, "ITEMPROFILEFIELD").Rows[0];
        }

        /// <summary>An application whose activities go into the search index (the settings file with UseExternalSearchEngine on).</summary>
        private static App SearchApp()
        {
            string sSettings = Path.Combine(Path.GetTempPath(), "Dorneno.search." + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(sSettings, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.C_SETTINGS_FILE))
                .Replace("</appSettings>", "<add key=\"UseExternalSearchEngine\" value=\"true\" /></appSettings>"));
            return new App("TESTS", sSettings);
        }

        /// <summary>The keys the search engine finds pending in the books (a '|' list).</summary>
        private static string[] Indexed(App app, string sBooks)
        {
            BookSearchResult result = app.ExternalSearchEngineServiceClient.BookSearch(new BookSearchRequest { BookKey = sBooks, SearchInPendingItemContainerKeys = true, Take = -1 });
            return result.SearchResult.Select(r => r.ItemKey).ToArray();
        }
    }
}
