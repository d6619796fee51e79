namespace Dorneno.DornenoApp
{
    /// <summary>
    /// File (blob) services of the application (<see cref="App.Blob"/>).
    /// </summary>
    public interface IAppBlob
    {
        /// <summary>
        /// Creates a token that gives access to files for a number of minutes.
        /// </summary>
        string CreateToken(int iValidMinutes);

        /// <summary>
        /// Removes tokens (a comma list) before they expire.
        /// </summary>
        void RemoveToken(string sTokens);

        /// <summary>
        /// Full path of a file of the file store (a path in the store, relative to its folder,
        /// Config.BlobFolder).
        /// </summary>
        string GetFilePath(string sStorePath);

        /// <summary>
        /// Copies a file into the file store as a version of the file of a BLOB item, under the
        /// file name given (the name of the file itself when empty).
        /// </summary>
        /// <returns>The path of the copy in the store.</returns>
        string StoreFile(string sBlobKey, int iVersion, string sFile, string sFileName);
    }
}
