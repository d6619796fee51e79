using System;
using System.Collections.Generic;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An approval route (APPROVALROUTE item, TEXT1 = its name, BOL1 = the approvers may edit the
    /// proposal): the user roles that approve a proposal in turn, its USRROLE children through
    /// relations APPROVALROUTEDETAILS in the order of the relations (SEQUENCE). A proposal is
    /// linked to the route it follows through APPROVALROUTEINSTANCE.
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
        /// The steps of an approval route, in their order: the keys of the user roles, or with
        /// bIncludeDetails "&lt;role key&gt;|&lt;route key&gt;|&lt;role name&gt;" (the route's BOL1 tells
        /// whether the role may edit the proposal).
        /// </summary>
        public static string[] GetApprovalRouteDetails(string sApprovalRouteKey, App app, bool bIncludeDetails)
        {
            List<string> lstSteps = new List<string>();
            if (!string.IsNullOrEmpty(sApprovalRouteKey) && app != null)
            {
                DornenoItemApprovalRoute diRoute = new DornenoItemApprovalRoute();
                diRoute.Application = app;
                diRoute.ItemKey = sApprovalRouteKey;
                foreach (string sRoleKey in diRoute.GetRelItemKeys("USRROLE", "APPROVALROUTEDETAILS", true, new GetRelItemKeysParameters { OrderBy = "R.SEQUENCE" }))
                {
                    lstSteps.Add(bIncludeDetails ? sRoleKey + "|" + sApprovalRouteKey + "|" + DornenoDoc.DornenoUserRole.GetUserRoleNameFromKey(sRoleKey, app) : sRoleKey);
                }
            }
            return lstSteps.ToArray();
        }
    }
}
