namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Names of the columns of ITEM and of item types, as the SQL and the data rows use them.
    /// </summary>
    public static class Const
    {
        /// <summary>Column ITEM_KEY.</summary>
        public const string C_ITEM_COLUMN_ITEM_KEY = "ITEM_KEY";
        /// <summary>Column ITEMTYPE_KEY2.</summary>
        public const string C_ITEM_COLUMN_ITEMTYPE_KEY2 = "ITEMTYPE_KEY2";
        /// <summary>Column IT_SEQUENCE.</summary>
        public const string C_ITEM_COLUMN_IT_SEQUENCE = "IT_SEQUENCE";
        /// <summary>Column ITEM_CREATED_BY.</summary>
        public const string C_ITEM_COLUMN_ITEM_CREATED_BY = "ITEM_CREATED_BY";
        /// <summary>Column ITEM_DELETED.</summary>
        public const string C_ITEM_COLUMN_ITEM_DELETED = "ITEM_DELETED";
        /// <summary>Column SUBJECT1.</summary>
        public const string C_ITEM_COLUMN_SUBJECT1 = "SUBJECT1";
        /// <summary>Column MARK (status).</summary>
        public const string C_ITEM_COLUMN_MARK = "MARK";
        /// <summary>Column PROCESSED.</summary>
        public const string C_ITEM_COLUMN_PROCESSED = "PROCESSED";
        /// <summary>Column FUNCTION.</summary>
        public const string C_ITEM_COLUMN_FUNCTION = "FUNCTION";
        /// <summary>Column INITIALS.</summary>
        public const string C_ITEM_COLUMN_INITIALS = "INITIALS";
        /// <summary>Column URL.</summary>
        public const string C_ITEM_COLUMN_URL = "URL";
        /// <summary>Column DATE1.</summary>
        public const string C_ITEM_COLUMN_DATE1 = "DATE1";
        /// <summary>Column DATE2.</summary>
        public const string C_ITEM_COLUMN_DATE2 = "DATE2";
        /// <summary>Column TEXT3.</summary>
        public const string C_ITEM_COLUMN_TEXT3 = "TEXT3";
        /// <summary>Column TEXT4.</summary>
        public const string C_ITEM_COLUMN_TEXT4 = "TEXT4";
        /// <summary>Column TEXT5.</summary>
        public const string C_ITEM_COLUMN_TEXT5 = "TEXT5";
        /// <summary>Column TEXT7.</summary>
        public const string C_ITEM_COLUMN_TEXT7 = "TEXT7";
        /// <summary>Column TEXT9.</summary>
        public const string C_ITEM_COLUMN_TEXT9 = "TEXT9";
        /// <summary>Item type ACTION.</summary>
        public const string C_ITEM_TYPE_ACTION = "ACTION";
    }

    /// <summary>
    /// Item types.
    /// </summary>
    public static class DornenoItemType
    {
        /// <summary>A workflow link instance (activity).</summary>
        public const string WORKFLOWLINKINSTANCE = "WORKFLOWLINKINSTANCE";
        /// <summary>A workflow link.</summary>
        public const string WORKFLOWLINK = "WORKFLOWLINK";
        /// <summary>A workflow instance.</summary>
        public const string WORKFLOWINSTANCE = "WORKFLOWINSTANCE";
        /// <summary>A chapter of a decision-making document.</summary>
        public const string DECISIONCHAPTER = "DECISIONCHAPTER";
        /// <summary>An approval route.</summary>
        public const string APPROVALROUTE = "APPROVALROUTE";
        /// <summary>The relation of a document to its approval route.</summary>
        public const string APPROVALROUTEINSTANCE = "APPROVALROUTEINSTANCE";
    }

    /// <summary>
    /// Item types of the document management part.
    /// </summary>
    public static class DornenoObjectType
    {
        /// <summary>A file.</summary>
        public const string Blob = "BLOB";
        /// <summary>A document.</summary>
        public const string Document = "DOCUMENT";
        /// <summary>A folder (case).</summary>
        public const string Folder = "FOLDER";
        /// <summary>A table.</summary>
        public const string Table = "TABLE";
        /// <summary>A value (row) of a table.</summary>
        public const string TableCon = "TABLECON";
    }

    /// <summary>
    /// Common item types.
    /// </summary>
    public static class DECOSCOMMON
    {
        /// <summary>A container (book).</summary>
        public const string ITEM_TYPE_CONTAINER = "CONTAINER";
    }

    /// <summary>
    /// Columns of a document.
    /// </summary>
    public static class DOCUMENT
    {
        /// <summary>Column BOL5: the case may be extended (days-include mode).</summary>
        public const string FIELD_BOL5 = "BOL5";
        /// <summary>Column DATE3: the due date.</summary>
        public const string FIELD_DATE3 = "DATE3";
    }

    /// <summary>
    /// Relation types (RELTYPE_KEY of ITEMREL).
    /// </summary>
    public static class RelationType
    {
        /// <summary>Workflow instance to its link instances.</summary>
        public const string WFINSTANCELINK = "WFINSTANCELINK";
    }
}
