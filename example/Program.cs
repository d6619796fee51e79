using System;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.Example
{
    /// <summary>
    /// Does the web host's part: creates the application over the settings file beside the program
    /// (the MariaDB of db/start.sh) and prints what it reads back from the database.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            App app = new App("EXAMPLE", args.Length > 0 ? args[0] : null);
            Console.WriteLine("Database: " + app.DataConn.SqlFirstString("SELECT CONCAT(DATABASE(), ' on ', VERSION())"));

            DataTable dtTables = app.DataConn.GetDataTable("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME", Dorneno.DornenoApp.Db.Index.None, "TABLES");
            foreach (DataRow dr in dtTables.Rows)
            {
                string sTable = Convert.ToString(dr["TABLE_NAME"]);
                Console.WriteLine("  " + sTable + ": " + app.DataConn.SqlFirstNum("SELECT COUNT(*) FROM " + sTable) + " rows");
            }
            return 0;
        }
    }
}
