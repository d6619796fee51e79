using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Merges the field values of items into the merge fields of a template: a text file (HTML,
    /// RTF or plain text) in which %FIELD% stands for a column of the item (%SUBJECT1%, %MEMO% for
    /// its memo text) and %BEGIN:TYPE%...%END:TYPE% is a block that is repeated for each related
    /// item of that type (of the selected role), its %FIELD% the fields of that item. A value is
    /// written HTML-encoded in an HTML template and RTF-escaped in an RTF template; a merge field
    /// of no field stays as it is.
    /// </summary>
    public class DornenoMerge
    {
        private static readonly Regex s_rxField = new Regex("%([A-Za-z0-9_]+)%");
        private static readonly Regex s_rxBlock = new Regex("%BEGIN:([A-Za-z0-9_]+)%(.*?)%END:\\1%", RegexOptions.Singleline);

        private DornenoItemTemplate m_diTemplate;
        private List<IDornenoItem> m_lstItems = new List<IDornenoItem>();
        private List<MergeRecord> m_lstRecords = new List<MergeRecord>();
        private string m_sTemplateText;

        /// <summary>
        /// The merge data of an item: its field values and those of its related items by item type.
        /// </summary>
        private class MergeRecord
        {
            public Dictionary<string, string> Fields;
            public Dictionary<string, List<Dictionary<string, string>>> Related = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a merge with a template.
        /// </summary>
        public DornenoMerge(DornenoItemTemplate diTemplate)
        {
            m_diTemplate = diTemplate;
        }

        /// <summary>
        /// Key of the role (the relation type) whose related items are merged; null or empty for
        /// all.
        /// </summary>
        public string SelectedRoleKey { get; set; }

        /// <summary>
        /// Adds an item whose field values are merged.
        /// </summary>
        public void AddItemToMergeData(IDornenoItem diSourceItem)
        {
            m_lstItems.Add(diSourceItem);
        }

        /// <summary>
        /// Builds the merge data: the field values of each item added and of its related items
        /// (those of <see cref="SelectedRoleKey"/> when it is set).
        /// </summary>
        public void CreateMergeFile()
        {
            m_lstRecords.Clear();
            foreach (IDornenoItem diItem in m_lstItems)
            {
                MergeRecord record = new MergeRecord { Fields = FieldValues(diItem) };
                DataSet dsRoles = diItem.GetRoleDataSet();
                string sSelected = string.IsNullOrEmpty(SelectedRoleKey) ? null : "," + diItem.Application.Item.GetSelectedRoleItems(dsRoles, SelectedRoleKey, string.Empty) + ",";
                foreach (DataRow drRole in dsRoles.Tables[0].Rows)
                {
                    string sKey = DornenoGlobal.ConvertNullAndTrim(drRole["ITEM_KEY"]);
                    if (sSelected == null || sSelected.IndexOf("," + sKey + ",", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        IDornenoItem diRelated = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sKey, diItem.Application);
                        if (diRelated != null && diRelated.Exists)
                        {
                            List<Dictionary<string, string>> lstRelated;
                            if (!record.Related.TryGetValue(diRelated.ItemType, out lstRelated))
                            {
                                record.Related[diRelated.ItemType] = lstRelated = new List<Dictionary<string, string>>();
                            }
                            lstRelated.Add(FieldValues(diRelated));
                        }
                    }
                }
                m_lstRecords.Add(record);
            }
        }

        /// <summary>
        /// Reads the template with its blocks (the parts repeated for related items).
        /// </summary>
        public void ParseTemplateBlocks()
        {
            m_sTemplateText = File.ReadAllText(m_diTemplate.TemplateFilePath);
        }

        /// <summary>
        /// Writes the merged document to a file: the template merged with each item added.
        /// </summary>
        public void Merge(string sTargetFileName)
        {
            File.WriteAllText(sTargetFileName, MergedText(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The template merged with each item added.
        /// </summary>
        internal string MergedText()
        {
            StringBuilder sbMerged = new StringBuilder();
            foreach (MergeRecord record in m_lstRecords)
            {
                string sText = s_rxBlock.Replace(m_sTemplateText, m =>
                {
                    StringBuilder sbBlock = new StringBuilder();
                    List<Dictionary<string, string>> lstRelated;
                    if (record.Related.TryGetValue(m.Groups[1].Value, out lstRelated))
                    {
                        foreach (Dictionary<string, string> related in lstRelated)
                        {
                            sbBlock.Append(MergeFields(m.Groups[2].Value, related));
                        }
                    }
                    return sbBlock.ToString();
                });
                sbMerged.Append(MergeFields(sText, record.Fields));
            }
            return sbMerged.ToString();
        }

        /// <summary>
        /// The text with its merge fields replaced by the values of the fields.
        /// </summary>
        private string MergeFields(string sText, Dictionary<string, string> fields)
        {
            string sExtension = Path.GetExtension(m_diTemplate.TemplateFilePath).ToLowerInvariant();
            return s_rxField.Replace(sText, m =>
            {
                string sValue;
                if (!fields.TryGetValue(m.Groups[1].Value, out sValue))
                {
                    return m.Value;
                }
                switch (sExtension)
                {
                    case ".htm":
                    case ".html":
                        return DornenoGlobal.HtmlEncode(sValue);
                    case ".rtf":
                    case ".dot":
                    case ".doc":
                        return RtfEscape(sValue);
                    default:
                        return sValue;
                }
            });
        }

        /// <summary>
        /// The field values of an item as texts, by column name: dates in the user's language,
        /// numbers as numbers, MEMO the memo text.
        /// </summary>
        private static Dictionary<string, string> FieldValues(IDornenoItem diItem)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DataRow dr = diItem.ItemDataRow;
            if (dr == null)
            {
                return fields;
            }
            string sLanguage = diItem.Application.User != null ? diItem.Application.User.Language : diItem.Application.Config.DefaultLanguage;
            foreach (DataColumn dc in dr.Table.Columns)
            {
                object oValue = dr[dc];
                if (string.Compare(dc.ColumnName, "MEMO", true) == 0)
                {
                    fields[dc.ColumnName] = diItem.Memo;
                }
                else if (oValue is DateTime)
                {
                    fields[dc.ColumnName] = DornenoDate.CustomDateFormat((DateTime)oValue, sLanguage, DornenoDate.HasTimePart((DateTime)oValue));
                }
                else if (oValue is double || oValue is decimal || oValue is float)
                {
                    fields[dc.ColumnName] = DornenoGlobal.ConvertNumToStr(oValue);
                }
                else
                {
                    fields[dc.ColumnName] = DornenoGlobal.ConvertNullAndTrim(oValue);
                }
            }
            return fields;
        }

        /// <summary>
        /// A text as RTF: \ { } escaped, other than ASCII as \u, line breaks as \par.
        /// </summary>
        private static string RtfEscape(string sValue)
        {
            StringBuilder sbRtf = new StringBuilder();
            foreach (char c in sValue.Replace("\r\n", "\n"))
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    sbRtf.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    sbRtf.Append("\\par ");
                }
                else if (c > 127)
                {
                    sbRtf.Append("\\u").Append((int)c).Append('?');
                }
                else
                {
                    sbRtf.Append(c);
                }
            }
            return sbRtf.ToString();
        }
    }
}
