using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item of any type: a row of ITEM (loaded by key as <see cref="ItemDataRow"/>, with
    /// Original and Current versions), related to other items through ITEMREL, with an XML memo.
    /// It is the base of every item class (the workflow item classes through
    /// <see cref="Dorneno.DornenoItems.ODornenoItem"/>), and gives the item object of the right
    /// class for a key or an item type.
    /// </summary>
    public class DornenoItem : IDornenoItem
    {
        private App m_App;
        private string m_sItemKey;
        private IDornenoItemDisplayContext m_DisplayContext;
        private ItemFilter m_Filter;

        /// <summary>
        /// Which rows a list of related items holds.
        /// </summary>
        [Flags]
        public enum ItemIncludeDeletedRecords
        {
            /// <summary>The items that are not deleted.</summary>
            Latest = 1,
            /// <summary>The deleted items.</summary>
            Deleted = 2,
            /// <summary>Both the items that are not deleted and the deleted ones.</summary>
            IncludeDeletedItems = Latest | Deleted
        }

        /// <summary>
        /// The relation type between two items.
        /// </summary>
        public class RelTypeInfo
        {
            /// <summary>
            /// Creates the relation type information.
            /// </summary>
            public RelTypeInfo(string sRelTypeKey)
            {
                RelTypeKey = sRelTypeKey ?? string.Empty;
            }

            /// <summary>
            /// The relation type (RELTYPE_KEY); empty when the items cannot be related.
            /// </summary>
            public string RelTypeKey { get; private set; }
        }

        /// <summary>
        /// Creates an empty item object.
        /// </summary>
        public DornenoItem()
        {
        }

        /// <summary>
        /// Creates the item object of a key.
        /// </summary>
        public DornenoItem(string sItemKey, App app)
        {
            m_App = app;
            m_sItemKey = sItemKey;
        }

        /// <summary>
        /// The item object, of the class of its item type, of a key; null when there is no such
        /// item. The item type is looked up when it is not given.
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromKey(string sItemKey, App app, string sItemType = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The item object of a key from the application's expiring cache; it is loaded and
        /// cached when it is not there. The object is shared by all who ask for it.
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromExpiringCache(string sItemKey, App app, string sItemType = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Removes the item object of a key from the application's expiring cache.
        /// </summary>
        public static void RemoveIDornenoItemFromExpiringCache(string sItemKey, App application)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// A new, empty item object of the class of an item type.
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromType(string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// A new, empty item object of an item type that has no class of its own.
        /// </summary>
        public static DornenoItem GetItemFromType(string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The application the item belongs to.
        /// </summary>
        public virtual App Application
        {
            get { return m_App; }
            set { m_App = value; }
        }

        /// <summary>
        /// Key of the item. Setting another key makes the object that item: its data is loaded
        /// anew.
        /// </summary>
        public virtual string ItemKey
        {
            get { return m_sItemKey; }
            set { m_sItemKey = value; }
        }

        /// <summary>
        /// The ITEM row, loaded on first use, with its Original and Current versions.
        /// </summary>
        public virtual DataRow ItemDataRow
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The data set of the items that <see cref="SetItemFromParent"/> loaded.
        /// </summary>
        public virtual DataSet ItemDataSet
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Item type (ITEMTYPE_KEY).
        /// </summary>
        public virtual string ItemType
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Second item type (ITEMTYPE_KEY2).
        /// </summary>
        public virtual string ItemType2
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Key of the parent item (IT_PARENT_KEY).
        /// </summary>
        public virtual string ParentItem
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The item exists and is not deleted.
        /// </summary>
        public virtual bool Exists
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The item is deleted (ITEM_DELETED is set).
        /// </summary>
        public virtual bool IsDeleted
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The item is processed (PROCESSED).
        /// </summary>
        public virtual bool IsProcessed
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The timestamp (ITEM_TIMESTAMP) of the item.
        /// </summary>
        public virtual string Timestamp
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The memo (notes and status text) of the item.
        /// </summary>
        public virtual string Memo
        {
            get { throw new NotImplementedException("issue #3"); }
            set { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The XML data of the memo, XML-encoded.
        /// </summary>
        public virtual string XmlData
        {
            get { throw new NotImplementedException("issue #3"); }
            set { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The XML data changed since it was loaded.
        /// </summary>
        public virtual bool XmlDataChanged
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The item as XML, and items from XML.
        /// </summary>
        public virtual XmlExport Xml
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Values that go with the item object while it is handled (not stored).
        /// </summary>
        public virtual IDornenoItemDisplayContext DisplayContext
        {
            get { return m_DisplayContext ?? (m_DisplayContext = new DornenoItemDisplayContext()); }
        }

        /// <summary>
        /// The fields of the item profile of the item.
        /// </summary>
        public virtual DornenoFieldCollection FormFields
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// All fields of the item are loaded and written, not only those of its profile.
        /// </summary>
        public virtual bool AllFields { get; set; }

        /// <summary>
        /// The rights of the current user on the item.
        /// </summary>
        public ItemRights Rights
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The filter on the lists of children (<see cref="SetItemFromParent"/>).
        /// </summary>
        public ItemFilter Filter
        {
            get { return m_Filter ?? (m_Filter = new ItemFilter()); }
        }

        /// <summary>
        /// ORDER BY of the lists of children.
        /// </summary>
        public virtual string OrderBy { get; set; }

        /// <summary>
        /// The book (container) of the item.
        /// </summary>
        public virtual IDornenoItemContainer Container
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Key of the book (container) of the item.
        /// </summary>
        public virtual string ContainerItemKey
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Id of the organisational unit of the item.
        /// </summary>
        public virtual string OrganizationalUnitId
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The math macros are not recalculated on <see cref="Commit"/>.
        /// </summary>
        public virtual bool DisableMathMacros { get; set; }

        /// <summary>
        /// The math macros of linked items are not recalculated on <see cref="Commit"/>.
        /// </summary>
        public virtual bool DisableUpdateLinkedMathMacros { get; set; }

        /// <summary>
        /// <see cref="Commit"/> leaves an empty ITEM_CREATED empty.
        /// </summary>
        public virtual bool DoNotUpdateItemCreatedNullValue { get; set; }

        /// <summary>
        /// Key of the role whose related items are copied with the item.
        /// </summary>
        public virtual string RefCopySelectedRoleLinkedItems { get; set; }

        /// <summary>
        /// Item types (a '|' list) whose related items are not copied with the item.
        /// </summary>
        public virtual string RefCopySkipItemTypes { get; set; }

        /// <summary>
        /// Loads the ITEM row of <see cref="ItemKey"/>.
        /// </summary>
        /// <returns>True when the row was loaded.</returns>
        protected virtual bool FetchItemData()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Drops the loaded data, so that it is read again.
        /// </summary>
        public virtual void Reset()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// True when a column changed since the row was loaded.
        /// </summary>
        public virtual bool ItemFieldChanged(string sField)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Creates a new item of a type below a parent, with the relation from the parent, and
        /// leaves its row stored and unchanged.
        /// </summary>
        /// <param name="sParentKey">Key of the parent.</param>
        /// <param name="sItemType">Item type of the new item.</param>
        /// <param name="sNewItemKey">Key for the new item; a new one when not given.</param>
        /// <returns>True when the item was created.</returns>
        public virtual bool NewItem(string sParentKey, string sItemType, string sNewItemKey = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Creates a new item of a type below a parent as a copy of another item.
        /// </summary>
        public virtual bool NewItemFrom(string sSourceItemKey, string sParentKey, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Stores the changed columns and the memo.
        /// </summary>
        public virtual void Commit()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Stores the memo only.
        /// </summary>
        public virtual void CommitMemo()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Deletes the item (sets ITEM_DELETED).
        /// </summary>
        public virtual void DeleteItem()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Deletes the item with the time of deletion.
        /// </summary>
        public virtual void DeleteItem(DateTime dTSOfDelete = default)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Undoes the deletion of the item.
        /// </summary>
        public virtual void UndeleteItem()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Removes the item and its relations from the database.
        /// </summary>
        /// <returns>True when the item was removed.</returns>
        public virtual bool DestroyItem()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Sets the item processed (or not) and stores it.
        /// </summary>
        public virtual void SetItemAsProcessed(bool bProcessed)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Relates the item to another item. bKeyIsParent makes the other item the parent of the
        /// relation; sItemType is the other item's type.
        /// </summary>
        public virtual void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent = false, string sItemType = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Relates the item to another item with a sequence number; bCheckExisting does nothing
        /// when the relation exists.
        /// </summary>
        public virtual void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent, long lSequence, bool bCheckExisting, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Removes the relation to another item.
        /// </summary>
        public virtual void UnlinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Keys of the related items of a type, through a relation type when it is given;
        /// bChildren takes the children (else the parents); sFilter is SQL on the related ITEM
        /// and ITEMREL rows.
        /// </summary>
        /// <returns>The keys; null or empty when there are none.</returns>
        public virtual string[] GetRelItemKeys(string sRelItemType, string sRelType = null, bool bChildren = false, string sFilter = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Keys of the related items of a type, with filter, order and count in the parameters.
        /// </summary>
        public virtual string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bChildren, GetRelItemKeysParameters getRelItemKeysParameters)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Keys of the related items of a type, of all relation types.
        /// </summary>
        public virtual string[] GetRelItemKeys(string sRelItemType, bool bChildren)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The relation type between the item and another item.
        /// </summary>
        public virtual RelTypeInfo GetRelTypeInfo(string sItemKey, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Loads the children of a type through a relation type into <see cref="ItemDataSet"/>,
        /// limited by <see cref="Filter"/> and sorted by <see cref="OrderBy"/>.
        /// </summary>
        public virtual void SetItemFromParent(string sChildType, string sRelType, ItemIncludeDeletedRecords eIncludeDeletedRecords)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// True when the item has children of a type through a relation type.
        /// </summary>
        public virtual bool HasChildren(string sChildType, string sRelType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Number of children of a type through a relation type.
        /// </summary>
        public virtual int CountChildren(string sChildType, string sRelType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The roles of the item and the items related to them.
        /// </summary>
        public virtual DataSet GetRoleDataSet()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The reference text of the item as activities show it.
        /// </summary>
        public virtual string GetActItemReference()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Turns a FUNCTION column name into DFUNCTION (or back) as the database in use needs it.
        /// </summary>
        public virtual void FunctionDFunction(ref string sName)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Recalculates the math macros of the item and stores it; bForce does so even when no
        /// field changed.
        /// </summary>
        public virtual void RecalcAndCommitMathMacros(bool bForce = false)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Adds a note to the history of the item.
        /// </summary>
        public virtual void AddNote(string sNote, Note.enNoteType eNoteType = Note.enNoteType.Custom)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// True when a workflow may be linked to the item; bAutomatic for an automatic workflow.
        /// </summary>
        public virtual bool CanLinkWorkflow(bool bAutomatic)
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Links the automatic workflow to the item and starts it.
        /// </summary>
        /// <returns>Key of the workflow instance.</returns>
        public virtual string LinkAutomaticWorkflow(string sWorkflowItemKey)
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Links the automatic workflow to the item and starts it; linkError tells why it could
        /// not.
        /// </summary>
        /// <returns>Key of the workflow instance.</returns>
        public virtual string LinkAutomaticWorkflow(string sWorkflowItemKey, out WorkFlow.WorkflowLinkError linkError)
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Forgets the workflow of the item that was looked up once.
        /// </summary>
        public virtual void ClearWorkflowSingleton()
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Recalculates the planned service end date of a case; bIncludeDays counts
        /// iExtendUntilDays (-1 for no extension).
        /// </summary>
        public virtual void CalculatePlannedServiceEndDate(bool bIncludeDays, int iExtendUntilDays)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Recalculates the planned legal end date of a case; bIncludeDays counts
        /// iExtendUntilDays (-1 for no extension).
        /// </summary>
        public virtual void CalculatePlannedLegalEndDate(bool bIncludeDays, int iExtendUntilDays)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Checks the item out (true) or in (false).
        /// </summary>
        public virtual void UpdateCheckInOutStatus(bool bCheckOut)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
