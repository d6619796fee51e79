using System;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A file: a BLOB item whose file is in the file store.
    /// </summary>
    public class DornenoItemBlob : DornenoItem, IDornenoItemBlob
    {
        /// <summary>
        /// Creates an empty file object.
        /// </summary>
        public DornenoItemBlob()
        {
        }

        /// <inheritdoc/>
        public bool FileExists
        {
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <inheritdoc/>
        public string FileName
        {
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <inheritdoc/>
        public string LockedBy
        {
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <summary>
        /// The file name that the file name macro of the book of an item gives; empty when the
        /// book has none.
        /// </summary>
        public string CalculateFileNameMacro(string sItemKey)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <inheritdoc/>
        public string GetNewFileNameForItem(string sFileExtension)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <inheritdoc/>
        public void StoreFile(string sItemKey, string sFileName, string sTemplateFileName)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <inheritdoc/>
        public void Update(string sFileName, bool bNewVersion)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <inheritdoc/>
        public void Lock(string sLockedBy, DateTime dtLockDate)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <inheritdoc/>
        public void Unlock(string sLockedBy)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
