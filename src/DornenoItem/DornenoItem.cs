using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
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
        /// <summary>
        /// Root element of the XML memo in the MEMO column. The memo is one XML document:
        /// &lt;ITEMMEMO&gt;&lt;MEMO&gt;the memo text&lt;/MEMO&gt;&lt;XMLDATA&gt;the XML data as text&lt;/XMLDATA&gt;&lt;/ITEMMEMO&gt;;
        /// other children of the root (such as the path of an activity) are kept as they are. A
        /// MEMO column that is no such document is the memo text itself.
        /// </summary>
        public const string C_MEMO_ROOT = "ITEMMEMO";

        /// <summary>
        /// Element of the XML memo whose text is <see cref="Memo"/>.
        /// </summary>
        public const string C_MEMO_NODE = "MEMO";

        /// <summary>
        /// Element of the XML memo whose text is <see cref="XmlData"/>.
        /// </summary>
        public const string C_XMLDATA_NODE = "XMLDATA";

        /// <summary>
        /// Prefix of the keys under which <see cref="GetIDornenoItemFromExpiringCache"/> keeps the
        /// item objects in the application's expiring cache (the prefix and the item key).
        /// </summary>
        public const string C_CACHE_PREFIX = "DORNENOITEM_";

        /// <summary>
        /// Type given to a parent or child of a relation that is no item.
        /// </summary>
        private const string C_NO_ITEM_TYPE = "CONTAINER";

        /// <summary>
        /// The relation types that <see cref="NewItem"/> gives the relation of a parent to a new
        /// child, by "PARENTTYPE|CHILDTYPE": the relation types the code reads these relations by.
        /// </summary>
        private static readonly Dictionary<string, string> s_DefaultRelTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "WORKFLOW|WORKFLOWLINK", "WFLINK" },
            { "WORKFLOW|WORKFLOWINSTANCE", "WFORIGINAL" },
            { "WORKFLOWLINK|WORKFLOWLINKINSTANCE", "WFLINKORIGINAL" },
            { "WORKFLOWLINK|DECISION", "WFLINKDECISION" },
            { "WORKFLOWINSTANCE|WORKFLOWLINKINSTANCE", "WFINSTANCELINK" },
            { "DOCUMENT|DECISIONCHAPTER", "DOCUMENTCHAPTER" },
            { "CONTAINER|TABLECON", "TABLEVALUE" }
        };

        /// <summary>
        /// A function macro such as DATE(PROCESSED): evaluated where its event happens, not with
        /// the math macros.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex s_rxFunctionMacro = new System.Text.RegularExpressions.Regex(@"^\s*=?\s*[A-Za-z_]\w*\s*\(.*\)\s*$");

        private static readonly object s_ColumnsLock = new object();
        private static string[] s_asItemColumns;

        private App m_App;
        private string m_sItemKey;
        private IDornenoItemDisplayContext m_DisplayContext;
        private ItemFilter m_Filter;
        private DataRow m_drItem;
        private bool m_bFetched;
        private DataSet m_dsItem;
        private bool m_bMemoRead;
        private string m_sMemo = string.Empty;
        private string m_sXmlData = string.Empty;
        private bool m_bMemoChanged;
        private bool m_bXmlDataChanged;
        private DornenoFieldCollection m_FormFields;
        private string m_sFormFieldsProfileKey;
        private IDornenoItemContainer m_Container;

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
        /// item (deleted items are given). The item type is looked up when it is not given; a
        /// given type chooses the class (such as "TABLE" or "DECISIONMAKINGWFINSTANCE"), and an
        /// activity (WORKFLOWLINKINSTANCE) gets the class of its link type (NUM1).
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromKey(string sItemKey, App app, string sItemType = null)
        {
            IDornenoItem diItem = null;
            try
            {
                sItemKey = DornenoGlobal.ConvertNullAndTrim(sItemKey);
                if (sItemKey.Length > 0 && app != null)
                {
                    DataRow drType = app.DataConn.SqlFirstRow("SELECT ITEMTYPE_KEY, ITEMTYPE_KEY2, NUM1 FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", sItemKey);
                    if (drType != null)
                    {
                        string sType = string.IsNullOrEmpty(sItemType) ? DornenoGlobal.ConvertNullAndTrim(drType["ITEMTYPE_KEY"]) : sItemType;
                        int iLinkType = drType.IsNull("NUM1") ? -1 : DornenoGlobal.ConvertNullToInt32(drType["NUM1"]);
                        diItem = ItemFactory.CreateItem(ItemFactory.GetInterfaceName(sType, DornenoGlobal.ConvertNullAndTrim(drType["ITEMTYPE_KEY2"]), iLinkType));
                        if (diItem != null)
                        {
                            diItem.Application = app;
                            diItem.ItemKey = sItemKey;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return diItem;
        }

        /// <summary>
        /// The item object of a key from the application's expiring cache (under
        /// <see cref="C_CACHE_PREFIX"/> + the key); it is loaded and cached when it is not there,
        /// with "cached" set in its display context. The object is shared by all who ask for it.
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromExpiringCache(string sItemKey, App app, string sItemType = null)
        {
            IDornenoItem diItem = null;
            try
            {
                sItemKey = DornenoGlobal.ConvertNullAndTrim(sItemKey);
                if (sItemKey.Length > 0 && app != null)
                {
                    diItem = app.Cache.ExpiringCache[C_CACHE_PREFIX + sItemKey] as IDornenoItem;
                    if (diItem == null)
                    {
                        diItem = GetIDornenoItemFromKey(sItemKey, app, sItemType);
                        if (diItem != null)
                        {
                            diItem.DisplayContext["cached"] = true;
                            app.Cache.ExpiringCache.Insert(C_CACHE_PREFIX + sItemKey, diItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return diItem;
        }

        /// <summary>
        /// Removes the item object of a key from the application's expiring cache.
        /// </summary>
        public static void RemoveIDornenoItemFromExpiringCache(string sItemKey, App application)
        {
            if (application != null && !string.IsNullOrEmpty(sItemKey))
            {
                application.Cache.ExpiringCache.Remove(C_CACHE_PREFIX + sItemKey.Trim());
            }
        }

        /// <summary>
        /// A new, empty item object of the class of an item type (an activity of no known link
        /// type is a general activity); its Application is not set.
        /// </summary>
        public static IDornenoItem GetIDornenoItemFromType(string sItemType)
        {
            return ItemFactory.CreateItem(ItemFactory.GetInterfaceName(sItemType, null, -1));
        }

        /// <summary>
        /// A new, empty item object of an item type, as <see cref="DornenoItem"/>; its
        /// Application is not set.
        /// </summary>
        public static DornenoItem GetItemFromType(string sItemType)
        {
            return (GetIDornenoItemFromType(sItemType) as DornenoItem) ?? new DornenoItemGeneral();
        }

        /// <summary>
        /// The relation type that relates an item of a parent type to an item of a child type:
        /// the one the code reads that pair by (WORKFLOWLINK to WORKFLOWLINKINSTANCE
        /// WFLINKORIGINAL, WORKFLOWINSTANCE to WORKFLOWLINKINSTANCE WFINSTANCELINK, WORKFLOWLINK
        /// to DECISION WFLINKDECISION, WORKFLOW to WORKFLOWLINK WFLINK, WORKFLOW to
        /// WORKFLOWINSTANCE WFORIGINAL, DOCUMENT to DECISIONCHAPTER DOCUMENTCHAPTER, a table
        /// (CONTAINER) to TABLECON TABLEVALUE), else the first of RELTYPE; empty when there is
        /// none.
        /// </summary>
        public static string GetRelType(App app, string sParentType, string sChildType)
        {
            string sRelType;
            if (s_DefaultRelTypes.TryGetValue((sParentType ?? string.Empty) + "|" + (sChildType ?? string.Empty), out sRelType))
            {
                return sRelType;
            }
            return app.DataConn.SqlFirstString("SELECT RELTYPE_KEY FROM RELTYPE WHERE PARENT_TYPE=@parenttype"
                + " AND CHILD_TYPE=@childtype ORDER BY RELTYPE_KEY", DornenoApp.Db.Index.A1_IX, "@parenttype", sParentType ?? string.Empty, "@childtype", sChildType ?? string.Empty);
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
        /// Key of the item. Setting a key makes the object that item: the loaded data is dropped
        /// (<see cref="Reset"/>) and loaded anew on use.
        /// </summary>
        public virtual string ItemKey
        {
            get { return m_sItemKey; }
            set
            {
                m_sItemKey = value;
                Reset();
            }
        }

        /// <summary>
        /// The ITEM row (all columns of ITEM), loaded on first use, with its Original and Current
        /// versions: changes make it Modified until <see cref="Commit"/>. Null when the item does
        /// not exist. A null or an empty text set in a column that holds no text is stored as
        /// DBNull.
        /// </summary>
        public virtual DataRow ItemDataRow
        {
            get
            {
                if (m_drItem == null && !m_bFetched && !string.IsNullOrEmpty(m_sItemKey) && m_App != null)
                {
                    m_bFetched = true;
                    try
                    {
                        FetchItemData();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }
                }
                return m_drItem;
            }
        }

        /// <summary>
        /// The data set of the items that <see cref="SetItemFromParent"/> loaded, its table
        /// "ITEM"; empty before.
        /// </summary>
        public virtual DataSet ItemDataSet
        {
            get { return m_dsItem ?? (m_dsItem = new DataSet()); }
        }

        /// <summary>
        /// Item type (ITEMTYPE_KEY).
        /// </summary>
        public virtual string ItemType
        {
            get { return Field("ITEMTYPE_KEY"); }
        }

        /// <summary>
        /// Second item type (ITEMTYPE_KEY2).
        /// </summary>
        public virtual string ItemType2
        {
            get { return Field("ITEMTYPE_KEY2"); }
        }

        /// <summary>
        /// Key of the parent item (IT_PARENT_KEY).
        /// </summary>
        public virtual string ParentItem
        {
            get { return Field("IT_PARENT_KEY"); }
        }

        /// <summary>
        /// The item exists and is not deleted.
        /// </summary>
        public virtual bool Exists
        {
            get { return ItemDataRow != null && ItemDataRow.IsNull("ITEM_DELETED"); }
        }

        /// <summary>
        /// The item is deleted (ITEM_DELETED is set).
        /// </summary>
        public virtual bool IsDeleted
        {
            get { return ItemDataRow != null && !ItemDataRow.IsNull("ITEM_DELETED"); }
        }

        /// <summary>
        /// The item is processed: PROCESSED is 'J', 'Y' or '1'.
        /// </summary>
        public virtual bool IsProcessed
        {
            get { return "|J|Y|1|".IndexOf("|" + Field("PROCESSED").ToUpperInvariant() + "|") >= 0 && Field("PROCESSED").Length > 0; }
        }

        /// <summary>
        /// The timestamp (ITEM_TIMESTAMP) of the item: the time of its last change, as
        /// <see cref="DornenoGlobal.TimestampString"/> writes it.
        /// </summary>
        public virtual string Timestamp
        {
            get { return Field("ITEM_TIMESTAMP"); }
        }

        /// <summary>
        /// The memo (notes and status text) of the item: the text of the MEMO element of the XML
        /// memo (&lt;ITEMMEMO&gt;&lt;MEMO&gt;text&lt;/MEMO&gt;...&lt;/ITEMMEMO&gt; in the MEMO column, see
        /// <see cref="C_MEMO_ROOT"/>). Setting it stores it at once when the item is stored (else
        /// with <see cref="NewItem"/> or <see cref="Commit"/>); the other parts of the XML memo
        /// stay as they are.
        /// </summary>
        public virtual string Memo
        {
            get
            {
                ReadMemo();
                return m_sMemo;
            }
            set
            {
                ReadMemo();
                m_sMemo = value ?? string.Empty;
                m_bMemoChanged = true;
                if (ItemDataRow != null)
                {
                    WriteMemo();
                }
            }
        }

        /// <summary>
        /// The XML data of the item: the text of the XMLDATA element of the XML memo
        /// (&lt;ITEMMEMO&gt;...&lt;XMLDATA&gt;text&lt;/XMLDATA&gt;&lt;/ITEMMEMO&gt; in the MEMO column, see
        /// <see cref="C_MEMO_ROOT"/>), given back as it was set: an XML document (such as the
        /// &lt;xmldata&gt; with the WEBCALL_* nodes of a computer-action link) or XML-encoded XML (the
        /// checklist of a decision). It is stored by <see cref="CommitMemo"/> or
        /// <see cref="Commit"/>.
        /// </summary>
        public virtual string XmlData
        {
            get
            {
                ReadMemo();
                return m_sXmlData;
            }
            set
            {
                ReadMemo();
                if (string.CompareOrdinal(m_sXmlData, value ?? string.Empty) != 0)
                {
                    m_sXmlData = value ?? string.Empty;
                    m_bXmlDataChanged = true;
                }
            }
        }

        /// <summary>
        /// The XML data changed since it was loaded or stored.
        /// </summary>
        public virtual bool XmlDataChanged
        {
            get { return m_bXmlDataChanged; }
        }

        /// <summary>
        /// The item as XML, and items from XML.
        /// </summary>
        public virtual XmlExport Xml
        {
            get { return new XmlExport(this); }
        }

        /// <summary>
        /// Values that go with the item object while it is handled (not stored).
        /// </summary>
        public virtual IDornenoItemDisplayContext DisplayContext
        {
            get { return m_DisplayContext ?? (m_DisplayContext = new DornenoItemDisplayContext()); }
        }

        /// <summary>
        /// The fields of the item profile of the item: the rows of ITEMPROFILEFIELD of its
        /// profile (ITEMPROFILE_KEY, or the item type when it has none), in FORM_SEQUENCE order;
        /// empty when the profile has no fields.
        /// </summary>
        public virtual DornenoFieldCollection FormFields
        {
            get
            {
                string sProfileKey = FormProfileKey;
                if (m_FormFields == null || string.Compare(m_sFormFieldsProfileKey, sProfileKey, true) != 0)
                {
                    m_FormFields = LoadFormFields(sProfileKey);
                    m_sFormFieldsProfileKey = sProfileKey;
                }
                return m_FormFields;
            }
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
            get { return new ItemRights(this); }
        }

        /// <summary>
        /// The filter on the lists of children (<see cref="SetItemFromParent"/>).
        /// </summary>
        public ItemFilter Filter
        {
            get { return m_Filter ?? (m_Filter = new ItemFilter(this)); }
        }

        /// <summary>
        /// ORDER BY of the lists of children (over I, the ITEM rows, and R, the ITEMREL rows).
        /// </summary>
        public virtual string OrderBy { get; set; }

        /// <summary>
        /// The book (container) of the item: the item of <see cref="ContainerItemKey"/>.
        /// </summary>
        public virtual IDornenoItemContainer Container
        {
            get
            {
                string sContainerKey = ContainerItemKey;
                if (m_Container == null || string.Compare(m_Container.ItemKey, sContainerKey, true) != 0)
                {
                    m_Container = new DornenoItemContainer(sContainerKey, Application);
                }
                return m_Container;
            }
        }

        /// <summary>
        /// Key of the book (container) of the item: its parent (IT_PARENT_KEY).
        /// </summary>
        public virtual string ContainerItemKey
        {
            get { return ParentItem; }
        }

        /// <summary>
        /// Id of the organisational unit of the item: its department (DEPARTMENT).
        /// </summary>
        public virtual string OrganizationalUnitId
        {
            get { return Field("DEPARTMENT"); }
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
        /// Keys (a comma list) of the items whose relations <see cref="NewItemFrom"/> copies; empty
        /// for all.
        /// </summary>
        public virtual string RefCopySelectedRoleLinkedItems { get; set; }

        /// <summary>
        /// Item types (a '|' list) whose relations <see cref="NewItemFrom"/> does not copy.
        /// </summary>
        public virtual string RefCopySkipItemTypes { get; set; }

        /// <summary>
        /// Key of the item profile whose fields are <see cref="FormFields"/>: ITEMPROFILE_KEY, or
        /// the item type when it has none.
        /// </summary>
        protected virtual string FormProfileKey
        {
            get
            {
                string sProfileKey = Field("ITEMPROFILE_KEY");
                return sProfileKey.Length > 0 ? sProfileKey : ItemType;
            }
        }

        /// <summary>
        /// Loads the ITEM row of <see cref="ItemKey"/> (all columns of ITEM) as
        /// <see cref="ItemDataRow"/>, unchanged.
        /// </summary>
        /// <returns>True when the row was loaded.</returns>
        protected virtual bool FetchItemData()
        {
            return LoadRow();
        }

        /// <summary>
        /// Drops the loaded data (the row, the memo, the form fields, the book), so that it is
        /// read again.
        /// </summary>
        public virtual void Reset()
        {
            m_drItem = null;
            m_bFetched = false;
            m_dsItem = null;
            m_bMemoRead = false;
            m_sMemo = string.Empty;
            m_sXmlData = string.Empty;
            m_bMemoChanged = false;
            m_bXmlDataChanged = false;
            m_FormFields = null;
            m_sFormFieldsProfileKey = null;
            m_Container = null;
        }

        /// <summary>
        /// True when a column changed since the row was loaded or stored (its Current value is
        /// not its Original one).
        /// </summary>
        public virtual bool ItemFieldChanged(string sField)
        {
            DataRow dr = ItemDataRow;
            if (dr == null || !dr.Table.Columns.Contains(sField))
            {
                return false;
            }
            if (dr.RowState != DataRowState.Modified)
            {
                return dr.RowState == DataRowState.Added;
            }
            return !object.Equals(dr[sField, DataRowVersion.Original], dr[sField, DataRowVersion.Current]);
        }

        /// <summary>
        /// Creates a new item of a type below a parent and stores it: the row (a new key,
        /// IT_PARENT_KEY, ITEMTYPE_KEY, IT_SEQUENCE the next one of the type below the parent
        /// (App.Lock), ITEM_CREATED, ITEM_CREATED_BY the user or the application, ITEM_TIMESTAMP)
        /// and the relation from the parent (of the relation type of <see cref="GetRelType"/>,
        /// with the same SEQUENCE). The row is left loaded and unchanged.
        /// </summary>
        /// <param name="sParentKey">Key of the parent.</param>
        /// <param name="sItemType">Item type of the new item.</param>
        /// <param name="sNewItemKey">Key for the new item; a new one when not given.</param>
        /// <returns>True when the item was created.</returns>
        public virtual bool NewItem(string sParentKey, string sItemType, string sNewItemKey = null)
        {
            return CreateItem(sParentKey, sItemType, sNewItemKey, null);
        }

        /// <summary>
        /// Creates a new item of a type below a parent as a copy of another item: its columns
        /// (all but the key, type, parent, sequence and the creation, deletion and timestamp
        /// columns) and its relations to other items (both ways), except those of the types of
        /// <see cref="RefCopySkipItemTypes"/>, only those to the items of
        /// <see cref="RefCopySelectedRoleLinkedItems"/> when that is set, and none that the new
        /// item has already. The row is left loaded and unchanged.
        /// </summary>
        public virtual bool NewItemFrom(string sSourceItemKey, string sParentKey, string sItemType)
        {
            bool bResult = false;
            try
            {
                DataRow drSource = m_App.DataConn.SqlFirstRow("SELECT * FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", sSourceItemKey ?? string.Empty);
                if (drSource != null && CreateItem(sParentKey, sItemType, null, drSource))
                {
                    CopyRelations(sSourceItemKey);
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// Stores the changed columns (Current not Original) with a new ITEM_TIMESTAMP, and
        /// ITEM_CREATED when it is empty (unless <see cref="DoNotUpdateItemCreatedNullValue"/>),
        /// and the memo; the row is then unchanged, and another copy of the item in the expiring
        /// cache is dropped. When the item's profile has math macro
        /// fields they are recalculated, unless <see cref="DisableMathMacros"/>.
        /// </summary>
        public virtual void Commit()
        {
            try
            {
                DataRow dr = ItemDataRow;
                if (dr == null)
                {
                    return;
                }
                if (dr.RowState == DataRowState.Modified)
                {
                    if (!DoNotUpdateItemCreatedNullValue && dr.IsNull("ITEM_CREATED"))
                    {
                        dr["ITEM_CREATED"] = DateTime.Now;
                    }
                    dr["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                    List<string> lstSet = new List<string>();
                    List<object> lstParameters = new List<object>();
                    foreach (DataColumn dc in dr.Table.Columns)
                    {
                        if (string.Compare(dc.ColumnName, "ITEM_KEY", true) != 0 && !object.Equals(dr[dc, DataRowVersion.Original], dr[dc, DataRowVersion.Current]))
                        {
                            string sName = "@v" + lstSet.Count.ToString(CultureInfo.InvariantCulture);
                            lstSet.Add("`" + dc.ColumnName + "`=" + sName);
                            lstParameters.Add(sName);
                            lstParameters.Add(dr[dc]);
                        }
                    }
                    lstParameters.Add("@key");
                    lstParameters.Add(m_sItemKey);
                    m_App.DataConn.SqlExec("UPDATE ITEM SET " + string.Join(", ", lstSet) + " WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, lstParameters.ToArray());
                    dr.AcceptChanges();
                }
                if (m_bMemoChanged || m_bXmlDataChanged)
                {
                    WriteMemo();
                }
                if (!ReferenceEquals(m_App.Cache.ExpiringCache[C_CACHE_PREFIX + m_sItemKey], this))
                {
                    RemoveIDornenoItemFromExpiringCache(m_sItemKey, m_App);
                }
                if (!DisableMathMacros && MathMacroFields().Count > 0)
                {
                    RecalcAndCommitMathMacros();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Stores the memo and the XML data only, when they changed.
        /// </summary>
        public virtual void CommitMemo()
        {
            try
            {
                if (ItemDataRow != null && (m_bMemoChanged || m_bXmlDataChanged))
                {
                    WriteMemo();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Deletes the item now (see <see cref="DeleteItem(DateTime)"/>).
        /// </summary>
        public virtual void DeleteItem()
        {
            DeleteItem(DateTime.Now);
        }

        /// <summary>
        /// Deletes the item: ITEM_DELETED and the ITEMREL_DELETED of its relations (both ways)
        /// that are not deleted yet get the time of deletion (now when none is given); the
        /// relations of a workflow instance to its activities (WFINSTANCELINK) stay, as the
        /// workflow code keeps them, so that a deleted activity stays counted in its instance, and
        /// so do those of a decision link to its outcome table (WFOUTCOMETABLE), which the workflow
        /// code restores by undeleting the table alone.
        /// </summary>
        public virtual void DeleteItem(DateTime dTSOfDelete = default)
        {
            try
            {
                if (dTSOfDelete == default(DateTime))
                {
                    dTSOfDelete = DateTime.Now;
                }
                string sTimestamp = DornenoGlobal.TimestampString();
                m_App.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED=@deleted, ITEM_TIMESTAMP=@timestamp WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@deleted", dTSOfDelete, "@timestamp", sTimestamp, "@key", m_sItemKey);
                m_App.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED=@deleted WHERE (PARENT_KEY=@key OR CHILD_KEY=@key) AND ITEMREL_DELETED IS NULL"
                    + " AND (RELTYPE_KEY IS NULL OR RELTYPE_KEY NOT IN ('WFINSTANCELINK', 'WFOUTCOMETABLE'))", DornenoApp.Db.Index.A1_IX, "@deleted", dTSOfDelete, "@key", m_sItemKey);
                SetStoredValues(new DateTime(dTSOfDelete.Year, dTSOfDelete.Month, dTSOfDelete.Day, dTSOfDelete.Hour, dTSOfDelete.Minute, dTSOfDelete.Second), sTimestamp);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Undoes the deletion of the item: ITEM_DELETED is cleared, and so is the ITEMREL_DELETED
        /// of its relations that were deleted with it (at the same time).
        /// </summary>
        public virtual void UndeleteItem()
        {
            try
            {
                DateTime dtDeleted = m_App.DataConn.SqlFirstDate("SELECT ITEM_DELETED FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", m_sItemKey);
                if (dtDeleted != DateTime.MinValue)
                {
                    m_App.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED=NULL WHERE (PARENT_KEY=@key OR CHILD_KEY=@key) AND ITEMREL_DELETED=@deleted", DornenoApp.Db.Index.A1_IX, "@key", m_sItemKey, "@deleted", dtDeleted);
                }
                string sTimestamp = DornenoGlobal.TimestampString();
                m_App.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED=NULL, ITEM_TIMESTAMP=@timestamp WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@timestamp", sTimestamp, "@key", m_sItemKey);
                SetStoredValues(DBNull.Value, sTimestamp);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Removes the item and its relations (both ways) from the database.
        /// </summary>
        /// <returns>True when the item was removed.</returns>
        public virtual bool DestroyItem()
        {
            bool bResult = false;
            try
            {
                m_App.DataConn.SqlExec("DELETE FROM ITEMREL WHERE PARENT_KEY=@key OR CHILD_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", m_sItemKey);
                bResult = m_App.DataConn.SqlExec("DELETE FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", m_sItemKey) > 0;
                Reset();
                m_bFetched = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// Sets the item processed (PROCESSED 'Y' for an English user, else 'J') or not ('N') and
        /// stores it.
        /// </summary>
        public virtual void SetItemAsProcessed(bool bProcessed)
        {
            if (ItemDataRow != null)
            {
                string sLanguage = Application.User != null ? Application.User.Language : Application.Config.DefaultLanguage;
                ItemDataRow["PROCESSED"] = bProcessed ? (string.Compare(sLanguage, "EN", true) == 0 ? "Y" : "J") : "N";
                Commit();
            }
        }

        /// <summary>
        /// Relates the item to another item, with the next sequence of the children of that type
        /// below the parent. bKeyIsParent makes the other item the parent of the relation (so the
        /// two-argument form puts this item below the given one); else this item is the parent.
        /// sItemType is the other item's type, looked up when not given.
        /// </summary>
        public virtual void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent = true, string sItemType = null)
        {
            LinkItemByKey(sItemKey, sRelType, bKeyIsParent, -1L, false, sItemType);
        }

        /// <summary>
        /// Relates the item to another item with a sequence number (the next one of the children
        /// of that type below the parent when it is not above 0); bCheckExisting does nothing
        /// when the relation (not deleted) exists. bKeyIsParent makes the other item the parent
        /// of the relation; sItemType is the other item's type, looked up when not given.
        /// </summary>
        public virtual void LinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent, long lSequence, bool bCheckExisting, string sItemType)
        {
            try
            {
                if (string.IsNullOrEmpty(sItemKey) || ItemDataRow == null)
                {
                    return;
                }
                string sOtherType = string.IsNullOrEmpty(sItemType) ? ItemTypeOf(m_App, sItemKey) : sItemType;
                string sParentKey = bKeyIsParent ? sItemKey : m_sItemKey;
                string sParentType = bKeyIsParent ? sOtherType : ItemType;
                string sChildKey = bKeyIsParent ? m_sItemKey : sItemKey;
                string sChildType = bKeyIsParent ? ItemType : sOtherType;
                if (bCheckExisting && m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY=@parent AND CHILD_KEY=@child"
                    + " AND RELTYPE_KEY=@reltype AND ITEMREL_DELETED IS NULL", DornenoApp.Db.Index.ItemRelationParentKey, "@parent", sParentKey, "@child", sChildKey, "@reltype", sRelType ?? string.Empty) > 0)
                {
                    return;
                }
                if (lSequence <= 0)
                {
                    lSequence = m_App.Lock.SetNextSequence(sParentKey, sChildType, 0);
                }
                InsertRelation(sParentKey, sParentType, sChildKey, sChildType, sRelType, lSequence);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Removes the relation of a type to another item (bKeyIsParent: the other item is the
        /// parent), and lowers the count of the children of the parent (App.Lock).
        /// </summary>
        public virtual void UnlinkItemByKey(string sItemKey, string sRelType, bool bKeyIsParent)
        {
            try
            {
                string sParentKey = bKeyIsParent ? sItemKey : m_sItemKey;
                string sChildKey = bKeyIsParent ? m_sItemKey : sItemKey;
                string sWhere = " WHERE PARENT_KEY=@parent AND CHILD_KEY=@child";
                List<object> lstParameters = new List<object> { "@parent", sParentKey ?? string.Empty, "@child", sChildKey ?? string.Empty };
                if (!string.IsNullOrEmpty(sRelType))
                {
                    sWhere += " AND RELTYPE_KEY=@reltype";
                    lstParameters.Add("@reltype");
                    lstParameters.Add(sRelType);
                }
                DataTable dtRels = m_App.DataConn.GetDataTable("SELECT CHILD_TYPE, SEQUENCE FROM ITEMREL" + sWhere, DornenoApp.Db.Index.ItemRelationParentKey, "ITEMREL", lstParameters.ToArray());
                if (dtRels.Rows.Count > 0)
                {
                    m_App.DataConn.SqlExec("DELETE FROM ITEMREL" + sWhere, DornenoApp.Db.Index.A1_IX, lstParameters.ToArray());
                    foreach (DataRow drRel in dtRels.Rows)
                    {
                        m_App.Lock.DecrementLockValue(sParentKey, DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_TYPE"]), string.Empty, DornenoGlobal.ConvertNullToInt64(drRel["SEQUENCE"]));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Keys of the related items of a type (any type when empty), through a relation type when
        /// it is given, neither the items nor the relations deleted, in the order of the
        /// relations (SEQUENCE); bChildren takes the children, else the parents; sFilter is an SQL
        /// condition over the columns of the related ITEM row and of ITEMREL (SEQUENCE), without
        /// alias (or with I for ITEM and R for ITEMREL).
        /// </summary>
        /// <returns>The keys; empty when there are none.</returns>
        public virtual string[] GetRelItemKeys(string sRelItemType, string sRelType = null, bool bChildren = false, string sFilter = null)
        {
            return GetRelItemKeys(sRelItemType, sRelType, bChildren, new GetRelItemKeysParameters { ItemFilterCondition = sFilter });
        }

        /// <summary>
        /// Keys of the related items of a type, with the filter (an SQL condition as in the other
        /// form), the ORDER BY (over I and R, for example "SEQUENCE DESC") and the largest number
        /// of keys (0 for all) of the parameters.
        /// </summary>
        public virtual string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bChildren, GetRelItemKeysParameters getRelItemKeysParameters)
        {
            List<string> lstKeys = new List<string>();
            try
            {
                GetRelItemKeysParameters parameters = getRelItemKeysParameters ?? new GetRelItemKeysParameters();
                string sQuery = "SELECT I.ITEM_KEY FROM ITEMREL R INNER JOIN ITEM I ON I.ITEM_KEY=" + (bChildren ? "R.CHILD_KEY" : "R.PARENT_KEY")
                    + " WHERE " + (bChildren ? "R.PARENT_KEY=" : "R.CHILD_KEY=") + "@key"
                    + " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
                List<object> lstParameters = new List<object> { "@key", m_sItemKey ?? string.Empty };
                if (!string.IsNullOrEmpty(sRelItemType))
                {
                    sQuery += " AND I.ITEMTYPE_KEY=@type";
                    lstParameters.Add("@type");
                    lstParameters.Add(sRelItemType);
                }
                if (!string.IsNullOrEmpty(sRelType))
                {
                    sQuery += " AND R.RELTYPE_KEY=@reltype";
                    lstParameters.Add("@reltype");
                    lstParameters.Add(sRelType);
                }
                if (!string.IsNullOrWhiteSpace(parameters.ItemFilterCondition))
                {
                    sQuery += " AND (" + parameters.ItemFilterCondition + ")";
                }
                sQuery += " ORDER BY " + (string.IsNullOrWhiteSpace(parameters.OrderBy) ? "R.SEQUENCE" : parameters.OrderBy);
                DataTable dtKeys = m_App.DataConn.GetDataTable(sQuery, bChildren ? DornenoApp.Db.Index.ItemRelationParentKey : DornenoApp.Db.Index.ItemRelationChildKey, "ITEM", lstParameters.ToArray());
                foreach (DataRow drKey in dtKeys.Rows)
                {
                    string sKey = DornenoGlobal.ConvertNullAndTrim(drKey["ITEM_KEY"]);
                    if (!lstKeys.Contains(sKey))
                    {
                        lstKeys.Add(sKey);
                    }
                    if (parameters.MaxKeys > 0 && lstKeys.Count >= parameters.MaxKeys)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return lstKeys.ToArray();
        }

        /// <summary>
        /// Keys of the related items of a type, of all relation types; bChildren takes the
        /// children, else the parents.
        /// </summary>
        public virtual string[] GetRelItemKeys(string sRelItemType, bool bChildren)
        {
            return GetRelItemKeys(sRelItemType, null, bChildren, (string)null);
        }

        /// <summary>
        /// The relation type from an item (sItemKey, the parent) to items of a type (the
        /// children): <see cref="GetRelType"/> of their types; empty when there is none.
        /// </summary>
        public virtual RelTypeInfo GetRelTypeInfo(string sItemKey, string sItemType)
        {
            string sRelType = string.Empty;
            try
            {
                string sParentType = string.Compare(sItemKey, m_sItemKey, true) == 0 ? ItemType : ItemTypeOf(m_App, sItemKey);
                sRelType = GetRelType(m_App, sParentType, sItemType);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return new RelTypeInfo(sRelType);
        }

        /// <summary>
        /// Loads the children of a type through a relation type (any when empty) into
        /// <see cref="ItemDataSet"/> (table "ITEM": the ITEM columns, with IT_SEQUENCE the
        /// SEQUENCE of the relation, and RELTYPE_KEY, ITEMREL_KEY and ITEMREL_DELETED), the
        /// deleted ones (item or relation) or not as asked, limited by <see cref="Filter"/> (over
        /// I and R) and sorted by <see cref="OrderBy"/> (R.SEQUENCE when empty).
        /// </summary>
        public virtual void SetItemFromParent(string sChildType, string sRelType, ItemIncludeDeletedRecords eIncludeDeletedRecords)
        {
            DataSet dsItems = new DataSet();
            try
            {
                List<string> lstColumns = new List<string>();
                foreach (string sColumn in ItemColumns(m_App))
                {
                    lstColumns.Add(string.Compare(sColumn, "IT_SEQUENCE", true) == 0 ? "R.SEQUENCE AS IT_SEQUENCE" : "I.`" + sColumn + "`");
                }
                string sQuery = "SELECT " + string.Join(", ", lstColumns) + ", R.RELTYPE_KEY, R.ITEMREL_KEY, R.ITEMREL_DELETED FROM ITEMREL R INNER JOIN ITEM I ON I.ITEM_KEY=R.CHILD_KEY"
                    + " WHERE R.PARENT_KEY=@key AND I.ITEMTYPE_KEY=@type";
                List<object> lstParameters = new List<object> { "@key", m_sItemKey ?? string.Empty, "@type", sChildType ?? string.Empty };
                if (!string.IsNullOrEmpty(sRelType))
                {
                    sQuery += " AND R.RELTYPE_KEY=@reltype";
                    lstParameters.Add("@reltype");
                    lstParameters.Add(sRelType);
                }
                bool bLatest = (eIncludeDeletedRecords & ItemIncludeDeletedRecords.Latest) != 0;
                bool bDeleted = (eIncludeDeletedRecords & ItemIncludeDeletedRecords.Deleted) != 0;
                if (bLatest && !bDeleted)
                {
                    sQuery += " AND I.ITEM_DELETED IS NULL AND R.ITEMREL_DELETED IS NULL";
                }
                else if (bDeleted && !bLatest)
                {
                    sQuery += " AND (I.ITEM_DELETED IS NOT NULL OR R.ITEMREL_DELETED IS NOT NULL)";
                }
                string sFilter = Filter.GetFilterSQL("I");
                if (!string.IsNullOrWhiteSpace(sFilter))
                {
                    sQuery += " AND (" + sFilter + ")";
                }
                sQuery += " ORDER BY " + (string.IsNullOrWhiteSpace(OrderBy) ? "R.SEQUENCE" : OrderBy);
                m_App.DataConn.SqlQuery(sQuery, dsItems, "ITEM", DornenoApp.Db.Index.ItemRelationParentKey, lstParameters.ToArray());
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            m_dsItem = dsItems;
        }

        /// <summary>
        /// True when the item has children of a type through a relation type (any when empty),
        /// neither the children nor the relations deleted.
        /// </summary>
        public virtual bool HasChildren(string sChildType, string sRelType)
        {
            return CountChildRelations(sChildType, sRelType, true) > 0;
        }

        /// <summary>
        /// Number of children of a type through a relation type (any when empty) whose relation
        /// is not deleted: a deleted activity whose relation to its workflow instance stays (see
        /// <see cref="DeleteItem(DateTime)"/>) is counted.
        /// </summary>
        public virtual int CountChildren(string sChildType, string sRelType)
        {
            return CountChildRelations(sChildType, sRelType, false);
        }

        /// <summary>
        /// The roles of the item and the items related to them: table "ROLES", a row for each
        /// relation (not deleted) of the item with another item, either way: ROLE_KEY (the
        /// relation type: the role the other item has for this one), ITEM_KEY and ITEMTYPE_KEY
        /// of the other item.
        /// </summary>
        public virtual DataSet GetRoleDataSet()
        {
            DataSet dsRoles = new DataSet();
            m_App.DataConn.SqlQuery("SELECT RELTYPE_KEY AS ROLE_KEY, CHILD_KEY AS ITEM_KEY, CHILD_TYPE AS ITEMTYPE_KEY FROM ITEMREL WHERE PARENT_KEY=@key AND ITEMREL_DELETED IS NULL"
                + " UNION SELECT RELTYPE_KEY, PARENT_KEY, PARENT_TYPE FROM ITEMREL WHERE CHILD_KEY=@key AND ITEMREL_DELETED IS NULL", dsRoles, "ROLES", DornenoApp.Db.Index.A1_IX, "@key", m_sItemKey ?? string.Empty);
            return dsRoles;
        }

        /// <summary>
        /// The reference text of the item as activities show it (their TEXT9): the title of its
        /// book (TEXT1 of the parent), " - " and its sequence (IT_SEQUENCE, right-aligned in 8
        /// below 100000), or for a FOLDER with the setting UseMark its MARK.
        /// </summary>
        public virtual string GetActItemReference()
        {
            string sReference = string.Empty;
            try
            {
                string sBookTitle = m_App.DataConn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", ParentItem);
                string sNumber;
                if (m_App.Config.UseMark && string.Compare(ItemType, "FOLDER", true) == 0)
                {
                    sNumber = Field("MARK");
                }
                else
                {
                    long lSequence = DornenoGlobal.ConvertNullToInt64(ItemDataRow["IT_SEQUENCE"]);
                    sNumber = lSequence.ToString(CultureInfo.InvariantCulture);
                    if (lSequence < 100000)
                    {
                        sNumber = "        " + sNumber;
                        sNumber = sNumber.Substring(Math.Max(0, sNumber.Length - 8));
                    }
                }
                sReference = sBookTitle.Length > 0 ? sBookTitle + " - " + sNumber : sNumber.Trim();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sReference;
        }

        /// <summary>
        /// Turns a column name DFUNCTION into FUNCTION: the column of ITEM on this database.
        /// </summary>
        public virtual void FunctionDFunction(ref string sName)
        {
            if (string.Compare(sName, "DFUNCTION", true) == 0)
            {
                sName = "FUNCTION";
            }
        }

        /// <summary>
        /// Recalculates the math macros of the item (the fields of its profile whose default is
        /// a math macro, not a function macro such as DATE(PROCESSED)) with
        /// <see cref="DornenoMacro"/> and stores the item when a value changed, or always with
        /// bForce.
        /// </summary>
        public virtual void RecalcAndCommitMathMacros(bool bForce = false)
        {
            bool bDisabled = DisableMathMacros;
            try
            {
                DataRow dr = ItemDataRow;
                if (dr == null)
                {
                    return;
                }
                DornenoMacro macro = new DornenoMacro(m_App);
                foreach (DornenoField field in MathMacroFields())
                {
                    double dResult = 0;
                    string sResult = macro.EvalItemMathMacro(field.DefaultValue.Trim().TrimStart('='), this, ref dResult);
                    DornenoGlobal.TextValueToDataColumn(field.Field, sResult, dr);
                }
                if (bForce && dr.RowState == DataRowState.Unchanged)
                {
                    dr["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                }
                DisableMathMacros = true;
                Commit();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            finally
            {
                DisableMathMacros = bDisabled;
            }
        }

        /// <summary>
        /// Adds a note of the current user to the history of the item: a line of its memo
        /// (<see cref="Note.MemoLine"/>), stored at once. With
        /// DisplayContext["PendingItemHistoryAudit"] set (a note on an activity of the item) the
        /// note also goes into the audit trail of the item as a COMMENT, as the activity actions
        /// without a note write it.
        /// </summary>
        public virtual void AddNote(string sNote, Note.enNoteType eNoteType = Note.enNoteType.Custom)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sNote) || ItemDataRow == null)
                {
                    return;
                }
                Note note = new Note(eNoteType, m_App.UserNameOrAppId, sNote.Trim());
                string sMemo = Memo;
                Memo = sMemo.Length > 0 ? sMemo + "\r\n" + note.MemoLine : note.MemoLine;
                if (DornenoGlobal.ConvertNullToBool(DisplayContext["PendingItemHistoryAudit"]))
                {
                    m_App.AuditRecord("ITEM", ItemKey, App.AuditType.Update, string.Empty, DornenoApp.Db.Index.System, "<COMMENT>" + note.Text + "</COMMENT>");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// True when a workflow may be linked to the item (bAutomatic for an automatic workflow):
        /// when the item is stored and not deleted.
        /// </summary>
        public virtual bool CanLinkWorkflow(bool bAutomatic)
        {
            return Exists;
        }

        /// <summary>
        /// Links the automatic workflow to the item and starts it, see
        /// <see cref="LinkAutomaticWorkflow(string, out WorkFlow.WorkflowLinkError)"/>.
        /// </summary>
        /// <returns>Key of the workflow instance; empty when it was not linked or is started in the background.</returns>
        public virtual string LinkAutomaticWorkflow(string sWorkflowItemKey)
        {
            WorkFlow.WorkflowLinkError linkError;
            return LinkAutomaticWorkflow(sWorkflowItemKey, out linkError);
        }

        /// <summary>
        /// Links the workflow (a WORKFLOW key) to the item and starts it through
        /// <see cref="DornenoItems.ODornenoItemWorkFlow.AddInstanceToItem(IDornenoItem, out WorkFlow.WorkflowLinkError)"/>,
        /// in the background when the workflow says so; linkError tells why it could not
        /// (<see cref="WorkFlow.WorkflowLinkError.CannotLinkWorkflow"/> when no workflow was
        /// linked or started for another reason).
        /// </summary>
        /// <returns>Key of the workflow instance; empty when it was not linked or is started in the background.</returns>
        public virtual string LinkAutomaticWorkflow(string sWorkflowItemKey, out WorkFlow.WorkflowLinkError linkError)
        {
            linkError = WorkFlow.WorkflowLinkError.CannotLinkWorkflow;
            DornenoItems.ODornenoItemWorkFlow diWorkflow = GetIDornenoItemFromKey(sWorkflowItemKey, m_App, "WORKFLOW") as DornenoItems.ODornenoItemWorkFlow;
            if (diWorkflow == null || !diWorkflow.Exists)
            {
                return string.Empty;
            }
            // A workflow started in the background gives no instance; the start sets "startwf".
            DisplayContext.Remove("startwf");
            IDornenoItemWFInstance diInstance = diWorkflow.AddInstanceToItem(this, out linkError);
            if (diInstance != null)
            {
                return ((IDornenoItem)diInstance).ItemKey;
            }
            if (linkError == WorkFlow.WorkflowLinkError.NoError && !DisplayContext.Contains("startwf"))
            {
                linkError = WorkFlow.WorkflowLinkError.CannotLinkWorkflow;
            }
            return string.Empty;
        }

        /// <summary>
        /// Forgets the workflow of the item that was looked up once; the item keeps none (its
        /// workflow instances are read from the database each time), so there is nothing to forget.
        /// </summary>
        public virtual void ClearWorkflowSingleton()
        {
        }

        /// <summary>
        /// Recalculates the planned service end date of a case (DATE1) from the service term of
        /// its case type (NUM1 of the metadata item of its book), see
        /// <see cref="CalculatePlannedEndDate"/>. The row is not stored.
        /// </summary>
        public virtual void CalculatePlannedServiceEndDate(bool bIncludeDays, int iExtendUntilDays)
        {
            CalculatePlannedEndDate("DATE1", "NUM1", bIncludeDays, iExtendUntilDays);
        }

        /// <summary>
        /// Recalculates the planned legal end date of a case (DATE2) from the legal term of its
        /// case type (NUM2 of the metadata item of its book), see
        /// <see cref="CalculatePlannedEndDate"/>. The row is not stored.
        /// </summary>
        public virtual void CalculatePlannedLegalEndDate(bool bIncludeDays, int iExtendUntilDays)
        {
            CalculatePlannedEndDate("DATE2", "NUM2", bIncludeDays, iExtendUntilDays);
        }

        /// <summary>
        /// Sets a planned end date of a case: its start (DOCUMENT_DATE, else ITEM_CREATED) plus
        /// the term (days) in a column of the metadata item of its book (the case type data),
        /// plus the days its activities were postponed (the ended postponements that move due
        /// dates, and the expected term of the running ones), plus, when the case is extended
        /// (bIncludeDays), iExtendUntilDays, or the extension term of the case type (NUM3) when
        /// that is -1. A case whose case type has no such term keeps its date.
        /// </summary>
        private void CalculatePlannedEndDate(string sDateField, string sTermField, bool bIncludeDays, int iExtendUntilDays)
        {
            try
            {
                DataRow dr = ItemDataRow;
                IDornenoItem diCaseType = Container == null ? null : Container.MetaDataItem;
                if (dr == null || diCaseType == null || diCaseType.ItemDataRow == null || diCaseType.ItemDataRow.IsNull(sTermField))
                {
                    return;
                }
                DateTime dtStart = DornenoGlobal.ConvertNullToDate(dr["DOCUMENT_DATE"]);
                if (dtStart == DateTime.MinValue)
                {
                    dtStart = DornenoGlobal.ConvertNullToDate(dr["ITEM_CREATED"]);
                }
                int iDays = DornenoGlobal.ConvertNullToInt32(diCaseType.ItemDataRow[sTermField]);
                iDays += m_App.DataConn.SqlFirstNum("SELECT SUM(POSTPONED_DAYS) FROM POSTPONEMENT WHERE ITEM_KEY=@key"
                    + " AND ENDDATE IS NOT NULL AND (DONOTUPDATEDUEDATE IS NULL OR DONOTUPDATEDUEDATE=0)", DornenoApp.Db.Index.IDX_POSTPONEMENT_1, "@key", ItemKey);
                iDays += m_App.WorkFlow.GetActivePostponementTerm(ItemKey);
                if (bIncludeDays)
                {
                    iDays += iExtendUntilDays >= 0 ? iExtendUntilDays : DornenoGlobal.ConvertNullToInt32(diCaseType.ItemDataRow["NUM3"]);
                }
                dr[sDateField] = dtStart.Date.AddDays(iDays);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Checks the item out (true) to the current user or in (false), and stores it. A
        /// checked-out item holds who has it in TEXT8 (the login name) and since when in DATE8, as
        /// a locked file (BLOB) does.
        /// </summary>
        public virtual void UpdateCheckInOutStatus(bool bCheckOut)
        {
            if (ItemDataRow == null)
            {
                return;
            }
            ItemDataRow["TEXT8"] = bCheckOut ? m_App.User.UserName : null;
            ItemDataRow["DATE8"] = bCheckOut ? (object)DateTime.Now : null;
            Commit();
        }

        /// <summary>
        /// Number of the relations (not deleted) to children of a type through a relation type
        /// (any when empty); bOnlyExisting counts only the children that are not deleted.
        /// </summary>
        private int CountChildRelations(string sChildType, string sRelType, bool bOnlyExisting)
        {
            string sQuery = "SELECT COUNT(*) FROM ITEMREL R INNER JOIN ITEM I ON I.ITEM_KEY=R.CHILD_KEY WHERE R.PARENT_KEY=@key"
                + " AND I.ITEMTYPE_KEY=@type AND R.ITEMREL_DELETED IS NULL";
            List<object> lstParameters = new List<object> { "@key", m_sItemKey ?? string.Empty, "@type", sChildType ?? string.Empty };
            if (bOnlyExisting)
            {
                sQuery += " AND I.ITEM_DELETED IS NULL";
            }
            if (!string.IsNullOrEmpty(sRelType))
            {
                sQuery += " AND R.RELTYPE_KEY=@reltype";
                lstParameters.Add("@reltype");
                lstParameters.Add(sRelType);
            }
            return m_App.DataConn.SqlFirstNum(sQuery, DornenoApp.Db.Index.ItemRelationParentKey, lstParameters.ToArray());
        }

        /// <summary>
        /// The type (ITEMTYPE_KEY) of the item of a key. A key of no item is WORKFLOW for
        /// 'DECOSMANUALWORKFLOW' (the workflow of the manual workflow instances, which the code
        /// looks up as their parent of type WORKFLOW), else CONTAINER (a menu of items such as
        /// 'ROLES' or '&lt;TYPE&gt;WORKFLOWS').
        /// </summary>
        internal static string ItemTypeOf(App app, string sItemKey)
        {
            string sType = app.DataConn.SqlFirstString("SELECT ITEMTYPE_KEY FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", sItemKey ?? string.Empty);
            if (sType.Length > 0)
            {
                return sType;
            }
            return string.Compare(sItemKey, "DECOSMANUALWORKFLOW", true) == 0 ? "WORKFLOW" : C_NO_ITEM_TYPE;
        }

        /// <summary>
        /// The names of the columns of ITEM.
        /// </summary>
        internal static string[] ItemColumns(App app)
        {
            lock (s_ColumnsLock)
            {
                if (s_asItemColumns == null)
                {
                    DataTable dtItem = app.DataConn.GetDataTable("SELECT * FROM ITEM WHERE 1=0", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "ITEM");
                    List<string> lstColumns = new List<string>();
                    foreach (DataColumn dc in dtItem.Columns)
                    {
                        lstColumns.Add(dc.ColumnName);
                    }
                    s_asItemColumns = lstColumns.ToArray();
                }
                return s_asItemColumns;
            }
        }

        /// <summary>
        /// The value of a column of the row as trimmed text; empty when there is no row.
        /// </summary>
        private string Field(string sColumn)
        {
            DataRow dr = ItemDataRow;
            return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr[sColumn]);
        }

        /// <summary>
        /// Reads the ITEM row of the key into <see cref="ItemDataRow"/>, unchanged.
        /// </summary>
        private bool LoadRow()
        {
            m_bFetched = true;
            m_drItem = null;
            m_bMemoRead = false;
            if (string.IsNullOrEmpty(m_sItemKey) || m_App == null)
            {
                return false;
            }
            DataTable dtItem = m_App.DataConn.GetDataTable("SELECT * FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "ITEM", "@key", m_sItemKey);
            if (dtItem.Rows.Count == 0)
            {
                return false;
            }
            dtItem.AcceptChanges();
            dtItem.ColumnChanging += OnItemColumnChanging;
            m_drItem = dtItem.Rows[0];
            return true;
        }

        /// <summary>
        /// Puts the ITEM_DELETED and ITEM_TIMESTAMP just stored into the loaded row; a row
        /// without changes of its own stays unchanged.
        /// </summary>
        private void SetStoredValues(object oDeleted, string sTimestamp)
        {
            if (m_drItem != null)
            {
                bool bUnchanged = m_drItem.RowState == DataRowState.Unchanged;
                m_drItem["ITEM_DELETED"] = oDeleted;
                m_drItem["ITEM_TIMESTAMP"] = sTimestamp;
                if (bUnchanged)
                {
                    m_drItem.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// A null, or an empty text in a column that holds no text, is DBNull.
        /// </summary>
        private static void OnItemColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            if (e.ProposedValue == null)
            {
                e.ProposedValue = DBNull.Value;
            }
            else if (e.Column.DataType != typeof(string) && e.ProposedValue is string && ((string)e.ProposedValue).Trim().Length == 0)
            {
                e.ProposedValue = DBNull.Value;
            }
        }

        /// <summary>
        /// Inserts a new item (a copy of the columns of drSource when given) and its relation from
        /// the parent, and loads it.
        /// </summary>
        private bool CreateItem(string sParentKey, string sItemType, string sNewItemKey, DataRow drSource)
        {
            bool bResult = false;
            try
            {
                if (m_App == null || string.IsNullOrEmpty(sItemType))
                {
                    return false;
                }
                sParentKey = sParentKey ?? string.Empty;
                string sKey = string.IsNullOrEmpty(sNewItemKey) ? DornenoGlobal.DornenoGetUID() : sNewItemKey;
                ItemKey = sKey;
                long lSequence = m_App.Lock.SetNextSequence(sParentKey, sItemType, 0);

                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (drSource != null)
                {
                    foreach (DataColumn dc in drSource.Table.Columns)
                    {
                        if (!drSource.IsNull(dc) && "|ITEM_KEY|ITEMTYPE_KEY|IT_PARENT_KEY|IT_SEQUENCE|ITEM_CREATED|ITEM_CREATED_BY|ITEM_DELETED|ITEM_TIMESTAMP|".IndexOf("|" + dc.ColumnName.ToUpperInvariant() + "|") < 0)
                        {
                            values[dc.ColumnName] = drSource[dc];
                        }
                    }
                }
                values["ITEM_KEY"] = sKey;
                values["ITEMTYPE_KEY"] = sItemType;
                values["IT_PARENT_KEY"] = sParentKey;
                values["IT_SEQUENCE"] = lSequence;
                values["ITEM_CREATED"] = DateTime.Now;
                values["ITEM_CREATED_BY"] = m_App.UserNameOrAppId;
                values["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                List<string> lstColumns = new List<string>();
                List<string> lstValues = new List<string>();
                List<object> lstParameters = new List<object>();
                foreach (KeyValuePair<string, object> value in values)
                {
                    string sName = "@v" + lstValues.Count.ToString(CultureInfo.InvariantCulture);
                    lstColumns.Add("`" + value.Key + "`");
                    lstValues.Add(sName);
                    lstParameters.Add(sName);
                    lstParameters.Add(value.Value);
                }
                m_App.DataConn.SqlExec("INSERT INTO ITEM (" + string.Join(", ", lstColumns) + ") VALUES (" + string.Join(", ", lstValues) + ")", DornenoApp.Db.Index.A1_IX, lstParameters.ToArray());

                if (sParentKey.Length > 0)
                {
                    string sParentType = ItemTypeOf(m_App, sParentKey);
                    InsertRelation(sParentKey, sParentType, sKey, sItemType, GetRelType(m_App, sParentType, sItemType), lSequence);
                }
                bResult = LoadRow();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// Inserts a relation.
        /// </summary>
        private void InsertRelation(string sParentKey, string sParentType, string sChildKey, string sChildType, string sRelType, long lSequence)
        {
            m_App.DataConn.SqlExec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY, SEQUENCE) VALUES ("
                + "@relkey, @parent, @parenttype, @child, @childtype, @reltype, @sequence)", DornenoApp.Db.Index.A1_IX, "@relkey", DornenoGlobal.DornenoGetUID(), "@parent", sParentKey, "@parenttype", sParentType,
                "@child", sChildKey, "@childtype", sChildType, "@reltype", string.IsNullOrEmpty(sRelType) ? null : sRelType, "@sequence", lSequence);
        }

        /// <summary>
        /// Copies the relations (not deleted) of the source item to this item, as
        /// <see cref="NewItemFrom"/> tells.
        /// </summary>
        private void CopyRelations(string sSourceItemKey)
        {
            DataTable dtRels = m_App.DataConn.GetDataTable("SELECT PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY FROM ITEMREL WHERE (PARENT_KEY=@source OR CHILD_KEY=@source"
                + ") AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE", DornenoApp.Db.Index.ItemRelationParentKey, "ITEMREL", "@source", sSourceItemKey);
            string sSkipTypes = "|" + (RefCopySkipItemTypes ?? string.Empty).ToUpperInvariant() + "|";
            string sSelected = (RefCopySelectedRoleLinkedItems ?? string.Empty).Replace("'", string.Empty).Replace(" ", string.Empty);
            string sSelectedKeys = sSelected.Length > 0 ? "," + sSelected.ToUpperInvariant() + "," : string.Empty;
            foreach (DataRow drRel in dtRels.Rows)
            {
                bool bSourceIsParent = string.Compare(DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"]), sSourceItemKey, true) == 0;
                string sOtherKey = DornenoGlobal.ConvertNullAndTrim(drRel[bSourceIsParent ? "CHILD_KEY" : "PARENT_KEY"]);
                string sOtherType = DornenoGlobal.ConvertNullAndTrim(drRel[bSourceIsParent ? "CHILD_TYPE" : "PARENT_TYPE"]);
                string sRelType = DornenoGlobal.ConvertNullAndTrim(drRel["RELTYPE_KEY"]);
                if (sSkipTypes.IndexOf("|" + sOtherType.ToUpperInvariant() + "|") >= 0
                    || (sSelectedKeys.Length > 0 && sSelectedKeys.IndexOf("," + sOtherKey.ToUpperInvariant() + ",") < 0))
                {
                    continue;
                }
                string sParentKey = bSourceIsParent ? m_sItemKey : sOtherKey;
                string sChildKey = bSourceIsParent ? sOtherKey : m_sItemKey;
                if (m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY=@parent AND CHILD_KEY=@child"
                    + " AND ITEMREL_DELETED IS NULL", DornenoApp.Db.Index.ItemRelationParentKey, "@parent", sParentKey, "@child", sChildKey) == 0)
                {
                    LinkItemByKey(sOtherKey, sRelType, !bSourceIsParent, -1L, false, sOtherType);
                }
            }
        }

        /// <summary>
        /// Reads the memo and the XML data from the row, once.
        /// </summary>
        private void ReadMemo()
        {
            if (!m_bMemoRead)
            {
                DataRow dr = ItemDataRow;
                XmlDocument xdMemo = MemoDocument(dr == null ? null : dr["MEMO"] as string);
                m_sMemo = MemoNodeText(xdMemo, C_MEMO_NODE);
                m_sXmlData = MemoNodeText(xdMemo, C_XMLDATA_NODE);
                m_bMemoChanged = false;
                m_bXmlDataChanged = false;
                m_bMemoRead = true;
            }
        }

        /// <summary>
        /// Stores the memo and the XML data that changed in the XML memo as it is in the
        /// database (its other parts kept), with a new ITEM_TIMESTAMP.
        /// </summary>
        private void WriteMemo()
        {
            DataRow drStored = m_App.DataConn.SqlFirstRow("SELECT MEMO FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", m_sItemKey);
            XmlDocument xdMemo = MemoDocument(drStored == null ? null : drStored["MEMO"] as string);
            if (m_bMemoChanged)
            {
                SetMemoNodeText(xdMemo, C_MEMO_NODE, m_sMemo);
            }
            if (m_bXmlDataChanged)
            {
                SetMemoNodeText(xdMemo, C_XMLDATA_NODE, m_sXmlData);
            }
            string sMemoXml = xdMemo.DocumentElement.HasChildNodes ? xdMemo.DocumentElement.OuterXml : null;
            string sTimestamp = DornenoGlobal.TimestampString();
            m_App.DataConn.SqlExec("UPDATE ITEM SET MEMO=@memo, ITEM_TIMESTAMP=@timestamp WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@memo", sMemoXml, "@timestamp", sTimestamp, "@key", m_sItemKey);
            m_bMemoChanged = false;
            m_bXmlDataChanged = false;
            if (m_drItem != null && m_drItem.RowState == DataRowState.Unchanged)
            {
                m_drItem["MEMO"] = sMemoXml;
                m_drItem["ITEM_TIMESTAMP"] = sTimestamp;
                m_drItem.AcceptChanges();
            }
        }

        /// <summary>
        /// The XML memo of a MEMO column: its document, or a new one (with the text as its memo
        /// when the column holds no XML memo).
        /// </summary>
        private static XmlDocument MemoDocument(string sStored)
        {
            XmlDocument xdMemo = new XmlDocument();
            if (!string.IsNullOrEmpty(sStored))
            {
                try
                {
                    xdMemo.LoadXml(sStored);
                    if (xdMemo.DocumentElement != null && xdMemo.DocumentElement.Name == C_MEMO_ROOT)
                    {
                        return xdMemo;
                    }
                }
                catch (XmlException)
                {
                }
                xdMemo = new XmlDocument();
                xdMemo.AppendChild(xdMemo.CreateElement(C_MEMO_ROOT));
                SetMemoNodeText(xdMemo, C_MEMO_NODE, sStored);
                return xdMemo;
            }
            xdMemo.AppendChild(xdMemo.CreateElement(C_MEMO_ROOT));
            return xdMemo;
        }

        /// <summary>
        /// The text of an element of the XML memo; empty when it is not there.
        /// </summary>
        internal static string MemoNodeText(XmlDocument xdMemo, string sNode)
        {
            XmlElement xeNode = xdMemo.DocumentElement[sNode];
            return xeNode == null ? string.Empty : xeNode.InnerText;
        }

        /// <summary>
        /// Sets the text of an element of the XML memo; an empty text removes it.
        /// </summary>
        internal static void SetMemoNodeText(XmlDocument xdMemo, string sNode, string sText)
        {
            XmlElement xeNode = xdMemo.DocumentElement[sNode];
            if (string.IsNullOrEmpty(sText))
            {
                if (xeNode != null)
                {
                    xdMemo.DocumentElement.RemoveChild(xeNode);
                }
                return;
            }
            if (xeNode == null)
            {
                xeNode = (XmlElement)xdMemo.DocumentElement.AppendChild(xdMemo.CreateElement(sNode));
            }
            xeNode.InnerText = sText;
        }

        /// <summary>
        /// The fields of the item profile of a key, from ITEMPROFILEFIELD.
        /// </summary>
        private DornenoFieldCollection LoadFormFields(string sProfileKey)
        {
            DornenoFieldCollection fields = new DornenoFieldCollection();
            try
            {
                if (m_App != null && !string.IsNullOrEmpty(sProfileKey))
                {
                    DataTable dtFields = m_App.DataConn.GetDataTable("SELECT * FROM ITEMPROFILEFIELD WHERE ITEMPROFILE_KEY=@profile"
                        + " ORDER BY FORM_SEQUENCE, FIELD", DornenoApp.Db.Index.A1_IX, "ITEMPROFILEFIELD", "@profile", sProfileKey);
                    foreach (DataRow drField in dtFields.Rows)
                    {
                        fields.Add(DornenoField.FromProfileRow(drField));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return fields;
        }

        /// <summary>
        /// The fields of the profile whose default is a math macro (not a function macro).
        /// </summary>
        private List<DornenoField> MathMacroFields()
        {
            List<DornenoField> lstFields = new List<DornenoField>();
            DataRow dr = ItemDataRow;
            if (dr != null)
            {
                foreach (DornenoField field in FormFields)
                {
                    if (field.DefaultIsMacro && !string.IsNullOrWhiteSpace(field.DefaultValue) && !s_rxFunctionMacro.IsMatch(field.DefaultValue)
                        && dr.Table.Columns.Contains(field.Field))
                    {
                        lstFields.Add(field);
                    }
                }
            }
            return lstFields;
        }
    }
}
