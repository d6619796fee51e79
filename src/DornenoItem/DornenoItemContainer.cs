using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A book: a CONTAINER item that holds items of a type. Its columns: TEXT1 = title,
    /// ITEMTYPE_KEY2 = the item type of its items (DOCUMENT, FOLDER, WORKFLOWLINKINSTANCE for an
    /// action book, TABLECON for a table), IT_PARENT_KEY = the book above it, TEXT2 = the book
    /// properties (a '|' list of <see cref="App.BookProperty"/> names), TEXT3 = id of the set of
    /// chapters of its decision-making documents, TEXT4 = key of its metadata item (the case type
    /// data), TEXT5 = key of the user role of the board of its decision-making documents,
    /// BOL1 = exclusive document book (of the folder book above it), BOL2 = decision-making
    /// document book, BOL3 = its decision-making documents skip the approval phase, BOL4 = book of
    /// a contracting partner, BOL5 = its case type is shared with contracting partners.
    /// </summary>
    public class DornenoItemContainer : DornenoItem, IDornenoItemContainer
    {
        /// <summary>
        /// Parent (IT_PARENT_KEY) of the action books (AB_&lt;type&gt;_&lt;user or role key&gt;).
        /// </summary>
        public const string C_ACTIONBOOK_PARENT = "ACTIONBOOKMENU";

        /// <summary>
        /// Creates the book object of a key.
        /// </summary>
        public DornenoItemContainer(string sContainerKey, App app)
            : base(sContainerKey, app)
        {
        }

        /// <inheritdoc/>
        public string Title
        {
            get { return Column("TEXT1"); }
        }

        /// <inheritdoc/>
        public IDornenoItem MetaDataItem
        {
            get
            {
                string sMetaDataKey = Column("TEXT4");
                return sMetaDataKey.Length > 0 ? GetIDornenoItemFromKey(sMetaDataKey, Application) : null;
            }
        }

        /// <inheritdoc/>
        public bool CheckBookProperty(App.BookProperty eBookProperty)
        {
            return ("|" + Column("TEXT2") + "|").IndexOf("|" + eBookProperty.ToString() + "|", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <inheritdoc/>
        public bool IsExclusiveDocumentBook
        {
            get { return Flag("BOL1"); }
        }

        /// <inheritdoc/>
        public IDornenoItemContainer ExclusiveParentFolderBook
        {
            get
            {
                if (!IsExclusiveDocumentBook)
                {
                    return null;
                }
                // Up the books above this one to the first folder book.
                string sBookKey = DornenoGlobal.ConvertNullAndTrim(ParentItem);
                while (sBookKey.Length > 0)
                {
                    DataRow drBook = Application.DataConn.SqlFirstRow("SELECT ITEMTYPE_KEY, ITEMTYPE_KEY2, IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sBookKey);
                    if (drBook == null || string.Compare(DornenoGlobal.ConvertNullAndTrim(drBook["ITEMTYPE_KEY"]), DECOSCOMMON.ITEM_TYPE_CONTAINER, true) != 0)
                    {
                        break;
                    }
                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(drBook["ITEMTYPE_KEY2"]), DornenoObjectType.Folder, true) == 0)
                    {
                        return new DornenoItemContainer(sBookKey, Application);
                    }
                    sBookKey = DornenoGlobal.ConvertNullAndTrim(drBook["IT_PARENT_KEY"]);
                }
                return null;
            }
        }

        /// <inheritdoc/>
        public IDornenoItemContainer RootExclusiveDocumentBook
        {
            get
            {
                string sRootKey = string.Empty;
                if (IsExclusiveDocumentBook)
                {
                    // Up while the book above is an exclusive document book too.
                    sRootKey = ItemKey;
                    string sParentKey = DornenoGlobal.ConvertNullAndTrim(ParentItem);
                    while (sParentKey.Length > 0)
                    {
                        DataRow drBook = Application.DataConn.SqlFirstRow("SELECT IT_PARENT_KEY, BOL1 FROM ITEM WHERE ITEMTYPE_KEY='CONTAINER' AND ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sParentKey);
                        if (drBook == null || !DornenoGlobal.ConvertNullToBool(drBook["BOL1"]))
                        {
                            break;
                        }
                        sRootKey = sParentKey;
                        sParentKey = DornenoGlobal.ConvertNullAndTrim(drBook["IT_PARENT_KEY"]);
                    }
                }
                else
                {
                    // The first exclusive document book right below this book.
                    sRootKey = Application.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='CONTAINER' AND BOL1=1 AND ITEM_DELETED IS NULL AND IT_PARENT_KEY=@parent"
                        + " ORDER BY IT_SEQUENCE, ITEM_KEY", DornenoApp.Db.Index.A1_IX, "@parent", ItemKey);
                }
                return sRootKey.Length > 0 ? new DornenoItemContainer(sRootKey, Application) : null;
            }
        }

        /// <inheritdoc/>
        public List<string> ExclusiveDocumentBooks
        {
            get
            {
                List<string> lstBooks = new List<string>();
                List<string> lstParents = new List<string> { ItemKey };
                while (lstParents.Count > 0)
                {
                    string sParentKey = lstParents[0];
                    lstParents.RemoveAt(0);
                    DataTable dtBooks = Application.DataConn.GetDataTable("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='CONTAINER' AND BOL1=1 AND ITEM_DELETED IS NULL AND IT_PARENT_KEY=@parent"
                        + " ORDER BY IT_SEQUENCE, ITEM_KEY", DornenoApp.Db.Index.ItemITParentKeyNumeric, "ITEM", "@parent", sParentKey);
                    foreach (DataRow drBook in dtBooks.Rows)
                    {
                        string sBookKey = DornenoGlobal.ConvertNullAndTrim(drBook["ITEM_KEY"]);
                        if (!lstBooks.Contains(sBookKey))
                        {
                            lstBooks.Add(sBookKey);
                            lstParents.Add(sBookKey);
                        }
                    }
                }
                return lstBooks;
            }
        }

        /// <inheritdoc/>
        public bool DecisionMakingDocumentBook
        {
            get { return Flag("BOL2"); }
        }

        /// <inheritdoc/>
        public string ChapterSetId
        {
            get { return Column("TEXT3"); }
        }

        /// <inheritdoc/>
        public bool SkipApprovalPhase
        {
            get { return Flag("BOL3"); }
        }

        /// <inheritdoc/>
        public bool IsContractingPartner
        {
            get { return Flag("BOL4"); }
        }

        /// <inheritdoc/>
        public bool ZTCSharedCaseType
        {
            get { return Flag("BOL5"); }
        }

        /// <summary>
        /// The value of a column of the book; empty when the book does not exist.
        /// </summary>
        private string Column(string sColumn)
        {
            DataRow drBook = ItemDataRow;
            return drBook == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(drBook[sColumn]);
        }

        /// <summary>
        /// The value of a flag column of the book; false when the book does not exist.
        /// </summary>
        private bool Flag(string sColumn)
        {
            DataRow drBook = ItemDataRow;
            return drBook != null && DornenoGlobal.ConvertNullToBool(drBook[sColumn]);
        }
    }
}
