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
        /// Item types (a '|' list) whose items are roots: items that workflows are linked to.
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
        /// Relation type that relates items of a parent type to items of a child type.
        /// </summary>
        string GetRelType(string sParentType, string sChildType);

        /// <summary>
        /// Key of the first child of an item of a type, through a relation type when one is given.
        /// </summary>
        string FindChildItem(string sParentKey, string sChildType, string sRelType, bool bIncludeDeleted);

        /// <summary>
        /// Number of children of an item of a type through a relation type.
        /// </summary>
        int CountChildren(string sParentKey, string sChildType, string sRelType, string sFilter = null, bool bIncludeDeleted = false);

        /// <summary>
        /// Keys (a comma list) of the items of a type that are related to the selected role of
        /// the role data set.
        /// </summary>
        string GetSelectedRoleItems(DataSet dsRoles, string sRoleKey, string sItemType);

        /// <summary>
        /// Memo text of an item.
        /// </summary>
        string GetItemMemo(string sItemKey);

        /// <summary>
        /// Stores the memo text of an item.
        /// </summary>
        void SetItemMemo(string sItemKey, string sMemo);

        /// <summary>
        /// Adds XML data to the XML memo of an item.
        /// </summary>
        void AppendXmlDataInToMemo(string sItemKey, string sXmlData);

        /// <summary>
        /// Builds memo XML with one node of the given name that holds a value.
        /// </summary>
        string CreateMemoXml(string sNodeName, string sValue, bool bXmlEncode);

        /// <summary>
        /// Value of one node of the XML memo of an item. A timestamp of the item, when given, lets
        /// a cached value be used.
        /// </summary>
        string GetMemoDataFromXml(string sItemKey, MemoNode eMemoNode, string sTimestamp);

        /// <summary>
        /// Stores the value of one node of the XML memo of an item.
        /// </summary>
        void SetMemoDataInXml(string sItemKey, MemoNode eMemoNode, string sValue);

        /// <summary>
        /// Timestamp (ITEM_TIMESTAMP) of an item.
        /// </summary>
        string GetItemTimeStamp(string sItemKey);

        /// <summary>
        /// Sets the timestamp of an item to now.
        /// </summary>
        void SetItemTimeStamp(string sItemKey);

        /// <summary>
        /// Information on an action as a '|' list: [2] execution type (1 = manual step), [3] count
        /// from the previous activity, [4] number of days or months, [5] unit ("N" = none),
        /// [6] profile key, [7] week days, [8] authentication required.
        /// </summary>
        string GetActionInfo(string sActionName, string sItemType);

        /// <summary>
        /// True when an action for the given kind of manual (decision-making) activity exists.
        /// </summary>
        bool ActionTypeforManualDecisionExists(string sActionType, out string sActionCode);

        /// <summary>
        /// Key of the default item profile of a link instance.
        /// </summary>
        string DefaultProfile(IDornenoItemWFLinkInstance wfLinkInstance);

        /// <summary>
        /// Creates the action book of a type (for example "ASSIGN" or "FORWARDED") of a user, or of
        /// a user role when bUserRole is set, when it does not exist yet: the CONTAINER item
        /// "AB_&lt;type&gt;_&lt;18-character key of the name&gt;" with the title in TEXT1.
        /// </summary>
        void InitActionBook(string sBookType, string sBookTitle, string sName, bool bUserRole);

        /// <summary>
        /// Name (title) of a book.
        /// </summary>
        string BookName(string sContainerItemKey);

        /// <summary>
        /// Full name of a user; sNameOrder (for example "FIRSTNAME") tells which part comes first.
        /// </summary>
        string GetFullNameFromUserName(string sUserName, string sNameOrder = null);

        /// <summary>
        /// A handler's full name in the form that notes and comments show.
        /// </summary>
        string NormalizeHandlerName(string sFullName);

        /// <summary>
        /// The status of an activity in the user's language.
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
        /// Turns a FUNCTION column name into DFUNCTION (or back) as the database in use needs it.
        /// </summary>
        void FunctionDFunction(ref string sFieldName);

        /// <summary>
        /// Replaces the FUNCTION column in a SQL text by DFUNCTION where the database needs it.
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
