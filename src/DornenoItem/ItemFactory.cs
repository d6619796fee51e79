using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using LinkType = Dorneno.DornenoApp.WorkFlow.LinkType;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// Creates the item object of the class that implements an item interface. Derived
    /// factories (such as the workflow items' <see cref="Dorneno.DornenoItems.WfItemFactory"/>)
    /// give the classes and are registered once per process (<see cref="Register"/>); the item
    /// classes of this namespace (table, book, user, role, file, checklist, ...) are given here.
    /// The static members map an item type (and for an activity its link type) to the name of
    /// its interface and create its object.
    /// </summary>
    public abstract class ItemFactory
    {
        private static readonly object s_Lock = new object();
        private static readonly List<ItemFactory> s_lstFactories = new List<ItemFactory>();

        /// <summary>
        /// A new object of the class that implements the interface of that name, or null.
        /// </summary>
        public IDornenoItem CreateItemInstance(string sInterfaceName)
        {
            return GetItemInstance(sInterfaceName);
        }

        /// <summary>
        /// A new object of the class that implements the interface of that name, or null when
        /// the factory has no class for it.
        /// </summary>
        protected abstract IDornenoItem GetItemInstance(string sType);

        /// <summary>
        /// Registers a factory; a second factory of a class already registered is ignored, so
        /// each class registers once per process.
        /// </summary>
        public static void Register(ItemFactory factory)
        {
            if (factory == null)
            {
                return;
            }
            lock (s_Lock)
            {
                foreach (ItemFactory registered in s_lstFactories)
                {
                    if (registered.GetType() == factory.GetType())
                    {
                        return;
                    }
                }
                s_lstFactories.Add(factory);
            }
        }

        /// <summary>
        /// A new object of the class for an interface name: from the registered factories, else
        /// from the item classes of this namespace (a general item for any other name).
        /// </summary>
        public static IDornenoItem CreateItem(string sInterfaceName)
        {
            List<ItemFactory> lstFactories;
            lock (s_Lock)
            {
                lstFactories = new List<ItemFactory>(s_lstFactories);
            }
            foreach (ItemFactory factory in lstFactories)
            {
                IDornenoItem diItem = factory.CreateItemInstance(sInterfaceName);
                if (diItem != null)
                {
                    return diItem;
                }
            }
            return CreateBaseItem(sInterfaceName);
        }

        /// <summary>
        /// The name of the interface of the class of an item: by its item type (ITEMTYPE_KEY, or
        /// the type a caller asks for such as TABLE or DECISIONMAKINGWFINSTANCE), for an activity
        /// (WORKFLOWLINKINSTANCE) by its link type (NUM1, -1 when not known) or a decision-making
        /// step in its ITEMTYPE_KEY2; "IDornenoItem" (a general item) for any other type.
        /// </summary>
        public static string GetInterfaceName(string sItemType, string sItemType2, int iLinkType)
        {
            switch ((sItemType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "WORKFLOWLINKINSTANCE":
                    return GetLinkInstanceInterfaceName(iLinkType, sItemType2);
                case "WORKFLOW":
                    return "IDornenoItemWorkFlow";
                case "WORKFLOWLINK":
                    return "IDornenoItemWFLink";
                case "WORKFLOWINSTANCE":
                    return "IDornenoItemWFInstance";
                case "DECISIONMAKINGWFINSTANCE":
                    return "IDecisionMakingWFInstance";
                case "TABLE":
                case "TABLECON":
                    return "IDornenoItemTable";
                case "CONTAINER":
                    return string.Compare(sItemType2, DornenoItemTable.C_VALUE_TYPE, true) == 0 ? "IDornenoItemTable" : "IDornenoItemContainer";
                case "USRINFO":
                    return "IDornenoItemUser";
                case "USRROLE":
                    return "IDornenoItemUserRole";
                case "BLOB":
                    return "IDornenoItemBlob";
                case "CHECKLIST":
                    return "IDornenoItemChecklist";
                case "APPROVALROUTE":
                    return "IDornenoItemApprovalRoute";
                case "TEMPLATE":
                    return "IDornenoItemTemplate";
                case "ACTION":
                    return "IDornenoItemAction";
                case "DECISIONCHAPTER":
                    return "IDornenoItemDecisionChapter";
                case "DOCUMENT":
                    return "IDornenoItemDocument";
                case "FOLDER":
                    return "IDornenoItemFolder";
                default:
                    return "IDornenoItem";
            }
        }

        /// <summary>
        /// The interface name of an activity: a decision-making activity when its link type is
        /// DecisionMakingLink or its ITEMTYPE_KEY2 names a decision-making step, else by its link
        /// type (start, decision, action and manual activity, end, wait point, collect, computer
        /// action, set processed (Stop), decade), else a general activity.
        /// </summary>
        private static string GetLinkInstanceInterfaceName(int iLinkType, string sItemType2)
        {
            DecisionMakingLinkType eStep;
            if (iLinkType == (int)LinkType.DecisionMakingLink
                || (!string.IsNullOrEmpty(sItemType2) && !double.TryParse(sItemType2, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
                    && Enum.TryParse(sItemType2.Trim(), true, out eStep) && eStep != DecisionMakingLinkType.Undefined))
            {
                return "IDecisionMakingWFLinkInstance";
            }
            switch ((LinkType)iLinkType)
            {
                case LinkType.Start:
                    return "IDornenoItemStartLinkInstance";
                case LinkType.Decision:
                    return "IDornenoItemDecisionLinkInstance";
                case LinkType.Action:
                case LinkType.Manual:
                    return "IDornenoItemActionLinkInstance";
                case LinkType.End:
                    return "IDornenoItemEndLinkInstance";
                case LinkType.Wait:
                    return "IDornenoItemWaitPointLinkInstance";
                case LinkType.Collect:
                    return "IDornenoItemCollectLinkInstance";
                case LinkType.ComputerAction:
                    return "IDornenoItemComputerActionLinkInstance";
                case LinkType.Stop:
                    return "IDornenoItemSetProcessedLinkInstance";
                case LinkType.Decade:
                    return "IDornenoItemDecadeLinkInstance";
                default:
                    return "IDornenoItemGeneralLinkInstance";
            }
        }

        /// <summary>
        /// The item classes of this namespace by interface name; a general item for any other.
        /// </summary>
        private static IDornenoItem CreateBaseItem(string sInterfaceName)
        {
            try
            {
                switch (sInterfaceName)
                {
                    case "IDornenoItemTable":
                        return new DornenoItemTable();
                    case "IDornenoItemContainer":
                        return new DornenoItemContainer(null, null);
                    case "IDornenoItemUser":
                        return new DornenoItemUser(null, null);
                    case "IDornenoItemUserRole":
                        return new DornenoItemUserRole();
                    case "IDornenoItemBlob":
                        return new DornenoItemBlob();
                    case "IDornenoItemChecklist":
                        return new DornenoItemChecklist(null, null);
                    case "IDornenoItemApprovalRoute":
                        return new DornenoItemApprovalRoute();
                    case "IDornenoItemTemplate":
                        return new DornenoItemTemplate(null, null);
                    case "IDornenoItemAction":
                        return new DornenoItemAction();
                    case "IDornenoItemDecisionChapter":
                        return new DornenoItemDecisionChapter();
                    case "IDornenoItemDocument":
                        return new DornenoItemDocument();
                    case "IDornenoItemFolder":
                        return new DornenoItemFolder();
                    default:
                        return new DornenoItemGeneral();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }
    }
}
