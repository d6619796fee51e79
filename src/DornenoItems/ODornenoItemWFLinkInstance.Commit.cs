/*
 * Saves a workflow action (link instance) and keeps the rest of the workflow consistent with it.
 * When the row or its XML changed, Commit compares the Original and Current values of status
 * (MARK) and handler. It then adjusts the handler relations and moves the action between
 * action-book containers keyed "AB_<status>_<key>". It also updates cached pending counts, sends
 * notifications and writes memo entries. base.Commit persists the row partway through, so row
 * edits must come before it, while memo, handled-state and macro follow-ups come after. The
 * private helpers correct the handler before the comparisons, split a semicolon handler list into
 * copies, fill empty text fields and move handled actions out of assigned or active books.
 */
namespace Dorneno.DornenoItems
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Data;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoDoc;
    using Dorneno.DornenoItem;
    using LinkType = Dorneno.DornenoApp.WorkFlow.LinkType;

    /// <summary>
    /// Implementation of the IDornenoItemWFLinkInstance interface by the abstract class ODornenoItemWFLinkInstance.
    /// Every class we want to implement all methods of an DornenoItemWFLinkInstance,
    /// but (at this moment) do not need to have all the available method implementations
    /// should inherit from this abstract class.
    /// The benefit is that when new (not required) methods are added to the IDornenoItemWFLinkInstance interface,
    /// the classes inheriting from this abstract class will not be affected by this.
    /// If a class doesn't inherit from this abstract class and an method is added to the interface,
    /// that class have to implement that method, even if it will not be used.
    /// </summary>
    public abstract partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItemWFLinkInstance
    {
        #region IDornenoItem Members
        /// <summary>
        /// Updates the current object in the database.<br/>
        /// Only updated when the object is marked as Modified or when its xml data has changed.<br/>
        /// Optionally it's possible to do no updates in the MainItem on update the Linkinstance, this can be set with the SkipMainItemMacroUpdate property.<br/>
        /// </summary>
        public override void Commit()
        {
            // The catch only traces the exception and rethrows it, so callers still see the
            // failure; nothing done before the exception is undone here.
            try
            {
                // Three things set this flag: the text-field fill, the end of the modified branch
                // and CorrectAssignedHandledLinkInstance. It decides whether
                // AddOrUpdateExternalSearchIndex runs at the end.
                bool bAddToExternalSearch = false;
                // The whole reconciliation runs only when the row is Modified or the XML changed.
                // Otherwise only the handled-link correction, the trace and the index steps below
                // run.
                if ((ItemDataRow.RowState == DataRowState.Modified || XmlDataChanged))
                {
                    // Standard computer actions take a short path: the handled status is updated
                    // and the row persisted, with no handler, book, cache or memo work. The return
                    // also skips the handled-link correction and the search index step at the end.
                    if(IsStandardComputerAction())
                    {
                        UpdateHandledStatus();
                        base.Commit();
                        return;
                    }
                    // These are deltas for cached pending counts. Pending is applied to the
                    // original handler's key, Other to the new handler's key, and both stay 0
                    // unless the cache block below sets them.
                    int iUpdActionNrPending = 0;
                    int iUpdActionNrOther = 0;
                    string sUserKey = null;
                    string sOtherUserKey = null;
                    // Starts from VisibleLinkInstance and can be forced true later, on completion
                    // or on a new link into an active book. It gates both the cached count update
                    // and the filling of empty text fields.
                    bool bToBeUpdCachedData = VisibleLinkInstance;
                    string sTemp;
                    string sStatus = string.Empty;
                    string sDestinationHandler = string.Empty;
                    string sFormerName = string.Empty;
                    string sAssignedTo = string.Empty;
                    bool bDeleted = false;
                    // True when the assignee field holds non-blank text. It selects the
                    // assigned-user paths for handler correction, book moves and cached counts.
                    bool bAssignedUser = !string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD]));
                    bool blnCorrected = false;
                    // The handler correction is skipped for the "EditFormService" window. Its
                    // result later decides whether the forward check at the forwarded region may
                    // run.
                    if (bAssignedUser && (string)DisplayContext["WindowName"] != "EditFormService")
                    {
                        blnCorrected = CorrectHandlerFieldForAssignedAction();
                    }
                    // An assigned main step is a Main link instance whose BOL1 is exactly "1"
                    // after trimming.
                    bool bAssignedMainStep = (LinkInstanceType == LinkType.Main) && string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL1"]), "1") == 0;
                    bool bManualDistribution = false;
                    // Manual distribution is only considered when shared case types are absent or
                    // the workflow is not for a contracting partner. It then needs a WorkflowLink
                    // whose DistributionAlgorithm equals "DISTALGOMANUAL", ignoring case; a null
                    // WorkflowLink gives false.
                    if (!Application.Config.SharedCaseTypesPresent || !Application.WorkFlow.IsWorkflowForContractingPartner(MainItem))
                        bManualDistribution = WorkflowLink != null && string.Compare(WorkflowLink.DistributionAlgorithm, "DISTALGOMANUAL", true) == 0;
                    #region status adjustments
                    // These three calls run before status and handler are read below, so whatever
                    // they write to the row is what the comparisons see.
                    UpdateActItemReference();

                    UpdateHandledStatus();

                    if (IsManual && !IsCompleted)
                        UpdateManualWorkflowLinkInstances();

                    // Both row versions of MARK are trimmed, uppercased and translated to the "NL"
                    // form. That lets the checks below compare them with "Afgehandeld", "Wacht"
                    // and "Actief".
                    string sCurrentStatus = this.Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK", DataRowVersion.Current]).ToUpper(), "NL");
                    string sOriginalStatus = this.Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK", DataRowVersion.Original]).ToUpper(), "NL");

                    string sCurrentHandler = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD, DataRowVersion.Current]);
                    string sOriginalHandler = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD, DataRowVersion.Original]);

                    // ITEMPROFILE_KEY2 holds the stored handler key. It is compared with role keys
                    // to decide whether the original handler was a role.
                    string sOriginalActionHandlerKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY2", System.Data.DataRowVersion.Original]);

                    // With the ReadOnlyHandler context flag, a changed handler is put back in both
                    // the variable and the row. All later comparisons then see an unchanged
                    // handler.
                    if (DornenoGlobal.ConvertNullToBool(DisplayContext["ReadOnlyHandler"]) && string.Compare(sCurrentHandler, sOriginalHandler, true) != 0)
                    {
                        // handler field is read only
                        sCurrentHandler = sOriginalHandler;
                        ItemDataRow[HANDLERFIELD] = sCurrentHandler;
                    }

                    // sUserKey is the key whose cached pending count may drop. The stored handler
                    // key is preferred; otherwise it is derived from the original handler name
                    // with ToUserKey18.
                    if (sOriginalActionHandlerKey.Length > 0)
                    {
                        sUserKey = sOriginalActionHandlerKey; 
                    }
                    else
                    {
                        sUserKey = DornenoUser.ToUserKey18(sOriginalHandler);
                    }

                    //#294170 - remove invalid Handler if only Totals are changed
                    if (string.Compare(sOriginalStatus, "Afgehandeld", true) == 0)
                    {
                        // A handled action moved back to "Wacht" or "Actief" loses its handler
                        // when the original name matches neither a user nor a role. The row field
                        // is cleared and InvalidHandlerRemoved is put in the context, but
                        // sCurrentHandler keeps its earlier value for the rest of this run.
                        if (string.Compare(sCurrentStatus, "Wacht", true) == 0 ||
                            string.Compare(sCurrentStatus, "Actief", true) == 0 )
                        {
                            if (string.IsNullOrEmpty(Application.User.ItemKeyFromFullName(sOriginalHandler, true))
                                && string.IsNullOrEmpty(DornenoUserRole.GetUserRoleKeyFromName(sOriginalHandler, Application, true)))
                            {
                                ItemDataRow[HANDLERFIELD] = string.Empty;
                                DisplayContext.Add("InvalidHandlerRemoved", true);
                            }
                        }
                    }
                    //#294170 - if it is not valid hander that was saved, then the hadler will stay empty
                   
                    bool bToBeRedistributed = bManualDistribution && string.Compare(sCurrentStatus, "Wacht", true) == 0;
                    
                    // This branch covers signature actions and assigned main steps that are
                    // handled with no handler, or set back to "Wacht" under manual distribution.
                    // For example, a signature action handled with a blank handler ends with the
                    // current user's full name as handler, their item key in sAssignedTo and their
                    // user name in sFormerName.
                    if (((sCurrentHandler.Length == 0 && string.Compare(sCurrentStatus, "Afgehandeld", true) == 0) || bToBeRedistributed)
                        && (LinkInstanceType == LinkType.Signature || bAssignedMainStep))
                    {
                        // status is completed, or set to wait again because of manual distribution to a PSM with more handlers
                        bToBeUpdCachedData = true;
                        if (bManualDistribution)
                        {
                            // manual distribution: get name and possibly id (present in direct selected user case) from display context.
                            if (DisplayContext != null && DisplayContext.Contains("ParentKey"))
                            {
                                // ParentKey must start with "AB_". The text after its last
                                // underscore is read as a user key and resolved with
                                // FromUserKey18; for example "AB_X_k" yields "k". A resolved user
                                // overrides any handler already set.
                                sTemp = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]); // AB_MET_45E9AB06n2
                                if (sTemp.Length > 0 && sTemp.StartsWith("AB_"))
                                {
                                    int iIndex = sTemp.LastIndexOf('_');
                                    if (iIndex > 0)
                                    {
                                        sTemp = Application.User.FromUserKey18(sTemp.Substring(iIndex + 1)); // selected username
                                        if (sTemp.Length > 0)
                                        {
                                            DornenoUser user = new DornenoUser(Application, sTemp);
                                            sAssignedTo = user.UserItemKey;
                                            sCurrentHandler = user.FullName;
                                        }
                                    }
                                }
                            }
                            // When the context named no user, EvaluateManualDistributionUserName
                            // supplies both the handler name and the assigned key.
                            if (sCurrentHandler.Length == 0)
                            {
                                // evaluate and distribute manual
                                EvaluateManualDistributionUserName(out sCurrentHandler, out sAssignedTo);
                            }
                        }
                        // When nothing above produced a handler, the current user becomes it.
                        // sFormerName is set so the book link further on targets that user.
                        if (sCurrentHandler.Length == 0)
                        {
                            sCurrentHandler = Application.User.FullName;
                            sAssignedTo = Application.User.UserItemKey;
                            sFormerName = Application.User.UserName;
                        }
                        // Written back so that base.Commit persists the chosen handler.
                        ItemDataRow[HANDLERFIELD] = sCurrentHandler;
                    }
                    #endregion
                    #region forwarded check
                    // When true, this flag allows the forwarding path below. It starts false only
                    // when the handler was corrected at the start. With an assigned user, it is
                    // also cleared when the current handler's role key equals the stored handler
                    // key, so status mapping runs instead of forwarding.
                    bool bIgnoreMemoUpdate = !blnCorrected;
                    if (bIgnoreMemoUpdate && bAssignedUser)
                    {
                        //#279255: (update of link-instance when assigned field unchanged passed) ignore memo update with role action assigned to a user within a role
                        string sHandlerRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sCurrentHandler, Application, true);
                        if (string.Compare(sOriginalActionHandlerKey, sHandlerRoleKey, true) == 0)
                        {
                            bIgnoreMemoUpdate = false;
                        }
                    }


                    // Forwarding needs all of these: the flag, two non-empty handlers that differ
                    // ignoring case, StoreForwardedActions in config, and an instance not itself
                    // created from a forward. If this holds but the inner check fails, neither
                    // forwarding nor status mapping runs, and sStatus stays empty.
                    if (bIgnoreMemoUpdate && sOriginalHandler.Length > 0 && sCurrentHandler.Length > 0 &&	
                        string.Compare(sOriginalHandler, sCurrentHandler, true) != 0 &&
                        Application.Config.StoreForwardedActions &&	!CreatedFromForwardedAction)
                    {
                        if (!IsProcessed && !IsStoredForwardedAction(sOriginalHandler))
                        {   
                            // Handler is changed and the action is not processed yet: forward the existing action and link a new one
                            CreateForwardedAction(sCurrentHandler);
                            // This instance becomes the handled, forwarded record. MARK is set to
                            // "Afgehandeld", DATE2 only if empty, BOL7 to "0", and the book status
                            // to "FORWARDED" with destination "WFFORWARDEDITEM". PROCESSED is set
                            // to "Y" for an EN user and "J" otherwise.
                            ItemDataRow["MARK"] = "Afgehandeld";
                            sCurrentStatus = "Afgehandeld";
                            if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE2"]).Length == 0)
                                ItemDataRow["DATE2"] = System.DateTime.Now;
                            ItemDataRow["BOL7"] = "0";
                            sStatus = "FORWARDED";
                            sDestinationHandler = "WFFORWARDEDITEM";
                            ItemDataRow["PROCESSED"] = (string.Compare(Application.User.Language, "EN", true) == 0) ? "Y" : "J";
                            // The handler field goes back to the original handler, or to the role
                            // name behind the stored key for assigned actions, so this record
                            // stays with the old handler. bDeleted then skips the multi-handler
                            // split.
                            if (bAssignedUser && !string.IsNullOrEmpty(sOriginalActionHandlerKey))
                            {
                                sOriginalHandler = DornenoUserRole.GetUserRoleNameFromKey(sOriginalActionHandlerKey, Application);
                            }
                            ItemDataRow[HANDLERFIELD] = sOriginalHandler;
                            bDeleted = true;
                        }
                    }
                    else
                    {
                        // The translated status is mapped to a book status and destination
                        // handler. HANDLED marks the row processed, sets DATE2 if empty, clears
                        // BOL7 and updates the status field. ACTIVE and INACTIVE set PROCESSED to
                        // "N", and any other value leaves the row unchanged.
                        GetBookRelationFromStatus(Application.WorkFlow.TranslateStatus(sCurrentStatus), out sStatus, out sDestinationHandler);
                        switch (sStatus.ToUpper())
                        {
                            case "HANDLED":
                                ItemDataRow["PROCESSED"] = (string.Compare(Application.User.Language, "EN", true) == 0) ? "Y" : "J";
                                if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE2"]).Length == 0)
                                    ItemDataRow["DATE2"] = System.DateTime.Now;
                                ItemDataRow["BOL7"] = "0";
                                UpdateStatusFieldForCurrentItem();
                                break;
                            case "ACTIVE":
                            case "INACTIVE":
                                ItemDataRow["PROCESSED"] = "N";
                                break;
                        }
                    }

                    // With the UNLINKWORKFLOW context flag an assigned main step is marked handled
                    // in the row. sCurrentStatus is not changed, so the checks later in this run
                    // still use the earlier status.
                    if(bAssignedMainStep && DornenoGlobal.ConvertNullToBool(DisplayContext["UNLINKWORKFLOW"]))
                    {
                        ItemDataRow["MARK"] = "Afgehandeld";
                    }

                    // Both flags compare with "Actief", ignoring case. They drive the cached count
                    // deltas, the assigned-book moves and the role correction at the end.
                    bool bCurrentlyHandling = (string.Compare(sCurrentStatus, "Actief", true) == 0);
                    bool bOriginallyHandling = (string.Compare(sOriginalStatus, "Actief", true) == 0);
                    // An instance created from a forward whose earlier branch left no book status
                    // gets one computed from its current status, so an action-book link is still
                    // made.
                    if (CreatedFromForwardedAction && sStatus.Length == 0 && sDestinationHandler.Length == 0)
                    {
                        //#270055: WO 170809 - Make sure we create a actionbook when we forward
                        //as this item will change to the forward status
                        GetBookRelationFromStatus(Application.WorkFlow.TranslateStatus(sCurrentStatus), out sStatus, out sDestinationHandler);
                    }
                    #endregion
                    #region handling handler check
                    bool bCurrentIsUserRole = false;
                    bool bOriginalIsUserRole = false;
                    // A semicolon in the handler means several handlers. After LinkMultipleHandler
                    // the field holds only the first one (for manual actions), so the variable is
                    // read again.
                    if (!bDeleted && sCurrentHandler.Length > 0 && sCurrentHandler.Contains(";")) 
                    {
                        LinkMultipleHandler(sCurrentHandler);
                        sCurrentHandler = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD]);
                    }
                    // Verdict link instances skip role resolution. When the handler name is a
                    // role, UserRoleKey follows it except while forwarding. bCurrentIsUserRole is
                    // set only if UserRoleKey now equals that role key, so a forward to a
                    // different role leaves it false.
                    if (sCurrentHandler.Length > 0 && LinkInstanceType != LinkType.Verdict) //no 1st action of jurisprudence action
                    {
                        string sHandlerRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sCurrentHandler, Application, true);
                        if (sHandlerRoleKey.Length > 0)
                        {
                            if (string.Compare(UserRoleKey, sHandlerRoleKey, true) != 0 && string.Compare(sStatus, "FORWARDED") != 0)
                                UserRoleKey = sHandlerRoleKey;
                            if (string.Compare(UserRoleKey, sHandlerRoleKey, true) == 0)
                                bCurrentIsUserRole = true;
                        }
                    }

                    // bOriginalIsUserRole is true when the original handler resolves to the
                    // current role or to the stored handler key. If the handler is unchanged, it
                    // follows bCurrentIsUserRole.
                    if (sOriginalHandler.Length > 0)
                    {
                        if (string.Compare(sOriginalHandler, sCurrentHandler, true) == 0)
                            bOriginalIsUserRole = bCurrentIsUserRole;
                        else
                        {
                            string sOriginalRoleKey = DornenoUserRole.GetUserRoleKeyFromName(sOriginalHandler, Application, true);
                            if (sOriginalRoleKey.Length > 0)
                            {
                                if (string.Compare(UserRoleKey, sOriginalRoleKey, true) == 0 || string.Compare(sOriginalActionHandlerKey, sOriginalRoleKey, true) == 0)
                                    bOriginalIsUserRole = true;
                            }
                        }
                    }

                    // When the handler was cleared, the pending relation in the old book is
                    // removed. Its key is "AB_" + sStatus + "_" + key18, using the role key or the
                    // user key of the former name; for example, sStatus "ACTIVE" and a role give
                    // "AB_ACTIVE_" plus the role key18.
                    if (sOriginalHandler.Length > 0 && sCurrentHandler.Length == 0)
                    {
                        // handler is cleared: delete old actionbook and pendingitems for that handler.
                        sFormerName = GetOldHandlerName(bOriginalIsUserRole, sOriginalHandler, bCurrentIsUserRole);
                        UnlinkItemByKey("AB_" + sStatus + "_" + (bOriginalIsUserRole ? Application.UserRole.ToUserRoleKey18(sFormerName) : DornenoUser.ToUserKey18(sFormerName)), "WFPENDINGITEM", true);
                    }
                    // Relinking runs only with a current handler and when either the handler
                    // changed (ignoring case) or the status text changed (case-sensitive). The
                    // cached count update is also inside this block.
                    if (sCurrentHandler.Length > 0 && (string.Compare(sCurrentHandler, sOriginalHandler, true) != 0 || string.Compare(sOriginalStatus, sCurrentStatus) != 0))
                    {
                        if (bManualDistribution)
                        {
                            // Under manual distribution the work is done when there is an original
                            // status or the book status is not ACTIVE. Every USRINFO relation
                            // except the one to sAssignedTo is deleted, and sFormerName is set for
                            // the book link.
                            if (sOriginalStatus.Length > 0 || string.Compare(sStatus, "ACTIVE", true) != 0)
                            {
                                // when status is 'Afgehandeld' or status is not actief, the action is manual distributed and refused by the end user (PSM)
                                if (sAssignedTo.Length == 0 && sCurrentHandler.Length > 0 && !bCurrentIsUserRole)
                                {
                                    sAssignedTo = GetUserItemKeyFromHandlerFullName(sCurrentHandler);
                                }
                                if (sAssignedTo.Length > 0)
                                {
                                    Application.DataConn.SqlExec("DELETE FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='USRINFO' AND CHILD_KEY <> " + Application.DataConn.SqlEncode(sAssignedTo));
                                    ItemDataRow[HANDLERFIELD] = sCurrentHandler;
                                    // When the action is assigned to the current user and has no
                                    // ActionHandlerKey yet, a handler relation of type None is
                                    // added for that user.
                                    if (string.Compare(sAssignedTo, Application.User.UserItemKey) == 0)
                                    {
                                        sFormerName = Application.User.UserName;
                                        if (this.ActionHandlerKey.Length == 0)
                                        {
                                            LinkHandler(sAssignedTo, WFActionHandlerType.None, Application.User.UserNameFromItemKey(GetUserItemKeyFromHandlerFullName(sOriginalHandler)), sFormerName);
                                        }
                                    }
                                    else
                                    {
                                        sFormerName = Application.User.UserNameFromItemKey(sAssignedTo);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The assignee key is chosen by case: forwarding uses the original
                            // handler's role key or user key, Verdict uses none, and the rest use
                            // the user linked with the current handler, allowing locked users.
                            if (string.Compare(sStatus, "FORWARDED") == 0)
                            {
                                sAssignedTo = bOriginalIsUserRole
                                    ? DornenoUserRole.GetUserRoleKeyFromName(sOriginalHandler, Application, true)
                                    : GetUserItemKeyFromHandlerFullName(sOriginalHandler);
                            }
                            else if (LinkInstanceType == LinkType.Verdict) // no Handler for 1st action of jurisprudence action
                            {
                                sAssignedTo = string.Empty;
                            }
                            else
                            {
                                sAssignedTo = GetUserItemKeyFromHandlerFullName(sCurrentHandler,true);
                            }
                            if(sAssignedTo.Length > 0)
                            {
                                sFormerName = Application.User.UserNameFromItemKey(sAssignedTo);
                            }
                            else if(sAssignedTo.Length == 0 && (bCurrentIsUserRole || bOriginalIsUserRole))
                            {
                                sAssignedTo = UserRoleKey;
                                sFormerName = DornenoUserRole.ReplaceIllegalCharacters(UserRoleName,string.Empty);
                            }
                            // Handler relations are rebuilt only when the handler name actually
                            // changed: all USRROLE and USRINFO relations of this item are deleted,
                            // then one new relation is linked.
                            if (sAssignedTo.Length > 0 && string.Compare(sCurrentHandler, sOriginalHandler, true) != 0)
                            {
                                // For a postponement main step with FORWARDACTIVITY, the main
                                // item's creator is set to the new handler's user name by direct
                                // SQL. The flag is removed only when that name was found.
                                if (LinkInstanceType == LinkType.MainWithPostponement && DornenoGlobal.ConvertNullToBool(DisplayContext["FORWARDACTIVITY"]))
                                {
                                    // USRACTIVITY parent, owner must be changed after deleting poststepitemrels below. owner is the 'dossierhouder'
                                    string sForwardItemCreatedBy = Application.User.UserNameFromItemKey(GetUserItemKeyFromHandlerFullName(sCurrentHandler));
                                    if (sForwardItemCreatedBy.Length > 0)
                                    {
                                        Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_CREATED_BY = " + Application.DataConn.SqlEncode(sForwardItemCreatedBy) + " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(MainItem.ItemKey));
                                        DisplayContext.Remove("FORWARDACTIVITY");
                                    }
                                }
                                Application.DataConn.SqlExec("DELETE FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE IN ('USRROLE','USRINFO')");
                                // A role assignee, meaning the current role or the stored key, is
                                // linked as a UserRole handler. When forwarding, a "FORWARDED"
                                // action book is also initialised for the original handler, and
                                // sFormerName keeps the original name.
                                if (string.Compare(sAssignedTo, UserRoleKey) == 0 || string.Compare(sAssignedTo, sOriginalActionHandlerKey) == 0)
                                {
                                    LinkHandler(sAssignedTo, WFActionHandlerType.UserRole, sOriginalHandler, sCurrentHandler);
                                    if (string.Compare(sStatus, "FORWARDED") == 0)
                                    {
                                        Application.Item.InitActionBook("FORWARDED", "Doorgestuurd", sOriginalHandler, true);
                                        sFormerName = sOriginalHandler;
                                    }
                                    else
                                    {
                                        sFormerName = sCurrentHandler;
                                    }
                                }	
                                else
                                {
                                    // A user assignee is linked as a User handler, and macro
                                    // values are copied from that user's item onto this action.
                                    // When forwarding, the user's forward action book is also
                                    // initialised.
                                    LinkHandler(sAssignedTo, WFActionHandlerType.User, Application.User.UserNameFromItemKey(GetUserItemKeyFromHandlerFullName(sOriginalHandler)), sFormerName);
                                    DornenoMacro dornenoMacro = new DornenoMacro(this.Application);
                                    DornenoItemUser user = new DornenoItemUser(sAssignedTo, this.Application);
                                    dornenoMacro.CopyMacroValues(user, this, true);								
                                    if (string.Compare(sStatus, "FORWARDED") == 0)
                                    {
                                        user.InitForwardActionBook();
                                    }
                                }
                            }
                        }

                        // This links the action into a book "AB_<sStatus>_<key18>". The key is the
                        // original role's when forwarding back to it, else the current role's,
                        // else the user key of sFormerName; for a user that last key is also kept
                        // for the cache counts. Role cases rebuild that role's action books first.
                        if (sFormerName.Length > 0 && sStatus.Length > 0)
                        {
                            string sTarget = "AB_" + sStatus + "_";
                            if (bOriginalIsUserRole && string.Compare(sFormerName, sOriginalHandler) == 0)
                            {
                                sTarget += Application.UserRole.ToUserRoleKey18(sOriginalHandler);
                                if (sOriginalActionHandlerKey.Length > 0)
                                {
                                    DornenoUserRole formerRole = new DornenoUserRole(Application, sOriginalActionHandlerKey);
                                    if (formerRole != null)
                                    {
                                        formerRole.CreateActionBooks();
                                    }
                                }
                            }
                            else if (bCurrentIsUserRole)
                            {
                                sTarget += Application.UserRole.ToUserRoleKey18(sCurrentHandler);
                                DornenoUserRole currentRole = new DornenoUserRole(Application, this.UserRoleKey);
                                if (currentRole != null)
                                {
                                    currentRole.CreateActionBooks();
                                }
                            }
                            else
                            {
                                sOtherUserKey = DornenoUser.ToUserKey18(sFormerName);
                                sTarget += sOtherUserKey;
                            }
                            // No link is added when the same relation already exists. A new link
                            // into an active book forces the cached count update.
                            if (!Application.Item.ItemRelExists(sTarget, this.ItemKey))
                            { // make sure no duplicate to the handled relations is made
                                if(sTarget.StartsWith(AB_ACTIVE_))
                                {
                                    bToBeUpdCachedData = true;
                                }
                                LinkItemByKey(sTarget, sDestinationHandler, true, "CONTAINER");
                                #region activity assignment
                                // For an assigned user, their key18 from the Original row version
                                // becomes the cache target. Going from "Actief" to "Wacht" moves
                                // the action from the assigned book to AB_INACTIVE_<key>. Going
                                // from "Wacht" to "Actief" reassigns it within the role.
                                if (bAssignedUser)
                                {
                                    string sAssignedUserKey18;
                                    GetParentKeyForAssignedUser(DataRowVersion.Original, out sAssignedUserKey18);
                                    if (!string.IsNullOrEmpty(sAssignedUserKey18))
                                    {
                                        sOtherUserKey = sAssignedUserKey18;
                                        if (bOriginallyHandling && string.Compare(sCurrentStatus, "WACHT", true) == 0) //unlink from active
                                        {
                                            RemoveFromAssignedBook(false);
                                            string sInactiveBookKey = AB_INACTIVE_ + sAssignedUserKey18;
                                            LinkItemByKey(sInactiveBookKey, sDestinationHandler, true, "CONTAINER");
                                        }
                                        else if (string.Compare(sOriginalStatus, "WACHT", true) == 0 & bCurrentlyHandling)
                                        {
                                            AssignedToUserWithinUserRole(true);
                                        }
                                    }
                                }
                                #endregion 
                                // Notifications go out only when enabled in config and the current
                                // status translates to AFGEHANDELD. A forwarded book under
                                // StoreForwardedActions sends ActionForwarded, naming the current
                                // handler's user as sender. Any other book sends ActionHandled
                                // with an empty sender.
                                if (Application.Config.EnableNotifications && (string.Compare(Application.WorkFlow.TranslateStatus(sCurrentStatus), "AFGEHANDELD", true) == 0))
                                {
                                    WFActionHandlerType handlerType = WFActionHandlerType.None;
                                    if (bCurrentIsUserRole)
                                        handlerType = WFActionHandlerType.UserRole;
                                    else
                                        handlerType = WFActionHandlerType.User;

                                    NotificationType notificationType = NotificationType.ActionHandled;
                                    string fromUser = string.Empty;

                                    if (Application.Config.StoreForwardedActions && sTarget.StartsWith("AB_FORWARDED_"))
                                    {
                                        notificationType = NotificationType.ActionForwarded;
                                        fromUser = Application.User.UserNameFromItemKey(GetUserItemKeyFromHandlerFullName(sCurrentHandler));
                                    }

                                    Application.WorkFlow.SendNotification(handlerType, notificationType, ItemKey, MainItemKey, sFormerName, string.Empty, fromUser);
                                }
                            }
                        }

                        // Cached counts change only with the flag set, an expiring cache present,
                        // and "Actief" as either the original or the current status. A missing
                        // target key is derived from the current role or the former user name.
                        if (bToBeUpdCachedData && Application.Cache.ExpiringCache != null && (bCurrentlyHandling || bOriginallyHandling))
                        {
                            if (sOtherUserKey == null)
                            {
                                if (bCurrentIsUserRole)
                                    sOtherUserKey = Application.UserRole.ToUserRoleKey18(sCurrentHandler);
                                else
                                    sOtherUserKey = DornenoUser.ToUserKey18(sFormerName);
                            }
                            // For example, a handler change from role A to user B while the status
                            // stays "Actief" gives B +1 and A -1. If the key is unchanged and the
                            // status goes from "Actief" to "Wacht", the single key gets -1.
                            if (string.Compare(sOtherUserKey, sUserKey, true) != 0)
                            {
                                if (bCurrentlyHandling)
                                    iUpdActionNrOther = 1;
                                if (bOriginallyHandling)
                                    iUpdActionNrPending = -1;
                            }
                            else if (bOriginallyHandling != bCurrentlyHandling)
                            {
                                iUpdActionNrOther = bCurrentlyHandling ? 1 : -1;
                            }
                            if (sUserKey.Length == 32)
                            { // DornenoGlobal.UserKey18: we need to get the key only when something changed above
                                if (bOriginalIsUserRole)
                                    sUserKey = Application.UserRole.ToUserRoleKey18(sOriginalHandler);
                                else
                                    sUserKey = DornenoUser.ToUserKey18(Application.User.UserNameFromItemKey(GetUserItemKeyFromHandlerFullName(sOriginalHandler)));
                            }

                            // Both updates are called even with a zero delta. bAssignedUser is
                            // passed for both flags.
                            UpdateCachedPendingItemsCount(sUserKey, iUpdActionNrPending, bAssignedUser, bAssignedUser);
                            UpdateCachedPendingItemsCount(sOtherUserKey, iUpdActionNrOther, bAssignedUser, bAssignedUser);
                        }
                    }
                    #endregion 
                    // These run before base.Commit, so any row values they write are persisted
                    // with it.
                    UpdateActionData();

                    UpdateDueDateData();

                    // A changed TEXT7 moves the action code in the memo from the old value to the
                    // new one, except when forwarding.
                    if ((string.Compare(sStatus, "FORWARDED") != 0) && (base.ItemFieldChanged("TEXT7")))
                    {
                        Application.Item.UpdateActionCodeInMemo(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Original]), DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Current]), this);
                    }		

                    #region add external search index and assigned to field 
                    // The result is kept, and the main item's current-handler macro is refreshed
                    // only after the row has been persisted.
                    bool bResult = HandleAssignedUserFieldChange();
                    if (bToBeUpdCachedData)
                    {
                        if(FillEmptyTextFieldsFromMainItem())
                            bAddToExternalSearch = true;
                    }

                    // The row is persisted here. The comparisons after it use the status and
                    // handler values captured in local variables above.
                    base.Commit();

                    if (bResult)
                        UpdateMainItemCurrentHandlerMacro();
                    #endregion

                    // After saving, a handler change or a forward writes a memo entry, unless this
                    // instance came from a forward. When not forwarding, it also sends email and
                    // removes the old handler's pending relation. It then removes the action from
                    // the new handler's assigned book, lowering that count by one.
                    if (sCurrentHandler.Length > 0 && (string.Compare(sOriginalHandler, sCurrentHandler, true) != 0 || string.Compare(sStatus, "FORWARDED") == 0))
                    {
                        if (!CreatedFromForwardedAction)
                        {
                            WriteHandlerUpdateToMemo(sOriginalHandler, sCurrentHandler);
                        }
                        if (string.Compare(sStatus, "FORWARDED") != 0)
                        {
                            // remove email fields, send email.
                            EmailActivity();
                            //if actionbook was recreated and pendingitem for old handler is not removed, remove it
                            if (sOriginalHandler.Length > 0)
                            {
                                sFormerName = GetOldHandlerName(bOriginalIsUserRole, sOriginalHandler, bCurrentIsUserRole);
                                UnlinkItemByKey("AB_" + sStatus + "_" + (bOriginalIsUserRole ? Application.UserRole.ToUserRoleKey18(sFormerName) : DornenoUser.ToUserKey18(sFormerName)), "WFPENDINGITEM", true);
                                if (bCurrentIsUserRole)
                                {
                                    sOtherUserKey = Application.UserRole.ToUserRoleKey18(sCurrentHandler);
                                }
                                else
                                {
                                    sAssignedTo = GetUserItemKeyFromHandlerFullName(sCurrentHandler, true);
                                    sOtherUserKey = Application.User.UserNameFromItemKey(sAssignedTo);
                                }
                                string sActiveParentKey = AB_ASSIGN_ + sOtherUserKey;
                                if (Application.Item.ItemRelExists(sActiveParentKey, ItemKey))
                                {
                                    UnlinkItemByKey(sActiveParentKey, "WFASSIGNUSERITEM", true);
                                    UpdateCachedPendingItemsCount(sOtherUserKey, -1, bAssignedUser, bAssignedUser);
                                }
                            }
                        }
                        UpdateMainItemCurrentHandlerMacro();
                    }
                    // On the change to a handled status (not forwarding), Handle runs when the
                    // action is manual or the workflow has no end link instance. Assigned actions
                    // then leave their assigned book. The math macro recalculation is skipped if
                    // Handle changed MainItem.IsProcessed.
                    if (string.Compare(sOriginalStatus, sCurrentStatus, true) != 0 && string.Compare(Application.WorkFlow.TranslateStatus(sCurrentStatus), "AFGEHANDELD", true) == 0 && string.Compare(sStatus, "FORWARDED") != 0)
                    {
                        if (IsManual || !Application.WorkFlow.HasEndLinkInstance(WorkflowInstanceKey))
                        {
                            bool bOldProcessStatus = MainItem.IsProcessed;
                            Handle();
                            if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD]).Length > 0)
                            {
                                RemoveFromAssignedBook(true);
                            }
                            this.SkipMainItemMacroUpdate = (this.SkipMainItemMacroUpdate || (MainItem.IsProcessed != bOldProcessStatus));
                        }
                    }

                    if (!this.SkipMainItemMacroUpdate)
                    {
                        this.MainItem.RecalcAndCommitMathMacros();
                    }

                    #region remove from pending  and postponement stuff
                    // On a case-sensitive status change, sStatus and sDestinationHandler are
                    // reused for the original status so the action leaves its old pending book.
                    // The check at the handled-by memo line therefore tests that original book
                    // status.
                    if (string.Compare(sOriginalStatus, sCurrentStatus) != 0)
                    {
                        GetBookRelationFromStatus(sOriginalStatus, out sStatus, out sDestinationHandler);
                        if (sStatus.Length > 0 && sDestinationHandler.Length > 0)
                        {
                            RemoveFromPendingItemsBook(ItemKey, sStatus);
                        }
                        // The pipe-delimited test matches whole values only; a current status of
                        // "Actief" becomes "|ACTIEF|", which is found. Postponement resumes only
                        // when a postpone row exists.
                        if(string.Compare(sOriginalStatus, "WACHT", true) == 0 && "|ACTIEF|AFGEHANDELD|".IndexOf("|" + sCurrentStatus.ToUpper() + "|") >= 0 && this.Postponement.PostponeDataRow != null)
                        {
                            // Postponement stuff
                            this.Postponement.Resume();
                        }
                        if (string.Compare(sStatus, "FORWARDED") != 0 && sCurrentHandler.Length != 0)
                            UpdateHandledByInMemo(sCurrentHandler, sCurrentStatus);
                        Application.Item.WriteActionStatusUpdateToMemo(sOriginalStatus, sCurrentStatus, this); 
                    }
                    #endregion

                    // The memo is written only when the XML data changed.
                    if (XmlDataChanged)
                        CommitMemo();

                    Application.Item.SetItemTimeStamp(WorkflowInstanceKey);

                    // Any commit that went through the modified branch marks the search index for
                    // an update.
                    bAddToExternalSearch = true;
                    // A role-handled action that stayed "Actief", with no assignee and no manual
                    // distribution, is removed from the old role's active book when the handler
                    // name changed.
                    if (bOriginalIsUserRole && !bManualDistribution && 
                        bCurrentlyHandling && bOriginallyHandling && 
                        ItemDataRow.IsNull(ASSIGNEEFIELD) &&
                        string.Compare(sCurrentHandler, sOriginalHandler, true) != 0)
                    {
                        CorrectLinkInstanceForwardedFromRole(sOriginalHandler);
                    }
                }

                // Runs on every commit, whether or not the row changed, and marks the index when
                // any relation was moved.
                if (CorrectAssignedHandledLinkInstance())
                {
                    bAddToExternalSearch = true;
                }

                //#286055 -- should write to activity file log
                if (Application.Config.LogActivitiesIndexRequests)
                {
                    System.Diagnostics.Trace.TraceInformation("Function name : Commit() -> clsDornenoItemWFLinkInstance.cs ." + (bAddToExternalSearch ? "Some" : "No") + " fields are updated for the workflow link instance with ItemKey : " + this.ItemKey + ", Handler : " + DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD]));
                }

                if (bAddToExternalSearch)
                {
                    //#281434: the search index is always created.
                    //Because the index is created asynchronously, we do not have overhead if external search is not configured.
                    AddOrUpdateExternalSearchIndex();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                throw;
            }
   
        }

        /// <summary>
        /// Returns true after resetting the handler to the role name when the handler names
        /// something else but the action still sits in the role's active or inactive book. It
        /// returns false when there is nothing to correct, or when a bulk edit set the handler to
        /// another role.
        /// </summary>
        private bool CorrectHandlerFieldForAssignedAction()
        {
            string sCurrentHandler = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD]);
            if (UserRoleName.Length > 0 && sCurrentHandler.Length > 0 && string.Compare(sCurrentHandler, UserRoleName, true) != 0)
            {
                // check if Handler and Assigned to are switched
                string sHandler = Application.UserRole.ToUserRoleKey18(UserRoleName);
                // Looks for a non-deleted CONTAINER relation from AB_ACTIVE_ or AB_INACTIVE_ plus
                // the role's key18 to this item; any hit means the action still belongs to the
                // role.
                string sSql = string.Format("SELECT PARENT_KEY FROM ITEMREL WHERE PARENT_TYPE='CONTAINER' AND PARENT_KEY IN ({0},{1}) AND CHILD_KEY={2} AND ITEMREL_DELETED IS NULL", Application.DataConn.SqlEncode(AB_ACTIVE_ + sHandler), Application.DataConn.SqlEncode(AB_INACTIVE_ + sHandler), Application.DataConn.SqlEncode(ItemKey));
                if (!string.IsNullOrEmpty(Application.DataConn.SqlFirstString(sSql)))
                {
                    // In a bulk edit whose modified fields include the handler, a new handler that
                    // resolves to a role is kept as entered.
                    List<string> bulkFields = (List<string>)DisplayContext["BULKMODIFIEDFIELDS"];
                    if(bulkFields != null && bulkFields.Contains(HANDLERFIELD) && 
                        !string.IsNullOrEmpty(DornenoUserRole.GetUserRoleKeyFromName(sCurrentHandler, Application, true)))
                    {
                        return false;
                    }
                    ItemDataRow[HANDLERFIELD] = UserRoleName;
                    System.Diagnostics.Trace.WriteLine( string.Format("Corrected handler from user {0} to role {1} for action {2} assigned to {3}",
                        sCurrentHandler,UserRoleName,ItemKey,DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD])),"WARNING");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the first handler on the current action and creates a copy of the action for every other handler.
        /// </summary>
        /// <param name="sHandlerList">string with multiple userroles seperated by ";"</param>
        private void LinkMultipleHandler(string sHandlerList)
        {
            try
            {
                // For example, "A;B;C" splits into three entries: A stays on this action, and
                // copies are made for B and C. A trailing semicolon gives an empty entry, which
                // still produces a copy with an empty handler.
                string[] arrHandlers = sHandlerList.Split(new Char[] { ';' });
                // Only manual link instances are split; otherwise the field keeps the full list.
                if (arrHandlers.Length > 0 && IsManual )
                {
                    int ix = 0;
                    ItemDataRow[HANDLERFIELD] = DornenoGlobal.ConvertNullAndTrim(arrHandlers[ix]);
                    // DoNotResetDueDate is set before the nested Commit. That Commit sees a single
                    // handler and takes the normal path; control then returns to the outer Commit.
                    DisplayContext["DoNotResetDueDate"] = "1";
                    Commit();

                    int ixNextBatch = ix + 1;
                    // Action text, code and due date are read after the nested Commit, so the
                    // copies get the values it left in the row.
                    string sActionText = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT7"]);
                    string sActionCode = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT9"]);
                    DateTime dtDueDate = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DATE3"]);

                    //create a linkinstance of the same type for each other handler
                    for (int i = ixNextBatch; i < arrHandlers.Length; i++)
                    {
                        string userRole = arrHandlers[i];

                        IDornenoItemWFLinkInstance multipleLinkInstance = (IDornenoItemWFLinkInstance)Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromType(this.ItemType);
                        multipleLinkInstance.Application = this.Application;

                        // Each copy is created from this item with the same type and parent. It
                        // gets one handler, the same TEXT7 and TEXT9, and status "Actief", and is
                        // committed on its own.
                        if (multipleLinkInstance.NewItemFrom(this.ItemKey, this.ParentItem, this.ItemType))
                        {
                            multipleLinkInstance.ItemDataRow[HANDLERFIELD] = DornenoGlobal.ConvertNullAndTrim(userRole);
                            multipleLinkInstance.ItemDataRow["TEXT7"] = sActionText;
                            multipleLinkInstance.ItemDataRow["TEXT9"] = sActionCode;
                            multipleLinkInstance.ItemDataRow["MARK"] = "Actief";

                            // A due date is copied only when DATE3 converted to something other
                            // than DateTime.MinValue, and the copy is then told not to reset it.
                            if (dtDueDate != DateTime.MinValue)
                            {
                                multipleLinkInstance.ItemDataRow["DATE3"] = dtDueDate;
                                multipleLinkInstance.DisplayContext["DoNotResetDueDate"] = "1";
                            }

                            multipleLinkInstance.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                throw;
            }
        }

         #region Fill Empty TF version 2

        /// <summary>
        /// Fills the empty text fields of this link instance from the main item.
        /// </summary>
        /// <returns>true if any item is updated (also called TF fields = Text Fields)</returns>
        private bool FillEmptyTextFieldsFromMainItem()
        {
            // Exceptions are traced and swallowed. A missing row or main item, or any failure,
            // returns false.
            try
            {
                if (this.ItemDataRow != null && MainItem != null)
                {
                    return Dorneno.DornenoApp.WorkFlow.FillEmptyWorkflowLinkInstanceTextFieldsFromMainItem(Application, ItemDataRow, FormFields, false, MainItem.ItemDataRow, MainItem.ItemType);
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.Write(exception);
            }
            return false;
        }
        #endregion

        private void CorrectLinkInstanceForwardedFromRole(string sOldHandler)
        {
            // Removes this action from the old role's active book; an empty role key skips the
            // unlink.
            string sRoleKey18 = Application.UserRole.ToUserRoleKey18(sOldHandler);
            if (!string.IsNullOrEmpty(sRoleKey18))
            {
                UnlinkItemByKey(AB_ACTIVE_ + sRoleKey18, "WFPENDINGITEM", true);
            }
        }
        /// <summary>
        /// Only completed actions are checked. Returns true if at least one assigned or active book
        /// relation was moved to a handled book.
        /// </summary>
        private bool CorrectAssignedHandledLinkInstance()
        {
            bool bRet = false;
            if (IsCompleted)
            {
                using (DataSet dataSet = new DataSet())
                {
                    Application.DataConn.SqlQuery("SELECT ITEMREL_KEY, PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + Application.DataConn.SqlEncode(base.ItemKey) + " AND (PARENT_KEY LIKE 'AB_ASSIGN_%' OR PARENT_KEY LIKE 'AB_ACTIVE_%') AND PARENT_TYPE='CONTAINER' AND ITEMREL_DELETED IS NULL", dataSet,"ITEMREL");
                    if (dataSet.Tables.Count > 0)
                    {
                        foreach (DataRow dr in dataSet.Tables[0].Rows)
                        {
                            if (CorrectAssignedHandledLink(DornenoGlobal.ConvertNullAndTrim(dr[0]), DornenoGlobal.ConvertNullAndTrim(dr[1])))  bRet = true;                           
                        }
                    }
                }
            }
            return bRet;
        }
        /// <summary>
        /// Moves one relation to the handled book and always returns true. For example,
        /// "AB_ASSIGN_k" becomes "AB_HANDLED_k", the count for "k" drops by one and DORNENO_LOCK
        /// rows for the new parent key are deleted.
        /// </summary>
        private bool CorrectAssignedHandledLink(string sItemRelKey, string sAssignedBookKey)
        {
            string sBookPrefix, sStateText;
            if(sAssignedBookKey.StartsWith(AB_ASSIGN_))
            {
                sBookPrefix = AB_ASSIGN_;
                sStateText = "assigned to";
            }
            else
            {
                sBookPrefix = AB_ACTIVE_;
                sStateText = "active in";
            }
            string sUserKey18 = sAssignedBookKey.Substring(sBookPrefix.Length);
            System.Diagnostics.Trace.WriteLine(string.Format("Activity {0} is handled but still {1} {2}", ItemKey, sStateText, sUserKey18),"WARNING");
            string sNewParentKey = Application.DataConn.SqlEncode(sAssignedBookKey.Replace(sBookPrefix, "AB_HANDLED_"));
            Application.DataConn.SqlExec(string.Format("UPDATE ITEMREL SET PARENT_KEY={0} WHERE ITEMREL_KEY={1}", sNewParentKey, Application.DataConn.SqlEncode(sItemRelKey)));
            UpdateCachedPendingItemsCount(sUserKey18, -1, true, true);
            Application.DataConn.SqlExec("DELETE FROM DORNENO_LOCK WHERE ITEM_KEY="+ sNewParentKey);
            return true;
        }

        #region private functions
        /// <summary>
        /// With a role set, the user linked to that role under the given name is tried first. Only
        /// a null result, not an empty string, falls back to a plain full-name lookup, and only
        /// that fallback uses bAllowLockedUser.
        /// </summary>
        private string GetUserItemKeyFromHandlerFullName(string sHandlerFullName, bool bAllowLockedUser = false)
        {
            string sKey = null;

            if (!string.IsNullOrEmpty(this.UserRoleKey))
            {
                sKey = Application.UserRole.GetUserItemKeyLinkedWithRole(sHandlerFullName, UserRoleKey);
            }

            if (sKey == null)
                sKey = Application.User.ItemKeyFromFullName(sHandlerFullName, bAllowLockedUser);

            return sKey;
        }
        #endregion

        #endregion // IDornenoItem Members

    }
}
