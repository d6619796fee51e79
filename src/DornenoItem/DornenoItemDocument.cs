using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A document (DOCUMENT item): a main item that workflows are started on, with its files and
    /// its chapters.
    /// </summary>
    public class DornenoItemDocument : DornenoItem, IDornenoItemDocument
    {
        /// <summary>
        /// Creates the document object of a key.
        /// </summary>
        public DornenoItemDocument(string sItemKey = null, App application = null)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// The folder (case) that the document of an exclusive document book is in: the first
        /// FOLDER it is related to as a child; null when there is none or the book is not
        /// exclusive.
        /// </summary>
        public IDornenoItemFolder ExclusiveParentFolderItem
        {
            get
            {
                if (Container == null || !Container.IsExclusiveDocumentBook)
                {
                    return null;
                }
                string[] asFolders = GetRelItemKeys(DornenoObjectType.Folder, false);
                return asFolders.Length == 0 ? null : GetIDornenoItemFromKey(asFolders[0], Application, DornenoObjectType.Folder) as IDornenoItemFolder;
            }
        }

        /// <summary>
        /// The files of the document of a file type (the extension of the file name, such as
        /// "PDF"): its BLOB children (not deleted), in the order of the relations, with all
        /// columns of ITEM (table "ITEM").
        /// </summary>
        public DataSet GetBlobItems(string sFileType)
        {
            DataSet dsBlobs = new DataSet();
            string sQuery = "SELECT I.* FROM ITEMREL R INNER JOIN ITEM I ON I.ITEM_KEY=R.CHILD_KEY WHERE R.PARENT_KEY=@parent"
                + " AND I.ITEMTYPE_KEY=@type AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
            List<object> lstParameters = new List<object> { "@parent", ItemKey ?? string.Empty, "@type", DornenoObjectType.Blob };
            if (!string.IsNullOrEmpty(sFileType))
            {
                sQuery += " AND UPPER(I.SUBJECT2) LIKE @filetype";
                lstParameters.Add("@filetype");
                lstParameters.Add("%." + sFileType.TrimStart('.').ToUpperInvariant());
            }
            Application.DataConn.SqlQuery(sQuery + " ORDER BY R.SEQUENCE", dsBlobs, "ITEM", DornenoApp.Db.Index.ItemRelationParentKey, lstParameters.ToArray());
            return dsBlobs;
        }

        /// <summary>
        /// Whether the current user may check the document out or in: who has it checked out is
        /// in TEXT8 (see <see cref="DornenoItem.UpdateCheckInOutStatus"/>); a document that does
        /// not exist may not.
        /// </summary>
        public App.CheckInOutStatus MayCheckInOutItem()
        {
            if (!Exists)
            {
                return App.CheckInOutStatus.NotAllowed;
            }
            string sCheckedOutBy = DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]);
            if (sCheckedOutBy.Length == 0)
            {
                return App.CheckInOutStatus.Allowed;
            }
            return string.Compare(sCheckedOutBy, Application.User.UserName, true) == 0 ? App.CheckInOutStatus.AlreadyCheckedByCurrentUser : App.CheckInOutStatus.AlreadyCheckedByOtherUser;
        }
    }

    /// <summary>
    /// A folder (FOLDER item): a case, a main item that workflows are started on.
    /// </summary>
    public class DornenoItemFolder : DornenoItem, IDornenoItemFolder
    {
        /// <summary>
        /// Creates the folder object of a key.
        /// </summary>
        public DornenoItemFolder(string sItemKey = null, App application = null)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// The case type of the folder, as the ZTC gives it for the folder; null when it has
        /// none.
        /// </summary>
        public CaseType CaseType
        {
            get
            {
                ZtcCaseTypeInfo info = ZtcCommon.GetZtcCaseTypeInfo(this);
                return info == null ? null : info.CaseType;
            }
        }
    }

    /// <summary>
    /// A chapter (DECISIONCHAPTER item below its DOCUMENT) of a decision-making document, its
    /// text in the memo.
    /// </summary>
    public class DornenoItemDecisionChapter : DornenoItem, IDornenoItemDecisionChapter
    {
        /// <summary>
        /// Creates the chapter object of a key.
        /// </summary>
        public DornenoItemDecisionChapter(string sItemKey = null, App application = null)
            : base(sItemKey, application)
        {
        }
    }
}
