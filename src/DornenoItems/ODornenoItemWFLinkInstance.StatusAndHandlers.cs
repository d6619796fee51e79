/*
 * Extends the workflow link instance with status-list building, handler resolution and
 * notification, deletion cleanup, rollback checks and handler-change permission checks. Status
 * texts come first from a case type found through ZtcCommon or the main folder item, where a
 * versioned status table read from table values and cached per workflow title takes precedence
 * over the case type's own statuses. Only when no status array is found does it fall back to the
 * form's status field and the link's status-table value. Handler-related properties cache their
 * results in instance fields, and UserRoleKey writes back to the ITEMPROFILE_KEY2 column. Most
 * members catch exceptions, write them to Trace and return a neutral default; DeleteItem rethrows.
 */
namespace Dorneno.DornenoItems
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.Diagnostics;
  using System.Xml;

  using Dorneno.DornenoApp;
  using static Dorneno.DornenoApp.WorkFlow;
  using Index = Dorneno.DornenoApp.Db.Index;

  using Dorneno.DornenoDoc;
  using Dorneno.DornenoDoc.Ztc;

  using Dorneno.DornenoItem;


  public abstract partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItem, IDornenoItemWFLinkInstance
  {
    #region Fields

    /// <summary>
    /// Integer value of LinkType.ComputerAction, compared with the parsed NUM1 field of child links
    /// in GetComputerActionKey to pick out the computer-action link.
    /// </summary>
    private const int ACTIONTYPE_COMPUTERACTION = (int)LinkType.ComputerAction;

    #endregion

    /// <summary>
    /// Builds a de-duplicated list of non-empty status texts. The case type comes from ZTC info, or
    /// else from the main item when it is a folder. If GetCaseTypeStatuses yields an array, its
    /// descriptions are used in order and the out flag is true. Otherwise the main item's current
    /// status field value and the text of the link's status-table value are added. On an exception
    /// the entries collected so far are returned.
    /// </summary>
    public List<string> GetStatusList(out bool bStatusDefinedByZtc)
    {
      bStatusDefinedByZtc = false;

      List<string> lstStatusses = new List<string>();

      try
      {
        if (this != null && MainItem != null)
        {
          CaseType caseType = null;
          
          var ctZtcInfo = ZtcCommon.GetZtcCaseTypeInfo(this);
          if (ctZtcInfo != null && ctZtcInfo.CaseType != null)
          {
            caseType = ctZtcInfo.CaseType;
          }
       
          // Falls back to the folder's case type only when ZTC info gave none; a main item that is
          // not a folder leaves caseType null, and GetCaseTypeStatuses then returns null.
          if (caseType == null && MainItem != null)
          {
            if (MainItem is IDornenoItemFolder)
            {
              caseType = (MainItem as IDornenoItemFolder).CaseType;
            }
          }

          CaseTypeStatus[] aStatusTable = GetCaseTypeStatuses(caseType);

          // Any non-null array, even an empty one, sets the flag and so suppresses the form-based
          // fallback below.
          if (aStatusTable != null)
          {
            bStatusDefinedByZtc = true;

            foreach (CaseTypeStatus cfsStatus in aStatusTable)
            {
              AddStringToList(lstStatusses, cfsStatus.Description);
            }
          }

          // Check form status
          if (!bStatusDefinedByZtc)
          {
            DornenoField dfStatusTableField = StatusTableField;

            // With no status table field the empty string means nothing is added from the form.
            string sFormStatus = dfStatusTableField != null ? MainItem.ItemDataRow[dfStatusTableField.Field].ConvertNullAndTrim() : string.Empty;

            if (sFormStatus.Length > 0)
              AddStringToList(lstStatusses, sFormStatus);
          
            if (WorkflowLink != null && WorkflowLink.StatusTableValueKey.Length > 0)
            {
              // Loads the status-table value item as TABLECON; its TEXT1 column holds the status
              // text.
              IDornenoItem idiStatusTableValue = DornenoItem.GetIDornenoItemFromKey(WorkflowLink.StatusTableValueKey, Application, "TABLECON");

              if (idiStatusTableValue != null)
              {
                string sStatusText = idiStatusTableValue.ItemDataRow["TEXT1"].ConvertNullAndTrim();

                if (sStatusText.Length > 0)
                  AddStringToList(lstStatusses, sStatusText);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.Write(ex);
      }

      return lstStatusses;
    }

    /// <summary>
    /// Returns true with statuses when the workflow's TITLE is the key of a TABLE item whose title
    /// marks it as versioned. Results are cached in the expiring cache per workflow title, and an
    /// empty array is stored as a negative marker so a non-versioned table is not looked up again.
    /// Manual link instances, an empty workflow title and exceptions return false with a null
    /// array.
    /// </summary>
    private bool GetVersionedZtcStatusTable(out CaseTypeStatus[] aStatuses)
    {
      try
      {
        // The out parameter is set before any early return, as C# requires for every exit path.
        aStatuses = null;

        if (this.IsManual)
        {
          return false;
        }

        var currentWorkflowId = ((DornenoItem)this.WorkflowLink.Workflow).ItemDataRow["TITLE"].ConvertNullAndTrim();
        if (!string.IsNullOrEmpty(currentWorkflowId))
        {
          var cacheKey = "VERSTATUSES." + currentWorkflowId;
          // A cached non-empty array is returned directly; a cached empty array is the negative
          // marker and maps to false with null.
          aStatuses = Application.Cache.ExpiringCache[cacheKey] as CaseTypeStatus[];
          if (aStatuses != null)
          {
            if (aStatuses.Length == 0)
            {
              aStatuses = null;
              return false;
            }

            return true;
          }

          IDornenoItemTable caseTypeData = DornenoItem.GetIDornenoItemFromKey(currentWorkflowId, Application, "TABLE") as IDornenoItemTable;
          if (this.IsVersionedStatusTable(caseTypeData))
          {
            // Sorts the rows by IT_SEQUENCE and adds the BOL2, DEPARTMENT, URL and SURNAME
            // columns, which are mapped onto the CaseTypeStatus fields below.
            caseTypeData.DisplayContext["TableValuesOrder"] = "IT_SEQUENCE";
            caseTypeData.DisplayContext["ExtraFields"] = "BOL2,DEPARTMENT,URL,SURNAME";
            DataSet ds = caseTypeData.GetTableValuesWithKey(caseTypeData.ItemKey);
            if (ds.Tables.Count > 0)
            {
              var statuses = new List<CaseTypeStatus>();
              // Counts only rows with a non-empty TEXT1, so skipped rows leave no gaps: titles
              // "A", "", "B" give sequences 0 and 1.
              int sequence = 0;
              foreach (DataRow row in ds.Tables[0].Rows)
              {
                var title = row["TEXT1"].ConvertNullAndTrim();
                if (!string.IsNullOrEmpty(title))
                {
                  var status = new CaseTypeStatus
                  {
                    StatusId = row["ITEM_KEY"].ConvertNullAndTrim(),
                    Description = title,
                    Sequence = sequence,
                    InformInitiator = row["BOL2"].ConvertNullToBool(),
                    HandlingRoleId = row["DEPARTMENT"].ConvertNullAndTrim(),
                    HandleAction = row["URL"].ConvertNullAndTrim(),
                    RejectionTo = row["SURNAME"].ConvertNullAndTrim(),
                  };

                  statuses.Add(status);
                  sequence++;
                }
              }

              // Caching happens only when the query returned at least one table; a result with no
              // tables caches nothing and falls through to false, so the lookup repeats on the
              // next call.
              aStatuses = statuses.ToArray();
              Application.Cache.ExpiringCache[cacheKey] = aStatuses;
              return true;
            }
          }
          else
          {
            // Stores the negative marker for a table whose title is not versioned.
            Application.Cache.ExpiringCache[cacheKey] = new CaseTypeStatus[0];
          }
        }
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }

      aStatuses = null;
      return false;
    }

    /// <summary>
    /// The text after the last dash must contain " V" past its first character and end in a digit.
    /// "Intake-Status V2" gives "Status V2" with " V" at index 6 and a final '2', so true. "Intake-
    /// V2" gives " V2" with " V" at index 0, so false. A title without a dash, or with its last
    /// dash at index 0, is false.
    /// </summary>
    private bool IsVersionedStatusTable(IDornenoItemTable dit)
    {
      var title = dit.ItemDataRow["TEXT1"].ConvertNullAndTrim();

      var lastDashIndex = title.LastIndexOf('-');
      if (lastDashIndex > 0)
      {
        var versionText = title.Substring(lastDashIndex + 1);
        return versionText.LastIndexOf(" V") > 0 && char.IsDigit(versionText[versionText.Length - 1]);
      }

      return false;
    }

    /// <summary>
    /// Returns null for a null case type. Otherwise the versioned table wins; without one, the case
    /// type's own status collection is used, and the result is null when that collection is null.
    /// </summary>
    public CaseTypeStatus[] GetCaseTypeStatuses(CaseType ctCaseType)
    {
      try
      {
        if (ctCaseType != null)
        {
          CaseTypeStatus[] aStatuses = null;

          if (!GetVersionedZtcStatusTable(out aStatuses))
          {
            if (ctCaseType.CaseTypeStatusses != null)
            {
              aStatuses = ctCaseType.CaseTypeStatusses.Statusses;
            }
          }

          return aStatuses;
        }
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }

      return null;
    }

    /// <summary>
    /// Only an instance whose runtime type implements IDornenoItemDecisionLinkInstance asks its
    /// workflow link to restore decision table values; every other instance and any exception
    /// return false.
    /// </summary>
    public bool CorrectEmptyDecisionTable()
    {
      try
      {
        if (typeof(IDornenoItemDecisionLinkInstance).IsAssignableFrom(GetType()))
        {
          return WorkflowLink.RestoreDecisionTableValues();
        }
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }
      return false;
    }

    /// <summary>
    /// Adds the trimmed value only when it is non-empty and not already present. Contains uses
    /// ordinal equality, so "Open" and "open" are both kept.
    /// </summary>
    private void AddStringToList(List<string> lstStatusList, string sStatus)
    {
      try
      {
        sStatus = DornenoGlobal.ConvertNullAndTrim(sStatus);
        if (!lstStatusList.Contains(sStatus) && sStatus.Length > 0)
          lstStatusList.Add(sStatus);
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }
    }

    /// <summary>
    /// For each current sublink row, loads the child link from the expiring cache, reads that
    /// child's sublinks and returns the first computer-action key found, or the empty string when
    /// there is none. There is no try block here, so failures propagate to the caller.
    /// </summary>
    private string GetComputeractionKeyWhenLastStatusIsChecklist(DataSet dsCurrentSubLinks)
    {
      string sComputerActionKey = string.Empty;

      foreach (DataRow dr in dsCurrentSubLinks.Tables[0].Rows)
      {
        DataSet dsChildSubLinks = ((IDornenoItemWFLink)DornenoItem.GetIDornenoItemFromExpiringCache(dr["CHILD_KEY"].ConvertNullAndTrim(), Application, null)).GetSubLinks();

        sComputerActionKey = GetComputerActionKey(dsChildSubLinks);
        if (!string.IsNullOrEmpty(sComputerActionKey))
        {
          break;
        }
      }
      return sComputerActionKey;
    }

    /// <summary>
    /// Gets the computer actionkey from a dataset with sublinks
    /// </summary>
    /// <param name="dsSubLink"></param>
    /// <returns></returns>
    private string GetComputerActionKey(DataSet dsSubLink)
    {
      string sActionTypeInfo = string.Empty;
      string sComputerActionKey = string.Empty;
      int iActionType = 0;
      // Each child's NUM1 field is queried and parsed as an int. A value that is not an integer
      // throws in Convert.ToInt32, which is traced and ends the scan with the key still empty.
      try
      {
        if (dsSubLink != null && dsSubLink.Tables != null)
        {
          foreach (DataRow drChildLink in dsSubLink.Tables[0].Rows)
          {
            sActionTypeInfo = Application.Item.QueryField("NUM1", drChildLink["CHILD_KEY"].ConvertNullAndTrim());
            if (!string.IsNullOrEmpty(sActionTypeInfo))
            {
              iActionType = Convert.ToInt32(sActionTypeInfo);
            }
            if (ACTIONTYPE_COMPUTERACTION == iActionType)
            {
              sComputerActionKey = drChildLink["CHILD_KEY"].ConvertNullAndTrim();
              break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
      return sComputerActionKey;
    }

    /// <summary>
    /// Returns the status at iIndex as the previous status. When a later entry exists, it becomes
    /// the out current status and is stored in DisplayContext["CurrentStatus"]. For
    /// ["Open","Busy","Done"], index 1 returns "Busy" with current "Done", and index 2 returns
    /// "Done" with an empty current. An out-of-range index is traced and returns the empty string.
    /// </summary>
    private string SetCurrentStatus(int iIndex, IDornenoItemWFLinkInstance diHandledItem, out string sCurrentStatus)
    {
      sCurrentStatus = string.Empty;
      string sPreviousStatus = string.Empty;

      try
      {
        sPreviousStatus = StatusList[iIndex];
        if (iIndex < StatusList.Count - 1)
        {
          sCurrentStatus = StatusList[iIndex + 1];
          DisplayContext["CurrentStatus"] = sCurrentStatus;
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
      return sPreviousStatus;
    }

    /// <summary>
    /// The link's TITLE is the key of a status item. That item's TEXT1 is matched against
    /// StatusList after lowercasing both sides, and the first matching index is returned. No match
    /// or an exception gives -1.
    /// </summary>
    private int GetStatusIndexFromStatusTable(IDornenoItemWFLink diWFLink)
    {
      string sStatus = string.Empty;

      try
      {
        string sStatusKey = diWFLink.ItemDataRow["TITLE"].ConvertNullAndTrim();
        sStatus = Application.Item.QueryField("TEXT1", sStatusKey);
        return StatusList.FindIndex(s => (s.ToLower() == sStatus.ToLower().Trim()));
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }

      return -1;
    }


    /// <summary>
    /// Uses the normal permission check, with no exception for a first activity.
    /// </summary>
    protected virtual bool RollbackIsPossible(string sWFLKeyBeingRollbacked)
    {
      return RollbackIsPossible(sWFLKeyBeingRollbacked, false);
    }

    /// <summary>
    /// Without the flag, the user's CanRollbackWorkflow permission decides. With the flag, the
    /// permission check is skipped. If the key is non-empty, the result becomes true only when the
    /// key occurs in this item's workflow path. With the flag set and an empty key the result stays
    /// false; without the flag and with an empty key, the permission result is returned.
    /// </summary>
    protected virtual bool RollbackIsPossible(string sWFLKeyBeingRollbacked, bool bRollbackIsPossibleForFirstActivity)
    {
      bool bResult = false;

      try
      {
        if (!bRollbackIsPossibleForFirstActivity)
        {
          bResult = Application.User.CanRollbackWorkflow(this);
        }

        if (bResult | bRollbackIsPossibleForFirstActivity)
        {
          if (sWFLKeyBeingRollbacked.Length > 0)
          {
            bResult = false;
            // Matching is a plain substring search in the path string returned by GetPath.
            if (Application.WorkFlow.GetPath(ItemKey).IndexOf(sWFLKeyBeingRollbacked) >= 0)
            {
              bResult = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
      return bResult;
    }

    /// <summary>
    /// Copies macro values from the main item into this link instance through a new DornenoMacro;
    /// failures are traced and not rethrown.
    /// </summary>
    internal void EvaluateMacros()
    {
      try
      {
        DornenoMacro dmMacroProcessor = new DornenoMacro(Application);
        dmMacroProcessor.CopyMacroValues(MainItem, this);
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
    }

    /// <summary>
    /// Parent key, manual flag and a single timestamp are read before the base delete. The same
    /// timestamp is passed to both the delete and the action-book lock update. For an active
    /// instance with a handler, the cached pending-item count for that handler is removed. The
    /// parent workflow instance is unlinked when no link instances remain, and notifications for
    /// this item are deleted last. Exceptions are traced and rethrown.
    /// </summary>
    public override void DeleteItem()
    {
      try
      {
        string sParentKey = ParentItem;
        bool bIsManual = IsManual;
        DateTime dTSOfDelete = DateTime.Now;

        if (LinkTypeCanHaveActionHandler(LinkInstanceType))
        {
          // MARK is translated through TranslateActivityStatus and compared case-insensitively
          // with "Actief".
          if (string.Compare("Actief", Application.Item.TranslateActivityStatus(ItemDataRow["MARK"].ConvertNullAndTrim()), true) == 0)
          {
            string sActionHandlerKey = ActionHandlerKey18;
            if (sActionHandlerKey.Length > 0 && Application.Cache.ExpiringCache != null)
            {
              Application.Cache.ExpiringCache.Remove("PENDINGITEMCOUNT_AB_ACTIVE_" + sActionHandlerKey);
            }
          }
        }
        base.DeleteItem(dTSOfDelete);
        Application.Lock.UpdateActionBookLockOnDelete(Application.DataConn.SqlEncode(ItemKey), ItemType, dTSOfDelete);

        // A manual instance unlinks its parent only when HasChildren reports no WFINSTANCELINK
        // link instances left. A non-manual one instead checks for a count of exactly one.
        if (bIsManual)
        {
          IDornenoItemWFInstance idWFInstance = (IDornenoItemWFInstance)DornenoItem.GetIDornenoItemFromKey(sParentKey, Application, "WORKFLOWINSTANCE");
          if (!idWFInstance.HasChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK"))
          {
            idWFInstance.UnlinkFromItem();
          }
        }
        else
        {
          if (WorkflowInstance != null && WorkflowInstance.CountChildren("WORKFLOWLINKINSTANCE", "WFINSTANCELINK") == 1)
          {
            WorkflowInstance.UnlinkFromItem(); // Workflowinstance has one child link, which is removed, so we remove the wfi also
          }
        }

        // The item key is SQL-encoded before it is concatenated into the delete statement.
        string sSql = "DELETE FROM NOTIFICATIONS WHERE ITEMKEY=" + Application.DataConn.SqlEncode(ItemKey);
        Application.DataConn.SqlExec(sSql, Index.NOTIFICATIONS);
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
        throw;
      }
    }

    /// <summary>
    /// Empty unless the link type can have an action handler and the instance is not processed.
    /// With a user role key, the key comes from the role name; otherwise it comes from the handler
    /// field through the user's full name and user name.
    /// </summary>
    private string ActionHandlerKey18
    {
      get
      {
        string sActionHandlerKey = string.Empty;
        if (LinkTypeCanHaveActionHandler(LinkInstanceType) && !IsProcessed)
        {
          if (UserRoleKey.Length > 0)
          {
            // Haal 18 karakter key op van UserRole
            sActionHandlerKey = Application.UserRole.ToUserRoleKey18(UserRoleName);
          }
          else
          {
            // Haal volledige naam uit het formulierveld
            // Haal de username uit de volledige naam
            // Haal 18 karakter key dan op uit de username
            sActionHandlerKey = Dorneno.DornenoDoc.DornenoUser.ToUserKey18(Application.User.UserNameFromItemKey(Application.User.ItemKeyFromFullName(ItemDataRow[HANDLERFIELD].ConvertNullAndTrim())));
          }
        }
        return sActionHandlerKey;
      }
    }

    /// <summary>
    /// Looks up the action code for this link; an empty code or an exception yields false,
    /// otherwise the workflow decides for that code.
    /// </summary>
    public bool HandleAfterSigning
    {
      get
      {
        bool bRetval = false;
        try
        {
          string sActionCode = Application.WorkFlow.GetActionCodeForLink(ItemKey);
          if (sActionCode.Length > 0)
          {
            bRetval = Application.WorkFlow.HandleAfterSigning(sActionCode);
          }
        }
        catch (Exception ex)
        {
          Trace.WriteLine(ex);
        }
        return bRetval;
      }
    }

    /// <summary>
    /// Use by signer item to pass Full Name of signer
    /// </summary>
    private string SignerUserName
    {
      get { return m_sSignerUserName; }
      set { m_sSignerUserName = value; }
    }

    /// <summary>
    /// Handles workflow instance signing event
    /// </summary>
    public void HandleWFLinkInstanceAfterSigning(string sHandler)
    {
      try
      {
        // Acts only when MARK does not translate to "Afgehandeld". Manual links also need a
        // non-empty TEXT5, and HandleAfterSigning must hold.
        string sStatus = ItemDataRow["MARK"].ConvertNullAndTrim();
        if (string.Compare("Afgehandeld", Application.WorkFlow.TranslateStatus(sStatus), true) != 0)
        {
          if (LinkInstanceType != LinkType.Manual || ItemDataRow["TEXT5"].ConvertNullAndTrim().Length != 0)
          {
            if (HandleAfterSigning)
            {
              // The signer name is kept only when the handler field is still empty and a handler
              // was passed; the row is then updated for handling and committed.
              if (ItemDataRow[HANDLERFIELD].ConvertNullAndTrim().Length == 0 && sHandler.Length > 0)
                SignerUserName = sHandler;
              UpdateItemDataRowForHandling();

              Commit();
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
    }

    public bool SkipMainItemMacroUpdate
    {
      get { return m_bSkipMainItemMacroUpdate; }
      set { m_bSkipMainItemMacroUpdate = value; }
    }

    public string CalculatedHandlerKey
    {
      get { return m_sCalculatedHandlerKey; }
      set { m_sCalculatedHandlerKey = value; }
    }

    /// <summary>
    /// For links that use the everyone distribution, finds the parent of this instance's
    /// WFLINKINSTDISTEVERYONE relation, or uses this instance when there is none. It collects that
    /// parent and all its related children into a pipe-separated path. The result is false as soon
    /// as one of them has a MARK that does not translate to "Afgehandeld". Links without that
    /// distribution, exceptions and empty ITEM results give true.
    /// </summary>
    public bool EveryoneLinkInstancesHandled(out string sEveryoneLinkInstsPath)
    {
      bool bIsHandled = true;
      sEveryoneLinkInstsPath = string.Empty;

      try
      {
        if (WorkflowLink != null && WorkflowLink.UsesDistAlgoEveryone)
        {
          string sRelation = string.Empty;
          DataSet ds = new DataSet("WFLINKINSTANCES");
          string sPath = string.Empty;
          string sSql = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY='%1' AND PARENT_TYPE='WORKFLOWLINKINSTANCE' AND RELTYPE_KEY='WFLINKINSTDISTEVERYONE' AND ITEMREL_DELETED IS NULL";

          // search for sister linkinstance
          sSql = sSql.Replace("%1", ItemKey.Replace("'", "''"));
          sRelation = Application.DataConn.SqlFirstString(sSql, Index.ITEMREL_CHILD);
          // With no parent relation, this instance is itself the head of the group.
          if (sRelation.Length == 0)
          {
            sRelation = ItemKey;
          }

          // get all sister-linkinstances from relation
          sSql = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY='%1' AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND RELTYPE_KEY='WFLINKINSTDISTEVERYONE' AND ITEMREL_DELETED IS NULL";
          sSql = sSql.Replace("%1", sRelation.Replace("'", "''"));
          Application.DataConn.SqlQuery(sSql, ds, "WFLINKINSTANCES", Index.ItemRel);

          if (ds != null && ds.Tables.Count > 0 && ds.Tables["WFLINKINSTANCES"].Rows.Count > 0)
          {
            sPath = ds.GetStringFromDataSet("CHILD_KEY");
          }

          // Add the parent
          DornenoGlobal.AddStringToList(ref sPath, sRelation, "|");

          if (sPath.Length > 0)
          {
            sEveryoneLinkInstsPath = sPath;
            // fetch mark-field of all sister-linkinstances
            ds = new DataSet("ITEMS");
            // Turns the pipe list into a quoted IN list after doubling quotes: "K1|K2" becomes IN
            // ('K1','K2').
            sSql = "SELECT MARK FROM ITEM WHERE ITEM_KEY IN ('" + sPath.Replace("'", "''").Replace("|", "','") + "')";
            Application.DataConn.SqlQuery(sSql, ds, "ITEM", Index.ITEM);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
              for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
              {
                string sMark = ds.Tables[0].Rows[i]["MARK"].ConvertNullAndTrim();
                if (string.Compare("Afgehandeld", Application.WorkFlow.TranslateStatus(sMark), true) != 0)
                {
                  bIsHandled = false;
                  break;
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
      return bIsHandled;
    }

    /// <summary>
    /// When ActionHandler equals UserRoleName, ignoring case, returns the role key. Otherwise it
    /// returns the user key for that full name, then the role key, or else the empty string.
    /// </summary>
    public string ActionHandlerKey
    {
      get
      {
        if (LinkTypeCanHaveActionHandler(LinkInstanceType))
        {
          string sActionHandler = ActionHandler;

          if (sActionHandler.Length > 0)
          {
            if (string.Compare(sActionHandler, UserRoleName, true) == 0)
              return UserRoleKey;
            else
            {
              string sUserKey = GetUserItemKeyFromHandlerFullName(sActionHandler, false);
              if (!string.IsNullOrEmpty(sUserKey))
              {
                return sUserKey;
              }
              if (!string.IsNullOrEmpty(UserRoleKey))
              {
                return UserRoleKey;
              }
            }
          }
        }

        return string.Empty;
      }
    }

    public WFActionHandlerType ActionHandlerType
    {
      get
      {
        WFActionHandlerType wfaType = WFActionHandlerType.None;

        if (LinkTypeCanHaveActionHandler(LinkInstanceType))
        {
          string sActionHandler = ActionHandler;

          if (sActionHandler.Length > 0)
          {
            // This comparison is case-sensitive, unlike the one in ActionHandlerKey, so a handler
            // that differs from the role name only in case is reported as User.
            wfaType = string.Compare(sActionHandler, UserRoleName) == 0 ? WFActionHandlerType.UserRole : WFActionHandlerType.User;
          }
        }
        return wfaType;
      }
    }

    /// <summary>
    /// Loaded once from ITEMPROFILE_KEY2. When that is empty, CalculateHandlingUserRoleKey supplies
    /// the key through the setter, which writes it back to the row. The value stays null while
    /// ItemDataRow is null. After the first read the field is non-null, so the calculation is not
    /// repeated.
    /// </summary>
    public string UserRoleKey
    {
      get
      {
        if (m_sUserRoleKey == null && ItemDataRow != null)
        {
          m_sUserRoleKey = ItemDataRow["ITEMPROFILE_KEY2"].ConvertNullAndTrim();
          if (m_sUserRoleKey.Length == 0)
          {
            UserRoleKey = CalculateHandlingUserRoleKey();
          }
        }
        return m_sUserRoleKey;
      }
      set
      {
        // Writes the row only when the value changes, so reassigning the same key leaves the row
        // unmodified.
        if (String.Compare(m_sUserRoleKey, value) != 0)
        {
          m_sUserRoleKey = value;
          if (ItemDataRow != null)
          {
            ItemDataRow["ITEMPROFILE_KEY2"] = m_sUserRoleKey;
          }
        }
      }
    }

    /// <summary>
    /// Resolved once from the role key; without a key it comes from the partner-link lookup. An
    /// empty result is cached as well.
    /// </summary>
    public string UserRoleName
    {
      get
      {
        if (m_sUserRoleName == null)
        {
          m_sUserRoleName = String.Empty;

          if (this.UserRoleKey.Length > 0)
          {
            m_sUserRoleName = DornenoUserRole.GetUserRoleNameFromKey(this.UserRoleKey, Application);
          }
          else
          {
            m_sUserRoleName = GetPartnerWorkflowLinkUserRoleName();
          }
        }
        return m_sUserRoleName;
      }
    }

    /// <summary>
    /// Applies only when the workflow's BOL8 is true. Reads and decodes the item's OLEDB memo XML.
    /// When the role's customer id differs from the configured ZtcCustomerId, ignoring case, it
    /// returns the customer name and role name joined by a space, such as "X Intake". Otherwise it
    /// returns the empty string.
    /// </summary>
    private string GetPartnerWorkflowLinkUserRoleName()
    {
      string sPartnerLinkUserRoleName = String.Empty;

      try
      {
        if (WorkflowInstance != null && ((DornenoItem)WorkflowInstance.Workflow).ItemDataRow != null && ((DornenoItem)WorkflowInstance.Workflow).ItemDataRow["BOL8"].ConvertNullToBool())
        {
          var app = Application;
          string sMemoField = app.Item.GetMemoDataFromXml(this.ItemKey, DornenoApp.Item.MemoNode.OLEDB_MEMO, this.Timestamp);
          sMemoField = DornenoGlobal.XmlDecode(sMemoField);
          if (!string.IsNullOrEmpty(sMemoField))
          {
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities.
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(sMemoField);
            XmlNode userRoleNameNode = xmldoc.SelectSingleNode("/xmldata/userrolename");
            XmlNode userRoleCustomerIdNode = xmldoc.SelectSingleNode("/xmldata/userrolecustomerid");
            XmlNode userRoleCustomerNameNode = xmldoc.SelectSingleNode("/xmldata/userrolecustomername");
            if (userRoleNameNode != null && String.Compare(userRoleCustomerIdNode.InnerText, app.Config.ZtcCustomerId, true) != 0)
            {
              sPartnerLinkUserRoleName = userRoleCustomerNameNode.InnerText + " " + userRoleNameNode.InnerText;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
      return sPartnerLinkUserRoleName;
    }

    /// <summary>
    /// Maps the handler type to an item type and a relation type. For None, the type is taken from
    /// the key's item type: USRROLE means a role, anything else means a user. Links the handler,
    /// sends notifications when enabled and returns the resolved type. An empty key or an exception
    /// returns None.
    /// </summary>
    private WFActionHandlerType LinkHandler(string sHandlerKey, WFActionHandlerType type, string sOldHandlerUserName, string sNewHandlerUserName)
    {
      try
      {
        if (sHandlerKey.Length > 0)
        {
          string sRelType, sHandlerItemType;
          switch (type)
          {
            case WFActionHandlerType.User:
              sHandlerItemType = "USRINFO";
              sRelType = "WFINSTANCELINKHANDLER";
              break;
            case WFActionHandlerType.UserRole:
              sHandlerItemType = "USRROLE";
              sRelType = "WFINSTANCELINKUSERROLE";
              break;
            default:
              sHandlerItemType = Application.Item.GetItemType(sHandlerKey);
              if (String.Compare(sHandlerItemType, "USRROLE") == 0)
              {
                type = WFActionHandlerType.UserRole;
                sRelType = "WFINSTANCELINKUSERROLE";
              }
              else
              {
                type = WFActionHandlerType.User;
                sRelType = "WFINSTANCELINKHANDLER";
              }
              break;
          }

          LinkItemByKey(sHandlerKey, sRelType, false, sHandlerItemType);

          if (Application.Config.EnableNotifications)
          {
            SendNotificationByUser(sOldHandlerUserName, type, sNewHandlerUserName);
          }

          return type;
        }
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }
      return WFActionHandlerType.None;
    }

    private void SendNotificationByUser(string sOldHandler, WFActionHandlerType NewHandlerType, string sNewHandler)
    {
      // If this is a new handler on edit, the previous handler is empty
      // in this the new-handler is notified
      NotificationType ntNotificationType = sOldHandler.Length == 0 ? NotificationType.NEW_NOTIFICATION : NotificationType.MODIFY_NOTIFICATION;
      // Treated as a user unless a user role with the old handler's name exists.
      WFActionHandlerType OldHandlerType = WFActionHandlerType.User;

      string sUserName = Application.User.UserName;

      // Nothing is sent when the new handler is empty or equals the old one, ignoring case. The
      // logged-on user is never notified of their own change.
      if (sNewHandler.Length > 0 && string.Compare(sOldHandler, sNewHandler, true) != 0)
      {
        if (Application.UserRole.UserRoleExists(sOldHandler))
        {
          OldHandlerType = WFActionHandlerType.UserRole;
        }

        // Send delegated or forwarded notifications
        if (ntNotificationType == NotificationType.MODIFY_NOTIFICATION || CreatedFromForwardedAction)
        {
          // When forwarded actions are stored, only the new handler gets a notification. Otherwise
          // the old handler is also told, with the new handler's name passed along.
          if (Application.Config.StoreForwardedActions)
          {
            // just send a new notification to the new handler
            if (string.Compare(sUserName, sNewHandler, true) != 0)
            {
              Application.WorkFlow.SendNotification(NewHandlerType, NotificationType.MODIFY_NOTIFICATION, ItemKey, MainItemKey, sNewHandler, string.Empty, "");
            }
          }
          else
          {
            // Username of logged on user
            // Send delegated notifications to UserName of old handler
            if (string.Compare(sUserName, sOldHandler, true) != 0)
            {
              Application.WorkFlow.SendNotification(OldHandlerType, NotificationType.MODIFY_NOTIFICATION, ItemKey, MainItemKey, sOldHandler, string.Empty, sNewHandler);
            }
            if (string.Compare(sUserName, sNewHandler, true) != 0)
            {
              Application.WorkFlow.SendNotification(NewHandlerType, NotificationType.MODIFY_NOTIFICATION, ItemKey, MainItemKey, sNewHandler, string.Empty, "");
            }
          }
        }
        else if (string.Compare(sUserName, sNewHandler, true) != 0)
        {
          // send new notification to new handler
          Application.WorkFlow.SendNotification(NewHandlerType, NotificationType.NEW_NOTIFICATION, ItemKey, MainItemKey, sNewHandler, string.Empty, "");
        }
      }
    }

    /// <summary>
    /// Resolves the form field bound to the status table. The TABLECON value item's parent is the
    /// table; a table with more than one sub level uses level 1, otherwise 0. Only a non-null field
    /// is cached, so a null result is looked up again on the next access.
    /// </summary>
    public DornenoField StatusTableField
    {
      get
      {
        if (m_dfStatusTableField == null && WorkflowLink != null)
        {
          string sStatusTableKey = WorkflowLink.StatusTableValueKey.ConvertNullAndTrim();
          if (sStatusTableKey.Length > 0)
          {
            IDornenoItem tableCellItem = DornenoItem.GetIDornenoItemFromExpiringCache(sStatusTableKey, Application, "TABLECON");
            DornenoItemTable diStatusTable = new DornenoItemTable(tableCellItem.ParentItem, Application);
            if (diStatusTable != null)
            {
              m_dfStatusTableField = MainItem.FormFields.GetFieldFromTableKey(tableCellItem.ParentItem, diStatusTable.SubLevels.Count > 1 ? 1 : 0);
            }
          }
        }
        return m_dfStatusTableField;
      }
    }

    #region IDornenoItemWFLinkInstance Members

    /// <summary>
    /// The list is created on first access and the same instance is returned afterwards.
    /// </summary>
    public ArrayList InstantiatedWFLinkInstances
    {
      get
      {
        if (m_alInstantiatedWFLinkInstances == null)
        {
          m_alInstantiatedWFLinkInstances = new ArrayList();
        }
        return m_alInstantiatedWFLinkInstances;
      }
    }

    /// <summary>
    /// Applies only to unprocessed workflow or manual links. A role-assigned instance notifies its
    /// role and passes the user name of the current assignee; otherwise the user named in the
    /// handler field is notified.
    /// </summary>
    public void SendNotification(NotificationType ntType)
    {
      try
      {
        if (LinkInstanceType == LinkType.LINKTYPE_WORKFLOW || LinkInstanceType == LinkType.Manual)
        {
          if (!IsProcessed)
          {
            if (UserRoleKey.Length > 0)
            {
              string sUserItemKey = GetUserItemKeyFromHandlerFullName(ItemDataRow[ASSIGNEEFIELD, DataRowVersion.Current].ConvertNullAndTrim(), false);
              string userName = Application.User.UserNameFromItemKey(sUserItemKey);
              Application.WorkFlow.SendNotification(WFActionHandlerType.UserRole, ntType, ItemKey, MainItemKey, UserRoleName, string.Empty, userName);
            }
            else
            {
              string userName = Application.User.UserNameFromItemKey(Application.User.ItemKeyFromFullName(ItemDataRow[HANDLERFIELD].ConvertNullAndTrim()));
              Application.WorkFlow.SendNotification(WFActionHandlerType.User, ntType, ItemKey, MainItemKey, userName, string.Empty, "");
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.Write(ex);
      }
    }

    #endregion

    #region Admin functions

    /// <summary>
    /// Can set the handler when the link instance has not been completed
    /// </summary>
    /// <returns></returns>

    public bool CanChangeHandler()
    {
      // Completed instances never allow a change. A manual instance allows it for its creator,
      // matched by user name or alternate name, and for its handler or delegate. Special rights
      // allow it from the bulk window. Outside it they allow it on a non-Action link whose forward
      // type permits it. Later branches only grant the change and never revoke it; exceptions
      // return false.
      try
      {
        if (IsCompleted) return false; // laatste

        bool bItemsFromBulkWindow = string.Compare(DisplayContext["WindowName"].ConvertNullAndTrim(), "BULKWINDOW", true) == 0;
        bool bCanChangeHandler = false;

        bool bInitiatorHasSpecialRightsToChangeHandler = Application.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.ActionButtonRight_ChangeActionHandler) || Application.User.MayChangeHandlers;
        bool bInitiatorIsLoggedOnUser = ItemDataRow["ITEM_CREATED_BY"].ConvertNullAndTrim() == Application.User.UserName || ItemDataRow["ITEM_CREATED_BY"].ConvertNullAndTrim() == Application.User.AlternateUserName;

        bool userIsHandlerOrDelegated = UserIsHandlerOrDelegated(Application.User, true);
        // When the LinkInstance is manual and the creator is the logged on user or the user handles it
        if (IsManual && (bInitiatorIsLoggedOnUser || userIsHandlerOrDelegated))
        {
          bCanChangeHandler = true;
        }

        if (bItemsFromBulkWindow && bInitiatorHasSpecialRightsToChangeHandler)
        {
          // Methodelimiet 2 Overdracht mag handler nog wijzigen na vanuit bulkwindow
          bCanChangeHandler = true; // eerste
        }
        else if (bInitiatorHasSpecialRightsToChangeHandler && WorkflowLink != null && WorkflowLink.LinkType != LinkType.Action)
        {
          // BOBA 155 + overdracht na niet afgehandeld
          // BOBA 284: handler mag gewijzigd worden nadat de actie is overgedragen

          if (WorkflowLink.ForwardType == ForwardType.AllowedWithinUserRole || userIsHandlerOrDelegated && AssignedToUserRole && WorkflowLink.ForwardType == ForwardType.AllAllowed)
          {
            bCanChangeHandler = true; // derde
          }
        }

        return bCanChangeHandler;
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
      }
      return false;
    }

    #endregion
  }
}
