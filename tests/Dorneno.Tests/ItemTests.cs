/*
 * Checks the item layer: creating items under a parent, relating and committing them, reading them
 * back through the factory, filtering relations, and deleting, restoring and destroying them.
 * NewItem creates and commits each item, and can also commit NUM1 and ITEMTYPE_KEY2, the two
 * values the factory test uses to pick the class. Parent keys usually come from NewKey and belong
 * to no created item, so each test works on items of its own.
 */
using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Xunit;

namespace Dorneno.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own App.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        private static string NewKey(string sPrefix)
        {
            // Prefix plus the first 16 hex digits of a new Guid, upper case; for example
            // NewKey("WF") gives an 18 character key.
            return sPrefix + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        }

        /// <summary>
        /// The defaults -1 and null skip the second commit; setting either one writes both, as in
        /// NewItem(p, "WORKFLOWLINKINSTANCE", 2, "APPROVEREJECT").
        /// </summary>
        private DornenoItemGeneral NewItem(string sParentKey, string sItemType, int iNum1 = -1, string sItemType2 = null)
        {
            DornenoItemGeneral diItem = new DornenoItemGeneral(null, m_App);
            Assert.True(diItem.NewItem(sParentKey, sItemType));
            if (iNum1 >= 0 || sItemType2 != null)
            {
                diItem.ItemDataRow["NUM1"] = iNum1;
                diItem.ItemDataRow["ITEMTYPE_KEY2"] = sItemType2;
                diItem.Commit();
            }
            return diItem;
        }

        [Fact]
        public void ItemIsCreatedRelatedCommittedAndReadBackWithItsMemo()
        {
            DornenoItemGeneral diLink = NewItem(NewKey("WF"), "WORKFLOWLINK");
            DornenoItemGeneral diTarget = NewItem(NewKey("WF"), "WORKFLOWLINK");
            DornenoItemGeneral diDecision = NewItem(diLink.ItemKey, "DECISION");
            // A new item's row is already Unchanged, showing that NewItem committed it.
            Assert.Equal(DataRowState.Unchanged, diDecision.ItemDataRow.RowState);

            diDecision.LinkItemByKey(diTarget.ItemKey, "DECISIONTARGET", false, "WORKFLOWLINK");
            diDecision.ItemDataRow["TEXT5"] = "Approved";
            // Editing a field moves the row to Modified until the next Commit.
            Assert.Equal(DataRowState.Modified, diDecision.ItemDataRow.RowState);
            diDecision.Memo = "<decision><actionResult><is>1</is></actionResult></decision>";
            diDecision.XmlData = "<xmldata><WEBCALL_TYPE>1</WEBCALL_TYPE></xmldata>";
            Assert.True(diDecision.XmlDataChanged);
            diDecision.Commit();

            IDornenoItem diRead = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diDecision.ItemKey, m_App);
            // The read-back row is unchanged, so its Original version already holds the committed
            // value.
            Assert.Equal("Approved", diRead.ItemDataRow["TEXT5", DataRowVersion.Original]);
            Assert.Equal(diLink.ItemKey, diRead.ParentItem);
            Assert.Equal("<decision><actionResult><is>1</is></actionResult></decision>", diRead.Memo);
            Assert.Equal("<xmldata><WEBCALL_TYPE>1</WEBCALL_TYPE></xmldata>", diRead.XmlData);
            // NewItem relates the child to its parent by WFLINKDECISION; the boolean chooses the
            // side, so DECISIONTARGET read from the target with false gives the decision.
            Assert.Equal(new[] { diDecision.ItemKey }, diLink.GetRelItemKeys("DECISION", "WFLINKDECISION", true));
            Assert.Equal(new[] { diTarget.ItemKey }, diRead.GetRelItemKeys("WORKFLOWLINK", "DECISIONTARGET", true));
            Assert.Equal(new[] { diDecision.ItemKey }, diTarget.GetRelItemKeys("DECISION", "DECISIONTARGET", false));
        }

        [Fact]
        public void FactoryGivesTheClassOfTheItemTypeAndOfTheLinkCode()
        {
            string sParent = NewKey("WFL");
            // NUM1 picks the class: 0 start, 1 decision, 2 action, 5 wait point, 6 set processed,
            // and 99 general.
            Assert.IsType<ODornenoItemStartLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 0).ItemKey, m_App));
            Assert.IsType<ODornenoItemDecisionLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 1).ItemKey, m_App));
            Assert.IsType<ODornenoItemActionLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 2).ItemKey, m_App, "WORKFLOWLINKINSTANCE"));
            Assert.IsType<ODornenoItemWaitPointLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 5).ItemKey, m_App));
            Assert.IsType<ODornenoItemSetProcessedLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 6).ItemKey, m_App));
            // NUM1 2 with ITEMTYPE_KEY2 APPROVEREJECT gives the decision making class instead of
            // the action class.
            Assert.IsType<ODecisionMakingWFLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 2, "APPROVEREJECT").ItemKey, m_App));
            Assert.IsType<ODornenoItemGeneralLinkInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(sParent, "WORKFLOWLINKINSTANCE", 99).ItemKey, m_App));

            string sInstanceKey = NewItem(NewKey("WF"), "WORKFLOWINSTANCE").ItemKey;
            Assert.IsType<ODornenoItemWFInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App));
            // An item type passed in overrides the stored one, so the same key read as
            // DECISIONMAKINGWFINSTANCE gives another class.
            Assert.IsType<ODecisionMakingWFInstance>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App, "DECISIONMAKINGWFINSTANCE"));
            Assert.IsAssignableFrom<IDornenoItemAction>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(NewKey("T"), "ACTION").ItemKey, m_App));
            Assert.IsType<DornenoItemGeneral>(DornenoItem.DornenoItem.GetIDornenoItemFromKey(NewItem(NewKey("T"), "ADDRESS").ItemKey, m_App));

            IDornenoItem diWorkflow = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(NewItem(NewKey("FOLDER"), "WORKFLOW").ItemKey, m_App);
            Assert.IsType<ODornenoItemWorkFlow>(diWorkflow);
            Assert.Same(m_App, diWorkflow.Application);
            // A second read of the key from the expiring cache must return the very same object,
            // bound to m_App.
            Assert.Same(diWorkflow, DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(diWorkflow.ItemKey, m_App, "WORKFLOW"));
        }

        [Fact]
        public void RelItemKeysWithAFilterGiveOnlyTheMatchingChildren()
        {
            DornenoItemGeneral diInstance = NewItem(NewKey("WF"), "WORKFLOWINSTANCE");
            string[] asKeys = new string[4];
            for (int i = 0; i < asKeys.Length; i++)
            {
                DornenoItemGeneral diActivity = NewItem(diInstance.ItemKey, "WORKFLOWLINKINSTANCE");
                // BOL8 alternates 0, 1, 0, 1, so only the second and fourth children match "BOL8 =
                // '1'".
                diActivity.ItemDataRow["BOL8"] = i % 2;
                diActivity.Commit();
                asKeys[i] = diActivity.ItemKey;
            }

            Assert.Equal(new[] { asKeys[1], asKeys[3] }, diInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true, "BOL8 = '1'"));
            // The test expects IT_SEQUENCE > 2 to keep the last two children, with SEQUENCE DESC
            // putting the fourth first.
            Assert.Equal(new[] { asKeys[3], asKeys[2] }, diInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true,
                new GetRelItemKeysParameters { ItemFilterCondition = "IT_SEQUENCE > 2", OrderBy = "SEQUENCE DESC" }));
            // Another relation type gives nothing, even though the filter matches children under
            // WFINSTANCELINK.
            Assert.Empty(diInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFLINKORIGINAL", true, "BOL8 = '1'"));
        }

        [Fact]
        public void DeletedItemAndItsRelationsComeBackOnUndelete()
        {
            DornenoItemGeneral diInstance = NewItem(NewKey("WF"), "WORKFLOWINSTANCE");
            DornenoItemGeneral diBook = NewItem("ACTIONBOOKMENU", "CONTAINER");
            DornenoItemGeneral diActivity = NewItem(diInstance.ItemKey, "WORKFLOWLINKINSTANCE");
            diActivity.LinkItemByKey(diBook.ItemKey, "WFPENDINGITEM", true, "CONTAINER");

            // Deleting hides the item and its book relation, and HasChildren turns false, yet
            // CountChildren still counts the deleted child as 1.
            diActivity.DeleteItem();
            Assert.True(diActivity.IsDeleted);
            Assert.False(DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.ItemKey, m_App).Exists);
            Assert.False(m_App.Item.ItemRelExists(diBook.ItemKey, diActivity.ItemKey));
            Assert.False(diInstance.HasChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK"));
            Assert.Equal(1, diInstance.CountChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK"));

            // Undelete brings back the item, its WFPENDINGITEM relation from the book and its
            // place as a child.
            diActivity.UndeleteItem();
            Assert.True(DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.ItemKey, m_App).Exists);
            Assert.Equal(new[] { diActivity.ItemKey }, diBook.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFPENDINGITEM", true));
            Assert.True(diInstance.HasChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK"));

            // DestroyItem removes the item for good: the factory returns null and the count drops
            // to 0.
            Assert.True(diActivity.DestroyItem());
            Assert.Null(DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.ItemKey, m_App));
            Assert.Equal(0, diInstance.CountChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK"));
        }
    }
}
