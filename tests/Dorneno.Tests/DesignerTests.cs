/*
 * Tests the workflow designer TelneTixDesigner against a live App. DesignerData builds the data
 * set that the designer's Save takes: it starts from the GENERALINFO that Load returns, then adds
 * step, relation, handler and child rows keyed by short designer ids such as "S" and "E". Each
 * test makes its own items through DesignerData.NewItem, and DesignerData.Unique gives types and
 * names a random suffix so one test's items are not mistaken for another's. Results are read back
 * through Load, LoadGeneralInfo, item queries or SQL. Steps are then matched by their NUM1 codes
 * rather than by the ids used when drawing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Xunit;

namespace Dorneno.Tests
{
    /// <summary>
    /// Does the designer program's part: the data set it hands to TelneTixDesigner.Save, the
    /// GENERALINFO of Load with the tables of the steps and their relations (the layout of Load).
    /// Steps and relations name the designer's own step ids.
    /// </summary>
    internal class DesignerData
    {
        /// <summary>
        /// The WORKFLOWLINKS columns that Step may fill. Naming any other column in Step makes the
        /// DataRow indexer throw.
        /// </summary>
        private static readonly string[] s_asLinkColumns = { "ITEM_KEY", "ITEMTYPE_KEY2", "NUM1", "NUM2", "NUM3", "NUM5", "BOL1", "TEXT1", "TEXT2", "TEXT7", "TITLE", "DEPARTMENT",
            "WEBCALL_TYPE", "WEBCALL_URL", "WEBCALL_METHODNAME", "WEBCALL_PARAMETERS", "BOOK_TEXT", "ITEM_PROFILE_KEY", "IS_MACRO", "FIELD_TYPE" };

        /// <summary>
        /// GENERALINFO is copied because a DataTable can belong to only one DataSet, and dsLoaded
        /// still owns the original. The other four tables get string columns only, in the order
        /// that Rel, Handler and Child rely on when they call Rows.Add.
        /// </summary>
        public DesignerData(DataSet dsLoaded)
        {
            Data = new DataSet();
            Data.Tables.Add(dsLoaded.Tables["GENERALINFO"].Copy());
            Add("WORKFLOWLINKS", s_asLinkColumns);
            Add("HANDLERS", "CHILD_KEY", "PARENT_KEY", "HANDLER");
            Add("ROLEACTIONALGO", "ITEM_KEY", "SUBJECT1", "CHILD_TYPE", "PARENT_KEY");
            Add("DECISION", "CHILD_KEY", "PARENT_KEY", "RELTYPE_KEY", "PARENT_TYPE", "CHILD_TYPE", "MEMO");
        }

        public DataSet Data { get; private set; }

        /// <summary>A step; the other columns given as name, value pairs.</summary>
        public DesignerData Step(string sId, int iNum1, params string[] asColumnValues)
        {
            // Extra arguments are read as name, value pairs, so an odd count throws at i + 1.
            // Step("D", 1, "BOL1", "1") gives a row with ITEM_KEY "D", NUM1 "1" and BOL1 "1".
            DataRow dr = Data.Tables["WORKFLOWLINKS"].NewRow();
            dr["ITEM_KEY"] = sId;
            dr["NUM1"] = iNum1.ToString();
            for (int i = 0; i < asColumnValues.Length; i += 2)
            {
                dr[asColumnValues[i]] = asColumnValues[i + 1];
            }
            Data.Tables["WORKFLOWLINKS"].Rows.Add(dr);
            return this;
        }

        public DesignerData Next(string sFrom, string sTo)
        {
            // A plain step-to-step link, stored as a DECISION row with relation type WFNEXTLINK.
            return Rel(sFrom, sTo, "WFNEXTLINK", "WORKFLOWLINK", "WORKFLOWLINK");
        }

        /// <summary>A decision of a step with its memo, and the step it leads to.</summary>
        public DesignerData Decision(string sStep, string sDecision, string sMemo, string sTarget)
        {
            // Adds two rows: step to decision, then decision to target. The memo goes on the last
            // DECISION row, which is the one Rel has just added.
            Rel(sStep, sDecision, "WFLINKDECISION", "WORKFLOWLINK", "DECISION").Data.Tables["DECISION"].Rows[Data.Tables["DECISION"].Rows.Count - 1]["MEMO"] = sMemo;
            return Rel(sDecision, sTarget, "DECISIONTARGET", "DECISION", "WORKFLOWLINK");
        }

        public DesignerData Rel(string sParent, string sChild, string sRelType, string sParentType, string sChildType)
        {
            // Values follow the column order, so the child comes before the parent. MEMO is left
            // null.
            Data.Tables["DECISION"].Rows.Add(sChild, sParent, sRelType, sParentType, sChildType, null);
            return this;
        }

        public DesignerData Handler(string sStep, string sUserKey)
        {
            // HANDLER is left null here. After a save, Load fills it with the user's name, "Ann
            // Smit" in the first test.
            Data.Tables["HANDLERS"].Rows.Add(sUserKey, sStep, null);
            return this;
        }

        /// <summary>A role, action, distribution algorithm or checklist of a step.</summary>
        public DesignerData Child(string sStep, string sKey, string sChildType)
        {
            // Columns are ITEM_KEY, SUBJECT1 (left null), CHILD_TYPE and PARENT_KEY, where
            // PARENT_KEY is the step.
            Data.Tables["ROLEACTIONALGO"].Rows.Add(sKey, null, sChildType, sStep);
            return this;
        }

        /// <summary>A new workflow of a type (from the designer), loaded with the given name.</summary>
        public static TelneTixDesigner NewDesigner(App app, string sWorkflowType, string sName)
        {
            TelneTixDesigner designer = new TelneTixDesigner();
            // The first Init gives the designer the app before NewWorkflow is called. The key that
            // NewWorkflow returns is then passed to a second Init, so ItemKey names the new
            // workflow.
            designer.Init(string.Empty, app);
            designer.Init(designer.NewWorkflow(sWorkflowType + "WORKFLOWS", sName), app);
            return designer;
        }

        /// <summary>The designer's start → end workflow.</summary>
        public static DataSet StartToEnd(TelneTixDesigner designer)
        {
            // The smallest drawing: a step with code 0 linked to a step with code 3.
            return new DesignerData(designer.Load()).Step("S", 0).Step("E", 3).Next("S", "E").Data;
        }

        public static string Unique(string sPrefix)
        {
            // Keeps the first 12 hex digits of a GUID, so Unique("T") gives "T" followed by 12
            // upper-case characters.
            return sPrefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        public static string NewItem(App app, string sParentKey, string sItemType, params string[] asColumnValues)
        {
            DornenoItemGeneral diItem = new DornenoItemGeneral(null, app);
            // Asserting here stops the test at the item that could not be made, instead of at a
            // later, unrelated check.
            Assert.True(diItem.NewItem(sParentKey, sItemType));
            for (int i = 0; i < asColumnValues.Length; i += 2)
            {
                diItem.ItemDataRow[asColumnValues[i]] = asColumnValues[i + 1];
            }
            diItem.Commit();
            return diItem.ItemKey;
        }

        private void Add(string sTable, params string[] asColumns)
        {
            DataTable dt = Data.Tables.Add(sTable);
            foreach (string sColumn in asColumns)
            {
                // Every column is typed string, so numbers such as NUM1 are held as text like "0".
                dt.Columns.Add(sColumn, typeof(string));
            }
        }
    }

    public class DesignerTests
    {
        /// <summary>
        /// Memo of the decision taken when the result is Yes. The next constant is the memo of the
        /// decision for all other results.
        /// </summary>
        private const string C_IS_YES = "<decision><actionResult><is>Yes</is></actionResult></decision>";
        private const string C_OTHER = "<decision><actionResult><is>DECOSDOC_ALL_OTHER_CASES</is></actionResult></decision>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own App.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        /// <summary>
        /// Reads a column through DornenoGlobal.ConvertNullAndTrim so the checks compare plain
        /// text.
        /// </summary>
        private static string Field(DataRow dr, string sColumn)
        {
            return DornenoGlobal.ConvertNullAndTrim(dr[sColumn]);
        }

        [Fact]
        public void SavedDesignIsANewVersionThatLoadsAgainAsDrawn()
        {
            string sType = DesignerData.Unique("T");
            string sUser = DesignerData.NewItem(m_App, "USERMENU", "USRINFO", "FIRSTNAME", "Ann", "SURNAME", "Smit", "TEXT7", DesignerData.Unique("ann"));
            string sRole = DesignerData.NewItem(m_App, "ROLES", "USRROLE", "SUBJECT1", DesignerData.Unique("Clerks"));
            // The action sits under the type's ACTION parent, where the action pick list looks for
            // it in a later test.
            string sAction = DesignerData.NewItem(m_App, sType + "ACTION", "ACTION", "SUBJECT1", "Check");
            string sTable = DesignerData.NewItem(m_App, "TABLEMENU", "CONTAINER", "TEXT1", DesignerData.Unique("Outcome"));
            string sBook = DesignerData.NewItem(m_App, "BOOKS", "CONTAINER", "TEXT1", "permits");
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, sType, "Sub");
            string sSubWorkflow = designer.ItemKey;
            // "Sub" is only the target of the sub-workflow step. "Permit" is the workflow that is
            // drawn and saved.
            designer = DesignerData.NewDesigner(m_App, sType, "Permit");
            string sFirst = designer.ItemKey;

            // Draws six steps: S (0), A (2), D (1), E (3), a sub-workflow step SUB and a call step
            // CA (9). D branches to E on Yes and to SUB otherwise, and has an outcome table. A has
            // a handler, a role, an action and the round-robin algorithm.
            DataSet ds = new DesignerData(designer.Load())
                .Step("S", 0).Step("A", 2).Step("D", 1, "BOL1", "1").Step("E", 3)
                .Step("SUB", (int)WFDocType.WF_WORKFLOWINSTANCELINK, "ITEMTYPE_KEY2", "WORKFLOWINSTANCE",
                    "WEBCALL_PARAMETERS", "<subworkflow><book>" + sBook + "</book><workflow>" + sSubWorkflow + "</workflow></subworkflow>")
                .Step("CA", 9, "WEBCALL_TYPE", "0", "WEBCALL_URL", "/DefaultComputerActions.asmx", "WEBCALL_METHODNAME", "ChangeItemFieldValue", "WEBCALL_PARAMETERS", "a\r\nb")
                .Next("S", "A").Next("A", "D").Next("SUB", "CA").Next("CA", "E")
                .Decision("D", "D1", C_IS_YES, "E").Decision("D", "D2", C_OTHER, "SUB")
                .Rel("D", sTable, "WFOUTCOMETABLE", "WORKFLOWLINK", "CONTAINER")
                .Handler("A", sUser).Child("A", sRole, "USRROLE").Child("A", sAction, "ACTION").Child("A", "DISTALGOROUNDROBIN", "DISTRIBUTIONALGORITHM").Data;
            // Sets the orientation, which loads back as "1" below.
            ds.Tables["GENERALINFO"].Rows[0]["NUM2"] = (int)WFOrientation.WFHORIZONTAL;
            Assert.True(designer.Save(ds));
            string sSecond = designer.ItemKey;
            // A save makes a new version with a new key. The first version gets BOL1 "1", the same
            // flag DeleteWorkflow sets, and is listed as archived under the second.
            Assert.NotEqual(sFirst, sSecond);
            Assert.Equal("1", m_App.Item.QueryField("BOL1", sFirst));
            Assert.Equal(new List<string> { sFirst }, m_App.WorkFlow.GetArchivedWorkflowKeys(sSecond));

            DataRow drGeneral = new TelneTixDesigner { Application = m_App }.LoadGeneralInfo(sSecond).Tables["GENERALINFO"].Rows[0];
            Assert.Equal(new[] { "Permit", "1" }, new[] { Field(drGeneral, "SUBJECT1"), Field(drGeneral, "NUM2") });
            DataSet dsLoaded = new TelneTixDesigner().Load(sSecond, m_App);
            // After the save, ITEM_KEY holds item keys, not the drawn ids. code maps a key to its
            // NUM1 so the checks can name steps by code.
            Dictionary<string, DataRow> links = dsLoaded.Tables["WORKFLOWLINKS"].Rows.Cast<DataRow>().ToDictionary(dr => Field(dr, "ITEM_KEY"));
            Func<string, string> code = sKey => Field(links[sKey], "NUM1");
            // The sort is on strings, so "102" comes before "2".
            Assert.Equal(new[] { "0", "1", "102", "2", "3", "9" }, links.Values.Select(dr => Field(dr, "NUM1")).OrderBy(s => s));
            DataRow[] rels = dsLoaded.Tables["DECISION"].Select();
            // The WFNEXTLINK rows as parent and child codes: S→A is 0>2, A→D is 2>1, SUB→CA is
            // 102>9 and CA→E is 9>3.
            Assert.Equal(new[] { "0>2", "102>9", "2>1", "9>3" },
                rels.Where(dr => Field(dr, "RELTYPE_KEY") == "WFNEXTLINK").Select(dr => code(Field(dr, "PARENT_KEY")) + ">" + code(Field(dr, "CHILD_KEY"))).OrderBy(s => s));
            // Each decision is identified by its memo and points to its target's code: all other
            // cases to the sub-workflow step (102), Yes to the end step (3).
            Assert.Equal(new[] { C_OTHER + ">102", C_IS_YES + ">3" },
                rels.Where(dr => Field(dr, "RELTYPE_KEY") == "DECISIONTARGET").Select(dr => m_App.Item.GetItemMemo(Field(dr, "PARENT_KEY")) + ">" + code(Field(dr, "CHILD_KEY"))).OrderBy(s => s));
            // The outcome table stays linked to the decision step, which has code 1.
            Assert.Single(rels, dr => Field(dr, "CHILD_KEY") == sTable && code(Field(dr, "PARENT_KEY")) == "1");

            string sActionStep = links.Keys.Single(sKey => code(sKey) == "2");
            DataRow drHandler = dsLoaded.Tables["HANDLERS"].Rows.Cast<DataRow>().Single();
            // The handler row links the user to the action step, with the user's first name and
            // surname joined in HANDLER.
            Assert.Equal(new[] { sUser, sActionStep, "Ann Smit" }, new[] { Field(drHandler, "CHILD_KEY"), Field(drHandler, "PARENT_KEY"), Field(drHandler, "HANDLER") });
            Assert.Equal(new[] { "ACTION " + sAction, "DISTRIBUTIONALGORITHM DISTALGOROUNDROBIN", "USRROLE " + sRole },
                dsLoaded.Tables["ROLEACTIONALGO"].Select("PARENT_KEY='" + sActionStep + "'").Select(dr => Field(dr, "CHILD_TYPE") + " " + Field(dr, "ITEM_KEY")).OrderBy(s => s));
            DataRow drSub = links.Values.Single(dr => Field(dr, "NUM1") == "102");
            // The sub-workflow step comes back with the workflow key in TEXT1 and the book key in
            // TEXT2, and its parameters still name the workflow.
            Assert.Equal(new[] { sSubWorkflow, sBook }, new[] { Field(drSub, "TEXT1"), Field(drSub, "TEXT2") });
            Assert.Contains(">" + sSubWorkflow + "</workflow>", Field(drSub, "WEBCALL_PARAMETERS"));
            Assert.Equal("ChangeItemFieldValue", Field(links.Values.Single(dr => Field(dr, "NUM1") == "9"), "WEBCALL_METHODNAME"));

            // The designer hands the loaded workflow back unchanged: the role stays a role.
            designer.Init(sSecond, m_App);
            // Saving an unchanged Load makes a third version, which the following checks read
            // straight from the items.
            Assert.True(designer.Save(designer.Load()));
            // Finds the single step of the third version with NUM1=2, the action step.
            string sThirdActionStep = new DornenoItemWorkFlow(designer.ItemKey, m_App).GetRelItemKeys("WORKFLOWLINK", "WFLINK", true, "I.NUM1=2").Single();
            DornenoItemWFLink diActionStep = new DornenoItemWFLink(sThirdActionStep, m_App);
            Assert.Equal(new[] { sUser, sRole }, new[] { diActionStep.UserItemKey, diActionStep.UserRoleKey });
            string[] asThirdDecisionSteps = new DornenoItemWorkFlow(designer.ItemKey, m_App).GetRelItemKeys("WORKFLOWLINK", "WFLINK", true, "I.NUM1=1");
            // The decision steps (NUM1=1) of the third version still carry both decisions, checked
            // by their memos.
            Assert.Equal(new[] { C_OTHER, C_IS_YES }, asThirdDecisionSteps.SelectMany(k => new DornenoItemWFLink(k, m_App).GetRelItemKeys("DECISION", "WFLINKDECISION", true)).Select(m_App.Item.GetItemMemo).OrderBy(s => s));
        }

        [Fact]
        public void WorkflowWithoutStepsLoadsItsResultValues()
        {
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, DesignerData.Unique("T"), "Empty");
            string sTable = DesignerData.NewItem(m_App, "TABLEMENU", "CONTAINER", "TEXT1", DesignerData.Unique("Status"));
            DesignerData.NewItem(m_App, sTable, DornenoItemTable.C_VALUE_TYPE, "SUBJECT1", "Granted", "TEXT1", "Granted");
            // The workflow's DEPARTMENT names the table whose values Load returns as RESULTVALUES,
            // even when there are no steps.
            m_App.Item.UpdateItemField(designer.ItemKey, "DEPARTMENT", sTable);

            DataSet ds = designer.Load();

            Assert.Empty(ds.Tables["WORKFLOWLINKS"].Rows);
            Assert.Empty(ds.Tables["DECISION"].Rows);
            Assert.Equal(new[] { "Granted" }, ds.Tables["RESULTVALUES"].Rows.Cast<DataRow>().Select(dr => Field(dr, "SUBJECT1")));
        }

        [Fact]
        public void PickListsAndClearingTheTableValuesOfTheSteps()
        {
            string sType = DesignerData.Unique("T");
            // Two actions share the subject "Check". The first is given an old timestamp, and only
            // the newer one should be listed.
            m_App.Item.UpdateItemField(DesignerData.NewItem(m_App, sType + "ACTION", "ACTION", "SUBJECT1", "Check"), "ITEM_TIMESTAMP", "20000101000000000");
            string sNewAction = DesignerData.NewItem(m_App, sType + "ACTION", "ACTION", "SUBJECT1", "Check");
            string sUser = DesignerData.NewItem(m_App, "USERMENU", "USRINFO", "SURNAME", "Jansen", "TEXT7", DesignerData.Unique("jan"));
            string sAlgorithm = DesignerData.NewItem(m_App, "DISTALGOS", "DISTRIBUTIONALGORITHM", "SUBJECT1", "Lottery");
            string sTableName = DesignerData.Unique("Status");
            string sTable = DesignerData.NewItem(m_App, "TABLEMENU", "CONTAINER", "TEXT1", sTableName);
            string sProfile = DesignerData.Unique("P");
            // Adds a profile row for the type directly, since the check below reads it from
            // ITEMPROFILE.
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILE (ITEMPROFILE_KEY, ITEMTYPE_KEY, PROFILE_NAME, FIXED) VALUES ("
                + "@profile, @type, 'Intake', 1)", DornenoApp.Db.Index.A1_IX, "@profile", sProfile, "@type", sType);
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, sType, "Clearing");

            // The type is passed in lower case and the new action is still found.
            Assert.Equal(new[] { sNewAction }, designer.GetActionTypes(sType.ToLowerInvariant()).Select("SUBJECT1='Check'").Select(dr => Field(dr, "ITEM_KEY")));
            Assert.Contains(sUser, designer.GetUsers().Rows.Cast<DataRow>().Select(dr => Field(dr, "ITEM_KEY")));
            Assert.Contains(sAlgorithm, designer.GetDistribution().Rows.Cast<DataRow>().Select(dr => Field(dr, "ITEM_KEY")));
            Assert.Equal(new[] { sProfile + " Intake" }, designer.GetProfileList(sType).Rows.Cast<DataRow>().Select(dr => Field(dr, "ITEM_KEY") + " " + Field(dr, "PROFILE_NAME")));
            Assert.Single(designer.GetTableList().Select("TEXT1='" + sTableName + "'"), dr => Field(dr, "ITEM_KEY") == sTable);

            Assert.True(designer.Save(new DesignerData(designer.Load()).Step("S", 0, "TITLE", "S1").Step("A", 2, "TITLE", "S2", "DEPARTMENT", "R1")
                .Step("E", 3, "TITLE", "S3", "DEPARTMENT", "R2").Next("S", "A").Next("A", "E").Data));
            // ClearAllResultKeys empties the end step's DEPARTMENT (R2) and keeps the action
            // step's R1. Each value is NUM1, TITLE and DEPARTMENT joined, so "3S3" is code 3 with
            // title S3.
            designer.ClearAllResultKeys();
            Func<string> values = () => string.Join(",", m_App.DataConn.GetDataTable("SELECT NUM1, TITLE, DEPARTMENT FROM ITEM WHERE IT_PARENT_KEY=@parent"
                + " ORDER BY NUM1", DornenoApp.Db.Index.A1_IX, "ITEM", "@parent", designer.ItemKey).Rows.Cast<DataRow>().Select(dr => Field(dr, "NUM1") + Field(dr, "TITLE") + Field(dr, "DEPARTMENT")));
            Assert.Equal("0S1,2S2R1,3S3", values());
            // ClearAllStatusKeys then empties every TITLE, leaving only codes and R1.
            designer.ClearAllStatusKeys();
            Assert.Equal("0,2R1,3", values());
        }

        [Fact]
        public void DeleteWorkflowArchivesItUnlessItIsLocked()
        {
            string sType = DesignerData.Unique("T");
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, sType, "Old");
            // Deleting an unlocked workflow returns true and sets its BOL1 to "1".
            Assert.True(designer.DeleteWorkflow());
            Assert.Equal("1", m_App.Item.QueryField("BOL1", designer.ItemKey));

            designer = DesignerData.NewDesigner(m_App, sType, "Partner");
            // With BOL8 set to "1", DeleteWorkflow returns false and BOL1 stays empty.
            m_App.Item.UpdateItemField(designer.ItemKey, "BOL8", "1");
            Assert.False(designer.DeleteWorkflow());
            Assert.Equal(string.Empty, m_App.Item.QueryField("BOL1", designer.ItemKey));
        }

        [Fact]
        public void FailedSaveKeepsTheOldVersionAsABackupWithoutAVersionLink()
        {
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, DesignerData.Unique("T"), "Failing");
            string sOld = designer.ItemKey;
            DataSet ds = DesignerData.StartToEnd(designer);
            // The extra column NOSUCHFIELD is enough to make Save return false.
            ds.Tables["WORKFLOWLINKS"].Columns.Add("NOSUCHFIELD", typeof(string));

            Assert.False(designer.Save(ds));
            // Even the failed save moves ItemKey to a new item. The old version is not flagged
            // with BOL1 and is renamed as backup 1. No archive link is made from the new key.
            Assert.NotEqual(sOld, designer.ItemKey);
            Assert.Equal(string.Empty, m_App.Item.QueryField("BOL1", sOld));
            Assert.Equal("Failing [" + m_App.LoadString("BACKUP") + " 1]", m_App.Item.QueryField("SUBJECT1", sOld));
            Assert.Empty(m_App.WorkFlow.GetArchivedWorkflowKeys(designer.ItemKey));
        }
    }
}
