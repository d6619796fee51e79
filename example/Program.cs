using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Example
{
    /// <summary>
    /// Does the web host's part: creates the application over the settings file beside the program
    /// (the MariaDB of db/start.sh) and prints what it reads back from the database; then makes a
    /// small workflow (start, an action for a role, a decision, end), starts it on a new case and
    /// completes its activities as a member of the role, printing the activities and the case's
    /// state at each step.
    /// </summary>
    internal static class Program
    {
        private static App s_App;

        /// <summary>The workflow service of the application.</summary>
        private static AppWorkFlow Engine
        {
            get { return (AppWorkFlow)s_App.WorkFlow; }
        }

        private static int Main(string[] args)
        {
            s_App = new App("EXAMPLE", args.Length > 0 ? args[0] : null);
            Console.WriteLine("Database: " + s_App.DataConn.SqlFirstString("SELECT CONCAT(DATABASE(), ' on ', VERSION())"));

            DataTable dtTables = s_App.DataConn.GetDataTable("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME", Dorneno.DornenoApp.Db.Index.None, "TABLES");
            foreach (DataRow dr in dtTables.Rows)
            {
                string sTable = Convert.ToString(dr["TABLE_NAME"]);
                Console.WriteLine("  " + sTable + ": " + s_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM " + sTable) + " rows");
            }

            RunWorkflow();
            return 0;
        }

        /// <summary>
        /// Review workflow: start, "Review the case" for the role, a decision on the amount (NUM1)
        /// of the case: above 1000 a "Second check" for the role first, else straight to the end.
        /// </summary>
        private static void RunWorkflow()
        {
            string sStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

            // A role with one member, who is the user of the application from here on.
            DornenoItemUserRole diRole = new DornenoItemUserRole();
            diRole.Application = s_App;
            diRole.NewItem("ROLES", "USRROLE");
            diRole.ItemDataRow["SUBJECT1"] = "Reviewers " + sStamp;
            diRole.Commit();
            DornenoItemGeneral diUser = new DornenoItemGeneral(null, s_App);
            diUser.NewItem("USERMENU", "USRINFO");
            diUser.ItemDataRow["TEXT7"] = "reviewer" + sStamp;
            diUser.ItemDataRow["SURNAME"] = "Jansen";
            diUser.Commit();
            diRole.LinkItemByKey(diUser.ItemKey, "USRROLEMEMBER", false, "USRINFO");
            s_App.User = new DornenoUser(s_App, "reviewer" + sStamp);

            // The workflow for documents.
            ODornenoItemWorkFlow diWorkflow = (ODornenoItemWorkFlow)DornenoItem.DornenoItem.GetIDornenoItemFromType("WORKFLOW");
            diWorkflow.Application = s_App;
            diWorkflow.NewItem("DOCUMENTWORKFLOWS", "WORKFLOW");
            diWorkflow.ItemDataRow["SUBJECT1"] = "Review " + sStamp;
            diWorkflow.ItemDataRow["NUM6"] = 10;
            diWorkflow.Commit();
            DornenoItemWFLink diStart = NewLink(diWorkflow, LinkType.Start, null, diRole);
            DornenoItemWFLink diReview = NewLink(diWorkflow, LinkType.Action, "Review the case", diRole);
            DornenoItemWFLink diDecision = NewLink(diWorkflow, LinkType.Decision, "Amount above 1000?", null);
            DornenoItemWFLink diSecondCheck = NewLink(diWorkflow, LinkType.Action, "Second check", diRole);
            DornenoItemWFLink diEnd = NewLink(diWorkflow, LinkType.End, null, null);
            diStart.LinkItemByKey(diReview.ItemKey, "WFNEXTLINK", false, "WORKFLOWLINK");
            diReview.LinkItemByKey(diDecision.ItemKey, "WFNEXTLINK", false, "WORKFLOWLINK");
            diSecondCheck.LinkItemByKey(diEnd.ItemKey, "WFNEXTLINK", false, "WORKFLOWLINK");
            NewDecision(diDecision, "<decision><sql>NUM1 > 1000</sql></decision>", diSecondCheck);
            NewDecision(diDecision, "<decision><sql>DECOSDOC_ALL_OTHER_CASES</sql></decision>", diEnd);

            // A new case in a book of documents, with an amount of 2500.
            DornenoItemGeneral diBook = new DornenoItemGeneral(null, s_App);
            diBook.NewItem("DOCUMENTMENU", "CONTAINER");
            diBook.ItemDataRow["TEXT1"] = "Cases " + sStamp;
            diBook.ItemDataRow["ITEMTYPE_KEY2"] = "DOCUMENT";
            diBook.Commit();
            DornenoItemDocument diCase = new DornenoItemDocument(null, s_App);
            diCase.NewItem(diBook.ItemKey, "DOCUMENT");
            diCase.ItemDataRow["SUBJECT1"] = "Request " + sStamp;
            diCase.ItemDataRow["NUM1"] = 2500;
            diCase.Commit();

            Console.WriteLine();
            Console.WriteLine("Workflow \"" + diWorkflow.ItemDataRow["SUBJECT1"] + "\" started on case \"" + diCase.ItemDataRow["SUBJECT1"] + "\" (amount 2500) as " + s_App.User.FullName);
            string sError = Engine.LinkWorkflow(diCase, diWorkflow.ItemKey);
            Console.WriteLine(sError.Length == 0 ? "  started" : "  not started: " + sError);

            // The role member completes each open activity until none is left.
            IDornenoItemWFLinkInstance diActivity = PrintState(diCase.ItemKey);
            while (diActivity != null)
            {
                Console.WriteLine("Completing \"" + diActivity.ItemDataRow["TEXT7"] + "\" as " + s_App.User.FullName);
                diActivity.UpdateItemDataRowForHandling();
                diActivity.Commit();
                diActivity = PrintState(diCase.ItemKey);
            }
        }

        /// <summary>
        /// A link of the workflow with its NUM1 code; an action (term 2 days) gets an ACTION of its
        /// name and goes to the role (distribution "assign to user role").
        /// </summary>
        private static DornenoItemWFLink NewLink(ODornenoItemWorkFlow diWorkflow, LinkType eType, string sName, DornenoItemUserRole diRole)
        {
            DornenoItemWFLink diLink = new DornenoItemWFLink(string.Empty, s_App);
            diLink.NewItem(diWorkflow.ItemKey, "WORKFLOWLINK");
            diLink.ItemDataRow["NUM1"] = (int)eType;
            diLink.ItemDataRow["NUM5"] = eType == LinkType.Action ? 2 : 0;
            diLink.ItemDataRow["BOL1"] = "0";
            diLink.ItemDataRow["TEXT7"] = sName;
            diLink.Commit();
            if (eType == LinkType.Action)
            {
                DornenoItemGeneral diAction = new DornenoItemGeneral(null, s_App);
                diAction.NewItem("DOCUMENTACTION", "ACTION");
                diAction.ItemDataRow["SUBJECT1"] = sName;
                diAction.ItemDataRow["NUM1"] = 2;
                diAction.Commit();
                diLink.LinkItemByKey(diAction.ItemKey, "WORKFLOWLINKACTION", false, "ACTION");
                diLink.LinkItemByKey(diRole.ItemKey, "WFLINKHANDLINGROLE", false, "USRROLE");
                diLink.LinkItemByKey("DISTALGOASSIGNTOUSERROLE", "WFLINKDISTALGO", false, "DISTRIBUTIONALGORITHM");
            }
            return diLink;
        }

        /// <summary>
        /// A condition of the decision link (the XML of its DECISION item) and the link it leads to.
        /// </summary>
        private static void NewDecision(DornenoItemWFLink diDecisionLink, string sConditionXml, DornenoItemWFLink diTarget)
        {
            DornenoItemGeneral diDecision = new DornenoItemGeneral(null, s_App);
            diDecision.NewItem(diDecisionLink.ItemKey, "DECISION");
            diDecision.Memo = sConditionXml;
            diDecision.LinkItemByKey(diTarget.ItemKey, "DECISIONTARGET", false, "WORKFLOWLINK");
        }

        /// <summary>
        /// Prints the open activities of the case and whether it is processed; gives the first
        /// open activity, or null.
        /// </summary>
        private static IDornenoItemWFLinkInstance PrintState(string sCaseKey)
        {
            IDornenoItemWFLinkInstance diFirst = null;
            DataTable dtActive = Engine.GetActiveWorkflowLinkInstances(sCaseKey, true);
            if (dtActive != null)
            {
                foreach (DataRow dr in dtActive.Rows)
                {
                    IDornenoItemWFLinkInstance diActivity = (IDornenoItemWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), s_App, "WORKFLOWLINKINSTANCE");
                    Console.WriteLine("  activity \"" + dr["TEXT7"] + "\" (" + diActivity.LinkInstanceType + ", " + diActivity.ItemDataRow["MARK"] + ") for " + dr["TEXT3"] + ", due " + DornenoGlobal.ConvertNullToDate(dr["DATE3"]).ToString("yyyy-MM-dd"));
                    diFirst = diFirst ?? diActivity;
                }
            }
            DornenoItemDocument diCase = new DornenoItemDocument(sCaseKey, s_App);
            Console.WriteLine("  case: " + (diCase.IsProcessed ? "processed" : "open") + ", " + (dtActive == null ? 0 : dtActive.Rows.Count) + " open activities");
            return diFirst;
        }
    }
}
