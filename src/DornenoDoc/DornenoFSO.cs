using System.IO;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// File system operations.
    /// </summary>
    public static class DornenoFSO
    {
        /// <summary>
        /// True when the file exists.
        /// </summary>
        public static bool FileExists(string sFile)
        {
            return File.Exists(sFile);
        }

        /// <summary>
        /// Copies a file; bOverwrite replaces an existing target.
        /// </summary>
        public static void CopyFile(string sFileName, string sNewFilePath, bool bOverwrite = false)
        {
            File.Copy(sFileName, sNewFilePath, bOverwrite);
        }

        /// <summary>
        /// Deletes a file, if it exists.
        /// </summary>
        public static void DeleteFile(string sFilePath)
        {
            if (File.Exists(sFilePath))
            {
                File.Delete(sFilePath);
            }
        }

        /// <summary>
        /// Length of a file in bytes.
        /// </summary>
        public static int FileLength(string sFilePath)
        {
            return (int)new FileInfo(sFilePath).Length;
        }

        /// <summary>
        /// True when the folder exists.
        /// </summary>
        public static bool DirectoryExists(string sPath)
        {
            return Directory.Exists(sPath);
        }

        /// <summary>
        /// Creates a folder (and the folders above it).
        /// </summary>
        public static void CreateDirectory(string sPath)
        {
            Directory.CreateDirectory(sPath);
        }

        /// <summary>
        /// The subfolders of a folder; none when the folder does not exist.
        /// </summary>
        public static string[] GetDirectories(string sPath)
        {
            return Directory.Exists(sPath) ? Directory.GetDirectories(sPath) : new string[0];
        }

        /// <summary>
        /// Name of a new, empty temporary file.
        /// </summary>
        public static string GetTempFileName()
        {
            return Path.GetTempFileName();
        }
    }
}
