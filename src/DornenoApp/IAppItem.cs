using System.Data;
using Dorneno.DornenoApp.Item;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Item services of the application (<see cref="App.Item"/>): queries and updates on ITEM and
    /// ITEMREL by key, and the XML memo of an item.
    /// </summary>
    public interface IAppItem
    {
        /// <summary>
        /// Item types (a '|' list, "|A|B|") whose items are roots: items that workflows are linked
        /// to, the parent types of the relation types (RELTYPE) to WORKFLOWINSTANCE.
        /// </summary>
        string RootItemTypes { get; }

        /// <summary>
        /// Item type (ITEMTYPE_KEY) of an item.
        /// </summary>
        string GetItemType(string sItemKey);

        /// <summary>
        /// Second item type (ITEMTYPE_KEY2) of an item.
        /// </summary>
        string GetItemType2(string sItemKey);

        /// <summary>
        /// Parent key (IT_PARENT_KEY) of an item.
        /// </summary>
        string GetItemParent(string sItemKey);

        /// <summary>
        /// Value of one column of an item, as a string; empty when there is no such item.
        /// </summary>
        string QueryField(string sField, string sItemKey);

        /// <summary>
        /// Value of one numeric column of an item; 0 when there is no such item.
        /// </summary>
        int QueryNumericField(string sField, string sItemKey);

        /// <summary>
        /// Sets one column of an item in the database.
        /// </summary>
        void UpdateItemField(string sItemKey, string sField, string sValue);

        /// <summary>
        /// True when the item exists; bIncludeDeleted counts deleted items too.
        /// </summary>
        bool ItemExists(string sItemKey, bool bIncludeDeleted);

        /// <summary>
        /// Creates a new item of a type below a parent.
        /// </summary>
        IDornenoItem CreateItem(string sParentKey, string sItemType);

        /// <summary>
        /// Creates the link instance object of the right class for a stored link instance.
        /// </summary>
        IDornenoItem InstantiateLinkInstanceObject(string sLinkInstanceKey, int iLinkType);

        /// <summary>
        /// True when a relation (ITEMREL, not deleted) exists between a parent and a child, of the
        /// given types and relation type when they are given.
        /// </summary>
        bool ItemRelExists(string sParentKey, string sChildKey, string sParentType = null, string sChildType = null, string sRelType = null);

        /// <summary>
        /// True when an item has related items of a type through a relation type; bChildren tells
        /// whether the item is the parent of the relation.
        /// </summary>
        bool HasRelItems(string sItemKey, string sRelItemType, bool bChildren, string sRelType);

        /// <summary>
        /// Key of the parent of a relation of a child.
        /// </summary>
        string GetRelParentKey(string sChildKey, string sParentType, string sRelType);

        /// <summary>
        /// Relation type that relates items of a parent type to items of a child type
        /// (<see cref="DornenoItem.DornenoItem.GetRelType"/>).
        /// </summary>
        string GetRelType(string sParentType, string sChildType);

        /// <summary>
        /// Key of the first child (by the SEQUENCE of the relation) of an item of a type, through a
        /// relation type when one is given; bIncludeDeleted counts deleted relations and items.
        /// </summary>
        string FindChildItem(string sParentKey, string sChildType, string sRelType, bool bIncludeDeleted);

        /// <summary>
        /// Number of children of an item of a type, through a relation type when one is given;
        /// sFilter is SQL on the children's ITEM rows; bIncludeDeleted counts deleted relations
        /// and items.
        /// </summary>
        int CountChildren(string sParentKey, string sChildType, string sRelType, string sFilter = null, bool bIncludeDeleted = false);

        /// <summary>
        /// Keys (a comma list) of the items of a type that are related to the selected role of
        /// the role data set.
        /// </summary>
        string GetSelectedRoleItems(DataSet dsRoles, string sRoleKey, string sItemType);

        /// <summary>
        /// Memo text of an item (<see cref="IDornenoItem.Memo"/>: the MEMO element of the XML memo
        /// in the MEMO column, see <see cref="DornenoItem.DornenoItem.C_MEMO_ROOT"/>).
        /// </summary>
        string GetItemMemo(string sItemKey);

        /// <summary>
        /// Stores the memo text of an item; the other parts of its XML memo stay.
        /// </summary>
        void SetItemMemo(string sItemKey, string sMemo);

        /// <summary>
        /// Adds XML (elements) to the XML data of an item (<see cref="IDornenoItem.XmlData"/>),
        /// inside its root element; XML data that is empty becomes &lt;xmldata&gt;...&lt;/xmldata&gt;.
        /// Stored at once.
        /// </summary>
        void AppendXmlDataInToMemo(string sItemKey, string sXmlData);

        /// <summary>
        /// Builds memo XML with one node of the given name that holds a value (XML-encoded when
        /// bXmlEncode is set): &lt;name&gt;value&lt;/name&gt;.
        /// </summary>
        string CreateMemoXml(string sNodeName, string sValue, bool bXmlEncode);

        /// <summary>
        /// Value of one node of the XML memo of an item: MemoData the memo text (the value of a
        /// memo made by <see cref="CreateMemoXml"/>), Path the path of an activity (element PATH),
        /// WEBCALL, xmlLinkCalculationAction and OLEDB_MEMO the XML data. A timestamp of the item
        /// (ITEM_TIMESTAMP), when given, lets the value read before at that timestamp be used.
        /// </summary>
        string GetMemoDataFromXml(string sItemKey, MemoNode eMemoNode, string sTimestamp);

        /// <summary>
        /// Stores the value of one node of the XML memo of an item (see
        /// <see cref="GetMemoDataFromXml"/>); the other nodes stay.
        /// </summary>
        void SetMemoDataInXml(string sItemKey, MemoNode eMemoNode, string sValue);

        /// <summary>
        /// Timestamp (ITEM_TIMESTAMP) of an item.
        /// </summary>
        string GetItemTimeStamp(string sItemKey);

        /// <summary>
        /// Sets the timestamp of an item to now (<see cref="DornenoDoc.DornenoGlobal.TimestampString"/>).
        /// </summary>
        void SetItemTimeStamp(string sItemKey);

        /// <summary>
        /// Information on an action (an ACTION item below "&lt;item type&gt;ACTION", by key or name
        /// SUBJECT1) as a '|' list: [0] key, [1] name, [2] execution type NUM3 (1 = manual step,
        /// 0 = automatic), [3] count from the previous activity BOL1, [4] number of days or months
        /// NUM1, [5] unit TEXT2 ("N" = none), [6] profile key ITEMPROFILE_KEY, [7] week days BOL2,
        /// [8] authentication required BOL4; flags as "1"/"0". Empty when there is no such action.
        /// </summary>
        string GetActionInfo(string sActionName, string sItemType);

        /// <summary>
        /// True when an action (ACTION item) for the given kind of manual (decision-making)
        /// activity exists: TEXT1 of the action holds the kind, such as "DECISIONMAKING_CONCEPT";
        /// sActionCode is its key.
        /// </summary>
        bool ActionTypeforManualDecisionExists(string sActionType, out string sActionCode);

        /// <summary>
        /// Key of the default item profile of a link instance: WORKFLOWLINKINSTANCE.
        /// </summary>
        string DefaultProfile(IDornenoItemWFLinkInstance wfLinkInstance);

        /// <summary>
        /// Creates the action book of a type (for example "ASSIGN" or "FORWARDED") of a user, or of
        /// a user role when bUserRole is set, when it does not exist yet: the CONTAINER item
        /// "AB_&lt;type&gt;_&lt;18-character key of the name&gt;" with the title in TEXT1.
        /// </summary>
        void InitActionBook(string sBookType, string sBookTitle, string sName, bool bUserRole);

        /// <summary>
        /// Name (title, TEXT1) of a book.
        /// </summary>
        string BookName(string sContainerItemKey);

        /// <summary>
        /// Full name of a user (USRINFO item, user name in TEXT7) as
        /// <see cref="DornenoDoc.DornenoUser.GetFullNameFromDataRow"/> gives it; sNameOrder (for
        /// example "FIRSTNAME") tells which part comes first. Empty when there is no such user.
        /// </summary>
        string GetFullNameFromUserName(string sUserName, string sNameOrder = null);

        /// <summary>
        /// A handler's full name in the form that notes and comments show: trimmed, with single
        /// spaces.
        /// </summary>
        string NormalizeHandlerName(string sFullName);

        /// <summary>
        /// The status of an activity as MARK stores it, in Dutch ("Actief", "Wacht",
        /// "Afgehandeld", "Doorgestuurd"), from the status in Dutch or in a language of the
        /// strings (keys ACTIVITYSTATUS_ACTIEF, ...); another text is given back as it is.
        /// </summary>
        string TranslateActivityStatus(string sActivityStatus);

        /// <summary>
        /// Writes a change of the action code of an activity into its memo.
        /// </summary>
        void UpdateActionCodeInMemo(string sOldActionCode, string sNewActionCode, IDornenoItemWFLinkInstance wfLinkInstance);

        /// <summary>
        /// Writes who handled an activity (the handler's name), its new status and the handling
        /// note into its memo.
        /// </summary>
        void UpdateHandledByInMemo(string sHandler, string sNewStatus, IDornenoItemWFLinkInstance wfLinkInstance, string sHandleNote);

        /// <summary>
        /// Writes a change of the status of an activity into its memo.
        /// </summary>
        void WriteActionStatusUpdateToMemo(string sOriginalStatus, string sCurrentStatus, IDornenoItemWFLinkInstance wfLinkInstance);

        /// <summary>
        /// Writes a change of the handler of an activity into its memo.
        /// </summary>
        void WriteHandlerUpdateToMemo(string sOldHandler, string sNewHandler, IDornenoItemWFLinkInstance wfLinkInstance);

        /// <summary>
        /// Turns a FUNCTION or DFUNCTION column name into the name of the database in use
        /// (FUNCTION on MariaDB).
        /// </summary>
        void FunctionDFunction(ref string sFieldName);

        /// <summary>
        /// Replaces the FUNCTION or DFUNCTION column in a SQL text by the name of the database in
        /// use (FUNCTION on MariaDB).
        /// </summary>
        void ReplaceFunctionWithDFunction(ref string sSql);

        /// <summary>
        /// Key that the ZTC root attributes map to a name, for example "CONFIDENTIALITYTABLE".
        /// </summary>
        string GetMappingKeyForZTCRootAttributes(string sAttributeName);

        /// <summary>
        /// True when a value is mapped in the ZTC data set (table and column given).
        /// </summary>
        bool MappedInZtcDataSet(string sTableName, string sColumnName, string sValue, string sOrganizationalUnitId, bool bIgnoreCase);

        /// <summary>
        /// Name of an organisational unit from its code.
        /// </summary>
        string GetOrganizationalUnitNameFromCode(string sUnitCode);

        /// <summary>
        /// Creates or updates the confidentiality of a file (blob) of a generated document.
        /// </summary>
        void CreateorUpdateFileConfidentiality(IDornenoItemBlob diBlob, IDornenoItemDocument diDocument, IDornenoItem diConfidentialityRow, bool bUpdateExisting);
    }
}
