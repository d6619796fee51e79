using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item, with the items below it, as XML, and back. The XML is
    /// &lt;ITEMS&gt;&lt;ITEM&gt;&lt;ITEM_KEY&gt;...&lt;/ITEM_KEY&gt;&lt;ITEMTYPE_KEY&gt;...&lt;/ITEMTYPE_KEY&gt;...&lt;/ITEM&gt;
    /// ... &lt;ITEMREL&gt;&lt;ITEMREL_KEY&gt;...&lt;/ITEMREL_KEY&gt;&lt;PARENT_KEY&gt;...&lt;/PARENT_KEY&gt;...&lt;/ITEMREL&gt;&lt;/ITEMS&gt;:
    /// an element per ITEM row and per ITEMREL row with an element per column that has a value
    /// (dates as yyyy-MM-dd HH:mm:ss, numbers with a '.').
    /// </summary>
    public class XmlExport
    {
        /// <summary>
        /// What an export holds.
        /// </summary>
        [Flags]
        public enum ExportObjects
        {
            /// <summary>The fields of the item.</summary>
            Content = 1,
            /// <summary>The relations of the item.</summary>
            Xrefs = 2,
            /// <summary>The files of the item.</summary>
            BinaryData = 4
        }

        private const string C_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        private IDornenoItem m_diItem;

        /// <summary>
        /// Creates the export of an item.
        /// </summary>
        public XmlExport(IDornenoItem diItem)
        {
            m_diItem = diItem;
        }

        /// <summary>
        /// The item as XML: with Content its ITEM row; with Xrefs its relations to the items
        /// below it (not deleted) and the rows of those items, and so on below them. The files of
        /// BLOB items stay in the file store (BinaryData adds nothing to their rows).
        /// </summary>
        public string Export(ExportObjects eExportObjects)
        {
            XmlDocument xdExport = new XmlDocument();
            xdExport.AppendChild(xdExport.CreateElement("ITEMS"));
            try
            {
                App app = m_diItem.Application;
                if ((eExportObjects & ExportObjects.Content) != 0 && m_diItem.ItemDataRow != null)
                {
                    AppendRow(xdExport, "ITEM", m_diItem.ItemDataRow);
                }
                if ((eExportObjects & ExportObjects.Xrefs) != 0)
                {
                    List<string> lstDone = new List<string> { m_diItem.ItemKey };
                    Queue<string> qParents = new Queue<string>();
                    qParents.Enqueue(m_diItem.ItemKey);
                    while (qParents.Count > 0)
                    {
                        DataTable dtRels = app.DataConn.GetDataTable("SELECT * FROM ITEMREL WHERE PARENT_KEY=@parent"
                            + " AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE", DornenoApp.Db.Index.ItemRelationParentKey, "ITEMREL", "@parent", qParents.Dequeue());
                        foreach (DataRow drRel in dtRels.Rows)
                        {
                            AppendRow(xdExport, "ITEMREL", drRel);
                            string sChildKey = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_KEY"]);
                            if (!lstDone.Contains(sChildKey))
                            {
                                lstDone.Add(sChildKey);
                                DataRow drChild = app.DataConn.SqlFirstRow("SELECT * FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.ITEM_PRIMKEY_IX, "@key", sChildKey);
                                if (drChild != null)
                                {
                                    AppendRow(xdExport, "ITEM", drChild);
                                    qParents.Enqueue(sChildKey);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return xdExport.OuterXml;
        }

        /// <summary>
        /// Imports the items and relations of XML as <see cref="Export"/> writes it: an item or a
        /// relation whose key is there already is kept as it is, the others are stored.
        /// </summary>
        /// <returns>The number of items of the XML that are there after the import; 0 when
        /// none could be imported.</returns>
        public int Import(XmlDocument xmlDoc)
        {
            int iCount = 0;
            try
            {
                App app = m_diItem.Application;
                if (xmlDoc == null || xmlDoc.DocumentElement == null)
                {
                    return 0;
                }
                XmlNodeList xnlItems = xmlDoc.DocumentElement.Name == "ITEM" ? xmlDoc.SelectNodes("/ITEM") : xmlDoc.DocumentElement.SelectNodes("ITEM");
                foreach (XmlNode xnItem in xnlItems)
                {
                    if (ImportRow(app, "ITEM", "ITEM_KEY", xnItem))
                    {
                        iCount++;
                    }
                }
                foreach (XmlNode xnRel in xmlDoc.DocumentElement.SelectNodes("ITEMREL"))
                {
                    ImportRow(app, "ITEMREL", "ITEMREL_KEY", xnRel);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return iCount;
        }

        /// <summary>
        /// Adds a row as an element with an element per column that has a value.
        /// </summary>
        private static void AppendRow(XmlDocument xdExport, string sElement, DataRow dr)
        {
            XmlElement xeRow = xdExport.CreateElement(sElement);
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dr.IsNull(dc))
                {
                    continue;
                }
                object oValue = dr[dc];
                string sValue = oValue is DateTime ? ((DateTime)oValue).ToString(C_DATE_FORMAT, CultureInfo.InvariantCulture) : Convert.ToString(oValue, CultureInfo.InvariantCulture);
                xeRow.AppendChild(xdExport.CreateElement(dc.ColumnName)).InnerText = sValue;
            }
            xdExport.DocumentElement.AppendChild(xeRow);
        }

        /// <summary>
        /// Stores the row of an element in a table unless its key is there already.
        /// </summary>
        /// <returns>True when the row is there after the import.</returns>
        private static bool ImportRow(App app, string sTable, string sKeyColumn, XmlNode xnRow)
        {
            XmlNode xnKey = xnRow.SelectSingleNode(sKeyColumn);
            string sKey = xnKey == null ? string.Empty : xnKey.InnerText.Trim();
            if (sKey.Length == 0)
            {
                return false;
            }
            if (app.DataConn.SqlFirstNum("SELECT COUNT(*) FROM " + sTable + " WHERE " + sKeyColumn + "=@key", DornenoApp.Db.Index.A1_IX, "@key", sKey) > 0)
            {
                return true;
            }
            DataTable dtSchema = app.DataConn.GetDataTable("SELECT * FROM " + sTable + " WHERE 1=0", DornenoApp.Db.Index.A1_IX, sTable);
            List<string> lstColumns = new List<string>();
            List<string> lstValues = new List<string>();
            List<object> lstParameters = new List<object>();
            foreach (XmlNode xnColumn in xnRow.ChildNodes)
            {
                if (xnColumn.NodeType != XmlNodeType.Element || !dtSchema.Columns.Contains(xnColumn.Name))
                {
                    continue;
                }
                DataColumn dc = dtSchema.Columns[xnColumn.Name];
                object oValue = xnColumn.InnerText;
                if (dc.DataType == typeof(DateTime))
                {
                    oValue = DateTime.ParseExact(xnColumn.InnerText, C_DATE_FORMAT, CultureInfo.InvariantCulture);
                }
                else if (dc.DataType != typeof(string))
                {
                    oValue = double.Parse(xnColumn.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                lstColumns.Add("`" + dc.ColumnName + "`");
                string sName = "@v" + lstValues.Count;
                lstValues.Add(sName);
                lstParameters.Add(sName);
                lstParameters.Add(oValue);
            }
            app.DataConn.SqlExec("INSERT INTO " + sTable + " (" + string.Join(", ", lstColumns) + ") VALUES (" + string.Join(", ", lstValues) + ")", DornenoApp.Db.Index.A1_IX, lstParameters.ToArray());
            return true;
        }
    }
}
