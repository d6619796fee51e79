using System;
using System.Diagnostics;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A file: a BLOB item (below the item whose file it is) whose file is in the file store
    /// (App.Blob). Its columns: SUBJECT2 = the file name, URL = the path of the file in the
    /// store (&lt;key&gt;/&lt;version&gt;/&lt;file name&gt;), TEXT1 = its title, TEXT7 = the template it was
    /// merged from, TEXT8 and DATE8 = who locked it and when.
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
            get { return FilePath.Length > 0 && File.Exists(FilePath); }
        }

        /// <inheritdoc/>
        public string FileName
        {
            get { return ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]); }
        }

        /// <inheritdoc/>
        public string FilePath
        {
            get
            {
                string sStorePath = ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["URL"]);
                return sStorePath.Length == 0 ? string.Empty : Application.Blob.GetFilePath(sStorePath);
            }
        }

        /// <inheritdoc/>
        public string LockedBy
        {
            get { return ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]); }
        }

        /// <summary>
        /// The file name that the file name macro of the book of an item gives (TEXT6 of the book,
        /// a math macro on the item); empty when the book has none.
        /// </summary>
        public string CalculateFileNameMacro(string sItemKey)
        {
            string sFileName = string.Empty;
            try
            {
                string sMacro = Application.Item.QueryField("TEXT6", Application.Item.GetItemParent(sItemKey));
                if (sMacro.Length > 0)
                {
                    double dResult = 0;
                    sFileName = DornenoGlobal.StripIlligalDirChars(new DornenoMacro(Application).EvalItemMathMacro(sMacro.TrimStart('='), GetIDornenoItemFromKey(sItemKey, Application), ref dResult));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sFileName;
        }

        /// <summary>
        /// A name for the file of the item this file belongs to (its parent): the title of the
        /// item's book, "_" and the item's sequence, with the extension.
        /// </summary>
        public string GetNewFileNameForItem(string sFileExtension)
        {
            string sItemKey = ParentItem;
            string sName = DornenoGlobal.StripIlligalDirChars(Application.Item.QueryField("TEXT1", Application.Item.GetItemParent(sItemKey)));
            string sSequence = Application.Item.QueryField("IT_SEQUENCE", sItemKey);
            if (sSequence.Length > 0)
            {
                sName = sName.Length > 0 ? sName + "_" + sSequence : sSequence;
            }
            return (sName.Length > 0 ? sName : sItemKey) + sFileExtension;
        }

        /// <summary>
        /// Stores a file (sFileName: its path) as the file of this BLOB of an item, under a name
        /// (sTemplateFileName; the file's own name when empty); a BLOB that is not there yet is
        /// created below the item.
        /// </summary>
        public void StoreFile(string sItemKey, string sFileName, string sTemplateFileName)
        {
            if (ItemDataRow == null)
            {
                NewItem(sItemKey, "BLOB");
            }
            string sName = Path.GetFileName(string.IsNullOrEmpty(sTemplateFileName) ? sFileName : sTemplateFileName);
            ItemDataRow["URL"] = Application.Blob.StoreFile(ItemKey, 1, sFileName, sName);
            ItemDataRow["SUBJECT2"] = sName;
            Commit();
        }

        /// <summary>
        /// Replaces the file by another one (a path), under the file name of the BLOB;
        /// bNewVersion keeps the old file as the previous version, else it is removed.
        /// </summary>
        public void Update(string sFileName, bool bNewVersion)
        {
            string sOldPath = FilePath;
            string[] asStorePath = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["URL"]).Split('/');
            int iVersion = Math.Max(1, asStorePath.Length > 1 ? DornenoGlobal.ConvertNullToInt32(asStorePath[1]) : 1);
            if (bNewVersion && sOldPath.Length > 0)
            {
                iVersion++;
            }
            ItemDataRow["URL"] = Application.Blob.StoreFile(ItemKey, iVersion, sFileName, FileName.Length > 0 ? FileName : Path.GetFileName(sFileName));
            if (!bNewVersion && sOldPath.Length > 0 && string.Compare(sOldPath, FilePath) != 0)
            {
                DornenoFSO.DeleteFile(sOldPath);
            }
            Commit();
        }

        /// <summary>
        /// Locks the file for someone (TEXT8) at a time (DATE8).
        /// </summary>
        public void Lock(string sLockedBy, DateTime dtLockDate)
        {
            ItemDataRow["TEXT8"] = sLockedBy;
            ItemDataRow["DATE8"] = dtLockDate;
            Commit();
        }

        /// <summary>
        /// Unlocks the file when it is locked by the one given.
        /// </summary>
        public void Unlock(string sLockedBy)
        {
            if (string.Compare(LockedBy, sLockedBy, true) == 0)
            {
                ItemDataRow["TEXT8"] = null;
                ItemDataRow["DATE8"] = null;
                Commit();
            }
        }
    }
}
