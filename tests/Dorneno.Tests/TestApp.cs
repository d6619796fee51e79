using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>A name or key that no other test uses: the prefix and ten hex digits.</summary>
        public static string Unique(string sPrefix)
        {
            return sPrefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>The mails (.eml files) in the pickup folder that hold the text.</summary>
        public static List<string> Mails(string sFolder, string sText)
        {
            return !Directory.Exists(sFolder) ? new List<string>()
                : Directory.GetFiles(sFolder, "*.eml").Select(File.ReadAllText).Where(s => s.Contains(sText)).ToList();
        }

        public static App Create(string sAppId = "TESTS")
        {
            return new App(sAppId);
        }
    }
}
