using Dorneno.DornenoApp;

namespace Dorneno.Tests
{
    /// <summary>
    /// Creates the application as the web host does, over the settings file beside the tests
    /// (the MariaDB that db/start.sh started).
    /// </summary>
    internal static class TestApp
    {
        public static App Create(string sAppId = "TESTS")
        {
            return new App(sAppId);
        }
    }
}
