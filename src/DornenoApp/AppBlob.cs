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

        /// <summary>
        /// Creates a token that gives access to files for a number of minutes: a row of BLOBTOKEN
        /// with its end, which the image handler of the web application (img.ashx?T=token&amp;I=key)
        /// checks; the tokens that have ended are removed.
        /// </summary>
        public string CreateToken(int iValidMinutes)
        {
            string sToken = DornenoDoc.DornenoGlobal.DornenoGetUID();
            m_App.DataConn.SqlExec("DELETE FROM BLOBTOKEN WHERE EXPIRES<@now", Db.Index.A1_IX, "@now", DateTime.Now);
            m_App.DataConn.SqlExec("INSERT INTO BLOBTOKEN (TOKEN, EXPIRES) VALUES (@token, @expires)", Db.Index.A1_IX,
                "@token", sToken, "@expires", DateTime.Now.AddMinutes(iValidMinutes));
            return sToken;
        }

        /// <summary>
        /// Removes tokens (a comma list) before they end.
        /// </summary>
        public void RemoveToken(string sTokens)
        {
            foreach (string sToken in (sTokens ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                m_App.DataConn.SqlExec("DELETE FROM BLOBTOKEN WHERE TOKEN=@token", Db.Index.A1_IX, "@token", sToken.Trim());
            }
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
