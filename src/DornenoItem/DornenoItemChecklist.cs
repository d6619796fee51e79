using System;
using System.Data;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A checklist (CHECKLIST item, SUBJECT1 = name) with its checks: CHECK items below it
    /// (IT_PARENT_KEY = the checklist) in the order of IT_SEQUENCE, each with its text in SUBJECT1,
    /// BOL1 = optional (need not be ticked), TEXT1 = the condition on the main item's ITEM row
    /// (as a &lt;sql&gt; decision writes it) under which the check is ticked automatically.
    /// </summary>
    public class DornenoItemChecklist : DornenoItem
    {
        /// <summary>Item type of the checks of a checklist.</summary>
        public const string C_CHECK_TYPE = "CHECK";

        /// <summary>
        /// Creates the checklist object of a key.
        /// </summary>
        public DornenoItemChecklist(string sChecklistKey, App application)
            : base(sChecklistKey, application)
        {
        }

        /// <summary>
        /// A deleted checklist is read too.
        /// </summary>
        public bool AllowDeleted { get; set; }

        /// <summary>
        /// The checks as the &lt;checklist&gt; XML of a checklist decision:
        /// &lt;checklist key="checklist key" name="SUBJECT1"&gt;&lt;check name="check key"
        /// optional="0|1" sql="condition"&gt;text&lt;/check&gt;...&lt;/checklist&gt;; empty when the
        /// checklist does not exist (or is deleted and <see cref="AllowDeleted"/> is not set).
        /// </summary>
        public string GetChecksAsXml()
        {
            string sXml = string.Empty;
            try
            {
                DataRow drChecklist = Application.DataConn.SqlFirstRow("SELECT ITEM_KEY, SUBJECT1 FROM ITEM WHERE ITEM_KEY=@key"
                    + (AllowDeleted ? string.Empty : " AND ITEM_DELETED IS NULL"), DornenoApp.Db.Index.A1_IX, "@key", ItemKey ?? string.Empty);
                if (drChecklist != null)
                {
                    XmlDocument xdChecklist = new XmlDocument();
                    XmlElement xeChecklist = xdChecklist.CreateElement("checklist");
                    xdChecklist.AppendChild(xeChecklist);
                    xeChecklist.SetAttribute("key", DornenoGlobal.ConvertNullAndTrim(drChecklist["ITEM_KEY"]));
                    xeChecklist.SetAttribute("name", DornenoGlobal.ConvertNullAndTrim(drChecklist["SUBJECT1"]));
                    DataTable dtChecks = Application.DataConn.GetDataTable("SELECT ITEM_KEY, SUBJECT1, BOL1, TEXT1 FROM ITEM WHERE IT_PARENT_KEY=@parent"
                        + " AND ITEMTYPE_KEY='" + C_CHECK_TYPE + "' AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE, ITEM_KEY", DornenoApp.Db.Index.ItemITParentKeyNumeric, "ITEM", "@parent", ItemKey);
                    foreach (DataRow drCheck in dtChecks.Rows)
                    {
                        XmlElement xeCheck = xdChecklist.CreateElement("check");
                        xeCheck.SetAttribute("name", DornenoGlobal.ConvertNullAndTrim(drCheck["ITEM_KEY"]));
                        xeCheck.SetAttribute("optional", DornenoGlobal.ConvertNullToBool(drCheck["BOL1"]) ? "1" : "0");
                        string sCondition = DornenoGlobal.ConvertNullAndTrim(drCheck["TEXT1"]);
                        if (sCondition.Length > 0)
                        {
                            xeCheck.SetAttribute("sql", sCondition);
                        }
                        xeCheck.InnerText = DornenoGlobal.ConvertNullAndTrim(drCheck["SUBJECT1"]);
                        xeChecklist.AppendChild(xeCheck);
                    }
                    sXml = xdChecklist.OuterXml;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            return sXml;
        }
    }
}
