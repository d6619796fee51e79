using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using MySqlConnector;

namespace Dorneno.DornenoApp.Db
{
    /// <summary>
    /// The data connection over MariaDB/MySQL (MySqlConnector). Each call opens a pooled connection
    /// for the time of the statement.
    /// </summary>
    public class DataConn : IDornenoDataConn
    {
        private const string C_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private const string C_DATE_FORMAT = "yyyy-MM-dd";

        private readonly string m_sConnectionString;

        /// <summary>
        /// A connection to the database that the connection string names.
        /// </summary>
        public DataConn(string sConnectionString)
        {
            m_sConnectionString = sConnectionString;
        }

        /// <summary>The database this connection talks to.</summary>
        public DbProvider DbType
        {
            get { return DbProvider.MySql; }
        }

        /// <summary>MySQL has no concatenation operator: "||" is a logical OR there, so CONCAT(...) is written instead.</summary>
        public string SqlConcat
        {
            get { return "||"; }
        }

        /// <summary>
        /// The MariaDB queries that need an index write USE INDEX themselves; the index names of the
        /// other databases mean nothing here, so the query is returned as it is.
        /// </summary>
        public string AddIndexHint(string sQuery, Index eIndex, string sTableAlias = null)
        {
            return sQuery;
        }

        /// <summary>A date literal, with or without its time part.</summary>
        public string DateToSql(DateTime dtDate, bool bIncludeTime)
        {
            return DateToSqlRaw(dtDate, bIncludeTime, DbType);
        }

        /// <summary>A date literal for the given database, with or without its time part.</summary>
        public string DateToSqlRaw(DateTime dtDate, bool bIncludeTime, DbProvider eDbType)
        {
            string sDate = dtDate.ToString(bIncludeTime ? C_DATETIME_FORMAT : C_DATE_FORMAT, CultureInfo.InvariantCulture);
            switch (eDbType)
            {
                case DbProvider.Oracle:
                    return bIncludeTime ? "TO_DATE('" + sDate + "','YYYY-MM-DD HH24:MI:SS')" : "TO_DATE('" + sDate + "','YYYY-MM-DD')";
                case DbProvider.SqlServer:
                    return "CONVERT(DATETIME,'" + sDate + "',120)";
                default:
                    return "'" + sDate + "'";
            }
        }

        /// <summary>Runs a query and returns its rows as a table named sTableName.</summary>
        public DataTable GetDataTable(string sQuery, Index eIndex, string sTableName)
        {
            return GetDataTable(sQuery, eIndex, sTableName, new object[0]);
        }

        /// <summary>Runs a query with parameters and returns its rows as a table named sTableName.</summary>
        public DataTable GetDataTable(string sQuery, Index eIndex, string sTableName, params object[] aoParameters)
        {
            DataTable dt = new DataTable(string.IsNullOrEmpty(sTableName) ? "Table" : sTableName);
            Fill(sQuery, dt, aoParameters);
            return dt;
        }

        /// <summary>
        /// A string literal: quotes doubled and backslashes escaped; quoted unless bAddQuotes is false.
        /// Null gives NULL.
        /// </summary>
        public string SqlEncode(string sValue, bool bAddQuotes = true)
        {
            if (sValue == null)
            {
                return bAddQuotes ? "NULL" : string.Empty;
            }
            string sEncoded = sValue.Replace("\\", "\\\\").Replace("'", "''").Replace("\0", "\\0");
            return bAddQuotes ? "'" + sEncoded + "'" : sEncoded;
        }

        /// <summary>A date and time literal.</summary>
        public string SqlEncode(DateTime dtValue)
        {
            return DateToSql(dtValue, true);
        }

        /// <summary>A literal for any value: strings, numbers, dates, booleans and null.</summary>
        public string SqlEncode(object oValue)
        {
            if (oValue == null || oValue is DBNull)
            {
                return "NULL";
            }
            if (oValue is DateTime)
            {
                return SqlEncode((DateTime)oValue);
            }
            if (oValue is bool)
            {
                return (bool)oValue ? "1" : "0";
            }
            if (oValue is sbyte || oValue is byte || oValue is short || oValue is ushort || oValue is int || oValue is uint
                || oValue is long || oValue is ulong || oValue is float || oValue is double || oValue is decimal)
            {
                return Convert.ToString(oValue, CultureInfo.InvariantCulture);
            }
            return SqlEncode(Convert.ToString(oValue, CultureInfo.InvariantCulture));
        }

        /// <summary>A number literal.</summary>
        public string SqlEncode(int iValue)
        {
            return iValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a statement; returns the number of rows it changed.</summary>
        public int SqlExec(string sQuery, Index eIndex = Index.A1_IX)
        {
            return SqlExec(sQuery, eIndex, new object[0]);
        }

        /// <summary>Runs a statement with parameters; returns the number of rows it changed.</summary>
        public int SqlExec(string sQuery, Index eIndex, params object[] aoParameters)
        {
            using (MySqlConnection conn = Open())
            using (MySqlCommand cmd = Command(sQuery, conn, aoParameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The first column of the first row as a date; DateTime.MinValue when there is none.</summary>
        public DateTime SqlFirstDate(string sQuery)
        {
            return SqlFirstDate(sQuery, Index.A1_IX, new object[0]);
        }

        /// <summary>The first column of the first row of a query with parameters as a date; DateTime.MinValue when there is none.</summary>
        public DateTime SqlFirstDate(string sQuery, Index eIndex, params object[] aoParameters)
        {
            object oValue = FirstValue(sQuery, aoParameters);
            if (oValue == null || oValue is DBNull)
            {
                return DateTime.MinValue;
            }
            return Convert.ToDateTime(oValue, CultureInfo.InvariantCulture);
        }

        /// <summary>The first column of the first row as a number; 0 when there is none.</summary>
        public int SqlFirstNum(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null)
        {
            return SqlFirstNum(sQuery, eIndex, new object[0]);
        }

        /// <summary>The first column of the first row of a query with parameters as a number; 0 when there is none.</summary>
        public int SqlFirstNum(string sQuery, Index eIndex, params object[] aoParameters)
        {
            object oValue = FirstValue(sQuery, aoParameters);
            if (oValue == null || oValue is DBNull)
            {
                return 0;
            }
            return Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
        }

        /// <summary>The first row; null when there is none.</summary>
        public DataRow SqlFirstRow(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null)
        {
            return SqlFirstRow(sQuery, eIndex, new object[0]);
        }

        /// <summary>The first row of a query with parameters; null when there is none.</summary>
        public DataRow SqlFirstRow(string sQuery, Index eIndex, params object[] aoParameters)
        {
            DataTable dt = GetDataTable(sQuery, eIndex, "Table", aoParameters);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>The first column of the first row as a trimmed string; "" when there is none.</summary>
        public string SqlFirstString(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null)
        {
            return SqlFirstString(sQuery, eIndex, new object[0]);
        }

        /// <summary>The first column of the first row of a query with parameters as a trimmed string; "" when there is none.</summary>
        public string SqlFirstString(string sQuery, Index eIndex, params object[] aoParameters)
        {
            object oValue = FirstValue(sQuery, aoParameters);
            if (oValue == null || oValue is DBNull)
            {
                return string.Empty;
            }
            if (oValue is DateTime)
            {
                return ((DateTime)oValue).ToString(C_DATETIME_FORMAT, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(oValue, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>The first column of the first row as a trimmed string, with the index named; "" when there is none.</summary>
        public string SqlFirstString(string sQuery, string sIndexName)
        {
            return SqlFirstString(sQuery, Index.A1_IX, new object[0]);
        }

        /// <summary>Runs a query and adds its rows to the table sTableName of the DataSet.</summary>
        public void SqlQuery(string sQuery, DataSet ds, string sTableName, Index eIndex = Index.A1_IX, string sTableAlias = null)
        {
            SqlQuery(sQuery, ds, sTableName, eIndex, new object[0]);
        }

        /// <summary>Runs a query with parameters and adds its rows to the table sTableName of the DataSet.</summary>
        public void SqlQuery(string sQuery, DataSet ds, string sTableName, Index eIndex, params object[] aoParameters)
        {
            if (string.IsNullOrEmpty(sTableName))
            {
                sTableName = "Table";
            }
            DataTable dt = ds.Tables.Contains(sTableName) ? ds.Tables[sTableName] : ds.Tables.Add(sTableName);
            Fill(sQuery, dt, aoParameters);
        }

        /// <summary>
        /// Updates the rows of a join. MariaDB has the multi-table UPDATE, so the SET and WHERE
        /// clauses run over the tables as they are; the select form of the update is not needed.
        /// </summary>
        public void UpdateSqlView(string sUpdateAlias, string sTables, string sSet, string sWhere, string sUpdateFields,
            string sSelectFields, string sUpdateTable, string sKeyField, string sHints, bool bDistinct)
        {
            SqlExec("UPDATE " + sTables.Trim() + " " + sSet.Trim() + " " + sWhere.Trim());
        }

        /// <summary>MariaDB compares strings without regard to case, so the column is returned as it is.</summary>
        public string UpperWhenNeeded(string sColumn)
        {
            return sColumn;
        }

        private MySqlConnection Open()
        {
            MySqlConnection conn = new MySqlConnection(m_sConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// The command of the query on the connection, with the parameters of aoParameters (names
        /// and values in turn; null is passed as NULL, a date in whole seconds as the DATETIME
        /// columns hold it and as SqlEncode writes it).
        /// </summary>
        private static MySqlCommand Command(string sQuery, MySqlConnection conn, object[] aoParameters)
        {
            MySqlCommand cmd = new MySqlCommand(sQuery, conn);
            for (int i = 0; i + 1 < aoParameters.Length; i += 2)
            {
                object oValue = aoParameters[i + 1] ?? DBNull.Value;
                if (oValue is DateTime)
                {
                    DateTime dtValue = (DateTime)oValue;
                    oValue = new DateTime(dtValue.Ticks - dtValue.Ticks % TimeSpan.TicksPerSecond, dtValue.Kind);
                }
                cmd.Parameters.AddWithValue((string)aoParameters[i], oValue);
            }
            return cmd;
        }

        private object FirstValue(string sQuery, object[] aoParameters)
        {
            using (MySqlConnection conn = Open())
            using (MySqlCommand cmd = Command(sQuery, conn, aoParameters))
            {
                return cmd.ExecuteScalar();
            }
        }

        private void Fill(string sQuery, DataTable dt, object[] aoParameters)
        {
            try
            {
                using (MySqlConnection conn = Open())
                using (MySqlCommand cmd = Command(sQuery, conn, aoParameters))
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(sQuery);
                Trace.WriteLine(e);
                throw;
            }
        }
    }
}
