using System;
using System.IO;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The file (blob) services of an application. The file store is a folder
    /// (Config.BlobFolder): the file of a BLOB item is &lt;BLOB key&gt;/&lt;version&gt;/&lt;file name&gt;
    /// in it, and the BLOB item holds that path (its URL).
    /// </summary>
    public class AppBlob : IAppBlob
    {
        private App m_App;

        /// <summary>
        /// Creates the file services of an application.
        /// </summary>
        public AppBlob(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string CreateToken(int iValidMinutes)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <inheritdoc/>
        public void RemoveToken(string sTokens)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <inheritdoc/>
        public string GetFilePath(string sStorePath)
        {
            return Path.Combine(m_App.Config.BlobFolder, (sStorePath ?? string.Empty).Replace('\\', '/'));
        }

        /// <inheritdoc/>
        public string StoreFile(string sBlobKey, int iVersion, string sFile, string sFileName)
        {
            string sName = Path.GetFileName(string.IsNullOrEmpty(sFileName) ? sFile : sFileName);
            string sStorePath = sBlobKey + "/" + iVersion + "/" + sName;
            string sTarget = GetFilePath(sStorePath);
            Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
            File.Copy(sFile, sTarget, true);
            return sStorePath;
        }
    }
}
