/*
 * Gives an application item services over the ITEM and ITEMREL tables: reading and writing single
 * fields by key, checks for items and relations, action and user lookups, activity memo lines, and
 * an XML memo kept in the MEMO column. Relation queries start from a fixed base and add optional "
 * AND column=@name" clauses through RelCondition and ChildrenFromWhere. Those helpers push name
 * and value pairs onto the same parameter list, so the SQL text and the parameter array grow
 * together. Memo access reads through ReadMemoDocument, which always yields a document with the
 * memo root, and writes through WriteMemoDocument, which also sets a new ITEM_TIMESTAMP.
 * GetMemoDataFromXml caches node text in the application's expiring cache against a caller-given
 * timestamp, and SetMemoDataInXml removes that entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoApp.Item;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The item services of an application over ITEM and ITEMREL.
    /// </summary>
    public class AppItem : IAppItem
    {
        /// <summary>The activity statuses as MARK stores them (Dutch).</summary>
        private static readonly string[] s_asActivityStatuses = { "Actief", "Wacht", "Afgehandeld", "Doorgestuurd" };

        /// <summary>The languages the strings file holds.</summary>
        private static readonly string[] s_asLanguages = { "EN", "NL" };

        /// <summary>Element of the XML memo that holds the path of an activity (MemoNode.Path).</summary>
        public const string C_PATH_NODE = "PATH";

        /// <summary>Root element of the XML data that <see cref="AppendXmlDataInToMemo"/> adds to.</summary>
        public const string C_XMLDATA_ROOT = "xmldata";

        /// <summary>Prefix of the cache keys of the memo nodes read with a timestamp.</summary>
        private const string C_MEMONODE_CACHE_PREFIX = "MEMONODE_";

        /// <summary>
        /// Application whose DataConn, Cache, User, Config, WorkFlow and string loading most
        /// members rely on; it is set once in the constructor.
        /// </summary>
        private App m_App;

        /// <summary>
        /// Creates the item services of an application.
        /// </summary>
        public AppItem(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string RootItemTypes
        {
            get
            {
                string sItemTypes = string.Empty;
                try
                {
                    // Gets the distinct parent types that RELTYPE allows above a WORKFLOWINSTANCE,
                    // sorted by name.
                    DataTable dt = m_App.DataConn.GetDataTable("SELECT DISTINCT PARENT_TYPE FROM RELTYPE WHERE CHILD_TYPE='WORKFLOWINSTANCE' ORDER BY PARENT_TYPE", Index.RelTypeParentType, "RELTYPE");
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Each type is prefixed with "|", so types A and B build "|A|B".
                        sItemTypes += "|" + DornenoGlobal.ConvertNullAndTrim(dr["PARENT_TYPE"]);
                    }
                    // The closing "|" is added only when at least one row came back, giving
                    // "|A|B|" so that every type, first and last included, can be matched as
                    // "|TYPE|"; no rows give the empty string.
                    if (sItemTypes.Length > 0)
                    {
                        sItemTypes += "|";
                    }
                }
                catch (Exception e)
                {
                    // A failure is only traced, and the property returns whatever was built before
                    // it, possibly empty.
                    Trace.WriteLine(e);
                }
                return sItemTypes;
            }
        }

        /// <inheritdoc/>
        public string GetItemType(string sItemKey)
        {
            return QueryField("ITEMTYPE_KEY", sItemKey);
        }

        /// <inheritdoc/>
        public string GetItemType2(string sItemKey)
        {
            return QueryField("ITEMTYPE_KEY2", sItemKey);
        }

        /// <inheritdoc/>
        public string GetItemParent(string sItemKey)
        {
            return QueryField("IT_PARENT_KEY", sItemKey);
        }

        /// <inheritdoc/>
        public string QueryField(string sField, string sItemKey)
        {
            // Maps FUNCTION or DFUNCTION to the column name of the current database before the
            // name goes into the SQL text; other field names pass unchanged.
            FunctionDFunction(ref sField);
            // The field name is placed in the statement text while the key is a parameter; a null
            // key is queried as an empty string.
            return m_App.DataConn.SqlFirstString("SELECT " + sField + " FROM ITEM WHERE ITEM_KEY=@key", Index.ITEM_PRIMKEY_IX, "@key", sItemKey ?? string.Empty);
        }

        /// <inheritdoc/>
        public int QueryNumericField(string sField, string sItemKey)
        {
            FunctionDFunction(ref sField);
            return m_App.DataConn.SqlFirstNum("SELECT " + sField + " FROM ITEM WHERE ITEM_KEY=@key", Index.ITEM_PRIMKEY_IX, "@key", sItemKey ?? string.Empty);
        }

        /// <inheritdoc/>
        public void UpdateItemField(string sItemKey, string sField, string sValue)
        {
            FunctionDFunction(ref sField);
            // A null or empty value is stored as a database null rather than an empty string, so
            // clearing a field writes null.
            m_App.DataConn.SqlExec("UPDATE ITEM SET " + sField + "=@value WHERE ITEM_KEY=@key", Index.ITEM_PRIMKEY_IX,
                "@value", string.IsNullOrEmpty(sValue) ? null : sValue, "@key", sItemKey ?? string.Empty);
        }

        /// <inheritdoc/>
        public bool ItemExists(string sItemKey, bool bIncludeDeleted)
        {
            string sQuery = "SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY=@key";
            // Without bIncludeDeleted, rows with ITEM_DELETED set are not counted, so a deleted
            // item reports false.
            if (!bIncludeDeleted)
            {
                sQuery += " AND ITEM_DELETED IS NULL";
            }
            return m_App.DataConn.SqlFirstNum(sQuery, Index.ITEM_PRIMKEY_IX, "@key", sItemKey ?? string.Empty) > 0;
        }

        /// <inheritdoc/>
        public IDornenoItem CreateItem(string sParentKey, string sItemType)
        {
            // The item object is picked by type; when none comes back for the type, the method
            // returns null and nothing is created.
            IDornenoItem diItem = DornenoItem.DornenoItem.GetIDornenoItemFromType(sItemType);
            if (diItem != null)
            {
                diItem.Application = m_App;
                // When NewItem fails the caller gets null rather than the object that could not be
                // set up.
                if (!diItem.NewItem(sParentKey, sItemType))
                {
                    diItem = null;
                }
            }
            return diItem;
        }

        /// <inheritdoc/>
        public IDornenoItem InstantiateLinkInstanceObject(string sLinkInstanceKey, int iLinkType)
        {
            // The integer is cast to WorkFlow.LinkType to pick the instance class; the object only
            // gets the application and key here, and nothing is read for it.
            IDornenoItemWFLinkInstance wfLinkInstance = WorkFlow.GetLinkInstanceFromLinkType((WorkFlow.LinkType)iLinkType);
            if (wfLinkInstance != null)
            {
                wfLinkInstance.Application = m_App;
                wfLinkInstance.ItemKey = sLinkInstanceKey;
            }
            return wfLinkInstance;
        }

        /// <inheritdoc/>
        public bool ItemRelExists(string sParentKey, string sChildKey, string sParentType = null, string sChildType = null, string sRelType = null)
        {
            // Parameters start with the parent and child pairs, and each optional filter that has
            // a value appends its own pair, in the same order as its clause.
            List<object> lstParameters = new List<object> { "@parent", sParentKey ?? string.Empty, "@child", sChildKey ?? string.Empty };
            string sQuery = "SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY=@parent AND CHILD_KEY=@child AND ITEMREL_DELETED IS NULL"
                + RelCondition("PARENT_TYPE", "@parenttype", sParentType, lstParameters) + RelCondition("CHILD_TYPE", "@childtype", sChildType, lstParameters)
                + RelCondition("RELTYPE_KEY", "@reltype", sRelType, lstParameters);
            return m_App.DataConn.SqlFirstNum(sQuery, Index.ItemRelationParentKey, lstParameters.ToArray()) > 0;
        }

        /// <inheritdoc/>
        public bool HasRelItems(string sItemKey, string sRelItemType, bool bChildren, string sRelType)
        {
            List<object> lstParameters = new List<object> { "@key", sItemKey ?? string.Empty };
            // bChildren picks the direction: true matches rows where the item is the parent and
            // filters on CHILD_TYPE, false matches rows where it is the child and filters on
            // PARENT_TYPE; the index hint below follows the same choice.
            string sQuery = "SELECT COUNT(*) FROM ITEMREL WHERE " + (bChildren ? "PARENT_KEY=@key" : "CHILD_KEY=@key")
                + " AND ITEMREL_DELETED IS NULL" + RelCondition(bChildren ? "CHILD_TYPE" : "PARENT_TYPE", "@type", sRelItemType, lstParameters) + RelCondition("RELTYPE_KEY", "@reltype", sRelType, lstParameters);
            return m_App.DataConn.SqlFirstNum(sQuery, bChildren ? Index.ItemRelationParentKey : Index.ItemRelationChildKey, lstParameters.ToArray()) > 0;
        }

        /// <inheritdoc/>
        public string GetRelParentKey(string sChildKey, string sParentType, string sRelType)
        {
            List<object> lstParameters = new List<object> { "@child", sChildKey ?? string.Empty };
            // When the child has several matching parents, ORDER BY SEQUENCE makes the one with
            // the lowest sequence the answer.
            string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=@child"
                + " AND ITEMREL_DELETED IS NULL" + RelCondition("PARENT_TYPE", "@parenttype", sParentType, lstParameters) + RelCondition("RELTYPE_KEY", "@reltype", sRelType, lstParameters) + " ORDER BY SEQUENCE";
            return m_App.DataConn.SqlFirstString(sQuery, Index.ItemRelationChildKey, lstParameters.ToArray());
        }

        /// <inheritdoc/>
        public string GetRelType(string sParentType, string sChildType)
        {
            return DornenoItem.DornenoItem.GetRelType(m_App, sParentType, sChildType);
        }

        /// <inheritdoc/>
        public string FindChildItem(string sParentKey, string sChildType, string sRelType, bool bIncludeDeleted)
        {
            List<object> lstParameters = new List<object>();
            // Builds the parameters inside ChildrenFromWhere; when several children match, the one
            // with the lowest sequence is returned.
            return m_App.DataConn.SqlFirstString("SELECT R.CHILD_KEY" + ChildrenFromWhere(sParentKey, sChildType, sRelType, bIncludeDeleted, lstParameters) + " ORDER BY R.SEQUENCE", Index.ItemRelationParentKey, lstParameters.ToArray());
        }

        /// <inheritdoc/>
        public int CountChildren(string sParentKey, string sChildType, string sRelType, string sFilter = null, bool bIncludeDeleted = false)
        {
            List<object> lstParameters = new List<object>();
            string sQuery = "SELECT COUNT(*)" + ChildrenFromWhere(sParentKey, sChildType, sRelType, bIncludeDeleted, lstParameters);
            if (!string.IsNullOrEmpty(sFilter))
            {
                // sFilter is added as raw SQL in parentheses after the other conditions, so it can
                // use the aliases R (ITEMREL) and I (ITEM) that ChildrenFromWhere sets up.
                sQuery += " AND (" + sFilter + ")";
            }
            return m_App.DataConn.SqlFirstNum(sQuery, Index.ItemRelationParentKey, lstParameters.ToArray());
        }

        /// <summary>
        /// Keys (a comma list) of the items that have the role (a relation type) in the role
        /// data set of an item (<see cref="DornenoItem.DornenoItem.GetRoleDataSet"/>), of the
        /// item type when one is given.
        /// </summary>
        public string GetSelectedRoleItems(DataSet dsRoles, string sRoleKey, string sItemType)
        {
            // Only the first table of the data set is read.
            System.Collections.Generic.List<string> lstKeys = new System.Collections.Generic.List<string>();
            if (dsRoles != null && dsRoles.Tables.Count > 0)
            {
                foreach (DataRow drRole in dsRoles.Tables[0].Rows)
                {
                    string sKey = DornenoGlobal.ConvertNullAndTrim(drRole["ITEM_KEY"]);
                    // ROLE_KEY and, when a type is given, ITEMTYPE_KEY are compared
                    // case-insensitively; a key is kept only once and in order of first
                    // appearance, so rows (A,R1), (B,R1), (A,R1) with role "r1" give "A,B".
                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(drRole["ROLE_KEY"]), sRoleKey, true) == 0 && !lstKeys.Contains(sKey)
                        && (string.IsNullOrEmpty(sItemType) || string.Compare(DornenoGlobal.ConvertNullAndTrim(drRole["ITEMTYPE_KEY"]), sItemType, true) == 0))
                    {
                        lstKeys.Add(sKey);
                    }
                }
            }
            return string.Join(",", lstKeys);
        }

        /// <inheritdoc/>
        public string GetItemMemo(string sItemKey)
        {
            // A MEMO column that holds plain text is first wrapped by ReadMemoDocument into the
            // memo element, so such memos come back as they are.
            return DornenoItem.DornenoItem.MemoNodeText(ReadMemoDocument(sItemKey), DornenoItem.DornenoItem.C_MEMO_NODE);
        }

        /// <inheritdoc/>
        public void SetItemMemo(string sItemKey, string sMemo)
        {
            WriteMemoNode(sItemKey, DornenoItem.DornenoItem.C_MEMO_NODE, sMemo);
        }

        /// <inheritdoc/>
        public void AppendXmlDataInToMemo(string sItemKey, string sXmlData)
        {
            // Reads the whole memo so that only the XMLDATA element changes and the other elements
            // are written back as they were.
            XmlDocument xdMemo = ReadMemoDocument(sItemKey);
            string sCurrent = DornenoItem.DornenoItem.MemoNodeText(xdMemo, DornenoItem.DornenoItem.C_XMLDATA_NODE);
            XmlDocument xdXmlData = new XmlDocument();
            // Existing XML data is parsed as its own document, or a new empty xmldata root is
            // started when there is none.
            xdXmlData.LoadXml(sCurrent.Length > 0 ? sCurrent : "<" + C_XMLDATA_ROOT + "/>");
            XmlDocumentFragment xfAppended = xdXmlData.CreateDocumentFragment();
            // The new data is parsed as a fragment, so it may hold several sibling elements;
            // malformed XML throws here and nothing is stored.
            xfAppended.InnerXml = sXmlData ?? string.Empty;
            // Appends under whatever root the existing data has, so "<xmldata><a/></xmldata>" plus
            // "<b/>" gives "<xmldata><a/><b/></xmldata>".
            xdXmlData.DocumentElement.AppendChild(xfAppended);
            DornenoItem.DornenoItem.SetMemoNodeText(xdMemo, DornenoItem.DornenoItem.C_XMLDATA_NODE, xdXmlData.OuterXml);
            WriteMemoDocument(sItemKey, xdMemo);
        }

        /// <inheritdoc/>
        public string CreateMemoXml(string sNodeName, string sValue, bool bXmlEncode)
        {
            // With bXmlEncode the value is encoded; otherwise it is put in as it stands, so it may
            // itself be markup, and a null value becomes empty in that branch only. For example
            // ("v", "a<b", false) gives "<v>a<b</v>".
            return "<" + sNodeName + ">" + (bXmlEncode ? DornenoGlobal.XmlEncode(sValue) : sValue ?? string.Empty) + "</" + sNodeName + ">";
        }

        /// <inheritdoc/>
        public string GetMemoDataFromXml(string sItemKey, MemoNode eMemoNode, string sTimestamp)
        {
            // The cache key joins the prefix, the item key and the enum name, for example
            // MEMONODE_K1_Path.
            string sCacheKey = C_MEMONODE_CACHE_PREFIX + sItemKey + "_" + eMemoNode.ToString();
            if (!string.IsNullOrEmpty(sTimestamp))
            {
                // The cached entry is a pair of the timestamp it was read with and the value.
                string[] asCached = m_App.Cache.ExpiringCache[sCacheKey] as string[];
                // A cached value is used only when its timestamp equals the one passed; a caller
                // that passes the item's current ITEM_TIMESTAMP therefore reads afresh after each
                // memo write, because every write sets a new timestamp.
                if (asCached != null && asCached[0] == sTimestamp)
                {
                    return asCached[1];
                }
            }
            string sValue = DornenoItem.DornenoItem.MemoNodeText(ReadMemoDocument(sItemKey), MemoNodeName(eMemoNode));
            // Only MemoData is unwrapped from a CreateMemoXml element; the path and XML data nodes
            // come back as stored.
            if (eMemoNode == MemoNode.MemoData)
            {
                sValue = MemoDataValue(sValue);
            }
            if (!string.IsNullOrEmpty(sTimestamp))
            {
                // Without a timestamp nothing is cached and nothing cached is read.
                m_App.Cache.ExpiringCache[sCacheKey] = new string[] { sTimestamp, sValue };
            }
            return sValue;
        }

        /// <inheritdoc/>
        public void SetMemoDataInXml(string sItemKey, MemoNode eMemoNode, string sValue)
        {
            WriteMemoNode(sItemKey, MemoNodeName(eMemoNode), sValue);
            // Removing the entry makes the next timestamped read go to the database even if the
            // caller passes a timestamp from before this write.
            m_App.Cache.ExpiringCache.Remove(C_MEMONODE_CACHE_PREFIX + sItemKey + "_" + eMemoNode.ToString());
        }

        /// <inheritdoc/>
        public string GetItemTimeStamp(string sItemKey)
        {
            return QueryField("ITEM_TIMESTAMP", sItemKey);
        }

        /// <inheritdoc/>
        public void SetItemTimeStamp(string sItemKey)
        {
            UpdateItemField(sItemKey, "ITEM_TIMESTAMP", DornenoGlobal.TimestampString());
        }

        /// <inheritdoc/>
        public string GetActionInfo(string sActionName, string sItemType)
        {
            string sActionInfo = string.Empty;
            try
            {
                // A null name becomes empty and returns an empty result without a query.
                sActionName = DornenoGlobal.ConvertNullAndTrim(sActionName);
                if (sActionName.Length > 0)
                {
                    // The name condition compares SUBJECT1 with the upper-cased name, and the
                    // column is upper-cased only where the database needs it.
                    string sNameCondition = m_App.DataConn.UpperWhenNeeded("SUBJECT1") + "=@name";
                    if (!string.IsNullOrEmpty(sItemType))
                    {
                        // With an item type, the name match also needs IT_PARENT_KEY equal to the
                        // type followed by "ACTION", so type DOC needs parent DOCACTION; a match
                        // on ITEM_KEY is not narrowed by the type.
                        sNameCondition += " AND IT_PARENT_KEY=@parent";
                    }
                    // An action matches by ITEM_KEY equal to the name as given, or by the name
                    // condition; when several match, the newest ITEM_TIMESTAMP wins.
                    DataRow drAction = m_App.DataConn.SqlFirstRow("SELECT ITEM_KEY, SUBJECT1, NUM3, BOL1, NUM1, TEXT2, ITEMPROFILE_KEY, BOL2, BOL4 FROM ITEM WHERE ITEMTYPE_KEY='ACTION' AND ITEM_DELETED IS NULL AND (ITEM_KEY=@action"
                        + " OR (" + sNameCondition + ")) ORDER BY ITEM_TIMESTAMP DESC", Index.ItemTypeKey, "@name", sActionName.ToUpper(), "@parent", sItemType + "ACTION", "@action", sActionName);
                    if (drAction != null)
                    {
                        // Nine fields are joined with "|" in a fixed order: key, SUBJECT1, NUM3 as
                        // an integer, BOL1 as 1 or 0, NUM1 as text, TEXT2, profile key, then BOL2
                        // and BOL4 as 1 or 0. The position of each field is the format.
                        sActionInfo = string.Join("|", new string[]
                        {
                            DornenoGlobal.ConvertNullAndTrim(drAction["ITEM_KEY"]),
                            DornenoGlobal.ConvertNullAndTrim(drAction["SUBJECT1"]),
                            DornenoGlobal.ConvertNullToInt32(drAction["NUM3"]).ToString(),
                            DornenoGlobal.ConvertNullToBool(drAction["BOL1"]) ? "1" : "0",
                            DornenoGlobal.ConvertNullAndTrim(drAction["NUM1"]),
                            DornenoGlobal.ConvertNullAndTrim(drAction["TEXT2"]),
                            DornenoGlobal.ConvertNullAndTrim(drAction["ITEMPROFILE_KEY"]),
                            DornenoGlobal.ConvertNullToBool(drAction["BOL2"]) ? "1" : "0",
                            DornenoGlobal.ConvertNullToBool(drAction["BOL4"]) ? "1" : "0"
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is traced and the empty string is returned.
                Trace.WriteLine(e);
            }
            return sActionInfo;
        }

        /// <inheritdoc/>
        public bool ActionTypeforManualDecisionExists(string sActionType, out string sActionCode)
        {
            // When several actions have the type in TEXT1, the newest by ITEM_TIMESTAMP gives the
            // code.
            sActionCode = m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='ACTION' AND TEXT1=@type"
                + " AND ITEM_DELETED IS NULL ORDER BY ITEM_TIMESTAMP DESC", Index.ItemTypeKey, "@type", sActionType ?? string.Empty);
            // True when a key came back, with that key in sActionCode.
            return sActionCode.Length > 0;
        }

        /// <inheritdoc/>
        public string DefaultProfile(IDornenoItemWFLinkInstance wfLinkInstance)
        {
            // Gives the workflow link instance type whatever instance is passed.
            return DornenoItemType.WORKFLOWLINKINSTANCE;
        }

        /// <inheritdoc/>
        public void InitActionBook(string sBookType, string sBookTitle, string sName, bool bUserRole)
        {
            try
            {
                if (!string.IsNullOrEmpty(sName))
                {
                    // The book key is "AB_", the upper-cased book type, "_", then the
                    // ToUserRoleKey18 or ToUserKey18 form of the name; type "inbox" gives
                    // "AB_INBOX_" followed by that form.
                    string sBookKey = "AB_" + sBookType.ToUpper() + "_" + (bUserRole ? m_App.UserRole.ToUserRoleKey18(sName) : DornenoUser.ToUserKey18(sName));
                    // Deleted items count here, so a book that was deleted is not made again under
                    // the same key.
                    if (!ItemExists(sBookKey, true))
                    {
                        DornenoItemContainer diBook = new DornenoItemContainer(null, m_App);
                        // The title and ITEMTYPE_KEY2 are set and committed only after NewItem
                        // succeeds, so a failed NewItem stores nothing.
                        if (diBook.NewItem(DornenoItemContainer.C_ACTIONBOOK_PARENT, DECOSCOMMON.ITEM_TYPE_CONTAINER, sBookKey))
                        {
                            diBook.ItemDataRow["TEXT1"] = sBookTitle;
                            diBook.ItemDataRow["ITEMTYPE_KEY2"] = DornenoItemType.WORKFLOWLINKINSTANCE;
                            diBook.Commit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure, for example a null book type, is traced and no book is made.
                Trace.WriteLine(e);
            }
        }

        /// <inheritdoc/>
        public string BookName(string sContainerItemKey)
        {
            // The book title is held in TEXT1, the same column InitActionBook fills.
            return QueryField("TEXT1", sContainerItemKey);
        }

        /// <inheritdoc/>
        public string GetFullNameFromUserName(string sUserName, string sNameOrder = null)
        {
            string sFullName = string.Empty;
            try
            {
                // User info items hold the user name in TEXT7; the first non-deleted match gives
                // the name in the order asked for.
                DataRow drUser = m_App.DataConn.SqlFirstRow("SELECT * FROM ITEM WHERE ITEMTYPE_KEY='USRINFO' AND TEXT7=@user"
                    + " AND ITEM_DELETED IS NULL", Index.ItemTypeKey, "@user", sUserName ?? string.Empty);
                if (drUser != null)
                {
                    sFullName = DornenoUser.GetFullNameFromDataRow(m_App, drUser, sNameOrder);
                }
            }
            catch (Exception e)
            {
                // A failure is traced and the empty string is returned, the same as for an unknown
                // user.
                Trace.WriteLine(e);
            }
            return sFullName;
        }

        /// <inheritdoc/>
        public string NormalizeHandlerName(string sFullName)
        {
            // Runs of whitespace, tabs and line breaks included, become one space and the ends are
            // trimmed, so "  A \t B " becomes "A B"; null gives empty.
            return Regex.Replace(sFullName ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <inheritdoc/>
        public string TranslateActivityStatus(string sActivityStatus)
        {
            // Turns a status in any known form into the stored Dutch form, testing the stored
            // statuses in order.
            string sStatus = DornenoGlobal.ConvertNullAndTrim(sActivityStatus);
            foreach (string sDutchStatus in s_asActivityStatuses)
            {
                // The stored form itself is matched first, case-insensitively, so "actief" gives
                // "Actief".
                if (string.Compare(sStatus, sDutchStatus, true) == 0)
                {
                    return sDutchStatus;
                }
                foreach (string sLanguage in s_asLanguages)
                {
                    string sTranslation = m_App.LoadString("ACTIVITYSTATUS_" + sDutchStatus.ToUpper(), sLanguage);
                    // Then the ACTIVITYSTATUS_ string of each language is tried; empty strings are
                    // skipped, so a missing translation cannot match an empty input.
                    if (sTranslation.Length > 0 && string.Compare(sStatus, sTranslation, true) == 0)
                    {
                        return sDutchStatus;
                    }
                }
            }
            // An input that matches nothing comes back trimmed, with null as empty.
            return sStatus;
        }

        /// <inheritdoc/>
        public void UpdateActionCodeInMemo(string sOldActionCode, string sNewActionCode, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            AppendChangeToMemo(wfLinkInstance, "MEMO_ACTIONCODE_CHANGED", sOldActionCode, sNewActionCode);
        }

        /// <inheritdoc/>
        public void UpdateHandledByInMemo(string sHandler, string sNewStatus, IDornenoItemWFLinkInstance wfLinkInstance, string sHandleNote)
        {
            try
            {
                // %1 gets the new status translated into the current language and %2 the
                // normalized handler name.
                string sLine = m_App.LoadString("MEMO_ACTIVITY_HANDLEDBY").Replace("%1", m_App.WorkFlow.TranslateStatus(sNewStatus, CurrentLanguage)).Replace("%2", NormalizeHandlerName(sHandler));
                if (!string.IsNullOrEmpty(sHandleNote))
                {
                    // A note is added through the WITH_COMMENT string, with %COMMENT% replaced by
                    // a colon and the note in double quotes.
                    sLine += " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sHandleNote + "\"");
                }
                AppendLineToMemo(wfLinkInstance, sLine);
            }
            catch (Exception e)
            {
                // A failure, a null instance included, is traced and the memo stays as it was.
                Trace.WriteLine(e);
            }
        }

        /// <inheritdoc/>
        public void WriteActionStatusUpdateToMemo(string sOriginalStatus, string sCurrentStatus, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            // Both statuses are translated into the current language before they go into %1 and
            // %2.
            AppendChangeToMemo(wfLinkInstance, "MEMO_ACTIVITYSTATUS_CHANGED", m_App.WorkFlow.TranslateStatus(sOriginalStatus, CurrentLanguage), m_App.WorkFlow.TranslateStatus(sCurrentStatus, CurrentLanguage));
        }

        /// <inheritdoc/>
        public void WriteHandlerUpdateToMemo(string sOldHandler, string sNewHandler, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            // Both handler names are normalized, so differences in whitespace alone do not show in
            // the memo line.
            AppendChangeToMemo(wfLinkInstance, "MEMO_HANDLER_CHANGED", NormalizeHandlerName(sOldHandler), NormalizeHandlerName(sNewHandler));
        }

        /// <inheritdoc/>
        public void FunctionDFunction(ref string sFieldName)
        {
            // The comparison ignores case, so "function" and "DFunction" both become
            // FunctionColumn.
            if (string.Compare(sFieldName, "FUNCTION", true) == 0 || string.Compare(sFieldName, "DFUNCTION", true) == 0)
            {
                sFieldName = FunctionColumn;
            }
        }

        /// <inheritdoc/>
        public void ReplaceFunctionWithDFunction(ref string sSql)
        {
            if (!string.IsNullOrEmpty(sSql))
            {
                // Replaces whole words only and ignores case, so "T.FUNCTION" and "dfunction"
                // become the column name, while "MYFUNCTION" and "FUNCTIONS" stay as they are.
                sSql = Regex.Replace(sSql, @"\bD?FUNCTION\b", FunctionColumn, RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Key of the table that a root attribute of the ZTC (such as "CONFIDENTIALITYTABLE" or
        /// "ORGANIZATIONALUNITTABLE") is mapped on: the table (below TABLEMENU) with that key or
        /// that name; empty when there is none.
        /// </summary>
        public string GetMappingKeyForZTCRootAttributes(string sAttributeName)
        {
            // A null or empty name returns empty without a query.
            if (string.IsNullOrEmpty(sAttributeName))
            {
                return string.Empty;
            }
            // Both a key match and a TEXT1 match are allowed; ORDER BY ITEM_KEY=@name DESC puts
            // the row whose key equals the name first.
            return m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='CONTAINER' AND IT_PARENT_KEY=@parent"
                + " AND (ITEM_KEY=@name OR TEXT1=@name) AND ITEM_DELETED IS NULL ORDER BY ITEM_KEY=@name DESC", Index.A1_IX, "@parent", DornenoItem.DornenoItemTable.C_TABLE_PARENT, "@name", sAttributeName);
        }

        /// <inheritdoc/>
        public bool MappedInZtcDataSet(string sTableName, string sColumnName, string sValue, string sOrganizationalUnitId, bool bIgnoreCase)
        {
            return DornenoDoc.Ztc.ZtcCommon.MappedInZtcDataSet(m_App, sTableName, sColumnName, sValue, sOrganizationalUnitId, bIgnoreCase);
        }

        /// <summary>
        /// Name of an organisational unit: the text (SUBJECT1) of the value with that code (TEXT1)
        /// in the table the ZTC root attribute ORGANIZATIONALUNITTABLE is mapped on; the code itself
        /// when there is none.
        /// </summary>
        public string GetOrganizationalUnitNameFromCode(string sUnitCode)
        {
            // The mapping is looked up before the code is checked, so this query runs even for an
            // empty code.
            string sTableKey = GetMappingKeyForZTCRootAttributes("ORGANIZATIONALUNITTABLE");
            if (string.IsNullOrEmpty(sUnitCode) || sTableKey.Length == 0)
            {
                // A null or empty code, or no mapped table, returns the code as passed.
                return sUnitCode;
            }
            // Value rows of the mapped table are matched on TEXT1 holding the code.
            string sName = m_App.DataConn.SqlFirstString("SELECT SUBJECT1 FROM ITEM WHERE IT_PARENT_KEY=@parent AND ITEMTYPE_KEY=@type AND TEXT1=@code AND ITEM_DELETED IS NULL",
                DornenoApp.Db.Index.ItemITParentKeyNumeric, "@parent", sTableKey, "@type", DornenoItem.DornenoItemTable.C_VALUE_TYPE, "@code", sUnitCode);
            // An empty SUBJECT1, or no row, falls back to the code.
            return sName.Length > 0 ? sName : sUnitCode;
        }

        /// <summary>
        /// Gives a file of a document its confidentiality (TITLE): the text of the row of the
        /// confidentiality table, else the confidentiality of the document; a file that has one
        /// keeps it unless bUpdateExisting.
        /// </summary>
        public void CreateorUpdateFileConfidentiality(IDornenoItemBlob diBlob, IDornenoItemDocument diDocument, IDornenoItem diConfidentialityRow, bool bUpdateExisting)
        {
            if (diBlob == null || diBlob.ItemDataRow == null)
            {
                return;
            }
            // The confidentiality row takes priority; the document's TITLE is used only when that
            // row or its data row is missing.
            string sConfidentiality = diConfidentialityRow != null && diConfidentialityRow.ItemDataRow != null
                ? DornenoGlobal.ConvertNullAndTrim(diConfidentialityRow.ItemDataRow["SUBJECT1"])
                : (diDocument == null || diDocument.ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(diDocument.ItemDataRow["TITLE"]));
            // An empty confidentiality writes nothing; a file that has a TITLE gets it replaced
            // only with bUpdateExisting.
            if (sConfidentiality.Length > 0 && (bUpdateExisting || DornenoGlobal.ConvertNullAndTrim(diBlob.ItemDataRow["TITLE"]).Length == 0))
            {
                diBlob.ItemDataRow["TITLE"] = sConfidentiality;
                // Commit runs only when TITLE was assigned.
                diBlob.Commit();
            }
        }

        /// <summary>
        /// The name of the FUNCTION column in the database in use: FUNCTION on MariaDB, DFUNCTION
        /// on the others.
        /// </summary>
        private string FunctionColumn
        {
            get { return m_App.DataConn.DbType == DbProvider.MySql ? "FUNCTION" : "DFUNCTION"; }
        }

        /// <summary>
        /// The language of the texts written into memos: the current user's, else the default one.
        /// </summary>
        private string CurrentLanguage
        {
            get { return m_App.User != null ? m_App.User.Language : m_App.Config.DefaultLanguage; }
        }

        /// <summary>
        /// " AND column=@name" when a value is given, the name and value added to lstParameters;
        /// empty otherwise.
        /// </summary>
        private string RelCondition(string sColumn, string sName, string sValue, List<object> lstParameters)
        {
            // A null or empty value adds neither a clause nor parameters, so the SQL and the
            // parameter list stay in step.
            if (string.IsNullOrEmpty(sValue))
            {
                return string.Empty;
            }
            lstParameters.Add(sName);
            lstParameters.Add(sValue);
            // The clause uses the name as its placeholder, and the pair just added supplies that
            // placeholder's value.
            return " AND " + sColumn + "=" + sName;
        }

        /// <summary>
        /// FROM and WHERE of the children (ITEMREL R, their ITEM rows I) of an item of a type,
        /// through a relation type when one is given; its parameters are added to lstParameters.
        /// </summary>
        private string ChildrenFromWhere(string sParentKey, string sChildType, string sRelType, bool bIncludeDeleted, List<object> lstParameters)
        {
            // @parent is added before RelCondition adds its pairs, in the same order as the
            // placeholders in the text.
            lstParameters.Add("@parent");
            lstParameters.Add(sParentKey ?? string.Empty);
            return " FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY=@parent AND I.ITEM_KEY=R.CHILD_KEY"
                + RelCondition("R.CHILD_TYPE", "@childtype", sChildType, lstParameters) + RelCondition("R.RELTYPE_KEY", "@reltype", sRelType, lstParameters)
                + (bIncludeDeleted ? string.Empty : " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL");
        }

        /// <summary>
        /// Adds the line of a string (%1 the old value, %2 the new one, %3 the current user) to the
        /// memo of an activity.
        /// </summary>
        private void AppendChangeToMemo(IDornenoItemWFLinkInstance wfLinkInstance, string sResourceKey, string sOldValue, string sNewValue)
        {
            try
            {
                // %3 gets the current user's full name, or the application id when there is no
                // user.
                string sUser = m_App.User != null ? m_App.User.FullName : m_App.AppId;
                AppendLineToMemo(wfLinkInstance, m_App.LoadString(sResourceKey).Replace("%1", sOldValue).Replace("%2", sNewValue).Replace("%3", NormalizeHandlerName(sUser)));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Adds a line, with the time, to the memo of an activity and stores the memo.
        /// </summary>
        private void AppendLineToMemo(IDornenoItemWFLinkInstance wfLinkInstance, string sLine)
        {
            string sMemo = wfLinkInstance.Memo ?? string.Empty;
            // The local time is added in parentheses in dd-MM-yyyy HH:mm form with the invariant
            // culture, so the format does not follow the machine's settings.
            sLine += " (" + DateTime.Now.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture) + ")";
            // Lines are separated by CRLF; the first line of an empty memo gets no leading break.
            wfLinkInstance.Memo = sMemo.Length > 0 ? sMemo + "\r\n" + sLine : sLine;
            // The memo is stored through the instance; a null instance fails on the first line of
            // this method, and each caller catches and traces that.
            wfLinkInstance.CommitMemo();
        }

        /// <summary>
        /// The element of the XML memo (see <see cref="DornenoItem.DornenoItem.C_MEMO_ROOT"/>) that
        /// holds a memo node: MemoData the memo text (MEMO), Path the path of an activity (PATH),
        /// the computer-action definition (WEBCALL, xmlLinkCalculationAction) and OLEDB_MEMO the
        /// XML data (XMLDATA).
        /// </summary>
        private static string MemoNodeName(MemoNode eMemoNode)
        {
            // Any node other than MemoData and Path maps to the XML data element.
            switch (eMemoNode)
            {
                case MemoNode.MemoData:
                    return DornenoItem.DornenoItem.C_MEMO_NODE;
                case MemoNode.Path:
                    return C_PATH_NODE;
                default:
                    return DornenoItem.DornenoItem.C_XMLDATA_NODE;
            }
        }

        /// <summary>
        /// The memo text as MemoData gives it: the text held by the element of a memo made by
        /// <see cref="CreateMemoXml"/> (such as &lt;htmldata&gt;), else the text itself.
        /// </summary>
        private static string MemoDataValue(string sMemo)
        {
            // Only text that starts with "<" is tried as XML.
            if (sMemo.StartsWith("<"))
            {
                try
                {
                    XmlDocument xdValue = new XmlDocument();
                    xdValue.LoadXml(sMemo);
                    XmlElement xeValue = xdValue.DocumentElement;
                    foreach (XmlNode xnChild in xeValue.ChildNodes)
                    {
                        if (xnChild.NodeType == XmlNodeType.Element)
                        {
                            // When the root has any child element, its inner XML is returned with
                            // the markup kept, so "<htmldata><b>x</b></htmldata>" gives
                            // "<b>x</b>".
                            return xeValue.InnerXml;
                        }
                    }
                    // Otherwise the decoded inner text is returned, so "<v>a&amp;b</v>" gives
                    // "a&b".
                    return xeValue.InnerText;
                }
                catch (XmlException)
                {
                }
            }
            // Text that does not parse, or does not start with "<", is returned as stored.
            return sMemo;
        }

        /// <summary>
        /// The XML memo of an item as stored in its MEMO column (an empty one when there is no
        /// memo; a MEMO column that is no XML memo is the memo text).
        /// </summary>
        private XmlDocument ReadMemoDocument(string sItemKey)
        {
            // A null key is queried as an empty string.
            string sStored = m_App.DataConn.SqlFirstString("SELECT MEMO FROM ITEM WHERE ITEM_KEY=@key", Index.ITEM_PRIMKEY_IX, "@key", sItemKey ?? string.Empty);
            XmlDocument xdMemo = new XmlDocument();
            if (sStored.Length > 0)
            {
                try
                {
                    xdMemo.LoadXml(sStored);
                    // Stored XML is used as it stands only when its root is the memo root.
                    if (xdMemo.DocumentElement != null && xdMemo.DocumentElement.Name == DornenoItem.DornenoItem.C_MEMO_ROOT)
                    {
                        return xdMemo;
                    }
                }
                catch (XmlException)
                {
                }
                // Any other stored value, XML with another root or text that does not parse,
                // becomes the memo text of a fresh document, so a plain-text memo is kept on the
                // first XML write.
                xdMemo = new XmlDocument();
                xdMemo.AppendChild(xdMemo.CreateElement(DornenoItem.DornenoItem.C_MEMO_ROOT));
                DornenoItem.DornenoItem.SetMemoNodeText(xdMemo, DornenoItem.DornenoItem.C_MEMO_NODE, sStored);
                return xdMemo;
            }
            // With nothing stored, the document holds only the memo root.
            xdMemo.AppendChild(xdMemo.CreateElement(DornenoItem.DornenoItem.C_MEMO_ROOT));
            return xdMemo;
        }

        /// <summary>
        /// Stores the XML memo of an item, with a new ITEM_TIMESTAMP.
        /// </summary>
        private void WriteMemoDocument(string sItemKey, XmlDocument xdMemo)
        {
            // A root without children is stored as a null MEMO rather than an empty root element.
            string sMemoXml = xdMemo.DocumentElement.HasChildNodes ? xdMemo.DocumentElement.OuterXml : null;
            // Every memo write also sets a new ITEM_TIMESTAMP, which is what makes cached reads
            // keyed on the old timestamp miss.
            m_App.DataConn.SqlExec("UPDATE ITEM SET MEMO=@memo, ITEM_TIMESTAMP=@timestamp WHERE ITEM_KEY=@key", Index.ITEM_PRIMKEY_IX,
                "@memo", sMemoXml, "@timestamp", DornenoGlobal.TimestampString(), "@key", sItemKey ?? string.Empty);
        }

        /// <summary>
        /// Stores the text of one element of the XML memo of an item; the other elements stay.
        /// </summary>
        private void WriteMemoNode(string sItemKey, string sNode, string sText)
        {
            // The whole memo is read and written back, so the other elements are kept and the
            // column is replaced.
            XmlDocument xdMemo = ReadMemoDocument(sItemKey);
            DornenoItem.DornenoItem.SetMemoNodeText(xdMemo, sNode, sText);
            WriteMemoDocument(sItemKey, xdMemo);
        }
    }
}
