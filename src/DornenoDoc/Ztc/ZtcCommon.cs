using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc.Ztc
{
    /// <summary>
    /// What the ZTC says of an item: its case type.
    /// </summary>
    public class ZtcCaseTypeInfo
    {
        /// <summary>
        /// The case type.
        /// </summary>
        public CaseType CaseType { get; set; }
    }

    /// <summary>
    /// Access to the ZTC (case type catalogue), kept as items. A case type is a CASETYPE item, the
    /// metadata item of the books of its cases (the book's TEXT4 holds its key) and the case type
    /// of its workflow (the workflow's TITLE holds its key): TEXT1 = description, COMPANY =
    /// customer name, BOL1 = extensible, BOL2 = skip workflow, NUM3 = days a case is extended by,
    /// TEXT2 = key of its workflow, DEPARTMENT = organisational unit id.
    /// Below it (IT_PARENT_KEY), in IT_SEQUENCE order: its statuses, CASETYPESTATUS items with
    /// the columns of a status table value (TEXT1 = description, BOL2 = inform the initiator,
    /// DEPARTMENT = handling role id, URL = handle action, SURNAME = rejection to); its results,
    /// CASETYPERESULT items (TEXT1 = description); its document types, CASETYPEDOCUMENT items
    /// (TEXT1 = description, TEXT2 = generic description).
    /// </summary>
    public static class ZtcCommon
    {
        /// <summary>Item type of a case type.</summary>
        public const string C_CASETYPE = "CASETYPE";

        /// <summary>Item type of a status of a case type.</summary>
        public const string C_CASETYPESTATUS = "CASETYPESTATUS";

        /// <summary>Item type of a result of a case type.</summary>
        public const string C_CASETYPERESULT = "CASETYPERESULT";

        /// <summary>Item type of a document type of a case type.</summary>
        public const string C_CASETYPEDOCUMENT = "CASETYPEDOCUMENT";

        /// <summary>
        /// The tables of the ZTC data set (by name) with the item type of their rows and the
        /// column of ITEM that holds each of their columns.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> s_ZtcTables = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase)
        {
            { "casetype", new KeyValuePair<string, Dictionary<string, string>>(C_CASETYPE, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "casetypeid", "ITEM_KEY" }, { "description", "TEXT1" }, { "customername", "COMPANY" }, { "workflowitemkey", "TEXT2" }, { "organizationalunitid", "DEPARTMENT" } }) },
            { "casetypestatus", new KeyValuePair<string, Dictionary<string, string>>(C_CASETYPESTATUS, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "statusid", "ITEM_KEY" }, { "casetypeid", "IT_PARENT_KEY" }, { "description", "TEXT1" }, { "handlingroleid", "DEPARTMENT" }, { "handleaction", "URL" }, { "rejectionto", "SURNAME" } }) },
            { "casetyperesult", new KeyValuePair<string, Dictionary<string, string>>(C_CASETYPERESULT, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "casetypeid", "IT_PARENT_KEY" }, { "description", "TEXT1" } }) },
            { "casetypedocument", new KeyValuePair<string, Dictionary<string, string>>(C_CASETYPEDOCUMENT, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { "casetypeid", "IT_PARENT_KEY" }, { "description", "TEXT1" }, { "genericdescription", "TEXT2" } }) }
        };

        /// <summary>
        /// The case type information of the metadata item of a book, or of an item; null when
        /// it has no case type. A CASETYPE item is the case type itself; an activity has the case
        /// type of its workflow (the TITLE of the workflow); any other item the case type that is
        /// the metadata item of its book.
        /// </summary>
        public static ZtcCaseTypeInfo GetZtcCaseTypeInfo(IDornenoItem diMetaDataItem)
        {
            if (diMetaDataItem == null || diMetaDataItem.Application == null)
            {
                return null;
            }
            App app = diMetaDataItem.Application;
            string sCaseTypeKey = string.Empty;
            if (string.Compare(diMetaDataItem.ItemType, C_CASETYPE, true) == 0)
            {
                sCaseTypeKey = diMetaDataItem.ItemKey;
            }
            else if (diMetaDataItem is IDornenoItemWFLinkInstance)
            {
                IDornenoItemWFLink diLink = ((IDornenoItemWFLinkInstance)diMetaDataItem).WorkflowLink;
                if (diLink != null && diLink.Workflow != null && !string.IsNullOrEmpty(diLink.Workflow.ItemKey))
                {
                    sCaseTypeKey = app.DataConn.SqlFirstString("SELECT C.ITEM_KEY FROM ITEM W, ITEM C WHERE W.ITEM_KEY=@key"
                        + " AND C.ITEM_KEY=W.TITLE AND C.ITEMTYPE_KEY=@type AND C.ITEM_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@key", diLink.Workflow.ItemKey, "@type", C_CASETYPE);
                }
            }
            else
            {
                string sBookKey = diMetaDataItem.ContainerItemKey;
                if (!string.IsNullOrEmpty(sBookKey))
                {
                    sCaseTypeKey = app.DataConn.SqlFirstString("SELECT C.ITEM_KEY FROM ITEM B, ITEM C WHERE B.ITEM_KEY=@key"
                        + " AND C.ITEM_KEY=B.TEXT4 AND C.ITEMTYPE_KEY=@type AND C.ITEM_DELETED IS NULL", DornenoApp.Db.Index.A1_IX, "@key", sBookKey, "@type", C_CASETYPE);
                }
            }
            return sCaseTypeKey.Length > 0 ? ReadCaseType(app, sCaseTypeKey) : null;
        }

        /// <summary>
        /// True when a row of a table of the ZTC data set (casetype, casetypestatus,
        /// casetyperesult, casetypedocument) has the value in the column, for the case types of
        /// the organisational unit (all when empty); bIgnoreCase compares without regard to case.
        /// </summary>
        public static bool MappedInZtcDataSet(App app, string sTableName, string sColumnName, string sValue, string sOrganizationalUnitId, bool bIgnoreCase)
        {
            KeyValuePair<string, Dictionary<string, string>> table;
            string sColumn;
            if (string.IsNullOrEmpty(sTableName) || string.IsNullOrEmpty(sColumnName) || !s_ZtcTables.TryGetValue(sTableName, out table) || !table.Value.TryGetValue(sColumnName, out sColumn))
            {
                return false;
            }
            string sQuery = "SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY=@type AND ITEM_DELETED IS NULL AND "
                + (bIgnoreCase ? "UPPER(" + sColumn + ")=UPPER(@value)" : sColumn + "=BINARY @value");
            if (!string.IsNullOrEmpty(sOrganizationalUnitId))
            {
                sQuery += string.Compare(table.Key, C_CASETYPE, true) == 0
                    ? " AND DEPARTMENT=@unit"
                    : " AND IT_PARENT_KEY IN (SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY=@casetype AND DEPARTMENT=@unit)";
            }
            return app.DataConn.SqlFirstNum(sQuery, DornenoApp.Db.Index.A1_IX, "@type", table.Key, "@value", sValue, "@unit", sOrganizationalUnitId, "@casetype", C_CASETYPE) > 0;
        }

        /// <summary>
        /// The case type of a CASETYPE item with its statuses, results and document types.
        /// </summary>
        private static ZtcCaseTypeInfo ReadCaseType(App app, string sCaseTypeKey)
        {
            DataRow drCaseType = app.DataConn.SqlFirstRow("SELECT COMPANY, BOL1, BOL2 FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sCaseTypeKey);
            if (drCaseType == null)
            {
                return null;
            }
            CaseType caseType = new CaseType();
            caseType.CustomerName = DornenoGlobal.ConvertNullAndTrim(drCaseType["COMPANY"]);
            caseType.Extensible = DornenoGlobal.ConvertNullToBool(drCaseType["BOL1"]);
            caseType.SkipWorkflow = DornenoGlobal.ConvertNullToBool(drCaseType["BOL2"]);

            List<CaseTypeStatus> lstStatusses = new List<CaseTypeStatus>();
            List<string> lstResults = new List<string>();
            List<CaseTypeDocument> lstDocuments = new List<CaseTypeDocument>();
            DataTable dtChildren = app.DataConn.GetDataTable("SELECT ITEM_KEY, ITEMTYPE_KEY, TEXT1, TEXT2, BOL2, DEPARTMENT, URL, SURNAME FROM ITEM WHERE IT_PARENT_KEY=@parent"
                + " AND ITEMTYPE_KEY IN (@status, @result, @document)"
                + " AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE, ITEM_KEY", DornenoApp.Db.Index.A1_IX, "ITEM",
                "@parent", sCaseTypeKey, "@status", C_CASETYPESTATUS, "@result", C_CASETYPERESULT, "@document", C_CASETYPEDOCUMENT);
            foreach (DataRow dr in dtChildren.Rows)
            {
                string sItemType = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"]).ToUpperInvariant();
                string sDescription = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]);
                if (sItemType == C_CASETYPESTATUS)
                {
                    CaseTypeStatus status = new CaseTypeStatus();
                    status.StatusId = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                    status.Description = sDescription;
                    status.Sequence = lstStatusses.Count;
                    status.InformInitiator = DornenoGlobal.ConvertNullToBool(dr["BOL2"]);
                    status.HandlingRoleId = DornenoGlobal.ConvertNullAndTrim(dr["DEPARTMENT"]);
                    status.HandleAction = DornenoGlobal.ConvertNullAndTrim(dr["URL"]);
                    status.RejectionTo = DornenoGlobal.ConvertNullAndTrim(dr["SURNAME"]);
                    lstStatusses.Add(status);
                }
                else if (sItemType == C_CASETYPERESULT)
                {
                    lstResults.Add(sDescription);
                }
                else
                {
                    CaseTypeDocument document = new CaseTypeDocument();
                    document.CaseTypeDocumentData = new CaseTypeDocumentData();
                    document.CaseTypeDocumentData.Description = sDescription;
                    document.CaseTypeDocumentData.GenericDescription = DornenoGlobal.ConvertNullAndTrim(dr["TEXT2"]);
                    lstDocuments.Add(document);
                }
            }
            // A case type without statuses or results has none (null): the callers test that.
            if (lstStatusses.Count > 0)
            {
                caseType.CaseTypeStatusses = new CaseTypeStatusses();
                caseType.CaseTypeStatusses.Statusses = lstStatusses.ToArray();
            }
            if (lstResults.Count > 0)
            {
                caseType.CaseTypeResults = new CaseTypeResults();
                caseType.CaseTypeResults.Results = lstResults.ToArray();
            }
            caseType.CaseTypeDocuments = new CaseTypeDocuments();
            caseType.CaseTypeDocuments.CaseTypeDocument = lstDocuments.ToArray();

            ZtcCaseTypeInfo info = new ZtcCaseTypeInfo();
            info.CaseType = caseType;
            return info;
        }
    }
}
