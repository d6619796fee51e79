using System;
using System.Data;
using Dorneno.DornenoApp;
using Xunit;
using Xunit.Abstractions;

namespace Dorneno.Tests
{
    public class ScratchOp
    {
        public static string Dump(App app, string sKey)
        {
            string s = "ITEM: ";
            DataRow dr = app.DataConn.SqlFirstRow("SELECT ITEM_KEY, MARK, PROCESSED, TEXT3, TEXT6, NUM1, DATE1, DATE2, DATE3, ITEM_DELETED, IT_SEQUENCE FROM ITEM WHERE ITEM_KEY=" + app.DataConn.SqlEncode(sKey));
            if (dr != null) foreach (DataColumn dc in dr.Table.Columns) s += dc.ColumnName + "=" + dr[dc] + " ";
            s += "\nRELS:\n";
            DataTable dt = app.DataConn.GetDataTable("SELECT PARENT_KEY, CHILD_KEY, RELTYPE_KEY, SEQUENCE, ITEMREL_DELETED FROM ITEMREL WHERE PARENT_KEY=" + app.DataConn.SqlEncode(sKey) + " OR CHILD_KEY=" + app.DataConn.SqlEncode(sKey), DornenoApp.Db.Index.None, "R");
            foreach (DataRow r in dt.Rows) s += "  " + r[0] + " -> " + r[1] + " " + r[2] + " seq=" + r[3] + " del=" + r[4] + "\n";
            return s;
        }
    }
}
