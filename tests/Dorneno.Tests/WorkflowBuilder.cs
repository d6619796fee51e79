using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// Makes workflow definitions, users, roles and main items through the program's item
    /// classes, the way the workflow import writes them: a WORKFLOW under "&lt;TYPE&gt;WORKFLOWS",
    /// WORKFLOWLINK children with their NUM1 code, WFNEXTLINK connections, an ACTION per action
    /// link, handlers, distribution algorithms and DECISION items with their DECISIONTARGET.
    /// </summary>
    internal class WorkflowBuilder
    {
        private readonly App m_App;

        public WorkflowBuilder(App app, string sName, string sMainType = "DOCUMENT", bool bParallel = false, double dTerm = 10)
        {
            m_App = app;
            MainType = sMainType;
            Workflow = (ODornenoItemWorkFlow)DornenoItem.DornenoItem.GetIDornenoItemFromType("WORKFLOW");
            Workflow.Application = app;
            Workflow.NewItem(sMainType + "WORKFLOWS", "WORKFLOW");
            Workflow.ItemDataRow["SUBJECT1"] = sName;
            Workflow.ItemDataRow["BOL3"] = bParallel ? "1" : "0";
            Workflow.ItemDataRow["NUM6"] = dTerm;
            Workflow.Commit();
        }

        public string MainType { get; private set; }

        public ODornenoItemWorkFlow Workflow { get; private set; }

        public string Key
        {
            get { return Workflow.ItemKey; }
        }

        /// <summary>A link of the workflow; an action link gets an ACTION of that name.</summary>
        public DornenoItemWFLink Link(LinkType eType, string sName = null, double dTerm = 0)
        {
            DornenoItemWFLink diLink = new DornenoItemWFLink(string.Empty, m_App);
            diLink.NewItem(Key, "WORKFLOWLINK");
            diLink.ItemDataRow["NUM1"] = (int)eType;
            diLink.ItemDataRow["NUM5"] = dTerm;
            diLink.ItemDataRow["NUM6"] = 0;
            diLink.ItemDataRow["BOL6"] = "0";
            diLink.ItemDataRow["BOL7"] = "0";
            if (sName != null && eType != LinkType.Action)
            {
                diLink.ItemDataRow["TEXT7"] = sName;
            }
            diLink.Commit();
            if (sName != null && eType == LinkType.Action)
            {
                DornenoItem.DornenoItem diAction = (DornenoItem.DornenoItem)DornenoItem.DornenoItem.GetIDornenoItemFromType("ACTION");
                diAction.Application = m_App;
                diAction.NewItem(MainType + "ACTION", "ACTION");
                diAction.ItemDataRow["SUBJECT1"] = sName;
                diAction.ItemDataRow["NUM1"] = dTerm;
                diAction.ItemDataRow["NUM3"] = 1;
                diAction.Commit();
                diLink.LinkItemByKey(diAction.ItemKey, "WORKFLOWLINKACTION", false, "ACTION");
            }
            return diLink;
        }

        /// <summary>A decision link: manual (BOL1 1, its handler sets the result) or automatic (BOL1 0, its DECISION conditions decide).</summary>
        public DornenoItemWFLink DecisionLink(bool bManual, string sDescription = null)
        {
            DornenoItemWFLink diLink = Link(LinkType.Decision, sDescription);
            diLink.ItemDataRow["BOL1"] = bManual ? "1" : "0";
            diLink.Commit();
            return diLink;
        }

        /// <summary>
        /// A checklist decision link (ITEMTYPE_KEY2 CHECKLIST) with a new CHECKLIST of one CHECK per
        /// text, in that order; gives the keys of the checks.
        /// </summary>
        public DornenoItemWFLink ChecklistLink(out string[] asCheckKeys, params string[] asChecks)
        {
            DornenoItemWFLink diLink = DecisionLink(false);
            diLink.ItemDataRow["ITEMTYPE_KEY2"] = "CHECKLIST";
            diLink.Commit();
            DornenoItemGeneral diChecklist = new DornenoItemGeneral(null, m_App);
            diChecklist.NewItem("CHECKLISTS", "CHECKLIST");
            diChecklist.ItemDataRow["SUBJECT1"] = "Checklist of " + Workflow.ItemDataRow["SUBJECT1"];
            diChecklist.Commit();
            asCheckKeys = new string[asChecks.Length];
            for (int i = 0; i < asChecks.Length; i++)
            {
                DornenoItemGeneral diCheck = new DornenoItemGeneral(null, m_App);
                diCheck.NewItem(diChecklist.ItemKey, DornenoItemChecklist.C_CHECK_TYPE);
                diCheck.ItemDataRow["SUBJECT1"] = asChecks[i];
                diCheck.ItemDataRow["IT_SEQUENCE"] = i + 1;
                diCheck.Commit();
                asCheckKeys[i] = diCheck.ItemKey;
            }
            diLink.LinkItemByKey(diChecklist.ItemKey, "WFLINKCHECKLIST", false, "CHECKLIST");
            return diLink;
        }

        /// <summary>The links, connected in that order with WFNEXTLINK.</summary>
        public void Connect(params DornenoItemWFLink[] aLinks)
        {
            for (int i = 1; i < aLinks.Length; i++)
            {
                aLinks[i - 1].LinkItemByKey(aLinks[i].ItemKey, "WFNEXTLINK", false, "WORKFLOWLINK");
            }
        }

        /// <summary>The activities of the link go to the role, handed out by the algorithm (DISTALGO... key) if given.</summary>
        public void HandledByRole(DornenoItemWFLink diLink, string sRoleKey, string sDistributionKey = null)
        {
            diLink.LinkItemByKey(sRoleKey, "WFLINKHANDLINGROLE", false, "USRROLE");
            if (sDistributionKey != null)
            {
                diLink.LinkItemByKey(sDistributionKey, "WFLINKDISTALGO", false, "DISTRIBUTIONALGORITHM");
            }
        }

        /// <summary>The activities of the link go to the user (a USRINFO key, or %HANDLER% / %PREVHANDLER%).</summary>
        public void HandledByUser(DornenoItemWFLink diLink, string sUserKey)
        {
            diLink.LinkItemByKey(sUserKey, "WFLINKHANDLINGUSR", false, "USRINFO");
        }

        /// <summary>A DECISION of the decision link with its memo (the condition XML), leading to the target link.</summary>
        public string Decision(DornenoItemWFLink diDecisionLink, string sConditionXml, DornenoItemWFLink diTarget)
        {
            DornenoItemGeneral diDecision = new DornenoItemGeneral(null, m_App);
            diDecision.NewItem(diDecisionLink.ItemKey, "DECISION");
            diDecision.Memo = sConditionXml;
            new DornenoItemWFLink(diDecision.ItemKey, m_App).LinkItemByKey(diTarget.ItemKey, "DECISIONTARGET", false, "WORKFLOWLINK");
            return diDecision.ItemKey;
        }

        /// <summary>A user (USRINFO under USERMENU) with its login name and surname; returns its key.</summary>
        public static string User(App app, string sUserName, string sSurname, string sRoleKey = null)
        {
            DornenoItemGeneral diUser = new DornenoItemGeneral(null, app);
            diUser.NewItem("USERMENU", "USRINFO");
            diUser.ItemDataRow["TEXT7"] = sUserName;
            diUser.ItemDataRow["SURNAME"] = sSurname;
            diUser.ItemDataRow["EMAIL1"] = sUserName + "@example.org";
            diUser.Commit();
            if (sRoleKey != null)
            {
                new DornenoItemGeneral(sRoleKey, app).LinkItemByKey(diUser.ItemKey, "USRROLEMEMBER", false, "USRINFO");
            }
            return diUser.ItemKey;
        }

        /// <summary>A role (USRROLE under ROLES); returns its key.</summary>
        public static string Role(App app, string sRoleName)
        {
            DornenoItemUserRole diRole = new DornenoItemUserRole();
            diRole.Application = app;
            diRole.NewItem("ROLES", "USRROLE");
            diRole.ItemDataRow["SUBJECT1"] = sRoleName;
            diRole.Commit();
            return diRole.ItemKey;
        }

        /// <summary>The open activities of the main item, as the engine lists them.</summary>
        public static List<ODornenoItemWFLinkInstance> ActiveActivities(App app, string sMainItemKey)
        {
            return Activities(app, ((AppWorkFlow)app.WorkFlow).GetActiveWorkflowLinkInstances(sMainItemKey));
        }

        /// <summary>The activities whose keys (ITEM_KEY) the table lists; none for no table.</summary>
        public static List<ODornenoItemWFLinkInstance> Activities(App app, DataTable dt)
        {
            List<ODornenoItemWFLinkInstance> lstActivities = new List<ODornenoItemWFLinkInstance>();
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    lstActivities.Add((ODornenoItemWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), app, "WORKFLOWLINKINSTANCE"));
                }
            }
            return lstActivities;
        }

        /// <summary>A main item (DOCUMENT) in a book of its own; returns the item.</summary>
        public static DornenoItemDocument Document(App app, string sSubject)
        {
            return MainItem(new DornenoItemDocument(null, app), sSubject, "DOCUMENT", null);
        }

        /// <summary>The new main item of the type in a book of its own (TEXT4 = its metadata item, if given).</summary>
        private static T MainItem<T>(T diItem, string sSubject, string sItemType, string sMetaDataKey) where T : DornenoItem.DornenoItem
        {
            DornenoItemGeneral diBook = new DornenoItemGeneral(null, diItem.Application);
            diBook.NewItem(sItemType + "MENU", "CONTAINER");
            diBook.ItemDataRow["TEXT1"] = "Book " + sSubject;
            diBook.ItemDataRow["ITEMTYPE_KEY2"] = sItemType;
            if (sMetaDataKey != null)
            {
                diBook.ItemDataRow["TEXT4"] = sMetaDataKey;
            }
            diBook.Commit();
            diItem.NewItem(diBook.ItemKey, sItemType);
            diItem.ItemDataRow["SUBJECT1"] = sSubject;
            diItem.ItemDataRow["TEXT1"] = sSubject;
            diItem.Commit();
            return diItem;
        }

        /// <summary>A ZTC case type (CASETYPE item) with its statuses (CASETYPESTATUS items, in that order); returns its key and the status keys.</summary>
        public static string CaseType(App app, string sDescription, out string[] asStatusKeys, params string[] asStatuses)
        {
            DornenoItemGeneral diCaseType = new DornenoItemGeneral(null, app);
            diCaseType.NewItem("CASETYPES", "CASETYPE");
            diCaseType.ItemDataRow["TEXT1"] = sDescription;
            diCaseType.Commit();
            asStatusKeys = new string[asStatuses.Length];
            for (int i = 0; i < asStatuses.Length; i++)
            {
                DornenoItemGeneral diStatus = new DornenoItemGeneral(null, app);
                diStatus.NewItem(diCaseType.ItemKey, "CASETYPESTATUS");
                diStatus.ItemDataRow["TEXT1"] = asStatuses[i];
                diStatus.ItemDataRow["IT_SEQUENCE"] = i + 1;
                diStatus.Commit();
                asStatusKeys[i] = diStatus.ItemKey;
            }
            return diCaseType.ItemKey;
        }

        /// <summary>A case (FOLDER) in a book of its own whose metadata item is the case type; returns the case.</summary>
        public static DornenoItemFolder Folder(App app, string sSubject, string sCaseTypeKey)
        {
            return MainItem(new DornenoItemFolder(null, app), sSubject, "FOLDER", sCaseTypeKey);
        }

        /// <summary>An application over the settings file beside the tests with more settings (key, value, key, value, ...).</summary>
        public static App AppWith(params string[] asSettings)
        {
            string sSettings = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Dorneno." + System.Guid.NewGuid().ToString("N") + ".config");
            System.Xml.XmlDocument xdSettings = new System.Xml.XmlDocument();
            xdSettings.Load(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Config.C_SETTINGS_FILE));
            for (int i = 0; i + 1 < asSettings.Length; i += 2)
            {
                System.Xml.XmlElement xeSetting = xdSettings.CreateElement("add");
                xeSetting.SetAttribute("key", asSettings[i]);
                xeSetting.SetAttribute("value", asSettings[i + 1]);
                xdSettings.SelectSingleNode("/configuration/appSettings").AppendChild(xeSetting);
            }
            xdSettings.Save(sSettings);
            App app = new App("TESTS", sSettings);
            System.IO.File.Delete(sSettings);
            return app;
        }
    }
}
