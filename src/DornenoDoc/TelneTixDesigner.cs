/*
 * Loads a workflow and everything linked to its steps into one DataSet of named tables for a
 * graphical designer, and saves an edited DataSet back as a brand-new workflow item instead of
 * updating the old one. Load reads the header and the step items first, then uses the collected
 * step keys to read handlers, role/action/algorithm/checklist relations and decision relations,
 * turning some step types and webcall memo XML into extra columns. Save walks the same table names
 * in a fixed order: header, steps, decision items, then relation rows, translating each old step
 * and decision key through a map of old to new keys that it builds along the way. With archiving
 * on, the old workflow is flagged and then either retired or renamed as a numbered backup,
 * depending on whether every row saved. Auditing and three application flags are switched off for
 * the save and restored on both of its return paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Xml;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoItem;
using DornenoDbIndex = Dorneno.DornenoApp.Db.Index;


namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Summary description for TelneTixDesigner.
    /// Implements interface ITelneTixDesigner
    /// </summary>
    public class TelneTixDesigner : ITelneTixDesigner
    {
        /// <summary>
        /// Local variables
        /// </summary>
        private App m_app = null;
        /// <summary>
        /// Holds the DataSet most recently built by Load or LoadGeneralInfo; each of those calls
        /// replaces it, and changing ItemKey drops it.
        /// </summary>
        private DataSet m_dsWorkflow = null;
        /// <summary>
        /// Cache behind WFItem, created on first use and dropped whenever ItemKey changes.
        /// </summary>
        private DornenoItemWorkFlow m_diWF = null;
        /// <summary>
        /// Key of the workflow being designed; Save replaces it with the key of the copy it
        /// creates, so later calls act on the newest version.
        /// </summary>
        private string m_sItemKey = string.Empty;

        /// <summary>
        /// Leaves all state empty; the App and workflow key arrive later through Init or the
        /// properties, and every data call needs the App before it can reach the database.
        /// </summary>
        public TelneTixDesigner()
        {
        }

        /// <summary>
        /// Implements ITelneTixDesigner
        /// </summary>
        /// <param name="sItemKey">Workflow item key</param>
        public void Init(string sItemKey, App app)
        {
            // Assigning ItemKey first also clears the cached DataSet and workflow object, so
            // nothing from a previous key survives Init.
            this.ItemKey = sItemKey;
            this.Application = app;
        }

        #region Public properties
        /// <summary>
        /// DornenoApplication object
        /// </summary>
        public App Application
        {
            // Must be set before any data call, because Conn and every query read the App on each
            // use.
            get { return m_app; }
            set { m_app = value; }
        }

        /// <summary>
        /// Application object database connection
        /// </summary>
        private DornenoApp.Db.IDornenoDataConn Conn
        {
            // Reads through the App on every access, so it throws a NullReferenceException while
            // Application is unset.
            get { return m_app.DataConn; }
        }

        /// <summary>
        /// The root item beign designed
        /// </summary>
        public string ItemKey
        {
            get { return m_sItemKey; }
            set
            {
                m_sItemKey = value;
                // Clearing the cached DataSet and workflow object keeps WFItem and
                // BackUpOriginalWorkflow from acting on the previous key.
                m_dsWorkflow = null;
                m_diWF = null;
            }
        }

        /// <summary>
        /// Workflow item object for the current ItemKey; BackUpOriginalWorkflow reads the parent,
        /// name and key of the workflow it renames from here.
        /// </summary>
        public DornenoItemWorkFlow WFItem
        {
            get
            {
                // Created lazily with the current key on the first access after construction or
                // after a key change.
                if (m_diWF == null)
                {
                    m_diWF = new DornenoItemWorkFlow(m_sItemKey, Application);
                }
                // If the cached object's key has drifted from m_sItemKey it is pointed back at it;
                // an empty m_sItemKey leaves whatever key the object already holds.
                if ((m_sItemKey.Length > 0) && (string.Compare(m_diWF.ItemKey, m_sItemKey) != 0))
                {
                    m_diWF.ItemKey = m_sItemKey;
                }
                return m_diWF;
            }
        }
        #endregion

        public DataSet Load()
        {
            // Loads the workflow named by ItemKey; an empty key yields an empty DataSet.
            return this.Load(this.ItemKey);
        }

        public DataSet Load(string sWFKey, App app)
        {
            // The App is set first because every query in Load goes through Application.DataConn.
            this.Application = app;
            return this.Load(sWFKey);
        }

        /// <summary>
        /// Builds the designer DataSet for the given key without changing ItemKey, so a later Save
        /// still archives whatever ItemKey names. When their queries succeed the tables are
        /// GENERALINFO, WINDOWSIZE, WORKFLOWLINKS, HANDLERS, ROLEACTIONALGO, DECISION and up to two
        /// value tables.
        /// </summary>
        public DataSet Load(string sWFKey)
        {
            string sSql = string.Empty;
            // A fresh DataSet on each call, so tables from an earlier load never mix in; it is
            // returned even when a query fails part way, holding whatever tables were filled by
            // then.
            m_dsWorkflow = new DataSet();
            DataRow drRow;
            string sDecisionTitleKey = string.Empty;
            string sStatusTablekey = string.Empty;
            string sWebcallMemo = string.Empty;
            string sLinkedItemKey = string.Empty;

            // A blank key skips every query and returns the empty DataSet; a null key throws here,
            // because Trim runs before the try.
            if (sWFKey.Trim().Length > 0)
            {
                try
                {
                    string sWorkflowSelect = "ITEM_KEY, ITEMTYPE_KEY, IT_PARENT_KEY, SUBJECT1, NUM6, NUM2, NUM3, NUM5, BOL3, BOL4, BOL6, TITLE ,NUM1 , DEPARTMENT";
                    // The header comes back as GENERALINFO; a deleted or unknown key leaves it
                    // without rows, and the remaining queries still run against the same key.
                    // Without an App this call throws, the catch traces it and the empty DataSet
                    // is returned.
                    sSql = "SELECT " + sWorkflowSelect + " FROM ITEM WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(sWFKey) + " AND ITEM_DELETED IS NULL";
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "GENERALINFO");
                    if ((m_dsWorkflow.Tables.Contains("GENERALINFO")) && (m_dsWorkflow.Tables["GENERALINFO"].Rows.Count > 0))
                    {
                        //Get the status and result tablekeys from the workflow
                        sDecisionTitleKey = DornenoGlobal.ConvertNullAndTrim(m_dsWorkflow.Tables["GENERALINFO"].Rows[0]["TITLE"]);
                        // TITLE and DEPARTMENT hold the keys of the two value tables fetched at
                        // the end of Load: the first is looked up as the decision title table, and
                        // the second is renamed RESULTVALUES.
                        sStatusTablekey = DornenoGlobal.ConvertNullAndTrim(m_dsWorkflow.Tables["GENERALINFO"].Rows[0]["DEPARTMENT"]);
                        // Tables[0] is GENERALINFO here because it is the first table added to the
                        // new DataSet.
                        int iOrientation = DornenoGlobal.ConvertNullToInt32(m_dsWorkflow.Tables[0].Rows[0]["NUM2"]);
                        // Orientation is forced to one of two values: WFHORIZONTAL stays, and
                        // every other stored value, including whatever an empty NUM2 converts to,
                        // is written back as WFVERTICAL.
                        if (iOrientation != (int)WFOrientation.WFHORIZONTAL)
                        {
                            iOrientation = (int)WFOrientation.WFVERTICAL;
                        }
                        m_dsWorkflow.Tables[0].Rows[0]["NUM2"] = iOrientation;
                    }

                    //determine the design screen size
                    sSql = "SELECT MIN(I.NUM2) AS MINLEFT, MAX(I.NUM2) AS MAXLEFT, MIN(I.NUM3) AS MINTOP, MAX(I.NUM3) AS MAXTOP " +
                           "FROM ITEM I, ITEMREL R " +
                           " WHERE R.PARENT_KEY=" + Conn.SqlEncode(sWFKey) + " AND R.CHILD_TYPE='WORKFLOWLINK' AND R.CHILD_KEY=I.ITEM_KEY" +
                           " AND I.ITEM_DELETED IS NULL AND R.ITEMREL_DELETED IS NULL";
                    // WINDOWSIZE gets the smallest and largest NUM2 and NUM3 over the workflow's
                    // live step items, aliased as left and top bounds for sizing the design
                    // surface; as an aggregate without grouping it returns one row, all nulls when
                    // there are no steps.
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "WINDOWSIZE", DornenoDbIndex.DbCONSTRAINT_PK, "R");

                    //read all the links in this item
                    string sWFLinkKeys=string.Empty;
                    // Only WFLINK relations to WORKFLOWLINK children count as steps, ordered by
                    // item key; ITEMREL_KEY and the creation fields come along but Save never
                    // copies them onto the new items.
                    sSql = "SELECT I.ITEM_KEY , I.ITEMTYPE_KEY2 , I.NUM1, I.NUM2, I.NUM3, I.NUM4, I.NUM5, I.NUM6, I.BOL1, I.BOL3, I.BOL5, I.BOL6, I.BOL7, I.DATE1, I.TITLE, I.DEPARTMENT , I.TEXT7, I.TEXT5, I.TEXT1, I.TEXT2, I.PHONE1, I.PHONE2, I.IT_PARENT_KEY, I.IT_SEQUENCE, I.ITEM_CREATED, I.ITEM_CREATED_BY, I.ITEM_TIMESTAMP, R.ITEMREL_KEY FROM ITEMREL R, ITEM I " +
                           " WHERE R.PARENT_KEY=" + Conn.SqlEncode(sWFKey) + " AND R.CHILD_TYPE='WORKFLOWLINK' AND (R.RELTYPE_KEY='WFLINK') AND I.ITEM_KEY = R.CHILD_KEY AND I.ITEM_DELETED IS NULL " +
                           "	AND R.ITEMREL_DELETED IS NULL ORDER BY I.ITEM_KEY";
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "WORKFLOWLINKS", DornenoDbIndex.DbCONSTRAINT_PK, "R");

                    if ((m_dsWorkflow.Tables.Contains("WORKFLOWLINKS")) && (m_dsWorkflow.Tables["WORKFLOWLINKS"].Rows.Count > 0))
                    {
                        // Splitting on the pipe gives ten entries whose first and last are empty
                        // and are skipped; index 1 is WEBCALL_TYPE, the only column typed Int32,
                        // and the other seven are strings. Save keeps an identical list to decide
                        // which columns go into the memo.
                        string[] saWebcallFields = "|WEBCALL_TYPE|WEBCALL_URL|WEBCALL_METHODNAME|WEBCALL_PARAMETERS|BOOK_TEXT|ITEM_PROFILE_KEY|IS_MACRO|FIELD_TYPE|".Split('|');

                        //Add the webcall paramters
                        for (int i = 0; i < saWebcallFields.Length; i++)
                        {
                            try
                            {
                                if (saWebcallFields[i].Length > 0)
                                {
                                    // A column that already exists makes Add throw; the catch
                                    // traces it and the remaining columns are still added.
                                    m_dsWorkflow.Tables["WORKFLOWLINKS"].Columns.Add(saWebcallFields[i], (i == 1) ? typeof(System.Int32) : typeof(string));
                                }
                            }
                            catch (System.Exception ex1)
                            {
                                Trace.Write(ex1);
                            }
                        }
                        int iType;
                        string sLinkType = string.Empty;
                        // Each step row is handled in its own try, so one bad row or memo is
                        // traced and skipped without stopping the others.
                        foreach (DataRow drLinks in m_dsWorkflow.Tables["WORKFLOWLINKS"].Rows)
                        {
                            try
                            {
                                sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(drLinks["ITEM_KEY"]);
                                // Collects the encoded step keys as a comma-separated list with a
                                // trailing comma, e.g. two steps give the two encoded keys each
                                // followed by a comma; the list feeds the IN clauses of the
                                // handler, role and decision queries.
                                sWFLinkKeys += Conn.SqlEncode(sLinkedItemKey) + ",";
                                iType = DornenoGlobal.ConvertNullToInt32(drLinks["NUM1"]);

                                //Retrieve the good information for the webcalls from the workflowlink items
                                sWebcallMemo = string.Empty;
                                // Rows with any other NUM1 value keep their columns as read and
                                // get no webcall values.
                                switch (iType)
                                {
                                    // Plain step links are split by ITEMTYPE_KEY2 into separate
                                    // designer types; in Save, ResolveChecklistLink and
                                    // ResolveSubWorkflowLink turn these back into WF_WORKFLOWLINK
                                    // with BOL1 set.
                                    case (int)WFDocType.WF_WORKFLOWLINK:
                                        //read workflowlink section with memo
                                        sLinkType = DornenoGlobal.ConvertNullAndTrim(drLinks["ITEMTYPE_KEY2"]);
                                        // Type names are compared case-insensitively; any other
                                        // ITEMTYPE_KEY2 leaves NUM1 as WF_WORKFLOWLINK.
                                        if (string.Compare(sLinkType, "CHECKLIST", true) == 0)
                                        {
                                            drLinks["NUM1"] = (int)WFDocType.WF_CHECKLIST;
                                        }
                                        else if (string.Compare(sLinkType, "WORKFLOWINSTANCE", true) == 0)
                                        {
                                            drLinks["NUM1"] = (int)WFDocType.WF_WORKFLOWINSTANCELINK;
                                            // NUM1 is changed before the parameters are built; the
                                            // designer receives the sub-workflow as an XML string
                                            // in WEBCALL_PARAMETERS.
                                            SetSubWorkflowParameters(drLinks);
                                        }
                                        break;

                                    case (int)WFDocType.WF_WEBCALL:
                                        // Webcall settings live in the item's memo XML rather than
                                        // in item columns; an empty memo leaves the added columns
                                        // empty for this row.
                                        sWebcallMemo = Application.Item.GetMemoDataFromXml(sLinkedItemKey, DornenoApp.Item.MemoNode.WEBCALL, string.Empty);
                                        if (sWebcallMemo.Length > 0)
                                        {
                                            XmlDocument xmlMemo = new XmlDocument();
                                            // Malformed memo XML throws here and is caught by the
                                            // per-row handler, so that row keeps empty webcall
                                            // columns.
                                            xmlMemo.LoadXml(sWebcallMemo);
                                            // Each child element named after a webcall field is
                                            // copied into the same-named column. The checks below
                                            // read other columns of the row, so they see only
                                            // values from elements earlier in the memo; Save
                                            // writes the elements in column order, which puts
                                            // WEBCALL_METHODNAME before WEBCALL_PARAMETERS and
                                            // both before IS_MACRO.
                                            foreach (XmlNode xnPos in xmlMemo.DocumentElement.ChildNodes)
                                            {
                                                try
                                                {
                                                    // The test has no closing pipe, so a name that is
                                                    // only the start of a listed field also passes; its
                                                    // column lookup then throws and the per-node catch
                                                    // skips that element.
                                                    if ("|WEBCALL_TYPE|WEBCALL_URL|WEBCALL_METHODNAME|WEBCALL_PARAMETERS|BOOK_TEXT|ITEM_PROFILE_KEY|IS_MACRO|FIELD_TYPE|".IndexOf("|" + xnPos.Name) >= 0)
                                                    {
                                                        drLinks[xnPos.Name] = xnPos.InnerText.Trim();
                                                        // Only an IS_MACRO of exactly "0" is reconsidered,
                                                        // and only when WEBCALL_PARAMETERS already holds at
                                                        // least six lines.
                                                        if ((string.Compare(xnPos.Name, "IS_MACRO", true) == 0) && (string.Compare(xnPos.InnerText, "0") == 0))
                                                        {
                                                            // Parameters are one per line; CRLF is turned into
                                                            // LF before splitting, so both line endings give the
                                                            // same array.
                                                            string[] saParams = DornenoGlobal.ConvertNullAndTrim(drLinks["WEBCALL_PARAMETERS"]).Replace("\r\n", "\n").Split('\n');
                                                            if (saParams.Length >= 6)
                                                            {
                                                                string sParam = saParams[5];
                                                                if (sParam == "true" || sParam == "false")
                                                                {
                                                                    // A (type) boolean value is passed in the parameters.  Bugfix 68829-A, in which XML  boolean value (0 or 1)  is passed.
                                                                    // The supplied documentation suggests passing the value as "true" or "false" and not "0" or "1".
                                                                    // Since there are premade flows in use like this, we allow this notation here.
                                                                    // Setting the "IS_MACRO" parameter which being updated here makes sure that the XML is validated as XML boolean (0 or 1).    
                                                                    drLinks["IS_MACRO"] = saParams[5];                                                                    
                                                                }
                                                            }
                                                        }
                                                        
                                                        // For a CREATEITEMANDSTARTWORKFLOW call the fifth
                                                        // parameter line carries the key of the workflow to
                                                        // start. It is replaced by the first WFLINKSTARTWF
                                                        // relation of this step and the lines are rejoined
                                                        // with CRLF; e.g. lines a, b, c, d, K become a, b,
                                                        // c, d, K2 when that relation points to K2.
                                                        if ((string.Compare(xnPos.Name, "WEBCALL_PARAMETERS", true) == 0) && (string.Compare(DornenoGlobal.ConvertNullAndTrim(drLinks["WEBCALL_METHODNAME"]), "CREATEITEMANDSTARTWORKFLOW", true) == 0))
                                                        {
                                                            string[] saParams = DornenoGlobal.ConvertNullAndTrim(drLinks["WEBCALL_PARAMETERS"]).Replace("\r\n", "\n").Split('\n');
                                                            if (saParams.Length > 4)
                                                            {
                                                                //Sometimes it is possible that the linked workflow gets changed when resolving linked items. We need to check for this and if the links are
                                                                //changed, the webcall parameters need to be updated also and be resaved to make sure we pass the correct linked item key in this webcall. Otherwise the
                                                                //item will get linked to the old workflow
                                                                string[] sWfStartLinks = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sLinkedItemKey, m_app).GetRelItemKeys("WORKFLOW", "WFLINKSTARTWF", true);
                                                                // With no such relation the parameters stay as
                                                                // stored.
                                                                if (sWfStartLinks != null && sWfStartLinks.Length > 0)
                                                                {
                                                                    saParams[4] = sWfStartLinks[0];
                                                                    drLinks["WEBCALL_PARAMETERS"] = String.Join("\r\n", saParams);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (System.Exception ex1)
                                                {
                                                    Trace.WriteLine(ex1);
                                                }//while looping through memo keys
                                            }
                                        }
                                        break;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Trace.WriteLine(ex);
                            }
                        }//for each webflow link
                    }

                    //get all the handlers in this item
                    if (sWFLinkKeys.Length > 0)
                    {
                        //remove trailing comma
                        sWFLinkKeys = sWFLinkKeys.Substring(0, sWFLinkKeys.Length - 1);
                    }
                    else
                    {
                        // A workflow without steps matches no relations, but its tables are
                        // still loaded.
                        sWFLinkKeys = "NULL";
                    }

                    // Handlers are user or role relations of type WFLINKHANDLINGUSR on any of the
                    // collected steps, ordered by step and child type so that each step's handlers
                    // sit together.
                    sSql = "SELECT R.CHILD_KEY AS CHILD_KEY, R.PARENT_KEY AS PARENT_KEY FROM ITEMREL R " +
                            "WHERE R.PARENT_KEY IN (" + sWFLinkKeys + ") AND R.CHILD_TYPE IN " +
                            " ('USRINFO','USRROLE') AND R.RELTYPE_KEY='WFLINKHANDLINGUSR' " +
                            "AND R.ITEMREL_DELETED IS NULL ORDER BY R.PARENT_KEY, R.CHILD_TYPE";

                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "HANDLERS", DornenoDbIndex.DbCONSTRAINT_PK, "R");
                    if (m_dsWorkflow.Tables.Contains("HANDLERS"))
                    {
                        // HANDLER starts empty on every row and is filled only for keys that
                        // resolve to a live USRINFO item; placeholders and unknown keys keep it
                        // empty.
                        m_dsWorkflow.Tables["HANDLERS"].Columns.Add("HANDLER", typeof(string));
                    }
                    //for each handling find user or userrole
                    if ((m_dsWorkflow.Tables.Contains("HANDLERS")) && (m_dsWorkflow.Tables["HANDLERS"].Rows.Count > 0))
                    {
                        //first gather all user keys
                        string sHandlerGroupKeys = string.Empty;
                        string sHandlerKey = string.Empty;
                        foreach (DataRow drHandler in m_dsWorkflow.Tables["HANDLERS"].Rows)
                        {
                            try
                            {
                                sHandlerKey = DornenoGlobal.ConvertNullAndTrim(drHandler["CHILD_KEY"]);
                                // Keys starting with % are placeholders rather than item keys
                                // (Save maps "%USERROLE%" to a USRROLE relation), so they are kept
                                // out of the name lookup.
                                if ((sHandlerKey.Length > 0) && (!sHandlerKey.StartsWith("%")))
                                {
                                    //the handler key does not start with a % so we search for a user with this itemkey
                                    sHandlerGroupKeys += Conn.SqlEncode(sHandlerKey) + ",";
                                }
                            }
                            catch (System.Exception ex1)
                            {
                                Trace.Write(ex1);
                            }
                        }
                        // With only placeholder handlers no lookup runs and HANDLER stays empty on
                        // every row.
                        if (sHandlerGroupKeys.Length > 0)
                        {
                            //remove trailing comma
                            sHandlerGroupKeys = sHandlerGroupKeys.Substring(0, sHandlerGroupKeys.Length - 1);
                            sHandlerGroupKeys = sHandlerGroupKeys.Trim();

                            // The ORDER BY is taken from the configured user sort order and
                            // appended as is.
                            sSql = "SELECT ITEM_KEY, FIRSTNAME, SURNAME, PREFIX FROM ITEM " +
                                   "WHERE ITEM_KEY IN (" + sHandlerGroupKeys + ") " +
                                   "AND ITEMTYPE_KEY = 'USRINFO' AND ITEM_DELETED IS NULL ORDER BY " + m_app.Config.UserSortOrder;
                            Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "HANDLERNAMES");
                            
                            // The name table serves only as a lookup: once names are copied into
                            // HANDLERS, the changes there are accepted and HANDLERNAMES is
                            // removed, so the designer never receives it.
                            if (m_dsWorkflow.Tables.Contains("HANDLERNAMES"))
                            {
                                //если есть данные
                                if (m_dsWorkflow.Tables["HANDLERNAMES"].Rows.Count > 0)
                                {
                                    //set handler names in handlers datatable
                                    foreach (DataRow drHandlerRow in m_dsWorkflow.Tables["HANDLERS"].Rows)
                                    {
                                        try
                                        {
                                            sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(drHandlerRow["CHILD_KEY"]);

                                             // For each handler the name rows are scanned until
                                             // the first case-insensitive key match; the name is
                                             // built by DornenoUser.GetFullNameFromDataRow and
                                             // passed through CorrectXML before being stored.
                                             foreach (DataRow dr in m_dsWorkflow.Tables["HANDLERNAMES"].Rows)
                                            {

                                                try
                                                {

                                                    if (String.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), sLinkedItemKey, true) == 0)
                                                    {
                                                        drHandlerRow["HANDLER"] = DornenoGlobal.CorrectXML(DornenoUser.GetFullNameFromDataRow(m_app, dr, null), true);
                                                        break;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Trace.Write(ex);
                                                }

                                            }
                                            
                                        }
                                        catch (System.Exception ex1)
                                        {
                                            Trace.Write(ex1);
                                        }
                                    }

                                    //AcceptChanges in HANDLERS datatable
                                    m_dsWorkflow.Tables["HANDLERS"].AcceptChanges();
                                }

                                //remove HANDLERNAMES datatable
                                m_dsWorkflow.Tables.Remove("HANDLERNAMES");
                            }
                        }
                    }
                    
                    //Get role, action or distributionAlgorithm per workflowlink
                    sSql = "SELECT I.ITEM_KEY, I.SUBJECT1, R.CHILD_TYPE, R.PARENT_KEY FROM ITEM I, ITEMREL R " +
                        "WHERE R.PARENT_KEY IN (" + sWFLinkKeys + ") AND R.CHILD_TYPE IN ('USRROLE','ACTION','DISTRIBUTIONALGORITHM', 'CHECKLIST') " +
                        "AND R.CHILD_KEY = I.ITEM_KEY " +
                        " AND I.ITEM_DELETED IS NULL" +	//Showing deleted items in the workflow designer leads to integrity errors when saving
                        " AND R.ITEMREL_DELETED IS NULL ORDER BY R.PARENT_KEY, R.CHILD_TYPE";
                    // ROLEACTIONALGO pairs each step (PARENT_KEY) with the key and SUBJECT1 of its
                    // role, action, distribution algorithm or checklist item; Save turns
                    // CHILD_TYPE back into the matching relation type.
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "ROLEACTIONALGO", DornenoDbIndex.DbCONSTRAINT_PK, "R");
                    
                    //get decisions and workflowlinks connected to decisions
                    sSql = "SELECT R.CHILD_KEY, R.PARENT_KEY, R.RELTYPE_KEY, R.PARENT_TYPE, R.CHILD_TYPE FROM ITEMREL R " +
                           "WHERE R.PARENT_KEY IN (" + sWFLinkKeys + ") AND R.CHILD_TYPE in ('DECISION', 'WORKFLOWLINK', 'CONTAINER') " +
                            "AND R.ITEMREL_DELETED IS NULL ORDER BY R.PARENT_KEY ";
                    
                    // DECISION first holds each step's own relations to decisions, other steps and
                    // containers; decision targets are appended below, so this one table carries
                    // every edge of the flow graph.
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "DECISION", DornenoDbIndex.DbCONSTRAINT_PK, "R");
                    if (m_dsWorkflow.Tables.Contains("DECISION"))
                    {
                        // MEMO is filled only on rows whose child is a decision; the other rows
                        // leave it null.
                        m_dsWorkflow.Tables["DECISION"].Columns.Add("MEMO", typeof(string));
                        string sDecisionKeys = string.Empty;
                        //read all decisions
                        foreach (DataRow drDecisionRow in m_dsWorkflow.Tables["DECISION"].Rows)
                        {
                            try
                            {
                                if (string.Compare(DornenoGlobal.ConvertNullAndTrim(drDecisionRow["CHILD_TYPE"]), "DECISION", true) == 0)
                                {
                                    // Decision keys are gathered encoded with a trailing comma,
                                    // the same way as the step keys.
                                    sDecisionKeys += m_app.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drDecisionRow["CHILD_KEY"])) + ",";
                                    string sMemo = m_app.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(drDecisionRow["CHILD_KEY"]));
                                    drDecisionRow["MEMO"] = DornenoGlobal.CorrectXML(sMemo, true);
                                }
                            }
                            catch (System.Exception ex1)
                            {
                                Trace.Write(ex1);
                            }
                        }
                        // Without any decision rows no target query runs.
                        if (sDecisionKeys.Length > 0)
                        {
                            sDecisionKeys = sDecisionKeys.Substring(0, sDecisionKeys.Length - 1);
                            //get decision targets
                            sSql = "SELECT R.CHILD_KEY, R.PARENT_KEY, R.RELTYPE_KEY, R.PARENT_TYPE, R.CHILD_TYPE FROM ITEMREL R " +
                                   "WHERE R.PARENT_KEY IN (" + sDecisionKeys + ") AND R.CHILD_TYPE = 'WORKFLOWLINK' " +
                                    "AND R.ITEMREL_DELETED IS NULL ORDER BY R.PARENT_KEY ";
                            // Targets are decision-to-step relations; each becomes a new DECISION
                            // row with the decision as PARENT_KEY, so Save can remap both ends
                            // through its key map.
                            Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "DECISIONTARGET", DornenoDbIndex.DbCONSTRAINT_PK, "R");
                            if (m_dsWorkflow.Tables.Contains("DECISIONTARGET"))
                            {
                                //if targets were found add to the decision target
                                if (m_dsWorkflow.Tables["DECISIONTARGET"].Rows.Count > 0)
                                {
                                    foreach (DataRow drRel in m_dsWorkflow.Tables["DECISIONTARGET"].Rows)
                                    {
                                        try
                                        {
                                            // Target rows take the DECISION table's schema, so
                                            // MEMO stays null for them.
                                            drRow = m_dsWorkflow.Tables["DECISION"].NewRow();
                                            drRow["CHILD_KEY"] = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_KEY"]);
                                            drRow["PARENT_KEY"] = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"]);
                                            drRow["RELTYPE_KEY"] = DornenoGlobal.ConvertNullAndTrim(drRel["RELTYPE_KEY"]);
                                            drRow["CHILD_TYPE"] = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_TYPE"]);
                                            drRow["PARENT_TYPE"] = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_TYPE"]);
                                            m_dsWorkflow.Tables["DECISION"].Rows.Add(drRow);
                                        }
                                        catch (System.Exception ex1)
                                        {
                                            Trace.Write(ex1);
                                        }
                                    }
                                    // Accepting changes keeps the appended target rows from being
                                    // marked as added.
                                    m_dsWorkflow.Tables["DECISION"].AcceptChanges();
                                }
                                // DECISIONTARGET is removed once its rows are merged, even when it
                                // had none.
                                m_dsWorkflow.Tables.Remove("DECISIONTARGET");
                            }
                        }
                    }
                    // Everything loaded is marked unchanged, including the orientation rewrite and
                    // the added webcall and handler values, so row states reflect only edits made
                    // after loading.
                    m_dsWorkflow.AcceptChanges();

                    //get values for resultstatus and decisiontitle keys
                    DornenoItemTable diItemTable = new DornenoItemTable(string.Empty, Application);
                    DataSet dsTable = null;
                    // Each value table is fetched only when the header names one; an empty key
                    // leaves it out of the DataSet.
                    if (sDecisionTitleKey.Length > 0)
                    {
                        //numeric values are resultboxes, not in memo but in configuration table
                        dsTable = diItemTable.GetTableValuesWithKey(sDecisionTitleKey);
                        if (dsTable.Tables.Count > 0)
                        {
                            // Copy is needed because a DataTable can belong to only one DataSet;
                            // the decision title table keeps the name GetTableValuesWithKey gave
                            // it.
                            m_dsWorkflow.Tables.Add(dsTable.Tables[0].Copy());
                        }
                    }
                    if (sStatusTablekey.Length > 0)
                    {
                        dsTable = diItemTable.GetTableValuesWithKey(sStatusTablekey);
                        if (dsTable.Tables.Count > 0)
                        {
                            // The status values are renamed RESULTVALUES before copying, so the
                            // designer finds them under a fixed name.
                            dsTable.Tables[0].TableName = "RESULTVALUES";
                            m_dsWorkflow.Tables.Add(dsTable.Tables[0].Copy());
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure ends loading here; the tables filled so far are still returned.
                    Trace.WriteLine(ex);
                }
            }
            return m_dsWorkflow;
        }

        /// <summary>
        /// Reads only the header row into a fresh GENERALINFO table, with fewer columns than Load
        /// and without the item key or type, and replaces the cached DataSet; a blank key returns
        /// an empty DataSet.
        /// </summary>
        public DataSet LoadGeneralInfo(string sWorkFlowKey)
        {
            string sSql = string.Empty;
            m_dsWorkflow = new DataSet();

            if (sWorkFlowKey.Trim().Length > 0)
            {
                try
                {
                    sSql = "SELECT IT_PARENT_KEY, SUBJECT1, NUM6, BOL3, BOL6, TITLE, NUM1, NUM2, DEPARTMENT FROM ITEM" +
                           " WHERE ITEM_KEY= " + Conn.SqlEncode(sWorkFlowKey) + " AND ITEM_DELETED IS NULL";
                    Application.DataConn.SqlQuery(sSql, m_dsWorkflow, "GENERALINFO");

                    //Fix for 34942: Workflow horizontal / Vertical (after 9.2)
                    if (m_dsWorkflow != null && m_dsWorkflow.Tables.Count > 0 && m_dsWorkflow.Tables[0].Rows.Count > 0)
                    {
                        // Orientation is normalised the same way as in Load, so both readers hand
                        // out only WFHORIZONTAL or WFVERTICAL.
                        int iOrientation = DornenoGlobal.ConvertNullToInt32(m_dsWorkflow.Tables[0].Rows[0]["NUM2"]);
                        if (iOrientation != (int)WFOrientation.WFHORIZONTAL)
                        {
                            iOrientation = (int)WFOrientation.WFVERTICAL;
                        }
                        m_dsWorkflow.Tables[0].Rows[0]["NUM2"] = iOrientation;
                        // Accepting changes keeps the normalised value from counting as an edit.
                        m_dsWorkflow.AcceptChanges();

                    }
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
            return m_dsWorkflow;
        }

        public bool Save(DataSet dsWorkflow)
        {
            // Saves with archiving on.
            return this.Save(dsWorkflow, true);
        }

        /// <summary>
        /// Returns true only when the new workflow item was created and every step, decision and
        /// relation row was written; false when creation failed, an exception escaped, or any row
        /// hit its catch. Rows of the passed DataSet are modified in place, such as converted step
        /// types and encoded URLs and parameters.
        /// </summary>
        public bool Save(DataSet dsWorkflow, bool bArchive)
        {
            string sSql = string.Empty;
            string sNewWFLinkKey;
            DornenoItemWorkFlow diWorkFlow;
            DornenoItemWFLink diWFLink;
            Dorneno.DornenoItem.DornenoItem diDecision;
            DataRow drGeneral;
            StringBuilder sbWebcallMemo;
                        
            //Maps the original item keys to the newly created item keys
            SortedList slNewItemKeys = new SortedList();
            // Columns never copied onto the new items. The test checks only a leading pipe, so any
            // column name that starts an entry also matches; e.g. ITEMTYPE_KEY is excluded through
            // ITEMTYPE_KEY2, and the type is instead set by NewItem.
            string sDornenoConfigFieldsToExclude = "|ITEM_KEY|ITEMTYPE_KEY2|IT_PARENT_KEY|IT_SEQUENCE|ITEM_CREATED|ITEM_CREATED_BY|ITEM_TIMESTAMP|ITEMREL_KEY|";
            // Columns that, for webcall steps, are written into the memo XML instead of item
            // columns; for any other step they are dropped.
            string sDornenoConfigFields = "|WEBCALL_TYPE|WEBCALL_URL|WEBCALL_METHODNAME|WEBCALL_PARAMETERS|BOOK_TEXT|ITEM_PROFILE_KEY|IS_MACRO|FIELD_TYPE|";
            // Set by any row-level catch; it decides the return value and, when archiving, whether
            // the old workflow is retired or renamed as a backup.
            bool bProblemSaving = false;
            // Save the current audit settings for restore later.
            string sOriginalAuditFlag;
            // Save the other context flag settings as we don't what them to change because of the design phase activity. 
            bool bOriginalFTIndexFlag, bOriginalAutomaticWorkflowFlag, bOriginalItemEventsFlag;



            // Preventing audits to be made by the DornenoItem objects created in this function
            SetContextForWorkflowStorage(out sOriginalAuditFlag, out bOriginalFTIndexFlag, out bOriginalAutomaticWorkflowFlag, out bOriginalItemEventsFlag);

            // Every way out of this try, whether the success return or the fall-through after a
            // failure, runs ResetContextForWorkflowStorage with the values captured above.
            try
            {
                diWorkFlow = new DornenoItemWorkFlow();
                diWorkFlow.Application = Application;
                // Math macros are turned off on each item object created during the save.
                OptimizeItemObjectForWorkflowStorage(diWorkFlow);

                // GENERALINFO must hold at least one row; otherwise Rows[0] throws and Save
                // returns false before creating anything.
                drGeneral = dsWorkflow.Tables["GENERALINFO"].Rows[0];
                //Create the worklow
                if (diWorkFlow.NewItem(DornenoGlobal.ConvertNullAndTrim(drGeneral["IT_PARENT_KEY"]), DornenoGlobal.ConvertNullAndTrim(drGeneral["ITEMTYPE_KEY"])))
                {
                    //archive the previous workflow
                    if (bArchive)
                    {
                        // The old workflow is flagged with BOL1 before anything is copied, and the
                        // new one carries BOL2 from here on; only the success branch at the end
                        // clears BOL2.
                        Conn.SqlExec("UPDATE ITEM SET BOL1='1' WHERE ITEM_KEY=" + m_app.DataConn.SqlEncode(this.ItemKey));
                        diWorkFlow.ItemDataRow["BOL2"] = "1";
                    }
                    //set the header properties and commit
                    foreach (DataColumn dc in dsWorkflow.Tables["GENERALINFO"].Columns)
                    {
                        try
                        {
                            if (sDornenoConfigFieldsToExclude.IndexOf("|" + dc.ColumnName) < 0)
                            {
                                // Empty TITLE or DEPARTMENT values become DBNull; these two names
                                // are matched with both pipes, so only exact column names qualify.
                                if ((("|TITLE|DEPARTMENT|".IndexOf("|" + dc.ColumnName + "|") > -1) && (DornenoGlobal.ConvertNullAndTrim(drGeneral[dc.ColumnName]).Length == 0)))
                                {
                                    drGeneral[dc.ColumnName] = DBNull.Value;
                                }
                                DornenoGlobal.TextValueToDataColumn(dc.ColumnName, DornenoGlobal.ConvertNullAndTrim(drGeneral[dc.ColumnName]), diWorkFlow.ItemDataRow);
                            }
                        }
                        catch (System.Exception ex1)
                        {
                            Trace.Write(ex1);
                        }
                    }
                    // Steps are created under diWorkFlow.ItemKey, so the header is committed
                    // before any step row is handled.
                    diWorkFlow.Commit();
                    
                    if (bArchive)
                    {
                        //link the workflow with the original workflow
                        diWorkFlow.LinkItemByKey(this.ItemKey, "WFORIGINALVERSION", false, "WORKFLOW");
                    }

                    // save the workflow links
                    if ((dsWorkflow.Tables["WORKFLOWLINKS"] != null) && (dsWorkflow.Tables["WORKFLOWLINKS"].Rows.Count > 0))
                    {
                        string sOldWFLinkKey;
                        string sLinkedItemKey = string.Empty;
                        string sNewParentKey = string.Empty;
                        bool bIsChecklist = false;
                        string[] saParams = null;

                        // Each step row becomes a new WORKFLOWLINK item under the new workflow; a
                        // failure in one row is traced, marks the save as failed and moves on to
                        // the next.
                        foreach (DataRow drLinks in dsWorkflow.Tables["WORKFLOWLINKS"].Rows)
                        {
                            try
                            {  
                                diWFLink = new DornenoItemWFLink();
                                diWFLink.Application = Application;
                                OptimizeItemObjectForWorkflowStorage(diWFLink);
                                //give the new workflowlink a new unique item_key to avoid some undesired links                             
                                if (diWFLink.NewItem(diWorkFlow.ItemKey, "WORKFLOWLINK"))
                                {
                                    // The old key is mapped to the new one before any column is
                                    // copied, so decisions and relations can still be remapped
                                    // even if a later column of this row fails.
                                    sOldWFLinkKey = DornenoGlobal.ConvertNullAndTrim(drLinks["ITEM_KEY"]);
                                    //With this mapping we keep track which links are copied
                                    slNewItemKeys.Add(sOldWFLinkKey, diWFLink.ItemKey);

                                    sbWebcallMemo = new StringBuilder();
                                    // The checklist flag is reset per row; it is set by
                                    // WEBCALL_TYPE and read when WEBCALL_PARAMETERS comes later in
                                    // the column order, which is the order in which Load adds
                                    // these columns.
                                    bIsChecklist = false;

                                    // Preprocess this link to handle some webcall resolution or other things, before porcessing the colums.
                                    ResolveChecklistLink(diWFLink, drLinks);
                                    // Both resolvers run before the column loop, so the NUM1,
                                    // BOL1, TEXT1 and TEXT2 values they rewrite are the ones
                                    // copied, and a converted row is no longer WF_WEBCALL and
                                    // writes no memo. ITEMTYPE_KEY2 is excluded from the copy, so
                                    // they set it on the item directly.
                                    ResolveSubWorkflowLink(diWFLink, drLinks);

                                    foreach (DataColumn dc in dsWorkflow.Tables["WORKFLOWLINKS"].Columns)
                                    {
                                        if (sDornenoConfigFieldsToExclude.IndexOf("|" + dc.ColumnName) < 0)
                                        {
                                            if (sDornenoConfigFields.IndexOf("|" + dc.ColumnName) < 0)
                                            {
                                                // Regular columns are copied as text through
                                                // TextValueToDataColumn.
                                                DornenoGlobal.TextValueToDataColumn(dc.ColumnName, DornenoGlobal.ConvertNullAndTrim(drLinks[dc]), diWFLink.ItemDataRow);
                                            }
                                            else
                                            {
                                                //memo
                                                if (DornenoGlobal.ConvertNullToInt32(drLinks["NUM1"]) == (int)WFDocType.WF_WEBCALL)
                                                {
                                                    if (string.Compare(dc.ColumnName, "WEBCALL_TYPE", true) == 0)
                                                    {
                                                        // A WEBCALL_TYPE equal to WEBCALLActionChecklist
                                                        // switches on the date and encoding handling of the
                                                        // parameters below.
                                                        bIsChecklist = (DornenoGlobal.ConvertNullToInt32(drLinks[dc.ColumnName]) == (int)WFWEBCALLType.WEBCALLActionChecklist);
                                                    }
                                                    else if ((string.Compare(dc.ColumnName, "WEBCALL_PARAMETERS", true) == 0) & bIsChecklist)
                                                    {
                                                        // For these calls the fourth line names a field and
                                                        // the fifth carries its value; when the field is a
                                                        // date and the value parses, it is rewritten as a
                                                        // timestamp string, and the value is XML-encoded in
                                                        // every case before the lines are rejoined with CRLF
                                                        // into the row.
                                                        saParams=DornenoGlobal.ConvertNullAndTrim(drLinks[dc]).Replace("\r\n", "\n").Split('\n');
                                                        if (saParams.Length > 4)
                                                        {
                                                            if ((App.ItemFieldType(saParams[3]) == App.FieldType.Date))
                                                            {
                                                                DateTime dt = DornenoGlobal.StringToDate(saParams[4]);
                                                                // DateTime.MinValue is taken as a failed parse,
                                                                // leaving the text as entered before encoding.
                                                                if (dt != DateTime.MinValue)
                                                                {
                                                                    saParams[4] = DornenoGlobal.TimestampString(dt);
                                                                }
                                                            }
                                                            saParams[4] = DornenoGlobal.XmlEncode(saParams[4]);
                                                        }
                                                        drLinks[dc] = string.Join("\r\n", saParams);
                                                    }
                                                    else if (string.Compare(dc.ColumnName, "WEBCALL_URL", true) == 0)
                                                    {
                                                        // The URL is XML-encoded in the row itself, so the
                                                        // encoded form is what goes into the memo element
                                                        // below.
                                                        drLinks[dc] = DornenoGlobal.XmlEncode(DornenoGlobal.ConvertNullAndTrim(drLinks[dc]));
                                                    }

                                                    // check for WFLinkStartWF relation
                                                    if (string.Compare(dc.ColumnName, "WEBCALL_PARAMETERS", true) == 0 && string.Compare(DornenoGlobal.ConvertNullAndTrim(drLinks["WEBCALL_METHODNAME"]), "CREATEITEMANDSTARTWORKFLOW", true) == 0)
                                                    {
                                                        // Re-read from the row so that the checklist rewrite
                                                        // above, if any, is included; the fifth line is the
                                                        // workflow to start, and the new step is related to
                                                        // it by WFLINKSTARTWF.
                                                        saParams = DornenoGlobal.ConvertNullAndTrim(drLinks[dc]).Replace("\r\n", "\n").Split('\n');
                                                        if (saParams.Length > 4)
                                                        {
                                                            // Check if a relation to another WorkflowLink (the Link to the new WF) set. If that is the case then
                                                            //the relation should be updated instead of the newly created item key, we save the newWF as well
                                                            string sChildItemKey = saParams[4];
                                                            if (sChildItemKey.Length > 0)
                                                            {
                                                                //The start workflow relation stores the webcall parameter's item key as the central
                                                                //point for all other items using this start workflow item.
                                                                diWFLink.LinkItemByKey(sChildItemKey, "WFLINKSTARTWF", false, 0L, true, "WORKFLOW");                                                                
                                                            }
                                                        }

                                                    }
                                                    
                                                    // Each webcall column becomes one element named
                                                    // after the column, in column order; non-webcall
                                                    // steps never reach this branch, so their builder
                                                    // stays empty.
                                                    sbWebcallMemo.Append("<" + dc.ColumnName + ">" + DornenoGlobal.Parse(dc.ColumnName, drLinks[dc.ColumnName]) + "</" + dc.ColumnName + ">");
                                                }
                                            }
                                        }
                                    }

                                    // Only a non-empty element list is appended to the new step's
                                    // memo, and the step is committed afterwards.
                                    if (sbWebcallMemo.ToString().Length > 0)
                                    {
                                        Application.Item.AppendXmlDataInToMemo(diWFLink.ItemKey, sbWebcallMemo.ToString());
                                    }
                                    diWFLink.Commit();
                                }
                            }
                            catch (System.Exception ex1)
                            {
                                Trace.WriteLine(ex1);
                                bProblemSaving = true;
                            }
                        } //for each rownumber in links

                        // One item object is reused for every decision; each NewItem call gives it
                        // a new key, which is recorded in the map right away.
                        diDecision = new DornenoItemGeneral();
                        diDecision.Application = Application;
                        OptimizeItemObjectForWorkflowStorage(diDecision);
                        sNewParentKey = string.Empty;
                        //save the decisions
                        if (dsWorkflow.Tables["DECISION"] != null)
                        {
                            string parentKey = string.Empty;
                            foreach (DataRow drRel in dsWorkflow.Tables["DECISION"].Rows)
                            {
                                try
                                {
                                    // Only rows whose child is a decision create items; target,
                                    // step and container rows are used later for relations.
                                    if (string.Compare(DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_TYPE"]).ToUpper(), "DECISION") == 0)
                                    {
                                        parentKey = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"]);
                                        // A parent step that failed to copy has no mapping and
                                        // yields an empty key, so its decisions are skipped.
                                        sNewWFLinkKey = DornenoGlobal.ConvertNullAndTrim(slNewItemKeys[parentKey]);
                                        // A false NewItem result leaves no mapping for this
                                        // decision, and bProblemSaving is not set for it.
                                        if ((sNewWFLinkKey.Length > 0) && diDecision.NewItem(sNewWFLinkKey, "DECISION"))
                                        {
                                            slNewItemKeys.Add(DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_KEY"]), diDecision.ItemKey);
                                            // The decision text comes from the MEMO column that
                                            // Load filled.
                                            diDecision.Memo = DornenoGlobal.ConvertNullAndTrim(drRel["MEMO"]);
                                        }
                                    }
                                }
                                catch (System.Exception ex1)
                                {
                                    Trace.WriteLine(ex1);
                                    bProblemSaving = true;
                                }
                            }
                            
                        }
                        
                        //save role/action/algo/handlers
                        sNewParentKey = string.Empty;
                        sLinkedItemKey = string.Empty;
                        // Handler relations point the new steps at the same users and roles; those
                        // user and role items are not copied.
                        if (dsWorkflow.Tables["HANDLERS"] !=null )
                        {
                            foreach (DataRow drRel in dsWorkflow.Tables["HANDLERS"].Rows)
                            {
                                try
                                {
                                    // A step with no mapped new key, or a row with an empty child
                                    // key, produces no relation.
                                    sNewParentKey = DornenoGlobal.ConvertNullAndTrim(slNewItemKeys[DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"])]);
                                    sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_KEY"]);

                                    if (sNewParentKey.Length > 0 && sLinkedItemKey.Length > 0)
                                    {
                                        // Only the exact placeholder "%USERROLE%" is stored as a
                                        // USRROLE child and every other key as USRINFO; the
                                        // comparison is culture-sensitive and case-sensitive.
                                        string sChildType = string.Compare(sLinkedItemKey, "%USERROLE%", StringComparison.CurrentCulture) == 0 ? "USRROLE" : "USRINFO";
                                        // Relations are inserted with sequence 1 and primary flag
                                        // 0.
                                        sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, "WORKFLOWLINK", sChildType, "WFLINKHANDLINGUSR", "1", "0");
                                        if (sSql.Length > 0) Conn.SqlExec(sSql);
                                    }
                                }
                                catch (System.Exception ex1)
                                {
                                    Trace.WriteLine(ex1);
                                    bProblemSaving = true;
                                }
                            }
                        } 

                        // save the role/action/algo 
                        if (dsWorkflow.Tables["ROLEACTIONALGO"] != null)
                        {
                            foreach (DataRow drRel in dsWorkflow.Tables["ROLEACTIONALGO"].Rows)
                            {
                                try
                                {
                                    sNewParentKey = DornenoGlobal.ConvertNullAndTrim(slNewItemKeys[DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"])]);
                                    sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(drRel["ITEM_KEY"]);
                                    sSql = string.Empty;

                                    if (sNewParentKey.Length > 0 && sLinkedItemKey.Length > 0)
                                    {
                                        // CHILD_TYPE selects the relation type; any other type
                                        // leaves the SQL empty and nothing is executed.
                                        switch (DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_TYPE"]).ToUpper())
                                        {
                                            case "USRROLE":
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, "WORKFLOWLINK", "USRROLE", "WFLINKHANDLINGROLE", "1", "0");
                                                break;
                                            case "ACTION":
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, "WORKFLOWLINK", "ACTION", "WORKFLOWLINKACTION", "1", "0");
                                                break;
                                            case "DISTRIBUTIONALGORITHM":
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, "WORKFLOWLINK", "DISTRIBUTIONALGORITHM", "WFLINKDISTALGO", "1", "0");
                                                break;
                                            case "CHECKLIST":
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, "WORKFLOWLINK", "CHECKLIST", "WFLINKCHECKLIST", "1", "0");
                                                break;
                                        }
                                        
                                        if (sSql.Length > 0) Conn.SqlExec(sSql);
                                    }
                                }
                                catch (System.Exception ex1)
                                {
                                    Trace.WriteLine(ex1);
                                    bProblemSaving = true;
                                }
                            }
                        } 


                        //save decisions and decision targets
                        if (dsWorkflow.Tables["DECISION"] !=null)
                        {
                            string sChildType, sRelType, sParentType;
                            foreach (DataRow drRel in dsWorkflow.Tables["DECISION"].Rows)
                            {
                                try
                                {
                                    // This last pass over DECISION runs after all decisions exist,
                                    // so decision-to-step rows find their new decision key in the
                                    // map.
                                    sNewParentKey = DornenoGlobal.ConvertNullAndTrim(slNewItemKeys[DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"])]);
                                    sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_KEY"]);
                                    sSql = string.Empty;
                                    sChildType = DornenoGlobal.ConvertNullAndTrim(drRel["CHILD_TYPE"]).ToUpper();
                                    sRelType = DornenoGlobal.ConvertNullAndTrim(drRel["RELTYPE_KEY"]).ToUpper();
                                    sParentType = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_TYPE"]).ToUpper();
                                    // Rows whose child is a decision match no case here and insert
                                    // nothing.
                                    switch (sChildType)
                                    {
                                        case "CONTAINER":
                                            if (sNewParentKey.Length > 0 && sLinkedItemKey.Length > 0)
                                            {                                                    
                                                // Containers are shared, not copied, so only the
                                                // parent end is remapped and the stored types and
                                                // relation type are reused.
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, sParentType, sChildType, sRelType , "1", "0");                                                    
                                            }
                                            break;
                                        case "WORKFLOWLINK":
                                            //get new connected key
                                            if (sNewParentKey.Length > 0 && sLinkedItemKey.Length > 0)
                                            {
                                                // Both ends are remapped: the parent may be a new
                                                // step or a new decision, and the child is a new
                                                // step.
                                                sLinkedItemKey = DornenoGlobal.ConvertNullAndTrim(slNewItemKeys[sLinkedItemKey]);
                                            }
                                            // A target whose decision or step was not copied
                                            // has an empty key here and is not inserted.
                                            if (sNewParentKey.Length > 0 && sLinkedItemKey.Length > 0)
                                            {
                                                // The relation type is passed in its stored case,
                                                // while the parent type is the upper-cased value.
                                                sSql = CreateItemRelQry(sNewParentKey, sLinkedItemKey, sParentType, "WORKFLOWLINK", DornenoGlobal.ConvertNullAndTrim(drRel["RELTYPE_KEY"]), "1", "0");
                                            }
                                            break;
                                    }
                                    if (sSql.Length > 0) Conn.SqlExec(sSql);
                                }
                                catch (System.Exception ex1)
                                {
                                    Trace.WriteLine(ex1);
                                    bProblemSaving = true;
                                }
                            }
                        }
                    }
                    if (bArchive)
                    {
                        // Success retires the old version: the new copy loses its BOL2 mark, a
                        // lock value is decremented using the old workflow's parent, type and
                        // IT_SEQUENCE, and default workflow settings are moved to the new key.
                        if (bProblemSaving == false)
                        {
                            Conn.SqlExec("UPDATE ITEM SET BOL2 = NULL WHERE ITEM_KEY=" + Conn.SqlEncode(diWorkFlow.ItemKey));
                            //unlock the previous version and lock the new version
                            DornenoItemWorkFlow diWFOld = new DornenoItemWorkFlow(this.ItemKey, Application);
                            Application.Lock.DecrementLockValue(diWFOld.ParentItem, diWFOld.ItemType, string.Empty, DornenoGlobal.ConvertNullToInt64(diWFOld.ItemDataRow["IT_SEQUENCE"]));
                            // check to see that default workflow profiles do not point to old workflow but to new, these are not archived!  
                            FixOldDefaultWorkflows(diWorkFlow.ItemKey, this.ItemKey);
                        }
                        else
                        {
                            // On failure the old workflow loses its BOL1 mark and is renamed as a
                            // numbered backup; ItemKey still names it at this point, so WFItem
                            // inside BackUpOriginalWorkflow refers to the old workflow. The
                            // WFORIGINALVERSION link from the new copy is then removed.
                            BackUpOriginalWorkflow(this.ItemKey);
                            diWorkFlow.UnlinkItemByKey(this.ItemKey, "WFORIGINALVERSION", false);
                        }
                    }

                    //get the sub-workflow relations and correct any versionstrings, if  any
                    string sAssociateSubWorkflowRels = "UPDATE ITEMREL SET CHILD_KEY = " + Conn.SqlEncode(diWorkFlow.ItemKey) + " WHERE CHILD_KEY = " + Conn.SqlEncode(this.ItemKey) + " AND PARENT_TYPE='WORKFLOWLINK' AND RELTYPE_KEY = 'WFLINKSTARTWF'";

                    // Runs with or without archiving and whatever the outcome: each WFLINKSTARTWF
                    // relation from a step that points at the old workflow key is re-pointed to
                    // the new key.
                    Conn.SqlExec(sAssociateSubWorkflowRels);   


                    // From here on the designer works on the new copy; the setter also drops the
                    // cached DataSet and workflow object.
                    this.ItemKey = diWorkFlow.ItemKey;
                    ResetContextForWorkflowStorage(sOriginalAuditFlag, bOriginalFTIndexFlag, bOriginalAutomaticWorkflowFlag, bOriginalItemEventsFlag);
                    // Context is restored before returning, and the result reflects only row-level
                    // problems.
                    return !bProblemSaving;
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
            
            ResetContextForWorkflowStorage(sOriginalAuditFlag, bOriginalFTIndexFlag, bOriginalAutomaticWorkflowFlag, bOriginalItemEventsFlag);

            // Reached when the new workflow item could not be created or an exception escaped.
            return false;
        } //function save


        /// <summary>
        /// Turns a designer checklist step back into a stored step link: NUM1 becomes
        /// WF_WORKFLOWLINK, BOL1 is set and the item's ITEMTYPE_KEY2 becomes CHECKLIST, which Load
        /// maps back to WF_CHECKLIST. Other step types are left unchanged.
        /// </summary>
        private void ResolveChecklistLink(DornenoItemWFLink diWFLink, DataRow drChanges)
        {
            //The WFSD may use a checklist or another workflow within a webcall. Because this is not supported
            //by the webcall, it will be converted to the WFLINK datatype while saving.
            try
            {
                if (diWFLink != null && drChanges != null)
                {
                    int iType = DornenoGlobal.ConvertNullToInt32(drChanges["NUM1"]);
                    if (iType == (int)WFDocType.WF_CHECKLIST)
                    {
                        drChanges["NUM1"] = (int)WFDocType.WF_WORKFLOWLINK;
                        drChanges["BOL1"] = "1";
                        diWFLink.ItemDataRow["ITEMTYPE_KEY2"] = "CHECKLIST";                        
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }


        /// <summary>
        /// Reverses SetSubWorkflowParameters: for a WORKFLOWINSTANCE step, the XML in
        /// WEBCALL_PARAMETERS is read back into TEXT1 (workflow key) and TEXT2 (book), then the row
        /// is stored as a plain step link with BOL1 set. Unparsable XML throws before the type
        /// change and is caught, so such a row keeps its designer type.
        /// </summary>
        private void ResolveSubWorkflowLink(DornenoItemWFLink diWFLink, DataRow drChanges)
        {
            //To execute a subworkflow, the SD may have supplied the parameters in a logical format. Transform the parameters
            //into the webcall parameters supported. 
            try
            {
                if (diWFLink != null && diWFLink != null)
                {
                    string sType = DornenoGlobal.ConvertNullAndTrim(drChanges["ITEMTYPE_KEY2"]);
                    if (sType.Length > 0  && string.Compare(sType, "WORKFLOWINSTANCE", true)==0)
                    {
                        string sParams = DornenoGlobal.ConvertNullAndTrim(drChanges["WEBCALL_PARAMETERS"]);
                        if (sParams.Length > 0)
                        {
                            XmlDocument xdParams = new XmlDocument();
                            xdParams.LoadXml(sParams);
                            // The paths start at the document, so the root element must be
                            // subworkflow; a missing node leaves TEXT1 or TEXT2 as it was.
                            XmlNode xnParam = xdParams.SelectSingleNode("subworkflow/workflow");
                            if (xnParam != null)
                            {                                
                                drChanges["TEXT1"] = DornenoGlobal.ConvertNullAndTrim(xnParam.InnerText);
                            }
                            xnParam = xdParams.SelectSingleNode("subworkflow/book");
                            if (xnParam != null)
                            {
                                drChanges["TEXT2"] = DornenoGlobal.ConvertNullAndTrim(xnParam.InnerText);
                            }
                        }

                        drChanges["NUM1"] = (int)WFDocType.WF_WORKFLOWLINK;
                        drChanges["BOL1"] = "1";
                        diWFLink.ItemDataRow["ITEMTYPE_KEY2"] = "WORKFLOWINSTANCE";
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Builds the XML the designer edits for a sub-workflow step, a subworkflow element holding
        /// a book and a workflow element, and stores it in WEBCALL_PARAMETERS; any failure is
        /// traced and the column keeps its earlier value.
        /// </summary>
        private void SetSubWorkflowParameters(DataRow drWFLink)
        {
            try
            {
                if (drWFLink != null)
                {
                    XmlDocument xdParams = new XmlDocument();
                    XmlAttribute xa = null;
                    XmlElement xeParams = xdParams.CreateElement("subworkflow");
                    XmlElement xeBook = xdParams.CreateElement("book");
                    xeBook.InnerText = DornenoGlobal.ConvertNullAndTrim(drWFLink["TEXT2"]);
                    xa = xdParams.CreateAttribute("title");
                    // The book's title attribute comes from Application.Item.QueryField for TEXT1
                    // with the book key, given a leading capital.
                    xa.Value = DornenoGlobal.FirstUpper(Application.Item.QueryField("TEXT1", xeBook.InnerText));

                    xeBook.Attributes.Append(xa);

                    XmlElement xeWorkflow = xdParams.CreateElement("workflow");
                    //Find the original key or use the existing one
                    string sWorkflowKey = Application.WorkFlow.GetOriginalWorkflowFromArchived(DornenoGlobal.ConvertNullAndTrim(drWFLink["TEXT1"]));
                    // The workflow element carries the key returned by
                    // GetOriginalWorkflowFromArchived, which need not equal the stored TEXT1.
                    xeWorkflow.InnerText = sWorkflowKey;

                    //Sets the subject and statustablekey attributes
                    DornenoItemWorkFlow diSubWorkflow = new DornenoItemWorkFlow(sWorkflowKey, Application);
                    xa = xdParams.CreateAttribute("title");
                    // The title and statustablekey attributes come from the sub-workflow's
                    // SUBJECT1 and DEPARTMENT, the same header column Load reads as the status
                    // table key.
                    xa.Value = DornenoGlobal.FirstUpper(DornenoGlobal.ConvertNullAndTrim(diSubWorkflow.ItemDataRow["SUBJECT1"]));
                    xeWorkflow.Attributes.Append(xa);

                    xa = xdParams.CreateAttribute("statustablekey");
                    xa.Value = DornenoGlobal.ConvertNullAndTrim(diSubWorkflow.ItemDataRow["DEPARTMENT"]);
                    xeWorkflow.Attributes.Append(xa);

                    xeParams.AppendChild(xeBook);
                    xeParams.AppendChild(xeWorkflow);
                    xdParams.AppendChild(xeParams);

                    //Only the original structure should be transferred read by the designer
                    drWFLink["WEBCALL_PARAMETERS"] = xdParams.OuterXml;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        // Resets the context values.
        private void ResetContextForWorkflowStorage(string sAuditSetting, bool bFulltextSetting, bool bAutomaticWorkflowSetting, bool bItemEventSetting)
        {
            try
            {
                // Undoes SetContextForWorkflowStorage: auditing resumes with the saved setting and
                // the three flags get back their saved values; a failure is traced so that Save
                // can still return.
                m_app.Config.ResumeAuditing(sAuditSetting);
                m_app.Config.DisableAutomaticWorkflow = bAutomaticWorkflowSetting;
                m_app.Config.DisableWriteFTIndex = bFulltextSetting;
                m_app.Config.DisableItemEvents = bItemEventSetting;
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }


        // Assumption is made that the context settings are set at the start of the app.  
        // We need this to save our reset proper. Assumes such settings to be in place already anyway are retrieved here just for caution and for restore
        // If these are not present this function should be extended to also set the context flags properly. 
        private void SetContextForWorkflowStorage(out string sAuditSetting, out bool bFulltextSetting, out bool bAutomaticWorkflowSetting, out bool bItemEventSetting )
        {
            // Retrieve the context for restoring later
            sAuditSetting = m_app.Config.SuspendAuditing();
            // The current flags are captured before being forced on, and these captured values are
            // what ResetContextForWorkflowStorage restores; the SuspendAuditing result is handed
            // back to ResumeAuditing the same way.
            bFulltextSetting  = m_app.Config.DisableWriteFTIndex;
            bAutomaticWorkflowSetting = m_app.Config.DisableAutomaticWorkflow;
            bItemEventSetting = m_app.Config.DisableItemEvents;

            // Set the context flags
            m_app.Config.DisableAutomaticWorkflow = true;
            m_app.Config.DisableWriteFTIndex = true;
            m_app.Config.DisableItemEvents = true;
        }


        private void OptimizeItemObjectForWorkflowStorage(Dorneno.DornenoItem.DornenoItem di)
        {
            // the properties on which we disable slow down, do not take effect of the global audit, audit or write ft index settings, which is why we set them on global level.  
            try
            {
                // Only math macros are switched off per item; a failure is traced and the item is
                // used as it is.
                di.DisableMathMacros = true;  
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

        }
        
        /// <summary>
        /// Archive the workflow using a new suffix number (try to identify the highest number already used for this purpose)
        /// </summary>
        /// <param name="sOldWFItemKey"></param>
        private void BackUpOriginalWorkflow(string sOldWFItemKey)
        {
            string sSql = string.Empty;
            // Example: with the loaded backup text Backup and siblings named Flow [Backup 2] and
            // Flow [Backup 5], the highest number is 5 and the workflow becomes Flow [Backup 6];
            // with no numbered sibling it becomes Flow [Backup 1].
            int iMax = 0;
            int iNumber = 0;
            try
            {
                // BOL1 is cleared on the old workflow before it is renamed.
                Conn.SqlExec("UPDATE ITEM SET BOL1 = NULL WHERE ITEM_KEY=" + m_app.DataConn.SqlEncode(sOldWFItemKey));
                // Candidates are other workflows under the same parent whose subject starts with
                // the workflow name followed by a space and a bracket, and whose BOL1 is 0 or
                // null; the workflow itself is excluded.
                sSql = "SELECT ITEM_KEY,SUBJECT1 FROM ITEM WHERE IT_PARENT_KEY = " + Conn.SqlEncode(WFItem.ParentItem) +
                       " AND ITEMTYPE_KEY = 'WORKFLOW' AND ITEM_DELETED IS NULL AND SUBJECT1 LIKE " + Conn.SqlEncode(WFItem.WorkflowName + " [%") +
                       " AND (BOL1 = '0' OR BOL1 IS NULL)" + " AND ITEM_KEY <> " + Conn.SqlEncode(this.WFItem.ItemKey);
                DataSet ds = new DataSet("DSWF");
                Conn.SqlQuery(sSql, ds, "ITEMS", DornenoDbIndex.DbNC_ITEMS_SUBJECT1);
                if (ds != null && ds.Tables.Count > 0)
                {
                    string sSubJect = string.Empty;
                    // The text loaded under BACKUP is used both to find existing numbers and to
                    // build the new subject.
                    string sBackUp = m_app.LoadString("BACKUP");
                    string sBackUpUpper = sBackUp.ToUpper();
                    int iPos = -1;
                    foreach (DataRow dr in ds.Tables["ITEMS"].Rows)
                    {
                        sSubJect = DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]);
                        sSubJect = sSubJect.ToUpper();
                        // Matching is case-insensitive because subject and backup text are both
                        // upper-cased; only the part from the last bracketed backup text onwards
                        // is used, with the brackets and the text removed before the number is
                        // converted.
                        iPos = sSubJect.LastIndexOf("[" + sBackUpUpper);
                        if (iPos > -1)
                        {
                            sSubJect = sSubJect.Substring(iPos);
                            sSubJect = sSubJect.Replace("]", string.Empty);
                            sSubJect = sSubJect.Replace("[" + sBackUpUpper, string.Empty);
                            iNumber = DornenoGlobal.ConvertNullToInt32(sSubJect.Trim());
                            if (iNumber > iMax)
                            {
                                iMax = iNumber;
                            }
                        }
                    }
                    iMax++;
                    sSql = "UPDATE ITEM SET SUBJECT1 = " + Conn.SqlEncode(WFItem.WorkflowName + " [" + sBackUp + " " + iMax.ToString() + "]") + 
                           " WHERE ITEM_DELETED IS NULL AND ITEM_KEY = " + Conn.SqlEncode(this.WFItem.ItemKey);

                    Conn.SqlExec(sSql, DornenoDbIndex.DbITEM_INDEX);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates a SQL query to create an item relation
        /// </summary>
        /// <param name="sParentKey">Item key of the parent item</param>
        /// <param name="sChildKey">Item key of the child item</param>
        /// <param name="sReltype">The relationtype eg. LINK</param>
        /// <param name="sSequence">The sequence relative to other items with same parent and reltype</param>
        /// <param name="sParentType">The parent item's type</param>
        /// <param name="sChildType">The child item's type</param>
        /// <returns>Query string</returns>
        private string CreateItemRelQry(string sParentKey, string sChildKey, string sParentType, string sChildType, string sReltype,string sSequence, string sPrimaryRel)
        {
            // Builds one INSERT with a fresh ITEMREL_KEY, taking arguments in the order parent
            // key, child key, parent type, child type, relation type, sequence, primary flag.
            // Keys, types and relation type are encoded, while sequence and primary flag go in as
            // written, so callers pass numeric literals such as 1 and 0.
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("INSERT INTO ITEMREL(ITEMREL_KEY, PARENT_KEY, CHILD_KEY, PARENT_TYPE, CHILD_TYPE, RELTYPE_KEY, SEQUENCE, PRIMARY_REL) VALUES (");
            sbSql.Append(Conn.SqlEncode(DornenoGlobal.DornenoGetUID()));
            sbSql.Append(", ");
            sbSql.Append(Conn.SqlEncode(sParentKey));
            sbSql.Append(", ");
            sbSql.Append(Conn.SqlEncode(sChildKey));
            sbSql.Append(", ");
            sbSql.Append(Conn.SqlEncode(sParentType));
            sbSql.Append(", ");
            sbSql.Append(Conn.SqlEncode(sChildType));
            sbSql.Append(", ");
            sbSql.Append(Conn.SqlEncode(sReltype));
            sbSql.Append(", ");
            sbSql.Append(sSequence);
            sbSql.Append(", ");
            sbSql.Append(sPrimaryRel);
            sbSql.Append(")");
            return sbSql.ToString();
        }

        /// <summary>
        /// After restructuring (archiving), there still can be relations revolving around profile setting for workflow and WFsettings pointing to
        /// the archived workflows, these should be fixed, when archived, these should point to the latest. Since they are not archived, this needs
        /// to be in code to avoid programatically creating team and workflow setting usage maintenance on archive
        /// </summary>
        /// <param name="sNewWFKey"></param>
        /// <param name="sOldWFKey"></param>
        /// <returns></returns>

        private bool FixOldDefaultWorkflows(string sNewWFKey, string sOldWFKey)
        {
            string sMemo = string.Empty;
            try
            {
                // Collects the archived versions of the old workflow and adds the old key, so a
                // setting pointing at any earlier version moves to the new key; settings storing
                // the key in TEXT1 are updated in one statement.
                List<string> lstOldWFKeys = Application.WorkFlow.GetArchivedWorkflowKeys(sOldWFKey);
                lstOldWFKeys.Add(sOldWFKey);

                // The case for Team Profile Setting
                Conn.SqlExec("UPDATE ITEM SET TEXT1=" + Conn.SqlEncode(sNewWFKey) + " WHERE ITEMTYPE_KEY='DEFAULTWORKFLOWSETTING' AND TEXT1 IN (" 
                    + String.Join(",", lstOldWFKeys.Select(sKey => Conn.SqlEncode(sKey))) + ") AND ITEM_DELETED IS NULL");

                // The case for default WF in User Profiles
                DataSet ds = new DataSet(); 
                // Settings with an empty TEXT1 keep their keys in memo XML; each such memo is
                // loaded, matching child nodes are replaced and the memo is written back even when
                // nothing matched.
                Conn.SqlQuery("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='DEFAULTWORKFLOWSETTING' AND TEXT1 IS NULL AND ITEM_DELETED IS NULL", ds, "ITEM");
                XmlDocument xdMemo = new XmlDocument();
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // In the memo only nodes whose whole text equals the old key or an archived
                    // version of it are replaced.
                    string sOldWFKeys = "|" + String.Join("|", lstOldWFKeys) + "|";
                    foreach (DataRow dRow in ds.Tables[0].Rows)
                    {
                        sMemo = DornenoGlobal.ConvertNullAndTrim(Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(dRow["ITEM_KEY"])));
                        if (sMemo.Length > 0)
                        {
                            xdMemo.LoadXml(sMemo);
                            foreach (XmlNode xnPos in xdMemo.DocumentElement.ChildNodes)
                            {
                                // Surrounding the text with pipes forces a whole-key match; e.g.
                                // with keys K1 and K2 the list is |K1|K2|, so a node reading K2 is
                                // replaced and a node reading K is not.
                                if (sOldWFKeys.IndexOf("|" + xnPos.InnerText + "|") >= 0)
                                {
                                    xnPos.InnerText = sNewWFKey;
                                }
                            }
                            Application.Item.SetItemMemo(DornenoGlobal.ConvertNullAndTrim(dRow["ITEM_KEY"]), xdMemo.InnerXml);
                        }
                    }
                }

                // Any exception, such as unparsable memo XML, stops the remaining settings and
                // returns false; Save ignores this result.
                return true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        } 


        #region Specific workflow actions
        /// <summary>
        /// Create a new workflow
        /// </summary>
        /// <param name="sWFParentKey">The parent to store the workflow</param>
        /// <param name="sWFName">The workflow name to set</param>
        /// <returns>The itemkey of the new workflow</returns>
        public string NewWorkflow(string sWFParentKey, string sWFName)
        {
            string sNewItemKey = string.Empty;
            try
            {
                // The item is committed here only when a name is given; its key is returned either
                // way, and an empty string on any exception.
                IDornenoItem idiNewItem = Application.Item.CreateItem(sWFParentKey, "WORKFLOW");
                if (sWFName.Length > 0)
                {
                    idiNewItem.ItemDataRow["SUBJECT1"] = sWFName;
                    idiNewItem.Commit();
                }
                sNewItemKey = idiNewItem.ItemKey;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sNewItemKey;
        }

        public bool DeleteWorkflow()
        {
            bool bDelete = false;
            try
            {
                // Deletes the workflow named by ItemKey only when it is not locked; true means
                // DeleteItem returned without throwing.
                DornenoItemWorkFlow diWF = new DornenoItemWorkFlow(this.ItemKey, Application);
                if (diWF.Locked() == false)
                {
                    diWF.DeleteItem();
                    bDelete = true;
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bDelete;
        }
        #endregion

        #region Info functions Gui
        /// <summary>
        /// Returns a datatable with the actiontypes available to enable them as events
        /// </summary>
        /// <returns>and empty DataTable or the filled action types</returns>
        public DataTable GetActionTypes(string sWorkFlowType)
        {
            // Actions are looked up under a parent key built from the type, e.g. " invoice"
            // becomes INVOICEACTION; rows are ordered by subject, newest first within a subject,
            // before DeduplicateDataTable is applied on SUBJECT1.
            return DornenoGlobal.DeduplicateDataTable("SUBJECT1", m_app.DataConn.GetDataTable("SELECT ITEM_KEY, NUM1, SUBJECT1, BOL2 FROM ITEM WHERE IT_PARENT_KEY=" + Conn.SqlEncode(sWorkFlowType.Trim().ToUpper() + "ACTION") + " AND ITEMTYPE_KEY='ACTION' AND SUBJECT1 IS NOT NULL AND ITEM_DELETED IS NULL ORDER BY SUBJECT1, ITEM_TIMESTAMP DESC", DornenoDbIndex.DbNC_ITEMS_SUBJECT1, "RESULT"), true);
        }

        /// <summary>
        /// Get a datatable with users
        /// </summary>
        /// <returns>An empty or filled DataTable</returns>
        public DataTable GetUsers()
        {
            // Delegates to DornenoUser.GetAllUserList with this App.
            return DornenoUser.GetAllUserList(m_app);
        }

        /// <summary>
        /// Get a filled or empty datatable with distribution algoritms
        /// </summary>
        /// <returns></returns>
        public DataTable GetDistribution()
        {
            // Distribution algorithms are the live items under the fixed parent DISTALGOS, sorted
            // by SUBJECT1.
            return m_app.DataConn.GetDataTable("SELECT ITEM_KEY, SUBJECT1, SUBJECT2 FROM ITEM WHERE IT_PARENT_KEY='DISTALGOS' AND ITEMTYPE_KEY='DISTRIBUTIONALGORITHM' AND ITEM_DELETED IS NULL ORDER BY SUBJECT1", DornenoDbIndex.DbNC_ITEMS_SUBJECT1, "RESULT");

        }

        /// <summary>
        /// Get a filled or empty datatable with FIXED profiles
        /// </summary>
        /// <returns></returns>
        public DataTable GetProfileList(string sWorkFlowType)
        {
            // Reads ITEMPROFILE rather than ITEM; ITEMPROFILE_KEY is aliased to ITEM_KEY so the
            // result has the same key column as the other lists, and every named profile of the
            // type is returned with its FIXED value.
            return m_app.DataConn.GetDataTable("SELECT ITEMPROFILE_KEY AS ITEM_KEY, PROFILE_NAME, FIXED FROM ITEMPROFILE WHERE ITEMTYPE_KEY=" + m_app.DataConn.SqlEncode(sWorkFlowType) + " AND PROFILE_NAME IS NOT NULL ORDER BY PROFILE_NAME", DornenoDbIndex.DbNC_ITEMPROFILE_1, "RESULT");
        }

        /// <summary>
        /// Get a datatable with tablekeys with the proper name
        /// </summary>
        /// <returns>A new datatable with tablekeys</returns>
        public DataTable GetTableList()
        {
            // Value tables are the live CONTAINER items under TABLEMENU that have a TEXT1 name,
            // sorted by that name.
            return m_app.DataConn.GetDataTable("SELECT ITEM_KEY, TEXT1 FROM ITEM WHERE IT_PARENT_KEY='TABLEMENU' AND ITEMTYPE_KEY='CONTAINER' AND TEXT1 IS NOT NULL AND ITEM_DELETED IS NULL ORDER BY TEXT1", DornenoDbIndex.DbNC_ITEMS_SUBJECT1, "RESULT");
        }

        /// <summary>
        /// Clear all links statusfields 
        /// </summary>
        public void ClearAllStatusKeys()
        {
            // Nulls TITLE on every live step of the current workflow.
            ClearFieldOfAllWFLinks("TITLE");
        }

        /// <summary>
        /// Clear all links resultboxfields
        /// </summary>
        public void ClearAllResultKeys()
        {
            // Nulls DEPARTMENT, but only on steps whose NUM1 is 3, as ClearFieldOfAllWFLinks
            // restricts it.
            ClearFieldOfAllWFLinks("DEPARTMENT");
        }

        /// <summary>
        /// Empty statisfield or resultfield in links of workflow
        /// </summary>
        /// <param name="sFieldName">str</param>
        /// <returns>-</returns>
        private void ClearFieldOfAllWFLinks(string sFieldName)
        {
            string sSql = "UPDATE ITEM SET ";
            try
            {
                // An empty field name runs nothing; otherwise only live WORKFLOWLINK items whose
                // direct parent is ItemKey are updated.
                if (sFieldName.Length > 0)
                {
                    sSql = sSql + sFieldName + " = NULL WHERE IT_PARENT_KEY = " + Conn.SqlEncode(this.ItemKey);
                    if (string.Compare(sFieldName, "DEPARTMENT", true) == 0)
                    {
                        // DEPARTMENT is cleared only where NUM1 equals 3, while TITLE is cleared
                        // on every step.
                        sSql += " AND NUM1 = 3 ";
                    }                        
                    sSql += " AND ITEMTYPE_KEY = 'WORKFLOWLINK' AND ITEM_DELETED IS NULL";
                    m_app.DataConn.SqlExec(sSql, DornenoDbIndex.DbNC_ITEMS_SUBJECT1);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        #endregion
    }
}
