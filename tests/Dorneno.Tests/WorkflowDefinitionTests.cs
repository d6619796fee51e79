/*
 * Tests of workflow definitions saved through the designer. They check that an exported file
 * imports with the same steps and connections, and that any change to the file's text or Crc is
 * refused. They also check that archived versions point to their first and latest versions, and
 * that decision memos follow renamed outcome-table values and come back after a restore.
 * Connections reduces a workflow to sorted strings built from step codes and decision memos, so
 * two workflows with different item keys can be compared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Xunit;

namespace Dorneno.Tests
{
    public class WorkflowDefinitionTests
    {
        /// <summary>
        /// Decision conditions. They are stored as DECISION memos and also appear as the left side
        /// of the connection strings that Connections builds.
        /// </summary>
        private const string C_IS_YES = "<decision><actionResult><is>Yes</is></actionResult></decision>";
        private const string C_IS_NO = "<decision><actionResult><is>No</is></actionResult></decision>";

        private readonly App m_App = TestApp.Create();

        private AppWorkFlow WorkFlow
        {
            get { return (AppWorkFlow)m_App.WorkFlow; }
        }

        /// <summary>
        /// The filter is a condition on the step item, as in "I.NUM1=9", and picks out steps by
        /// code or column.
        /// </summary>
        private string[] Steps(string sWorkflowKey, string sFilter = null)
        {
            return new DornenoItemWorkFlow(sWorkflowKey, m_App).GetRelItemKeys("WORKFLOWLINK", "WFLINK", true, sFilter);
        }

        /// <summary>The WFNEXTLINK and DECISIONTARGET connections of a workflow as "code>code" and "memo>code".</summary>
        private string[] Connections(string sWorkflowKey)
        {
            List<string> lstConnections = new List<string>();
            // Each connection uses the NUM1 codes of both ends instead of item keys, so an
            // imported copy gives the same strings. A step of code 0 followed by one of code 2
            // gives "0>2". A decision with memo C_IS_NO leading to a code-5 step gives C_IS_NO +
            // ">5".
            foreach (string sStep in Steps(sWorkflowKey))
            {
                DornenoItemWFLink diStep = new DornenoItemWFLink(sStep, m_App);
                string sCode = m_App.Item.QueryField("NUM1", sStep);
                lstConnections.AddRange(diStep.GetRelItemKeys("WORKFLOWLINK", "WFNEXTLINK", true).Select(sNext => sCode + ">" + m_App.Item.QueryField("NUM1", sNext)));
                foreach (string sDecision in diStep.GetRelItemKeys("DECISION", "WFLINKDECISION", true))
                {
                    lstConnections.AddRange(new DornenoItemGeneral(sDecision, m_App).GetRelItemKeys("WORKFLOWLINK", "DECISIONTARGET", true)
                        .Select(sTarget => m_App.Item.GetItemMemo(sDecision) + ">" + m_App.Item.QueryField("NUM1", sTarget)));
                }
            }
            // Ordinal sorting fixes the order. Digits sort before '<', so plain links come first,
            // and the No decision comes before the Yes decision.
            return lstConnections.OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ExportedWorkflowImportsAndAChangedFileIsRefused()
        {
            string sType = DesignerData.Unique("T");
            string sRole = DesignerData.NewItem(m_App, "ROLES", "USRROLE", "SUBJECT1", DesignerData.Unique("Clerks"));
            string sAction = DesignerData.NewItem(m_App, sType + "ACTION", "ACTION", "SUBJECT1", "Check");
            DornenoItemTable diStatus = new DornenoItemTable(null, m_App);
            string sStatusName = DesignerData.Unique("Status");
            Assert.True(diStatus.NewItem(null, sStatusName));
            diStatus.AddTableValue("Checked", "Checked", false);
            string sChecked = diStatus.FindTableValueKey(null, 1, "Checked");
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, sType, "Export");
            // The steps get codes S 0, A 2, D 1, W 5, B 2, C 9 and E 3. The Next calls give "0>2",
            // "2>1", "5>9", "9>2" and "2>3", and the two decisions of D lead to E and W. Together
            // these make the seven strings expected below.
            DataSet ds = new DesignerData(designer.Load()).Step("S", 0).Step("A", 2, "TITLE", sChecked).Step("D", 1, "BOL1", "1").Step("W", 5).Step("B", 2)
                .Step("C", 9, "WEBCALL_TYPE", "0", "WEBCALL_URL", "/DefaultComputerActions.asmx", "WEBCALL_METHODNAME", "ChangeItemFieldValue", "WEBCALL_PARAMETERS", "a\r\nb")
                .Step("E", 3).Next("S", "A").Next("A", "D").Decision("D", "D1", C_IS_YES, "E").Decision("D", "D2", C_IS_NO, "W").Next("W", "C").Next("C", "B").Next("B", "E")
                .Child("A", sRole, "USRROLE").Child("A", sAction, "ACTION").Handler("B", "%USERROLE%").Data;
            // The workflow's TITLE points to the status table. The table is destroyed after
            // export, so the import has to rebuild it from the file, under TABLEMENU with the same
            // name.
            ds.Tables["GENERALINFO"].Rows[0]["TITLE"] = diStatus.ItemKey;
            Assert.True(designer.Save(ds));
            string sWorkflow = designer.ItemKey;
            string sFile = Path.Combine(Path.GetTempPath(), DesignerData.Unique("wf") + ".tmpl");
            Assert.True(new DornenoItemWorkFlow(sWorkflow, m_App).ExportWorkflow(sFile));
            diStatus.DestroyItem();

            ODornenoItemWorkFlow diImported = new ODornenoItemWorkFlow(null, m_App);
            Assert.Equal("IMPORT_SUCCESS", diImported.ImportWorkflow(sFile));
            Assert.False(File.Exists(sFile));
            Assert.Equal("Export", diImported.WorkflowName);
            Assert.Equal(Connections(sWorkflow), Connections(diImported.ItemKey));
            Assert.Equal(new[] { "0>2", "2>1", "2>3", "5>9", "9>2", C_IS_NO + ">5", C_IS_YES + ">3" }, Connections(diImported.ItemKey));
            Assert.Equal("1", m_App.Item.QueryField("BOL1", Steps(diImported.ItemKey, "I.NUM1=1").Single()));
            Assert.Equal("0", m_App.Item.QueryField("BOL6", Steps(diImported.ItemKey, "I.NUM1=5").Single()));
            string sWebcall = m_App.Item.GetMemoDataFromXml(Steps(diImported.ItemKey, "I.NUM1=9").Single(), DornenoApp.Item.MemoNode.WEBCALL, null);
            Assert.Contains("<WEBCALL_METHODNAME>ChangeItemFieldValue</WEBCALL_METHODNAME>", sWebcall);
            Assert.Equal(m_App.Item.GetMemoDataFromXml(Steps(sWorkflow, "I.NUM1=9").Single(), DornenoApp.Item.MemoNode.WEBCALL, null), sWebcall);
            // Both A and B have code 2. Only A has a TITLE (the Checked status value), which tells
            // the two apart.
            DornenoItemWFLink diAction = new DornenoItemWFLink(Steps(diImported.ItemKey, "I.NUM1=2 AND I.TITLE IS NOT NULL").Single(), m_App);
            DornenoItemWFLink diByItemRole = new DornenoItemWFLink(Steps(diImported.ItemKey, "I.NUM1=2 AND I.TITLE IS NULL").Single(), m_App);
            // A keeps its role and action keys. B keeps the %USERROLE% placeholder and has no
            // user.
            Assert.Equal(new[] { sRole, sAction, "%USERROLE%", string.Empty }, new[] { diAction.UserRoleKey, diAction.ActionCodeKey, diByItemRole.UserRoleKey, diByItemRole.UserItemKey });
            DornenoItemTable diImportedStatus = new DornenoItemTable(diImported.ItemDataRow["TITLE"].ToString(), m_App);
            Assert.Equal(new[] { "TABLEMENU", "CONTAINER", sStatusName }, new[] { diImportedStatus.ParentItem, diImportedStatus.ItemType, diImportedStatus.ItemDataRow["TEXT1"].ToString() });
            Assert.Equal("Checked", m_App.Item.QueryField("TEXT1", diAction.ItemDataRow["TITLE"].ToString()));

            // Counted before the tampered imports, so the last assert shows that none of them
            // added a workflow.
            int iWorkflows = WorkFlow.GetWorkflows(sType).Tables[0].Rows.Count;
            Assert.True(new DornenoItemWorkFlow(sWorkflow, m_App).ExportWorkflow(sFile));
            string sXml = File.ReadAllText(sFile);
            // Only the name changes and the Crc is left as it was, so the import is refused.
            File.WriteAllText(sFile, sXml.Replace("Name=\"Export\"", "Name=\"Exported\""));
            Assert.Equal("ERROR_INVALID_LICENSE", new ODornenoItemWorkFlow(null, m_App).ImportWorkflow(sFile));
            File.WriteAllText(sFile, System.Text.RegularExpressions.Regex.Replace(sXml, " Crc=\"[0-9A-F]+\"", string.Empty));
            Assert.Equal("ERROR_INVALID_LICENSE", new ODornenoItemWorkFlow(null, m_App).ImportWorkflow(sFile));
            // The Crc is XMLCrc32 over the file text with the Crc attribute removed and trailing
            // white space trimmed, keyed by the license company name and written as uppercase hex.
            string sCrc = " Crc=\"" + System.Text.RegularExpressions.Regex.Match(sXml, " Crc=\"([0-9A-F]+)\"").Groups[1].Value + "\"";
            string sText = sXml.Replace(sCrc, string.Empty).TrimEnd();
            Assert.Equal(sCrc, string.Format(" Crc=\"{0:X2}\"", (int)DornenoGlobal.XMLCrc32(sText, m_App.Config.License.CompanyName)));
            // A Crc that is correct for another company name is refused too, so a file imports
            // only under the same license company.
            File.WriteAllText(sFile, sXml.Replace(sCrc, string.Format(" Crc=\"{0:X2}\"", (int)DornenoGlobal.XMLCrc32(sText, "Another Company"))));
            Assert.Equal("ERROR_INVALID_LICENSE", new ODornenoItemWorkFlow(null, m_App).ImportWorkflow(sFile));
            Assert.Equal(iWorkflows, WorkFlow.GetWorkflows(sType).Tables[0].Rows.Count);
        }

        [Fact]
        public void ArchivedVersionsLeadToTheirOriginalAndTheLatest()
        {
            string sType = DesignerData.Unique("T");
            string sBook = DesignerData.Unique("BOOK");
            TelneTixDesigner designer = DesignerData.NewDesigner(m_App, sType, "Versions");
            // Each Save gives the designer a new key and archives the previous version, so sFirst,
            // sSecond and sThird are three versions of one workflow.
            string sFirst = designer.ItemKey;
            Assert.True(designer.Save(DesignerData.StartToEnd(designer)));
            string sSecond = designer.ItemKey;
            // A book whose default workflow setting names the second version. The check further
            // down shows that this book is reported for the latest version.
            DesignerData.NewItem(m_App, sBook, "DEFAULTWORKFLOWSETTING", "TEXT1", sSecond);
            Assert.True(designer.Save(DesignerData.StartToEnd(designer)));
            string sThird = designer.ItemKey;

            // The original of an archived version is the first one. The latest version counts as
            // its own original.
            Assert.Equal(sFirst, m_App.WorkFlow.GetOriginalWorkflowFromArchived(sSecond));
            Assert.Equal(sThird, m_App.WorkFlow.GetOriginalWorkflowFromArchived(sThird));
            Assert.Equal(sThird, m_App.WorkFlow.GetLatestWorkflowFromArchived(sFirst));
            // Archived keys come newest first.
            Assert.Equal(new List<string> { sSecond, sFirst }, m_App.WorkFlow.GetArchivedWorkflowKeys(sThird));
            Assert.Equal(sThird, new DornenoItemWorkFlow(string.Empty, m_App).GetActiveWorkflowKey(sFirst));
            Assert.Equal(new[] { sThird }, WorkFlow.GetWorkflows(sType).Tables[0].Rows.Cast<DataRow>().Select(dr => dr["ITEM_KEY"].ToString()));
            Assert.Equal(new List<string> { sBook }, WorkFlow.GetDefaultWorkflowBooksFromWorkflowKey(sThird));

            // Deleting sets BOL1 to "1", takes the workflow off the type's list, and drops its
            // default books.
            new DornenoItemWorkFlow(sThird, m_App).DeleteItem();
            Assert.Equal("1", m_App.Item.QueryField("BOL1", sThird));
            Assert.Empty(WorkFlow.GetWorkflows(sType).Tables[0].Rows);
            Assert.Empty(WorkFlow.GetDefaultWorkflowBooksFromWorkflowKey(sThird));
        }

        [Fact]
        public void DecisionTablesFollowTheirValuesAndAreRestored()
        {
            string sPrefix = DesignerData.Unique("P") + "-resultaat V";
            DornenoItemTable diVersion1 = new DornenoItemTable(null, m_App);
            Assert.True(diVersion1.NewItem(null, sPrefix + "1"));
            diVersion1.AddTableValue("Yes", "Yes", false);
            diVersion1.AddTableValue("No", "No", false);
            DornenoItemTable diVersion2 = new DornenoItemTable(null, m_App);
            Assert.True(diVersion2.NewItem(null, sPrefix + "2"));
            diVersion2.AddTableValue("Yes", "Yes", false);
            DornenoItemWFLink diStep = new DornenoItemWFLink(string.Empty, m_App);
            // The step hangs under a fresh unique parent key, so no other step shares that parent.
            Assert.True(diStep.NewItem(DesignerData.Unique("WF"), "WORKFLOWLINK"));
            diStep.ItemDataRow["NUM1"] = 1;
            diStep.ItemDataRow["BOL1"] = 1;
            diStep.Commit();
            diStep.LinkItemByKey(diVersion1.ItemKey, "WFOUTCOMETABLE", false, "CONTAINER");
            string sYes = DesignerData.NewItem(m_App, diStep.ItemKey, "DECISION");
            m_App.Item.SetItemMemo(sYes, C_IS_YES);
            string sNo = DesignerData.NewItem(m_App, diStep.ItemKey, "DECISION");
            m_App.Item.SetItemMemo(sNo, C_IS_NO);

            // Version 2 has the same prefix and lacks "No", so only "No" is reported for version
            // 1.
            Assert.Equal(new List<string> { "No" }, diStep.TableValuesNotInLatestVersion(diVersion1.ItemKey, diVersion1.GetTableValuesWithKey(diVersion1.ItemKey)));
            // Renaming a value rewrites only the memos that name it. The Yes memo stays the same.
            WorkFlow.UpdateDecisionsForChangedTableValue(diVersion1.ItemKey, "No", "Nee");
            Assert.Equal(new[] { C_IS_YES, C_IS_NO.Replace("No", "Nee") }, new[] { m_App.Item.GetItemMemo(sYes), m_App.Item.GetItemMemo(sNo) });

            string sYesValue = diVersion1.FindTableValueKey(null, 1, "Yes");
            new DornenoItemGeneral(sYesValue, m_App).DeleteItem();
            diVersion1.DeleteItem();
            // The restore clears ITEM_DELETED on the outcome table and on its deleted value.
            Assert.True(diStep.RestoreDecisionTableValues());
            Assert.Equal(string.Empty, m_App.Item.QueryField("ITEM_DELETED", diVersion1.ItemKey));
            Assert.Equal(string.Empty, m_App.Item.QueryField("ITEM_DELETED", sYesValue));
            // After the restore, the table's values read Nee, No and Yes, shown here in sorted
            // order.
            Assert.Equal(new[] { "Nee", "No", "Yes" }, diVersion1.GetTableValuesWithKey(diVersion1.ItemKey).Tables[0].Rows.Cast<DataRow>().Select(dr => dr["SUBJECT1"].ToString()).OrderBy(s => s));
            // The restored table still drives the decisions: renaming Nee changes the No memo
            // again.
            WorkFlow.UpdateDecisionsForChangedTableValue(diVersion1.ItemKey, "Nee", "Denied");
            Assert.Equal(C_IS_NO.Replace("No", "Denied"), m_App.Item.GetItemMemo(sNo));
        }
    }
}
