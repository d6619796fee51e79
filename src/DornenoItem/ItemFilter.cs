using System.Collections.Generic;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The filter on the lists of children of an item: SQL over the columns of ITEM, and
    /// conditions on columns added to it.
    /// </summary>
    public class ItemFilter
    {
        private readonly IDornenoItem m_diItem;
        private readonly List<KeyValuePair<string, string>> m_lstConditions = new List<KeyValuePair<string, string>>();
        private string m_sFilterSql;

        /// <summary>
        /// Creates the filter of an item, whose application encodes the values.
        /// </summary>
        public ItemFilter(IDornenoItem diItem)
        {
            m_diItem = diItem;
        }

        /// <summary>
        /// The filter as SQL; setting it replaces the whole filter, the added conditions too.
        /// </summary>
        public string FilterSql
        {
            set
            {
                m_sFilterSql = value;
                m_lstConditions.Clear();
            }
        }

        /// <summary>
        /// Adds a condition on a column: a value (the column equals it), or an operator and a
        /// value such as "&lt;&gt;'AFGEHANDELD'".
        /// </summary>
        public void AddFilter(string sField, string sCondition)
        {
            m_lstConditions.Add(new KeyValuePair<string, string>(sField, sCondition ?? string.Empty));
        }

        /// <summary>
        /// The filter as SQL, the columns of the added conditions on a table alias (none when
        /// empty); empty when there is no filter.
        /// </summary>
        public string GetFilterSQL(string sTableAlias)
        {
            List<string> lstParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(m_sFilterSql))
            {
                lstParts.Add("(" + m_sFilterSql + ")");
            }
            string sPrefix = string.IsNullOrEmpty(sTableAlias) ? string.Empty : sTableAlias + ".";
            foreach (KeyValuePair<string, string> condition in m_lstConditions)
            {
                lstParts.Add(sPrefix + condition.Key + " " + ConditionSql(condition.Value));
            }
            return string.Join(" AND ", lstParts);
        }

        /// <summary>
        /// A condition as SQL: as it is when it starts with an operator, else "= value".
        /// </summary>
        private string ConditionSql(string sCondition)
        {
            string sTrimmed = sCondition.TrimStart();
            string sUpper = sTrimmed.ToUpperInvariant();
            if (sTrimmed.StartsWith("<") || sTrimmed.StartsWith(">") || sTrimmed.StartsWith("=") || sTrimmed.StartsWith("!")
                || sUpper.StartsWith("LIKE ") || sUpper.StartsWith("IN ") || sUpper.StartsWith("IN(") || sUpper.StartsWith("IS ")
                || sUpper.StartsWith("NOT ") || sUpper.StartsWith("BETWEEN "))
            {
                return sTrimmed;
            }
            return "=" + m_diItem.Application.DataConn.SqlEncode(sCondition);
        }
    }
}
