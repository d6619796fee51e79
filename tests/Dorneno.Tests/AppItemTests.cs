/*
 * Tests of item operations through the application's Item and WorkFlow services: relations between
 * items, parent and field lookups, the packed action info, table values with disabled ones,
 * checklist outcomes, and the workflow path kept beside the memo. Each test creates its own items
 * with keys made by NewName, so no test matches rows left by another test or an earlier run.
 * NewItem creates an item under a parent key of any text, and commits only when a subject is
 * given; the tests then read the data back by key through the App.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Item;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Xunit;

namespace Dorneno.Tests
{
    public class AppItemTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test works on its own App
        /// from TestApp.Create.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        /// <summary>
        /// Prefix plus the first 12 hex digits of a new GUID in upper case, so "BOOK" gives a key
        /// of 16 characters that differs on each call.
        /// </summary>
        private static string NewName(string sPrefix)
        {
            return sPrefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        /// <summary>
        /// Asserts that NewItem succeeds, so a failed creation stops the test here and not at a
        /// later lookup. The item is committed only when a subject is set.
        /// </summary>
        private DornenoItemGeneral NewItem(string sParentKey, string sItemType, string sSubject = null)
        {
            DornenoItemGeneral diItem = new DornenoItemGeneral(null, m_App);
            Assert.True(diItem.NewItem(sParentKey, sItemType));
            if (sSubject != null)
            {
                diItem.ItemDataRow["SUBJECT1"] = sSubject;
                diItem.Commit();
            }
            return diItem;
        }

        [Fact]
        public void RelationsParentAndFieldsAreReadBackByKey()
        {
            string sBook = NewName("BOOK");
            DornenoItemGeneral diFolder = NewItem(sBook, "FOLDER");
            DornenoItemGeneral diDocument = NewItem(sBook, "DOCUMENT", "Building permit");
            // Makes the folder the parent and the document the child of a relation of type
            // FOLDERDOCUMENT.
            diFolder.LinkItemByKey(diDocument.ItemKey, "FOLDERDOCUMENT", false, "DOCUMENT");

            Assert.True(m_App.Item.ItemRelExists(diFolder.ItemKey, diDocument.ItemKey));
            Assert.True(m_App.Item.ItemRelExists(diFolder.ItemKey, diDocument.ItemKey, "FOLDER", "DOCUMENT", "FOLDERDOCUMENT"));
            // The items are linked, but asking for the relation type FOLDERWF still gives false.
            Assert.False(m_App.Item.ItemRelExists(diFolder.ItemKey, diDocument.ItemKey, null, null, "FOLDERWF"));
            // Direction counts: with the child key given first the relation is not found.
            Assert.False(m_App.Item.ItemRelExists(diDocument.ItemKey, diFolder.ItemKey));
            Assert.Equal(diDocument.ItemKey, m_App.Item.FindChildItem(diFolder.ItemKey, "DOCUMENT", string.Empty, false));
            // The parent is the book key given to NewItem, although no book item was ever created
            // with that key.
            Assert.Equal(sBook, m_App.Item.GetItemParent(diDocument.ItemKey));
            Assert.Equal("Building permit", m_App.Item.QueryField("SUBJECT1", diDocument.ItemKey));
            // A key with no item gives an empty string, not null and not an exception.
            Assert.Equal(string.Empty, m_App.Item.QueryField("SUBJECT1", NewName("NOSUCHITEM")));

            // Unlinking needs the same relation type that the link used; after that no relation of
            // any type is left.
            diFolder.UnlinkItemByKey(diDocument.ItemKey, "FOLDERDOCUMENT", false);
            Assert.False(m_App.Item.ItemRelExists(diFolder.ItemKey, diDocument.ItemKey));
        }

        [Fact]
        public void ActionInfoListsTheActionColumnsAtTheIndexesItsReadersTake()
        {
            string sType = NewName("TYPE");
            string sName = NewName("Check the permit ");
            // The action is created under the key of its type followed by ACTION. The lookup with
            // sType finds it and the lookup with another type does not.
            DornenoItemGeneral diAction = NewItem(sType + "ACTION", "ACTION", sName);
            diAction.ItemDataRow["NUM3"] = 1;
            diAction.ItemDataRow["BOL1"] = 1;
            diAction.ItemDataRow["NUM1"] = 5;
            diAction.ItemDataRow["TEXT2"] = "D";
            diAction.ItemDataRow["ITEMPROFILE_KEY"] = "PERMITCHECK";
            diAction.ItemDataRow["BOL2"] = 1;
            diAction.ItemDataRow["BOL4"] = 1;
            diAction.Commit();

            // The name is looked up in lower case, so the lookup ignores case.
            string[] asInfo = m_App.Item.GetActionInfo(sName.ToLower(), sType).Split('|');

            // The info is '|'-separated in a fixed order: key, name, NUM3, BOL1, NUM1, TEXT2,
            // ITEMPROFILE_KEY, BOL2, BOL4. The readers take the columns at these indexes, so a
            // change of order breaks them.
            Assert.Equal(new[] { diAction.ItemKey, sName, "1", "1", "5", "D", "PERMITCHECK", "1", "1" }, asInfo);
            // Looking the action up by its key gives the same string as looking it up by name.
            Assert.Equal(string.Join("|", asInfo), m_App.Item.GetActionInfo(diAction.ItemKey, sType));
            Assert.Equal(string.Empty, m_App.Item.GetActionInfo(sName, NewName("OTHERTYPE")));
        }

        [Fact]
        public void TableValuesAreGivenWithTheirKeysAndDisabledOnesApart()
        {
            // The table key is a full GUID of 32 hex digits in upper case.
            string sTableKey = Guid.NewGuid().ToString("N").ToUpperInvariant();
            DornenoItemTable diTable = new DornenoItemTable(null, m_App);
            Assert.True(diTable.NewItem(sTableKey, NewName("Results ")));
            diTable.AddTableValue("Approved", "Approved", false);
            diTable.AddTableValue("Rejected", "Rejected", false);
            // The third argument true adds Postponed as a disabled value.
            diTable.AddTableValue("Postponed", "Postponed", true);

            // A second table object with an empty key reads the values by table key. TABLEVALUES
            // holds only the enabled values, in the order they were added.
            DataTable dtValues = new DornenoItemTable(string.Empty, m_App).GetTableValuesWithKey(sTableKey).Tables["TABLEVALUES"];

            Assert.Equal(new[] { "Approved", "Rejected" }, new[] { (string)dtValues.Rows[0]["TEXT1"], (string)dtValues.Rows[1]["TEXT1"] });
            Assert.Equal(2, dtValues.Rows.Count);
            // ITEM_KEY of a row is the value's own item, whose SUBJECT1 is the value text.
            Assert.Equal("Rejected", m_App.Item.QueryField("SUBJECT1", (string)dtValues.Rows[1]["ITEM_KEY"]));
            LinkedList<string> llValue = new LinkedList<string>(new[] { "Postponed" });
            // With the disabled value in the list, true returns its row and false returns none.
            Assert.Equal(1, diTable.GetTableValuesWithKey(sTableKey, 0, llValue, true).Tables[0].Rows.Count);
            Assert.Equal(0, diTable.GetTableValuesWithKey(sTableKey, 0, llValue, false).Tables[0].Rows.Count);
        }

        [Fact]
        public void ChecklistIsAcceptedWhenItsRequiredChecksAreTicked()
        {
            DornenoItemGeneral diChecklist = NewItem(NewName("CHECKLISTS"), "CHECKLIST", "Permit checks");
            // Checks are children of the checklist with the check item type.
            DornenoItemGeneral diRequired = NewItem(diChecklist.ItemKey, DornenoItemChecklist.C_CHECK_TYPE, "Drawings present");
            DornenoItemGeneral diOptional = NewItem(diChecklist.ItemKey, DornenoItemChecklist.C_CHECK_TYPE, "Photos present");
            // BOL1 = 1 marks a check that need not be ticked. Only the other check is required, as
            // the assertions below show.
            diOptional.ItemDataRow["BOL1"] = 1;
            diOptional.Commit();

            System.Xml.XmlDocument xdChecks = new System.Xml.XmlDocument();
            xdChecks.LoadXml(new DornenoItemChecklist(diChecklist.ItemKey, m_App).GetChecksAsXml());
            // The instance is built from the checklist node of the XML that GetChecksAsXml gives.
            DornenoChecklistInstance checklist = new DornenoChecklistInstance(xdChecks.SelectSingleNode("//checklist"), m_App, null);

            // With the required check not ticked, the outcome is rejected.
            Assert.Equal(DornenoChecklistInstance.C_OUTCOME_REJECTED, checklist.OutCome());
            checklist[diRequired.ItemKey].Checked = true;
            Assert.True(checklist.AllCheckAccepted);
            Assert.Equal(DornenoChecklistInstance.C_OUTCOME_ACCEPTED, checklist.OutCome());
            // Rollback(false) undoes the tick, so the checklist is no longer accepted.
            checklist.Rollback(false);
            Assert.False(checklist.AllCheckAccepted);
        }

        [Fact]
        public void PathNodeOfTheMemoIsWrittenAndReadBackBesideTheMemoText()
        {
            string sWorkflowLink = NewName("LINK");
            // Both link instances are created under the same workflow link key.
            DornenoItemGeneral diFirst = NewItem(sWorkflowLink, "WORKFLOWLINKINSTANCE");
            diFirst.ItemDataRow["NUM1"] = 2;
            diFirst.Memo = "Handled by Jansen";
            diFirst.Commit();
            // Only the first instance gets a path saved directly: START.
            m_App.WorkFlow.SavePath(diFirst.ItemKey, "START");
            DornenoItemGeneral diSecond = NewItem(sWorkflowLink, "WORKFLOWLINKINSTANCE");
            diSecond.ItemDataRow["NUM1"] = 2;
            // TEXT8 points the second instance at the first one, and the second's path is derived
            // from it.
            diSecond.ItemDataRow["TEXT8"] = diFirst.ItemKey;
            diSecond.Commit();

            // The path is the predecessor's path followed by the predecessor's key: "START" then
            // the first key gives "START,<first key>".
            Assert.Equal("START," + diFirst.ItemKey, m_App.WorkFlow.GetPath(diSecond.ItemKey));
            // The same value is stored in the Path node of the second instance's memo XML.
            Assert.Equal("START," + diFirst.ItemKey, m_App.Item.GetMemoDataFromXml(diSecond.ItemKey, MemoNode.Path, string.Empty));
            // The path data kept in the memo does not change the memo text. This holds through
            // GetItemMemo and through a freshly loaded item.
            Assert.Equal("Handled by Jansen", m_App.Item.GetItemMemo(diFirst.ItemKey));
            Assert.Equal("Handled by Jansen", new DornenoItemGeneral(diFirst.ItemKey, m_App).Memo);
        }
    }
}
