using System.Collections.Generic;
using System.Linq;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A list of texts that is written as one separated text, for example for an SQL IN list.
    /// </summary>
    public class DornenoStringList
    {
        private readonly List<string> m_lstValues = new List<string>();
        private readonly bool m_bUnique;
        private readonly bool m_bSorted;
        private readonly char m_cSeparator;

        /// <summary>
        /// Creates an empty list. bUnique skips values that are in the list already; bSorted
        /// writes the values sorted; cSeparator goes between the values.
        /// </summary>
        public DornenoStringList(bool bUnique, bool bSorted, char cSeparator)
        {
            m_bUnique = bUnique;
            m_bSorted = bSorted;
            m_cSeparator = cSeparator;
        }

        /// <summary>
        /// Number of values.
        /// </summary>
        public int Count
        {
            get { return m_lstValues.Count; }
        }

        /// <summary>
        /// The list holds values.
        /// </summary>
        public bool HasValues
        {
            get { return m_lstValues.Count > 0; }
        }

        /// <summary>
        /// Adds a value.
        /// </summary>
        public void AddStringToList(string sValue)
        {
            if (m_bUnique && m_lstValues.Contains(sValue))
            {
                return;
            }
            m_lstValues.Add(sValue);
        }

        /// <summary>
        /// The values as one text; bQuoted puts each value between single quotes.
        /// </summary>
        public string ToString(bool bQuoted)
        {
            IEnumerable<string> values = m_bSorted ? m_lstValues.OrderBy(s => s) : (IEnumerable<string>)m_lstValues;
            if (bQuoted)
            {
                values = values.Select(s => "'" + s.Replace("'", "''") + "'");
            }
            return string.Join(m_cSeparator.ToString(), values);
        }

        /// <summary>
        /// The values as one text.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }
    }
}
