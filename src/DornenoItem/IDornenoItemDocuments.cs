using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc.Ztc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A folder (case).
    /// </summary>
    public interface IDornenoItemFolder : IDornenoItem
    {
        /// <summary>
        /// The case type of the folder; null when it has none.
        /// </summary>
        CaseType CaseType { get; }
    }

    /// <summary>
    /// A document.
    /// </summary>
    public interface IDornenoItemDocument : IDornenoItem
    {
        /// <summary>
        /// The folder of an exclusive document book that the document is in.
        /// </summary>
        IDornenoItemFolder ExclusiveParentFolderItem { get; }

        /// <summary>
        /// The files (blobs) of the document of a file type, for example "PDF".
        /// </summary>
        DataSet GetBlobItems(string sFileType);

        /// <summary>
        /// Whether the current user may check the document out or in.
        /// </summary>
        App.CheckInOutStatus MayCheckInOutItem();
    }

    /// <summary>
    /// An action (ACTION item) that activities perform.
    /// </summary>
    public interface IDornenoItemAction : IDornenoItem
    {
        /// <summary>
        /// Description of the action.
        /// </summary>
        string Description { get; }
    }

    /// <summary>
    /// An approval route: the user roles that approve a proposal in turn.
    /// </summary>
    public interface IDornenoItemApprovalRoute : IDornenoItem
    {
    }

    /// <summary>
    /// A chapter of a decision-making document.
    /// </summary>
    public interface IDornenoItemDecisionChapter : IDornenoItem
    {
    }

    /// <summary>
    /// A user role (USRROLE item).
    /// </summary>
    public interface IDornenoItemUserRole : IDornenoItem
    {
    }
}
