using System.Collections.Generic;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A book (CONTAINER item): holds items of a type.
    /// </summary>
    public interface IDornenoItemContainer : IDornenoItem
    {
        /// <summary>
        /// Title of the book.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// The metadata item of the book (its case type data).
        /// </summary>
        IDornenoItem MetaDataItem { get; }

        /// <summary>
        /// True when the book has a property.
        /// </summary>
        bool CheckBookProperty(App.BookProperty eBookProperty);

        /// <summary>
        /// The book is an exclusive document book (of one folder).
        /// </summary>
        bool IsExclusiveDocumentBook { get; }

        /// <summary>
        /// The folder book above an exclusive document book.
        /// </summary>
        IDornenoItemContainer ExclusiveParentFolderBook { get; }

        /// <summary>
        /// The root of a tree of exclusive document books.
        /// </summary>
        IDornenoItemContainer RootExclusiveDocumentBook { get; }

        /// <summary>
        /// Keys of the exclusive document books below the book.
        /// </summary>
        List<string> ExclusiveDocumentBooks { get; }

        /// <summary>
        /// The book holds decision-making documents.
        /// </summary>
        bool DecisionMakingDocumentBook { get; }

        /// <summary>
        /// Id of the set of chapters of the decision-making documents of the book.
        /// </summary>
        string ChapterSetId { get; }

        /// <summary>
        /// The decision-making documents of the book skip the approval phase.
        /// </summary>
        bool SkipApprovalPhase { get; }

        /// <summary>
        /// The book is of a contracting partner.
        /// </summary>
        bool IsContractingPartner { get; }

        /// <summary>
        /// The case type of the book is shared with contracting partners.
        /// </summary>
        bool ZTCSharedCaseType { get; }
    }
}
