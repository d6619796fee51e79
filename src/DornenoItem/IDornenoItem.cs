using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item: a row of ITEM (<see cref="ItemDataRow"/>) with its XML memo, related to other
    /// items through ITEMREL. Every object of the engine (workflow, link, instance, activity,
    /// action, user, role, book, document, table, file) is an item.
    /// </summary>
    public interface IDornenoItem
    {
        /// <summary>
        /// The application the item belongs to.
        /// </summary>
        App Application { get; set; }

        /// <summary>
        /// Key of the item (32 characters). Setting another key loads that item.
        /// </summary>
        string ItemKey { get; set; }

        /// <summary>
        /// Item type (ITEMTYPE_KEY).
        /// </summary>
        string ItemType { get; }

        /// <summary>
        /// Second item type (ITEMTYPE_KEY2).
        /// </summary>
        string ItemType2 { get; }

        /// <summary>
        /// Key of the parent item (IT_PARENT_KEY).
        /// </summary>
        string ParentItem { get; }

        /// <summary>
        /// The ITEM row, with its Original and Current versions.
        /// </summary>
        DataRow ItemDataRow { get; }

        /// <summary>
        /// The data set of the items that <see cref="SetItemFromParent"/> loaded.
        /// </summary>
        DataSet ItemDataSet { get; }

        /// <summary>
        /// The item exists and is not deleted.
        /// </summary>
        bool Exists { get; }

        /// <summary>
        /// The item is processed (PROCESSED).
        /// </summary>
        bool IsProcessed { get; }

        /// <summary>
        /// The memo (notes and status text) of the item.
        /// </summary>
        string Memo { get; set; }

        /// <summary>
        /// The XML data of the memo, XML-encoded.
        /// </summary>
        string XmlData { get; set; }

        /// <summary>
        /// Values that go with the item object while it is handled (not stored).
        /// </summary>
        IDornenoItemDisplayContext DisplayContext { get; }

        /// <summary>
        /// The fields of the item profile of the item.
        /// </summary>
        DornenoFieldCollection FormFields { get; }

        /// <summary>
        /// All fields of the item are loaded and written, not only those of its profile.
        /// </summary>
        bool AllFields { get; set; }

        /// <summary>
        /// The rights of the current user on the item.
        /// </summary>
        ItemRights Rights { get; }

        /// <summary>
        /// The book (container) of the item.
        /// </summary>
        IDornenoItemContainer Container { get; }

        /// <summary>
        /// Key of the book (container) of the item.
        /// </summary>
        string ContainerItemKey { get; }

        /// <summary>
        /// Id of the organisational unit of the item.
        /// </summary>
        string OrganizationalUnitId { get; }

        /// <summary>
        /// The math macros are not recalculated on <see cref="Commit"/>.
        /// </summary>
        bool DisableMathMacros { get; set; }

        /// <summary>
        /// The math macros of linked items are not recalculated on <see cref="Commit"/>.
        /// </summary>
        bool DisableUpdateLinkedMathMacros { get; set; }

        /// <summary>
        /// <see cref="Commit"/> leaves an empty ITEM_CREATED empty.
        /// </summary>
        bool DoNotUpdateItemCreatedNullValue { get; set; }

        /// <summary>
        /// Key of the role whose related items are copied with the item.
        /// </summary>
        string RefCopySelectedRoleLinkedItems { get; set; }

        /// <summary>
        /// Item types (a '|' list) whose related items are not copied with the item.
        /// </summary>
        string RefCopySkipItemTypes { get; set; }

        /// <summary>
        /// Creates a new item of a type below a parent, with the relation from the parent.
        /// </summary>
        /// <param name="sParentKey">Key of the parent.</param>
        /// <param name="sItemType">Item type of the new item.</param>
        /// <param name="sNewItemKey">Key for the new item; a new one when not given.</param>
        /// <returns>True when the item was created.</returns>
        bool NewItem(string sParentKey, string sItemType, string sNewItemKey = null);

        /// <summary>
        /// Creates a new item of a type below a parent as a copy of another item.
        /// </summary>
        bool NewItemFrom(string sSourceItemKey, string sParentKey, string sItemType);

        /// <summary>
        /// Stores the changed columns and the memo.
        /// </summary>
        void Commit();

        /// <summary>
        /// Stores the memo only.
        /// </summary>
        void CommitMemo();

        /// <summary>
        /// Drops the loaded data, so that it is read again.
        /// </summary>
        void Reset();

        /// <summary>
        /// Undoes the deletion of the item.
        /// </summary>
        void UndeleteItem();

        /// <summary>
        /// Sets the item processed (or not) and stores it.
        /// </summary>
        void SetItemAsProcessed(bool bProcessed);

        /// <summary>
        /// Relates the item to another item. bKeyIsParent makes the other item the parent of the
        /// relation; sItemType is the other item's type.
        /// </summary>
        void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent = true, string sItemType = null);

        /// <summary>
        /// Relates the item to another item with a sequence number; bCheckExisting does nothing
        /// when the relation exists.
        /// </summary>
        void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent, long lSequence, bool bCheckExisting, string sItemType);

        /// <summary>
        /// Removes the relation to another item.
        /// </summary>
        void UnlinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent);

        /// <summary>
        /// Keys of the related items of a type, through a relation type when it is given;
        /// bChildren takes the children (else the parents); sFilter is SQL on the related ITEM
        /// and ITEMREL rows.
        /// </summary>
        /// <returns>The keys; null or empty when there are none.</returns>
        string[] GetRelItemKeys(string sRelItemType, string sRelType = null, bool bChildren = false, string sFilter = null);

        /// <summary>
        /// Keys of the related items of a type, with filter, order and count in the parameters.
        /// </summary>
        string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bChildren, GetRelItemKeysParameters getRelItemKeysParameters);

        /// <summary>
        /// Keys of the related items of a type, of all relation types.
        /// </summary>
        string[] GetRelItemKeys(string sRelItemType, bool bChildren);

        /// <summary>
        /// The relation type between the item and another item.
        /// </summary>
        DornenoItem.RelTypeInfo GetRelTypeInfo(string sItemKey, string sItemType);

        /// <summary>
        /// Loads the children of a type through a relation type into <see cref="ItemDataSet"/>.
        /// </summary>
        void SetItemFromParent(string sChildType, string sRelType, DornenoItem.ItemIncludeDeletedRecords eIncludeDeletedRecords);

        /// <summary>
        /// The roles of the item and the items related to them.
        /// </summary>
        DataSet GetRoleDataSet();

        /// <summary>
        /// The reference text of the item as activities show it.
        /// </summary>
        string GetActItemReference();

        /// <summary>
        /// Adds a note to the history of the item.
        /// </summary>
        void AddNote(string sNote, Note.enNoteType eNoteType = Note.enNoteType.Custom);

        /// <summary>
        /// Recalculates the math macros of the item and stores it; bForce does so even when no
        /// field changed.
        /// </summary>
        void RecalcAndCommitMathMacros(bool bForce = false);

        /// <summary>
        /// True when a workflow may be linked to the item; bAutomatic for an automatic workflow.
        /// </summary>
        bool CanLinkWorkflow(bool bAutomatic);

        /// <summary>
        /// Links the automatic workflow to the item and starts it.
        /// </summary>
        /// <returns>Key of the workflow instance.</returns>
        string LinkAutomaticWorkflow(string sWorkflowItemKey);

        /// <summary>
        /// Links the automatic workflow to the item and starts it; linkError tells why it could
        /// not.
        /// </summary>
        /// <returns>Key of the workflow instance.</returns>
        string LinkAutomaticWorkflow(string sWorkflowItemKey, out WorkFlow.WorkflowLinkError linkError);

        /// <summary>
        /// Forgets the workflow of the item that was looked up once.
        /// </summary>
        void ClearWorkflowSingleton();

        /// <summary>
        /// Recalculates the planned service end date of a case; bIncludeDays counts
        /// iExtendUntilDays (-1 for no extension).
        /// </summary>
        void CalculatePlannedServiceEndDate(bool bIncludeDays, int iExtendUntilDays);

        /// <summary>
        /// Recalculates the planned legal end date of a case; bIncludeDays counts
        /// iExtendUntilDays (-1 for no extension).
        /// </summary>
        void CalculatePlannedLegalEndDate(bool bIncludeDays, int iExtendUntilDays);

        /// <summary>
        /// Checks the item out (true) or in (false).
        /// </summary>
        void UpdateCheckInOutStatus(bool bCheckOut);
    }
}
