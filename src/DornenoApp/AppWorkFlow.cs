/*
 * Answers workflow questions for an App and performs workflow actions on its items, mostly by
 * building SQL against the ITEM and ITEMREL tables through the App's data connection. Relation
 * rows chain the items together: a main item points to workflow instances, an instance points to
 * its link instances, a link instance points back to its original link, and a link points to its
 * workflow. Lookups walk these hops, for example link instance to instance to main item. Action
 * methods change a link instance's data row, add notes or audit records and then commit. Init must
 * supply the App first; results are cached in the App's caches and in a per-object lookup
 * dictionary.
 */
using Dorneno.DornenoDoc.Ztc;
using System;
using System.Data;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.Search.Entities;
using Email;
using Dorneno.DornenoItems;
using System.Threading.Tasks;
using System.Threading;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Holds one App reference set by Init, plus three per-object stores: a lookup dictionary for
    /// original-link keys, the computer-action path string and the background notification
    /// delegate. Most members catch exceptions, write them to Trace and return an empty, null,
    /// false or zero result instead of throwing.
    /// </summary>
    public class AppWorkFlow : IAppWorkFlow
    {
        #region Variables
        /// <summary>
        /// Set only by Init. Every query member dereferences it, so a call made before Init fails;
        /// members with a try block turn that failure into their default result.
        /// </summary>
        private App m_App = null;
        /// <summary>
        /// Pipe-delimited field names with a pipe at both ends, so each name sits between two pipes
        /// and a "|NAME|" lookup matches whole names only.
        /// </summary>
        public const string FieldsNotToBeUpdated = "|MARK|DATE1|DATE2|DATE3|PROCESSED|TEXT5|TEXT7|TEXT9|TEXT3|";
        /// <summary>
        /// Case field that flags a case as already extended. ExtendCase sets it to "1", and both
        /// ExtendCase and ValidatePrivilegeForActions refuse an extension when it already converts
        /// to true, so these paths extend a case only once.
        /// </summary>
        const string EXTENDCASEITEMFIELD = "BOL5";
        /// <summary>
        /// Holds workflow link keys joined with '#', built by ComputerActionPathAppend. It lives as
        /// long as this object and changes only through the ComputerActionPath property.
        /// </summary>
        private string m_sComputerActionPath = string.Empty;
        /// <summary>
        /// Per-object memo for GetOriginalLink, keyed "GetOriginalLink.&lt;instance key&gt;".
        /// StringDictionary keys ignore case and a missing key reads as null. Nothing in this class
        /// removes entries, so a relation changed later is not seen by this object.
        /// </summary>
        private StringDictionary m_sdLookup = new StringDictionary();
        /// <summary>
        /// Created once in the constructor and reused by SendNotification as the body of its
        /// fallback background task.
        /// </summary>
        private Action<object> m_SendNotificationAction;
        #endregion

        #region Constructor
        public AppWorkFlow()
        {
            // Resets the same values the field initializers already set; m_App stays null until
            // Init is called.
            m_sComputerActionPath = string.Empty;
            m_sdLookup = new StringDictionary();
            // The delegate takes object because Task.Factory.StartNew passes its state argument
            // that way; any state that is not SendNotificationParameters is ignored.
            m_SendNotificationAction = new Action<object>(osnp =>
            {
                // Runs on a thread-pool task, so an exception here has no caller to reach; it is
                // traced instead of surfacing as a faulted task.
                try
                {
                    SendNotificationParameters sendNotificationParameters = osnp as SendNotificationParameters;
                    if (sendNotificationParameters != null)
                    {
                        // Processes the notification directly through the bus. SendNotification
                        // takes this path when the bus's SendNotification returns false.
                        sendNotificationParameters.DornenoApp.Bus.ProcessNotification(sendNotificationParameters);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            });
        }
        #endregion

        public void Init(App app)
        {
            // Must run before any other member; the App supplies the data connection, caches,
            // config, item helpers and string resources used throughout.
            m_App = app;
        }

        public App Application
        {
            get
            {
                return m_App;
            }
        }

        /// <summary>
        /// DataView of all unsubscribe rows, sorted by USERNAME so SubscribedForNotificationType
        /// can call FindRows, which needs a sort key. The view is stored in the App's expiring
        /// cache, so the table is read again only after the entry expires. A null table is not
        /// cached, and the property then returns null.
        /// </summary>
        public DataView UNSubscribedNotification
        {
            get
            {
                DataView dView = null;
                string sCacheKey = "UNSubscribedNotification";
                // A cache hit hands every caller the same DataView object, so a caller that
                // changed its Sort would change FindRows results for all the others.
                if (m_App.Cache.ExpiringCache[sCacheKey] == null)
                {
                    DataTable dt = m_App.DataConn.GetDataTable("SELECT USERNAME, UNSUBSCRIBEDUSERS, UNSUBSCRIBEDNOTIFICATIONTYPE  FROM UNSUBSCRIBEDNOTIFICATIONS ORDER BY USERNAME", Db.Index.System, "NotificationSubscription");
                    if (dt != null)
                    {
                        dView = dt.DefaultView;
                        dView.Sort = "USERNAME";
                        m_App.Cache.ExpiringCache[sCacheKey] = dView;
                    }
                }
                else
                {
                    dView = m_App.Cache.ExpiringCache[sCacheKey] as DataView;
                }
                return dView;

            }
        }

        /// <summary>
        /// Returns the first workflow instance linked to the item through the relation type
        /// &lt;itemtype&gt;WF; a DOCUMENT item, for example, uses DOCUMENTWF. Instances linked as
        /// &lt;itemtype&gt;ARCHIVEWF are not matched. An empty string means the item has no current
        /// instance.
        /// </summary>
        public string GetWorkflowFromItem(string sItemKey)
        {
            string sItemType = m_App.Item.GetItemType(sItemKey);
            string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemKey.Trim()) + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sItemType + "WF") + " AND ITEMREL_DELETED IS NULL";
            return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey);
        }

        /// <summary>
        /// Passes an empty identifier, so no sequence restriction applies and every visible link
        /// instance of the item's current workflow instances is returned.
        /// </summary>
        public DataTable GetAllVisibleWorkflowLinkInstancesFromItem(string sItemKey)
        {
            return GetWorkflowLinkInstanceFromItem(sItemKey, string.Empty);
        }

        /// <summary>
        /// Returns the link instances reachable from the item through R1 (item to workflow
        /// instance) and R2 (instance to link instance), filtered to visible types and ordered by
        /// instance sequence, then link sequence. The result is null when the key is empty, the
        /// type or filter is empty, nothing matches or the query fails.
        /// </summary>
        public DataTable GetWorkflowLinkInstanceFromItem(string sItemKey, string sIdentifier)
        {
            DataTable dtResult = null;
            string sItemType = string.Empty;
            string sFilter = string.Empty;
            string sQuery = string.Empty;
            try
            {
                if (sItemKey.Length > 0)
                {
                    sItemType = m_App.Item.GetItemType(sItemKey);
                    sFilter = GetVisibleWfLinkInstanceFilter(string.Empty);
                    if (sItemType.Length > 0 && sFilter.Length > 0)
                    {
                        sQuery = "SELECT ITEM_KEY FROM ITEMREL R1, ITEMREL R2, ITEM WHERE R1.PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemKey) +
                            " AND R1.CHILD_TYPE='WORKFLOWINSTANCE' AND R1.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sItemType + "WF") +
                            " AND R1.CHILD_KEY=R2.PARENT_KEY AND R2.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND ITEM_DELETED IS NULL AND R2.CHILD_KEY=ITEM_KEY AND " + sFilter +
                            " AND R1.ITEMREL_DELETED IS NULL AND R2.ITEMREL_DELETED IS NULL";
                        // The sequence filter applies only for apps whose id starts with
                        // "CONNECT-" and only with a non-empty identifier; in every other case the
                        // identifier is ignored.
                        if (m_App.AppId.StartsWith("CONNECT-") && sIdentifier.Length > 0)
                        {
                            sQuery = sQuery + " AND R2.SEQUENCE=" + m_App.DataConn.SqlEncode(sIdentifier);
                        }
                        sQuery += " ORDER BY R1.SEQUENCE, R2.SEQUENCE";
                        // Index hints are added after the ORDER BY is appended, once for each
                        // ITEMREL alias, so both relation lookups can use the parent-key index.
                        sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R1");
                        sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R2");
                        DataSet ds = new DataSet("ITEM");
                        m_App.DataConn.SqlQuery(sQuery, ds, "ITEM");
                        // An empty result becomes null rather than an empty table, and callers
                        // treat null as "nothing found".
                        if (ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            dtResult = ds.Tables[0];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return dtResult;
        }

        /// <summary>
        /// Builds a SQL predicate that hides link instances whose NUM1 is 0, 3, 7 or 8 (Start, End,
        /// Collect and Split in GetLinkType). It also hides decisions (NUM1 1) whose BOL1 is '0',
        /// unless their ITEMTYPE_KEY2 is WORKFLOWINSTANCE or CHECKLIST.
        /// </summary>
        public string GetVisibleWfLinkInstanceFilter(string sTableAlias)
        {
            try
            {
                string sFilter = "%1.NUM1 <> 0 AND %1.NUM1 <> 3 AND %1.NUM1 <> 7 AND %1.NUM1 <> 8 AND NOT (%1.NUM1 = 1 AND %1.BOL1 = '0' AND (%1.ITEMTYPE_KEY2 <> 'WORKFLOWINSTANCE' AND %1.ITEMTYPE_KEY2 <> 'CHECKLIST'))";
                // With alias "L", every "%1" becomes "L", giving "L.NUM1 <> 0 ...". With an empty
                // alias, "%1." is removed, giving the bare "NUM1 <> 0 ..." that
                // GetWorkflowLinkInstanceFromItem uses.
                if (sTableAlias.Length > 0)
                {
                    sFilter = sFilter.Replace("%1", sTableAlias);
                }
                else
                {
                    sFilter = sFilter.Replace("%1.", string.Empty);
                }
                return sFilter;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            // Reached only when the string work throws; a null alias, for example, fails at Length
            // and ends here with null.
            return null;
        }

        /// <summary>
        /// Matches NUM1 values 1 and 2 (Decision and Action in GetLinkType) plus 10 and 11.
        /// GetWorkflowLinkInstances hard-codes the same list.
        /// </summary>
        public string GetSearchableWorkflowLinkInstanceFilter()
        {
            return "NUM1 IN (1,2,10,11)";
        }

        /// <summary>
        /// Loads the instance through the expiring item cache, so repeated checks of one instance
        /// within the cache lifetime avoid reloading it. Any failure, including an item of another
        /// type failing the cast, gives false.
        /// </summary>
        public bool WorkflowInstanceIsHandled(string sWorkflowInstanceKey)
        {
            try
            {
                IDornenoItemWFInstance diWFInstance = (IDornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sWorkflowInstanceKey, m_App, "WORKFLOWINSTANCE");
                return WorkflowInstanceIsHandled(diWFInstance);
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// An instance counts as handled when it has no link instance that is both unhandled and
        /// not Start/End, or when every such link instance is informative. The relation filter
        /// treats PROCESSED 'N', or PROCESSED null with a MARK other than 'Afgehandeld', as
        /// unhandled.
        /// </summary>
        public bool WorkflowInstanceIsHandled(IDornenoItemWFInstance it)
        {
            try
            {
                // A non-existent instance falls through to the end and returns false, not true.
                if (it.Exists)
                {
                    string[] sLinkInstanceKeys = it.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true, "((PROCESSED = 'N') OR (PROCESSED IS NULL AND MARK <> 'Afgehandeld')) AND (NUM1<>0 AND NUM1<>3)");
                    // Null and empty results both mean nothing is pending, so the instance is
                    // handled.
                    if (sLinkInstanceKeys == null)
                    {
                        return true;
                    }
                    if (sLinkInstanceKeys.Length == 0)
                    {
                        return true;
                    }
                    // One pending link instance that is not informative makes the whole instance
                    // unhandled; informative ones never block it.
                    for (int i = 0; i < sLinkInstanceKeys.Length; i++)
                    {
                        if (!IsInformativeLinkInstance(sLinkInstanceKeys[i]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Archived means the main item is related to this instance through
        /// &lt;mainitemtype&gt;ARCHIVEWF, for example FOLDERARCHIVEWF for a folder. A missing
        /// MainItem throws inside the try and gives false.
        /// </summary>
        public bool WorkflowInstanceIsArchived(IDornenoItemWFInstance wfi)
        {
            try
            {
                string sMainItemKey = wfi.MainItem.ItemKey;
                string sMainItemType = wfi.MainItem.ItemType;
                return m_App.Item.ItemRelExists(sMainItemKey, wfi.ItemKey, sMainItemType, "WORKFLOWINSTANCE", sMainItemType + "ARCHIVEWF");
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Checks every current (&lt;type&gt;WF) instance of the main item except sWFInstanceKey
        /// and stops at the first unhandled one. With no other instances the answer is true. The
        /// row value is trimmed and then compared with sWFInstanceKey exactly, so the match is
        /// case-sensitive.
        /// </summary>
        public bool AllWFInstanceExceptCurrentAreHandled(string sMainItem, string sWFInstanceKey)
        {
            try
            {
                string sItemType = m_App.Item.GetItemType(sMainItem);
                string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sMainItem.Trim()) + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sItemType + "WF") + " AND ITEMREL_DELETED IS NULL";
                bool bHandled = true;
                DataSet ds = new DataSet();
                m_App.DataConn.SqlQuery(sQuery, ds, "ITEMREL", Db.Index.ItemRelationParentKey);
                // An empty table leaves bHandled at its initial true.
                if (ds != null)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        if (sWFInstanceKey != DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]))
                        {
                            bHandled = WorkflowInstanceIsHandled(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]));
                            if (!bHandled)
                            {
                                break;
                            }
                        }
                    }
                }
                return bHandled;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// A link instance is handled when it is Start or End, when its first ACTION child is
        /// informative, when PROCESSED holds one of Y, y, J, j or 1, or when MARK equals
        /// AFGEHANDELD ignoring case. There is no try block here, so a key that loads no link
        /// instance makes the first property access throw to the caller.
        /// </summary>
        public bool WorkflowLinkInstanceIsHandled(string sWorkflowLinkInstanceKey)
        {
            IDornenoItemWFLinkInstance diLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWorkflowLinkInstanceKey, m_App, "WORKFLOWLINKINSTANCE") as IDornenoItemWFLinkInstance;
            if (diLinkInstance.LinkInstanceType == WorkFlow.LinkType.Action)
            {
                string[] sActionKeys = diLinkInstance.GetRelItemKeys("ACTION", "WFINSTANCELINKACTION", true);
                if (sActionKeys != null && sActionKeys.Length != 0 && IsInformativeAction(sActionKeys[0]))
                {
                    return true;
                }
            }
            else if (diLinkInstance.LinkInstanceType == WorkFlow.LinkType.Start || diLinkInstance.LinkInstanceType == WorkFlow.LinkType.End)
            {
                return true;
            }
            string sProcessed = DornenoGlobal.ConvertNullAndTrim(diLinkInstance.ItemDataRow["PROCESSED"]);
            // IndexOf tests whether the trimmed value occurs inside "YyJj1", so "Y" and "1" match,
            // and so would a run such as "Jj". The empty value is excluded first because IndexOf
            // of an empty string returns 0.
            if (sProcessed.Length > 0 && "YyJj1".IndexOf(sProcessed) > -1)
            {
                return true;
            }
            string sMark = DornenoGlobal.ConvertNullAndTrim(diLinkInstance.ItemDataRow["MARK"]);
            // The compare ignores case, so the mixed-case 'Afgehandeld' that CancelItem writes
            // also matches.
            if (sMark.Length > 0 && string.Compare(sMark.ToUpper().Trim(), "AFGEHANDELD", true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Goes from a link instance to its original link, then to that link's ACTION child. It
        /// returns null, not an empty string, when no original link is found.
        /// </summary>
        public string GetActionCodeForLinkInstance(string sWorkflowLinkInstanceKey)
        {
            string sLinkKey = GetOriginalLink(sWorkflowLinkInstanceKey);
            if (sLinkKey.Length > 0)
            {
                return GetActionCodeForLink(sLinkKey);
            }
            return null;
        }

        public string GetActionCodeForLink(string sLinkKey)
        {
            return GetActionCodeForLink(sLinkKey, false);
        }

        /// <summary>
        /// Takes the first ACTION child of the link. With bAllowDeleted true, relations flagged as
        /// deleted also count, so a caller can still resolve the action of a link whose action
        /// relation was removed.
        /// </summary>
        public string GetActionCodeForLink(string sLinkKey, bool bAllowDeleted)
        {
            string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sLinkKey) + " AND CHILD_TYPE='ACTION'";
            if (!bAllowDeleted)
            {
                sQuery += " AND ITEMREL_DELETED IS NULL";
            }
            return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey);
        }

        /// <summary>
        /// For link instances of the manual workflow, the instance key itself goes to
        /// GetActionCodeForLink, so the ACTION is looked up as a direct child of the instance.
        /// Otherwise the action is found through the original link.
        /// </summary>
        public bool IsInformativeLinkInstance(string sWorkflowLinkInstanceKey)
        {
            if (IsManualWorkflowLinkInstance(sWorkflowLinkInstanceKey))
            {
                return IsInformativeAction(GetActionCodeForLink(sWorkflowLinkInstanceKey));
            }
            return IsInformativeAction(GetActionCodeForLinkInstance(sWorkflowLinkInstanceKey));
        }

        /// <summary>
        /// Informative means BOL3 of the action item converts to true through ConvertNullToBool;
        /// the first matching row decides.
        /// </summary>
        public bool IsInformativeAction(string sActionKey)
        {
            string sQuery = "SELECT BOL3 FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sActionKey);
            return DornenoGlobal.ConvertNullToBool(m_App.DataConn.SqlFirstString(sQuery));
        }

        /// <summary>
        /// Loads the link from the expiring cache and defers to the item overload. An item of
        /// another type makes the cast throw to the caller.
        /// </summary>
        public string[] GetNextLinksForLink(string sWorkflowLinkKey)
        {
            IDornenoItemWFLink diLink = (IDornenoItemWFLink)DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sWorkflowLinkKey, m_App, "WORKFLOWLINK");
            return GetNextLinksForLink(diLink);
        }

        /// <summary>
        /// Returns the keys of the links that follow this one. The result is null when there are
        /// none or when the link's display context has UNLINKWORKFLOW set. A decision link does not
        /// point to links directly: it points to DECISION items, and the next links are the
        /// WORKFLOWLINK children of those decisions.
        /// </summary>
        public string[] GetNextLinksForLink(IDornenoItemWFLink it)
        {
            string[] sNextLinks = null;
            if (it != null)
            {
                if (it.DisplayContext != null && DornenoGlobal.ConvertNullToBool(it.DisplayContext["UNLINKWORKFLOW"]))
                {
                    return null;
                }
                if (it.LinkType == WorkFlow.LinkType.Decision)
                {
                    sNextLinks = it.GetRelItemKeys("DECISION", "WFLINKDECISION", true);
                    if (sNextLinks != null)
                    {
                        string sParentFilter = string.Empty;
                        string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY %1 AND CHILD_TYPE = 'WORKFLOWLINK' AND ITEMREL_DELETED IS NULL";
                        // One decision gives " = 'K1'", several give " IN ('K1','K2') "; that text
                        // then replaces %1 after PARENT_KEY in the query.
                        if (sNextLinks.Length == 1)
                        {
                            sParentFilter = " = " + m_App.DataConn.SqlEncode(sNextLinks[0]);
                        }
                        else
                        {
                            foreach (string sDecisionKey in sNextLinks)
                            {
                                DornenoGlobal.AddStringToList(ref sParentFilter, m_App.DataConn.SqlEncode(sDecisionKey), ",");
                            }
                            sParentFilter = " IN (" + sParentFilter + ") ";
                        }
                        sQuery = sQuery.Replace("%1", sParentFilter);
                        DataSet ds = new DataSet();
                        m_App.DataConn.SqlQuery(sQuery, ds, "ITEMREL", Db.Index.ItemRelationParentKey);
                        // The decision keys are dropped here. Only the linked WORKFLOWLINK keys
                        // are returned, or null when none exist.
                        sNextLinks = null;
                        if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            sNextLinks = new string[ds.Tables[0].Rows.Count];
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                sNextLinks[i] = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[i]["CHILD_KEY"]);
                            }
                        }
                    }
                }
                else
                {
                    // Links other than decisions use the WFNEXTLINK relation directly.
                    sNextLinks = it.GetRelItemKeys("WORKFLOWLINK", "WFNEXTLINK", true);
                }
            }
            return sNextLinks;
        }

        /// <summary>
        /// Finds WORKFLOWLINK children of the link, limited to links whose IT_PARENT_KEY is the
        /// given workflow, without checking deleted flags. It returns an empty array when the query
        /// yields no rows and null only when no table comes back.
        /// </summary>
        public string[] GetNextLinksForLink(string sWorkflowLinkKey, string sWorkflowKey)
        {
            DataSet ds = new DataSet();
            string sQuery = "SELECT ITEM_KEY FROM ITEM, ITEMREL WHERE ITEM_KEY=CHILD_KEY AND PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowLinkKey) + " AND CHILD_TYPE='WORKFLOWLINK' AND IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowKey);
            m_App.DataConn.SqlQuery(sQuery, ds, "ITEM");
            if (ds.Tables.Count > 0)
            {
                string[] sNextLinks = new string[ds.Tables[0].Rows.Count];
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    sNextLinks[i] = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[i][0]);
                }
                return sNextLinks;
            }
            return null;
        }

        /// <summary>
        /// Returns the next links of the link this instance was created from, or null when the
        /// original link cannot be found.
        /// </summary>
        public string[] GetNextLinksForInstance(string sWorkflowLinkInstanceKey)
        {
            string sLinkKey = GetOriginalLink(sWorkflowLinkInstanceKey);
            if (sLinkKey.Length > 0)
            {
                return GetNextLinksForLink(sLinkKey);
            }
            return null;
        }

        /// <summary>
        /// True when the workflow instance has a link instance created from sLinkKey whose TEXT8
        /// equals sSourceItemKey. GetPath also follows TEXT8 as the source of a link instance.
        /// </summary>
        public bool HasInstanceOfLink(string sWorkflowInstanceKey, string sLinkKey, string sSourceItemKey)
        {
            string sQuery = "SELECT ITEM_KEY FROM ITEM, ITEMREL WHERE ITEM_KEY=CHILD_KEY AND TEXT8=" + m_App.DataConn.SqlEncode(sSourceItemKey) + " AND PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowInstanceKey) + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sLinkKey);
            return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey).Length > 0;
        }

        /// <summary>
        /// Resolves the original link of every link instance in the workflow instance, so the cost
        /// grows with the number of instances, although GetOriginalLink memoizes repeats. Keys are
        /// trimmed and compared case-sensitively.
        /// </summary>
        public bool HasInstanceOfLink(string sWorkflowInstanceKey, string sLinkKey)
        {
            string[] sLinkInstanceKeys = new DornenoItemWFInstance(sWorkflowInstanceKey, m_App).GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true);
            for (int i = 0; i < sLinkInstanceKeys.Length; i++)
            {
                if (string.Compare(GetOriginalLink(sLinkInstanceKeys[i]).Trim(), sLinkKey.Trim()) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the link an instance was created from through the WFLINKORIGINAL relation. A
        /// found key is kept in m_sdLookup for the lifetime of this object. An empty result is not
        /// stored, so a missing relation is queried again on every call.
        /// </summary>
        public string GetOriginalLink(string sWorkflowLinkInstanceKey)
        {
            string sLookupKey = LookupKey("GetOriginalLink", sWorkflowLinkInstanceKey);
            string sLinkKey = Lookup(sLookupKey);
            if (sLinkKey == null || sLinkKey.Length == 0)
            {
                string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + m_App.DataConn.SqlEncode(sWorkflowLinkInstanceKey.Trim()) + " AND PARENT_TYPE='WORKFLOWLINK' AND RELTYPE_KEY='WFLINKORIGINAL' AND ITEMREL_DELETED IS NULL";
                sLinkKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
                if (sLinkKey.Length > 0)
                {
                    SetLookupValue(sLookupKey, sLinkKey);
                }
            }
            return sLinkKey;
        }

        /// <summary>
        /// Produces keys such as "GetOriginalLink.ABC", so memo entries from different functions
        /// cannot collide.
        /// </summary>
        private string LookupKey(string sFunction, string sInputKey)
        {
            return string.Format("{0}.{1}", sFunction, sInputKey);
        }

        private string Lookup(string sLookupKey)
        {
            // StringDictionary returns null for an unknown key, which GetOriginalLink treats as a
            // miss.
            return m_sdLookup[sLookupKey];
        }

        private void SetLookupValue(string sLookupKey, string sLookupValue)
        {
            m_sdLookup[sLookupKey] = sLookupValue;
        }

        /// <summary>
        /// Returns the first non-deleted USRROLE child item of sKey, with an index hint on the
        /// relation alias R.
        /// </summary>
        public string GetUserRoleKey(string sKey)
        {
            return m_App.DataConn.SqlFirstString("SELECT I.ITEM_KEY FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY=" + m_App.DataConn.SqlEncode(sKey) + " AND R.CHILD_TYPE='USRROLE' AND R.CHILD_KEY=I.ITEM_KEY AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL", Db.Index.ItemRelationParentKey, "R");
        }

        /// <summary>
        /// False when the item has no current workflow instance, so an item without a workflow
        /// never counts as handled.
        /// </summary>
        public bool ItemIsHandled(string sItemKey)
        {
            string sWorkflowInstanceKey = GetWorkflowFromItem(sItemKey);
            return sWorkflowInstanceKey.Length > 0 && WorkflowInstanceIsHandled(sWorkflowInstanceKey);
        }

        /// <summary>
        /// Reads NUM1 of the link item and maps it through the integer overload.
        /// </summary>
        public WorkFlow.LinkType GetLinkType(string sLinkKey)
        {
            string sQuery = "SELECT NUM1 FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sLinkKey);
            int iLinkType = m_App.DataConn.SqlFirstNum(sQuery);
            return GetLinkType(iLinkType);
        }

        /// <summary>
        /// Maps stored NUM1 codes to link types. The value 6, negative values and any value above 9
        /// map to Unknown. The NUM1 filters in this class, such as the visible-instance filter, use
        /// these same numbers.
        /// </summary>
        public WorkFlow.LinkType GetLinkType(int iLinkType)
        {
            switch (iLinkType)
            {
                case 0:
                    return WorkFlow.LinkType.Start;
                case 1:
                    return WorkFlow.LinkType.Decision;
                case 2:
                    return WorkFlow.LinkType.Action;
                case 3:
                    return WorkFlow.LinkType.End;
                case 4:
                    return WorkFlow.LinkType.SubWorkflow;
                case 5:
                    return WorkFlow.LinkType.Wait;
                case 7:
                    return WorkFlow.LinkType.Collect;
                case 8:
                    return WorkFlow.LinkType.Split;
                case 9:
                    return WorkFlow.LinkType.ComputerAction;
                default:
                    return WorkFlow.LinkType.Unknown;
            }
        }

        /// <summary>
        /// Unknown when the instance has no original link; otherwise the original link's NUM1
        /// decides the type.
        /// </summary>
        public WorkFlow.LinkType GetLinkInstanceType(string sLinkInstanceKey)
        {
            string sLinkKey = GetOriginalLink(sLinkInstanceKey);
            if (sLinkKey.Length > 0)
            {
                return GetLinkType(sLinkKey);
            }
            return WorkFlow.LinkType.Unknown;
        }

        /// <summary>
        /// Finds the main item that owns an instance. It accepts both current and archive relation
        /// types, so archived instances still resolve to their item.
        /// </summary>
        public string GetItemFromWorkFlowInstance(string sInstanceKey)
        {
            sInstanceKey = sInstanceKey.Trim();
            string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + m_App.DataConn.SqlEncode(sInstanceKey) + " AND PARENT_TYPE IN (" + GetWFRootItemTypes() + ") AND RELTYPE_KEY IN (" + GetWFRelTypesForRootItems(true) + ") AND ITEMREL_DELETED IS NULL";
            return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
        }

        public string GetWorkflowOriginal(string sInstanceKey)
        {
            return GetWorkflowOriginal(sInstanceKey, false);
        }

        /// <summary>
        /// Finds the WORKFLOW an instance was created from through WFORIGINAL, including relations
        /// flagged as deleted. With the flag set and no such relation, it takes the instance's
        /// first link instance and climbs from link instance to WORKFLOWLINK to WORKFLOW via
        /// GetWorkflowFromLinkInstance.
        /// </summary>
        public string GetWorkflowOriginal(string sInstanceKey, bool bFindOriginalForUnlinkedInstance)
        {
            // The key is trimmed and encoded once and reused in both queries.
            sInstanceKey = m_App.DataConn.SqlEncode(sInstanceKey.Trim());
            string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + sInstanceKey + " AND PARENT_TYPE='WORKFLOW' AND RELTYPE_KEY='WFORIGINAL'";
            string sWorkflowKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
            if (sWorkflowKey.Length == 0 && bFindOriginalForUnlinkedInstance)
            {
                sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + sInstanceKey + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND ITEMREL_DELETED IS NULL";
                string sLinkInstanceKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey);
                if (sLinkInstanceKey.Length > 0)
                {
                    sWorkflowKey = GetWorkflowFromLinkInstance(sLinkInstanceKey, "WORKFLOWLINK");
                }
            }
            return sWorkflowKey;
        }

        /// <summary>
        /// Lists the workflows under the container &lt;type&gt;WORKFLOWS, for example
        /// FOLDERWORKFLOWS, skipping those whose BOL1 is set to anything other than '0'.
        /// GetOriginalWorkflowFromArchived treats a true BOL1 as an archived version.
        /// </summary>
        public DataSet GetWorkflows(string sWorkflowType)
        {
            DataSet ds = new DataSet();
            string sQuery = "SELECT ITEM_KEY, SUBJECT1 FROM ITEM, ITEMREL WHERE ITEM_KEY=CHILD_KEY AND PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowType + "WORKFLOWS") + " AND (BOL1='0' OR BOL1 IS NULL) AND ITEM_DELETED IS NULL AND ITEMREL_DELETED IS NULL";
            m_App.DataConn.SqlQuery(sQuery, ds, "ITEM");
            return ds;
        }

        /// <summary>
        /// Adds iDays working days through the macro helper, then steps forward one hour at a time,
        /// counting only steps that land in hours 9 to 16. Example: a start of 16:30 with 2 hours
        /// steps to 17:30 and on through the night, counts 09:30 and 10:30 the next day, and
        /// returns 10:30. The hour loop itself does not skip weekends; zero or negative hours add
        /// nothing.
        /// </summary>
        public DateTime CalculateWeekDate(DateTime dStart, int iDays, int iHours)
        {
            DornenoMacro dm = new DornenoMacro(m_App);
            DateTime dtResult = dStart;
            if (iDays != 0)
            {
                dtResult = dm.AddWorkdaysMath(dtResult, iDays);
            }
            while (iHours > 0)
            {
                dtResult = dtResult.AddHours(1d);
                // Only count office hours
                if (dtResult.Hour < 17 && dtResult.Hour >= 9)
                {
                    iHours--;
                }
            }
            return dtResult;
        }

        /// <summary>
        /// True when the link has DISTALGOMANUAL as a live DISTRIBUTIONALGORITHM child. Any error
        /// is swallowed and gives false.
        /// </summary>
        public bool IsManualDistribution(string sLinkItemKey)
        {
            try
            {
                string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sLinkItemKey) + " AND CHILD_TYPE='DISTRIBUTIONALGORITHM' AND CHILD_KEY = 'DISTALGOMANUAL' AND ITEMREL_DELETED IS NULL";
                return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey).Length > 0;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Loads the link instance row (ITEM_KEY, ITEM_TIMESTAMP, NUM1, TEXT8) and builds its path
        /// from it. A null or empty key gives an empty path.
        /// </summary>
        public string GetPath(string sLinkInstanceKey)
        {
            string sPath = string.Empty;
            try
            {
                if (sLinkInstanceKey != null && sLinkInstanceKey.Length > 0)
                {
                    DataRow drLinkInstance = m_App.DataConn.SqlFirstRow("SELECT ITEM_KEY, ITEM_TIMESTAMP, NUM1, TEXT8 FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sLinkInstanceKey));
                    sPath = GetPath(drLinkInstance);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sPath;
        }

        /// <summary>
        /// A link instance's path is the comma list of source instances that led to it, oldest
        /// first. It is built by following TEXT8 back until reaching an instance with NUM1 0
        /// (Start) or no row. Example: C has TEXT8 B, B has TEXT8 A, and A is a start instance; A
        /// gives "", B gives "A", C gives "A,B". Each computed path is saved in the item's memo
        /// XML, so later calls read it directly.
        /// </summary>
        public string GetPath(DataRow drLinkInstance)
        {
            string sResult = string.Empty;
            try
            {
                if (drLinkInstance != null && DornenoGlobal.ConvertNullToInt32(drLinkInstance["NUM1"]) != 0)
                {
                    string sPath, sSourceKey;
                    string sItemKey = DornenoGlobal.ConvertNullAndTrim(drLinkInstance["ITEM_KEY"]);
                    // The timestamp is passed on when the row carries that column; rows loaded
                    // without it use an empty timestamp.
                    if (drLinkInstance.Table.Columns.Contains("ITEM_TIMESTAMP"))
                    {
                        sPath = m_App.Item.GetMemoDataFromXml(sItemKey, Item.MemoNode.Path, DornenoGlobal.ConvertNullAndTrim(drLinkInstance["ITEM_TIMESTAMP"]));
                    }
                    else
                    {
                        sPath = m_App.Item.GetMemoDataFromXml(sItemKey, Item.MemoNode.Path, string.Empty);
                    }
                    // An empty stored path triggers the recursive rebuild; the recursion depth
                    // equals the length of the TEXT8 chain.
                    if (sPath.Length == 0)
                    {
                        sSourceKey = DornenoGlobal.ConvertNullAndTrim(drLinkInstance["TEXT8"]);
                        sPath = GetPath(sSourceKey);
                        DornenoGlobal.AddStringToList(ref sPath, sSourceKey, ",");
                        SavePath(sItemKey, sPath);
                    }
                    sResult = sPath;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
        }

        /// <summary>
        /// Writes the path into the link instance's memo XML under the Path node, where GetPath
        /// looks first.
        /// </summary>
        public void SavePath(string sLinkInstanceKey, string sPath)
        {
            m_App.Item.SetMemoDataInXml(sLinkInstanceKey, Item.MemoNode.Path, sPath);
        }

        /// <summary>
        /// Runs RecalcActionType for each type in the pipe-delimited WorkflowMainItemTypes. Empty
        /// segments from leading or trailing pipes are skipped by the length check there.
        /// </summary>
        public void RecalcActionTypes()
        {
            foreach (string sType in m_App.WorkflowMainItemTypes.Split('|'))
            {
                RecalcActionType(sType);
            }
        }

        /// <summary>
        /// Sets ITEMTYPE_KEY2 of every action under &lt;type&gt;ACTION to the type, with one UPDATE
        /// per action. Example: type FOLDER updates each ACTION child of FOLDERACTION to
        /// ITEMTYPE_KEY2 = 'FOLDER'.
        /// </summary>
        public void RecalcActionType(string sType)
        {
            if (sType.Length > 0)
            {
                string sQuery = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sType + "ACTION") + " AND CHILD_TYPE='ACTION' AND ITEMREL_DELETED IS NULL";
                DataSet ds = new DataSet();
                m_App.DataConn.SqlQuery(sQuery, ds, "ITEM", Db.Index.ItemRelationParentKey);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    sQuery = "UPDATE ITEM SET ITEMTYPE_KEY2=" + m_App.DataConn.SqlEncode(sType) + " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]));
                    m_App.DataConn.SqlExec(sQuery);
                }
            }
        }

        /// <summary>
        /// Copies each action's SUBJECT1 into TEXT7 of the link instances that have that action as
        /// ACTION child. The WHERE clause only picks rows whose TEXT7 differs or is null, so a
        /// repeated run leaves matching rows alone.
        /// </summary>
        public void RecalcActivityActions()
        {
            m_App.DataConn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT7 = C.SUBJECT1",
                "WHERE A.CHILD_TYPE='ACTION' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND C.SUBJECT1 IS NOT NULL AND (B.TEXT7 <> C.SUBJECT1 OR B.TEXT7 IS NULL)",
                "TEXT7", "C.SUBJECT1, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);
        }

        /// <summary>
        /// Checks every user (by the TEXT7 user name) and every user role (by SUBJECT1) for a
        /// mismatch between the pending activities in the database and in the search index.
        /// Failures for one book are caught inside CheckAndReindexPendingActivity and the loop goes
        /// on; a failure in reading the user or role lists ends the whole run.
        /// </summary>
        public void RecalAndReindexPendingItemActivityForUserAndUserRoles()
        {
            string sUserName = string.Empty;
            string sUserRoleName = string.Empty;
            try
            {
                foreach (DataRow drUser in DornenoUser.GetAllUserList(m_App).Rows)
                {
                    sUserName = DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]);
                    CheckAndReindexPendingActivity(DornenoUser.ToUserKey18(sUserName), false);
                }
                foreach (DataRow drUserRole in m_App.UserRole.GetAllUserRoles("ROLES").Rows)
                {
                    sUserRoleName = DornenoGlobal.ConvertNullAndTrim(drUserRole["SUBJECT1"]);
                    CheckAndReindexPendingActivity(m_App.UserRole.ToUserRoleKey18(sUserRoleName), true);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Books are named AB_ACTIVE_&lt;key&gt; and AB_ASSIGN_&lt;key&gt;. Users are checked in
        /// both books with both relation types; user roles are checked only in the active book with
        /// WFPENDINGITEM.
        /// </summary>
        private void CheckAndReindexPendingActivity(string sUserOrUserRoleKey18, bool bIsUserRole = false)
        {
            string sActiveBookKey = "AB_ACTIVE_" + sUserOrUserRoleKey18;
            string sAssignBookKey = "AB_ASSIGN_" + sUserOrUserRoleKey18;
            string sItemKey = string.Empty;
            try
            {
                StringBuilder sbQuery = new StringBuilder("SELECT I.ITEM_KEY AS ITEM_KEY FROM ITEM I, ITEMREL R WHERE ");
                sbQuery.Append(bIsUserRole
                    ? string.Format("R.PARENT_KEY = {0} AND R.RELTYPE_KEY = 'WFPENDINGITEM'", m_App.DataConn.SqlEncode(sActiveBookKey))
                    : string.Format("R.PARENT_KEY IN ({0},{1}) AND R.RELTYPE_KEY IN ('WFPENDINGITEM', 'WFASSIGNUSERITEM')", m_App.DataConn.SqlEncode(sActiveBookKey), m_App.DataConn.SqlEncode(sAssignBookKey)));
                sbQuery.Append(" AND R.CHILD_TYPE = 'WORKFLOWLINKINSTANCE'  AND I.ITEM_KEY = R.CHILD_KEY AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL AND I.NUM1 IS NOT NULL");
                DataSet dsPendingItems = new DataSet();
                m_App.DataConn.SqlQuery(sbQuery.ToString(), dsPendingItems, "ITEM");
                // When the database has no pending rows for this key, nothing is done, even if the
                // index still holds entries for it.
                if (dsPendingItems.Tables["ITEM"]?.Rows != null && dsPendingItems.Tables["ITEM"].Rows.Count > 0)
                {
                    int iDbCount = dsPendingItems.Tables["ITEM"].Rows.Count;
                    // The book count is set from the database count before the index is compared.
                    CommonWeb.SetActionBookCount(m_App, sActiveBookKey, iDbCount);
                    BookSearchRequest bookSearchRequest = new BookSearchRequest();
                    bookSearchRequest.BookKey = sActiveBookKey + "|" + sAssignBookKey;
                    bookSearchRequest.SearchInPendingItemContainerKeys = true;
                    bookSearchRequest.Take = -1;
                    BookSearchResult bookSearchResult = m_App.ExternalSearchEngineServiceClient.BookSearch(bookSearchRequest);
                    int iIndexCount = bookSearchResult.TotalRecords;
                    // Equal counts are taken as agreement, and the individual items are not
                    // compared in that case.
                    if (iDbCount != iIndexCount)
                    {
                        Trace.WriteLine(string.Format("Reindexing missing pending activities for User/UserRole : {0}", sUserOrUserRoleKey18));
                        foreach (DataRow drPendingItem in dsPendingItems.Tables["ITEM"].Rows)
                        {
                            sItemKey = DornenoGlobal.ConvertNullAndTrim(drPendingItem["ITEM_KEY"]);
                            Trace.WriteLine(string.Format("Reindexing missing pending activity with itemkey : {0} for User/UserRole : {1}", sItemKey, sUserOrUserRoleKey18));
                            m_App.ExternalSearchEngineServiceClient.AddOrUpdateItem(new IndexItemObject() { ItemKey = sItemKey, ItemType = "WORKFLOWLINKINSTANCE", IndexChildRecords = false });
                            // Each database key is removed from the index result, matched ignoring
                            // case, so what remains in SearchResult are index entries with no
                            // matching database row in this pass.
                            bookSearchResult.SearchResult.Remove(bookSearchResult.SearchResult.Where(sr => string.Compare(sr.ItemKey, sItemKey, true) == 0).FirstOrDefault());
                        }
                        if (bookSearchResult.SearchResult.Count > 0)
                        {
                            Trace.WriteLine(string.Format("There are some extra index present on elastic for {0}. Processing them.", sUserOrUserRoleKey18));
                            foreach (SearchItemResult searchItemResult in bookSearchResult.SearchResult)
                            {
                                sItemKey = DornenoGlobal.ConvertNullAndTrim(searchItemResult.ItemKey);
                                // Reuses the pending-items query as a COUNT query by appending a
                                // key filter and swapping its SELECT prefix, so the same book and
                                // relation conditions decide whether a leftover entry still
                                // belongs in the index.
                                StringBuilder sbCountQuery = new StringBuilder(sbQuery.ToString());
                                sbCountQuery.Append(string.Format(" AND I.ITEM_KEY = {0}", m_App.DataConn.SqlEncode(sItemKey)));
                                sbCountQuery.Replace("SELECT I.ITEM_KEY AS ITEM_KEY", "SELECT COUNT(I.ITEM_KEY) AS COUNT");
                                // A leftover entry that the database still has is refreshed in the
                                // index; one it lacks is deleted from the index.
                                if (DornenoGlobal.ConvertNullToInt32(m_App.DataConn.SqlFirstString(sbCountQuery.ToString())) > 0)
                                {
                                    m_App.ExternalSearchEngineServiceClient.AddOrUpdateItem(new IndexItemObject() { ItemKey = sItemKey, ItemType = "WORKFLOWLINKINSTANCE", IndexChildRecords = false });
                                    Trace.WriteLine(string.Format("Reindexing missing pending activity with itemkey : {0} for User/UserRole : {1}", sItemKey, sUserOrUserRoleKey18));
                                }
                                else
                                {
                                    m_App.ExternalSearchEngineServiceClient.DeleteItem(new IndexItemObject() { ItemKey = sItemKey, ItemType = "WORKFLOWLINKINSTANCE" }, false);
                                    Trace.WriteLine(string.Format("Deleting pending activity with itemkey : {0} for User/UserRole : {1}", sItemKey, sUserOrUserRoleKey18));
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("Count of Pending Activity is same in database and elastic so skipping reindexing pending activities for User/UserRole : {0}", sUserOrUserRoleKey18));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Some error occured while reindexing pending item for User/UserRole : {0}. So skipping it for now", sUserOrUserRoleKey18));
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Writes the handler's display name into TEXT3 of link instances from their USRINFO child:
        /// surname alone, first name alone, or first name and surname joined by a space. Each
        /// update only touches rows whose TEXT3 differs or is null.
        /// </summary>
        public void RecalcActivityHandlers()
        {
            m_App.DataConn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT3 = C.SURNAME",
                "WHERE A.CHILD_TYPE='USRINFO' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND C.FIRSTNAME IS NULL AND C.SURNAME IS NOT NULL AND (B.TEXT3 <> C.SURNAME OR B.TEXT3 IS NULL)",
                "TEXT3", "C.SURNAME, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);
            m_App.DataConn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT3 = C.FIRSTNAME",
                "WHERE A.CHILD_TYPE='USRINFO' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND C.FIRSTNAME IS NOT NULL AND C.SURNAME IS NULL AND (B.TEXT3 <> C.FIRSTNAME OR B.TEXT3 IS NULL)",
                "TEXT3", "C.FIRSTNAME, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);
            // MySQL needs CONCAT for the combined name, so it gets its own statement and returns
            // before the version that uses the generic concatenation operator.
            if (m_App.DataConn.DbType == Db.DbProvider.MySql)
            {
                m_App.DataConn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT3 = CONCAT(C.FIRSTNAME, ' ', C.SURNAME)",
                    "WHERE A.CHILD_TYPE='USRINFO' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND C.FIRSTNAME IS NOT NULL AND C.SURNAME IS NOT NULL AND (B.TEXT3 <> CONCAT(C.FIRSTNAME, ' ', C.SURNAME) OR B.TEXT3 IS NULL)",
                    "TEXT3", "CONCAT(C.FIRSTNAME, ' ', C.SURNAME) AS USRNAME, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);
                return;
            }
            // SqlConcat is the provider's string-concatenation operator, placed between the parts
            // to build C.FIRSTNAME <op> ' ' <op> C.SURNAME.
            string sConcat = m_App.DataConn.SqlConcat;
            m_App.DataConn.UpdateSqlView("B", "ITEMREL A, ITEM B, ITEM C", "SET B.TEXT3 = C.FIRSTNAME" + sConcat + "' '" + sConcat + "C.SURNAME",
                "WHERE A.CHILD_TYPE='USRINFO' AND A.PARENT_TYPE='WORKFLOWLINKINSTANCE' AND A.CHILD_KEY=C.ITEM_KEY AND A.PARENT_KEY=B.ITEM_KEY AND C.FIRSTNAME IS NOT NULL AND C.SURNAME IS NOT NULL AND (B.TEXT3 <> C.FIRSTNAME" + sConcat + "' '" + sConcat + "C.SURNAME OR B.TEXT3 IS NULL)",
                "TEXT3", "C.FIRSTNAME" + sConcat + "' '" + sConcat + "C.SURNAME AS USRNAME, B.ITEM_KEY", "ITEM", "ITEM_KEY", "", false);
        }

        /// <summary>
        /// Produces two SQL expressions for an activity reference "&lt;book TEXT1&gt; -
        /// &lt;sequence&gt;": sSmallSeq pads the sequence to a fixed width and sBigSeq does not.
        /// Both refer to C.SEQUENCE; the callers rewrite that to C.IT_SEQUENCE.
        /// </summary>
        private void GetItemRefForActivity(ref string sSmallSeq, ref string sBigSeq)
        {
            // Prefix shared by the SQL Server and default branches; the MySQL branch overwrites
            // both values with CONCAT forms.
            sBigSeq = "D.TEXT1" + m_App.DataConn.SqlConcat + "' - '" + m_App.DataConn.SqlConcat;
            Db.DbProvider dbType = m_App.DataConn.DbType;
            if (dbType == Db.DbProvider.MySql)
            {
                sSmallSeq = "CONCAT(D.TEXT1, ' - ', RIGHT(CONCAT('        ',C.SEQUENCE),8))";
                sBigSeq = "CONCAT(D.TEXT1, ' - ', C.SEQUENCE)";
            }
            else if (dbType == Db.DbProvider.SqlServer)
            {
                // On SQL Server the sequence is right-aligned in a string eight characters wide.
                sSmallSeq = sBigSeq + "RIGHT('        ' " + m_App.DataConn.SqlConcat + " CONVERT(VARCHAR,C.SEQUENCE),8)";
                sBigSeq = sBigSeq + "CONVERT(VARCHAR,C.SEQUENCE)";
            }
            else
            {
                // Other providers left-pad the number to five characters with LPAD, narrower than
                // the eight characters used for MySQL and SQL Server.
                sSmallSeq = sBigSeq + "LPAD(TO_CHAR(C.SEQUENCE),5)";
                sBigSeq = sBigSeq + "TO_CHAR(C.SEQUENCE)";
            }
        }

        /// <summary>
        /// Mark-based variant of RecalcItemReferences, used when Config.UseMark is on. It runs
        /// three updates on link instances, each setting URL to the owning item and TEXT9 to a
        /// reference. Folder owners get "&lt;book TEXT1&gt; - &lt;MARK&gt;"; document and address
        /// owners get the padded or unpadded sequence, depending on IT_SEQUENCE.
        /// </summary>
        private void RecalcActivityItemReferencesMark(string sBigSeq, string sSmallSeq)
        {
            string sWhere, sHints, sMarkRef;
            if (m_App.DataConn.DbType == Db.DbProvider.MySql)
            {
                sMarkRef = "CONCAT(D.TEXT1,' - ',C.MARK)";
            }
            else
            {
                sMarkRef = "D.TEXT1" + m_App.DataConn.SqlConcat + "' - '" + m_App.DataConn.SqlConcat + "C.MARK";
            }
            // Turns C.SEQUENCE into C.IT_SEQUENCE. The second Replace undoes the "IT_IT_SEQUENCE"
            // the first would make of text already holding IT_SEQUENCE, so applying the rewrite
            // twice gives the same text.
            sBigSeq = sBigSeq.Replace("SEQUENCE", "IT_SEQUENCE").Replace("IT_IT_SEQUENCE", "IT_SEQUENCE");
            sSmallSeq = sSmallSeq.Replace("SEQUENCE", "IT_SEQUENCE").Replace("IT_IT_SEQUENCE", "IT_SEQUENCE");
            sHints = "INDEX(B) INDEX(C) INDEX(D)";
            sWhere = " WHERE B.ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND E.CHILD_KEY=B.ITEM_KEY AND E.PARENT_TYPE='WORKFLOWINSTANCE' AND F.CHILD_KEY=E.PARENT_KEY AND F.PARENT_TYPE='FOLDER' AND C.ITEM_KEY=F.PARENT_KEY AND D.ITEM_KEY=C.IT_PARENT_KEY AND (B.TEXT9 IS NULL OR B.TEXT9 <> " + sMarkRef + ") AND D.TEXT1 IS NOT NULL AND B.ITEM_DELETED IS NULL AND D.ITEM_DELETED IS NULL AND C.ITEM_DELETED IS NULL AND E.ITEMREL_DELETED IS NULL AND F.ITEMREL_DELETED IS NULL";
            m_App.DataConn.UpdateSqlView("B", " ITEM B, ITEM C, ITEM D, ITEMREL E, ITEMREL F", "SET B.URL=C.ITEM_KEY, B.TEXT9 = " + sMarkRef, sWhere, "URL, TEXT9", "C.ITEM_KEY, " + sMarkRef + " AS ITEMREF, B.ITEM_KEY", "ITEM", "ITEM_KEY", sHints, true);
            // An IT_SEQUENCE below 100000 uses the padded form and 100000 or above the unpadded
            // one. The two WHERE clauses split the rows between the two updates without overlap.
            sWhere = " WHERE B.ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND E.CHILD_KEY=B.ITEM_KEY AND E.PARENT_TYPE='WORKFLOWINSTANCE' AND F.CHILD_KEY=E.PARENT_KEY AND F.PARENT_TYPE IN ('DOCUMENT','ADDRESS') AND C.ITEM_KEY=F.PARENT_KEY AND C.IT_SEQUENCE < 100000  AND D.ITEM_KEY=C.IT_PARENT_KEY AND (B.TEXT9 IS NULL OR B.TEXT9 <> " + sSmallSeq + ") AND D.TEXT1 IS NOT NULL AND B.ITEM_DELETED IS NULL AND D.ITEM_DELETED IS NULL AND C.ITEM_DELETED IS NULL";
            m_App.DataConn.UpdateSqlView("B", " ITEM B, ITEM C, ITEM D, ITEMREL E, ITEMREL F", "SET B.URL=C.ITEM_KEY, B.TEXT9 = " + sSmallSeq, sWhere, "URL, TEXT9", "C.ITEM_KEY, " + sSmallSeq + " AS ITEMREF, B.ITEM_KEY, C.IT_PARENT_KEY AS BOOKKEY", "ITEM", "ITEM_KEY", sHints, true);
            sWhere = " WHERE B.ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND E.CHILD_KEY=B.ITEM_KEY AND E.PARENT_TYPE='WORKFLOWINSTANCE' AND F.CHILD_KEY=E.PARENT_KEY AND F.PARENT_TYPE IN ('DOCUMENT','ADDRESS') AND C.ITEM_KEY=F.PARENT_KEY AND C.IT_SEQUENCE >= 100000  AND D.ITEM_KEY=C.IT_PARENT_KEY AND (B.TEXT9 IS NULL OR B.TEXT9 <> " + sBigSeq + ") AND D.TEXT1 IS NOT NULL AND B.ITEM_DELETED IS NULL AND D.ITEM_DELETED IS NULL AND C.ITEM_DELETED IS NULL";
            m_App.DataConn.UpdateSqlView("B", " ITEM B, ITEM C, ITEM D, ITEMREL E, ITEMREL F", "SET B.URL=C.ITEM_KEY, B.TEXT9 = " + sBigSeq, sWhere, "URL, TEXT9", "C.ITEM_KEY, " + sBigSeq + " AS ITEMREF, B.ITEM_KEY", "ITEM", "ITEM_KEY", sHints, true);
        }

        /// <summary>
        /// Refreshes URL and TEXT9 of every workflow link instance from its main item: URL becomes
        /// the main item's key and TEXT9 its reference built by GetItemRefForActivity. With UseMark
        /// on, the mark-based variant runs instead.
        /// </summary>
        public void RecalcItemReferences()
        {
            string sWhere;
            string sBigSeq = "";
            string sHints;
            string sSmallSeq = "";
            GetItemRefForActivity(ref sSmallSeq, ref sBigSeq);
            if (m_App.Config.UseMark)
            {
                RecalcActivityItemReferencesMark(sBigSeq, sSmallSeq);
                return;
            }
            sHints = "INDEX(B) INDEX(C) INDEX(D)";
            sSmallSeq = sSmallSeq.Replace("SEQUENCE", "IT_SEQUENCE").Replace("IT_IT_SEQUENCE", "IT_SEQUENCE");
            sBigSeq = sBigSeq.Replace("SEQUENCE", "IT_SEQUENCE").Replace("IT_IT_SEQUENCE", "IT_SEQUENCE");
            sWhere = " WHERE";
            sWhere = sWhere + " B.ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND E.CHILD_KEY=B.ITEM_KEY AND E.PARENT_TYPE='WORKFLOWINSTANCE' AND F.CHILD_KEY=E.PARENT_KEY AND F.PARENT_TYPE IN (" + GetWFRootItemTypes() + ") AND C.ITEM_KEY=F.PARENT_KEY AND C.IT_SEQUENCE < 100000  AND D.ITEM_KEY=C.IT_PARENT_KEY AND (B.TEXT9 IS NULL OR B.TEXT9 <> " + sSmallSeq + ") AND D.TEXT1 IS NOT NULL AND B.ITEM_DELETED IS NULL AND D.ITEM_DELETED IS NULL AND C.ITEM_DELETED IS NULL";
            string sTables;
            // On SQL Server every table is read WITH(NOLOCK), so the read side of the update takes
            // no shared locks.
            if (m_App.DataConn.DbType == Db.DbProvider.SqlServer)
            {
                sTables = " ITEM B WITH(NOLOCK), ITEM C WITH(NOLOCK), ITEM D WITH(NOLOCK), ITEMREL E WITH(NOLOCK), ITEMREL F WITH(NOLOCK)";
            }
            else
            {
                sTables = " ITEM B, ITEM C, ITEM D, ITEMREL E, ITEMREL F";
            }
            // Two passes split at IT_SEQUENCE 100000 choose the padded or the unpadded reference,
            // as in RecalcActivityItemReferencesMark. The last argument is false here and true
            // there.
            m_App.DataConn.UpdateSqlView("B", sTables, "SET B.URL=C.ITEM_KEY, B.TEXT9 = " + sSmallSeq, sWhere, "URL, TEXT9", "C.ITEM_KEY, " + sSmallSeq + " AS ITEMREF, B.ITEM_KEY", "ITEM", "ITEM_KEY", sHints, false);
            sWhere = " WHERE B.ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND E.CHILD_KEY=B.ITEM_KEY AND E.PARENT_TYPE='WORKFLOWINSTANCE' AND F.CHILD_KEY=E.PARENT_KEY AND F.PARENT_TYPE IN (" + GetWFRootItemTypes() + ") AND C.ITEM_KEY=F.PARENT_KEY AND C.IT_SEQUENCE >= 100000  AND D.ITEM_KEY=C.IT_PARENT_KEY AND (B.TEXT9 IS NULL OR B.TEXT9 <> " + sBigSeq + ") AND D.TEXT1 IS NOT NULL AND B.ITEM_DELETED IS NULL AND D.ITEM_DELETED IS NULL AND C.ITEM_DELETED IS NULL";
            m_App.DataConn.UpdateSqlView("B", sTables, "SET B.URL=C.ITEM_KEY, B.TEXT9 = " + sBigSeq, sWhere, "URL, TEXT9", "C.ITEM_KEY, " + sBigSeq + " AS ITEMREF, B.ITEM_KEY", "ITEM", "ITEM_KEY", sHints, false);
        }

        /// <summary>
        /// Walks from link instance to workflow instance to main item; bRolledBack lets the first
        /// hop use relations flagged as deleted. Any failure or missing hop gives an empty string.
        /// </summary>
        public string GetItemFromWorkFlowLinkInstance(string sLinkInstanceKey, bool bRolledBack = false)
        {
            try
            {
                string sInstanceKey = GetWorkflowInstanceFromLinkInstance(sLinkInstanceKey, bRolledBack);
                if (sInstanceKey.Length > 0)
                {
                    return GetItemFromWorkFlowInstance(sInstanceKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// By default the walk climbs from link instance to WORKFLOWINSTANCE to WORKFLOW.
        /// </summary>
        public string GetWorkflowFromLinkInstance(string sLinkInstanceKey)
        {
            return GetWorkflowFromLinkInstance(sLinkInstanceKey, "WORKFLOWINSTANCE");
        }

        /// <summary>
        /// Two hops: first the link instance's parent of type sParentTypeToUse, then that parent's
        /// WORKFLOW parent. With "WORKFLOWLINK" the path is link instance to original link to
        /// workflow, which GetWorkflowOriginal uses for unlinked instances.
        /// </summary>
        public string GetWorkflowFromLinkInstance(string sLinkInstanceKey, string sParentTypeToUse)
        {
            try
            {
                string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = " + m_App.DataConn.SqlEncode(sLinkInstanceKey.TrimEnd()) + " AND PARENT_TYPE = " + m_App.DataConn.SqlEncode(sParentTypeToUse) + " AND ITEMREL_DELETED IS NULL";
                string sParentKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
                if (sParentKey.Length > 0)
                {
                    sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = " + m_App.DataConn.SqlEncode(sParentKey) + " AND PARENT_TYPE = 'WORKFLOW' AND ITEMREL_DELETED IS NULL";
                    return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// With bRolledBack true the deleted-flag condition is left out, so an instance whose
        /// relation was removed can still be found.
        /// </summary>
        public string GetWorkflowInstanceFromLinkInstance(string sLinkInstanceKey, bool bRolledBack = false)
        {
            sLinkInstanceKey = sLinkInstanceKey.TrimEnd();
            if (sLinkInstanceKey.Length > 0)
            {
                string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = " + m_App.DataConn.SqlEncode(sLinkInstanceKey) + " AND PARENT_TYPE = 'WORKFLOWINSTANCE'";
                if (!bRolledBack)
                {
                    sQuery += "AND ITEMREL_DELETED IS NULL";
                }
                return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the link instance's workflow is the built-in manual workflow key, compared
        /// ignoring case. GetWorkflowInstanceKey requires that same key as IT_PARENT_KEY.
        /// </summary>
        public bool IsManualWorkflowLinkInstance(string sLinkInstanceKey)
        {
            return string.Compare(GetWorkflowFromLinkInstance(sLinkInstanceKey), "DECOSMANUALWORKFLOW", true) == 0;
        }

        /// <summary>
        /// Looks at the first live relation from a root item type to this instance. The instance is
        /// unlinked when that relation type ends with ARCHIVEWF, as in FOLDERARCHIVEWF.
        /// </summary>
        public bool IsUnlinkedWorkflowInstance(string sInstanceKey)
        {
            try
            {
                string sQuery = "SELECT RELTYPE_KEY FROM ITEMREL WHERE CHILD_KEY=" + m_App.DataConn.SqlEncode(sInstanceKey) + " AND PARENT_TYPE IN (" + GetWFRootItemTypes() + ") AND ITEMREL_DELETED IS NULL";
                return m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey).EndsWith("ARCHIVEWF");
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Returns the instance's instantiated links, or null for an empty key or a failure.
        /// </summary>
        public DataTable GetAllWFLinkInstanceFromWFInstance(string sWorkflowInstanceKey)
        {
            DataTable dtResult = null;
            try
            {
                if (sWorkflowInstanceKey.Length > 0)
                {
                    dtResult = new DornenoItemWFInstance(sWorkflowInstanceKey, m_App).GetInstantiatedLinks(sWorkflowInstanceKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return dtResult;
        }

        /// <summary>
        /// Counts non-deleted WORKFLOW items under &lt;TYPE&gt;WORKFLOWS whose BOL1 is null; the
        /// type is upper-cased first. Errors are swallowed and give 0.
        /// </summary>
        public int GetWorkflowCountForType(string sItemType)
        {
            int iCount = 0;
            try
            {
                string sQuery = "SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemType.ToUpper() + "WORKFLOWS") + " AND ITEMTYPE_KEY='WORKFLOW' AND ITEM_DELETED IS NULL AND BOL1 IS NULL";
                iCount = m_App.DataConn.SqlFirstNum(sQuery, Db.Index.ItemITParentKeyNumeric);
            }
            catch
            {
            }
            return iCount;
        }

        /// <summary>
        /// Answers from the HASWFFOR&lt;type&gt; global variable when it already converts to true.
        /// Otherwise it runs a one-row query and sets that variable to "1" when a workflow exists.
        /// Only a positive answer is remembered, so types without workflows are queried on every
        /// call.
        /// </summary>
        public bool HasWorkflowsForType(string sItemType)
        {
            try
            {
                string sGlobalVar = "HASWFFOR" + sItemType;
                if (DornenoGlobal.ConvertNullToBool(m_App.Config.GetGlobalVar(sGlobalVar, "0")))
                {
                    return true;
                }
                string sQuery = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemType.ToUpper() + "WORKFLOWS") + " AND ITEMTYPE_KEY='WORKFLOW' AND ITEM_DELETED IS NULL AND BOL1 IS NULL";
                // Row limiting differs per provider: LIMIT for MySQL, TOP 1 for SQL Server, ROWNUM
                // for Oracle. Any other provider falls back to a full count.
                switch (m_App.DataConn.DbType)
                {
                    case Db.DbProvider.MySql:
                        sQuery += " LIMIT 0,1";
                        break;
                    case Db.DbProvider.SqlServer:
                        sQuery = sQuery.Replace("SELECT ", "SELECT TOP 1 ");
                        break;
                    case Db.DbProvider.Oracle:
                        sQuery += " AND ROWNUM <= 1";
                        break;
                    default:
                        return GetWorkflowCountForType(sItemType) > 0;
                }
                if (m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemITParentKeyNumeric).Length > 0)
                {
                    m_App.Config.SetGlobalVar(sGlobalVar, "1");
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        public bool HasActiveWorkflowLinks(string sItemKey)
        {
            return HasActiveWorkflowLinks(sItemKey, false);
        }

        /// <summary>
        /// Without the flag, returns true when any unhandled link instance with NUM1 1, 2, 10 or 11
        /// exists. With the flag, informative link instances are ignored and only a non-informative
        /// one counts. Errors give false.
        /// </summary>
        public bool HasActiveWorkflowLinks(string sItemKey, bool bConsiderExplanatoryActions)
        {
            bool bResult = false;
            try
            {
                DataTable dtActive = GetActiveWorkflowLinkInstances(sItemKey);
                if (bConsiderExplanatoryActions)
                {
                    if (dtActive != null && dtActive.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtActive.Rows.Count; i++)
                        {
                            string sLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(dtActive.Rows[i]["ITEM_KEY"]);
                            if (!IsInformativeLinkInstance(sLinkInstanceKey))
                            {
                                bResult = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // GetActiveWorkflowLinkInstances returns null for zero rows, so a non-null
                    // table already means at least one row.
                    bResult = dtActive != null;
                }
            }
            catch
            {
            }
            return bResult;
        }

        public DataTable GetActiveWorkflowLinkInstances(string sItemKey)
        {
            return GetActiveWorkflowLinkInstances(sItemKey, false);
        }

        public DataTable GetActiveWorkflowLinkInstances(string sItemKey, bool bIncludeDetails)
        {
            return GetWorkflowLinkInstances(sItemKey, bIncludeDetails, false);
        }

        /// <summary>
        /// Same query as the active variant but with handled link instances included.
        /// </summary>
        public DataTable GetSearchableWorkflowLinkInstances(string sItemKey)
        {
            return GetWorkflowLinkInstances(sItemKey, false, true);
        }

        /// <summary>
        /// Shared query for the active and the searchable link instances of a main item, over every
        /// non-archive workflow relation type. bIncludeDetails adds TEXT6, TEXT3, TEXT7, DATE1 and
        /// DATE3 for callers such as GetActiveHandlersDetail; bIncludeHandled drops the PROCESSED
        /// condition.
        /// </summary>
        private DataTable GetWorkflowLinkInstances(string sItemKey, bool bIncludeDetails, bool bIncludeHandled)
        {
            DataTable dtResult = null;
            string sRelTypes = string.Empty;
            try
            {
                sRelTypes = GetWFRelTypesForRootItems(false);
                // Unhandled means PROCESSED is null or is neither 'Y' nor 'J'.
                string sQuery = "SELECT ITEM_KEY" + (bIncludeDetails ? ",TEXT6, TEXT3, TEXT7, DATE1, DATE3" : string.Empty) +
                    " FROM ITEMREL R1, ITEMREL R2, ITEM WHERE R1.PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemKey) +
                    " AND R1.CHILD_TYPE='WORKFLOWINSTANCE' AND R1.RELTYPE_KEY IN (" + sRelTypes + ") AND R1.CHILD_KEY=R2.PARENT_KEY AND R2.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND ITEM_DELETED IS NULL AND R2.CHILD_KEY=ITEM_KEY AND NUM1 IN (1,2,10,11)" +
                    (!bIncludeHandled ? " AND (PROCESSED IS NULL OR (PROCESSED <> 'Y' AND PROCESSED <> 'J'))" : "") +
                    " AND R1.ITEMREL_DELETED IS NULL AND R2.ITEMREL_DELETED IS NULL ORDER BY R1.SEQUENCE, R2.SEQUENCE";
                sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R1");
                sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R2");
                DataSet ds = new DataSet("ITEM");
                m_App.DataConn.SqlQuery(sQuery, ds, "ITEM");
                // Zero rows become null, which HasActiveWorkflowLinks depends on.
                if (ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    dtResult = ds.Tables[0];
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return dtResult;
        }

        /// <summary>
        /// Returns the item's manual workflow instance, or null when it has none or loading fails.
        /// LinkManualWorkflowAction creates an instance in that case.
        /// </summary>
        public IDornenoItemWFInstance GetManualWorkflowInstanceFromItem(string sItemKey, string sItemType)
        {
            string sInstanceKey = string.Empty;
            try
            {
                sInstanceKey = GetWorkflowInstanceKey(sItemKey, sItemType);
                if (sInstanceKey.Length > 0)
                {
                    return (IDornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, m_App, "WORKFLOWINSTANCE");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }

        /// <summary>
        /// Finds an instance linked as &lt;type&gt;WF whose IT_PARENT_KEY is the manual workflow.
        /// An empty sItemType is first read from the item.
        /// </summary>
        private string GetWorkflowInstanceKey(string sItemKey, string sItemType)
        {
            string sInstanceKey = string.Empty;
            try
            {
                if (sItemType.Length == 0)
                {
                    sItemType = m_App.Item.GetItemType(sItemKey);
                }
                string sQuery = "SELECT ITEM_KEY FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY=" + m_App.DataConn.SqlEncode(sItemKey);
                sQuery = sQuery + " AND R.CHILD_TYPE='WORKFLOWINSTANCE' AND R.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sItemType + "WF");
                sQuery += " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_KEY=R.CHILD_KEY AND I.IT_PARENT_KEY='DECOSMANUALWORKFLOW' AND I.ITEM_DELETED IS NULL";
                sInstanceKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey, "R");
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sInstanceKey;
        }

        public string TranslateStatus(string sValue)
        {
            // The target language defaults to NL.
            return TranslateStatus(sValue, "NL");
        }

        public string TranslateStatus(string sValue, string sTargetLanguage)
        {
            try
            {
                // The mapping string pairs values across languages by index, for example EN[1]
                // with COMPLETED and HANDLED and NL[1] with AFGEHANDELD, which is the NL form
                // GetActionBookKey expects. On an error the input is returned unchanged.
                sValue = DornenoGlobal.TranslateValue("EN[0]=ACTIVE|EN[1]=COMPLETED|EN[1]=HANDLED|EN[2]=SUSPENDED|EN[2]=WAIT|EN[3]=FORWARDEDNL[0]=ACTIEF|NL[1]=AFGEHANDELD|NL[2]=WACHT|NL[3]=DOORGESTUURDDE[0]=AKTIV|DE[1]=ERLEDIGT|DE[2]=ZURÜCKGESTELLT|DE[3]=WEITERGELEITEDFR[0]=ACTIF|FR[1]=TRAITÉ|FR[2]=EN ATTENTE|FR[3]=ENVOYÉ", sValue, sTargetLanguage);
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return sValue;
        }

        public string TranslateChekclistOutcome(string sValue, string sTargetLanguage)
        {
            // Translates the accepted and rejected checklist outcomes by index. A null or empty
            // value or language returns the value untouched.
            try
            {
                if (!string.IsNullOrEmpty(sValue) && !string.IsNullOrEmpty(sTargetLanguage))
                {
                    sValue = DornenoGlobal.TranslateValue("EN[0]=ACCEPTED|EN[1]=REJECTED|NL[0]=GEACCEPTEERD|NL[1]=GEWEIGERD|", sValue, sTargetLanguage);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return sValue;
        }

        public string GetActionBookKey(string sUserName, string sActionStatus)
        {
            // Builds a personal action-book key AB_<TYPE>_<user key 18> from a status written in
            // any supported language. The status is first translated to NL; then AFGEHANDELD maps
            // to HANDLED, DOORGESTUURD to FORWARDED, WACHT to INACTIVE and anything else to
            // ACTIVE. Example: "COMPLETED" gives AB_HANDLED_ followed by ToUserKey18 of the user
            // name.
            sActionStatus = TranslateStatus(sActionStatus);
            string sBookType;
            switch (sActionStatus.ToUpper())
            {
                case "AFGEHANDELD":
                    sBookType = "HANDLED";
                    break;
                case "DOORGESTUURD":
                    sBookType = "FORWARDED";
                    break;
                case "WACHT":
                    sBookType = "INACTIVE";
                    break;
                default:
                    sBookType = "ACTIVE";
                    break;
            }
            return "AB_" + sBookType.ToUpper() + "_" + DornenoUser.ToUserKey18(sUserName);
        }

        public string GetActionBookUserName(string sActionBookKey)
        {
            // Reverses GetActionBookKey by taking the text after the underscore that follows
            // position 3 and passing it to FromUserKey18. Example: in "AB_ACTIVE_XYZ" that
            // underscore is at index 9, so "XYZ" is decoded. Keys that do not start with AB_, or
            // have nothing after the second underscore, give an empty string.
            if (sActionBookKey.StartsWith("AB_"))
            {
                int iSeparator = sActionBookKey.IndexOf('_', 3);
                if (iSeparator > 3 && iSeparator < sActionBookKey.Length - 1)
                {
                    return m_App.User.FromUserKey18(sActionBookKey.Substring(iSeparator + 1), true);
                }
            }
            return string.Empty;
        }

        public string GetOriginalWorkflowFromArchived(string sArchivedWFKey)
        {
            // Follows WFORIGINALVERSION from an archived workflow (BOL1 true) to its child
            // workflow and recurses while the next one is also archived. It returns the first
            // non-archived key reached, or the input when no step applies. A relation that points
            // to the key itself ends the walk.
            string sResult = sArchivedWFKey;
            try
            {
                if (sArchivedWFKey != null && sArchivedWFKey.Length > 0 && DornenoGlobal.ConvertNullToBool(m_App.Item.QueryField("BOL1", sArchivedWFKey)))
                {
                    string sQuery = "SELECT ITEMREL.CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = " + m_App.DataConn.SqlEncode(sArchivedWFKey) + " AND CHILD_TYPE='WORKFLOW'  AND RELTYPE_KEY = 'WFORIGINALVERSION' AND ITEMREL_DELETED IS NULL ";
                    sResult = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey);
                    if (sResult.Length > 0 && string.Compare(sResult, sArchivedWFKey, true) != 0)
                    {
                        sResult = GetOriginalWorkflowFromArchived(sResult);
                    }
                    else
                    {
                        sResult = sArchivedWFKey;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
        }

        public string GetLatestWorkflowFromArchived(string sArchivedWFKey)
        {
            // Same walk in the other direction: from an archived workflow to the parent that holds
            // the WFORIGINALVERSION relation, repeating while that parent is archived too.
            string sResult = sArchivedWFKey;
            try
            {
                if (sArchivedWFKey != null && sArchivedWFKey.Length > 0 && DornenoGlobal.ConvertNullToBool(m_App.Item.QueryField("BOL1", sArchivedWFKey)))
                {
                    string sQuery = "SELECT ITEMREL.PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = " + m_App.DataConn.SqlEncode(sArchivedWFKey) + " AND PARENT_TYPE='WORKFLOW'  AND RELTYPE_KEY = 'WFORIGINALVERSION' AND ITEMREL_DELETED IS NULL ";
                    sResult = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationChildKey);
                    if (sResult.Length > 0 && string.Compare(sResult, sArchivedWFKey, true) != 0)
                    {
                        sResult = GetLatestWorkflowFromArchived(sResult);
                    }
                    else
                    {
                        sResult = sArchivedWFKey;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
        }

        public List<string> GetArchivedWorkflowKeys(string sWorkflowItemKey)
        {
            // Collects the chain of WFORIGINALVERSION children starting at a workflow, one query
            // per step, including relations flagged as deleted. The Contains check stops at a key
            // already seen, so a cyclic chain ends instead of looping. The starting key is not put
            // in the list unless the chain leads back to it.
            List<string> lstArchivedKeys = new List<string>();
            try
            {
                const string sQueryFormat = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY={0} AND CHILD_TYPE='WORKFLOW' AND RELTYPE_KEY='WFORIGINALVERSION'";
                string sArchivedKey = Application.DataConn.SqlFirstString(string.Format(sQueryFormat, Application.DataConn.SqlEncode(sWorkflowItemKey)), "ITEMREL_IDX2");
                while (!string.IsNullOrEmpty(sArchivedKey) && !lstArchivedKeys.Contains(sArchivedKey))
                {
                    lstArchivedKeys.Add(sArchivedKey);
                    sArchivedKey = Application.DataConn.SqlFirstString(string.Format(sQueryFormat, Application.DataConn.SqlEncode(sArchivedKey)), "ITEMREL_IDX2");
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return lstArchivedKeys;
        }

        public List<string> GetDefaultWorkflowBooksFromWorkflowKey(string sWorkflowItemKey)
        {
            // Returns the distinct parents (IT_PARENT_KEY) of DEFAULTWORKFLOWSETTING items whose
            // TEXT1 equals this workflow key. An empty key gives an empty list.
            List<string> lstBooks = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(sWorkflowItemKey))
                {
                    string sQuery = "SELECT DISTINCT IT_PARENT_KEY FROM ITEM WHERE ITEMTYPE_KEY='DEFAULTWORKFLOWSETTING' AND ITEM_DELETED IS NULL AND TEXT1=" + Application.DataConn.SqlEncode(sWorkflowItemKey);
                    DataSet ds = new DataSet();
                    Application.DataConn.SqlQuery(sQuery, ds, "ITEM", Db.Index.ItemTypeKey);
                    if (ds.Tables.Count > 0)
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            lstBooks.Add(DornenoGlobal.ConvertNullAndTrim(dr[0]));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return lstBooks;
        }

        public int CountWorkflowLinks(string sMainItemKey, string sMainItemType)
        {
            try
            {
                // Counts the current workflow instances of a main item. The type is encoded
                // without quotes (second argument false) because it sits inside the literal
                // '<type>WF'.
                string sQuery = "SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY = " + m_App.DataConn.SqlEncode(sMainItemKey) + " AND CHILD_TYPE = 'WORKFLOWINSTANCE' AND RELTYPE_KEY = '" + m_App.DataConn.SqlEncode(sMainItemType, false) + "WF' AND ITEMREL_DELETED IS NULL";
                return m_App.DataConn.SqlFirstNum(sQuery, Db.Index.ItemRelationParentKey);
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return 0;
        }

        public string GetWorkflowKeysFromDefaultWorkflowSetting(string sDefaultWorkflowKey)
        {
            // Returns the workflow keys of a default-workflow setting: TEXT1 when it is set;
            // otherwise, when TEXT2 is set, the inner text of each child of the memo XML's first
            // node, joined with '|'. Unlike most members here, exceptions are rethrown to the
            // caller.
            string sWorkflowKeys = string.Empty;
            try
            {
                if (sDefaultWorkflowKey.Length > 0)
                {
                    IDornenoItem diSetting = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sDefaultWorkflowKey, m_App);
                    if (diSetting != null && diSetting.Exists)
                    {
                        sWorkflowKeys = DornenoGlobal.ConvertNullAndTrim(diSetting.ItemDataRow["TEXT1"]);
                        if (sWorkflowKeys.Length == 0 && DornenoGlobal.ConvertNullAndTrim(diSetting.ItemDataRow["TEXT2"]).Length > 0)
                        {
                            string sMemo = diSetting.Memo;
                            if (sMemo.Length > 0)
                            {
                                XmlDocument xmlMemo = new XmlDocument();
                                xmlMemo.LoadXml(sMemo);
                                foreach (XmlNode xNode in xmlMemo.FirstChild.ChildNodes)
                                {
                                    DornenoGlobal.AddStringToList(ref sWorkflowKeys, DornenoGlobal.ConvertNullAndTrim(xNode.InnerText), "|");
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return sWorkflowKeys;
        }

        public string GetWFRelTypesForRootItems(bool bIncludeArchiveRelType)
        {
            // Returns a comma list of quoted relation types from RELTYPE that link a workflow root
            // item type to WORKFLOWINSTANCE, optionally leaving out the ARCHIVEWF ones. The result
            // is kept in the App's in-memory cache under "WFRelTypes" or "ARCHWFRelTypes" and is
            // not rebuilt here. When RootItemTypes is empty, the fixed ADDRESS/DOCUMENT/FOLDER
            // list is cached.
            string sRelTypes = "'ADDRESSWF', 'DOCUMENTWF', 'FOLDERWF'";
            try
            {
                string sCacheKey = (bIncludeArchiveRelType ? "ARCH" : "") + "WFRelTypes";
                if (m_App.Cache.InMemoryCache[sCacheKey] == null)
                {
                    if (m_App.Item.RootItemTypes.Length > 0)
                    {
                        // Cleared before the loop, so a query with no matching rows caches an
                        // empty list.
                        sRelTypes = "";
                        string sQuery = "SELECT RELTYPE_KEY FROM RELTYPE WHERE PARENT_TYPE IN ({0}) AND CHILD_TYPE = 'WORKFLOWINSTANCE'";
                        DataSet ds = new DataSet();
                        m_App.DataConn.SqlQuery(string.Format(sQuery, GetWFRootItemTypes()), ds, "RELTYPE", Db.Index.RelTypeParentType);
                        if (ds != null && ds.Tables.Count > 0)
                        {
                            string sRelType = string.Empty;
                            foreach (DataRow dr in ds.Tables["RELTYPE"].Rows)
                            {
                                sRelType = DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]);
                                if (sRelType.Length > 0)
                                {
                                    if (bIncludeArchiveRelType || !sRelType.EndsWith("ARCHIVEWF"))
                                    {
                                        DornenoGlobal.AddFieldToFieldList(ref sRelTypes, m_App.DataConn.SqlEncode(sRelType));
                                    }
                                }
                            }
                        }
                    }
                    m_App.Cache.InMemoryCache[sCacheKey] = sRelTypes;
                }
                else
                {
                    sRelTypes = DornenoGlobal.ConvertNullAndTrim(m_App.Cache.InMemoryCache[sCacheKey]);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sRelTypes;
        }

        private string GetWFRootItemTypes()
        {
            // Turns WorkflowMainItemTypes such as "|ADDRESS|FOLDER|" into "'ADDRESS','FOLDER'" for
            // SQL IN lists. If reading the setting throws, the fixed three-type default is kept.
            string sItemTypes = "'ADDRESS', 'DOCUMENT', 'FOLDER'";
            try
            {
                sItemTypes = m_App.WorkflowMainItemTypes;
                sItemTypes = sItemTypes.TrimEnd('|');
                sItemTypes = sItemTypes.TrimStart('|');
                sItemTypes = "'" + sItemTypes.Replace("|", "','") + "'";
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sItemTypes;
        }

        public string GetActionCodeKeyFromName(string sActionCodeName)
        {
            return GetActionCodeKeyFromName(sActionCodeName, string.Empty);
        }

        public string GetActionCodeKeyFromName(string sActionCodeName, string sActionCodeType)
        {
            // Finds an ACTION item by its SUBJECT1 ignoring case: the value is upper-cased and the
            // column is upper-cased where the provider needs it. The search can be limited to
            // <type>ACTION, and among duplicates the newest ITEM_TIMESTAMP wins. An empty name
            // gives an empty key.
            string sActionCodeKey = string.Empty;
            string sQuery = string.Empty;
            try
            {
                sActionCodeName = sActionCodeName.Trim();
                sActionCodeType = sActionCodeType.Trim();
                if (sActionCodeName.Length > 0)
                {
                    sQuery = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='ACTION'";
                    if (sActionCodeType.Length > 0)
                    {
                        sQuery = sQuery + " AND IT_PARENT_KEY =" + m_App.DataConn.SqlEncode(sActionCodeType + "ACTION");
                    }
                    sQuery = sQuery + " AND ITEM_DELETED IS NULL AND " + m_App.DataConn.UpperWhenNeeded("SUBJECT1") + "=" + m_App.DataConn.SqlEncode(sActionCodeName.ToUpper()) + " ORDER BY ITEM_TIMESTAMP DESC";
                    // The index hint follows the filter in use: the parent-key index when a type
                    // restricts IT_PARENT_KEY, and the item-type index otherwise.
                    sActionCodeKey = m_App.DataConn.SqlFirstString(sQuery, sActionCodeType.Length > 0 ? Db.Index.ItemITParentKeyNumeric : Db.Index.ItemTypeKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sActionCodeKey;
        }

        public string GetTemplateKeysFromActionCode(string sActionCodeKey)
        {
            // Returns the BLOB templates related to the action through ITEMTEMPLATEACTION,
            // combined by GetStringFromDataSet. An empty key or no rows gives an empty string.
            string sTemplateKeys = string.Empty;
            try
            {
                if (sActionCodeKey.Length > 0 && m_App != null)
                {
                    string sQuery = "SELECT PARENT_KEY FROM ITEMREL WHERE RELTYPE_KEY='ITEMTEMPLATEACTION' AND CHILD_KEY=" + m_App.DataConn.SqlEncode(sActionCodeKey) + " AND PARENT_TYPE='BLOB' AND CHILD_TYPE='ACTION' AND ITEMREL_DELETED IS NULL ";
                    DataSet ds = new DataSet();
                    m_App.DataConn.SqlQuery(sQuery, ds, "TEMPLATES", Db.Index.ItemRelationChildKey);
                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                    {
                        sTemplateKeys = DornenoGlobal.GetStringFromDataSet(ds, "PARENT_KEY");
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sTemplateKeys;
        }

        public bool IsAuthenticationRequiredForAction(string sActionCodeKey)
        {
            // True when BOL4 of the action reads as a positive number; an empty key or an error
            // gives false.
            bool bResult = false;
            try
            {
                if (!string.IsNullOrEmpty(sActionCodeKey))
                {
                    string sQuery = "SELECT BOL4 FROM ITEM WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(sActionCodeKey);
                    bResult = m_App.DataConn.SqlFirstNum(sQuery) > 0;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public void TerminateWorkflowInstance(string sWFInstKey)
        {
            // Passes no main item; TerminateWorkflowInstance looks it up when it is needed.
            TerminateWorkflowInstance(null, sWFInstKey);
        }

        public void TerminateWorkflowInstance(IDornenoItem diMainItem, string sWFInstKey)
        {
            // Ends an instance by creating an instance of its workflow's End link, unless one
            // already exists or the workflow has no End link. The new item is linked to the
            // instance with WFINSTANCELINK and committed with linked math macro updates disabled,
            // and the main item is then marked processed. Errors are only traced, so the caller
            // cannot tell whether the instance was ended.
            try
            {
                string sEndLinkKey = string.Empty;
                // HasEndLinkInstance fills sEndLinkKey even when it returns false, which is why
                // both results are checked here.
                if (!HasEndLinkInstance(sWFInstKey, ref sEndLinkKey) && sEndLinkKey.Length > 0)
                {
                    IDornenoItemWFLink diEndLink = (IDornenoItemWFLink)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sEndLinkKey, m_App);
                    // The loaded item's own LinkType must be End before anything is created.
                    if (diEndLink.LinkType == WorkFlow.LinkType.End)
                    {
                        // NewItem is called on the link object with the link key and type
                        // WORKFLOWLINKINSTANCE, and that same object is then linked and committed
                        // as the new instance.
                        diEndLink.NewItem(sEndLinkKey, "WORKFLOWLINKINSTANCE");
                        diEndLink.LinkItemByKey(sWFInstKey, "WFINSTANCELINK", true);
                        diEndLink.DisableUpdateLinkedMathMacros = true;
                        diEndLink.Commit();
                        if (diMainItem == null)
                        {
                            // CancelItem passes null for manual link instances, so the main item
                            // is resolved from the instance here.
                            diMainItem = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(GetItemFromWorkFlowInstance(sWFInstKey), m_App, null);
                        }
                        diMainItem.SetItemAsProcessed(true);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        public bool HasEndLinkInstance(string sWFInstKey)
        {
            // Discards the End link key; errors give false.
            bool bResult = false;
            try
            {
                string sEndLinkKey = string.Empty;
                return HasEndLinkInstance(sWFInstKey, ref sEndLinkKey);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public bool HasEndLinkInstance(string sWFInstKey, ref string sEndLinkKey)
        {
            // Finds the End link (NUM1 equal to the End value) of the instance's original workflow
            // and checks whether the instance already has an instance of it. sEndLinkKey is set
            // even when the answer is false, so TerminateWorkflowInstance can create the missing
            // one.
            bool bResult = false;
            try
            {
                if (sWFInstKey.TrimEnd().Length > 0)
                {
                    string sWorkflowKey = GetWorkflowOriginal(sWFInstKey);
                    string sQuery = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowKey) + " AND ITEMTYPE_KEY='WORKFLOWLINK' AND NUM1=" + ((int)WorkFlow.LinkType.End).ToString();
                    sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemITParentKeyNumeric);
                    sEndLinkKey = m_App.DataConn.SqlFirstString(sQuery);
                    bResult = HasInstanceOfLink(sWFInstKey, sEndLinkKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public string ComputerActionPath
        {
            // The '#'-separated list of link keys recorded for computer actions;
            // ComputerActionPathAppend adds to it.
            get
            {
                return m_sComputerActionPath;
            }
            set
            {
                m_sComputerActionPath = value;
            }
        }

        public void ComputerActionPathAppend(string sWorkflowLinkKey)
        {
            // Appends a link key with '#' unless ComputerActionPathContains already finds it.
            // Example: an empty path, then A, then B gives "A#B"; appending A again leaves it
            // unchanged.
            if (!ComputerActionPathContains(sWorkflowLinkKey))
            {
                if (ComputerActionPath.Length > 0)
                {
                    ComputerActionPath += "#";
                }
                ComputerActionPath += sWorkflowLinkKey;
            }
        }

        public bool ComputerActionPathContains(string sWorkflowLinkKey)
        {
            // A substring test, so a key that occurs inside another stored key also counts as
            // present.
            return ComputerActionPath.IndexOf(sWorkflowLinkKey) >= 0;
        }

        public string GetProfileFromActionName(string sActionCodeName, string sActionCodeType)
        {
            // Resolves the action by name and type, then reads its profile.
            try
            {
                string sActionCodeKey = GetActionCodeKeyFromName(sActionCodeName, sActionCodeType);
                return GetProfileFromActionCodeKey(sActionCodeKey);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return string.Empty;
        }

        public string GetProfileFromActionCodeKey(string sActionCodeKey)
        {
            // Returns the action's ITEMPROFILE_KEY. When that is empty or the action is missing,
            // it returns WORKFLOWLINKINSTANCE if workflow is enabled in config, and ACTIVITYDEF
            // otherwise.
            string sProfileKey = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(sActionCodeKey))
                {
                    string sQuery = "SELECT ITEMPROFILE_KEY FROM ITEM WHERE ITEM_KEY =" + m_App.DataConn.SqlEncode(sActionCodeKey) + " AND ITEM_DELETED IS NULL";
                    sProfileKey = m_App.DataConn.SqlFirstString(sQuery);
                }
                if (sProfileKey.Length == 0)
                {
                    sProfileKey = m_App.Config.UseWorkflow ? "WORKFLOWLINKINSTANCE" : "ACTIVITYDEF";
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sProfileKey;
        }

        public DornenoChecklistInstance GetChecklistInstance(string sDecisionWFLinkInstanceKey)
        {
            // Creates the decision link instance object through the item helper with the Decision
            // type code and returns its checklist instance. An object that is not a decision fails
            // the cast, which is traced and gives null.
            DornenoChecklistInstance checklistInstance = null;
            try
            {
                sDecisionWFLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(sDecisionWFLinkInstanceKey);
                if (sDecisionWFLinkInstanceKey.Length > 0)
                {
                    checklistInstance = ((IDornenoItemDecisionLinkInstance)m_App.Item.InstantiateLinkInstanceObject(sDecisionWFLinkInstanceKey, (int)WorkFlow.LinkType.Decision)).ChecklistInstance;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return checklistInstance;
        }

        public bool HandleAfterSigning(string sActionCodeKey)
        {
            bool bResult = false;
            // Reads BOL5 of the action as a number and converts it to bool; errors give false.
            try
            {
                string sQuery = "SELECT BOL5 FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sActionCodeKey);
                bResult = DornenoGlobal.ConvertNullToBool(m_App.DataConn.SqlFirstNum(sQuery));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public IDornenoItemEndLinkInstance GetEndLinkInstance(string sWfInstanceKey)
        {
            // Returns the instance's End link instance only when it is handled: NUM1 3,
            // upper-cased MARK equal to 'AFGEHANDELD' and PROCESSED 'Y' or 'J'. Otherwise the
            // result is null.
            IDornenoItemEndLinkInstance diEndLinkInstance = null;
            try
            {
                if (sWfInstanceKey != null && sWfInstanceKey.Length > 0 && m_App != null)
                {
                    string sQuery = "SELECT ITEM_KEY FROM ITEMREL, ITEM WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sWfInstanceKey) + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND CHILD_KEY=ITEM_KEY AND ITEMREL_DELETED IS NULL AND NUM1=3 AND " + m_App.DataConn.UpperWhenNeeded("MARK") + " = 'AFGEHANDELD' AND PROCESSED IN ('Y','J') AND ITEM_DELETED IS NULL";
                    string sEndLinkInstanceKey = m_App.DataConn.SqlFirstString(sQuery, Db.Index.ItemRelationParentKey);
                    if (sEndLinkInstanceKey.Length > 0)
                    {
                        diEndLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sEndLinkInstanceKey, m_App, "WORKFLOWLINKINSTANCE") as IDornenoItemEndLinkInstance;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return diEndLinkInstance;
        }

        public string GetMainItemUserRoleKey(IDornenoItem diMainItem)
        {
            // Reads the main item's field that is bound to the USERROLE table and turns the role
            // name stored there into a role key. The result is empty when the form has no such
            // field, the field is empty or anything fails.
            try
            {
                if (diMainItem != null && diMainItem.FormFields != null && diMainItem.ItemDataRow != null)
                {
                    DornenoField field = diMainItem.FormFields.GetFieldFromTableKey("USERROLE");
                    if (field != null && string.Compare(field.TableKey, "USERROLE", true) == 0)
                    {
                        string sUserRoleName = DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[field.Field]);
                        if (sUserRoleName.Length > 0)
                        {
                            return DornenoUserRole.GetUserRoleKeyFromName(sUserRoleName, m_App, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return string.Empty;
        }

        public string FindChooseResultLink(DornenoItem.IDornenoItemFolder dif, string sWorkflowKey, string sTableKey)
        {
            // The folder argument is not used; the call goes to the two-argument overload.
            return FindChooseResultLink(sWorkflowKey, sTableKey);
        }

        public string FindChooseResultLink(string sWorkflowKey)
        {
            // A null table key makes the lookup fall back to GetResultTableKey.
            return FindChooseResultLink(sWorkflowKey, null);
        }

        /// <summary>
        /// Find the outcome 'Afronden' Link that is the result of creating a document 
        /// </summary>
        /// <param name="sWorkflowKey">WORKFLOW_KEY</param>
        /// <param name="sTableKey">Table containing result of the script. If null the WORKFLOWS.DEPARTMENT field will be used</param>
        /// <returns></returns>
        public string FindChooseResultLink(string sWorkflowKey, string sTableKey)
        {
            // Resolution order: the expiring cache, the workflow's URL field, then a link whose
            // WFOUTCOMETABLE is the result table. When the table has exactly one active result, it
            // next tries a checklist decision link named after the workflow and that result, and
            // finally a computer-action link whose TEXT7 matches the localized post-process
            // description. A found key is written back to URL and to the cache.
            string sResult = string.Empty;
            try
            {
                // One cache key per workflow; only non-empty values are cached, so a workflow
                // without a result link is searched again on every call.
                string sWfResultLinkKey = "WfResultLinkKey_" + sWorkflowKey;
                string sTryFromCache = m_App.Cache.ExpiringCache[sWfResultLinkKey] as string;
                if (!string.IsNullOrEmpty(sTryFromCache))
                {
                    sResult = sTryFromCache;
                }
                else
                {
                    sResult = m_App.Item.QueryField("URL", sWorkflowKey);
                    if (!string.IsNullOrEmpty(sResult))
                    {
                        m_App.Cache.ExpiringCache[sWfResultLinkKey] = sResult;
                    }
                }
                if (string.IsNullOrEmpty(sResult))
                {
                    if (string.IsNullOrEmpty(sTableKey))
                    {
                        sTableKey = GetResultTableKey(sWorkflowKey);
                    }
                    if (!string.IsNullOrEmpty(sTableKey))
                    {
                        // Determine the table-result that creates a document
                        string sSql = "SELECT R.CHILD_KEY FROM ITEMREL R, ITEMREL S WHERE R.PARENT_KEY = " + m_App.DataConn.SqlEncode(sWorkflowKey) +
                            " AND R.CHILD_TYPE = 'WORKFLOWLINK' AND R.ITEMREL_DELETED IS NULL AND R.CHILD_KEY = S.PARENT_KEY AND S.CHILD_KEY = " + m_App.DataConn.SqlEncode(sTableKey) + " AND S.RELTYPE_KEY = 'WFOUTCOMETABLE' AND S.ITEMREL_DELETED IS NULL";

                        sResult = m_App.DataConn.SqlFirstString(sSql, Db.Index.ItemRelationParentKey, "R");
                        string sFirstResult = string.Empty;
                        if (sResult.Length == 0 && CountResults(sTableKey, out sFirstResult) == 1)
                        {
                            // Try to find a link, that is based on the 'one' result, that creates it
                            string sWorkflowSubject = m_App.Item.QueryField("SUBJECT1", sWorkflowKey);
                            // Example: the subject "X-Permit Vers 3" loses "X-" to give "Permit
                            // Vers 3", then everything from the last " Vers", giving "Permit".
                            // With the single result "Granted" the LIKE pattern becomes "Permit%
                            // Granted".
                            int iHyphen = sWorkflowSubject.IndexOf('-');
                            if (iHyphen > 0)
                            {
                                // Remove begintekst-
                                sWorkflowSubject = sWorkflowSubject.Substring(iHyphen + 1);
                            }
                            int iVersionPos = sWorkflowSubject.LastIndexOf(" Vers");
                            if (iVersionPos > 0)
                            {
                                sWorkflowSubject = sWorkflowSubject.Substring(0, iVersionPos);
                            }

                            string sWfSubjectAndResult = sWorkflowSubject + "% " + sFirstResult;
                            sSql = "SELECT C.ITEM_KEY FROM ITEM A, ITEMREL B, ITEM C WHERE A.IT_PARENT_KEY='CHECKLISTS' AND A.ITEMTYPE_KEY='CHECKLIST' AND A.SUBJECT1 LIKE " + m_App.DataConn.SqlEncode(sWfSubjectAndResult) + " AND A.ITEM_KEY = B.CHILD_KEY AND B.PARENT_TYPE='WORKFLOWLINK' AND B.PARENT_KEY = C.ITEM_KEY AND C.IT_PARENT_KEY = " + m_App.DataConn.SqlEncode(sWorkflowKey) + " AND C.ITEMTYPE_KEY2='CHECKLIST' AND C.NUM1=1 AND C.ITEM_DELETED IS NULL";

                            sResult = m_App.DataConn.SqlFirstString(sSql, Db.Index.ItemITParentKeyNumeric, "A");
                            if (sResult.Length == 0)  // $1 is result of computer action POSTPROCESS_COMPUTER_ACTION_DESCRIPTION ($2)
                            {
                                // Try to find a link, that has a computeraction like POSTPROCESS_COMPUTER_ACTION_DESCRIPTION (Definitief Document toevoegen - 802)
                                string[] sLanguages = m_App.Config.Languages.Split('|');
                                // Builds one quoted candidate per configured language, "<localized
                                // description> - <result>", so a link described in any of those
                                // languages matches.
                                StringBuilder sbListLanguages = new StringBuilder();
                                foreach (string sLanguage in sLanguages)
                                {
                                    if (sbListLanguages.Length > 0)
                                    {
                                        sbListLanguages.Append(',');
                                    }
                                    sbListLanguages.Append(
                                        m_App.DataConn.SqlEncode(m_App.LoadString("POSTPROCESS_COMPUTER_ACTION_DESCRIPTION", sLanguage) + " - " + sFirstResult));
                                }
                                // NUM1 9 is ComputerAction in GetLinkType.
                                sSql = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(sWorkflowKey) + " AND ITEMTYPE_KEY='WORKFLOWLINK' AND NUM1=9 AND TEXT7 IN (" + sbListLanguages.ToString() + ") AND ITEM_DELETED IS NULL";
                                sResult = m_App.DataConn.SqlFirstString(sSql, Db.Index.ItemITParentKeyNumeric);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(sResult))
                    {
                        // Storing the key in URL lets the next call find it at the field step
                        // without searching.
                        m_App.Item.UpdateItemField(sWorkflowKey, "URL", sResult);
                        m_App.Cache.ExpiringCache[sWfResultLinkKey] = sResult;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
        }

        private int CountResults(string sTableKey, out string sFirstResult)
        {
            // Counts the rows of the result table with deactivated results skipped and returns the
            // first DISPLAYMEMBER through sFirstResult. Both are empty or zero when the table is
            // missing or has no rows. The using disposes the table after counting.
            try
            {
                using (DataTable dt = GetResultTable(sTableKey, true))
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];
                        sFirstResult = DornenoGlobal.ConvertNullAndTrim(dr["DISPLAYMEMBER"]);
                        return dt.Rows.Count;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            sFirstResult = string.Empty;
            return 0;
        }

        /// <summary>
        /// Is the WorkFlow active for activity for a contracting party
        /// </summary>
        /// <param name="diMainItem"></param>
        /// <returns>true if partner workflow</returns>
        public bool IsWorkflowForContractingPartner(IDornenoItem diMainItem)
        {
            // Only a folder main item with a container can be a partner workflow; anything else
            // gives false.
            bool bResult = false;
            try
            {
                if (diMainItem != null && diMainItem is IDornenoItemFolder)
                {
                    IDornenoItemFolder dif = diMainItem as IDornenoItemFolder;
                    if (dif != null && dif.Container != null)
                    {
                        bResult = dif.Container.IsContractingPartner;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        ///  Unlink all workflows of a mainitem
        /// </summary>
        /// <param name="diItem">The main item</param>
        public void UnlinkWorkflowsFromMainItem(IDornenoItem diItem)
        {
            // Loops over the item's current <type>WF instances and unlinks each one that is not
            // the manual workflow, so manual activities stay attached.
            try
            {
                if (diItem != null)
                {
                    IDornenoItemWFInstance diWFInst = null;
                    string[] sWFInstanceKeys = diItem.GetRelItemKeys("WORKFLOWINSTANCE", diItem.ItemType + "WF", true);
                    if (sWFInstanceKeys != null && sWFInstanceKeys.Length > 0)
                    {
                        foreach (string sWFInstanceKey in sWFInstanceKeys)
                        {
                            diWFInst = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWFInstanceKey, m_App, "WORKFLOWINSTANCE") as IDornenoItemWFInstance;
                            if (diWFInst != null && (!diWFInst.IsManualWorkflow))
                            {
                                diWFInst.UnlinkFromItem();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Make an activity skip
        /// </summary>
        /// <param name="sSkipReason">The reason why</param>
        /// <param name="WFLinkInstance">The current workflow activity</param>
        /// <param name="sCurrentStatus">The status set as title of the activity</param>
        /// <param name="bSkipSuccess">Outcome, false indicates a user event that is not handled as such </param>
        /// <returns>The workflowpad item key of created activity or empty</returns>
        public string SkipWorkflowActivity(string sSkipReason,
                                            IDornenoItemWFLinkInstance WFLinkInstance,
                                            string sCurrentStatus,
                                            out bool bSkipSuccess)
        {
            // Builds the record text from ACTIVITY_SKIP_ACTION, with %1 as the current user's full
            // name and %ACTCODE% as the quoted, lower-case TEXT7 of the link instance.
            bSkipSuccess = false;
            string sSkipAction = m_App.LoadString("ACTIVITY_SKIP_ACTION");
            if (sSkipAction.Length > 0)
            {
                sSkipAction = sSkipAction.Replace("%1", m_App.User.FullName).Replace("%ACTCODE%", "\"" + DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT7", DataRowVersion.Current]).ToLower() + "\"");
            }
            // A note is added only when a reason is given; without one nothing is written to the
            // main item here.
            if (sSkipReason.Length > 0)
            {
                sSkipAction = sSkipAction + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sSkipReason + "\"");
                AddRemarksInItemComment(sSkipAction, WFLinkInstance);
            }
            // SKIPACTIVITY and TITLE are set on the instance before it is handled and committed.
            WFLinkInstance.DisplayContext["SKIPACTIVITY"] = true;
            WFLinkInstance.ItemDataRow["TITLE"] = sCurrentStatus;
            // Decision link instances also run checklist handling with a null argument before the
            // handling update and commit; other types only run the handling update.
            if (WFLinkInstance.LinkInstanceType == WorkFlow.LinkType.Decision)
            {
                // Skip decision nodes
                Dorneno.DornenoItems.ODornenoItemDecisionLinkInstance diLinkInstance = WFLinkInstance as Dorneno.DornenoItems.ODornenoItemDecisionLinkInstance;
                diLinkInstance.DisplayContext["SKIPACTIVITY"] = true;
                diLinkInstance.HandleChecklistActivity(null);
                diLinkInstance.UpdateItemDataRowForHandling();
                diLinkInstance.Commit();
            }
            else
            {
                WFLinkInstance.UpdateItemDataRowForHandling();
                WFLinkInstance.Commit();
            }

            // After commit, the key of the first entry in InstantiatedWFLinkInstances, if any, is
            // returned. When that entry is a computer action, the result stays empty.
            string sInstantiatedLinkKey = string.Empty;
            // Started node instance
            if (WFLinkInstance.InstantiatedWFLinkInstances != null && WFLinkInstance.InstantiatedWFLinkInstances.Count > 0) 
            {
                Dorneno.DornenoItem.IDornenoItemWFLinkInstance instantiatedLinkInstance = WFLinkInstance.InstantiatedWFLinkInstances[0] as Dorneno.DornenoItem.IDornenoItemWFLinkInstance;
                if (instantiatedLinkInstance != null && instantiatedLinkInstance.LinkInstanceType != WorkFlow.LinkType.ComputerAction)
                {   // Return the key of the first node that will be handled
                    sInstantiatedLinkKey = instantiatedLinkInstance.ItemKey;
                }
            }
            // bSkipSuccess becomes true only when nothing above threw. This method has no catch,
            // so an exception leaves it false and reaches the caller.
            bSkipSuccess = true;
            return sInstantiatedLinkKey;
        }

        /// <summary>
        /// The number of days in the postponment that are currently running, for the specified object
        /// </summary>
        /// <param name="sMainItemKey"></param>
        /// <returns></returns>
        public int GetActivePostponementTerm(string sMainItemKey)
        {
            // Adds up the planned days of open postponements (ENDDATE null) on the main item's
            // active link instances. Each row adds the whole calendar days from STARTDATE to
            // EXPECTED_ENDDATE; a start on day 1 with an expected end on day 11 adds 10. On an
            // error the total reached so far is returned.
            int iCount = 0;
            try
            {
                DataTable dtPendingItems = GetActiveWorkflowLinkInstances(sMainItemKey, true);
                if (dtPendingItems != null && dtPendingItems.Rows.Count > 0)
                {
                    List<string> lstLinkInstKey = dtPendingItems.AsEnumerable().Select(row => DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"])).ToList();
                    string sQuery = string.Empty;
                    // The key list becomes a WFLINKINSTANCE_KEY filter through
                    // GetFilterQueryFromKeyBatch.
                    sQuery = "SELECT STARTDATE, EXPECTED_ENDDATE FROM POSTPONEMENT WHERE (" + Dorneno.DornenoDoc.DornenoGlobal.GetFilterQueryFromKeyBatch(lstLinkInstKey, this.Application.DataConn.DbType, true, "WFLINKINSTANCE_KEY", DornenoGlobal.FilterQueryOperator.Equals, string.Empty) + ") AND ENDDATE IS NULL";

                    DataSet dsPostponements = new DataSet();
                    this.Application.DataConn.SqlQuery(sQuery, dsPostponements, "POSTPONEMENT", Db.Index.WfLinkInstPostponementIdx);
                    if (dsPostponements != null && dsPostponements.Tables.Count > 0 && dsPostponements.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow row in dsPostponements.Tables[0].Rows)
                        {
                            // A postponement without an expected end date adds no days.
                            if (row != null && DornenoGlobal.ConvertNullToDate(row["EXPECTED_ENDDATE"]) != DateTime.MinValue)
                            {
                                DateTime dtStartDate = DornenoGlobal.ConvertNullToDate(row["STARTDATE"]);
                                DateTime dtExpEndDate = DornenoGlobal.ConvertNullToDate(row["EXPECTED_ENDDATE"]);
                                iCount = iCount + DornenoGlobal.ConvertNullToInt32((dtExpEndDate.Date - dtStartDate.Date).TotalDays);
                            }    
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return iCount;
        }

        /// <summary>
        /// Check if the workflowlink instance handles it's last activity
        /// </summary>
        /// <param name="WFLinkInstance"></param>
        /// <returns>true when last</returns>
        public bool CaseResultLink(IDornenoItemWFLinkInstance WFLinkInstance)
        {
            // True only when the active link instance of a folder main item is the workflow's
            // result link found by FindChooseResultLink, compared ignoring case.
            // ValidatePrivilegeForActions uses this to withhold HANDLE for that link.
            bool bResult = false;
            try
            {
                if (WFLinkInstance != null
                     && WFLinkInstance.IsActive
                     && WFLinkInstance.MainItem != null
                     && WFLinkInstance.MainItem is IDornenoItemFolder
                     && WFLinkInstance.MainItem is IDornenoItemFolder
                     && WFLinkInstance.WorkflowLink != null
                    )
                {
                    string sWorkflowKey = WFLinkInstance.WorkflowLink.ParentItem;
                    string sResultLink = m_App.WorkFlow.FindChooseResultLink(sWorkflowKey);
                    bResult = (!string.IsNullOrEmpty(sResultLink) && string.Compare(sResultLink, WFLinkInstance.WorkflowLink.ItemKey, true) == 0);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return bResult;
        }

        /// <summary>
        /// Link a new manual workflow with the item in db and added an action to this workflow
        /// </summary>
        /// <param name="di">The item for which the manual workflow is being started</param>
        /// <returns></returns>
        public DornenoItemActionLinkInstance LinkManualWorkflowAction(IDornenoItem di)
        {
            // Reuses the item's manual workflow instance, or creates one from the manual workflow
            // item with WorkflowType set to the item's type, then adds a manual activity. A null
            // item gives null.
            DornenoItemActionLinkInstance diManWfLinkInstanceActionReturn = null;
            if (di != null)
            {
                IDornenoItemWFInstance diManWfInstance = GetManualWorkflowInstanceFromItem(di.ItemKey, di.ItemType);
                if (diManWfInstance == null)
                {
                    IDornenoItemWorkFlow diManualWf = DornenoItem.DornenoItem.GetIDornenoItemFromKey("DECOSMANUALWORKFLOW", Application, "WORKFLOW") as IDornenoItemWorkFlow;
                    diManualWf.WorkflowType = di.ItemType;
                    diManWfInstance = diManualWf.AddManualWorkflow(di.ItemKey, false);
                }
                if (diManWfInstance != null)
                {
                    diManWfLinkInstanceActionReturn = diManWfInstance.AddManualActivity();
                }
            }
            return diManWfLinkInstanceActionReturn;
        }

        public IDecisionMakingWFLinkInstance LinkDecisionMakingWorkflowAction(IDornenoItem di, DecisionMakingLinkType eDMLinkType)
        {
            // Same pattern as LinkManualWorkflowAction for decision-making activities. The manual
            // instance is loaded as DECISIONMAKINGWFINSTANCE, created when absent, and an activity
            // of eDMLinkType is added.
            IDecisionMakingWFLinkInstance diDecisionMakingWfLinkInstanceReturn = null;
            if (di != null)
            {
                IDecisionMakingWFInstance diDecisionMakingWfInstance = null;
                string sDMWFInstanceKey = GetWorkflowInstanceKey(di.ItemKey, di.ItemType);
                if (!string.IsNullOrEmpty(sDMWFInstanceKey))
                {
                    diDecisionMakingWfInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sDMWFInstanceKey, m_App, "DECISIONMAKINGWFINSTANCE") as IDecisionMakingWFInstance;
                }
                if (diDecisionMakingWfInstance == null)
                {
                    IDornenoItemWorkFlow diManualWf = DornenoItem.DornenoItem.GetIDornenoItemFromKey("DECOSMANUALWORKFLOW", Application, "WORKFLOW") as IDornenoItemWorkFlow;
                    diManualWf.WorkflowType = di.ItemType;
                    IDornenoItemWFInstance diManWfInstance = diManualWf.AddManualWorkflow(di.ItemKey, false);
                    if (diManWfInstance != null)
                    {
                        diDecisionMakingWfInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(diManWfInstance.ItemKey, m_App, "DECISIONMAKINGWFINSTANCE") as IDecisionMakingWFInstance;
                    }
                }
                if (diDecisionMakingWfInstance != null)
                {
                    IDecisionMakingWFInstance diDecisionMakingManWfInstance = diDecisionMakingWfInstance;
                    if (diDecisionMakingManWfInstance != null)
                    {
                        diDecisionMakingWfLinkInstanceReturn = diDecisionMakingManWfInstance.AddDecisionMakingActivity(eDMLinkType);
                    }
                }
            }
            return diDecisionMakingWfLinkInstanceReturn;
        }

        public void SendEmailNotification(string sUsers, IDecisionMakingWFLinkInstance diAli, string sTemplateName, string sSubject, string sRemarks = "")
        {
            // Sends one mail per full name in the '|' list, reusing one parameter object. The
            // sender is the current user's address or, when that is empty, the system mailbox.
            // Subject placeholders %1, %2 and %USER% become the sender's first name, the item
            // reference with subject, and the recipient's first name.
            try
            {
                SendEmailParameter sendEmailParameter = new SendEmailParameter();
                string[] sNames = sUsers.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string sName in sNames)
                {
                    DornenoUser decUser = DornenoUser.GetUserFromFullName(sName, Application);

                    sendEmailParameter.To = decUser.EmailAddress;
                    sendEmailParameter.From = Application.User.EmailAddress.Length > 0 ? Application.User.EmailAddress : Application.Email.DornenoMailBoxAddress();

                    string sSubjectDetails = diAli.MainItem.GetActItemReference() + " : " + DornenoGlobal.ConvertNullAndTrim(diAli.MainItem.ItemDataRow["SUBJECT1"]);
                    string sFromUser = Application.Item.GetFullNameFromUserName(Application.User.UserName, "FIRSTNAME");
                    string sToUser = Application.Item.GetFullNameFromUserName(decUser.UserName, "FIRSTNAME");

                    // Make replacements
                    string sMailSubject = sSubject.Replace("%1", sFromUser);
                    sMailSubject = sMailSubject.Replace("%2", sSubjectDetails);
                    sMailSubject = sMailSubject.Replace("%USER%", sToUser);

                    sendEmailParameter.Subject = sMailSubject;
                    sendEmailParameter.SkipSpamDetection = true;

                    string sHTMLEMailBody = string.Empty;
                    string sUrlForwardPage = DornenoGlobal.AssembleURL(Application.Config.BaseUrl, "DecisionMakingDetails.aspx?I=") + diAli.ItemKey;
                    
                    System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                    if (a != null)
                    {
                        // The body template is an embedded resource named
                        // <assembly>.HTMLEmailTemplate.<template><language lower-cased>.html; for
                        // template "Forward" and language "NL" that is ...Forwardnl.html. Without
                        // it no HTML body is set.
                        Stream s = a.GetManifestResourceStream(a.GetName().Name + ".HTMLEmailTemplate." + sTemplateName + Application.User.Language.ToLower() + ".html");
                        if (s != null)
                        {
                            byte[] bReaders = new byte[s.Length];
                            s.Position = 0;
                            // The whole stream is read into one buffer and decoded as
                            // Windows-1252.
                            s.Read(bReaders, 0, (int)s.Length);
                            Encoding.GetEncoding(1252).GetString(bReaders);
                            sHTMLEMailBody = Encoding.GetEncoding(1252).GetString(bReaders);
                        }
                    }

                    if (sHTMLEMailBody.Length > 0)
                    {
                        sHTMLEMailBody = sHTMLEMailBody.Replace("%USER%", sToUser);
                        sHTMLEMailBody = sHTMLEMailBody.Replace("%FROM_USER%", sFromUser);
                        sHTMLEMailBody = sHTMLEMailBody.Replace("%BOOK_DETAILS%", sSubjectDetails);
                        sHTMLEMailBody = sHTMLEMailBody.Replace("%URL%", sUrlForwardPage);
                        sHTMLEMailBody = sHTMLEMailBody.Replace("%REMARKS%", sRemarks);

                        sendEmailParameter.HtmlBodyText = sHTMLEMailBody;
                    }
                    // The catch is outside the loop, so an error for one recipient stops the
                    // remaining ones.
                    Application.Email.SendEmail(sendEmailParameter);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        public string GetDecisionPdfTemplate(string sTemplateFileName, bool bUseDefaultIfNotFinalOrConcept = false)
        {
            string sHTMLContent = string.Empty;
            try
            {
                string sPath = System.IO.Path.Combine(m_App.Config.DotRoot, "decisions", sTemplateFileName);
                bool exists = System.IO.File.Exists(sPath);
                if (bUseDefaultIfNotFinalOrConcept && !exists)
                {
                    if (sPath.EndsWith("_final.html", StringComparison.InvariantCultureIgnoreCase) ||
                        sPath.EndsWith("_concept.html", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Replace removes every occurrence of "_final" and "_concept", not only
                        // the ending.
                        sPath = sPath.Replace("_final", string.Empty).Replace("_concept", string.Empty);
                        sTemplateFileName = sTemplateFileName.Replace("_final", string.Empty).Replace("_concept", string.Empty);
                        exists = System.IO.File.Exists(sPath);
                    }
                }
                if (exists)
                { 
                    sHTMLContent = System.IO.File.ReadAllText(sPath);
                }
                else
                {
                    System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                    if (a != null)
                    {
                        Stream s = a.GetManifestResourceStream(a.GetName().Name + ".DecisionMaking.PdfTemplates." + sTemplateFileName);
                        if (s != null)
                        {
                            byte[] bReaders = new byte[s.Length];
                            s.Position = 0;
                            s.Read(bReaders, 0, (int)s.Length);
                            Encoding.GetEncoding(1252).GetString(bReaders);
                            sHTMLContent = Encoding.GetEncoding(1252).GetString(bReaders);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return sHTMLContent;
        }

        public string InsertImgToken(IDornenoItem diMainItem, ref string sFullHTML)
        {
            // Creates a blob token and rewrites image-handler links in the HTML to carry it. Both
            // the absolute "<site>/img.ashx?I=" form and the quoted relative "img.ashx?I=" form
            // become "<site>/img.ashx?T=<token>&I=". A quoted src of img.ashx?I=42, for example,
            // ends up as <site>/img.ashx?T=<token>&I=42.
            string sToken = diMainItem.Application.Blob.CreateToken(30);
            string sImageBaseUrl = DornenoGlobal.AssembleURL(AspxSite(diMainItem.Application), "img.ashx");
            sFullHTML = sFullHTML.Replace(sImageBaseUrl + "?I=", String.Format("{0}?T={1}&I=", sImageBaseUrl, sToken));
            sFullHTML = sFullHTML.Replace("\"img.ashx?I=", string.Format("\"{0}?T={1}&I=", sImageBaseUrl, sToken));
            return sToken;
        }

        public string InsertImgToken(IDornenoItem diMainItem, StringBuilder sbFullHTML)
        {
            // StringBuilder.Replace edits the builder in place and returns it, so the caller's
            // builder carries the changes although the parameter is reassigned.
            string sToken = diMainItem.Application.Blob.CreateToken(30);
            string sImageBaseUrl = DornenoGlobal.AssembleURL(AspxSite(diMainItem.Application), "img.ashx");
            sbFullHTML = sbFullHTML.Replace(sImageBaseUrl + "?I=", string.Format("{0}?T={1}&I=", sImageBaseUrl, sToken));
            sbFullHTML = sbFullHTML.Replace("\"img.ashx?I=", string.Format("\"{0}?T={1}&I=", sImageBaseUrl, sToken));
            return sToken;
        }

        private static string AspxSite(App app)
        {
            if (DornenoGlobal.RunningInContainer())
            {
                // Need the service host in the header, because the ingress routing relies on it.
                // Setting it to 'localhost' did NOT work.
                string serviceHost = DornenoGlobal.GetEnvironmentVariable("WEB_SERVICE_HOST");
                if (!String.IsNullOrEmpty(serviceHost) && app.IsIPAddress(serviceHost))
                {
                    if (DornenoGlobal.GetEnvironmentVariable("WEB_SERVICE_PORT") != "443")
                    {
                        return "http://" + serviceHost;
                    }
                    // Else, let the config decide.
                }
                // Else, let the config decide.
            }
            return app.Config.AspxSite;
        }

        public string GetDecisionMakingPdfTemplatePath(bool bIsFinalPdf, bool bIsProposal, IDornenoItem di, string sTemplateName, string sTemplateFolder)
        {
            // Finds the file to use for a decision-making PDF template and caches the answer per
            // final and proposal flags, item, template name and folder. The numbered comments
            // below give the search order, and a hit returns the full file path early. When
            // nothing exists, the text "<name> Not found with GetDecisionMakingPdfTemplatePath()"
            // is returned and cached like a path.
            string sPath = string.Empty;
            string sContainerKey = string.Empty;
            string sDotDecisionsFolder = string.Empty;
            try
            {
                // Example key: a final proposal for item K with template header.html and folder F
                // gives "DmTemplatePath11Kheader.htmlF".
                string sCacheKey = "DmTemplatePath" + (bIsFinalPdf ? "1" : "0") + (bIsProposal ? "1" : "0") + di.ItemKey + sTemplateName + sTemplateFolder;
                // A cache hit returns before any file-system check, so files added or removed
                // later are seen only after the entry expires.
                if ((m_App.Cache.ExpiringCache != null))
                {
                    sPath = m_App.Cache.ExpiringCache[sCacheKey] as string;
                }
                if (!string.IsNullOrEmpty(sPath))
                {
                    return sPath;
                }
                string sDecisionsFolder = System.IO.Path.Combine(m_App.Config.DotRoot, "decisions");
                // Without a <DotRoot>/decisions folder nothing is searched, and the empty result
                // is not cached.
                if (!System.IO.Directory.Exists(sDecisionsFolder))
                {
                    Trace.WriteLine(string.Format("decisions folder does not exist {0}", sDecisionsFolder), "WARNING");
                    return string.Empty;
                }
                sDotDecisionsFolder = System.IO.Path.Combine(sDecisionsFolder, bIsProposal ? "proposal" : "decisionlist");
                if (bIsProposal)
                {
                    // 1. check template as defined on organization unit, like:
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/proposal/{customer key}/{organization}

                    // 2. is template defined on customer at case type basis (containers with case type meta data)
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/proposal/{customer key}/

                    // 3. is template defined on customer at organization basis
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/proposal/{customer key}/

                    // 4. template linked on case type
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/proposal/{template key}/
                    IDornenoItem diDec = DornenoItem.DornenoItem.GetIDornenoItemFromKey(di.ParentItem, m_App);
                    // The container comes from the parent's first FOLDEXCLDOCBOOK relation; with
                    // none, an empty container key is used.
                    string[] sExclCust = diDec.GetRelItemKeys("CONTAINER", "FOLDEXCLDOCBOOK", false);
                    if (sExclCust != null) { sContainerKey = sExclCust[0]; };
                    IDornenoItemContainer containerControl = new DornenoItem.DornenoItemContainer(sContainerKey, m_App);

                    ZtcCaseTypeInfo info = ZtcCommon.GetZtcCaseTypeInfo(containerControl.MetaDataItem);
                    string sCustomer = info.CaseType.CustomerName;
                    string[] sTemplates = diDec.GetRelItemKeys("TEMPLATE", "EXCLDOCBOOKCUSTTEMPLATE", true);
                    // The first EXCLDOCBOOKCUSTTEMPLATE template chooses a subfolder of the
                    // proposal folder whose name ends with the template key. The value is null
                    // when there is no template or no such subfolder.
                    sTemplateFolder = (sTemplates == null || sTemplates.Length == 0 ? null : GetTemplateFolder(sTemplates[0], sDotDecisionsFolder));
                    if (sTemplateFolder != null)
                    {
                        // Can be overriden at organization-unit level
                        sPath = GetTemplatePathFromOrganizationalUnit(sDotDecisionsFolder, di, sPath, sTemplateFolder);

                        // ExistInFinalOrDefault rewrites sPath to the file it found, or to the
                        // last candidate it tried.
                        if (ExistInFinalOrDefault(ref sPath, sTemplateName, bIsFinalPdf))
                        {
                            m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
                            return sPath;
                        }
                        sPath = System.IO.Path.Combine(sDotDecisionsFolder, sTemplateFolder);

                        if (ExistInFinalOrDefault(ref sPath, sTemplateName, bIsFinalPdf))
                        {
                            m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
                            return sPath;
                        }
                    }
                    // Organization-unit lookup directly under the proposal folder, used when the
                    // template-folder steps found nothing.
                    sPath = GetTemplatePathFromOrganizationalUnit(sDotDecisionsFolder, di, sPath);
                    if (ExistInFinalOrDefault(ref sPath, sTemplateName, bIsFinalPdf))
                    {
                        m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
                        return sPath;
                    }
                }
                else
                {
                    // For templates that are not proposals, a folder is tried only when its name
                    // has at least 32 characters.
                    if (!string.IsNullOrEmpty(sTemplateFolder) && sTemplateFolder.Length >= 32)
                    {
                        sPath = System.IO.Path.Combine(sDotDecisionsFolder, sTemplateFolder);
                        if (ExistInFinalOrDefault(ref sPath, sTemplateName, bIsFinalPdf))
                        {
                            m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
                            return sPath;
                        }
                    }
                }
                // Runs only when the path left by the earlier steps is not an existing file; after
                // the non-proposal branch sPath may still be empty here.
                if (!System.IO.File.Exists(sPath))
                {
                    // 5. Is template on top of decisions folder
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions
                    sPath = sDotDecisionsFolder;
                    if (ExistInFinalOrDefault(ref sPath, sTemplateName, bIsFinalPdf))
                    {
                        m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
                        return sPath;
                    }
                    // 6.
                    sPath = System.IO.Path.Combine(sDotDecisionsFolder, sTemplateName);
                    if (!System.IO.File.Exists(sPath))
                    {
                        // In the specified subfolder
                        // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/proposal/final
                        if (bIsFinalPdf)
                        {
                            sPath = System.IO.Path.Combine(sDotDecisionsFolder, "final", sTemplateName);
                        }
                        else
                        {
                            sPath = System.IO.Path.Combine(sDotDecisionsFolder, "default", sTemplateName);
                        }
                        if (!System.IO.File.Exists(sPath))
                        {
                            // 7. as final
                            // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/[bestuursvergadering|decisionlist|proposal]defaultfinalheader.html
                            if (bIsFinalPdf)
                            {
                                // Example: template header.html becomes
                                // decisions/defaultheader_final.html for a final PDF, or
                                // defaultheader_concept.html otherwise.
                                sPath = System.IO.Path.Combine(sDecisionsFolder, "default" + sTemplateName.Replace(".html", "_final.html"));
                            }
                            else
                            {
                                sPath = System.IO.Path.Combine(sDecisionsFolder, "default" + sTemplateName.Replace(".html", "_concept.html"));
                            }
                            if (!System.IO.File.Exists(sPath))
                            {
                                // Put the default here in place
                                // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/defaultheader.html
                                sPath = System.IO.Path.Combine(sDecisionsFolder, "default" + sTemplateName);
                                if (!System.IO.File.Exists(sPath))
                                {
                                    // Root decision templates folder use the default templates name header.html footer.html
                                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/decisions/header.html
                                    sPath = System.IO.Path.Combine(sDecisionsFolder, sTemplateName);
                                    if (!System.IO.File.Exists(sPath))
                                    {
                                        sPath = sTemplateName + " Not found with GetDecisionMakingPdfTemplatePath()";
                                    }
                                }
                            }
                        }
                    }

                }
                // The not-found text is cached too, so a missing template is not searched again
                // until the entry expires.
                m_App.Cache.ExpiringCache.Insert(sCacheKey, sPath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sPath;
        }

        private bool ExistInFinalOrDefault(ref string sPath, string sTemplateName, bool bIsFinalPdf)
        {
            // Tries <folder>/final/<name> for final PDFs, then <folder>/<name>, and leaves sPath
            // at the last candidate checked. An empty folder returns false with sPath unchanged.
            try
            {
                if(string.IsNullOrEmpty(sPath))
                    return false;

                string sDotDecisionsFolder = sPath;
                if (bIsFinalPdf)
                {
                    // In the specified subfolder
                    // <COUNCILNUMBER>_<COUNCIL>/nl/templates/proposal/final
                    sPath = System.IO.Path.Combine(sPath, "final", sTemplateName);
                    if (System.IO.File.Exists(sPath))
                    {
                        return true;
                    }
                }
                // Root decision templates folder use the default templates name header.html footer.html
                // <COUNCILNUMBER>_<COUNCIL>/nl/templates/default/header.html
                sPath = System.IO.Path.Combine(sDotDecisionsFolder, sTemplateName);
                if (System.IO.File.Exists(sPath))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Get the html
        /// </summary>
        /// <param name="sTemplatePath">From GetDecisionMakingPdfTemplatePath(...)</param>
        /// <param name="sTemplateName">Like 'footertemplate.html' or 'headertemplate.html'</param>
        /// <returns></returns>
        public string GetDecisionMakingPdfTemplateHtml(string sTemplatePath, string sTemplateName)
        {
            // Reads the template file. If it is missing and the name is not one of the three
            // decision header, footer or logo names, the embedded default is loaded instead. With
            // DMKeepIntermediateFiles on, that default is written to the path, so the next call
            // reads it from disk.
            string sHTMLContent = string.Empty;
            try
            {
                if (System.IO.File.Exists(sTemplatePath))
                {
                    sHTMLContent = System.IO.File.ReadAllText(sTemplatePath);
                }
                else if (string.Compare(sTemplateName, "decisionheaderlogo.png") != 0 && string.Compare(sTemplateName, "decisionheadertemplate.html") != 0 && string.Compare(sTemplateName, "decisionfootertemplate.html") != 0)
                { // Don't bother if the wkhtmltopdf will not be used directly (only html embedded with html main template is needed)
                    Trace.WriteLine(string.Format("Decision making ({0}) not found, using default", sTemplatePath), "WARNING");
                    System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                    if (a != null)
                    {
                        Stream stream = a.GetManifestResourceStream(a.GetName().Name + ".DecisionMaking.PdfTemplates." + sTemplateName);
                        if (stream != null)
                        {
                            byte[] bReaders = new byte[stream.Length];
                            stream.Position = 0;
                            stream.Read(bReaders, 0, (int)stream.Length);
                            Encoding.GetEncoding(1252).GetString(bReaders);
                            sHTMLContent = Encoding.GetEncoding(1252).GetString(bReaders);
                            // Write failures are ignored, and the loaded content is still
                            // returned.
                            if (m_App.Config.DMKeepIntermediateFiles)
                            {
                                try
                                {
                                    System.IO.File.WriteAllText(sTemplatePath, sHTMLContent);
                                }
                                catch { }
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(sHTMLContent))
                {
                    Trace.WriteLine(string.Format("Decision making {0} not found and default failed", sTemplatePath), "WARNING");
                }
                else
                {
                    Trace.WriteLine(string.Format("Decision making template {0} used from path {1}", sTemplateName, sTemplatePath));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sHTMLContent;
        }

        private string GetTemplatePathFromOrganizationalUnit(string sPath, IDornenoItem di, string sTemplatePath, string sTemplateFolder = "")
        {
            // Returns the subdirectory of <sPath>/<sTemplateFolder> whose name ends with the
            // item's organizational unit id, or sTemplatePath unchanged. The default empty folder
            // searches sPath itself, and a null folder skips the search.
            try
            {
                if (!string.IsNullOrEmpty(di.OrganizationalUnitId) && sTemplateFolder != null)
                {
                    foreach (string sSubdir in Dorneno.DornenoDoc.DornenoFSO.GetDirectories(System.IO.Path.Combine(sPath, sTemplateFolder)))
                    {
                        if (sSubdir.EndsWith(di.OrganizationalUnitId))
                        {
                            sTemplatePath = sSubdir;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sTemplatePath;
        }

        /// <summary>
        /// Picks up the template folder name corresponding to the sTemplateKey
        /// </summary>
        /// <param name="sTemplateKey"></param>
        /// <param name="spath"></param>
        /// <returns>Template Folder</returns>
        private string GetTemplateFolder(string sTemplateKey, string spath)
        {
            // Combines DotRoot with spath; the only caller passes a folder built under DotRoot,
            // and when that path is rooted Path.Combine returns it unchanged. The match ignores
            // case and the folder name is the part after the last backslash. The result is null
            // when no subdirectory ends with the key.
            bool bFolderFound = false;
            string sFolder = string.Empty;
            foreach (string sSubdir in DornenoFSO.GetDirectories(System.IO.Path.Combine(m_App.Config.DotRoot, spath)))
            {
                if (sSubdir.EndsWith(sTemplateKey, true, null))
                {
                    bFolderFound = true;
                    sFolder = sSubdir.Substring(sSubdir.LastIndexOf('\\') + 1);
                    break;
                }
            }
            if (bFolderFound)
            {
                return sFolder;
            }
            return null;
        }

        public System.Web.UI.WebControls.ListItemCollection GetApprovalListItemCollection(Dorneno.DornenoItem.DecisionMakingLinkType eLinkType)
        {
            // Builds outcome choices for a decision-making link type from the table item
            // <TYPE>TABLE, for example APPROVEREJECTTABLE for ApproveReject. If that table is
            // missing, fixed localized lists are used: ApproveReject gives values 0 and 1, None
            // gives 1, 2 and 0, and ProcessMeeting gives 0 to 3. Other types then give an empty
            // list.
            System.Web.UI.WebControls.ListItemCollection items = new System.Web.UI.WebControls.ListItemCollection();
            try
            {
                string sTableItemKey = eLinkType.ToString().ToUpper() + "TABLE";

                Dorneno.DornenoItem.IDornenoItemTable diTableFromLink = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sTableItemKey, m_App, "TABLE") as IDornenoItemTable;

                if (diTableFromLink == null || !diTableFromLink.Exists)
                {
                    Trace.WriteLine(string.Format("Decision Table [{0}] not found or deleted in database, Please upgrade the database to get rid of this warning", sTableItemKey), "WARNING");
                    switch (eLinkType)
                    {
                        case Dorneno.DornenoItem.DecisionMakingLinkType.ApproveReject:
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("REJECT_TITLE"), "0"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("DECISION_APPROVE"), "1"));
                            break;
                        case Dorneno.DornenoItem.DecisionMakingLinkType.None:
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("DECISION_APPROVE"), "1"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("DECISION_DISCUSS"), "2"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("DECISION_NOTPRESENT"), "0"));
                            break;
                        case Dorneno.DornenoItem.DecisionMakingLinkType.ProcessMeeting:
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHOUTCHANGES"), "0"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHCHANGES"), "1"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("PROCESSMEETINGOUTCOME_POSTPONE"), "2"));
                            items.Add(new System.Web.UI.WebControls.ListItem(m_App.LoadString("PROCESSMEETINGOUTCOME_NODECISION"), "3"));
                            break;
                    }
                }
                else
                {
                    DataSet dsTable = diTableFromLink.GetTableValues();
                    if (dsTable != null && dsTable.Tables != null && dsTable.Tables.Count > 0)
                    {
                        foreach (DataRow drTable in dsTable.Tables[0].Rows)
                        {
                            string sText = drTable["DISPLAYMEMBER"].ToString();
                            // Keeps the text after the first non-breaking space, dropping any
                            // prefix before it. Without one, IndexOf gives -1, the start becomes 0
                            // and the whole text stays.
                            sText = sText.Substring(sText.IndexOf('\u00A0') + 1);
                            items.Add(new System.Web.UI.WebControls.ListItem(
                                sText,
                                drTable["VALUEMEMBER"].ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return items;
        }

        public string TranslateOutcome(Dorneno.DornenoItem.DecisionMakingLinkType eLinkType, int iOutcome)
        {
            // Looks the outcome number up by value in the same choice list. With the fixed list, 0
            // for ApproveReject gives the REJECT_TITLE text.
            string sResultReturn = string.Empty;
            System.Web.UI.WebControls.ListItemCollection ActionResults = Application.WorkFlow.GetApprovalListItemCollection(eLinkType);
            if (ActionResults != null && ActionResults.Count > 0)
            {
                // FindByValue returns null for an unknown outcome, which gives no text.
                sResultReturn = ActionResults.FindByValue(iOutcome.ToString())?.Text ?? string.Empty;
            }
            return sResultReturn;
        }

        public string CreateProposalPdf(string sMainItemKey)
        {
            // Loads the main item as a DOCUMENT and has DecisionMakingPDF write the proposal PDF,
            // returning its file name or an empty string. A forced garbage collection runs
            // afterwards in every case.
            string sProposalPdfFileName = string.Empty;
            try
            {
                IDornenoItem di = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sMainItemKey, m_App, "DOCUMENT");
                if (di != null && di.Exists)
                {
                    Dorneno.DornenoItems.DecisionMakingPDF diDMPdf = new Dorneno.DornenoItems.DecisionMakingPDF(Application);
                    sProposalPdfFileName = diDMPdf.CreatePDFFile(di, null);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            finally
            {
                GC.Collect();
            }

            return sProposalPdfFileName;
        }
        
        public string GetCurrentHandlerValueFromWfLinkInstance(DataRow drWFLinkInstance)
        {
            // Handler text for a link instance row: "<TEXT3>/<TEXT6>" when both columns exist and
            // TEXT6 is set (for example "Role/User"), else TEXT3 alone, else an empty string.
            string sHandler = string.Empty;
            if (drWFLinkInstance.Table.Columns.Contains("TEXT3") && drWFLinkInstance.Table.Columns.Contains("TEXT6") && !string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(drWFLinkInstance["TEXT6"])))
            {
                sHandler = DornenoGlobal.ConvertNullAndTrim(drWFLinkInstance["TEXT3"]) + "/" + DornenoGlobal.ConvertNullAndTrim(drWFLinkInstance["TEXT6"]);
            }
            else if (drWFLinkInstance.Table.Columns.Contains("TEXT3"))
            {
                sHandler = DornenoGlobal.ConvertNullAndTrim(drWFLinkInstance["TEXT3"]);
            }
            return sHandler;
        }

        public bool ClearFieldWithTableInMainItem(IDornenoItem diMainItem, string sFieldName)
        {
            // Clears a table-bound field of the main item and every field bound to the same
            // table's sublevels, putting back a non-macro default where one exists. It returns
            // false when the field is not on the form, has no table or anything fails; nothing is
            // committed here.
            try
            {
                if (diMainItem.FormFields.IndexOf(sFieldName) < 0)
                {
                    return false;
                }

                DornenoField field = diMainItem.FormFields[sFieldName, true];
                string tableKey = field.TableKey;
                if (tableKey.Length > 0)
                {
                    DornenoItemTable diTable = new DornenoItemTable(tableKey, Application);
                    if (diTable != null && field != null)
                    {
                        diMainItem.ItemDataRow[field.Field] = null;

                        // visit the fields corresponding to the sublevels
                        int iSubLevelCount = diTable.SubLevels.Count;
                        // Sublevel i of the table maps to the form field returned for (tableKey,
                        // i); sublevels with no field are skipped.
                        for (int i = 0; i < iSubLevelCount; i++)
                        {
                            DornenoField field2 = diMainItem.FormFields.GetFieldFromTableKey(tableKey, i);
                            if (field2 != null)
                            {
                                if (!field2.DefaultIsMacro && field2.DefaultValue != null && field2.DefaultValue.Length > 0)
                                {
                                    diMainItem.ItemDataRow[field2.Field] = field2.DefaultValue;
                                }
                                else
                                {
                                    diMainItem.ItemDataRow[field2.Field] = null;
                                }
                            }
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public string GetNotificationText(DornenoDoc.NotificationType nType, string sUserRole, string sUserName, string sWfItemKey,
            string sMainItemKey, string sRelItemKey, string sHandler)
        {
            // Builds notification HTML from a resource named NOTIFICATION_<TYPE>. Forward types
            // add _HANDLER when a handler is given, and _ROLE is tried first when a role is given.
            // Example: ForwardPendingItem with handler and role tries
            // NOTIFICATION_FORWARDPENDINGITEM_HANDLER_ROLE, then
            // NOTIFICATION_FORWARDPENDINGITEM_HANDLER. Placeholders become highlighted,
            // HTML-encoded values.
            string sText = string.Empty;
            try
            {
                sText = "NOTIFICATION_" + nType.ToString().ToUpper();
                if (nType == NotificationType.ForwardPendingItem || nType == NotificationType.ForwardPendingItemInUserRole)
                {
                    sText += string.IsNullOrEmpty(sHandler) ? string.Empty : "_HANDLER";
                }

                string sResourceText = string.Empty;
                if (!string.IsNullOrEmpty(sUserRole))
                {

                    string sResourceKey = sText + "_ROLE";
                    sResourceText = m_App.LoadString(sResourceKey);
                }
                if (sResourceText.Length == 0)
                {
                    sResourceText = m_App.LoadString(sText);
                }

                //function to replace user and highlight
                string sFullName = m_App.Item.GetFullNameFromUserName(sUserName, "FIRSTNAME");

                // A user without a full name is shown by user name.
                if (string.IsNullOrEmpty(sFullName))
                {
                    sFullName = sUserName;
                }

                sResourceText = ParseContent(sResourceText, "%USER%", sFullName);

                // Placeholders read from the item need a workflow item key; without one they stay
                // in the text.
                if (sResourceText.IndexOf("%ACTCODE%") >= 0 && !string.IsNullOrEmpty(sWfItemKey) )
                {
                    sResourceText = ParseContent(sResourceText, "%ACTCODE%", DornenoGlobal.ConvertNullAndTrim(m_App.Item.QueryField("TEXT7", sWfItemKey)));
                }
                // %USERROLE% is replaced even when sUserRole is empty, using whatever
                // FromUserRoleKey18 returns for it.
                if (sResourceText.IndexOf("%USERROLE%") >= 0 )
                {
                    sResourceText = ParseContent(sResourceText, "%USERROLE%", m_App.UserRole.FromUserRoleKey18(sUserRole));
                }
                if (sResourceText.IndexOf("%MAINITEM%") >= 0 && !string.IsNullOrEmpty(sWfItemKey))
                {
                    sResourceText = ParseContent(sResourceText, "%MAINITEM%", DornenoGlobal.ConvertNullAndTrim(m_App.Item.QueryField("TEXT9", sWfItemKey)));
                }
                if (sResourceText.IndexOf("%ITEMSUBJECT%") >= 0 && !string.IsNullOrEmpty(sWfItemKey))
                {
                    const int maxSubjectLength = 30;
                    sResourceText = ParseContent(sResourceText, "%ITEMSUBJECT%", DornenoGlobal.ConvertNullAndTrim(
                        Truncate(m_App.Item.QueryField("SUBJECT1", sWfItemKey), maxSubjectLength)));
                    // An empty subject would leave "(&nbsp;<span ...></span>)" in templates that
                    // wrap the placeholder in parentheses, so that leftover is removed.
                    sResourceText = sResourceText.Replace("(&nbsp;<span class=\"highlightednotificationtext\"></span>)", "");
                }
                if (sResourceText.IndexOf("%RELITEM%") >= 0 && !string.IsNullOrEmpty(sRelItemKey))
                {
                    IDornenoItem diRelItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sRelItemKey, m_App);
                    sResourceText = ParseContent(sResourceText, "%RELITEM%", diRelItem.GetActItemReference());
                }
                if (sResourceText.IndexOf("%HANDLER%") >= 0 && !string.IsNullOrEmpty(sHandler))
                {
                    string sHandlerFullName = m_App.Item.GetFullNameFromUserName(sHandler, "FIRSTNAME");

                    if (string.IsNullOrEmpty(sHandlerFullName))
                    {
                        sHandlerFullName = sHandler;
                    }
                    sResourceText = ParseContent(sResourceText, "%HANDLER%", sHandlerFullName);
                }
                // IndexOf and Replace are case-sensitive, so the resource must spell
                // %AssignedToUser% exactly this way.
                if (sResourceText.IndexOf("%AssignedToUser%") >= 0 && !string.IsNullOrEmpty(sWfItemKey))
                {
                    sResourceText = ParseContent(sResourceText, "%AssignedToUser%", DornenoGlobal.ConvertNullAndTrim(m_App.Item.QueryField("TEXT3", sWfItemKey)));
                }

                return sResourceText;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return string.Empty;
        }

        public string ParseContent(string sResourceText, string sFind, string sReplace)
        {
            // Wraps the HTML-encoded value in a highlighted span; %ITEMSUBJECT% also gets a
            // leading non-breaking space. The search for sFind is case-sensitive.
            if (string.Compare(sFind, "%ITEMSUBJECT%", true) == 0)
            {
                return sResourceText.Replace(sFind, "&nbsp;<span class=\"highlightednotificationtext\">" + DornenoGlobal.HtmlEncode(sReplace) + "</span>");
            }
            return sResourceText.Replace(sFind, "<span class=\"highlightednotificationtext\">" + DornenoGlobal.HtmlEncode(sReplace) + "</span>");
        }

        private string Truncate(string sValue, int iMaxLength)
        {
            // Cuts text longer than iMaxLength and adds "..."; 35 characters with a limit of 30
            // become the first 30 plus "...". Null, empty or blank text is returned as it came in.
            string sResult;
            if (!String.IsNullOrWhiteSpace(sValue))
            {
                if (sValue.Length > iMaxLength)
                {
                    sResult = sValue.Substring(0, iMaxLength) + "...";
                }
                else
                {
                    sResult = sValue;
                }
            }
            else
            {
                sResult = sValue;
            }
            return sResult;
        }

        /// <summary>
        /// Update existing decisions for a table-value
        /// </summary>
        /// <param name="sTableKey"></param>
        /// <param name="dssChangedValues">Old value as key, new value as value, used like dssChangedValues.Add("OLD", "NEW");</param>
        public void UpdateDecisionsForChangedTableValues(string sTableKey, Dictionary<string, string> dssChangedValues)
        {
            // Passes the whole old-to-new map to the shared update.
            UpdateAffectedDecisionsForTable(sTableKey, dssChangedValues);
        }

        /// <summary>
        /// Update existing decisions for a table-value
        /// </summary>
        /// <param name="sTableKey"></param>
        /// <param name="sOldValue"></param>
        /// <param name="sNewValue"></param>
        public void UpdateDecisionsForChangedTableValue(string sTableKey, string sOldValue, string sNewValue)
        {
            // A one-entry map, so this overload changes a single old value.
            Dictionary<string, string> dssChangedValues = new Dictionary<string, string>(1);
            dssChangedValues.Add(sOldValue, sNewValue);
            UpdateAffectedDecisionsForTable(sTableKey, dssChangedValues);
        }

        private void UpdateAffectedDecisionsForTable(string sTableKey, Dictionary<string, string> dssChangedValues)
        {
            // Carries renamed table values into decisions. It finds the links that use the table
            // as WFOUTCOMETABLE, then the DECISION items under them that have a memo. Each
            // decision whose memo starts with <decision><actionResult><is> and carries no
            // all-other-cases marker gets its single <is> value rewritten.
            try
            {
                string sQuery = string.Format("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY={0} AND PARENT_TYPE='WORKFLOWLINK' AND RELTYPE_KEY='WFOUTCOMETABLE' AND ITEMREL_DELETED IS NULL", m_App.DataConn.SqlEncode(sTableKey));
                List<string> lstWfLinkKeys = new List<string>();
                using (DataSet ds = new DataSet())
                {
                    m_App.DataConn.SqlQuery(sQuery, ds, "ITEM", Db.Index.ItemRelationChildKey);

                    if (ds.Tables.Count > 0)
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            lstWfLinkKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr[0]));
                        }
                    }
                }

                if (lstWfLinkKeys.Count > 0)
                {
                    sQuery = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='DECISION' AND MEMO IS NOT NULL AND ITEM_DELETED IS NULL AND " +
                        DornenoGlobal.GetFilterQueryFromKeyBatch(lstWfLinkKeys, m_App.DataConn.DbType, true, "IT_PARENT_KEY", DornenoGlobal.FilterQueryOperator.Equals, string.Empty);
                    using (DataSet ds = new DataSet())
                    {
                        m_App.DataConn.SqlQuery(sQuery, ds, "ITEM", Db.Index.ItemITParentKeyNumeric);
                        if (ds.Tables.Count > 0)
                        {
                            // One XmlDocument is reused, and LoadXml replaces its content for each
                            // decision.
                            XmlDocument xmlDocument = new XmlDocument();
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                string sDecisionKey = DornenoGlobal.ConvertNullAndTrim(dr[0]);
                                string sMemo = m_App.Item.GetItemMemo(sDecisionKey);

                                // Is a decision with a single result
                                if (sMemo.StartsWith("<decision><actionResult><is>") &&
                                    sMemo.IndexOf("DECOSDOC_ALL_OTHER_CASES") < 0)
                                {
                                    xmlDocument.LoadXml(sMemo);
                                    XmlNode xmlNodeChangeValue = xmlDocument.SelectSingleNode("//decision/actionResult/is");
                                    string newValue;
                                    // Only an exact match of the whole inner text with an old
                                    // value is replaced; all other decisions are left untouched.
                                    if (xmlNodeChangeValue != null && dssChangedValues.TryGetValue(xmlNodeChangeValue.InnerText, out newValue))
                                    {
                                        xmlNodeChangeValue.InnerText = newValue;
                                        m_App.Item.SetItemMemo(sDecisionKey, xmlDocument.OuterXml);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        public bool CancelItem(IDornenoItemWFLinkInstance WFLinkInstance, bool bDMDocument, string sReason)
        {
            // Cancels an activity. For ordinary workflows, the status fields of a non-manual
            // folder case are set to cancel texts, the instance is ended through its End link, and
            // the activity is marked handled with the reason as comment. For decision-making
            // documents, TEXT5 becomes "Vervallen" and all link instances are cancelled. It
            // returns false only when something throws.
            try
            {
                if (!bDMDocument)
                {
                    if (WFLinkInstance != null && WFLinkInstance.WorkflowInstance != null)
                    {
                        IDornenoItemFolder diMainItem = null;

                        // Manual activities keep diMainItem null, so TerminateWorkflowInstance
                        // resolves the main item itself.
                        if (!WFLinkInstance.IsManual)
                        {
                            diMainItem = WFLinkInstance.MainItem as IDornenoItemFolder;
                            if (diMainItem != null)
                            {
                                if (diMainItem.CaseType != null && diMainItem.CaseType.CaseTypeStatusses != null)
                                {
                                    diMainItem.ItemDataRow["TITLE"] = WFLinkInstance.Application.LoadString("WFENDLINKINSTANCE_CANCEL_STATUS");
                                    // SQL Server stores this column as DFUNCTION, other providers
                                    // as FUNCTION.
                                    var sFunctionColumn = m_App.DataConn.DbType == Db.DbProvider.SqlServer ? "DFUNCTION" : "FUNCTION";
                                    diMainItem.ItemDataRow[sFunctionColumn] = WFLinkInstance.Application.LoadString("WFENDLINKINSTANCE_CANCEL_RESULT");
                                    diMainItem.ItemDataRow["PHONE3"] = "1";
                                    diMainItem.ItemDataRow["EMAIL2"] = m_App.LoadString("WFENDLINKINSTANCE_CANCEL2_RESULT");
                                    diMainItem.ItemDataRow["RECEIVED_DATE"] = DateTime.Today;
                                }
                            }
                        }

                        // The instance is terminated before the activity itself is committed as
                        // handled.
                        WFLinkInstance.Application.WorkFlow.TerminateWorkflowInstance(diMainItem, WFLinkInstance.WorkflowInstanceKey);

                        if (WFLinkInstance.LinkInstanceType == WorkFlow.LinkType.Decision && DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT5"]).Length == 0)
                        {
                            WFLinkInstance.ItemDataRow["TEXT5"] = m_App.LoadString("WFENDLINKINSTANCE_CANCEL_STATUS");
                        }

                        WFLinkInstance.DisplayContext["PendingItemComment"] = sReason;
                        WFLinkInstance.DisableUpdateLinkedMathMacros = true;
                        WFLinkInstance.SkipMainItemMacroUpdate = true;
                        WFLinkInstance.ItemDataRow["MARK"] = "Afgehandeld";

                        WFLinkInstance.DisplayContext["CANCELITEM"] = true;
                        string sMessage = m_App.LoadString("PENDINGITEM_CANCELCASE_COMMENT").Replace("%user%", m_App.User.FullName);
                        // With a reason the message becomes a user note on the main item; without
                        // one it is only written as an audit comment.
                        if (sReason.Length > 0)
                        {
                            sMessage = sMessage + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sReason + "\"");
                            AddRemarksInItemComment(sMessage, WFLinkInstance);
                        }
                        else
                        {
                            m_App.AuditRecord("ITEM", WFLinkInstance.MainItem.ItemKey, App.AuditType.Update, string.Empty, Db.Index.System, "<COMMENT>" + sMessage + "</COMMENT>");
                        }

                        WFLinkInstance.Commit();
                    }
                }
                else
                {
                    DecisionMakingWFLink diDecisionMakingLink = new DecisionMakingWFLink(m_App);
                    string sReasonToCancel = DornenoGlobal.ConvertNullAndTrim(sReason);

                    WFLinkInstance.ItemDataRow["TEXT5"] = "Vervallen";
                    WFLinkInstance.Commit();

                    diDecisionMakingLink.CancelAllWorkflowLinkInstance(WFLinkInstance, sReasonToCancel, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        public bool ChangeStatus(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, string sStatus)
        {
            try
            {
                // "RESUME" in any case sets MARK to Actief; every other status, not only a wait
                // request, sets Wacht. The reason reaches the commit through the display context.
                if (string.Compare(sStatus, "RESUME", true) == 0)
                {
                    sStatus = "Actief";
                }
                else
                {
                    sStatus = "Wacht";
                }
                WFLinkInstance.DisplayContext["PendingItemComment"] = sReason;
                WFLinkInstance.ItemDataRow["MARK"] = sStatus;
                WFLinkInstance.Commit();
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Forward
        /// </summary>
        /// <param name="WFLinkInstance"></param>
        /// <param name="sReason"></param>
        /// <param name="sNewValue"></param>
        /// <param name="bValidItemKey"></param>
        /// <returns>true if successful</returns>
        public bool ForwardItem(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, string sNewValue, out bool bValidItemKey)
        {
            // Forwards the activity to a user role or user given by name. A name that is not a
            // role must resolve to a user, unless the activity belongs to a role and forwarding
            // from role to user is disabled. When no user key results, false is returned with
            // bValidItemKey false.
            bValidItemKey = true;
            try
            {
                string sNewItemProfileKey = string.Empty;
                if (WFLinkInstance != null && !string.IsNullOrEmpty(sNewValue) && WFLinkInstance.ItemDataRow != null)
                {
                    string sNewUserOrUserRoleName = sNewValue;
                    string sNewUserRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sNewUserOrUserRoleName, m_App, true);
                    if (sNewUserRoleKey.Length == 0)
                    {
                        if (WFLinkInstance.ActionHandlerType == WFActionHandlerType.UserRole && m_App.Config.DoNotAllowForwardActionFromUserroleToUser)
                        {
                            sNewItemProfileKey = string.Empty;
                        }
                        else
                        {
                            sNewItemProfileKey = m_App.User.ItemKeyFromFullName(sNewUserOrUserRoleName);
                        }
                        if (sNewItemProfileKey.Length == 0)
                        {
                            bValidItemKey = false;
                            return bValidItemKey = false;
                        }
                        else
                        {
                            bValidItemKey = true;
                        }
                    }
                    else
                    {
                        bValidItemKey = true; // userrole valid. Hence userrole regognised and not a user
                    }

                    string sOldHandlerName = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT3"]);
                    WFLinkInstance.ItemDataRow["TEXT3"] = sNewUserOrUserRoleName;
                    WFLinkInstance.ItemDataRow["MARK"] = "Actief";
                    // ITEMPROFILE_KEY2 gets the role key only when the link's forward type is
                    // AutoStartVnUser and the target is a role.
                    if (WFLinkInstance.WorkflowLink != null && WFLinkInstance.WorkflowLink.ForwardType == WorkFlow.ForwardType.AutoStartVnUser && sNewUserRoleKey.Length > 0)
                    {// Asign to userrolw when configured. For back compatibility, not set here.
                        WFLinkInstance.ItemDataRow["ITEMPROFILE_KEY2"] = sNewUserRoleKey;
                    }
                    WFLinkInstance.DisableUpdateLinkedMathMacros = true;
                    WFLinkInstance.DisplayContext["PendingItemComment"] = sReason;
                    // A user assigned in TEXT6 is first sent back to the role.
                    // DoNotUpdateCachedPendingItemsCount is set only for that call and removed
                    // before commit.
                    if (DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT6"]).Length > 0)
                    {       // When the activity is first assigned to a user in a userrole this suppresses the notification, that is sent when the activity is
                            // forwarded back to the userrole, unassigning the user from the activity
                        WFLinkInstance.DisplayContext["DoNotUpdateCachedPendingItemsCount"] = true;
                        WFLinkInstance.BackToUserRole(false);
                        WFLinkInstance.DisplayContext.Remove("DoNotUpdateCachedPendingItemsCount");
                    }
                    WFLinkInstance.DisplayContext["FORWARDACTIVITY"] = true;
                    WFLinkInstance.Commit();

                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public bool ExtendCase(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, string sCaseItemKey, int iExtendUntilDays = -1)
        {
            // Extends a case once. The folder must have a container row, an extensible case type
            // and the BOL5 flag column still false, and the user must be allowed to edit it. It
            // adds a system note, sets the flag, commits the case and then extends the activity's
            // postponement by iExtendUntilDays, passing -1 when the caller gave none.
            try
            {
                if (WFLinkInstance.ItemDataRow != null)
                {
                    IDornenoItemFolder dicase = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sCaseItemKey, m_App, "FOLDER") as IDornenoItemFolder;
                    if (dicase != null && dicase.Container.ItemDataRow != null && dicase.CaseType.Extensible && dicase.ItemDataRow.Table.Columns.Contains(EXTENDCASEITEMFIELD)
                        && !DornenoGlobal.ConvertNullToBool(dicase.ItemDataRow[EXTENDCASEITEMFIELD])
                        && dicase.Rights.MayEdit)
                    {
                        string sRemarks = DornenoGlobal.ConvertNullAndTrim(sReason);
                        string sNotePrefix = m_App.LoadString("ACTIVITY_EXTEND_ACTION");
                        if (sNotePrefix.Length > 0)
                        {
                            // The note text is ACTIVITY_EXTEND_ACTION with %1 as the user's name,
                            // joined to the reason by AddRemarks as "<text>: <reason>".
                            sRemarks = AddRemarks(sNotePrefix.Replace("%1", m_App.User.FullName), sRemarks);
                        }
                        if (sRemarks.Length > 0)
                        {
                            dicase.AddNote(sRemarks, Note.enNoteType.System);
                        }
                        dicase.ItemDataRow[EXTENDCASEITEMFIELD] = "1";
                        dicase.Commit();
                        WFLinkInstance.Postponement.Extend(iExtendUntilDays);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public WFCompleteResult CompleteProcess(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, WFCompleteMode wfcMode = default(WFCompleteMode), string sWFResult = null)
        {
            // Completes the activity on a case. The handled text,
            // ACTIVITY_HANDLED_IMMEDIATELY_ACTION with the normalized user name, is recorded, then
            // the case-type workflow is run forward. A folder without a case type is handled only
            // in test mode; other main items and failures return Continue.
            try
            {
                if (WFLinkInstance != null && WFLinkInstance.MainItem is IDornenoItemFolder)
                {
                    IDornenoItemFolder diWfMainItem = WFLinkInstance.MainItem as IDornenoItemFolder;
                    if (diWfMainItem != null && (DornenoGlobal.TestMode || diWfMainItem.CaseType != null))
                    {
                        // Make the 'handled' text in the audit dependent on the completion and the fact if the task was unassigned or not
                        // Distinguish between 'Case activity "...." handled by me' or 'Case activity "...." handled by me immediately'
                        string sCompleteReason = string.Empty;
                        string sCompleteTextImmediately = WFLinkInstance.Application.LoadString("ACTIVITY_HANDLED_IMMEDIATELY_ACTION");

                        if (sCompleteTextImmediately.Length > 0)
                        {
                            sCompleteReason = sCompleteTextImmediately.Replace("%1", WFLinkInstance.Application.Item.NormalizeHandlerName(WFLinkInstance.Application.User.FullName));
                        }

                        SetCompleteReason(diWfMainItem, WFLinkInstance, sCompleteReason, sReason);

                        return CompleteCaseTypeLinkInstance(WFLinkInstance, wfcMode, sWFResult);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return WFCompleteResult.Continue;
        }

        private static void SetCompleteReason(IDornenoItemFolder diWfMainItem, IDornenoItemWFLinkInstance WFLinkInstance, string sCompleteReason, string sReason)
        {
            // With a reason, the text plus comment becomes a system note on the case, committed
            // with math macros enabled; without one it only goes to the audit trail. An empty
            // resource text records nothing.
            if (sCompleteReason.Length > 0)
            {
                if (!string.IsNullOrWhiteSpace(sReason))
                {
                    sCompleteReason = sCompleteReason + " " + WFLinkInstance.Application.LoadString("WITH_COMMENT").Replace("%COMMENT%",  ": \"" + sReason + "\"");
                    // PendingItemHistoryAudit is set around AddNote only and is removed again
                    // before Commit.
                    diWfMainItem.DisplayContext["PendingItemHistoryAudit"] = true;
                    diWfMainItem.AddNote(sCompleteReason, Note.enNoteType.System);
                    diWfMainItem.DisplayContext.Remove("PendingItemHistoryAudit");
                    diWfMainItem.DisableMathMacros = false;
                    diWfMainItem.Commit();
                }
                else
                {
                    WFLinkInstance.Application.AuditRecord("ITEM", WFLinkInstance.MainItemKey, App.AuditType.Update, string.Empty, Db.Index.System, "<COMMENT>" + sCompleteReason + "</COMMENT>");
                }
            }
        }

        private static WFCompleteResult CompleteCaseTypeLinkInstance(IDornenoItemWFLinkInstance diWFLinkInstance,
            WFCompleteMode wfcMode,
            string sWFResult)
        {

            // Handles the link instance, then keeps handling the returned next instance while the
            // result read from its display context is SigningRequired. Each pass records the link
            // key, and reaching a link seen before ends the loop with a result from
            // AlreadyVisitedLink. The last instance then decides whether the main item counts as
            // handled.
            WFCompleteResult wfcr = WFCompleteResult.Continue;
            try
            {
                // Provides an ultimate protection against loops.
                List<string> lstVisitedLinks = new List<string>();
                do
                {
                    if (AlreadyVisitedLink(diWFLinkInstance, lstVisitedLinks, ref wfcr))
                    {
                        break;
                    }
                    diWFLinkInstance = diWFLinkInstance.HandleCaseTypeWorkflow(wfcMode, sWFResult);
                    // A missing WFCompleteResult keeps the value from the previous pass.
                    object wfCompleteResult = diWFLinkInstance.DisplayContext["WFCompleteResult"];
                    if (wfCompleteResult != null)
                    {
                        wfcr = (WFCompleteResult)wfCompleteResult;
                    }
                }
                while (wfcr == WFCompleteResult.SigningRequired);

                wfcr = CheckMainItemHandled(diWFLinkInstance, wfcr);
                
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return wfcr;
        }

        /// <summary>
        /// When the result is not 'waiting to be signed' and a result link was hanlded sets the mainitem as processed, 
        /// so it wont appear in the 'active' list of workflows, which is inteded for use only for filtering.
        /// </summary>
        /// <param name="diWFLinkInstance">The just-processed link in the carry on loop </param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static WFCompleteResult CheckMainItemHandled(IDornenoItemWFLinkInstance diWFLinkInstance, WFCompleteResult result)
        {
            // Example: after the End link instance of a processed case, the result becomes
            // HandleResultLink. A processed activity whose case has no other non-informative open
            // activity marks the case processed and gives the same result.
            if (result != WFCompleteResult.HandleResultLink && diWFLinkInstance != null)
            {
                IDornenoItem diMainItem = diWFLinkInstance.MainItem;
                if (diWFLinkInstance is IDornenoItemEndLinkInstance && diMainItem.IsProcessed)
                {
                    result = WFCompleteResult.HandleResultLink;
                }
                else if (!diMainItem.IsProcessed && !diMainItem.Application.WorkFlow.HasActiveWorkflowLinks(diMainItem.ItemKey, true) &&
                    diWFLinkInstance.IsProcessed)
                {
                    diMainItem.SetItemAsProcessed(true);
                    result = WFCompleteResult.HandleResultLink;
                }
            }
            if (result == WFCompleteResult.HandleResultLink)
            {
                IDornenoItem diWfMainItem = diWFLinkInstance.MainItem;
                // Commit happens only when a date field was actually filled.
                if (SetDateProcessedFields(diWfMainItem))
                {
                    diWfMainItem.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// Set the date processed
        /// </summary>
        /// <param name="diWfMainItem"></param>
        /// <returns>true if a date was set, so commiting is needed</returns>
        private static bool SetDateProcessedFields(IDornenoItem diWfMainItem)
        {
            // Fills each empty date field whose macro is DATE(PROCESSED) with today's date, and
            // DATE5 when it is empty. It returns true when anything was set, so the caller
            // commits. A field that fails is traced and skipped.
            bool bResult = false;
            Trace.WriteLine("SetDateProcessedFields: " + diWfMainItem.ItemKey);

            List<DornenoField> wfProcessedFields = diWfMainItem.FormFields.GetMacroFields("DATE(PROCESSED)");
            if (wfProcessedFields != null)
                foreach (var fld in wfProcessedFields)
                {
                    try
                    {
                        Trace.WriteLine(string.Format("SetDateProcessed[{0}]", fld.Field));

                        if (string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(diWfMainItem.ItemDataRow[fld.Field])) &&
                            App.ItemFieldType(fld.Field) == App.FieldType.Date)
                        {
                            diWfMainItem.ItemDataRow[fld.Field] = DateTime.Today;
                            bResult = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                    }
                }

            // Always: diWfMainItem.ItemDataRow["DATE5"] is harcoded in web base page modelDornenoWebPage.. but not used.
            if (string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(diWfMainItem.ItemDataRow["DATE5"])))
            {
                diWfMainItem.ItemDataRow["DATE5"] = DateTime.Today;
                Trace.WriteLine("SetDateProcessed - DATE5");
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Detect if the links has been visited before, preventing endless cycles, under certain conditions
        /// </summary>
        /// <param name="diWFLinkInstance">The link instance to evaluate</param>
        /// <param name="lsLinkKeys">the list of links already seen</param>
        /// <param name="result">the outcome</param>
        /// <returns></returns>
        private static bool AlreadyVisitedLink(IDornenoItemWFLinkInstance diWFLinkInstance, List<string> lsLinkKeys, ref WFCompleteResult result)
        {
            // A repeated link key ends the loop: checklist decisions report CheckListWaiting,
            // CheckSign decisions report ResultAvailable and all others report Continue. A new key
            // is recorded and false is returned.
            string sLinkKey = diWFLinkInstance.WorkflowLink.ItemKey;
            if (lsLinkKeys.Contains(sLinkKey))
            {
                result = WFCompleteResult.Continue;
                if (diWFLinkInstance is IDornenoItemDecisionLinkInstance)
                {
                    LinkDecisionType ldt = ((IDornenoItemDecisionLinkInstance)diWFLinkInstance).DecisionType;
                    if (ldt == LinkDecisionType.Checklist)
                    {
                        result = WFCompleteResult.CheckListWaiting;
                    }
                    else if (ldt == LinkDecisionType.CheckSign)
                    {
                        result = WFCompleteResult.ResultAvailable;
                    }
                }
                return true;
            }
            else
            {
                lsLinkKeys.Add(sLinkKey);
            }
            return false;
        }

        /// <summary>
        /// Back to userrole
        /// </summary>
        /// <param name="WFLinkInstance"></param>
        /// <param name="sReason"></param>
        /// <returns>true if successful</returns>
        public bool BackToUserRole(IDornenoItemWFLinkInstance WFLinkInstance, string sReason)
        {
            // Clears the assigned user (TEXT6) so the activity returns to its role, records an
            // ACTIVITY_BACKTOROLE_ACTION text with user and role, and commits. It returns false
            // when no user is assigned or anything fails.
            try
            {
                if (WFLinkInstance != null)
                {
                    string sPrevHandler = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT6"]);
                    if (WFLinkInstance.ItemDataRow != null && sPrevHandler.Length > 0)
                    {
                        WFLinkInstance.ItemDataRow["TEXT6"] = string.Empty;
                        string sActionBackToUserRole = m_App.LoadString("ACTIVITY_BACKTOROLE_ACTION");
                        sActionBackToUserRole = sActionBackToUserRole.Replace("%1", m_App.Item.NormalizeHandlerName(m_App.User.FullName)).Replace("%2", WFLinkInstance.UserRoleName);
                        if (sReason.Length > 0)
                        {
                            sActionBackToUserRole = sActionBackToUserRole + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sReason + "\"");
                        }
                        sActionBackToUserRole = sActionBackToUserRole.Replace("%ACTCODE%", "\"" + DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT7", DataRowVersion.Current]).ToLower() + "\"");
                        if (sReason.Length > 0)
                        {
                            // A reason turns the record into a user note; without one it is only
                            // an audit comment.
                            AddRemarksInItemComment(sActionBackToUserRole, WFLinkInstance);
                        }
                        else
                        {
                            m_App.AuditRecord("ITEM", WFLinkInstance.MainItem.ItemKey, App.AuditType.Update, string.Empty, Db.Index.System, "<COMMENT>" + sActionBackToUserRole + "</COMMENT>");
                        }

                        WFLinkInstance.Commit();
                        
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public bool ForwardAndAssignActivity(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, string sNewUserOrUserRole, string sNewUser)
        {
            // Forwards to a role or user and can assign a user within the role. A name that is not
            // a role must be a known user, or false is returned. A user not linked to the role
            // raises FormatException, the only exception passed on to the caller.
            try
            {
                if (WFLinkInstance != null && WFLinkInstance.ItemDataRow != null && sNewUserOrUserRole.Length > 0)
                {
                    string sUserRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sNewUserOrUserRole, m_App, true);
                    if (sUserRoleKey.Length == 0)
                    {   // Is at least user, may also be a user with right to forward/assign to userroles... 
                        if (m_App.User.ItemKeyFromFullName(sNewUserOrUserRole).Length == 0)
                            return false;
                    }
                    else if (sNewUser.Length > 0 && string.IsNullOrEmpty(m_App.UserRole.GetUserItemKeyLinkedWithRole(sNewUser, sUserRoleKey, false)))
                    {
                        throw new FormatException();
                    }

                    string sNewValue = "";
                    // The handler fields change only when the target differs from the current
                    // TEXT3, ignoring case.
                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT3"]), sNewUserOrUserRole, true) != 0)
                    {
                        sNewValue = m_App.Item.NormalizeHandlerName(sNewUserOrUserRole);
                        WFLinkInstance.ItemDataRow["TEXT3"] = sNewUserOrUserRole;
                        WFLinkInstance.ItemDataRow["MARK"] = "Actief";
                        if (WFLinkInstance.WorkflowLink != null &&
                            WFLinkInstance.WorkflowLink.ForwardType == WorkFlow.ForwardType.AutoStartVnUser && sUserRoleKey.Length > 0)
                        {
                            // Asign to userrolw when configured. For back compatibility, not set here.
                            WFLinkInstance.ItemDataRow["ITEMPROFILE_KEY2"] = sUserRoleKey;
                        }
                        WFLinkInstance.DisableUpdateLinkedMathMacros = true;
                    }

                    // The original TEXT6 value shows whether a different user was assigned before;
                    // that user is sent back to the role first.
                    string sPrevHandler = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT6", DataRowVersion.Original]);
                    if (sPrevHandler.Length > 0 && string.Compare(sNewUser, sPrevHandler, true) != 0)
                    {   // Do not notify give old handler a message that he is no longer assined to.  
                        WFLinkInstance.BackToUserRole(false);
                    }
                    if (sNewUser.Length > 0)
                    {
                        // Example: role "Permits" with user "someuser" gives the value "Permits -
                        // someuser" in the record text; with an unchanged role the value becomes "
                        // - someuser".
                        sNewValue = sNewValue + " - " + sNewUser;
                    }
                    WFLinkInstance.ItemDataRow["TEXT6"] = sNewUser; // The UI already allowed a user in stead of an userrole

                    string sActionHandlerChange = m_App.LoadString("ACTIVITY_HANDLERCHANGE_ACTION");
                    sActionHandlerChange = sActionHandlerChange.Replace("%1", m_App.Item.NormalizeHandlerName(m_App.User.FullName)).Replace("%2", m_App.Item.NormalizeHandlerName(sNewValue));
                    if (sReason.Length > 0)
                    {
                        sActionHandlerChange = sActionHandlerChange + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sReason + "\"");
                    }
                    sActionHandlerChange = sActionHandlerChange.Replace("%ACTCODE%", 
                        "\"" + DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT7", DataRowVersion.Current]).ToLower() + "\"");
                    if (sReason.Length > 0)
                    {
                        AddRemarksInItemComment(sActionHandlerChange, WFLinkInstance);
                    }
                    else
                    {
                        m_App.AuditRecord("ITEM", WFLinkInstance.MainItem.ItemKey, App.AuditType.Update, string.Empty,
                            Db.Index.System, "<COMMENT>" + sActionHandlerChange + "</COMMENT>");
                    }

                    WFLinkInstance.Commit();

                    return true;
                }
            }
            catch (FormatException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Get a table with all resutls, based on the TABLE_SQL, which may have some initial result restrictions
        /// </summary>
        /// <param name="sTableKey"></param>
        /// <param name="bSkipDeactivatedResults"></param>
        /// <returns></returns>
        public DataTable GetResultTable(string sTableKey, bool bSkipDeactivatedResults = true)
        {
            // Returns the first table of the table item's values at level 1, with the BOL1 "0"
            // filter added when requested. The result is null for a missing table or on error.
            try
            {
                var diTable = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sTableKey, Application, "TABLE") as IDornenoItemTable;
                if (diTable != null && diTable.Exists)
                {
                    diTable.CurrentLevel = 1; // Do not indent, also not when item is available on second level
                    if(bSkipDeactivatedResults)
                    {
                        diTable.Filter.AddFilter("BOL1", "0"); // skip filter, enkel in deze situatie
                    }
                    DataSet dsTable = diTable.GetTableValues();
                    if (dsTable != null && dsTable.Tables.Count > 0)
                    {
                        return dsTable.Tables[0];
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return null;
        }

        public bool AssignActivity(IDornenoItemWFLinkInstance WFLinkInstance, string sReason, string sNewHandler, out string sUserItemKey)
        {
            sUserItemKey = string.Empty;
            // Assigns a user within the activity's role. The user must differ from the original
            // TEXT6, ignoring case, and be linked to the role, and that user's item key is
            // returned. A previous user is sent back to the role first; the change is recorded as
            // a note or an audit comment and committed.
            try
            {
                string sOldHandler = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT6", DataRowVersion.Original]);
                if (!string.IsNullOrEmpty(sNewHandler) && string.Compare(sNewHandler, sOldHandler, true) != 0 && WFLinkInstance != null && WFLinkInstance.ItemDataRow != null)
                {
                    sUserItemKey = m_App.UserRole.GetUserItemKeyLinkedWithRole(sNewHandler, WFLinkInstance.UserRoleKey, false);
                    if (!string.IsNullOrEmpty(sUserItemKey))
                    {
                        if (sOldHandler.Length > 0)
                        {      // Empty w()-workflow-group if a task is re-assigned.
                            WFLinkInstance.BackToUserRole(false);
                        }

                        WFLinkInstance.ItemDataRow["TEXT6"] = sNewHandler;

                        string sActionAssignToUser = m_App.LoadString("ACTIVITY_ASSIGNTOUSER_ACTION");
                        sActionAssignToUser = sActionAssignToUser.Replace("%1", m_App.Item.NormalizeHandlerName(m_App.User.FullName)).Replace("%2", m_App.Item.NormalizeHandlerName(sNewHandler));
                        if (sReason.Length > 0)
                        {
                            sActionAssignToUser = sActionAssignToUser + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sReason + "\"");
                        }
                        sActionAssignToUser = sActionAssignToUser.Replace("%ACTCODE%",
                            "\"" + DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT7", DataRowVersion.Current]).ToLower() + "\"");
                        if (sReason.Length > 0)
                        {
                            AddRemarksInItemComment(sActionAssignToUser, WFLinkInstance);
                        }
                        else
                        {
                            m_App.AuditRecord("ITEM", WFLinkInstance.MainItem.ItemKey, App.AuditType.Update, string.Empty,
                                Db.Index.System, "<COMMENT>" + sActionAssignToUser + "</COMMENT>");
                        }

                        WFLinkInstance.Commit();

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public bool PostponeActivity(IDornenoItemWFLinkInstance WFLinkInstance, string sRemark, DateTime dtExpectedEndDate, bool bAutoResume, bool bDoNotUpdateDueDate)
        {
            // Postpones through the instance's Postponement with the given reason, date and flags,
            // suppressing its own note, then records ACTIVITY_POSTPONE_ACTION with activity code,
            // user and date. A remark makes this a user note on the main item, committed with
            // POSTPONE set; without a remark only an audit comment is written. It always returns
            // true for a non-null instance.
            if (WFLinkInstance != null)
            {
                // The date is formatted as day, abbreviated month and four-digit year in the
                // current culture.
                string sDate = dtExpectedEndDate.ToString("dd-MMM-yyyy");
                PostPonementParameters PPParams = new PostPonementParameters();
                string sRemarks = DornenoGlobal.ConvertNullAndTrim(sRemark);
                PPParams.Reason = sRemarks;
                PPParams.ExpectedEndDate = dtExpectedEndDate;
                PPParams.DoNotUpdateDueDate = DornenoGlobal.ConvertNullToBool(bDoNotUpdateDueDate);
                PPParams.AutoResume = DornenoGlobal.ConvertNullToBool(bAutoResume);
                WFLinkInstance.Postponement.DoNotAddPostponementNote = true;
                WFLinkInstance.Postponement.PostPone(PPParams);
                string sNotePrefix = m_App.LoadString("ACTIVITY_POSTPONE_ACTION");
                string sActCode = DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT7"]).ToLower();
                Note.enNoteType enType = Note.enNoteType.System;

                if (sNotePrefix.Length > 0)
                {
                    if (!string.IsNullOrEmpty(sRemarks))
                    {
                        enType = Note.enNoteType.User;
                    }
                    sNotePrefix = sNotePrefix.Replace("%ACTCODE%", sActCode).Replace("%1", m_App.Item.NormalizeHandlerName(m_App.User.FullName)).Replace("%2", sDate);
                    sRemarks = sNotePrefix.Replace("%1", m_App.Item.NormalizeHandlerName(m_App.User.FullName));
                    if (sRemarks.Length > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(sRemark))
                        {
                            sRemarks = sRemarks + " " + m_App.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + DornenoGlobal.ConvertNullAndTrim(sRemark) + "\"");
                            WFLinkInstance.MainItem.DisplayContext["PendingItemHistoryAudit"] = true;
                            WFLinkInstance.MainItem.AddNote(sRemarks, enType);
                            WFLinkInstance.MainItem.DisplayContext.Remove("PendingItemHistoryAudit");
                            WFLinkInstance.MainItem.DisplayContext["POSTPONE"] = true;
                            WFLinkInstance.MainItem.Commit();
                        }
                        else
                        {
                            m_App.AuditRecord("ITEM", WFLinkInstance.MainItem.ItemKey, App.AuditType.Update, string.Empty, Db.Index.System, "<COMMENT>" + sRemarks + "</COMMENT>");
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public string AddRemarks(string sMessage, string sRemarks)
        {
            // Example: " Done " and "ok" give "Done: ok"; when either part is empty after
            // trimming, the other is returned alone.
            sMessage = sMessage.Trim();
            sRemarks = sRemarks.Trim();
            // set colom between message and remarks
            if (sMessage.Length > 0 && sRemarks.Length > 0)
            {
                sMessage = sMessage + ": ";
            }
            return sMessage + sRemarks;
        }

        public void AddRemarksInItemComment(string sRemarks, IDornenoItemWFLinkInstance WFLinkInstance)
        {
            // Adds a user note to the main item with PendingItemHistoryAudit set only for that
            // call, and saves just the memo; blank text does nothing.
            if (DornenoGlobal.ConvertNullAndTrim(sRemarks).Length > 0)
            {
                IDornenoItem diMainItem = WFLinkInstance.MainItem;
                if (diMainItem != null)
                {
                    diMainItem.DisplayContext["PendingItemHistoryAudit"] = true;

                    diMainItem.AddNote(sRemarks, Note.enNoteType.User);
                    diMainItem.DisplayContext.Remove("PendingItemHistoryAudit");
                    diMainItem.CommitMemo();
                }
            }
        }

        public SortedList<string, ArrayList> GetActiveHandlersDetail(string sMainItemKey)
        {
            // Groups the active link instances of a main item by handler name, each entry
            // "<key>|<activity code>|<date range>". An instance without a handler on a
            // manual-distribution link is listed under every user on the distribution list.
            SortedList<string, ArrayList> slActiveHandlers = new SortedList<string, ArrayList>();
            try
            {
                DataTable dtActiveHandlers = GetActiveWorkflowLinkInstances(sMainItemKey, true);

                if (dtActiveHandlers != null && dtActiveHandlers.Rows.Count > 0)
                {
                    string sUser = string.Empty;
                    foreach (DataRow drItem in dtActiveHandlers.Rows)
                    {
                        sUser = DornenoGlobal.ConvertNullAndTrim(drItem["TEXT3"]);
                        if (sUser.Length == 0)
                        {   // Find the 'open' group assignee for manual distribution
                            IDornenoItemWFLinkInstance WFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]), m_App) as IDornenoItemWFLinkInstance;
                            if (WFLinkInstance.WorkflowLink != null && IsManualDistribution(WFLinkInstance.WorkflowLink.ItemKey))
                            {
                                DataTable dtUserlistForManual = WFLinkInstance.GetUserListForManualDistribution();
                                if (dtUserlistForManual != null && dtUserlistForManual.Rows.Count > 0)
                                {
                                    foreach (DataRow drManualDistribution in dtUserlistForManual.Rows)
                                    {
                                        sUser = m_App.Item.GetFullNameFromUserName(DornenoGlobal.ConvertNullAndTrim(drManualDistribution["TEXT7"]));
                                        AddActiveUserDetailToList(slActiveHandlers, sUser, drItem);
                                    }
                                }
                            }
                        }
                        else if (sUser.Length > 0)
                        {
                            AddActiveUserDetailToList(slActiveHandlers, sUser, drItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return slActiveHandlers;
        }

        private void AddActiveUserDetailToList(SortedList<string, ArrayList> lstActiveHandlers, string sUser, DataRow drWfLinkInstance)
        {
            DateTime dtStartDate = DateTime.MinValue;
            DornenoDate DecDate = null;
            string sPendingItemKey = string.Empty;
            string sDateValue = string.Empty;
            string sActCode = string.Empty;
            ArrayList al = null;
            try
            {
                // The date text is the start date, plus " - <end>" when DATE3 is set and differs;
                // each part shows a time only when it has one, in the user's language.
                if (sUser.Length > 0 && drWfLinkInstance != null)
                {
                    sPendingItemKey = DornenoGlobal.ConvertNullAndTrim(drWfLinkInstance["ITEM_KEY"]);
                    sActCode = DornenoGlobal.ConvertNullAndTrim(drWfLinkInstance["TEXT7"]);
                    dtStartDate = DornenoGlobal.ConvertNullToDate(drWfLinkInstance["DATE1"]);
                    DecDate = new DornenoDate(dtStartDate);
                    sDateValue = DecDate.ToString(m_App.User.Language, DornenoDate.HasTimePart(dtStartDate));

                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(drWfLinkInstance["DATE3"]);
                    if (DateTime.Compare(dtEndDate, DateTime.MinValue) != 0 && DateTime.Compare(dtEndDate, dtStartDate) != 0)
                    {
                        DecDate = new DornenoDate(dtEndDate);
                        sDateValue = sDateValue + " - " + DecDate.ToString(m_App.User.Language, DornenoDate.HasTimePart(dtEndDate));
                    }
                    string sValue = sPendingItemKey + "|" + sActCode + "|" + sDateValue;
                    // SortedList keeps handlers ordered by name; a repeated handler has the value
                    // appended to its existing list.
                    if (!lstActiveHandlers.ContainsKey(sUser))
                    {
                        al = new ArrayList();
                        al.Add(sValue);
                        lstActiveHandlers.Add(sUser, al);
                    }
                    else
                    {
                        al = lstActiveHandlers[sUser];
                        al.Add(sValue);
                        lstActiveHandlers[sUser] = al;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        public SortedDictionary<DateTime, PendingItemCount> GetDashboardGraphData(string sPendingItemRootContainerKey)
        {
            // keep going back until the graph is empty (don't go back too much: only two weeks):
            const int iCountDaysInGraph = 14;

            // Counts activities per day over the last 14 days of one user's or role's books. The
            // date-to-count map is cached for 30 minutes per key and is returned from the cache
            // when it is non-empty.
            try
            {
                string sCachingKey = sPendingItemRootContainerKey;
                // Example: "AB_ACTIVE_XYZ" gives the key "XYZ"; a key without an underscore is
                // used whole.
                if (sPendingItemRootContainerKey.IndexOf("_") >= 0)
                {
                    sCachingKey = sPendingItemRootContainerKey.Substring(sPendingItemRootContainerKey.LastIndexOf("_") + 1);
                }
                string sResultCachingKey = "PendingItemGraph_" + sCachingKey;
                SortedDictionary<DateTime, PendingItemCount> sdDashboard;
                if ((m_App.Cache.ExpiringCache != null))
                {
                    sdDashboard = m_App.Cache.ExpiringCache[sResultCachingKey] as SortedDictionary<DateTime, PendingItemCount>;
                    if (sdDashboard != null && sdDashboard.Count > 0)
                    {
                        return sdDashboard;
                    }
                }

                sdDashboard = new SortedDictionary<DateTime, PendingItemCount>();
                // Pre-fills the weekdays from today back to 14 days ago (15 days inclusive), so
                // empty weekdays show zero; weekend dates appear only when activities land on
                // them.
                for (int iCountDays = 0; iCountDays <= iCountDaysInGraph; iCountDays++)
                {
                    DateTime dtDate = DateTime.Today.AddDays(-iCountDays);
                    if (dtDate.DayOfWeek != DayOfWeek.Saturday && dtDate.DayOfWeek != DayOfWeek.Sunday)
                    {
                        sdDashboard.Add(dtDate, new PendingItemCount());
                    }
                }

                DateTime dtMinDate = DateTime.Today.AddDays(-iCountDaysInGraph);
                // Order matters: index 0 is active, 1 inactive, 2 assign, 3 handled and 4
                // forwarded. i >= 3 marks the handled books, and the flags below test indexes 0, 1
                // and 2.
                string[] abBooksNames = { "AB_ACTIVE_" + sCachingKey, "AB_INACTIVE_" + sCachingKey, "AB_ASSIGN_" + sCachingKey, "AB_HANDLED_" + sCachingKey, "AB_FORWARDED_" + sCachingKey };
                for (int i = 0; i < abBooksNames.Length; i++)
                {
                    bool bHandled = i >= 3;
                    string sWFActionBook = abBooksNames[i];
                    string sSortBy = "SEQUENCE";

                    string sQuery = "SELECT R." + sSortBy + ", I.DATE1, I.DATE2, I.ITEM_TIMESTAMP FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY=" + m_App.DataConn.SqlEncode(sWFActionBook) +
                        " AND R.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R.CHILD_KEY=I.ITEM_KEY AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
                    int iHwmSequence = -1;

                    if (bHandled)
                    {
                        sQuery = sQuery + " AND I.DATE2 >= " + m_App.DataConn.SqlEncode(dtMinDate);
                        // For handled books, NUM4 of the book stores a sequence high-water mark;
                        // rows below it are skipped when it is above 1.
                        iHwmSequence = m_App.Item.QueryNumericField("NUM4", sWFActionBook);
                        if (iHwmSequence > 1)
                        {
                            sQuery = sQuery + " AND R.SEQUENCE >= " + iHwmSequence.ToString();
                        }
                    }
                    else
                    {
                        // Open books only take items changed since the start of the window that
                        // have not ended (DATE2 null).
                        sQuery = sQuery + " AND I.ITEM_TIMESTAMP >= " + m_App.DataConn.SqlEncode(DornenoGlobal.TimestampString(dtMinDate))
                        + " AND I.DATE2 IS NULL";
                    }
                    sQuery += " ORDER BY R." + sSortBy;

                    DataSet dsResult = new DataSet();
                    m_App.DataConn.SqlQuery(sQuery, dsResult, "ITEM", Db.Index.ItemRelationParentKey, "R");

                    if (dsResult.Tables.Count > 0)
                    {
                        DataTable dtResult = dsResult.Tables[0];
                        bool bWFActionSuspended = (i == 1);
                        bool bWFActionAssigned = (i == 2);
                        bool bWFActionInWorkUnassigned = (i == 2 || i == 0);
                        if (bHandled && dtResult.Rows.Count > 0)
                        {
                            // Rows are sorted by SEQUENCE ascending, so the first row's sequence,
                            // the lowest within the date window, becomes the next lower bound.
                            int iNewHWMSequence = DornenoGlobal.ConvertNullToInt32(dtResult.Rows[0]["SEQUENCE"]);
                            if (iNewHWMSequence > 0 && iNewHWMSequence != iHwmSequence)
                            {
                                m_App.Item.UpdateItemField(sWFActionBook, "NUM4", iNewHWMSequence.ToString());
                            }
                        }
                        foreach (DataRow drActivityHistory in dtResult.Rows)
                        {
                            DateTime dtTimestamp = DateTime.MinValue;
                            if (bHandled)
                            {
                                dtTimestamp = DornenoGlobal.ConvertNullToDate(drActivityHistory["DATE2"]);
                            }
                            else
                            {
                                dtTimestamp = DornenoGlobal.ConvertNullToDate(drActivityHistory["DATE1"]);
                            }

                            // Suspended and assigned items older than the window use their last
                            // change time instead of their start date.
                            if ((bWFActionSuspended || bWFActionAssigned) && dtTimestamp < dtMinDate)
                            {
                                dtTimestamp = DornenoGlobal.ConvertNullToDate(drActivityHistory["ITEM_TIMESTAMP"]);
                            }

                            if (dtTimestamp >= dtMinDate)
                            {
                                // Add datum and pendingitem count, if not exists
                                if (!sdDashboard.ContainsKey(dtTimestamp.Date))
                                {
                                    sdDashboard.Add(dtTimestamp.Date, new PendingItemCount());
                                }
                                PendingItemCount pmc = sdDashboard[dtTimestamp.Date];
                                if (bWFActionInWorkUnassigned)
                                {
                                    pmc.Active++;
                                }
                                if (bWFActionSuspended)
                                {
                                    pmc.Suspendend++;
                                }
                                if (bHandled)
                                {
                                    pmc.Handled++;
                                }
                            }

                            // A handled item also counts as Active on its arrival day when that
                            // day falls inside the window.
                            if (bHandled)
                            {
                                DateTime dtArrival = DornenoGlobal.ConvertNullToDate(drActivityHistory["DATE1"]).Date;
                                if (dtArrival >= dtMinDate)
                                {
                                    if (!sdDashboard.ContainsKey(dtArrival))
                                    {
                                        sdDashboard.Add(dtArrival, new PendingItemCount());
                                    }
                                    sdDashboard[dtArrival].Active++;
                                }
                            }
                        }
                    }
                }

                if ((m_App.Cache.ExpiringCache != null))
                {
                    // The entry expires 30 minutes after insertion, with no sliding window.
                    m_App.Cache.ExpiringCache.Insert(
                        sResultCachingKey,
                        sdDashboard,
                        null,
                        DateTime.Now.AddMinutes(30),
                        System.Web.Caching.Cache.NoSlidingExpiration);
                }
                return sdDashboard;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }

        /// <summary>
        /// Send a notification
        /// </summary>
        /// <param name="enumActionHandlingType">Used for membership in a useroup or userrole</param>
        /// <param name="enumNotificationType">The type of notification</param>
        /// <param name="sWfItemKey">workflow item key, if applicable</param>
        /// <param name="sMainItemKey">The main item key</param>
        /// <param name="sUserNameOrRoleName">The user or userrole participating in the work of the notification</param>
        /// <param name="sRelItemKey">The related item key (wfinstance, pendingitem, etc. , if applicable</param>
        /// <param name="sHandler">The handler, if applicable</param>
        public void SendNotification(WFActionHandlerType enumActionHandlingType, NotificationType enumNotificationType,
            string sWfItemKey, string sMainItemKey, string sUserNameOrRoleName, string sRelItemKey, string sHandler = "")
        {
            // Runs only when notifications are enabled. The bus is asked to send; on success the
            // receiver's notification count cache is refreshed, unless the receiver is the current
            // user (compared ignoring case). On failure the same parameters are processed on a
            // background task through m_SendNotificationAction, and this call returns without
            // waiting.
            try
            {
                if (m_App.Config.EnableNotifications)
                {
                    SendNotificationParameters sendNotificationParameters = new SendNotificationParameters()
                    {
                        DornenoApp = this.Application,
                        ActionHandlingType = enumActionHandlingType,
                        NotificationType = enumNotificationType,
                        WfItemKey = sWfItemKey,
                        MainItemKey = sMainItemKey,
                        UserNameOrRoleName = sUserNameOrRoleName,
                        RelItemKey = sRelItemKey,
                        Handler = sHandler
                    };

                    if(sendNotificationParameters.DornenoApp.Bus.SendNotification(sendNotificationParameters))
                    {
                        string sCurrentUser = Application.UserNameOrAppId;
                        if (!string.IsNullOrEmpty(sUserNameOrRoleName) && string.Compare(sCurrentUser, sUserNameOrRoleName, true) != 0) //done to get immediate notification after a notification is received.
                        {
                            m_App.UpdateNotificationCountCacheKey(sUserNameOrRoleName);
                        }                        
                    }else
                        Task.Factory.StartNew(m_SendNotificationAction, sendNotificationParameters, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        private bool SubscribedForNotificationType(string sUserName, string sSubscribedUserNameOrRoleName, NotificationType entNotificationType)
        {
            // Finds the user's unsubscribe rows (FindRows on the upper-cased name) whose sender
            // column equals key-18 of the cleaned, upper-cased sender. No row means subscribed.
            // For the first row, a positive mask lacking any bit of the type still counts as
            // subscribed: type 4 with mask 3 gives 4 & 3 = 0, so subscribed, while mask 0 or a
            // mask containing 4 means unsubscribed.
            bool bresult = false;
            try
            {
                DataRowView[] dvFilteredRows = UNSubscribedNotification.FindRows(sUserName.ToUpper());
                sSubscribedUserNameOrRoleName = DornenoDoc.DornenoUserRole.ReplaceIllegalCharacters(sSubscribedUserNameOrRoleName, string.Empty);
                var unSubscribedNotifTypes = (from itemrow in dvFilteredRows.AsEnumerable() where itemrow["UNSUBSCRIBEDUSERS"].ToString() == Dorneno.DornenoDoc.DornenoUser.ToUserKey18(sSubscribedUserNameOrRoleName.ToUpper()) select itemrow).ToList();
                bresult = unSubscribedNotifTypes.Count() == 0;
                if (!bresult)
                {
                    DataRowView unSubscribedRow = unSubscribedNotifTypes.ToList()[0];
                    if (unSubscribedRow["UNSUBSCRIBEDNOTIFICATIONTYPE"] != null)
                    {
                        int iUnsubscribedtype = DornenoGlobal.ConvertNullToInt32(unSubscribedRow["UNSUBSCRIBEDNOTIFICATIONTYPE"]);
                        if (iUnsubscribedtype > 0 && ((int)entNotificationType & iUnsubscribedtype) != (int)entNotificationType)
                        {
                            bresult = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bresult;
        }

        private bool ActiveUser(string sUserName)
        {
            // A user is active when it exists and its account is not locked; the answer is cached
            // per user name in the expiring cache. A missing user returns false without caching,
            // so it is looked up again next time.
            bool result;
            string cacheKey = $"ACTIVEUSERCHECK_{sUserName}";
            if (m_App.Cache.ExpiringCache[cacheKey] == null)
            {
                var userDetail = new DornenoUser(m_App, sUserName);
                if (string.IsNullOrEmpty(userDetail.UserItemKey))
                {
                    Trace.WriteLine(
                        $"Checking user with UserName : {sUserName} that does not exists or marked as deleted");
                    return false;
                }

                result = !userDetail.IsAccountLocked();
                m_App.Cache.ExpiringCache[cacheKey] = result;
            }
            else
            {
                result = DornenoGlobal.ConvertNullToBool(m_App.Cache.ExpiringCache[cacheKey]);
            }

            return result;
        }

        public bool CanSendNotification(string sUserName, string sSubscribedUserNameOrRoleName, Dorneno.DornenoDoc.NotificationType entNotificationType)
        {
            // Both checks run only when the unsubscribe view could be loaded; without it every
            // notification is allowed. An error keeps the value reached so far.
            bool bResult = true;
            try
            {
                if (UNSubscribedNotification != null)
                {
                    bResult = SubscribedForNotificationType(sUserName, sSubscribedUserNameOrRoleName, entNotificationType);

                    bResult = bResult && ActiveUser(sUserName);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// Create a notification
        /// </summary>
        /// <param name="sWfItemKey">workflow item key, if applicable</param>
        /// <param name="sMainItemKey">The main item key</param>
        /// <param name="sTargetUserName">The receiving user</param>
        /// <param name="ntType">type of notification</param>
        /// <param name="sTargetUserRole">The receiving userrole</param>
        /// <param name="sRelItemKey">The related item key (wfinstance, pendingitem, etc. , if applicable</param>
        /// <param name="dbi">Bulk insert to add the notification to</param>
        public void PushNotification(string sWfItemKey, string sMainItemKey, string sTargetUserName, NotificationType ntType, string sTargetUserRole, string sRelItemKey, IDornenoBulkInsert dbi)
        {
            // Passes an empty sender name.
            PushNotification(sWfItemKey, sMainItemKey, sTargetUserName, ntType, sTargetUserRole, sRelItemKey, dbi, string.Empty);
        }

        public void PushNotification(string sWfItemKey, string sMainItemKey, string sTargetUserName, NotificationType ntType, string sTargetUserRole, string sRelItemKey, IDornenoBulkInsert dbi, string sSenderName, string sHandler = "")
        {
            // Fills a notification object, attaches dbi as its bulk insert, and adds it.
            IDornenoNotification dn = new DornenoNotification(m_App);
            dn.ItemKey = sWfItemKey;
            dn.MainItemKey = sMainItemKey;
            dn.Receiver = sTargetUserName;
            dn.Type = ntType;
            dn.UserRoleKey = sTargetUserRole;
            dn.RelItemKey = sRelItemKey;
            dn.BulkInsert = dbi;
            dn.Sender = sSenderName;
            dn.Handler =  sHandler;
            dn.Add();
        }

        public string GetResultTableKey(string sWorkflowKey)
        {
            // Reads the result table key from the workflow's DEPARTMENT field and caches it per
            // workflow. An empty field is cached as "0"; since the cache test needs more than one
            // character, that marker sends the next call to the database again, which again gives
            // an empty result.
            try
            {
                // First look in cache
                string sResultTableKeyCacheKey = "WfResultTable" + sWorkflowKey;
                string sTryFromCache = m_App.Cache.ExpiringCache[sResultTableKeyCacheKey] as string;
                if (sTryFromCache != null && sTryFromCache.Length > 1)
                {
                    return sTryFromCache;
                }
                else
                {
                    // Else look in database, in order of workflow.department field,
                    string sTableKey = m_App.Item.QueryField("DEPARTMENT", sWorkflowKey);

                    if (sTableKey.Length == 0)
                    {
                        m_App.Cache.ExpiringCache[sResultTableKeyCacheKey] = "0";
                    }
                    else
                    {
                        m_App.Cache.ExpiringCache[sResultTableKeyCacheKey] = sTableKey;
                        return sTableKey;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return string.Empty;
        }

        public Dictionary<string, string> GetEndDateList(IDecisionMakingWFLinkInstance PendingItem)
        {
            // Collects the formatted end dates (DATE2) of the first visible link instance of each
            // decision-making step: CONCEPT, ACCORDEREN (lowest IT_SEQUENCE), AGENDEREN,
            // VERGADEREN for Hoorzitting and BESLUIT DEFINITIEF. The map is cached per main item
            // only when link instances exist. Dates use the current user's language, so the cached
            // text keeps the language of the first caller.
            Dictionary<string, string> dssEndDates = new Dictionary<string, string>();
            try
            {
                string sCacheKey = "EndDates_" + PendingItem.MainItemKey;
                dssEndDates = m_App.Cache.InMemoryCache[sCacheKey] as Dictionary<string, string>;
                if (dssEndDates == null)
                {
                    dssEndDates = new Dictionary<string, string>();
                    if (PendingItem.WorkflowInstance != null)
                    {
                        DataSet dsLinkInstances = PendingItem.WorkflowInstance.GetVisibleWorkflowLinkInstances(false);
                        if (dsLinkInstances != null && dsLinkInstances.Tables.Count > 0 && dsLinkInstances.Tables[0].Rows.Count > 0)
                        {
                            using (DataView dvConcept = new DataView(dsLinkInstances.Tables[0]))
                            {
                                dvConcept.RowFilter = "ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.Concept.ToString().ToUpper() + "'";
                                if (dvConcept != null && dvConcept.Count > 0)
                                {
                                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(dvConcept[0]["DATE2"]);
                                    if (dtEndDate > DateTime.MinValue)
                                    {
                                        DornenoDate decDate = new DornenoDate(dtEndDate);
                                        dssEndDates.Add("CONCEPT", decDate.ToString(m_App.User.Language, false));
                                    }
                                }
                            }
                            using (DataView dvAccorderen = new DataView(dsLinkInstances.Tables[0]))
                            {
                                dvAccorderen.RowFilter = "ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.Accorderen.ToString().ToUpper() + "'";
                                dvAccorderen.Sort = "IT_SEQUENCE";
                                if (dvAccorderen != null && dvAccorderen.Count > 0)
                                {
                                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(dvAccorderen[0]["DATE2"]);
                                    if (dtEndDate > DateTime.MinValue)
                                    {
                                        DornenoDate decDate = new DornenoDate(dtEndDate);
                                        dssEndDates.Add("ACCORDEREN", decDate.ToString(m_App.User.Language, false));
                                    }
                                }
                            }
                            using (DataView dvAgenderen = new DataView(dsLinkInstances.Tables[0]))
                            {
                                dvAgenderen.RowFilter = "ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.Agenderen.ToString().ToUpper() + "'";
                                if (dvAgenderen != null && dvAgenderen.Count > 0)
                                {
                                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(dvAgenderen[0]["DATE2"]);
                                    if (dtEndDate > DateTime.MinValue)
                                    {
                                        DornenoDate decDate = new DornenoDate(dtEndDate);
                                        dssEndDates.Add("AGENDEREN", decDate.ToString(m_App.User.Language, false));
                                    }
                                }
                            }
                            using (DataView dvMeeting = new DataView(dsLinkInstances.Tables[0]))
                            {
                                dvMeeting.RowFilter = "ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.Hoorzitting.ToString().ToUpper() + "'";
                                if (dvMeeting != null && dvMeeting.Count > 0)
                                {
                                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(dvMeeting[0]["DATE2"]);
                                    if (dtEndDate > DateTime.MinValue)
                                    {
                                        DornenoDate decDate = new DornenoDate(dtEndDate);
                                        dssEndDates.Add("VERGADEREN", decDate.ToString(m_App.User.Language, false));
                                    }
                                }
                            }
                            using (DataView dvFinal = new DataView(dsLinkInstances.Tables[0]))
                            {
                                dvFinal.RowFilter = "ITEMTYPE_KEY2 like '" + DecisionMakingLinkType.Besluit.ToString().ToUpper() + "'";
                                if (dvFinal != null && dvFinal.Count > 0)
                                {
                                    DateTime dtEndDate = DornenoGlobal.ConvertNullToDate(dvFinal[0]["DATE2"]);
                                    if (dtEndDate > DateTime.MinValue)
                                    {
                                        DornenoDate decDate = new DornenoDate(dtEndDate);
                                        dssEndDates.Add("BESLUIT DEFINITIEF", decDate.ToString(m_App.User.Language, false));
                                    }
                                }
                            }
                            m_App.Cache.InMemoryCache.Add(sCacheKey, dssEndDates);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return dssEndDates;
        }

        public bool ValidatePrivilegeForActions(IDornenoItemWFLinkInstance WFLinkInstance, string sCurrentSelection)
        {
            // Decides whether an action button applies. Nothing is allowed when the activity is
            // completed, sits in the current user's forwarded book, or cannot be handled by the
            // user. Otherwise each selection has its own test, and an unknown selection stays
            // allowed.
            bool bReadOnly = false;
            bool bResult = false;
            try
            {
                if (WFLinkInstance != null)
                {
                    string sForwardedBookKey = "AB_FORWARDED_" + DornenoUser.ToUserKey18(m_App.User.UserName);
                    bReadOnly = WFLinkInstance != null && (WFLinkInstance.IsCompleted || m_App.Item.ItemRelExists(sForwardedBookKey, WFLinkInstance.ItemKey));
                    if (!bReadOnly)
                    {
                        bReadOnly = !WFLinkInstance.CanHandleActivity(WFLinkInstance.Application.User, true);
                    }
                    bResult = !bReadOnly;
                    if (bResult)
                    {
                        switch (sCurrentSelection)
                        {
                            case "POSTPONE":
                                bResult = WFLinkInstance.WorkflowInstance.AllowPostponement;
                                break;
                            case "CANCEL":
                            case "UNDO":
                                bResult = m_App.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.CancelActivity);
                                break;
                            case "FORWARD":
                                bResult = WFLinkInstance.CanChangeHandler();
                                break;
                            // EXTENDCASE repeats ExtendCase's own conditions except the container
                            // check.
                            case "EXTENDCASE":
                                bResult = false;
                                if (WFLinkInstance.MainItem.Rights.MayEdit)
                                {
                                    IDornenoItemFolder diCase = null;
                                    if (WFLinkInstance.MainItem is IDornenoItemFolder)
                                    {
                                        diCase = WFLinkInstance.MainItem as IDornenoItemFolder;
                                    }
                                    if (diCase != null && diCase.CaseType != null && diCase.CaseType.Extensible
                                        && diCase.ItemDataRow.Table.Columns.Contains(EXTENDCASEITEMFIELD)
                                        && !DornenoGlobal.ConvertNullToBool(diCase.ItemDataRow[EXTENDCASEITEMFIELD]))
                                    {
                                        bResult = true;
                                    }
                                }
                                break;
                            case "COMPLETE":
                                bResult = WFLinkInstance.CanHandleActivity(WFLinkInstance.Application.User, true);
                                break;
                            // WAIT is the counterpart of POSTPONE: it is offered only for active
                            // activities whose instance does not allow postponement.
                            case "WAIT":
                                bResult = WFLinkInstance.IsActive && !WFLinkInstance.WorkflowInstance.AllowPostponement;
                                break;
                            case "RESUME":
                                if (WFLinkInstance.Postponement != null && WFLinkInstance.Postponement.ShowResume())
                                {
                                    bResult = true;
                                }
                                else
                                {
                                    bResult = WFLinkInstance.IsSuspended;
                                }
                                break;
                            // SKIP needs a folder case type that does not skip workflows and a
                            // link in a non-partner workflow; for decisions, BOL1 must also be
                            // false.
                            case "SKIP":
                                bResult = false;
                                if (WFLinkInstance.MainItem is IDornenoItemFolder
                                    && ((IDornenoItemFolder)WFLinkInstance.MainItem).CaseType != null
                                    && !((IDornenoItemFolder)WFLinkInstance.MainItem).CaseType.SkipWorkflow
                                    && WFLinkInstance.WorkflowLink != null
                                    && !WFLinkInstance.WorkflowLink.Workflow.IsPartnerCasetypeWorkflow)
                                {
                                    bResult = true;
                                    if (WFLinkInstance.LinkInstanceType == WorkFlow.LinkType.Decision && DornenoGlobal.ConvertNullToBool(WFLinkInstance.ItemDataRow["BOL1"]))
                                    {
                                        bResult = false;
                                    }
                                }
                                break;
                            // HANDLE is refused for the result link, so CaseResultLink decides
                            // whether the final activity can be handled from here.
                            case "HANDLE":
                                bResult = WFLinkInstance.IsActive && WFLinkInstance.MainItem is IDornenoItemFolder
                                    && !WFLinkInstance.MainItem.Container.ZTCSharedCaseType
                                    && (WFLinkInstance.MainItem as IDornenoItemFolder).CaseType != null
                                    && !CaseResultLink(WFLinkInstance);
                                break;
                            case "ASSIGN":
                                bResult = WFLinkInstance.AssignedToUserRole || WFLinkInstance.IsManualActivityAssignedToUserRole;
                                break;
                            case "BACKTOUSERROLE":
                                bResult = (WFLinkInstance.AssignedToUserRole || WFLinkInstance.IsManualActivityAssignedToUserRole)
                                    && DornenoGlobal.ConvertNullAndTrim(WFLinkInstance.ItemDataRow["TEXT6"]).Length > 0;
                                break;
                            case "REJECT":
                                bResult = false;
                                if (!string.IsNullOrEmpty(WorkFlow.GetRejectionToUserRole(WFLinkInstance)))
                                {
                                    bResult = true;
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public bool AssignFeedBackActivity(IDornenoItemWFLinkInstance WFLinkInstance, string sUsers, string sRemarks, bool bAllowEditProposal)
        {
            // Records a FEEDBACK_COMMENT note naming the current user and the ';'-separated users,
            // with a space added after each ';', plus the remarks. DecisionMakingWFLink then
            // creates the feedback activity. It returns false for a null instance or a blank user
            // list.
            if (WFLinkInstance != null && !string.IsNullOrWhiteSpace(sUsers))
            {
                DecisionMakingWFLink diFeedbackLink = new DecisionMakingWFLink();
                diFeedbackLink.Application = Application;
                string sComment = Application.LoadString("FEEDBACK_COMMENT");
                sComment = sComment.Replace("%1", Application.User.FullName).Replace("%2", sUsers.Replace(";", "; "));
                if (!string.IsNullOrEmpty(sRemarks) && sRemarks.Length > 0)
                {
                    sComment = sComment + " " + Application.LoadString("WITH_COMMENT").Replace("%COMMENT%", ": \"" + sRemarks + "\"");
                }
                if (!string.IsNullOrEmpty(sComment) && sComment.Length > 0)
                {
                    AddRemarksInItemComment(sComment, WFLinkInstance);
                }
                diFeedbackLink.AssignFeedBackActivity(WFLinkInstance.MainItem, sUsers, sRemarks, bAllowEditProposal);
                return true;
            }
            return false;
        }

        public bool RejectCase(IDornenoItemWFLinkInstance WFLinkInstance, string sRemarks)
        {
            // Rejection needs remarks. It unlinks the current workflow instance, adds the reason
            // as a user note, and starts a manual activity for the role from
            // GetRejectionToUserRole. That activity is named after the rejected-case action when
            // that action exists.
            try
            {
                if (WFLinkInstance != null && WFLinkInstance.WorkflowInstance != null && !string.IsNullOrEmpty(sRemarks))
                {
                    WFLinkInstance.WorkflowInstance.UnlinkFromItem();
                    string sComment = m_App.LoadString("PENDINGITEM_REJECTCASE_COMMENT").Replace("%user%", m_App.User.FullName) + sRemarks;
                    if (!string.IsNullOrEmpty(sComment))
                    {
                        WFLinkInstance.MainItem.AddNote(sComment, Note.enNoteType.User);
                        WFLinkInstance.MainItem.CommitMemo();
                    }
                    DornenoItemActionLinkInstance diActionLinkInstance = LinkManualWorkflowAction(WFLinkInstance.MainItem);
                    diActionLinkInstance.ItemDataRow["TEXT3"] = WorkFlow.GetRejectionToUserRole(WFLinkInstance);
                    IDornenoItemAction diAction = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache("REJECTEDCASEACTIONCODEKEY0000000", m_App, "ACTION") as IDornenoItemAction;
                    if (diAction != null)
                    {
                        diActionLinkInstance.ItemDataRow["TEXT7"] = diAction.Description;
                    }
                    diActionLinkInstance.Commit();
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        public bool UnlinkWorkflow(IDornenoItemWFInstance wfInstance, string sItemKeyToUnlink, string sMainItemKey)
        {
            // Reuses the passed instance object by overwriting its ItemKey and MainItemKey before
            // unlinking, so afterwards the object refers to sItemKeyToUnlink. Only objects whose
            // ItemType is exactly WORKFLOWINSTANCE are used.
            bool bResult = false;
            try
            {
                if (wfInstance != null && string.Compare(wfInstance.ItemType, "WORKFLOWINSTANCE") == 0)
                {
                    wfInstance.ItemKey = sItemKeyToUnlink;
                    wfInstance.MainItemKey = sMainItemKey;
                    wfInstance.UnlinkFromItem();
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bResult;
        }

        public string LinkWorkflow(IDornenoItem diItem, string sWorkflowItemKey)
        {
            // Links an automatic workflow and turns the returned link error into a message for the
            // item's type; an exception gives an empty string.
            string sErrorMessage = string.Empty;
            try
            {
                WorkFlow.WorkflowLinkError linkError;
                diItem.LinkAutomaticWorkflow(sWorkflowItemKey, out linkError);
                sErrorMessage = DornenoItem.DornenoItemWorkFlow.GetWorkflowLinkErrorMessage(linkError, diItem.ItemType, m_App);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sErrorMessage;
        }

        public string[] GetDuplicateActiveAssignCount(string sAbBookKey)
        {
            // Returns the ITEMREL keys of assign-book relations for link instances that are in
            // both the user's active book and assign book. sAbBookKey must start with AB_ACTIVE_,
            // and the user part is taken after that prefix. The cache key holds both books'
            // timestamps, so a change to either book uses a new entry, and entries expire after 5
            // minutes without use. A missing timestamp gives an empty array.
            string sActiveTimestamp = m_App.Item.GetItemTimeStamp(sAbBookKey);
            string sAssignTimestamp = m_App.Item.GetItemTimeStamp("AB_ASSIGN_" + sAbBookKey.Substring("AB_ACTIVE_".Length));
            if (string.IsNullOrEmpty(sActiveTimestamp) || string.IsNullOrEmpty(sAssignTimestamp))
            {
                return new string[0];
            }
            string sCacheKey = "DUPKEYS_" + sAbBookKey + sActiveTimestamp + sAssignTimestamp;
            string[] sDuplicateKeys = m_App.Cache.ExpiringCache[sCacheKey] as string[];
            if (sDuplicateKeys == null)
            {
                try
                {
                    string sUserKey = sAbBookKey.Substring("AB_ACTIVE_".Length);
                    DataSet ds = new DataSet();
                    string sQuery = string.Format("SELECT R2.ITEMREL_KEY FROM ITEMREL R1, ITEMREL R2 WHERE R1.PARENT_KEY ={0} AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R1.RELTYPE_KEY='WFPENDINGITEM' AND R2.PARENT_KEY = {1} AND R2.RELTYPE_KEY='WFASSIGNUSERITEM' AND R1.CHILD_KEY = R2.CHILD_KEY AND R1.ITEMREL_DELETED IS NULL AND R2.ITEMREL_DELETED IS NULL",
                        m_App.DataConn.SqlEncode("AB_ACTIVE_" + sUserKey), m_App.DataConn.SqlEncode("AB_ASSIGN_" + sUserKey));
                    sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R1");
                    sQuery = m_App.DataConn.AddIndexHint(sQuery, Db.Index.ItemRelationParentKey, "R2");
                    m_App.DataConn.SqlQuery(sQuery, ds, "ITEM");
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        sDuplicateKeys = new string[ds.Tables[0].Rows.Count];
                        int i = 0;
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            sDuplicateKeys[i] = DornenoGlobal.ConvertNullAndTrim(dr["ITEMREL_KEY"]);
                            i++;
                        }
                    }
                    else
                    {
                        sDuplicateKeys = new string[0];
                    }
                    m_App.Cache.ExpiringCache.Insert(sCacheKey, sDuplicateKeys, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 5, 0));
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
                if (sDuplicateKeys == null)
                {
                    sDuplicateKeys = new string[0];
                }
            }
            return sDuplicateKeys;
        }
    }
}
