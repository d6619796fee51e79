namespace Dorneno.Search.Configuration
{
    /// <summary>
    /// Where the external search engine is and how the client talks to it.
    /// </summary>
    public class SearchEngineSettings
    {
        /// <summary>
        /// URL of the search engine service.
        /// </summary>
        public string ServiceUrl { get; set; }

        /// <summary>
        /// Time in seconds the client waits for an answer.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
    }
}
