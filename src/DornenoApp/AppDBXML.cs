using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// XML queries on the items of an application: the data of an item as the XML document
    /// &lt;ITEM&gt;&lt;COLUMN&gt;value&lt;/COLUMN&gt;...&lt;/ITEM&gt; of its ITEM row (the columns with
    /// a value; dates as yyyy-MM-ddTHH:mm:ss, numbers with a point).
    /// </summary>
    public class AppDBXML : IAppDBXML
    {
        private App m_App;

        /// <summary>
        /// Creates the XML queries of an application.
        /// </summary>
        public AppDBXML(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// The keys (comma separated) of the items of a parent (any parent when empty) and type
        /// that meet the SQL filter and whose data XML meets the XPath: it selects a node, or
        /// gives true, a number other than 0 or a text that is not empty. The schema (sXSDKey)
        /// is not needed for the data XML of the row.
        /// </summary>
        public string GetItemKeysFromXpath(string sParentKey, string sItemType, string sFilter, string sXSDKey, string sInputXML)
        {
            string sKeys = string.Empty;
            try
            {
                string sQuery = "SELECT * FROM ITEM WHERE ITEMTYPE_KEY=@type AND ITEM_DELETED IS NULL";
                if (!string.IsNullOrEmpty(sParentKey))
                {
                    sQuery += " AND IT_PARENT_KEY=@parent";
                }
                if (!string.IsNullOrEmpty(sFilter))
                {
                    sQuery += " AND (" + sFilter + ")";
                }
                XPathExpression xpExpression = XPathExpression.Compile(sInputXML);
                foreach (DataRow drItem in m_App.DataConn.GetDataTable(sQuery, Db.Index.XREF_ITEMTYPE, "ITEM", "@type", sItemType, "@parent", sParentKey).Rows)
                {
                    if (Complies(ItemDataXml(drItem).CreateNavigator().Evaluate(xpExpression)))
                    {
                        DornenoGlobal.AddStringToList(ref sKeys, DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]), ",");
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sKeys;
        }

        /// <summary>
        /// The data XML of an ITEM row.
        /// </summary>
        private static XmlDocument ItemDataXml(DataRow drItem)
        {
            XmlDocument xdItem = new XmlDocument();
            XmlElement xeItem = xdItem.CreateElement("ITEM");
            xdItem.AppendChild(xeItem);
            foreach (DataColumn dc in drItem.Table.Columns)
            {
                object oValue = drItem[dc];
                if (oValue == null || oValue == DBNull.Value)
                {
                    continue;
                }
                string sValue;
                if (oValue is DateTime)
                {
                    sValue = ((DateTime)oValue).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                }
                else
                {
                    sValue = Convert.ToString(oValue, CultureInfo.InvariantCulture).Trim();
                }
                XmlElement xeColumn = xdItem.CreateElement(dc.ColumnName.ToUpperInvariant());
                xeColumn.InnerText = sValue;
                xeItem.AppendChild(xeColumn);
            }
            return xdItem;
        }

        /// <summary>
        /// True for the result of an XPath that holds.
        /// </summary>
        private static bool Complies(object oResult)
        {
            if (oResult is bool)
            {
                return (bool)oResult;
            }
            if (oResult is double)
            {
                return (double)oResult != 0 && !double.IsNaN((double)oResult);
            }
            if (oResult is string)
            {
                return ((string)oResult).Length > 0;
            }
            XPathNodeIterator xpiNodes = oResult as XPathNodeIterator;
            return xpiNodes != null && xpiNodes.MoveNext();
        }
    }
}
