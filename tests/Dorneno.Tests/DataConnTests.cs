/*
 * Checks the application's data connection against the test database. Each test writes ITEM rows
 * through parameterised SqlExec and reads them back with the SqlFirst helpers, to see how values
 * survive SqlEncode, DateToSql and a multi-table UpdateSqlView. NewItem is the shared setup step:
 * it inserts a row under a fresh key so tests do not collide. The last test fixes what each
 * SqlFirst form returns when the query finds nothing.
 */
using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Xunit;

namespace Dorneno.Tests
{
    public class DataConnTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own App.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        private IDornenoDataConn Conn
        {
            get { return m_App.DataConn; }
        }

        private string NewItem(string sItemType, string sParentKey, string sText1)
        {
            // The "N" format gives 32 hex digits with no dashes. Upper-casing them yields a key
            // that holds no quote or space.
            string sKey = Guid.NewGuid().ToString("N").ToUpperInvariant();
            // Values follow Index.A1_IX as name/value pairs, so they are passed as parameters and
            // never go through SqlEncode.
            Conn.SqlExec("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, IT_PARENT_KEY, TEXT1) VALUES (@key, @type, @parent, @text)", Index.A1_IX,
                "@key", sKey, "@type", sItemType, "@parent", sParentKey, "@text", sText1);
            return sKey;
        }

        [Fact]
        public void SqlEncodeQuotesWhatTheDatabaseWouldReadAsSql()
        {
            // The value mixes a quote, a backslash before a quote, a statement separator and a
            // line comment. It reads back unchanged only if SqlEncode keeps all of it as literal
            // text.
            string sValue = "O'Brien \\' ; DROP TABLE ITEM; --";
            string sKey = NewItem("TEST", "DATACONN", null);
            Conn.SqlExec("UPDATE ITEM SET TEXT1=" + Conn.SqlEncode(sValue) + " WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sKey);

            Assert.Equal(sValue, Conn.SqlFirstString("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sKey));
            // Null encodes to the bare NULL keyword. The false overload doubles the quote without
            // adding outer quotes, so "a'b" gives "a''b". A number goes in unquoted.
            Assert.Equal("NULL", Conn.SqlEncode((string)null));
            Assert.Equal("a''b", Conn.SqlEncode("a'b", false));
            Assert.Equal("12", Conn.SqlEncode((object)12));
        }

        [Fact]
        public void DateWrittenWithDateToSqlReadsBackTheSame()
        {
            string sKey = NewItem("TEST", "DATACONN", "date");
            // A time with seconds, late in the day, shows whether the full form keeps the seconds
            // and whether the date-only form drops the time without moving the day.
            DateTime dtWritten = new DateTime(2026, 2, 28, 23, 59, 58);
            Conn.SqlExec("UPDATE ITEM SET DATE1=" + Conn.DateToSql(dtWritten, true) + ", DATE2=" + Conn.DateToSql(dtWritten, false)
                + " WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sKey);

            DataRow dr = Conn.SqlFirstRow("SELECT DATE1, DATE2 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sKey);
            Assert.Equal(dtWritten, (DateTime)dr["DATE1"]);
            // With false, only the date part is stored, so DATE2 reads back as midnight of the
            // same day.
            Assert.Equal(dtWritten.Date, (DateTime)dr["DATE2"]);
            Assert.Equal(dtWritten, Conn.SqlFirstDate("SELECT DATE1 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sKey));
        }

        [Fact]
        public void UpdateSqlViewChangesTheJoinedRowsOnly()
        {
            // A parent key of its own lets the view update's WHERE reach only the rows this test
            // makes.
            string sParent = "VIEW" + Guid.NewGuid().ToString("N").Substring(0, 20);
            string sAction = NewItem("ACTION", sParent, null);
            Conn.SqlExec("UPDATE ITEM SET SUBJECT1='Check the case' WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sAction);
            string sLinked = NewItem("WORKFLOWLINKINSTANCE", sParent, null);
            string sOther = NewItem("WORKFLOWLINKINSTANCE", sParent, null);
            // Only sLinked is tied to the action by an ITEMREL row; sOther has the same parent and
            // type but no relation.
            Conn.SqlExec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY) VALUES ("
                + "@key, @parent, 'WORKFLOWLINKINSTANCE', @child, 'ACTION', 'WFINSTANCELINKACTION')", Index.A1_IX,
                "@key", Guid.NewGuid().ToString("N"), "@parent", sLinked, "@child", sAction);

            // The join pairs each linked instance (B) through ITEMREL (A) with its action (C) and
            // copies the action's SUBJECT1 into B.TEXT7. The IT_PARENT_KEY test keeps every other
            // row out.
            Conn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT7 = C.SUBJECT1",
                "WHERE A.CHILD_TYPE='ACTION' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND B.IT_PARENT_KEY="
                + Conn.SqlEncode(sParent), "TEXT7", "C.SUBJECT1, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);

            Assert.Equal("Check the case", Conn.SqlFirstString("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sLinked));
            // Neither the unrelated instance nor the action itself is changed; their empty TEXT7
            // reads as an empty string.
            Assert.Equal("", Conn.SqlFirstString("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sOther));
            Assert.Equal("", Conn.SqlFirstString("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY=@key", Index.A1_IX, "@key", sAction));
        }

        [Fact]
        public void SqlFirstFormsOnNoRows()
        {
            // The key holds spaces, which NewItem keys never do, so no row matches.
            const string sNone = "SELECT TEXT1 FROM ITEM WHERE ITEM_KEY='NO SUCH KEY'";
            Assert.Equal("", Conn.SqlFirstString(sNone));
            // A missing number reads as 0 and a missing date as DateTime.MinValue.
            Assert.Equal(0, Conn.SqlFirstNum("SELECT NUM1 FROM ITEM WHERE ITEM_KEY='NO SUCH KEY'"));
            Assert.Equal(DateTime.MinValue, Conn.SqlFirstDate("SELECT DATE1 FROM ITEM WHERE ITEM_KEY='NO SUCH KEY'"));
            // SqlFirstRow gives null rather than an empty row. SqlQuery still creates the named
            // table, with no rows in it.
            Assert.Null(Conn.SqlFirstRow(sNone));
            DataSet ds = new DataSet();
            Conn.SqlQuery(sNone, ds, "ITEM");
            Assert.Empty(ds.Tables["ITEM"].Rows);
        }
    }
}
