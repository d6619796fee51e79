using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A table: a CONTAINER item below 'TABLEMENU' with its values (TABLECON items), possibly in
    /// levels (see <see cref="DornenoItemTable"/>).
    /// </summary>
    public interface IDornenoItemTable : IDornenoItem
    {
        /// <summary>
        /// The lower levels of the table.
        /// </summary>
        ArrayList SubLevels { get; }

        /// <summary>
        /// The level the table works on.
        /// </summary>
        int CurrentLevel { get; set; }

        /// <summary>
        /// The filter on the values.
        /// </summary>
        ItemFilter Filter { get; }

        /// <summary>
        /// Creates a new table with the given key (a new one when empty) and name, and stores it.
        /// </summary>
        bool NewItem(string sTableKey, string sTableName);

        /// <summary>
        /// The values of the table (ITEM_KEY, DISPLAYMEMBER, VALUEMEMBER, ...).
        /// </summary>
        DataSet GetTableValues();

        /// <summary>
        /// The values of a level of a table, with their keys; selectedValues are the values chosen
        /// on the levels above.
        /// </summary>
        DataSet GetTableValuesWithKey(string sTableKey, int iTableLevel = 0, LinkedList<string> selectedValues = null, bool bDisabled = false);

        /// <summary>
        /// Key of a value of a level of the table, below a value of the level above.
        /// </summary>
        string FindTableValueKey(string sParentValueKey, int iTableLevel, string sValue);

        /// <summary>
        /// Adds a value to the table.
        /// </summary>
        void AddTableValue(string sValue, string sValue2, bool bDisabled);
    }
}
