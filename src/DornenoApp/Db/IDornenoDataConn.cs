using System;
using System.Data;

namespace Dorneno.DornenoApp.Db
{
    /// <summary>
    /// The connection to the database of the application: plain SQL in, DataSets and values out.
    /// </summary>
    public interface IDornenoDataConn
    {
        /// <summary>The database this connection talks to.</summary>
        DbProvider DbType { get; }

        /// <summary>The string concatenation operator of the database.</summary>
        string SqlConcat { get; }

        /// <summary>Adds the hint for the index to the query, where the database takes one.</summary>
        string AddIndexHint(string sQuery, Index eIndex, string sTableAlias = null);

        /// <summary>A date literal, with or without its time part.</summary>
        string DateToSql(DateTime dtDate, bool bIncludeTime);

        /// <summary>A date literal for the given database, with or without its time part.</summary>
        string DateToSqlRaw(DateTime dtDate, bool bIncludeTime, DbProvider eDbType);

        /// <summary>Runs a query and returns its rows as a table named sTableName.</summary>
        DataTable GetDataTable(string sQuery, Index eIndex, string sTableName);

        /// <summary>A string literal: quoted unless bAddQuotes is false.</summary>
        string SqlEncode(string sValue, bool bAddQuotes = true);

        /// <summary>A date and time literal.</summary>
        string SqlEncode(DateTime dtValue);

        /// <summary>A literal for any value: strings, numbers, dates, booleans and null.</summary>
        string SqlEncode(object oValue);

        /// <summary>A number literal.</summary>
        string SqlEncode(int iValue);

        /// <summary>Runs a statement; returns the number of rows it changed.</summary>
        int SqlExec(string sQuery, Index eIndex = Index.A1_IX);

        /// <summary>The first column of the first row as a date; DateTime.MinValue when there is none.</summary>
        DateTime SqlFirstDate(string sQuery);

        /// <summary>The first column of the first row as a number; 0 when there is none.</summary>
        int SqlFirstNum(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null);

        /// <summary>The first row; null when there is none.</summary>
        DataRow SqlFirstRow(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null);

        /// <summary>The first column of the first row as a trimmed string; "" when there is none.</summary>
        string SqlFirstString(string sQuery, Index eIndex = Index.A1_IX, string sTableAlias = null);

        /// <summary>The first column of the first row as a trimmed string, with the index named; "" when there is none.</summary>
        string SqlFirstString(string sQuery, string sIndexName);

        /// <summary>Runs a query and adds its rows to the table sTableName of the DataSet.</summary>
        void SqlQuery(string sQuery, DataSet ds, string sTableName, Index eIndex = Index.A1_IX, string sTableAlias = null);

        /// <summary>
        /// Updates the rows of a join: sUpdateAlias names the table of sTables that is changed, sSet
        /// and sWhere are the SET and WHERE clauses over all of sTables. sSelectFields (the new values
        /// followed by the key of the changed table), sUpdateTable, sKeyField, sUpdateFields, sHints
        /// and bDistinct describe the same update as a select over the join, for a database that
        /// has no multi-table UPDATE.
        /// </summary>
        void UpdateSqlView(string sUpdateAlias, string sTables, string sSet, string sWhere, string sUpdateFields,
            string sSelectFields, string sUpdateTable, string sKeyField, string sHints, bool bDistinct);

        /// <summary>The column expression in upper case, where the database compares case-sensitively.</summary>
        string UpperWhenNeeded(string sColumn);

        // The forms below take the values of the query as parameters: aoParameters holds names and
        // values in turn ("@key", sKey, "@date", dtDate, ...), each name written as @name in the text.

        /// <summary>Runs a statement with parameters; returns the number of rows it changed.</summary>
        int SqlExec(string sQuery, Index eIndex, params object[] aoParameters);

        /// <summary>Runs a query with parameters and returns its rows as a table named sTableName.</summary>
        DataTable GetDataTable(string sQuery, Index eIndex, string sTableName, params object[] aoParameters);

        /// <summary>Runs a query with parameters and adds its rows to the table sTableName of the DataSet.</summary>
        void SqlQuery(string sQuery, DataSet ds, string sTableName, Index eIndex, params object[] aoParameters);

        /// <summary>The first column of the first row of a query with parameters as a date; DateTime.MinValue when there is none.</summary>
        DateTime SqlFirstDate(string sQuery, Index eIndex, params object[] aoParameters);

        /// <summary>The first column of the first row of a query with parameters as a number; 0 when there is none.</summary>
        int SqlFirstNum(string sQuery, Index eIndex, params object[] aoParameters);

        /// <summary>The first row of a query with parameters; null when there is none.</summary>
        DataRow SqlFirstRow(string sQuery, Index eIndex, params object[] aoParameters);

        /// <summary>The first column of the first row of a query with parameters as a trimmed string; "" when there is none.</summary>
        string SqlFirstString(string sQuery, Index eIndex, params object[] aoParameters);
    }
}
