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
            get
            {
                DornenoField field = FindField(sFieldName);
                return field != null && (bIncludeHidden || field.ShowInForm) ? field : null;
            }
        }

        /// <summary>
        /// The first field that shows a level (TableLevel) of a table; null when there is none.
        /// </summary>
        public DornenoField GetFieldFromTableKey(string sTableKey, int iTableLevel = 0)
        {
            return m_lstFields.Find(field => string.Compare(field.TableKey, sTableKey, true) == 0 && field.TableLevel == iTableLevel);
        }

        /// <summary>
        /// The fields whose default value is the given macro, for example "DATE(PROCESSED)".
        /// </summary>
        public List<DornenoField> GetMacroFields(string sMacro)
        {
            string sWanted = (sMacro ?? string.Empty).Trim().TrimStart('=').Replace(" ", string.Empty);
            return m_lstFields.FindAll(field => field.DefaultIsMacro && string.Compare((field.DefaultValue ?? string.Empty).Trim().TrimStart('=').Replace(" ", string.Empty), sWanted, true) == 0);
        }

        /// <summary>
        /// The fields that show a lower level of a table: a row per field with TABLEKEY, its
        /// TABLELEVEL, its FIELD and DEPENDENT_FIELD, the field that shows the level above (of
        /// the same table).
        /// </summary>
        public DataView GetDependentTableLevelInfo()
        {
            DataTable dtLevels = new DataTable("DEPENDENTTABLELEVELS");
            dtLevels.Columns.Add("TABLEKEY", typeof(string));
            dtLevels.Columns.Add("TABLELEVEL", typeof(int));
            dtLevels.Columns.Add("FIELD", typeof(string));
            dtLevels.Columns.Add("DEPENDENT_FIELD", typeof(string));
            foreach (DornenoField field in m_lstFields)
            {
                if (!string.IsNullOrEmpty(field.TableKey))
                {
                    DornenoField fieldAbove = GetFieldFromTableKey(field.TableKey, field.TableLevel - 1);
                    if (fieldAbove != null)
                    {
                        dtLevels.Rows.Add(field.TableKey, field.TableLevel, field.Field, fieldAbove.Field);
                    }
                }
            }
            return dtLevels.DefaultView;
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
