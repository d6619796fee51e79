/*
 * Implements the shared behaviour of a workflow link instance: an item whose data row ties one
 * step of a workflow instance to a main item. Lookups of the main item, workflow link, workflow
 * instance, action item and profile key are cached in fields and reloaded when the key they depend
 * on changes; Reset clears these caches. HandleCaseTypeWorkflow is the entry point for completing
 * a step: it completes a decision or marks the row handled and commits. It then follows the chain
 * of newly instantiated link instances to the last one. Handle creates the next link instances and
 * pushes status values into the main item's table fields.
 */
namespace Dorneno.DornenoItems

{
	#region using

	using System;
	using System.Data;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;

	using Dorneno.DornenoItem;
	using Dorneno.DornenoApp;
	using Dorneno.DornenoApp.Db;
	using Dorneno.DornenoDoc;
	using static Dorneno.DornenoApp.WorkFlow;
	#endregion using		

	public abstract partial class ODornenoItemWFLinkInstance: ODornenoItem, IDornenoItemWFLinkInstance, Dorneno.DornenoItem.INotificationItem

	{

        public ODornenoItemWFLinkInstance()
        {
        }

        public ODornenoItemWFLinkInstance(string sItemKey)
            : this(sItemKey, null)
        {
        }

        public ODornenoItemWFLinkInstance(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }

		#region public properties

		#region IDornenoItemWFLinkInstance

		public abstract LinkType LinkInstanceType { get; }

        #region MainItem

        // sometimes a main item is obtained within multiple scopes - avoid obtaining dozens of DataSets

        public override string ItemProfileKey
        {
            get
            {
                if (ItemDataRow == null)
                    return string.Empty;

                // A change to TEXT7 since the row was loaded clears the cached profile key, so the
                // key is worked out again for the new action. A row not stored yet has no original version.
                if (ItemDataRow.HasVersion(DataRowVersion.Original) && string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Original]), DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7", DataRowVersion.Current])) != 0)
                    m_sWfProfileKey = string.Empty;

                if (m_sWfProfileKey.Length == 0)
                {
                    string sItemType = Application.Item.GetItemType(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["URL"]));
                    string sActionKeyOrName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);

                    // Action info is a pipe-separated string, and its seventh field (index 6)
                    // holds the profile key: for "a|b|c|d|e|f|P1" the key is "P1". With fewer than
                    // seven fields, or an empty seventh field, the default profile is used
                    // instead.
                    string[] asActionInfo = Application.Item.GetActionInfo(sActionKeyOrName, sItemType).Split(new char[] { '|' });

                    if ((asActionInfo.Length > 6) && (asActionInfo[6].Length > 0))
                    {
                        m_sWfProfileKey = asActionInfo[6];
                    }

                    if (m_sWfProfileKey.Length ==0)
                        m_sWfProfileKey = Application.Item.DefaultProfile(this);
                }
                return m_sWfProfileKey;
            }
        }

        private string m_sMainItemKey = string.Empty;
        public string MainItemKey
        {
            get 	
			{
				// A cached key shorter than 32 characters, including the empty start value, counts
				// as unknown. It is read again from the data row on every get while a row exists.
				if ((m_sMainItemKey.Length < 32) && (this.ItemDataRow != null))
				{
					m_sMainItemKey = Dorneno.DornenoApp.WorkFlow.GetWorkflowMainItemKeyFromDataRow(Application, this.ItemDataRow);
				}
			
				return m_sMainItemKey;
			}
			set
			{
				string sPrev = m_sMainItemKey;
				m_sMainItemKey = value;
				// Setting a non-null key shorter than 32 characters still stores it, but traces a
				// warning with the old and new values.
				if ((m_sMainItemKey != null) && (m_sMainItemKey.Length < 32))
					System.Diagnostics.Trace.WriteLine(string.Format("MainItemKey for {0} was changed from {1} to {2}.", this.ItemKey, (sPrev != null ? sPrev : "NULL"), m_sMainItemKey), "WARNING");
			}

		}

		private IDornenoItem m_MainItem;
		public IDornenoItem MainItem
		{
			get
			{
				// The cached main item is reused only while its key matches MainItemKey, so
				// changing the key forces a reload from the expiring cache on the next get.
				if ((m_MainItem == null) || (string.Compare(m_MainItem.ItemKey, this.MainItemKey) != 0))
				{
					if (MainItemKey.Length == 0)
					{
						m_MainItem = null;
					}
					else
					{
					    m_MainItem = DornenoItem.GetIDornenoItemFromExpiringCache(this.MainItemKey, base.Application);
						if (m_MainItem != null)
						{
							// The loaded main item takes over this instance's display context, so
							// values such as MainItemKey and Sequence travel with it.
							m_MainItem.DisplayContext.CopyFrom(this.DisplayContext);
						}
					}
				}

				return m_MainItem;
			}
			set
			{
				m_MainItem = value;
				if (m_MainItem != null)
				{
					// The setter keeps the key in step with the item, so the getter's key
					// comparison does not reload it straight away.
					m_sMainItemKey = m_MainItem.ItemKey;
				}
				else
				{
					m_sMainItemKey = string.Empty;
				}
			}

		}
        #endregion MainItem

        private string m_sUserItemKey = string.Empty;

        private string m_sWFInstanceKey = string.Empty;
        private string m_sWfProfileKey = string.Empty;
        /// <summary>
        /// Tri-state cache for IsManual: -1 means not yet worked out, 0 means false and 1 means
        /// true.
        /// </summary>
        private int m_iIsManual = -1;
       	private bool m_bShowAuthenticationWindows = false;

        // indicates whether this link instance is instantiated by processing a 'forwarded' handle link instance
        private bool m_bCreatedFromForwarded = false;

        // indicates to skip item action macro callback triggered by a workflow completion
        private bool m_bSkipMainItemMacroUpdate = false;
       
		private string m_sSignerUserName = string.Empty;
		private string m_sCalculatedHandlerKey = string.Empty;
 		/// <summary>
 		/// Same tri-state convention as m_iIsManual; Reset sets it back to -1.
 		/// </summary>
 		private int m_iUserIsHandlerOrDelegated = -1;
		private string m_sUserIsHandlerOrDelegatedFor = string.Empty;
				
		private string m_sUserRoleKey;
		private string m_sUserRoleName;

		private string m_sHandleNote = string.Empty;
		public string HandleNote
		{
			set { m_sHandleNote = value; }
		}

		public Dorneno.DornenoItem.IDornenoItemWFLink WorkflowLink
		{
			get
			{
                if (this.ItemDataRow != null)
				{
					// The row's parent item is the key of the workflow link this instance was
					// created from, and the cached link is reloaded when that key changes.
					string sParentKey = this.ParentItem;
					if ((m_WorkflowLink == null) || (string.Compare(m_WorkflowLink.ItemKey, sParentKey) != 0))
					{
						// Manual workflows have no workflow link item, so the property yields null
						// for them.
						if (this.IsManual == true)
						{
							m_WorkflowLink = null;
						}
						else
						{
						    m_WorkflowLink = DornenoItem.GetIDornenoItemFromExpiringCache(sParentKey, base.Application, "WORKFLOWLINK") as IDornenoItemWFLink;
						}
					}

					return m_WorkflowLink;
				}
				else
				{
					// A new instance that is not stored yet has the link it was given.
					return m_WorkflowLink;
				}
			}
			set
			{
				m_WorkflowLink = value;
			}

		}
		private IDornenoItemWFLink m_WorkflowLink;

		public bool VisibleLinkInstance
		{
			get
			{
				// Handle and delegate instances are always visible; any other type is visible only
				// when it is a decision instance whose decision type is not None.
				if ((LinkInstanceType == LinkType.Handle) || (LinkInstanceType == LinkType.Delegate)) 
				{
					return true;
				}
			
				if (this is IDornenoItemDecisionLinkInstance)
				{
					IDornenoItemDecisionLinkInstance iDecision = (IDornenoItemDecisionLinkInstance)this;
					if (iDecision.DecisionType != LinkDecisionType.None)
					{
						return true;
					}
				}
				return false;
			}
		}

		public IDornenoItemAction ActionItem
		{
			get 
			{
				// Only a found action is cached; while no ACTION child exists, every get queries
				// for it again.
				if ((m_itAction == null) && (ItemKey.Length > 0))
				{
					string sActionKey = Application.Item.FindChildItem(this.ItemKey, "ACTION", string.Empty, false);
					if (sActionKey.Length > 0)
					{
						m_itAction = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sActionKey, Application, "ACTION") as IDornenoItemAction;
					}
				}

				return m_itAction;
			}
		}
		private IDornenoItemAction m_itAction;
		
		public string WorkflowInstanceKey
		{
			get
			{
				// workflow instance key can be set int parent implementation

				if (m_sWFInstanceKey.Length == 0)
				{
					// An empty key triggers this lookup on every get until it yields a value or
					// the setter supplies one.
					m_sWFInstanceKey = Dorneno.DornenoApp.WorkFlow.GetWorkflowInstanceKeyFromLinkInstanceKey(Application, this.ItemKey);
				}
				return m_sWFInstanceKey;
			}
			set { m_sWFInstanceKey = value; }
		}
        public IDornenoItemWFInstance WorkflowInstance
        {
            get
            {
                if ((m_WFInstance == null) || (string.Compare(m_WFInstance.ItemKey, this.WorkflowInstanceKey) != 0))
                {
                    // The expiring cache may return an item that is not typed as a workflow
                    // instance. When its row's ITEMTYPE_KEY says WORKFLOWINSTANCE, the item is
                    // loaded again by key to get the typed object; otherwise the property yields
                    // null.
                    IDornenoItem oWFIMaybe = (DornenoItem.GetIDornenoItemFromExpiringCache(this.WorkflowInstanceKey, base.Application));
                    m_WFInstance = oWFIMaybe as IDornenoItemWFInstance;
                    if (m_WFInstance == null)
                    {
                        string sItemTypeFromItemKeysDataRow = DornenoGlobal.ConvertNullAndTrim(oWFIMaybe?.ItemDataRow["ITEMTYPE_KEY"]);
                        if (string.Compare(sItemTypeFromItemKeysDataRow, "WORKFLOWINSTANCE") == 0)
                        {
                            m_WFInstance = DornenoItem.GetIDornenoItemFromKey(this.WorkflowInstanceKey, base.Application) as IDornenoItemWFInstance;
                        }
                    }
                }
                return m_WFInstance;
            }
            set
            {
                m_WFInstance = value;
				if (m_WFInstance != null)
				{
					m_sWFInstanceKey = m_WFInstance.ItemKey;
				}
				else
				{
					m_sWFInstanceKey = string.Empty;
				}
			}
		}

		private IDornenoItemWFInstance m_WFInstance;

		public bool IsManual
		{
			get
			{
				if (m_iIsManual < 0)
				{
					// An instance counts as manual when its workflow instance's parent item equals
					// the manual-workflow key (compared ignoring case). A missing workflow
					// instance gives false, and the answer stays cached until Reset or the setter.
					if ((this.WorkflowInstance != null) && (string.Compare(this.WorkflowInstance.ParentItem, "DECOSMANUALWORKFLOW", true) == 0))
					{
						m_iIsManual = 1;
					}
					else
					{
						m_iIsManual = 0;
					}
				}

				return (m_iIsManual == 1);
			}
			set
			{
				if (value == true)
				{
					m_iIsManual = 1;
				}
				else
				{
					m_iIsManual = 0;
				}
			}
		}

        public bool CreatedFromForwardedAction
		{
			get { return m_bCreatedFromForwarded; }
			set { m_bCreatedFromForwarded = value; }
		}

		#endregion IDornenoItemWFLinkInstance

		#region From Database

		public override void Reset()
		{
			base.Reset();
            // When m_bDontResetMainItem is set, the main item, workflow link and workflow instance
            // key survive the reset.
            if (!m_bDontResetMainItem)
            {
                m_sMainItemKey = string.Empty;
                m_WorkflowLink = null;
                m_MainItem = null;
                m_sWFInstanceKey = string.Empty;
            }
			// The cached workflow instance is kept only if its key still matches. After the key
			// was cleared above, any non-null instance mismatches and is dropped.
			if ((m_WFInstance != null) && (string.Compare(m_sWFInstanceKey, m_WFInstance.ItemKey) != 0))
			{
				m_WFInstance = null;
			}
			m_sUserItemKey = string.Empty;
            m_sWfProfileKey = string.Empty;
			
			m_iIsManual = -1;

            m_bCreatedFromForwarded = false;
			// inheritables
			m_iUserIsHandlerOrDelegated = -1;
		}
			
		protected override bool FetchItemData()
		{
			bool bRet = base.FetchItemData();
			if (bRet)
			{
				// The sequence is filled in only when the item is shown in a main-item context.
				if (this.DisplayContext.Contains("MainItemKey"))
				{				
					// A sequence already in the display context is written to IT_SEQUENCE; it must
					// be boxed as an int, or the cast throws.
					if (this.DisplayContext.Contains("Sequence"))
					{						
						this.ItemDataRow["IT_SEQUENCE"] = (int)this.DisplayContext["Sequence"];
					}
                    else
                    {
                       int iSequence = 0;
						//find workflow instance
						iSequence = GetCorrectSequence();
						// A result of 0 means the instance was not found among the visible link
						// instances, so neither the context nor the row is set. When a sequence is
						// found, it is stored in the context and reused by later fetches.
						if (iSequence > 0) {
							this.DisplayContext["Sequence"] = iSequence;
							this.ItemDataRow["IT_SEQUENCE"] = iSequence;
						}
                     }

					// Returns true here whether or not a sequence could be found.
					return true;
				}
			}
			return bRet;
		}

        /// <summary>
        /// Returns the 1-based position of this instance among the workflow instance's visible link
        /// instances sorted by R.SEQUENCE, so a match in the third row gives 3. No match, no
        /// instance or any exception gives 0, and the exception is only traced.
        /// </summary>
        private int GetCorrectSequence()
        {
            int iSequence = 0;
            try
            {
				// find workflow instance
				string sInstance = this.Application.WorkFlow.GetWorkflowInstanceFromLinkInstance(this.ItemKey, false);
				if (sInstance.Length > 0)
				{
					IDornenoItemWFInstance dornenoInstance = DornenoItem.GetIDornenoItemFromKey(sInstance, Application, "WORKFLOWINSTANCE") as IDornenoItemWFInstance;
					dornenoInstance.OrderBy = "R.SEQUENCE";

					DataSet dsWF = dornenoInstance.GetVisibleWorkflowLinkInstances(false);
					DataTable dtWF = dsWF.Tables[0];
					for (int iRow = 0; iRow < dtWF.Rows.Count; iRow++)
					{
						if (string.Compare(this.ItemKey, DornenoGlobal.ConvertNullAndTrim(dtWF.Rows[iRow]["ITEM_KEY"])) == 0)
						{
                            iSequence = iRow + 1;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A problem occured
				Trace.WriteLine(ex);
			}
            return iSequence;
        }

#region Implementation of abstract methods

		protected virtual void Handle()
		{
			// Uses this instance's own workflow instance key; the overload lets a caller pass
			// another key.
			Handle(this.WorkflowInstanceKey);
		}

		protected virtual void Handle(string sWFInstanceKey)
		{
			try
            {
                bool isStandardComputerAction = this.IsStandardComputerAction();
				string[] sResultLinks = null;
                // With InstantiateResultLink set, the only next link is the choose-result link
                // found for the workflow link's parent. If none exists, an error is traced and
                // nothing is instantiated, but the status handling below still runs.
                if (InstantiateResultLink)
                {
                    string foundActionCodeName = WorkflowLink.ParentItem;
                    string infoItemKey = Application.WorkFlow.FindChooseResultLink(foundActionCodeName);
					if (infoItemKey.Length > 0)
					{
						sResultLinks = new string[1] { infoItemKey };
					}
					else
					{
						// is allowed for one of the links in a workflowinstance to have a hardcoded label that is equal to a result link.
                        Trace.WriteLine(String.Format("Unable to instantiate next workflow link: '{0}' '{1}' '{2}'", Application.User.UserName, foundActionCodeName, sWFInstanceKey), "ERROR");
					}
				}
                else
                {
			        sResultLinks = GetNextLinksForInstance();
				}

				if (sResultLinks != null)
				{
					for (int i = 0; i < sResultLinks.Length; i++)
					{
						IDornenoItemWFLink wflink_NextLink = DornenoItem.GetIDornenoItemFromExpiringCache(sResultLinks[i], base.Application)  as IDornenoItemWFLink;

                        // With SKIPACTIVITY set and a Button link next, the first link after that
                        // button is instantiated instead, unless it is a Result link or none
                        // exists. Either way the loop stops after this one instantiation, so other
                        // next links are not instantiated.
                        if ((this.DisplayContext["SKIPACTIVITY"] != null) &&  DornenoDoc.DornenoGlobal.ConvertNullToBool(this.DisplayContext["SKIPACTIVITY"])  && (wflink_NextLink.LinkType == LinkType.Button))
						{
                            // We may have more than one button!
                            IDornenoItemWFLink wflink_TakeThisLinkInstead = null;
                            string[] sTarget = GetNextLinksForInstanceForSkip(wflink_NextLink);
                            if (sTarget.Length > 0)
                                wflink_TakeThisLinkInstead = (IDornenoItemWFLink)DornenoItem.GetIDornenoItemFromExpiringCache(sTarget[0], base.Application);
                            if ((wflink_TakeThisLinkInstead != null) && (wflink_TakeThisLinkInstead.LinkType != LinkType.Result) )
                            {
                                this.InstantiatedWFLinkInstances.Add(wflink_TakeThisLinkInstead.Instantiate(sWFInstanceKey, this.MainItem, this, false));
                                break;
							}
                            else
							{
                                this.InstantiatedWFLinkInstances.Add(wflink_NextLink.Instantiate(sWFInstanceKey, this.MainItem, this, false));
                                break;
							}
                        }
                        else
                        {
						    this.InstantiatedWFLinkInstances.Add(wflink_NextLink.Instantiate(sWFInstanceKey, this.MainItem, this, false));
                        }
					}
				}
			
				// Standard computer actions skip the main item status update and the
				// manual-workflow handling below.
				if (!isStandardComputerAction)
				{
					UpdateStatusFieldForMainItem();
					if (IsManual == true)
					{
						// A manual workflow with no active links left is finished. The main item
						// is marked processed unless the action code is found and its BOL3 flag is
						// true; otherwise the next manual links are activated.
						bool bHasActiveWorkflowLinks = this.Application.WorkFlow.HasActiveWorkflowLinks(this.MainItem.ItemKey, true);
						if (bHasActiveWorkflowLinks == false)
						{
							string sActionCodeKey = Application.WorkFlow.GetActionCodeKeyFromName(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]), MainItem.ItemType);
							if (string.IsNullOrEmpty(sActionCodeKey) || DornenoGlobal.ConvertNullToBool(Application.Item.QueryField("BOL3", sActionCodeKey)) == false)
							{
								// For the rejected-case action code, the function column is filled
								// first; its name depends on the database provider, DFUNCTION on
								// SQL Server and FUNCTION otherwise.
								if (string.Compare(sActionCodeKey, "REJECTEDCASEACTIONCODEKEY0000000") == 0)
                                    MainItem.ItemDataRow[Application.DataConn.DbType == DbProvider.SqlServer ? "DFUNCTION" : "FUNCTION"] = "Geweigerd";
								this.MainItem.SetItemAsProcessed(true);
							}
						}
						else
						{
							ActivateNextManualWorkflowLinks();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
				// Exceptions are traced and then rethrown to the caller.
				throw;
			}
		}

        private bool IsStandardComputerAction()
        {
            // True only for a computer-action link instance whose IsStandardComputerAction flag is
            // set.
            return ((this is ODornenoItemComputerActionLinkInstance) && ((ODornenoItemComputerActionLinkInstance)this).IsStandardComputerAction);
        }

        public string[] GetNextLinksForInstanceForSkip(IDornenoItemWFLink diWFLink)
        {
           return Application.WorkFlow.GetNextLinksForLink(diWFLink);
        }
    
		internal bool InstantiateResultLink
		{
			get { return m_bInstantiateResultLink; }
			set { m_bInstantiateResultLink = value; }
		}

		#endregion Implementation of abstract methods
		#endregion From Database
    
		// <summary>
		// Use to pass behaviorinformation without making a db-connection.
		// </summary>
		private bool m_bInstantiateResultLink = false;
		/// <summary>
		/// Makes Reset keep the main item, workflow link and workflow instance key.
		/// </summary>
		private bool m_bDontResetMainItem = false;
    
		#region Handle

		/// <summary>
		/// Returns the link instance where the workflow now stands: this one, or the last of the
		/// chain instantiated from it. The completion result is stored in the returned instance's
		/// display context under WFCompleteResult. Exceptions are traced and not rethrown, so the
		/// caller still receives a value.
		/// </summary>
		public IDornenoItemWFLinkInstance HandleCaseTypeWorkflow(WFCompleteMode wfcMode = WFCompleteMode.NoUserInteraction, string sWFResult = null)
	    {
            IDornenoItemWFLinkInstance ret = this;

            WFCompleteResult wfcr = WFCompleteResult.Failed;
            try
			{

			    if ((this.LinkInstanceType == LinkType.Decision) && (this is IDornenoItemDecisionLinkInstance))
			    {
                    wfcr = ((IDornenoItemDecisionLinkInstance)this).CompleteDecision(wfcMode, sWFResult);
				    // A decision that completes moves the return value along the instantiated
				    // chain; a decision that fails falls through to the plain handling below.
				    if (wfcr != WFCompleteResult.Failed)
				    {
					    ret = NextLinkInstance(ret);
				    }
			    }

                if (wfcr == WFCompleteResult.Failed)
			    {
                    if (ret == this)
				    {
						// The result link is instantiated when there is no user interaction, or
						// when it has not been instantiated for this workflow instance yet. The
						// flag is set before the commit because Handle reads it to choose the
						// choose-result link over the regular next links.
						this.InstantiateResultLink = wfcMode == WFCompleteMode.NoUserInteraction || !ResultLinkIsInstantiated();
					    UpdateItemDataRowForHandling();
					    this.Commit();
					
					    ret = NextLinkInstance(ret);
				    }

                    // Ending on another decision instance means this step finished but a further
                    // mandatory decision waits.
                    if (ret != this && ret is IDornenoItemDecisionLinkInstance)
					{
					    wfcr = WFCompleteResult.FinishedButAnotherMandatoryDecisionLinkExists;
                    }
                }
                ret.DisplayContext["WFCompleteResult"] = wfcr;
            }
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return ret;
		}

		private bool ResultLinkIsInstantiated()
		{
			// NextLinks of the current WFLink Must have been instantiated by CompleteDecision.
			// But not by another routine 
			// Condition met if the ResultLink is not instantiated.
            try
			{
				// Counts the ITEMREL rows that link the workflow's result link, as parent, to any
				// link instance under this workflow instance. One such row means the result link
				// is already instantiated. No result link, or a failing query, gives false.
				IDornenoItemWFLink wfLinkResult = this.WorkflowInstance.Workflow.ResultLink;
				if (wfLinkResult != null)
				{
                    string select = this.Application.DataConn.AddIndexHint("SELECT CHILD_KEY FROM ITEMREL" +
                    " WHERE PARENT_KEY=" + this.Application.DataConn.SqlEncode(this.WorkflowInstanceKey) +
                    " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'" +
                    " AND ITEMREL_DELETED IS NULL", Index.ITEMREL_REF1_PARENT);
                    string check = "SELECT COUNT(*) FROM ITEMREL" +
                    " WHERE PARENT_TYPE='WORKFLOWLINK'"+
                    " AND CHILD_KEY IN ("+select+")" +
                    " AND ITEMREL_DELETED IS NULL" +
                    " AND PARENT_KEY=" + this.Application.DataConn.SqlEncode(wfLinkResult.ItemKey);
					return Application.DataConn.SqlFirstNum(check, Index.ITEMREL_REF1_CHILD) > 0;
				}
			}
			catch (Exception ex)
			{
				// A problem occured
				Trace.Write(ex);
			}

			return false;
		}

		/// <summary>
		/// Follows the first instantiated link instance of each instance until one has none. For A
		/// having B first and B having C first, A yields C; a null start yields null.
		/// </summary>
		private static IDornenoItemWFLinkInstance NextLinkInstance(IDornenoItemWFLinkInstance diRet)
		{
			while (diRet != null && diRet.InstantiatedWFLinkInstances != null && diRet.InstantiatedWFLinkInstances.Count > 0 && diRet.InstantiatedWFLinkInstances[0] is IDornenoItemWFLinkInstance)
			{
				diRet = diRet.InstantiatedWFLinkInstances[0] as IDornenoItemWFLinkInstance;
			}
			return diRet;
		}

		/// <summary>
		/// Changes only the row in memory; callers commit it themselves. DATE2 is filled only when
		/// empty and MARK only when its translated status is not already the handled value.
		/// PROCESSED is set only when not already true, to "Y" for an English user and "J"
		/// otherwise.
		/// </summary>
		public void UpdateItemDataRowForHandling()
		{
			try
			{
                string sDate2 = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE2"]); 
                if (sDate2.Length == 0)
                    ItemDataRow["DATE2"] = DateTime.Now;

                string sMark =  DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK"]);
				if (string.Compare("Afgehandeld", Application.WorkFlow.TranslateStatus(sMark), true) != 0)
                    ItemDataRow["MARK"] = "Afgehandeld";

                if (DornenoGlobal.ConvertNullToBool(ItemDataRow["PROCESSED"]) == false)
                    ItemDataRow["PROCESSED"] = (string.Compare(Application.User.Language, "EN", true) == 0 ? "Y" : "J");
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}

		#endregion Handle	
	
		#region Helper methods

		#region Status updates

		/// <summary>
		/// An empty status key from a missing workflow link goes through as an empty string, and
		/// UpdateMainItemFromTableValueKey then returns false.
		/// </summary>
		bool UpdateStatusFieldForMainItem()
		{
			bool bRet = false;
			try
			{
                string sTableValueKey = string.Empty;
                if (this.WorkflowLink != null)
                {
                    sTableValueKey = this.WorkflowLink.StatusTableValueKey;
                }
                
				return UpdateMainItemFromTableValueKey(sTableValueKey);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return bRet;
		}

		/// <summary>
		/// Sets only this item's TITLE, from the status value's SUBJECT1 or else its TEXT1, and
		/// does not commit; it returns false when there is no key or no status row.
		/// </summary>
		bool UpdateStatusFieldForCurrentItem()
		{
			try
			{
                string sTableValueKey = string.Empty;
				if (this.WorkflowLink != null)
				{
                    sTableValueKey = this.WorkflowLink.StatusTableValueKey;
                }

                if (sTableValueKey.Length > 0)
				{
					IDornenoItem dec_ItemTab = DornenoItem.GetIDornenoItemFromExpiringCache(sTableValueKey, base.Application, "TABLECON");
					if ((dec_ItemTab != null) && (dec_ItemTab.ItemDataRow != null))
					{
						string sStatusTitle = DornenoGlobal.ConvertNullAndTrim(dec_ItemTab.ItemDataRow["SUBJECT1"]);

						if (String.IsNullOrEmpty(sStatusTitle))
							sStatusTitle = DornenoGlobal.ConvertNullAndTrim(dec_ItemTab.ItemDataRow["TEXT1"]);

						this.ItemDataRow["TITLE"] = sStatusTitle;

						return true;
					}
				}
			}
			catch (Exception ex)
			{
				// A problem occured
				Trace.WriteLine(ex);
			}
			return false;
		}

		/// <summary>
		/// Writes a status value and the values beneath it into the main item's fields, one table
		/// level at a time. The status item's parent is the table key. A table with more than one
		/// sublevel starts at level 1 with TEXT1; otherwise it starts at level 0 with SUBJECT1.
		/// Returns true, after committing the main item, only when the main item has a field for
		/// that first level.
		/// </summary>
		protected bool UpdateMainItemFromTableValueKey(string sTableValueKey)
		{
			bool bRet = false;
			try
			{
				if (sTableValueKey.Length > 0)
				{
					IDornenoItem dec_ItemTab = DornenoItem.GetIDornenoItemFromExpiringCache(sTableValueKey, base.Application, "TABLECON");
					DornenoItemTable dec_ItemTable = new DornenoItemTable(dec_ItemTab.ParentItem, base.Application);
                    DornenoField fieldLevel0 = this.MainItem.FormFields.GetFieldFromTableKey(dec_ItemTab.ParentItem, dec_ItemTable.SubLevels.Count > 1 ? 1 : 0);
					if (fieldLevel0 != null)
					{
                        string sColumn0;
						if (dec_ItemTable.SubLevels.Count > 1)
						{
                            sColumn0 = DornenoGlobal.ConvertNullAndTrim(dec_ItemTab.ItemDataRow["TEXT1"]);
						}
						else
						{
                            sColumn0 = DornenoGlobal.ConvertNullAndTrim(dec_ItemTab.ItemDataRow["SUBJECT1"]);
						}
						MainItem.ItemDataRow[fieldLevel0.Field] = sColumn0;

			            string sParentTableKey   = dec_ItemTab.ParentItem;
                        int iSubLevelCount     = dec_ItemTable.SubLevels.Count;
			            int i                   = 1;

                        LinkedList<string> higherLevelValues = new LinkedList<string>();
                        higherLevelValues.AddLast(sColumn0);
			            // Each pass looks up the values at level i+1 that sit under the values
			            // collected so far, and writes TEXT(i+1) of the first row into that
			            // level's field. Each value written is added to the lookup path for the
			            // next level. A missing column or a missing field ends the loop; a level
			            // with no rows is skipped without adding to the path.
			            for (i = 1; i <= iSubLevelCount; i++)
			            {		
                            DataSet dsRecord = dec_ItemTable.GetTableValuesWithKey(sParentTableKey, i+1, higherLevelValues, false);
				            if(dsRecord.Tables.Count > 0 && dsRecord.Tables[0].Rows.Count > 0)
				            {
                                if (!dsRecord.Tables[0].Columns.Contains("TEXT"+(i+1).ToString()))
                                    break;
					            string sColumn = DornenoGlobal.ConvertNullAndTrim(dsRecord.Tables[0].Rows[0]["TEXT"+(i+1).ToString()]);
                                DornenoField fieldLevel = this.MainItem.FormFields.GetFieldFromTableKey(sParentTableKey, i+1);
					            higherLevelValues.AddLast(sColumn); // copy every loop, since LinkedLists are easier and faster than arrays
					            if (fieldLevel != null)
					            {				
						            MainItem.ItemDataRow[fieldLevel.Field] = sColumn;					
					            }
					            else
					            {
						            break; // no use, since there are not more fields to update
					            }
				            }
			            }					

						// A loop that runs through every level leaves i at iSubLevelCount + 1, so
						// nothing is cleared. With three sublevels and a break at i = 2, the field
						// for level 3 is cleared so no stale lower value is left.
						if (i < iSubLevelCount)
						{
                            for (int j = i + 1; j <= iSubLevelCount; j++)
							{
                                fieldLevel0 = this.MainItem.FormFields.GetFieldFromTableKey(sParentTableKey, j);
                                if (fieldLevel0 != null)
                                {
                                    MainItem.ItemDataRow[fieldLevel0.Field] = null;
                                }
							}
						}
				
						MainItem.Commit();
						bRet = true;
					}				
				}
			}
			catch (Exception ex)
			{		
				Trace.WriteLine(ex);
			}
			return bRet;
		}

		#endregion Status updates
		#endregion Helper methods

		#region other members

		private DataSet GetUsersWithinRole()
		{
			// Lists the users in the role given by UserRoleKey.
			DornenoUserRole dec_UserRole = new DornenoUserRole(base.Application, this.UserRoleKey);
			return dec_UserRole.GetUsersWithinRole();
		}
		
	
		/// <summary>
		/// Data-row column names for the assignee and the handler.
		/// </summary>
		private const string ASSIGNEEFIELD = "TEXT6";
        private const string HANDLERFIELD = "TEXT3";
    
		private const string AB_ASSIGN_ = "AB_ASSIGN_";
		private const string AB_INACTIVE_ = "AB_INACTIVE_";
		private const string AB_ACTIVE_ = "AB_ACTIVE_";
		
		private IDornenoPostponement m_Postponement;
        public IDornenoPostponement Postponement
		{
			get
			{
				// Created once from the pluggable object manager; it takes the main item key at
				// creation time, so a later change to MainItemKey does not reach it.
				if (m_Postponement == null)
				{
					m_Postponement = DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(typeof(IDornenoPostponement)) as IDornenoPostponement;
					m_Postponement.Application = this.Application;
					m_Postponement.WFLinkInstanceKey = this.ItemKey;
					m_Postponement.MainItemKey = this.MainItemKey;
				}
				return m_Postponement;
			}
		}
		
		DornenoField m_dfStatusTableField;
	
		private List<string> StatusList { get; set; }

		System.Collections.ArrayList m_alInstantiatedWFLinkInstances;

		public bool AssignedToUserRole
		{
			get
			{
				if (this.WorkflowLink != null)
				{
					// Assign-to-role always counts as assigned to a role, and previous-handler
					// counts only when a non-empty role key exists. Other algorithms count when
					// the action's handler type is UserRole, and without a workflow link the
					// answer is false.
					switch(this.WorkflowLink.DistributionAlgorithm)
					{
						case "DISTALGOASSIGNTOUSERROLE":
							return true;
							
						case "DISTALGOPREVIOUSHANDLER":						
							if (UserRoleKey != null)
								return UserRoleKey.Length > 0;
							
							return false;

						default:
							return ActionHandlerType == WFActionHandlerType.UserRole;
					}
				}
                return false;
            }
        }

		#endregion other members

		#endregion public properties
	}
}
