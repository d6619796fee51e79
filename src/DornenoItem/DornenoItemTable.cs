using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A table: a CONTAINER item below 'TABLEMENU' (TEXT1 = name, ITEMTYPE_KEY2 = 'TABLECON') with
    /// its values, TABLECON items below it. A value holds its level in NUM1 (1 = the top level;
    /// empty counts as 1), its text in SUBJECT1, in TEXT1..TEXTn the values of the levels 1..n on
    /// its path (TEXTn, for a value of level n, its own value; TEXT1 of a top-level value is its
    /// code, the value member), BOL1 = disabled, IT_SEQUENCE = its place.
    /// </summary>
    public class DornenoItemTable : DornenoItem, IDornenoItemTable
    {
        /// <summary>Parent (IT_PARENT_KEY) of the tables.</summary>
        public const string C_TABLE_PARENT = "TABLEMENU";

        /// <summary>Item type of the values of a table.</summary>
        public const string C_VALUE_TYPE = "TABLECON";

        /// <summary>The highest level a value can have: the last TEXT column of ITEM.</summary>
        private const int C_MAX_LEVEL = 15;

        /// <summary>Name of the table of values in the data sets given.</summary>
        private const string C_VALUES_TABLE = "TABLEVALUES";

        /// <summary>The level of a value as SQL.</summary>
        private const string C_LEVEL_SQL = "COALESCE(NUM1, 1)";

        /// <summary>
        /// Creates the table object of a key.
        /// </summary>
        public DornenoItemTable(string sTableKey = null, App application = null)
            : base(sTableKey, application)
        {
        }

        /// <summary>
        /// The levels of the table (their numbers, from 1), as far as it has values.
        /// </summary>
        public ArrayList SubLevels
        {
            get
            {
                ArrayList alLevels = new ArrayList();
                DataTable dtLevels = Application.DataConn.GetDataTable("SELECT DISTINCT " + C_LEVEL_SQL + " AS TABLELEVEL FROM ITEM WHERE IT_PARENT_KEY=@parent"
                    + " AND ITEMTYPE_KEY='" + C_VALUE_TYPE + "' AND ITEM_DELETED IS NULL ORDER BY TABLELEVEL", DornenoApp.Db.Index.ItemITParentKeyNumeric, "LEVELS", "@parent", ItemKey ?? string.Empty);
                foreach (DataRow drLevel in dtLevels.Rows)
                {
                    alLevels.Add(DornenoGlobal.ConvertNullToInt32(drLevel["TABLELEVEL"]));
                }
                return alLevels;
            }
        }

        /// <summary>
        /// The level the table works on: 0 (the default) gives <see cref="GetTableValues"/> the
        /// values of the lower levels indented below their level; another level gives them all
        /// without indent.
        /// </summary>
        public int CurrentLevel { get; set; }

        /// <summary>
        /// Creates a new table below 'TABLEMENU' with the given key (a new one when empty) and name,
        /// and stores it.
        /// </summary>
        /// <returns>True when the table was created.</returns>
        public bool NewItem(string sTableKey, string sTableName)
        {
            bool bResult = false;
            try
            {
                if (base.NewItem(C_TABLE_PARENT, DECOSCOMMON.ITEM_TYPE_CONTAINER, string.IsNullOrEmpty(sTableKey) ? null : sTableKey))
                {
                    ItemDataRow["TEXT1"] = sTableName;
                    ItemDataRow["ITEMTYPE_KEY2"] = C_VALUE_TYPE;
                    Commit();
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// The values of the table, in their order, limited by <see cref="DornenoItem.Filter"/>:
        /// ITEM_KEY, DISPLAYMEMBER (the text; indented for a lower level when
        /// <see cref="CurrentLevel"/> is 0, the indent ending in a non-breaking space),
        /// VALUEMEMBER (the value on its level, TEXTn), TABLELEVEL, SUBJECT1, TEXT1 and BOL1.
        /// </summary>
        public DataSet GetTableValues()
        {
            DataSet dsValues = new DataSet();
            DataTable dtValues = dsValues.Tables.Add(C_VALUES_TABLE);
            dtValues.Columns.Add("ITEM_KEY", typeof(string));
            dtValues.Columns.Add("DISPLAYMEMBER", typeof(string));
            dtValues.Columns.Add("VALUEMEMBER", typeof(string));
            dtValues.Columns.Add("TABLELEVEL", typeof(int));
            dtValues.Columns.Add("SUBJECT1", typeof(string));
            dtValues.Columns.Add("TEXT1", typeof(string));
            dtValues.Columns.Add("BOL1", typeof(bool));
            string sQuery = "SELECT ITEM_KEY, SUBJECT1, BOL1, " + C_LEVEL_SQL + " AS TABLELEVEL, " + TextColumns(C_MAX_LEVEL) + " FROM ITEM WHERE IT_PARENT_KEY=@parent"
                + " AND ITEMTYPE_KEY='" + C_VALUE_TYPE + "' AND ITEM_DELETED IS NULL";
            string sFilter = Filter.GetFilterSQL(string.Empty);
            if (!string.IsNullOrEmpty(sFilter))
            {
                sQuery += " AND (" + sFilter + ")";
            }
            DataTable dtItems = Application.DataConn.GetDataTable(sQuery + " ORDER BY " + ValuesOrder, DornenoApp.Db.Index.ItemITParentKeyNumeric, "ITEM", "@parent", ItemKey ?? string.Empty);
            foreach (DataRow drItem in dtItems.Rows)
            {
                int iLevel = Math.Min(Math.Max(DornenoGlobal.ConvertNullToInt32(drItem["TABLELEVEL"]), 1), C_MAX_LEVEL);
                string sText = DornenoGlobal.ConvertNullAndTrim(drItem["SUBJECT1"]);
                if (CurrentLevel == 0 && iLevel > 1)
                {
                    sText = new string(' ', 2 * (iLevel - 1)) + "\u00A0" + sText;
                }
                dtValues.Rows.Add(DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]), sText, DornenoGlobal.ConvertNullAndTrim(drItem["TEXT" + iLevel]), iLevel,
                    DornenoGlobal.ConvertNullAndTrim(drItem["SUBJECT1"]), DornenoGlobal.ConvertNullAndTrim(drItem["TEXT1"]), DornenoGlobal.ConvertNullToBool(drItem["BOL1"]));
            }
            return dsValues;
        }

        /// <summary>
        /// The values of a table (this table when no key is given) in the table "TABLEVALUES":
        /// ITEM_KEY, SUBJECT1, TABLELEVEL, BOL1, IT_SEQUENCE, TEXT1..TEXTn (n the number of levels,
        /// or the level asked for when higher) and the columns of the display context value
        /// "ExtraFields" (a comma list), in the order of the display context value
        /// "TableValuesOrder" (default IT_SEQUENCE, SUBJECT1). iTableLevel above 0 takes the
        /// values of that level only; selectedValues are the values chosen on the levels from the
        /// top down (TEXT1, TEXT2, ...); bDisabled takes the disabled values instead of the others.
        /// </summary>
        public DataSet GetTableValuesWithKey(string sTableKey, int iTableLevel = 0, LinkedList<string> selectedValues = null, bool bDisabled = false)
        {
            DataSet dsValues = new DataSet();
            if (string.IsNullOrEmpty(sTableKey))
            {
                sTableKey = ItemKey ?? string.Empty;
            }
            int iLevels = Application.DataConn.SqlFirstNum("SELECT MAX(" + C_LEVEL_SQL + ") FROM ITEM WHERE IT_PARENT_KEY=@parent"
                + " AND ITEMTYPE_KEY='" + C_VALUE_TYPE + "' AND ITEM_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@parent", sTableKey);
            iLevels = Math.Min(Math.Max(Math.Max(iLevels, iTableLevel), 1), C_MAX_LEVEL);
            string sQuery = "SELECT ITEM_KEY, SUBJECT1, " + C_LEVEL_SQL + " AS TABLELEVEL, BOL1, IT_SEQUENCE, " + TextColumns(iLevels);
            string sExtraFields = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ExtraFields"]);
            if (sExtraFields.Length > 0)
            {
                sQuery += ", " + sExtraFields;
            }
            List<object> lstParameters = new List<object> { "@parent", sTableKey };
            sQuery += " FROM ITEM WHERE IT_PARENT_KEY=@parent AND ITEMTYPE_KEY='" + C_VALUE_TYPE + "' AND ITEM_DELETED IS NULL"
                + (bDisabled ? " AND BOL1=1" : " AND (BOL1 IS NULL OR BOL1=0)");
            if (iTableLevel > 0)
            {
                sQuery += " AND " + C_LEVEL_SQL + "=@level";
                lstParameters.Add("@level");
                lstParameters.Add(iTableLevel);
            }
            if (selectedValues != null)
            {
                int iLevel = 1;
                foreach (string sValue in selectedValues)
                {
                    if (iLevel > C_MAX_LEVEL)
                    {
                        break;
                    }
                    sQuery += " AND TEXT" + iLevel + "=@text" + iLevel;
                    lstParameters.Add("@text" + iLevel);
                    lstParameters.Add(sValue ?? string.Empty);
                    iLevel++;
                }
            }
            Application.DataConn.SqlQuery(sQuery + " ORDER BY " + ValuesOrder, dsValues, C_VALUES_TABLE, DornenoApp.Db.Index.ItemITParentKeyNumeric, lstParameters.ToArray());
            return dsValues;
        }

        /// <summary>
        /// Key of the value of a level of this table whose value (TEXTn, or its text SUBJECT1) is
        /// sValue, below the value of a level above when its key is given (the values of the
        /// levels above, TEXT1..TEXTn-1, are the same); empty when there is none.
        /// </summary>
        public string FindTableValueKey(string sParentValueKey, int iTableLevel, string sValue)
        {
            int iLevel = Math.Min(Math.Max(iTableLevel, 1), C_MAX_LEVEL);
            string sQuery = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=@parent AND ITEMTYPE_KEY='" + C_VALUE_TYPE
                + "' AND ITEM_DELETED IS NULL AND " + C_LEVEL_SQL + "=@level"
                + " AND (TEXT" + iLevel + "=@value OR SUBJECT1=@value)";
            List<object> lstParameters = new List<object> { "@parent", ItemKey ?? string.Empty, "@level", iLevel, "@value", sValue ?? string.Empty };
            if (!string.IsNullOrEmpty(sParentValueKey) && iLevel > 1)
            {
                DataRow drParent = Application.DataConn.SqlFirstRow("SELECT " + TextColumns(iLevel - 1) + " FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sParentValueKey);
                if (drParent == null)
                {
                    return string.Empty;
                }
                for (int i = 1; i < iLevel; i++)
                {
                    sQuery += " AND TEXT" + i + "=@text" + i;
                    lstParameters.Add("@text" + i);
                    lstParameters.Add(DornenoGlobal.ConvertNullAndTrim(drParent["TEXT" + i]));
                }
            }
            return Application.DataConn.SqlFirstString(sQuery + " ORDER BY IT_SEQUENCE, ITEM_KEY", DornenoApp.Db.Index.ItemITParentKeyNumeric, lstParameters.ToArray());
        }

        /// <summary>
        /// Adds a value to the top level of this table (NewItem gives it the next IT_SEQUENCE, after
        /// the other values) and stores it:
        /// SUBJECT1 = sValue, TEXT1 = sValue2 (its code), BOL1 = bDisabled.
        /// </summary>
        public void AddTableValue(string sValue, string sValue2, bool bDisabled)
        {
            try
            {
                DornenoItemGeneral diValue = new DornenoItemGeneral(null, Application);
                if (diValue.NewItem(ItemKey, C_VALUE_TYPE))
                {
                    diValue.ItemDataRow["SUBJECT1"] = sValue;
                    diValue.ItemDataRow["TEXT1"] = sValue2;
                    diValue.ItemDataRow["BOL1"] = bDisabled ? 1 : 0;
                    diValue.ItemDataRow["NUM1"] = 1;
                    diValue.Commit();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// The ORDER BY of the values: the display context value "TableValuesOrder", else
        /// IT_SEQUENCE, SUBJECT1.
        /// </summary>
        private string ValuesOrder
        {
            get
            {
                string sOrder = DornenoGlobal.ConvertNullAndTrim(DisplayContext["TableValuesOrder"]);
                return sOrder.Length > 0 ? sOrder : "IT_SEQUENCE, SUBJECT1";
            }
        }

        /// <summary>
        /// "TEXT1, TEXT2, ..., TEXTn".
        /// </summary>
        private static string TextColumns(int iLevels)
        {
            List<string> lstColumns = new List<string>();
            for (int i = 1; i <= iLevels; i++)
            {
                lstColumns.Add("TEXT" + i);
            }
            return string.Join(", ", lstColumns);
        }
    }
}
