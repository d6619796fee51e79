using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A table: a TABLE item with its values (TABLECON items), possibly in levels.
    /// </summary>
    public class DornenoItemTable : DornenoItem, IDornenoItemTable
    {
        /// <summary>
        /// Creates the table object of a key.
        /// </summary>
        public DornenoItemTable(string sTableKey = null, App application = null)
            : base(sTableKey, application)
        {
        }

        /// <inheritdoc/>
        public ArrayList SubLevels
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public int CurrentLevel { get; set; }

        /// <inheritdoc/>
        public DataSet GetTableValues()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public DataSet GetTableValuesWithKey(string sTableKey, int iTableLevel = 0, LinkedList<string> selectedValues = null, bool bDisabled = false)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string FindTableValueKey(string sParentValueKey, int iTableLevel, string sValue)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void AddTableValue(string sValue, string sValue2, bool bDisabled)
        {
            throw new NotImplementedException("issue #3");
        }
    }
}
