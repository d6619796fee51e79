using System;
using System.Collections.Generic;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A book: a CONTAINER item that holds items of a type.
    /// </summary>
    public class DornenoItemContainer : DornenoItem, IDornenoItemContainer
    {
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
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public IDornenoItem MetaDataItem
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public bool CheckBookProperty(App.BookProperty eBookProperty)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool IsExclusiveDocumentBook
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public IDornenoItemContainer ExclusiveParentFolderBook
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public IDornenoItemContainer RootExclusiveDocumentBook
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public List<string> ExclusiveDocumentBooks
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public bool DecisionMakingDocumentBook
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public string ChapterSetId
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public bool SkipApprovalPhase
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public bool IsContractingPartner
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public bool ZTCSharedCaseType
        {
            get { throw new NotImplementedException("issue #3"); }
        }
    }
}
