using Dorneno.DornenoApp;
using Xunit;

// The tests share one database, and some jobs (the batch repairs) update every activity in it:
// the test classes run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
