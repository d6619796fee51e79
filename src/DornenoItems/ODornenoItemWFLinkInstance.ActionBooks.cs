/*
 * Keeps a workflow link instance in step with the per-user and per-role "books", which are
 * container items whose keys are a prefix plus an 18-character user or role key. When the assignee
 * field changes, the code compares the Original and Current versions of the data row. It unlinks
 * the instance from the previous user's assign or inactive book, links it to the new one, adjusts
 * the cached pending count of the user's active book and clears stale lock rows. The status
 * properties read the MARK column through the application's status translation, and the rest of
 * the class builds on them. They drive manual-step sequencing (suspending or reactivating
 * neighbouring instances by IT_SEQUENCE), bulk-action authorisation, reminder timing from the due
 * date in DATE3, and lookup of the handlers' e-mail addresses. Most methods catch every exception
 * and write it to Trace, so failures show up only as default return values.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Xml;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoApp.Search;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItems;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    abstract public partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItemWFLinkInstance, Dorneno.DornenoItem.INotificationItem
    {
        #region Properties

        #region Computed properties

        /// <summary>
        /// Trimmed value of the handler field, or empty when the item does not exist. The
        /// bulk-action check compares it case-insensitively with the current user's full name.
        /// </summary>
        public string ActionHandler
        {
            get
            {
                string sActionHandler = string.Empty;
                if (Exists)
                {
                    sActionHandler = Convert.ToString(ItemDataRow[HANDLERFIELD]).Trim();
                }
                return sActionHandler;
            }
        }

        /// <summary>
        /// The raw MARK value goes through TranslateActivityStatus before a case-insensitive
        /// comparison with "Actief", so any stored spelling that translates to it counts. Returns
        /// false when the item does not exist.
        /// </summary>
        public bool IsActive
        {
            get
            {
                bool bIsActive = false;
                if (Exists)
                {
                    bIsActive = (String.Compare("Actief", Application.Item.TranslateActivityStatus(Convert.ToString(ItemDataRow["MARK"]).Trim()), true) == 0);
                }
                return bIsActive;
            }
        }

        /// <summary>
        /// Same pattern as IsActive, compared with "Wacht". Several book methods below act only
        /// when this is true, so its value at call time decides whether the inactive book is
        /// touched.
        /// </summary>
        public bool IsSuspended
        {
            get
            {
                bool bIsSuspended = false;
                if (Exists)
                {
                    bIsSuspended = (String.Compare("Wacht", Application.Item.TranslateActivityStatus(Convert.ToString(ItemDataRow["MARK"]).Trim()), true) == 0);
                }
                return bIsSuspended;
            }
        }

        /// <summary>
        /// Same pattern as IsActive, compared with "Afgehandeld". This one also guards against a
        /// null data row before reading MARK.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                bool bIsCompleted = false;
                if (Exists && ItemDataRow != null)
                {
                    bIsCompleted = (String.Compare("Afgehandeld", Application.Item.TranslateActivityStatus(Convert.ToString(ItemDataRow["MARK"]).Trim()), true) == 0);
                }
                return bIsCompleted;
            }
        }

        /// <summary>
        /// Asks the workflow layer whether this instance key belongs to an unlinked workflow.
        /// Nothing is cached, so each read queries again.
        /// </summary>
        public bool IsUnlinked
        {
            get
            {
                return WorkFlow.IsLinkInstanceForUnlinkedWorkflow(Application, ItemKey);
            }
        }
        #endregion
        #endregion

        #region Private functions
        /// <summary>
        /// Dispatches an assignee change. A cleared field sends the task back to the role with a
        /// notification, and a new name reassigns it. Returns true only when the field changed and
        /// handling did not throw; an exception is traced and gives false.
        /// </summary>
        private bool HandleAssignedUserFieldChange()
        {
            try
            {
                if (ItemFieldChanged(ASSIGNEEFIELD))
                {
                    if (String.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD])))
                    {
                        BackToUserRole(true);
                    }
                    else
                    {
                        AssignedToUserWithinUserRole();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        #region Book handling
        /// <summary>
        /// Works in two phases and depends on the row's Original version still holding the previous
        /// assignee. Phase one resolves the old user from Original, unlinks from that user's assign
        /// book and, if suspended, from their inactive book. Phase two resolves the new user from
        /// Current and links to the right book. If Original already equals Current, phase one
        /// removes the link that phase two then restores.
        /// </summary>
        public void AssignedToUserWithinUserRole(bool bSendNotification = true)
        {
            try
            {
                string sRelType = "WFASSIGNUSERITEM";
                string sUserKey18, sBookKey;
                // sUserKey18 is an out value and is reused for the old user's book removals before
                // being overwritten by the Current lookup.
                sBookKey = GetParentKeyForAssignedUser(DataRowVersion.Original, out sUserKey18);
                if (!string.IsNullOrEmpty(sBookKey))
                {
                    if (Application.Item.ItemRelExists(sBookKey, ItemKey))
                    {
                        // Passing false means the instance is not added to the handled book. The
                        // call still lowers the old user's cached pending count by one unless the
                        // display context disables it.
                        RemoveFromAssignedBook(false, sBookKey, sUserKey18); // Unlink oude verdeling
                    }
                    RemoveFromWaitPostponedBook(sUserKey18);
                }

                sBookKey = GetParentKeyForAssignedUser(DataRowVersion.Current, out sUserKey18);
                bool bIsInactive = false;
                int iCountIncrement = 1;
                // A suspended instance goes to the same user's inactive book instead: AB_ASSIGN_ +
                // K becomes AB_INACTIVE_ + K. The count increment drops to 0 because the cached
                // count belongs to the active book only.
                if (IsSuspended)
                {
                    iCountIncrement = 0;
                    sRelType = "WFINACTIVEPENDINGITEM";
                    bIsInactive = true;
                    sBookKey = AB_INACTIVE_ + sBookKey.Substring(AB_ASSIGN_.Length);
                }

                // Linking happens only when a key was resolved and the relation is not already
                // there. Calling this again for an unchanged assignee therefore links nothing and
                // counts nothing twice.
                if (!Application.Item.ItemRelExists(sBookKey, ItemKey) && sBookKey.Length > 0)
                {
                    // The user is resolved again from the Current full name. If no user name
                    // results, nothing is linked, counted or notified.
                    string sUserItemKey = GetUserItemKeyFromHandlerFullName(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD, DataRowVersion.Current]), false);
                    string sUserName = Application.User.UserNameFromItemKey(sUserItemKey);
                    if (!String.IsNullOrEmpty(sUserName))
                    {
                        if (!bIsInactive)
                        {
                            // If the instance already sits in the user's active book, it is
                            // already counted there, so the increment is set to 0 to avoid
                            // counting it twice.
                            string sActiveBookKey = AB_ACTIVE_ + sBookKey.Substring(AB_ASSIGN_.Length);
                            if (Application.Item.ItemRelExists(sActiveBookKey, ItemKey))
                            {
                                iCountIncrement = 0;
                            }
                            // Called for the user only on the non-suspended path, before the
                            // instance is linked into the assign book.
                            Application.Item.InitActionBook("ASSIGN", "Toewijzen", sUserName, false);
                        }
                        LinkItemByKey(sBookKey, sRelType, true, "CONTAINER");
                        // Active-book lock rows are left alone here (false), while the default
                        // still clears every lock row of the user's assign book.
                        UpdateCachedPendingItemsCount(sUserKey18, iCountIncrement, false);
                        if (Application.Config.EnableNotifications && bSendNotification)
                            Application.WorkFlow.SendNotification(WFActionHandlerType.UserRole, NotificationType.TaskAssigned, ItemKey, MainItemKey, UserRoleName, string.Empty, sUserName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Clears the assignee first, then removes the instance from the old books. The removal
        /// helpers read the Original row version, so they still find the previous user after the
        /// clear. Two notifications go out: one to the role, and one to the previous user when that
        /// user's name can be resolved from the Original value.
        /// </summary>
        public void BackToUserRole(bool bSendNotification)
        {
            try
            {
                ItemDataRow[ASSIGNEEFIELD] = string.Empty;
                RemoveFromAssignedBook(false);
                RemoveFromWaitPostponedBook();
                if (bSendNotification && Application.Config.EnableNotifications)
                {
                    // Verstuur notificatie bij grouptaak
                    Application.WorkFlow.SendNotification(WFActionHandlerType.UserRole, NotificationType.TaskCanceled, ItemKey, MainItemKey, UserRoleName, string.Empty, "");
                    // The Original version still holds the assignee that was just cleared in
                    // Current, so this resolves the user who lost the task.
                    string sUserItemKey = GetUserItemKeyFromHandlerFullName(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD, DataRowVersion.Original]), false);
                    if (!string.IsNullOrEmpty(sUserItemKey))
                    {
                        string sUserName = Application.User.UserNameFromItemKey(sUserItemKey);
                        if (!String.IsNullOrEmpty(sUserName))
                            Application.WorkFlow.SendNotification(WFActionHandlerType.User, NotificationType.TaskCanceled, ItemKey, MainItemKey, sUserName, string.Empty, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Turns the assignee full name in the given row version into an 18-character user key and
        /// returns AB_ASSIGN_ + key, or empty when no user resolves. For the Original version, a
        /// name that no longer maps to a user is recovered from the books the instance is already
        /// linked to. The returned prefix is always the assign prefix, even when the key came from
        /// the inactive book.
        /// </summary>
        private string GetParentKeyForAssignedUser(DataRowVersion drVersion, out string sUserKey18)
        {
            string sBookKey = string.Empty;
            sUserKey18 = string.Empty;
            try
            {
                string sUserFullName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD, drVersion]);
                if (sUserFullName.Length > 0)
                {
                    string sUserItemKey = GetUserItemKeyFromHandlerFullName(sUserFullName, false);
                    if (string.IsNullOrEmpty(sUserItemKey) && (drVersion == DataRowVersion.Original))
                    {
                        // The assign book is tried first and the inactive book second. This relies
                        // on the helper returning null, not empty, when nothing matches.
                        sUserKey18 = GetUserKey18FromLinkedBook(AB_ASSIGN_) ?? GetUserKey18FromLinkedBook(AB_INACTIVE_);
                        if (sUserKey18 != null)
                        {
                            string sUserName = Application.User.FromUserKey18(sUserKey18, true);
                            // The recovered name is written back only when Current equals Original
                            // case-insensitively, that is, only when this edit is not changing the
                            // assignee. After BackToUserRole clears the field, the values differ
                            // and nothing is written.
                            if (!string.IsNullOrEmpty(sUserName) && string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[ASSIGNEEFIELD]), sUserFullName, true) == 0)
                            {
                                // Writes the recovered full name back, while the assignee is not
                                // being changed, so later lookups on this row resolve to the same user.
                                ItemDataRow[ASSIGNEEFIELD] = Application.Item.GetFullNameFromUserName(sUserName);
                            }
                        }
                    }
                    else
                    {
                        string sUserName = Application.User.UserNameFromItemKey(sUserItemKey);
                        if (sUserName.Length > 0)
                        {
                            sUserKey18 = DornenoUser.ToUserKey18(sUserName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            // An empty key yields an empty book key, which callers treat as "no book":
            // RemoveFromAssignedBook skips empty keys and AssignedToUserWithinUserRole checks the
            // length before linking.
            if (!string.IsNullOrEmpty(sUserKey18))
            {
                sBookKey = AB_ASSIGN_ + sUserKey18;
            }
            return sBookKey;
        }

        /// <summary>
        /// Finds the first live container parent of this item whose key starts with the prefix, and
        /// returns the key with the prefix stripped. For example, parent AB_INACTIVE_ + "X" gives
        /// "X". Only the assign and inactive prefixes are accepted; any other prefix returns null.
        /// </summary>
        private string GetUserKey18FromLinkedBook(string sBookPrefix)
        {
            try
            {
                string sSQL = string.Format("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY={0} AND PARENT_TYPE='CONTAINER' AND ITEMREL_DELETED IS NULL AND PARENT_KEY LIKE '{1}%'",
                    Application.DataConn.SqlEncode(ItemKey), sBookPrefix);
                if (sBookPrefix == AB_ASSIGN_)
                {
                    // Nothing to to here
                }
                else if (sBookPrefix == AB_INACTIVE_)
                {
                    // The role's own inactive book uses the same prefix followed by the role's
                    // key. It is excluded so that a role-level link is not mistaken for a user. If
                    // the role key cannot be found, the lookup gives up and returns null.
                    string sUserRoleKey18 = string.Empty;
                    if (!string.IsNullOrEmpty(UserRoleName))
                        sUserRoleKey18 = Application.UserRole.ToUserRoleKey18(UserRoleName);
                    if (string.IsNullOrEmpty(sUserRoleKey18))
                        return null;
                    sSQL += " AND PARENT_KEY <> " + Application.DataConn.SqlEncode(sBookPrefix + sUserRoleKey18);
                }
                else
                {
                    return null;
                }
                string sParentKey = Application.DataConn.SqlFirstString(sSQL, Index.PRIMARY);
                // Only a result that starts with the prefix is trusted; any other result falls
                // through to null.
                if (sParentKey.StartsWith(sBookPrefix))
                {
                    return sParentKey.Substring(sBookPrefix.Length);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Finds the previous assignee's book from the Original row version, then defers to the
        /// overload that does the unlinking.
        /// </summary>
        private void RemoveFromAssignedBook(bool bAddToCompletedBook)
        {
            try
            {
                string sUserKey18;
                string sBookKey = GetParentKeyForAssignedUser(DataRowVersion.Original, out sUserKey18);
                RemoveFromAssignedBook(bAddToCompletedBook, sBookKey, sUserKey18);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// With an empty parent key nothing happens. Otherwise it unlinks from the assign book and,
        /// if asked, links to the same user's handled book (AB_HANDLED_ + key). It then lowers the
        /// active-book pending count by one unless the display context flag
        /// DoNotUpdateCachedPendingItemsCount is set.
        /// </summary>
        private void RemoveFromAssignedBook(bool bAddToCompletedBook, string sParentKey, string sUserKey18)
        {
            try
            {
                string sRelType = "WFASSIGNUSERITEM";
                if (sParentKey.Length > 0)
                {
                    UnlinkItemByKey(sParentKey, sRelType, true);
                    if (bAddToCompletedBook)
                    {
                        LinkItemByKey("AB_HANDLED_" + sUserKey18, "WFHANDLEDITEM", true);
                    }
                    if (DisplayContext == null || !DornenoGlobal.ConvertNullToBool(DisplayContext["DoNotUpdateCachedPendingItemsCount"]))
                        UpdateCachedPendingItemsCount(sUserKey18, -1, false);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Acts only while the instance is suspended, and unlinks only when the relation to
        /// AB_INACTIVE_ + key exists, so calling it again is harmless.
        /// </summary>
        private void RemoveFromWaitPostponedBook(string sUserKey18)
        {
            if (IsSuspended)
            {
                string sPostponedBookKey = AB_INACTIVE_ + sUserKey18;
                string sRelType = "WFINACTIVEPENDINGITEM";
                if (Application.Item.ItemRelExists(sPostponedBookKey, ItemKey))
                {
                    UnlinkItemByKey(sPostponedBookKey, sRelType, true);
                }
            }
        }

        /// <summary>
        /// Resolves the previous user from the Original version only to get the key; the returned
        /// book key is not used.
        /// </summary>
        private void RemoveFromWaitPostponedBook()
        {
            try
            {
                if (IsSuspended)
                {
                    string sUserKey18;
                    string sAssignedBookKey = GetParentKeyForAssignedUser(DataRowVersion.Original, out sUserKey18);
                    RemoveFromWaitPostponedBook(sUserKey18);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// The count always belongs to the active book of the given key, whatever book the caller
        /// changed. A zero increment or an empty key does nothing. A negative record count from the
        /// cache update skips the lock cleanup. Otherwise, if the count becomes 5, active-book lock
        /// rows with a record count other than 5 are deleted, and all lock rows of the matching
        /// assign book are deleted (-1).
        /// </summary>
        private void UpdateCachedPendingItemsCount(string sActionHandlerKey18, int iIncrement, bool bResetActiveLockData = true, bool bResetAssignLockData = true)
        {
            if (iIncrement != 0 && !string.IsNullOrEmpty(sActionHandlerKey18))
            {
                string sBookKey = AB_ACTIVE_ + sActionHandlerKey18;
                int iRecordCount = CommonWeb.UpdateCachedPendingItemsCount(Application,  sBookKey, iIncrement);
                if (iRecordCount >= 0)
                {
                    if (bResetActiveLockData)
                        ResetLockData(sBookKey, iRecordCount);
                    if (bResetAssignLockData)
                        ResetLockData(sBookKey.Replace(AB_ACTIVE_, AB_ASSIGN_), -1);
                }
            }
        }

        /// <summary>
        /// Deletes lock rows for the book whose child type is WORKFLOWLINKINSTANCE. A record count
        /// of zero or more keeps the rows recorded with exactly that count; a negative count
        /// deletes them all.
        /// </summary>
        private void ResetLockData(string sBookKey, int iRecordCount)
        {
             string sSQL = "DELETE FROM DORNENO_LOCK WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(sBookKey) +
                          " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'";
            if (iRecordCount >= 0)
                sSQL += " AND RECORDCOUNT<>" + Application.DataConn.SqlEncode(iRecordCount);
            Application.DataConn.SqlExec(sSQL);
        }
        #endregion Book handling

        /// <summary>
        /// When any form field of the main item defaults to the CURRENTHANDLER() macro
        /// (case-insensitive), the main item is committed once so the macro is evaluated again.
        /// During that commit, automatic workflow and linked math macros are disabled and POSTPONE
        /// is set. The math-macro flag is restored afterwards, and the break ensures a single
        /// commit however many such fields exist.
        /// </summary>
        public void UpdateMainItemCurrentHandlerMacro()
        {
            if (MainItem != null)
            {
                foreach (DornenoField dornenoField in MainItem.FormFields)
                {
                    if (dornenoField.DefaultIsMacro && String.Compare(dornenoField.DefaultValue, "CURRENTHANDLER()", true) == 0)
                    {
                        MainItem.DisplayContext["DisableAutomaticWorkflow"] = true;
                        bool bOldDisabledUpdateLinkedMath = MainItem.DisableUpdateLinkedMathMacros;
                        MainItem.DisableUpdateLinkedMathMacros = true;
                        MainItem.DisplayContext["POSTPONE"] = true;
                        MainItem.Commit();
                        MainItem.DisableUpdateLinkedMathMacros = bOldDisabledUpdateLinkedMath;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Authorisation gate in front of the two-argument overload. iCanArchive stays -1 and the
        /// result stays false when access is denied or something throws.
        /// </summary>
        public virtual bool UpdateByBulkActionXml(XmlDocument xdItemData, out int iCanArchive, bool bCallFromBulkHandle)
        {
            bool bRet = false;
            iCanArchive = -1;
            try
            {
                bool bAccessAllowed = true;
                // Check authorisation on records with a status other than normal
                if (!bCallFromBulkHandle)
                {
                    // DATE2 is the handle date and MARK the status in the bulk XML. Setting a
                    // handle date on an already completed instance is refused outright.
                    XmlNode xNodeHandleDate = xdItemData.SelectSingleNode("/BulkAction/DATE2");
                    XmlNode xNodeStatus = xdItemData.SelectSingleNode("/BulkAction/MARK");
                    if ((xNodeHandleDate != null) && (xNodeHandleDate.InnerText.Trim().Length > 0) && IsCompleted)
                    {
                        bAccessAllowed = false;
                    }
                    else if (((xNodeHandleDate != null) && (xNodeHandleDate.InnerText.Trim().Length > 0) && (!IsCompleted)) ||
                        ((xNodeStatus != null) && (string.Compare(Application.WorkFlow.TranslateStatus(xNodeStatus.InnerText), "AFGEHANDELD", true) == 0)))
                    {
                        // Completing the task, by a handle date on an open instance or a status
                        // that translates to AFGEHANDELD, needs the full workflow right. The
                        // user-action right also suffices, but only when the current user is this
                        // instance's handler.
                        bAccessAllowed = Application.User.CheckBulkActionRight(DornenoUser.DornenoBulkActionRights.WorkFlowAll);
                        if (!bAccessAllowed)
                            bAccessAllowed = Application.User.CheckBulkActionRight(DornenoUser.DornenoBulkActionRights.WorkFlowUserAction) && (string.Compare(Application.User.FullName, ActionHandler, true) == 0);
                    }
                }
                if (bAccessAllowed)
                {
                    // TEXT3 carries a new handler name. Forwarding rules apply only when one is
                    // given.
                    string sUserFullName = DornenoGlobal.GetXmlNodeValue(xdItemData, "BulkAction/TEXT3");
                    if (sUserFullName.Length > 0)
                    {
                        // A parent that uses manual distribution refuses any handler change,
                        // whatever the forward type.
                        if (Application.WorkFlow.IsManualDistribution(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"])))
                        {
                            bAccessAllowed = false;
                        }
                        else if (!IsManual && WorkflowLink != null)
                        {
                            // Only instances created from a workflow link have a forward type.
                            // Manual instances skip this check, and a value not listed here leaves
                            // the earlier decision unchanged.
                            switch (WorkflowLink.ForwardType)
                            {
                                case WorkFlow.ForwardType.DoNotForward: // Fully disallowed.
                                    bAccessAllowed = false; //Don't continue..
                                    break;
                                case WorkFlow.ForwardType.AllAllowed: // Fully allowed.
                                    bAccessAllowed = true;
                                    break;
                                case WorkFlow.ForwardType.AllowedWithinUserRole: // Allowed within this process' role.
                                    string sUserItemKey = GetUserItemKeyFromHandlerFullName(sUserFullName, false);
                                    string sUserRoleUsers = Application.UserRole.GetUserKeysFromUserRole(Application.WorkFlow.GetUserRoleKey(WorkflowLink.ItemKey));
                                    // Wrapping the list in separators makes the search match whole
                                    // keys only. For example, "A|AB" becomes "|A|AB|", which
                                    // contains "|AB|" but not "|B|".
                                    sUserRoleUsers = "|" + sUserRoleUsers + "|";
                                    if (sUserRoleUsers.IndexOf("|" + sUserItemKey + "|") == -1)
                                    {
                                        bAccessAllowed = false;
                                    }
                                    break;
                            }
                        }
                    }
                    if (bAccessAllowed)
                    {
                        bRet = UpdateByBulkActionXml(xdItemData, out iCanArchive);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Gates this instance on its direct predecessors: instances of the same workflow instance
        /// with IT_SEQUENCE one lower and BOL8 '1'. For example, an instance at sequence 3 looks at
        /// sequence 2. A manual predecessor that is not suspended gives this instance a start date
        /// if it has none. A non-manual predecessor that is not completed suspends this instance,
        /// unless it was created from a forwarded action.
        /// </summary>
        private bool UpdateManualWorkflowLinkInstances()
        {
            bool bRet = false;
            try
            {
                int iPreviousSeq = DornenoGlobal.ConvertNullToInt32(ItemDataRow["IT_SEQUENCE"]) - 1;
                string[] sLinkInstanceKeys = WorkflowInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true, "BOL8 = '1' AND IT_SEQUENCE=" + iPreviousSeq.ToString());
                IDornenoItemWFLinkInstance idecosItemWFLinkInstancePrevious = null;
                if (sLinkInstanceKeys != null && sLinkInstanceKeys.Length > 0)
                {
                    foreach (string sLinkInstanceKey in sLinkInstanceKeys)
                    {
                        if (sLinkInstanceKey.Length > 0)
                        {
                            idecosItemWFLinkInstancePrevious = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sLinkInstanceKey, Application, "WORKFLOWLINKINSTANCE") as IDornenoItemWFLinkInstance;
                            if (idecosItemWFLinkInstancePrevious != null && idecosItemWFLinkInstancePrevious.Exists)
                            {
                                // The predecessor's action name in TEXT7 is looked up against the
                                // main item's type to get its execution type.
                                ActionExecutionType actionExecutionType = GetActionExecutionType(DornenoGlobal.ConvertNullAndTrim(idecosItemWFLinkInstancePrevious.ItemDataRow["TEXT7"]), Application.Item.GetItemType(MainItemKey));
                                if (actionExecutionType == ActionExecutionType.Manual)
                                {
                                    // the previous manual workflow link has no decision to go further, start date process
                                    if (!idecosItemWFLinkInstancePrevious.IsSuspended)
                                    {
                                        if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE1"]).Length == 0)
                                        {
                                            ItemDataRow["DATE1"] = DateTime.Now;
                                        }
                                    }
                                }
                                else
                                if (actionExecutionType != ActionExecutionType.Manual && !idecosItemWFLinkInstancePrevious.IsCompleted && !CreatedFromForwardedAction)
                                {
                                    if (IsActive || IsSuspended)
                                    {
                                        // Workflow execution has no decision to go further, suspend process																			
                                        SuspendCurrentActivity();
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {

                Trace.WriteLine(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Moves the instance to the waiting state: BOL1 is set to "1", the start date is cleared
        /// and MARK becomes "WACHT". The due date in DATE3 is cleared too, but only when
        /// DoNotResetDueDate is not set and the item already has an ITEM_CREATED value.
        /// ActivateNextManualWorkflowLinks reverses MARK and BOL1.
        /// </summary>
        private void SuspendCurrentActivity()
        {
            try
            {
                ItemDataRow["BOL1"] = "1";
                ItemDataRow["DATE1"] = DBNull.Value;
                if ((!DornenoGlobal.ConvertNullToBool(DisplayContext["DoNotResetDueDate"])) && (!String.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED"]))))
                    ItemDataRow["DATE3"] = DBNull.Value;
                ItemDataRow["MARK"] = "WACHT";
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// The action info is a '|'-separated string, and the execution type is its third field
        /// (index 2). For example, "x|y|1" gives enum value 1. Empty info or an error leaves -1,
        /// which is then cast to the enum as well.
        /// </summary>
        private ActionExecutionType GetActionExecutionType(string sActionName, string sItemType)
        {
            int iActionExecutionType = -1;
            try
            {
                string sActionInfo = Application.Item.GetActionInfo(sActionName, sItemType);
                if (sActionInfo.Length > 0)
                {
                    string[] sActionInfos = sActionInfo.Split('|');
                    if (sActionInfo.Length > 2)
                    {
                        iActionExecutionType = DornenoGlobal.ConvertNullToInt32(sActionInfos[2]);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return (ActionExecutionType)iActionExecutionType;
        }

        /// <summary>
        /// Only for manual instances. It walks the later instances of the same workflow instance in
        /// SEQUENCE order, reactivates each suspended one (MARK "Actief", BOL1 "0") and commits it.
        /// It stops after the first reactivated instance whose action is manual.
        /// </summary>
        private void ActivateNextManualWorkflowLinks()
        {
            try
            {
                if (IsManual)
                {
                    string sParentKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]);
                    int iSequence = DornenoGlobal.ConvertNullToInt32(ItemDataRow["IT_SEQUENCE"]);
                    string sActionInfo = string.Empty;
                    string[] sActionInfoSet = null;
                    int iExecTypeNext = -1;
                    // When the display context's parent is an active book, the stored IT_SEQUENCE
                    // is read from the database instead of from the in-memory row.
                    if (sParentKey.Length > 0 && sParentKey.StartsWith(AB_ACTIVE_))
                    {
                        iSequence = DornenoGlobal.ConvertNullToInt32(Application.Item.QueryField("IT_SEQUENCE", ItemKey));
                    }
                    GetRelItemKeysParameters getRelItemKeysParameters = new GetRelItemKeysParameters();
                    getRelItemKeysParameters.ItemFilterCondition = " IT_SEQUENCE >" + iSequence.ToString();
                    getRelItemKeysParameters.OrderBy = "SEQUENCE";
                    string[] sLinkInstanceKeys = WorkflowInstance.GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true, getRelItemKeysParameters);
                    IDornenoItemWFLinkInstance idecosItemWFLinkInstanceNext = null;
                    if (sLinkInstanceKeys != null && sLinkInstanceKeys.Length > 0)
                    {
                        foreach (string sLinkInstanceKey in sLinkInstanceKeys)
                        {
                            // Reset for each instance, so one that is not suspended keeps 0 and is
                            // judged only by that value in the manual check below.
                            iExecTypeNext = 0;
                            if (sLinkInstanceKey.Length > 0)
                            {
                                idecosItemWFLinkInstanceNext = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sLinkInstanceKey, Application, "WORKFLOWLINKINSTANCE") as IDornenoItemWFLinkInstance;
                                if (idecosItemWFLinkInstanceNext != null && idecosItemWFLinkInstanceNext.Exists)
                                {
                                    if (idecosItemWFLinkInstanceNext.IsSuspended)
                                    {
                                        idecosItemWFLinkInstanceNext.ItemDataRow["MARK"] = "Actief";
                                        idecosItemWFLinkInstanceNext.ItemDataRow["BOL1"] = "0";
                                        idecosItemWFLinkInstanceNext.Commit();
                                        sActionInfo = Application.Item.GetActionInfo(DornenoGlobal.ConvertNullAndTrim(idecosItemWFLinkInstanceNext.ItemDataRow["TEXT7"]), Application.Item.GetItemType(MainItemKey));
                                        if (sActionInfo.Length > 0)
                                        {
                                            sActionInfoSet = sActionInfo.Split('|');
                                            if (sActionInfo.Length > 3)
                                            {
                                                iExecTypeNext = DornenoGlobal.ConvertNullToInt32(sActionInfoSet[2]);
                                            }
                                        }
                                    }
                                    if (iExecTypeNext == (int)ActionExecutionType.Manual)
                                    {
                                        // We hebben nu een manuele processtap gevonden als direct vervolgtaak
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// The forwarded book key follows the same prefix-plus-user-key pattern as the other books.
        /// </summary>
        private bool IsStoredForwardedAction(string sUserName)
        {
            // This function checks if there is a forwarded action stored
            // When this is the case, the action will be executed next time the user accesses the item
            string sBookKeyForwarded = "AB_FORWARDED_" + DornenoUser.ToUserKey18(sUserName);
            return Application.Item.ItemRelExists(sBookKeyForwarded, ItemKey);
        }

        /// <summary>
        /// Errors are traced with Trace.Write and are not passed on to the caller.
        /// </summary>
        private void UpdateHandledByInMemo(string sActionHandlerItemKey, string sNewActionStatus)
        {
            try
            {
                // The reason the workflow operations give (PendingItemComment) is the note when none was set.
                Application.Item.UpdateHandledByInMemo(sActionHandlerItemKey, sNewActionStatus, this, m_sHandleNote.Length > 0 ? m_sHandleNote : DornenoGlobal.ConvertNullAndTrim(DisplayContext["PendingItemComment"]));
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Maps a status in English or Dutch, case-insensitively, to a book type and relation type.
        /// For example, "Wacht" gives INACTIVE and WFINACTIVEPENDINGITEM. An empty or unknown
        /// status leaves both outputs empty.
        /// </summary>
        private void GetBookRelationFromStatus(String sStatus, out string sBookType, out string sBookRelType)
        {
            sBookType = string.Empty;
            sBookRelType = string.Empty;

            if (sStatus.Length > 0)
            {
                switch (sStatus.ToUpper())
                {
                    case "ACTIVE": case "ACTIEF":
                        sBookType = "ACTIVE";
                        sBookRelType = "WFPENDINGITEM";
                        break;
                    case "WAIT": case "WACHT": 
                        sBookType = "INACTIVE";
                        sBookRelType = "WFINACTIVEPENDINGITEM";
                        break;
                    case "COMPLETED": case "HANDLED": case "AFGEHANDELD":
                        sBookType = "HANDLED";
                        sBookRelType = "WFHANDLEDITEM";
                        break;
                }
            }
        }

        /// <summary>
        /// Only link-based instances have a total time; manual instances, or instances without a
        /// link, report 0.
        /// </summary>
        private double GetTotalTime(string sWFInstanceKey, bool bIncludeTooLate, bool bIncludeSubLinks)
        {
            if (!IsManual && WorkflowLink != null)
            {
                return WorkflowLink.GetTotalTime(sWFInstanceKey, bIncludeTooLate, bIncludeSubLinks);
            }
            return 0;
        }

        /// <summary>
        /// A manual instance takes the flag from the eighth field (index 7) of its action info for
        /// the main item's type and needs at least eight fields, otherwise false. A link-based
        /// instance asks its link. Errors give false, which means calendar counting.
        /// </summary>
        private bool UseWeekDays()
        {
            bool bUseWeekDays = false;
            try
            {	
                if (IsManual)
                {
                    string sActionDescription = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);
                    if (sActionDescription.Length > 0)
                    {
                        string[] sActionInfoSet = Application.Item.GetActionInfo(sActionDescription, MainItem.ItemType).Split('|');		
                        if ((sActionInfoSet != null) && (sActionInfoSet.Length >= 8)) 
                        {
                            bUseWeekDays = DornenoGlobal.ConvertNullToBool(sActionInfoSet[7]); // 0 = months:days, 1 = working days
                        }													
                    }
                }
                else if (WorkflowLink != null)
                {
                    bUseWeekDays = WorkflowLink.UseWeekDays();
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return bUseWeekDays;
        }
        #endregion

        #region Interface functions

        public virtual string[] GetNextLinksForInstance()
        {
            return Application.WorkFlow.GetNextLinksForLink(WorkflowLink);
        }

        /// <summary>
        /// Returns true once the first reminder is due and BOL9 has not been set yet, and names
        /// BOL9 in sUpdateField so the caller can set it. It does not set the field itself. The due
        /// date minus the offset is the trigger: with a due date on the 20th and 3 calendar days,
        /// it fires from the 17th. With working days, weekends are skipped according to the
        /// application's calendar. No due date means no reminder.
        /// </summary>
        public bool SendFirstNotificationMail(int iFirstNotificationDay, ref string sUpdateField)
        {
            try
            {
                sUpdateField = string.Empty;
                if (!DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL9"]))
                {
                    DateTime dtReminderDate = GetDueDate();
                    if (dtReminderDate != DateTime.MinValue)
                    {
                        dtReminderDate = dtReminderDate.SubtractDays(iFirstNotificationDay, UseWeekDays(), Application);
                        if (DateTime.Now >= dtReminderDate)
                        {
                            Trace.WriteLine("Formule: " + DateTime.Now.ToString() + " >= " + dtReminderDate.ToString());
                            sUpdateField = "BOL9";
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Same rule as the first reminder, using its own offset and the BOL10 flag, so the two
        /// reminders fire and are recorded independently.
        /// </summary>
        public bool SendSecondNotificationMail(int iSecondNotificationDay, ref string sUpdateField)
        {
            try
            {
                sUpdateField = string.Empty;
                if (!DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL10"]))
                {
                    DateTime dtReminderDate = GetDueDate();
                    if (dtReminderDate != DateTime.MinValue)
                    {
                        dtReminderDate = dtReminderDate.SubtractDays(iSecondNotificationDay, UseWeekDays(), Application);
                        if (DateTime.Now >= dtReminderDate)
                        {
                            Trace.WriteLine("Formule: " + DateTime.Now.ToString() + " >= " + dtReminderDate.ToString());
                            sUpdateField = "BOL10";
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return false;
        }

        /// <summary>
        /// Returns DATE3 as the due date only when the action info's sixth field (index 5) is not
        /// "N" and its fourth field (index 3) is not "1", and DATE3 is filled. In all other cases,
        /// including an error, it returns DateTime.MinValue, which suppresses both reminders.
        /// Action info with fewer than six fields passes the "N" test because the value stays
        /// empty.
        /// </summary>
        private DateTime GetDueDate()
        {
            try
            {
                string sDaysOrMonths = "";
                bool bGoPrevious = false;
                int iDays = 0;
                string sActionDescription = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);			
                string sActionInfo = Application.Item.GetActionInfo(sActionDescription, Application.Item.GetItemType(MainItemKey));
                if (sActionInfo.Length > 0)
                {
                    string[] sActionInfoSet = sActionInfo.Split('|');												
                    if (sActionInfoSet.Length >= 6)
                    {
                        sDaysOrMonths = sActionInfoSet[5];
                    }
                    if (sActionInfoSet.Length >= 4)
                    {
                        bGoPrevious = (String.Compare(sActionInfoSet[3], "1") == 0);
                    }
                    if (sActionInfoSet.Length >= 5)
                    {
                        iDays = (int)DornenoGlobal.ConvertStrToNum(sActionInfoSet[4]); //Aantal dagen/maanden
                    }
                    if (String.Compare(sDaysOrMonths, "N", true) != 0 && !bGoPrevious && (ItemDataRow["DATE3"] != DBNull.Value))
                    {
                        // Bereken tijd op basis van te laat datum
                        return (DateTime)ItemDataRow["DATE3"]; // Uitgerekende einddatum er uit halen
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The cache key includes the handler, so a new handler gets the mail again. Only a
        /// successful send is cached, so a failed attempt is retried on the next call.
        /// </summary>
        public bool EmailActivity()
        {
            // Just an extra check because some java clients send a request to this function more than once...
            string sCacheKey = "NotifSent|" + ItemKey + "|" + ActionHandler;
            bool bEmailWasSent = DornenoGlobal.ConvertNullToBool(Application.Cache.InMemoryCache[sCacheKey]);
            if (!bEmailWasSent)
            {
                bEmailWasSent = Application.Email.SendWFActivity(this);
                if (bEmailWasSent)
                    Application.Cache.InMemoryCache[sCacheKey] = bEmailWasSent;
            }
            return bEmailWasSent;
        }

        /// <summary>
        /// Collects ';'-separated e-mail addresses of the handlers whose BOL3 is '1' and who have
        /// an address. The handlers are the role members when the task is assigned to a role with a
        /// known key, and otherwise the user records linked directly under this item, ordered by
        /// TEXT7. sFirstHandler gets the first non-empty TEXT7 in row order. No rows or an error
        /// leave both results empty.
        /// </summary>
        public string GetHandlersEmail(out string sFirstHandler)
        {
            sFirstHandler = string.Empty;
            string sUserRoleHandlersEmail = string.Empty;
            try
            {
                DataSet dsUsers = new DataSet();
                if (UserRoleKey.Length > 0 && AssignedToUserRole)
                {
                    DornenoUserRole dornenoUserRole = new DornenoUserRole(Application, UserRoleKey);
                    dsUsers = dornenoUserRole.GetUsersWithinRole("BOL3 = '1' AND EMAIL1 IS NOT NULL");
                }
                else
                {
                    string sSQL = "SELECT I.EMAIL1, I.TEXT7 FROM ITEM I, ITEMREL R " +
                                  "WHERE R.PARENT_KEY =" + Application.DataConn.SqlEncode(ItemKey) +
                                  " AND R.CHILD_TYPE ='USRINFO' AND I.ITEM_KEY = R.CHILD_KEY " +
                                  "AND I.BOL3 = '1' AND I.EMAIL1 IS NOT NULL AND I.ITEM_DELETED IS NULL ORDER BY I.TEXT7";
                    Application.DataConn.SqlQuery(sSQL, dsUsers, "ITEM", Index.TEXT7, "R");
                }
                if (dsUsers != null && dsUsers.Tables.Count > 0 && dsUsers.Tables[0].Rows.Count > 0)
                {
                    sUserRoleHandlersEmail = string.Empty;
                    foreach (DataRow dataRow in dsUsers.Tables[0].Rows)
                    {
                        DornenoGlobal.AddStringToList(ref sUserRoleHandlersEmail, DornenoGlobal.ConvertNullAndTrim(dataRow["EMAIL1"]), ";");
                        if (sFirstHandler.Length == 0)
                        {
                            sFirstHandler = DornenoGlobal.ConvertNullAndTrim(dataRow["TEXT7"]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sUserRoleHandlersEmail;
        }
        #endregion
    }
}
