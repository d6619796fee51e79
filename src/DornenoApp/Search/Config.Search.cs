namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The settings of the external search engine.
    /// </summary>
    public partial class Config
    {
        /// <summary>
        /// URL of the external search engine service that indexes the activities (setting
        /// ExternalSearchEngineUrl).
        /// </summary>
        public string ExternalSearchEngineUrl => GetSetting("ExternalSearchEngineUrl", "http://127.0.0.1:9250/search/");
    }
}
