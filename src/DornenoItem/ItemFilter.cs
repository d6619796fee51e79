using System;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The filter on the lists of children of an item.
    /// </summary>
    public class ItemFilter
    {
        /// <summary>
        /// The filter as SQL.
        /// </summary>
        public string FilterSql { get; set; }

        /// <summary>
        /// Adds a condition on a column: a value, or an operator and a value such as
        /// "&lt;&gt;'AFGEHANDELD'".
        /// </summary>
        public void AddFilter(string sField, string sCondition)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The filter as SQL on a table alias.
        /// </summary>
        public string GetFilterSQL(string sTableAlias)
        {
            throw new NotImplementedException("issue #3");
        }
    }
}
