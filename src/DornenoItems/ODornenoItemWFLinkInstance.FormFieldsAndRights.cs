using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

// ReSharper disable once CheckNamespace
namespace Dorneno.DornenoItems
{
  // ReSharper disable once InconsistentNaming
  public abstract partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItem, IDornenoItemWFLinkInstance, Dorneno.DornenoItem.INotificationItem
  {
    /// <summary>Sets form field properties after form fields have been loaded.</summary>
    /// <param name="drField">Form field data row.</param>
    /// <param name="sFieldName">Field name.</param>
    public override void SetFormFieldProperties(DataRow drField, string sFieldName)
    {
      // Read once up front so every field in this call sees the same completion state, even if
      // setting field properties changes the row.
      bool bIsCompleted = IsCompleted;

      // Common properties are applied first so the link-specific rules below can override READONLY
      // and SHOW_IN_FORM for MARK and TEXT9.
      SetCommonFormFieldProperties(drField, sFieldName, DisplayContext);

      // Any exception leaves the field with whatever properties were set before it; the empty
      // catch means a failing check never stops the form from loading.
      try
      {
        // A null ItemDataRow means the link instance has no row yet, so every field is locked,
        // just as on a completed instance.
        if (bIsCompleted || ItemDataRow == null) {
          drField["READONLY"] = "1"; // no changes to completed or new link instance
        } else {
          switch (sFieldName) {
            case "MARK":
            {
              // MARK is editable only when the current user may handle this activity;
              // LIMITED_ENTRY stays on either way.
              drField["READONLY"] = (CanHandleActivity()) ? "0" : "1";
              drField["LIMITED_ENTRY"] = "1";
              break;
            }
            case HANDLERFIELD:
            { // instance handler
              // With manual distribution the handler field is hidden entirely; any other
              // algorithm, or a null WorkflowLink, shows it.
              if (WorkflowLink != null && string.Compare(WorkflowLink.DistributionAlgorithm, "DISTALGOMANUAL") == 0) {
                drField["SHOW_IN_FORM"] = "0";
              } else {
                drField["SHOW_IN_FORM"] = "1";

                var bEditable = CanChangeHandler();
                // In an automatic workflow, a link that is forwarded manually keeps its handler
                // fixed even when the user could otherwise change it.
                if (bEditable && !WorkflowInstance.IsManualWorkflow && WorkflowLink != null && WorkflowLink.ForwardType == ForwardType.ForwardManual)
                  bEditable = false;

                if (bEditable) {
                  drField["TABLE_KEY"] = "USERMENU";
                  // Manual workflows allow several handlers from the user menu; automatic ones
                  // allow exactly one.
                  if (WorkflowInstance.IsManualWorkflow) {
                    drField["MAX_ONE_TABLEVALUE"] = "0";
                  } else {
                    drField["MAX_ONE_TABLEVALUE"] = "1";
                  }
                  drField["TABLEVALUES"] = "1";
                  drField["READONLY"] = "0";

                  // In a partner casetype workflow where the user lacks the linked partner role,
                  // the field is locked again after being set up as a user menu. Note that reading
                  // CanHandlePartnerWorkflowActivity may write the partner role name into the
                  // handler column.
                  if (CanHandlePartnerWorkflowActivity) {
                    drField["MANDATORY"] = "1";
                  } else {
                    drField["READONLY"] = "1";
                  }
                }
                else
                  drField["READONLY"] = "1";
              }
              break;
            }
            case "TEXT5":
            { // remark
              // The remark can only be entered on a manual activity whose BOL1 flag is set; in
              // every other case it is read-only.
              if (LinkInstanceType != LinkType.Manual || !DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"])) {
                drField["READONLY"] = "1";
              } else {
                drField["READONLY"] = (CanHandleActivity()) ? "0" : "1";
              }

              drField["DEFAULTVALUE"] = string.Empty;
              drField["DEFAULT_IS_MACRO"] = "0";
              drField["USED_LEN"] = 250;
              // Bit 0x2 is OR-ed onto the existing FLAGS so that other flag bits are kept.
              drField["FLAGS"] = DornenoGlobal.ConvertNullToInt32(drField["FLAGS"]) | 0x2; // DF_NO_SPELLCHECK
              break;
            }
            case ASSIGNEEFIELD:
            {
              // When the configuration allows editing the assignee, the field keeps the properties
              // set so far.
              if (Application.Config.WFAllowToEditAssignedTo)
                break;
              drField["READONLY"] = "1";
              break;
            }
            case "BOL3":
            { // LOCK
              // The lock flag can be changed only by the user who created the item, under either
              // of their user names, or by an admin.
              drField["READONLY"] = (
                                      string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED_BY"]), Application.User.UserName) == 0 ||
                                      string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED_BY"]), Application.User.AlternateUserName) == 0 ||
                                      Application.User.IsAdminUser(false)
                                    )
                                        ? "0" : "1";
              break;
            }
            case "DATE2":
            { // due date
              // The due date's default is always cleared; it is made read-only only when the user
              // cannot handle the activity, and is otherwise left as configured.
              if (!CanHandleActivity()) {
                drField["READONLY"] = "1";
              }

              drField["DEFAULTVALUE"] = string.Empty;
              drField["DEFAULT_IS_MACRO"] = "0";
              break;
            }
            case "TEXT7":
            { //act name
              // The operator precedence matters: && binds tighter than ||. So the item creator
              // always enters this branch, whatever their action rights or partner role. The
              // partner-role check still applies after that.
              if (
                Application.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.ERightWorkflowAction)
                && (LinkInstanceType != LinkType.Manual || Application.Item.HasRelItems(ItemKey, "ACTION", true, "WFINSTANCELINKACTION"))
                && (LinkInstanceType != LinkType.Action && CanHandlePartnerWorkflowActivity)
                || string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED_BY"]), Application.User.UserName) == 0
                  ) {
                if (!CanHandlePartnerWorkflowActivity) {
                  drField["READONLY"] = "1";
                  break;
                }
                // Without a main item there is no item type to build the action table key from, so
                // the field keeps its earlier properties.
                if (MainItem == null)
                  break;
                // Example: a main item of type FOLDER gives the table key FOLDERACTION.
                drField["TABLE_KEY"] = MainItem.ItemType + "ACTION";
                drField["MANDATORY"] = "1";
                drField["TABLEVALUES"] = "1";
                drField["MAX_ONE_TABLEVALUE"] = "1";
              }
              else
                drField["READONLY"] = "1";
              break;
            }
            case "BOL6":
            { // INFORM INITIATOR
              // "Inform initiator" is hidden by default and shown only when the status that
              // follows the main item's current TITLE status has InformInitiator set.
              if (string.Compare(ItemProfileKey, "WORKFLOWLINKINSTANCE", ignoreCase: true) == 0) {
                drField["SHOW_IN_FORM"] = "0";

                CaseType oCaseType = null;
                if (MainItem != null && MainItem is IDornenoItemFolder) {
                  oCaseType = ((IDornenoItemFolder)MainItem).CaseType;
                }

                // get statuses for the casetype of the current workflow
                CaseTypeStatus[] arr = this.GetCaseTypeStatuses(oCaseType);
                if (arr != null) {
                  // MainItem is dereferenced here without a null check; if it is null, the
                  // exception is swallowed by the outer catch and the field stays hidden.
                  var sCurrentStatus = DornenoGlobal.ConvertNullAndTrim(MainItem.ItemDataRow["TITLE"]).ToUpper();
                  // get the sequence of the current status from the array
                  var oStatus = arr.Where(s => s.Description.ToUpper().Trim() == sCurrentStatus).FirstOrDefault();

                  if (oStatus != null) {
                    // set oStatus to the next status
                    var oNextStatus = arr.Where(s => s.Sequence == oStatus.Sequence + 1).FirstOrDefault();
                    if (oNextStatus != null && oNextStatus.InformInitiator) {
                      // show "inform initiator" field
                      drField["SHOW_IN_FORM"] = "1";
                    }
                  }
                }
              }
              break;
            }
          }
          // The configured workflow delay field is always read-only on an open instance, whatever
          // the switch above has set for it.
          if (string.Compare(sFieldName, Application.Config.WorkflowDelayField, ignoreCase: true) == 0) {
            drField["READONLY"] = "1";
          }
        }
      }
      catch {
      }
    }

    /// <summary>
    /// Sets the form field properties that are common between _WF and _WP.
    /// </summary>
    internal static void SetCommonFormFieldProperties(DataRow drField, string sFieldName, IDornenoItemDisplayContext DisplayContext)
    {
      switch(sFieldName) {
        case "MARK": {
          drField["TABLE_KEY"] = "ACTSTATUSTBL";
          drField["MAX_ONE_TABLEVALUE"] = "1";
          drField["TABLEVALUES"] = "1";
          drField["SHOW_IN_FORM"] = "1";
          drField["SHOW_IN_LIST"] = "1";

          // MARK is hidden from the list only when the list body belongs to a parent whose key
          // starts with "AB_".
          if (DisplayContext != null && DornenoGlobal.ConvertNullToBool(DisplayContext["ShownInListBody"]) &&
              DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]).StartsWith("AB_")) {
            drField["SHOW_IN_LIST"] = "0";
          }
          break;
        }
        case "TEXT9":
        {
          // DisplayContext is used here without a null check, unlike in the MARK case. A null
          // context throws, and in SetFormFieldProperties that exception is swallowed.
          bool bIsRootCT = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]).StartsWith("AB_");
          if (!bIsRootCT) {
            bIsRootCT = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]).IndexOf("_WP") > -1;
          }
          // The window name is only looked at when no MainItemKey is present; an item window
          // opened without a main item counts as root.
          if (!bIsRootCT && !DisplayContext.Contains("MainItemKey")) {
            bIsRootCT = DornenoGlobal.ConvertNullAndTrim(DisplayContext["WindowName"]).StartsWith("itemwindow");
          }

          if (bIsRootCT) {
            drField["SELFREFERENCE"] = "URL";
            drField["SHOW_IN_FORM"] = "1";
            drField["SHOW_IN_LIST"] = "1";
          }
          else {
            drField["SHOW_IN_FORM"] = "0";
            drField["SHOW_IN_LIST"] = "0";
          }
          break;
        }
      }
    }
    
    /// <summary>
    /// Retrieves whether the item is in a workflow from a partner casetype and the
    /// current user does not have the correct user role linked.
    /// </summary>
    private bool CanHandlePartnerWorkflowActivity
    {
      get
      {
        bool bResult = true;

        try {
          // The result stays true unless shared casetypes exist and the workflow is a partner
          // casetype workflow. True means the user may handle the activity.
          if (Application.Config.SharedCaseTypesPresent && WorkflowInstance != null && WorkflowInstance.Workflow.IsPartnerCasetypeWorkflow) {
            //check if user has linked userole
            string sPartnerRoleName = GetPartnerWorkflowLinkUserRoleName();
            if (sPartnerRoleName.Length > 0) {
              string sInstanceHandler = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[HANDLERFIELD]);
              if (sInstanceHandler.Length == 0) {
                // This getter writes to the row: an empty handler is filled with the partner role
                // name. That happens after sInstanceHandler was read, so on this call the
                // comparison below still sees the empty value and the result stays true.
                ItemDataRow[HANDLERFIELD] = sPartnerRoleName;
              }
              if (string.Compare(sInstanceHandler, sPartnerRoleName, true) == 0) {
                bResult = false;
              }
            }
          }
        }
        catch (Exception e) {
          Trace.WriteLine(e);
        }

        return bResult;
      }
    }

    /// <summary>Starts a linked workflow for this linkinstance.</summary>
    protected bool StartSubWorkflowProcess()
    {
      bool bResult = false;
      string bookKey = string.Empty;
      string workflowKey = string.Empty;

      try {
        GetSubWorkflowAndBookKey(out workflowKey, out bookKey);
        // Both keys must be present; otherwise no item is created and the method returns false.
        if (bookKey.Length > 0 && workflowKey.Length > 0) {
          bResult = CreateNewItemAndStartWorkflow(bookKey, Application.Item.GetItemType2(bookKey), workflowKey, true);
        }
      }
      catch (Exception e) {
        Trace.WriteLine(e);
      }

      return bResult;
    }

    /// <summary>
    /// Creates a new item and starts a workflow based on the dossiercodes.
    /// </summary>
    /// <param name="sBookKey">Item key of book can/should be blank</param>
    /// <param name="sWFKey">Workflow key cannot be blank</param>
    public bool CreateNewItemAndStartWorkflow(string sBookKey, string sWFKey)
    {
      string sBookType = string.Empty;

      // A null or empty book key leaves the type empty; the four-argument overload then creates
      // nothing and returns false.
      if ((sBookKey != null) && (sBookKey.Length > 0))
      {
        sBookType = Application.Item.GetItemType2(sBookKey);
      }

      return CreateNewItemAndStartWorkflow(sBookKey, sBookType, sWFKey);
    }

    /// <summary>
    /// Creates a new item and starts a workflow based on the dossiercodes.
    /// </summary>
    /// <param name="sBookKey">Item key of book can/should be blank</param>
    /// <param name="sWFKey">Workflow key cannot be blank</param>
    public bool CreateNewItemAndStartWorkflow(string sBookKey, string sBookType, string sWFKey)
    {
      return this.CreateNewItemAndStartWorkflow(sBookKey, sBookType, sWFKey, false);
    }

    /// <summary>
    /// Creates a new item and starts a workflow based on the dossiercodes.
    /// </summary>
    /// <param name="sBookKey">Item key of book can/should be blank</param>
    /// <param name="sWFKey">Workflow key cannot be blank</param>
    protected bool CreateNewItemAndStartWorkflow(string sBookKey, string sBookType, string sWFKey, bool bLinkToWFLinkInstance)
    {
      bool bResult = false;
      bool bOldDisableAutomaticWorkflow = Application.Config.DisableAutomaticWorkflow;

      try
      {
        if ((sBookKey != null) && (sBookKey.Length > 0))
        {
          // Automatic workflows are suppressed while the new item is created, so that only the
          // workflow given here gets linked; the setting is restored in the finally block.
          Application.Config.DisableAutomaticWorkflow = true;
          IDornenoItem newItem = this.NewItemFromWFLinkInstance(sBookKey, sBookType);
          // The workflow is linked only when the new item was actually stored and a workflow key
          // was given; otherwise the result stays false.
          if ((newItem != null) && newItem.Exists && (sWFKey != null) && (sWFKey.Length > 0)) {
            newItem.DisplayContext["IsFromCreateNewItemAndStartWorkflow"] = true;
            // An archived workflow key is swapped for its latest version before it is linked.
            sWFKey = Application.WorkFlow.GetLatestWorkflowFromArchived(sWFKey);
            string sWorkflowInstanceKey = newItem.LinkAutomaticWorkflow(sWFKey);

            // The non-short-circuit & evaluates both sides; the effect is the same as && here.
            if ((sWorkflowInstanceKey.Length > 0) & bLinkToWFLinkInstance) {
              // TEXT7 receives a link URI that points to the new item, with the sub-workflow
              // instance's SUBJECT1 as the display text.
              ItemDataRow["TEXT7"] = "dorneno://I=" + newItem.ItemKey + "@display:" + Application.Item.QueryField("SUBJECT1", sWorkflowInstanceKey);

              LinkItemByKey(sWorkflowInstanceKey, "SUBWORKFLOWINSTANCE", false);
              this.HandleSubWorkflowDecision(sWorkflowInstanceKey);
            }

            bResult = sWorkflowInstanceKey.Length > 0;
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
      finally
      {
        Application.Config.DisableAutomaticWorkflow = bOldDisableAutomaticWorkflow;
      }

      return bResult;
    }

    private void HandleSubWorkflowDecision(string sWorkflowInstanceKey)
    {
      try {
        // if action result is a decision
        // get decision
        var decisionLink = this as IDornenoItemDecisionLinkInstance;
        // Only decision links whose decision type is ByLibrary take their result from the
        // sub-workflow's end link. Any other link is left unchanged.
        if (decisionLink != null && sWorkflowInstanceKey.Length > 0) {
          if ((decisionLink != null) && (decisionLink.DecisionType == LinkDecisionType.SubWorkflow)) {
            IDornenoItemEndLinkInstance item = Application.WorkFlow.GetEndLinkInstance(sWorkflowInstanceKey);
            if (item != null) {
              // An empty ResultTableValueKey leaves the decision result empty, but the link is
              // still marked as handled.
              string decisionLibraryItem = item.WorkflowLink.ResultTableValueKey;
              string result = string.Empty; //default result
              if (decisionLibraryItem.Length > 0) {
                // read library TABLECON item key from tablevalue
                result = DornenoGlobal.ConvertNullAndTrim(Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(decisionLibraryItem, Application, "TABLECON").ItemDataRow["TEXT1"]);
              }

              decisionLink.DecisionResult = result;
              decisionLink.ItemDataRow["MARK"] = "Afgehandeld";
            }
          }
        }
      }
      catch (Exception ex) {
        System.Diagnostics.Trace.WriteLine(ex);
      }
    }

    /// <param name="sContainerKey">Book: may be blank!</param>
    /// <param name="sContainerType">BOOK or FOLDER</param>
    public IDornenoItem NewItemFromWFLinkInstance(string sContainerKey, string sContainerType)
    {
      return this.NewItemFromWFLinkInstance(sContainerKey, sContainerType, string.Empty);
    }

    /// <param name="sContainerKey">Book: may be blank!</param>
    /// <param name="sContainerType">BOOK or FOLDER</param>
    /// <param name="sRoleKey">only copy the itemrels belonging to a certain role</param>
    public IDornenoItem NewItemFromWFLinkInstance(string sContainerKey, string sContainerType, string sRoleKey)
    {
      IDornenoItem newItem = null;

      try
      {
        // A null or empty container key returns null without creating anything.
        if ((sContainerKey != null) && (sContainerKey.Length > 0))
        {
          if ((sContainerType == null) || (sContainerType.Length == 0))
          {
            sContainerType = Application.Item.GetItemType2(sContainerKey);
          }

          newItem = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromType(sContainerType);
          newItem.Application = this.Application;
          // Workflow instances are never copied along to the new item; blobs are also skipped when
          // the context asks for SKIPBLOB.
          newItem.RefCopySkipItemTypes = "|WORKFLOWINSTANCE|";
          if (DornenoGlobal.ConvertNullToBool(DisplayContext["SKIPBLOB"]))
          {
            newItem.RefCopySkipItemTypes += "BLOB|";
          }

          // sRoleKey must not be null, because .Length is read before anything else. An empty key
          // or "ALL" copies the relations of every role.
          if ((sRoleKey.Length > 0) && (string.Compare(sRoleKey, "ALL", true) != 0))
          {
            newItem.RefCopySelectedRoleLinkedItems = Application.Item.GetSelectedRoleItems(MainItem.GetRoleDataSet(), sRoleKey, string.Empty);
          }

          if (this is IDornenoItemComputerActionLinkInstance)
          {
            newItem.DisplayContext["FromComputerAction"] = true;
          }

          // If NewItemFrom fails, the uncommitted item is still returned. Callers must check
          // Exists, as CreateNewItemAndStartWorkflow does.
          if (newItem.NewItemFrom(MainItemKey, sContainerKey, sContainerType))
          {
            if ((this.LinkInstanceType == LinkType.Document) && (string.Compare(sContainerType, "DOCUMENT", true) == 0))
            {
              newItem.LinkItemByKey(this.ItemKey, "WORKFLOWLINKINSTANCEDOC1", true, -1L, false, "WORKFLOWLINKINSTANCE");
            }

            bool bLinkInstanceMainItemParent = false;
            // The code first looks for a relation with the new item as parent of the main item. If
            // none exists, it uses the reverse direction and links the main item as parent.
            // Folder-in-folder also makes the main item the parent.
            Dorneno.DornenoItem.DornenoItem.RelTypeInfo relTypeInfo = newItem.GetRelTypeInfo(newItem.ItemKey, MainItem.ItemType);
            if (relTypeInfo.RelTypeKey.Length == 0)
            {
              relTypeInfo = newItem.GetRelTypeInfo(MainItemKey, newItem.ItemType);
              bLinkInstanceMainItemParent = true;
            }
            else if (string.Compare(MainItem.ItemType, "FOLDER", true) == 0 && string.Compare(MainItem.ItemType, newItem.ItemType, true) == 0)
            {
              bLinkInstanceMainItemParent = true;
            }

            // The new item is committed only when some relation type was found; otherwise it is
            // returned uncommitted.
            if (relTypeInfo.RelTypeKey.Length > 0)
            {
              // A DOCCOPY relation is not linked again but still gets committed. For other
              // relation types, the link is added only if the relation does not exist yet in the
              // chosen direction.
              if (string.Compare(relTypeInfo.RelTypeKey, "DOCCOPY", true) != 0)
              {
                if ((bLinkInstanceMainItemParent && !Application.Item.ItemRelExists(MainItemKey, newItem.ItemKey)) || (!bLinkInstanceMainItemParent && !Application.Item.ItemRelExists(newItem.ItemKey, MainItemKey)))
                {
                  newItem.LinkItemByKey(MainItemKey, relTypeInfo.RelTypeKey, bLinkInstanceMainItemParent, MainItem.ItemType);
                }
              }

              newItem.Commit();
            }
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }

      return newItem;
    }

    /// <summary>
    /// This method fill the parameter sWorkflowKey with the workflow key from the linkinstance.
    /// </summary>
    /// <param name="sWorkflowKey">
    /// The workflow key to be set.
    /// </param>
    public void GetSubWorkflowKey(out string sWorkflowKey)
    {
      string _bookKeyToBeIgnored = string.Empty;
      this.GetSubWorkflowAndBookKey(out sWorkflowKey, out _bookKeyToBeIgnored);
    }

    /// <summary>
    /// This method fill the parameter sWorkflowKey with the workflow key from the linkinstance and the sBookKey with the book key from the linkinstance.
    /// </summary>
    /// <param name="sWorkflowKey">
    /// The workflow key to be set.
    /// </param>
    /// <param name="sBookKey">
    /// The book key to be set.
    /// </param>
    public void GetSubWorkflowAndBookKey(out string sWorkflowKey, out string sBookKey)
    {
      sWorkflowKey = string.Empty;
      sBookKey = string.Empty;

      try
      {
        sBookKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT2"]);
        // The workflow key is mapped back to its original from any archived version.
        // CreateNewItemAndStartWorkflow later maps it forward to the latest version.
        sWorkflowKey = Application.WorkFlow.GetOriginalWorkflowFromArchived(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]));
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
    }

    /// <param name="field">DEFAULTVALUE field to copy myself into</param>
    /// <param name="bCopyFrom">perform final copyfrom</param>
    protected override void ProcessDefaultField(DornenoField field, ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom)
    {
      // defaults are overwritten...
      sFieldsNotToBeCopied = "|MARK|DATE1|DATE2|DATE3|PROCESSED|TEXT5|TEXT7|TEXT9|TEXT3|";
      // sParentKey is ignored; ParentItem is passed on instead.
      base.ProcessDefaultField(field, ref sFieldsNotToBeCopied, ParentItem, bCopyFrom);

      // Non-macro COMPANY and SUBJECT1 defaults are overwritten with the main item's current
      // values.
      if (!field.DefaultIsMacro && ("|COMPANY|SUBJECT1|".IndexOf("|" + field.Field + "|") > -1))
      {
        ItemDataRow[field.Field] = Application.Item.QueryField(field.Field, MainItemKey);
      }
    }

    public bool CanHandleActivity(string sUserName)
    {
      DornenoUser dUser = null;

      // The user-name match ignores case; any other name builds a new user object.
      if (string.Compare(sUserName, Application.User.UserName, true) == 0)
      {
        dUser = Application.User;
      }
      else
      {
        dUser = new DornenoUser(Application, sUserName);
      }

      return CanHandleActivity(dUser);
    }

    public bool CanHandleActivity()
    {
      return CanHandleActivity(Application.User);
    }

    /// <summary>
    /// Checks if current user belongs to the correct user role
    /// If not; checks if current user is delegated for this user role!
    /// </summary>
    public bool CanHandleActivity(DornenoUser dUser, bool bAllowDelegated = true)
    {
      try
      {
        // A processed link can still be handled by users who may roll back the workflow.
        if (DornenoGlobal.ConvertNullToBool(ItemDataRow["PROCESSED"]) && !dUser.CanRollbackWorkflow())
          return false;

        // Action links can always be handled; start-workflow links never can.
        if (LinkInstanceType == LinkType.Action)
          return true;

        if (LinkInstanceType == LinkType.Start) {
          return false;
        }

        // first; determine if user is handler or delegated...
        bool bResult = false;

        // set m_iUserIsHandlerOrDelegated!
        bResult = UserIsHandlerOrDelegated(dUser, bAllowDelegated);

        // if not found; see if the current user belongs to the user role that's indicated in parentkey!
        if (!bResult && AssignedToUserRole) {
          // get current user role from ParentKey
          var sParentDisplayContextKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]);
          // With no parent key in the context, the instance's user role key is used, but only when
          // a workflow instance key exists.
          if (sParentDisplayContextKey.Length == 0 && WorkflowInstanceKey.Length > 0) {
            sParentDisplayContextKey = UserRoleKey;
          }
          if (sParentDisplayContextKey.Length > 0 && dUser.LinkedWithUserRole(sParentDisplayContextKey))
            bResult = true;
        }

        // Partner workflow stuff
        if (bResult && Application.Config.SharedCaseTypesPresent && WorkflowInstance != null && WorkflowInstance.Workflow.IsPartnerCasetypeWorkflow) {
          //check if user has linked userole
          bResult = (GetPartnerWorkflowLinkUserRoleName().Length == 0);
        }

        // In decision-making frame mode the link is completed through the decision-making window,
        // so it is never handled here.
        if (bResult && this is IDecisionMakingWFLinkInstance && DornenoGlobal.ConvertNullToBool(DisplayContext["DMActionInFrameMode"])) {
          // In case of decisionmaking the link can be completed via the DM window. So this link activity can't be performed.
          bResult = false;
        }

        return bResult;
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }

      return false;
    }

    /// <summary>
    /// Checks if the specified user is wf handler or delegated user.
    /// m_iUserIsHandlerOrDelegated will be set
    /// </summary>
    /// <param name="dUser">dorneno user object</param>
    public bool UserIsHandlerOrDelegated(DornenoUser dUser, bool bAllowDelegated = true)
    {
      try
      {
        // The result is cached in m_iUserIsHandlerOrDelegated: -1 means not yet computed. It is
        // worked out again for another user or another bAllowDelegated.
        string sUserIsHandlerOrDelegatedFor = dUser.UserName + "|" + bAllowDelegated;
        if (m_iUserIsHandlerOrDelegated < 0 || string.Compare(m_sUserIsHandlerOrDelegatedFor, sUserIsHandlerOrDelegatedFor) != 0) {
          m_sUserIsHandlerOrDelegatedFor = sUserIsHandlerOrDelegatedFor;
          m_iUserIsHandlerOrDelegated = 0;
          string sTempParentKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]);
          // A parent key that ends in "ACTIVE_" plus the user's 18-character key marks the user's
          // own active list, which proves the user is the handler.
          if (sTempParentKey != null && sTempParentKey.EndsWith("ACTIVE_" + dUser.UserKey18)) {
            m_iUserIsHandlerOrDelegated = 1;
          }
          else {
            string sDornenoUserName = dUser.UserName;
            string sDornenoAltUserName = dUser.AlternateUserName;
            string sWFInstanceCreator = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_CREATED_BY"]);

            bool bIsDecisionMakingLinkInstance = this is IDecisionMakingWFLinkInstance;

            // The creator of a manual, non-decision-making link counts as its handler. Creator
            // names are compared case-sensitively here, unlike in CheckHandlerOrDelegate.
            if (!bIsDecisionMakingLinkInstance && ((string.Compare(sWFInstanceCreator, sDornenoUserName) == 0 || (!string.IsNullOrEmpty(sDornenoAltUserName) && string.Compare(sWFInstanceCreator, sDornenoAltUserName) == 0)) && IsManual))
              // auto mode norml link; user did start workflow; user is by def. handler of first link
              m_iUserIsHandlerOrDelegated = 1;
            else {
              if (dUser.IsAdminUser(false)) {
                m_iUserIsHandlerOrDelegated = 1;
              }
              else {
                // Both the users and the user roles linked directly to this link instance are
                // read; deleted relations and deleted items are excluded.
                string sql = "SELECT B.ITEM_KEY, B.ITEMTYPE_KEY, B.TEXT2, B.TEXT7 FROM ITEMREL A, ITEM B WHERE A.PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND A.CHILD_TYPE IN('USRINFO','USRROLE') AND A.ITEMREL_DELETED IS NULL AND B.ITEM_KEY=A.CHILD_KEY AND B.ITEM_DELETED IS NULL";
                DataSet dataSet = new DataSet();
                Application.DataConn.SqlQuery(sql, dataSet, "ITEM", Dorneno.DornenoApp.Db.Index.ITEM_ON_ITEMKEY, "A");
                if (dataSet.Tables[0].Rows.Count > 0) {
                  foreach (DataRow row in dataSet.Tables[0].Rows) {
                    switch (DornenoGlobal.ConvertNullAndTrim(row["ITEMTYPE_KEY"])) {
                      case "USRINFO":
                        {
                          string linkedUserName = DornenoGlobal.ConvertNullAndTrim(row["TEXT7"]);

                          // TEXT2 holds the linked user's delegates separated by semicolons; the
                          // delegate lookup is case-sensitive.
                          string[] delegates = DornenoGlobal.ConvertNullAndTrim(row["TEXT2"]).Split(';');
                          if (CheckHandlerOrDelegate(sDornenoUserName, linkedUserName, bAllowDelegated, delegates) ||
                              CheckHandlerOrDelegate(sDornenoAltUserName, linkedUserName, bAllowDelegated, delegates)) {
                            m_iUserIsHandlerOrDelegated = 1;
                          }
                          break;
                        }
                      case "USRROLE":
                        {
                          var userRoleKey = DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"]);

                          if (dUser.LinkedWithUserRole(userRoleKey) || (bAllowDelegated && dUser.IsDelegateForUserRole(userRoleKey)))
                          {
                            m_iUserIsHandlerOrDelegated = 1;
                          }
                          break;
                        }
                    }

                    // The loop stops at the first user or role that matches.
                    if (m_iUserIsHandlerOrDelegated == 1) {
                      // user found; quit loop
                      break;
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception e) {
        Trace.WriteLine(e);
      }

      return m_iUserIsHandlerOrDelegated > 0;
    }

    private static bool CheckHandlerOrDelegate(string sUserName, string sLinkedUserName, bool bAllowDelegated, string[] asDelegatesForLinkedUser)
    {
      // An empty user name never matches, so a missing alternate name cannot match an empty linked
      // user.
      return !string.IsNullOrEmpty(sUserName) && (string.Compare(sUserName, sLinkedUserName, true) == 0 ||
             bAllowDelegated && Array.IndexOf(asDelegatesForLinkedUser, sUserName) >= 0);
    }

    /// <summary>
    /// Returns whether authentication is required
    /// </summary>
    public bool IsAuthenticationRequired
    {
      get
      {
        if (ItemDataRow != null && ItemDataRow.Table.Columns.Contains("TEXT7")) {
          string sCurrentActionName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);
          if (sCurrentActionName.Length > 0) {
            string[] arr  = Application.Item.GetActionInfo(sCurrentActionName, MainItem.ItemType).Split('|');
            // The authentication flag is the ninth pipe-separated element of the action info;
            // shorter info strings give false.
            if (arr.Length > 8)
              return DornenoGlobal.ConvertNullToBool(arr[8]);
          }
        }

        return false;
      }
    }

    private void RemoveFromPendingItemsBook(string sItemKey, string sBookType)
    {
      string sql  = string.Empty;
      DataSet dataset = new DataSet();

      try
      {
        sql = "SELECT PARENT_KEY, ITEMREL_KEY, SEQUENCE FROM ITEMREL WHERE CHILD_KEY=" +  Application.DataConn.SqlEncode(sItemKey);
        // Only relations under "AB_" containers of the given book type are removed. Example: type
        // FOLDER matches parent keys starting with AB_FOLDER.
        sql = sql + " AND PARENT_TYPE='CONTAINER' AND PARENT_KEY LIKE " + Application.DataConn.SqlEncode("AB_" + sBookType + "%") + " AND ITEMREL_DELETED IS NULL";
        Application.DataConn.SqlQuery(sql,dataset, "BOOKS",Dorneno.DornenoApp.Db.Index.ITEM_ON_ITEM);
        if ((dataset != null) && (dataset.Tables.Count > 0) && (dataset.Tables[0].Rows.Count > 0)) {
          foreach(DataRow dtRow in dataset.Tables[0].Rows) {
            Application.DataConn.SqlExec("DELETE FROM ITEMREL WHERE ITEMREL_KEY=" + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dtRow["ITEMREL_KEY"])), Dorneno.DornenoApp.Db.Index.ITEM);
            // The lock counter and the cached pending count of each book are adjusted per deleted
            // relation to keep them in step.
            Application.Lock.DecrementLockValue(DornenoGlobal.ConvertNullAndTrim(dtRow["PARENT_KEY"]), "WORKFLOWLINKINSTANCE", string.Empty, DornenoGlobal.ConvertNullToInt64(dtRow["SEQUENCE"]));
            if (Application.Cache.ExpiringCache != null) {
              Application.Cache.ExpiringCache.Remove("PENDINGITEMCOUNT_" + DornenoGlobal.ConvertNullAndTrim(dtRow["PARENT_KEY"]));
            }
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
    }

    private void UpdateHandledStatus()
    {
      bool bProcessedIsYes = false;

      // when remarks are changed; then the action has been performed...
      string sRemark = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5", DataRowVersion.Current]);
      // A changed, non-empty remark on a manual activity that is not a checklist counts as
      // handling it.
      if ((this.LinkInstanceType == LinkType.Manual) &&
          (string.Compare(this.ItemType2, "CHECKLIST") != 0) &&
          sRemark.Length > 0 &&
          string.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT5", DataRowVersion.Original]), sRemark) != 0) {
        bProcessedIsYes = true;
      }

      // 2010-06-15: the workflow "next-handler" may have finished the activity without changing the "remarks" field
      // let's check for changes of the handled field
      if ( DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["DATE2", DataRowVersion.Original]).Length == 0 && DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["DATE2", DataRowVersion.Current]).Length != 0 ) {
        bProcessedIsYes = true;
      }

      if (bProcessedIsYes)
        this.ItemDataRow["MARK"] = "Afgehandeld";
    }

    /// <summary>
    /// Update workflow action
    /// Invokes EvaluateMacros if the profile of the action is different than before the action change
    /// </summary>
    private void UpdateActionData()
    {
      // get action name
      string sCurrentActionName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Current]);
      string sOldActionName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Original]);

      // The action data is refreshed when the action name changes, or while no due date is set.
      if (string.Compare(sOldActionName, sCurrentActionName) != 0 || DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE3"]).Length == 0) {
        // find action key
        string sActionKey = Application.WorkFlow.GetActionCodeKeyFromName(sCurrentActionName, MainItem.ItemType);

        // check for authentication required when executing this action
        ItemDataRow["BOL7"] = (Application.WorkFlow.IsAuthenticationRequiredForAction(sActionKey) ? "1" : "0");

        // if manual; update date1 "in behandeling"
        if (IsManual && DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE1"]).Length == 0)
          ItemDataRow["DATE1"] = DateTime.Now;

        // update due date
        if (ItemFieldChanged("TEXT7") && !ItemFieldChanged("DATE3") || DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE3"]).Length == 0) {
          UpdateDueDate(sActionKey);
        }

        // execute macros if (when the profile of the action has changed)
        string sNewActionProfileKey = Application.WorkFlow.GetProfileFromActionCodeKey(sActionKey);
        // Macros run when the profiles of the new and the old action differ.
        string sOldActionProfileKey = Application.WorkFlow.GetProfileFromActionName(sOldActionName, MainItem.ItemType);
        if (string.Compare(sNewActionProfileKey, sOldActionProfileKey) != 0) {
          this.EvaluateMacros();
        }

        // remove existing link to action
        if (!DornenoGlobal.ConvertNullToBool(DisplayContext["NewItem"])) {
          Application.DataConn.SqlExec("DELETE FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='ACTION'");
        }

        LinkItemByKey(sActionKey, "WFINSTANCELINKACTION", false);
      }
    }

    /// <summary>
    /// Update due date fields
    /// </summary>
    private void UpdateDueDateData()
    {
      DateTime dtCurrentDueDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE3", DataRowVersion.Current]);
      DateTime dtOldDueDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE3", DataRowVersion.Original]);

      // check for warned/expired flag when duedate is extended
      if (dtCurrentDueDate > dtOldDueDate) {
        ItemDataRow["BOL9"] = DBNull.Value; // old warned flag
        ItemDataRow["BOL10"] = DBNull.Value; // old expired flag
      }
    }
  }
}
