using System;
using System.Data;
using Dorneno.DornenoApp;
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
        /// The folder (case) of an exclusive document book that the document is in.
        /// </summary>
        public IDornenoItemFolder ExclusiveParentFolderItem
        {
            get { throw new NotImplementedException("issue #10"); }
        }

        /// <summary>
        /// The files (BLOB items) of the document of a file type, such as "PDF".
        /// </summary>
        public DataSet GetBlobItems(string sFileType)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <summary>
        /// Whether the current user may check the document in or out.
        /// </summary>
        public App.CheckInOutStatus MayCheckInOutItem()
        {
            throw new NotImplementedException("issue #10");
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
