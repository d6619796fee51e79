using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// The fields of the item profile of an item (<see cref="DornenoItem.IDornenoItem.FormFields"/>).
    /// </summary>
    public class DornenoFieldCollection : IEnumerable
    {
        private readonly List<DornenoField> m_lstFields = new List<DornenoField>();

        /// <summary>
        /// Adds a field.
        /// </summary>
        public void Add(DornenoField field)
        {
            m_lstFields.Add(field);
        }

        /// <summary>
        /// Number of fields.
        /// </summary>
        public int Count
        {
            get { return m_lstFields.Count; }
        }

        /// <summary>
        /// Position of the field of a column; -1 when there is none.
        /// </summary>
        public int IndexOf(string sFieldName)
        {
            return m_lstFields.FindIndex(field => string.Compare(field.Field, sFieldName, true) == 0);
        }

        /// <summary>
        /// The field of a column; null when there is none.
        /// </summary>
        public DornenoField FindField(string sFieldName)
        {
            int iIndex = IndexOf(sFieldName);
            return iIndex < 0 ? null : m_lstFields[iIndex];
        }

        /// <summary>
        /// The field of a column; bIncludeHidden finds fields that the form does not show too.
        /// </summary>
        public DornenoField this[string sFieldName, bool bIncludeHidden]
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// The field that shows a level of a table.
        /// </summary>
        public DornenoField GetFieldFromTableKey(string sTableKey, int iTableLevel = 0)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The fields whose default value is the given macro, for example "DATE(PROCESSED)".
        /// </summary>
        public List<DornenoField> GetMacroFields(string sMacro)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// The fields that show a lower level of a table, with the columns TABLEKEY and the level.
        /// </summary>
        public DataView GetDependentTableLevelInfo()
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Enumerates the <see cref="DornenoField"/>s.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_lstFields.GetEnumerator();
        }
    }
}
