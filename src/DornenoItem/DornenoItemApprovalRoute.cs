using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An approval route (APPROVALROUTE item): the user roles that approve a proposal in turn.
    /// </summary>
    public class DornenoItemApprovalRoute : DornenoItem, IDornenoItemApprovalRoute
    {
        /// <summary>
        /// Creates an empty approval route object.
        /// </summary>
        public DornenoItemApprovalRoute()
        {
        }

        /// <summary>
        /// The steps of an approval route, in their order: the user roles, with their details
        /// when bIncludeDetails is set.
        /// </summary>
        public static string[] GetApprovalRouteDetails(string sApprovalRouteKey, App app, bool bIncludeDetails)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
