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
    }
}
