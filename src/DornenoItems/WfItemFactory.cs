/*
 * An item factory override that turns an interface name string into a new workflow item object,
 * including the three decision-making types. Callers get null both for a name that is not listed
 * and when a constructor throws, because the exception is only traced.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using System;
using System.Diagnostics;

namespace Dorneno.DornenoItems
{
    public class WfItemFactory : ItemFactory
    {
        /// <summary>
        /// Provides overrided item instance retrieval.
        /// </summary>
        protected override IDornenoItem GetItemInstance(string sType)
        {
            IDornenoItem item = null;

            try
            {
                switch (sType)
                {
                    // WF Items
                    case "IDornenoItemWFLinkInstance":
                        item = new ODornenoItemGeneralLinkInstance();
                        break;
                    case "IDornenoItemGeneralLinkInstance":
                        item = new ODornenoItemGeneralLinkInstance();
                        break;
                    case "IDornenoItemActionLinkInstance":
                        item = new ODornenoItemActionLinkInstance();
                        break;
                    case "IDornenoItemCollectLinkInstance":
                        item = new ODornenoItemCollectLinkInstance();
                        break;
                    case "IDornenoItemComputerActionLinkInstance":
                        item = new ODornenoItemComputerActionLinkInstance();
                        break;
                    case "IDornenoItemDecadeLinkInstance":
                        item = new ODornenoItemDecadeLinkInstance();
                        break;
                    case "IDornenoItemDecisionLinkInstance":
                        item = new ODornenoItemDecisionLinkInstance();
                        break;
                    case "IDornenoItemEndLinkInstance":
                        item = new ODornenoItemEndLinkInstance();
                        break;
                    case "IDornenoItemSetProcessedLinkInstance":
                        item = new ODornenoItemSetProcessedLinkInstance();
                        break;
                    case "IDornenoItemStartLinkInstance":
                        item = new ODornenoItemStartLinkInstance();
                        break;
                    case "IDornenoItemWaitPointLinkInstance":
                        item = new ODornenoItemWaitPointLinkInstance();
                        break;
                    case "IDornenoItemWFInstance":
                        item = new ODornenoItemWFInstance();
                        break;
                    case "IDornenoItemWFLink":
                        item = new ODornenoItemWFLink();
                        break;
                    case "IDornenoItemWorkFlow":
                        item = new ODornenoItemWorkFlow();
                        break;

                    // The decision-making types sit beside the generic ones; removing a case here
                    // makes the factory return null for that name.
                    case "IDecisionMakingWFLinkInstance":
                        item = new ODecisionMakingWFLinkInstance();
                        break;

                    case "IDecisionMakingWFInstance":
                        item = new ODecisionMakingWFInstance();
                        break;

                    case "IDecisionMakingWFLink":
                        item = new ODecisionMakingWFLink();
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            return item;
        }
    }
}
