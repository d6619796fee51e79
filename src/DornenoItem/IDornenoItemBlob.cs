using System;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A file (BLOB item).
    /// </summary>
    public interface IDornenoItemBlob : IDornenoItem
    {
        /// <summary>
        /// The file is in the file store.
        /// </summary>
        bool FileExists { get; }

        /// <summary>
        /// Name of the file.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Full path of the file in the file store; empty when no file is stored.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Who locked the file; empty when it is not locked.
        /// </summary>
        string LockedBy { get; }

        /// <summary>
        /// A new name for the file of an item, with an extension.
        /// </summary>
        string GetNewFileNameForItem(string sFileExtension);

        /// <summary>
        /// Stores a file as the file of the blob of an item.
        /// </summary>
        void StoreFile(string sItemKey, string sFileName, string sTemplateFileName);

        /// <summary>
        /// Replaces the file; bNewVersion keeps the old one as a version.
        /// </summary>
        void Update(string sFileName, bool bNewVersion);

        /// <summary>
        /// Locks the file.
        /// </summary>
        void Lock(string sLockedBy, DateTime dtLockDate);

        /// <summary>
        /// Unlocks the file.
        /// </summary>
        void Unlock(string sLockedBy);
    }
}
