using System;
using System.Data;
using System.Xml;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using TelneTix;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// A workflow link definition. It creates link instances for a case, carries delay over between
	/// them and reads handler, role, action and decision data from ITEM and ITEMREL.
	/// </summary>
	public class ODornenoItemWFLink : ODornenoItem, IDornenoItemWFLink
	{
		private DornenoItemWorkFlow m_Workflow;
		private string m_sUserItemKey;
		private bool m_bDataLoaded;
		private string m_sItemKey = String.Empty;
		private LinkType m_ltype = LinkType.Unknown;
		private string m_sTableKey = String.Empty;
		private string m_sUserRoleKey = String.Empty;
		private string m_sUserRoleName = String.Empty;
		private string m_sActionCodeKey = String.Empty;
		private string m_sActionCodeName = String.Empty;
		private string m_sDistributionAlgo = String.Empty;
		/// <summary>
		/// Pipe-delimited so a lookup with "|" on both sides matches whole codes only.
		/// </summary>
		private const String DISTALGOLIST = "|DISTALGOROUNDROBIN|DISTALGOEMPTYQUEUE|DISTALGOPREVIOUSHANDLER|DISTALGOMANUAL|DISTALGOEVERYONE|DISTALGOASSIGNTOUSERROLE|";

		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemWFLink() {}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key to a WorkflowLink item</param>
		public ODornenoItemWFLink( string sItemKey )
			:this (sItemKey, LinkType.Unknown, null)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key to a WorkflowLink item</param>
		/// <param name="app">Dorneno Object dealing with application</param>
		public ODornenoItemWFLink( string sItemKey, App app )
			:this (sItemKey, LinkType.Unknown, app)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key to a WorkflowLink item</param>
		/// <param name="ltype">Type of link</param>
		/// <param name="app">Dorneno Object dealing with application</param>
		public ODornenoItemWFLink( string sItemKey, LinkType ltype, App app )
		{
			ItemKey = sItemKey;
			LinkType = ltype;
			Application = app;
		}
		#endregion Constructors

		#region Object Properties
		/// <summary>
		/// Type of link (starting, completing, forwarding)
		/// </summary>
		public LinkType LinkType
		{
			get { 
				// Read from NUM1 on first use and cached; a type set explicitly is never replaced.
				if (m_ltype == LinkType.Unknown && ItemDataRow != null)
				{
					int itype = DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]);
					m_ltype = (LinkType)itype;
				}
				return m_ltype;
			}
			set { m_ltype = value; }
		}

		/// <summary>
		/// Workflow this link belongs to
		/// </summary>
		public DornenoItemWorkFlow Workflow
		{
			get 
			{ 
				if (m_Workflow == null)
				{
					// Rebuilt whenever ParentItem no longer matches the cached workflow's key.
					m_Workflow = new DornenoItemWorkFlow(ParentItem, Application);
				}
				else if (m_Workflow.ItemKey != ParentItem)
				{
					m_Workflow = new DornenoItemWorkFlow(ParentItem, Application);
				}
				return this.m_Workflow; 
			}
			set { this.m_Workflow = value; }
		}
		#endregion Object Properties

		#region Special Properties
		////////////////////////////////////////////////////////////////////////////////
		//Special Properties
		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// [IT_PARENT_KEY='TABLEMENU'] If there is a true/false decision
		/// </summary>
		public string DecisionTableKey
		{
			get
			{
				// Only a non-empty key is cached, so a decision without an outcome table queries
				// again on every get.
				if (m_sTableKey.Length == 0)
				{
					if (LinkType == LinkType.Decision)
					{
						if (DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]))
						{
							string sQuery="SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + (" AND RELTYPE_KEY='WFOUTCOMETABLE' AND CHILD_TYPE = 'CONTAINER'");
							m_sTableKey = Application.DataConn.SqlFirstString(sQuery);
						}
					}
				}
				return m_sTableKey;
			}
			set { m_sTableKey = value; }
		}

		/// <summary>
		/// Get the links that follow this link; for a decision the links behind each of its outcomes
		/// </summary>
		/// <returns>DataSet with the columns NUM1 and CHILD_KEY</returns>
		public DataSet GetSubLinks()
		{
			string sQuery;
			string sAlias = "";
			if (LinkType == LinkType.Decision)
			{
				// For a decision, the following links hang below its DECISION children and NUM1
				// comes from the link item. R1 is passed as the alias used with the index.
				sQuery = "SELECT I.NUM1, R2.CHILD_KEY FROM ITEM I, ITEM I2, ITEMREL R1, ITEMREL R2 WHERE I2.ITEM_KEY=R1.PARENT_KEY AND R1.CHILD_KEY=I.ITEM_KEY AND R1.PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
					+ " AND R1.CHILD_TYPE='DECISION' AND R2.PARENT_KEY=R1.CHILD_KEY AND R2.CHILD_TYPE='WORKFLOWLINK'"
					+ " AND I.ITEM_DELETED IS NULL AND I2.ITEM_DELETED IS NULL AND R1.ITEMREL_DELETED IS NULL AND R2.ITEMREL_DELETED IS NULL";
				sAlias = "R1";
			}
			else
			{
				sQuery = "SELECT NUM1, CHILD_KEY FROM ITEMREL, ITEM WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
					+ " AND CHILD_TYPE='WORKFLOWLINK' AND ITEM_KEY=CHILD_KEY AND ITEM_DELETED IS NULL AND ITEMREL_DELETED IS NULL";
			}
			DataSet ds = new DataSet();
			Application.DataConn.SqlQuery(sQuery, ds, "ITEM", Index.ITEM_PRIMKEY_IX, sAlias);
			return ds;
		}

		/// <summary>
		/// Test if this link can be started (if a previous link has not instatiated it)
		/// </summary>
		/// <param name="sWFInstanceKey">The workflow instance</param>
		/// <param name="diWFLinkInstance">The destination linkinstance</param>
		/// <returns>True when the LinkInstance can be created</returns>
		private bool CanCreateInstance( string sWFInstanceKey, IDornenoItemWFLinkInstance diWFLinkInstance ) 
		{
			string sEveryoneLinkInstsPath;
			return this.CanCreateInstance(sWFInstanceKey, diWFLinkInstance, out sEveryoneLinkInstsPath);
		}

		/// <summary>
		/// Test if this link can be started (if a previous link has not instatiated it)
		/// </summary>
		/// <param name="sWFInstanceKey">The workflow instance</param>
		/// <param name="diWFLinkInstance">The destination linkinstance</param>
		/// <param name="sEveryoneLinkInstsPath">out parameter; the path to all linkinstances; available when 'UsesDistAlgoEveryone' is true for diWFLinkInstance.CreateLinks() method, otherwise empty</param>
		/// <returns>True when the LinkInstance can be created</returns>
		private bool CanCreateInstance( string sWFInstanceKey, IDornenoItemWFLinkInstance diWFLinkInstance, out string sEveryoneLinkInstsPath ) 
		{
			string sResult = string.Empty;
			string sWFLinkInstanceKeys = String.Empty;
			string sDateFilter = String.Empty;
			sEveryoneLinkInstsPath = String.Empty;

			// Skip collector links
			if (LinkType == LinkType.Collect)
				return true;

			// Determine whether the WorkFlow will be continued in case a previous link instance
			// ended with the distributionalgorithm 'Iedereen'.
			if (diWFLinkInstance != null 
				&& diWFLinkInstance.LinkInstanceType == LinkType.Action
				&& diWFLinkInstance.WorkflowLink.UsesDistAlgoEveryone
				&& !diWFLinkInstance.EveryoneLinkInstancesHandled(out sEveryoneLinkInstsPath))
			{
				sEveryoneLinkInstsPath = string.Empty;
				return false;
			}

			// Determine if a linkinstance already exists for this linkinstance 
			string sItemPath = Application.WorkFlow.GetPath(diWFLinkInstance.ItemDataRow);
			// The path lists the instances already passed, comma separated. They are excluded so
			// that earlier rounds through this link do not block it. The date filter keeps only
			// instances created at or after the source instance, and any remaining open or closed
			// instance of this link means it was already started, for example by a repeated end
			// action.
			if (sItemPath != null && sItemPath.Length > 0)
			{
				DateTime dtItemCreated = Application.DataConn.SqlFirstDate("SELECT ITEM_CREATED FROM ITEM WHERE ITEM_KEY =" + Application.DataConn.SqlEncode(diWFLinkInstance.ItemKey) + " AND ITEM_CREATED IS NOT NULL");
				if (dtItemCreated != DateTime.MinValue)
				{
					sDateFilter = " AND (ITEM_CREATED >= " + Application.DataConn.DateToSql(dtItemCreated, true) + ")";
				}
				// Each key is encoded on its own so the list can be used in the NOT IN clause.
				string[] asPathKeys = sItemPath.Split(',');
				for (int i = 0; i < asPathKeys.Length; i++)
					asPathKeys[i] = Application.DataConn.SqlEncode(asPathKeys[i]);
				// Verify if a LinkInstance has already been created for this WorkflowLink 
				// (this can be the case it the previous WorkflowLinkInstance was delayed for a while 
				//  and the end action has been called more than once)
				sWFLinkInstanceKeys="SELECT CHILD_KEY FROM ITEM, ITEMREL WHERE ITEM_KEY=CHILD_KEY AND PARENT_KEY=" + Application.DataConn.SqlEncode(sWFInstanceKey)
					+ " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'"
					+ " AND IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
					+ " AND CHILD_KEY NOT IN(" + string.Join(",", asPathKeys) + ")"
					+ " AND ITEM_DELETED IS NULL"; // Exclude the previous instances
				if (sDateFilter != null && sDateFilter.Length > 0) sWFLinkInstanceKeys += sDateFilter;
				sResult = Application.DataConn.SqlFirstString(sWFLinkInstanceKeys);
			}
			// An empty result, also when the source has no path, means the instance may be
			// created.
			return (sResult.Length==0);
		}

		/// <summary>
		/// Create a new LinkInstance based on this link 
		/// </summary>
		/// <param name="sWFInstanceKey">WorkFlowInstance key the LinkInstance should belong to</param>
		/// <param name="diMainItem">MainItem, used to calculate duedates in workflowlinkinstances</param>
		/// <param name="diWflSourceItem">The LinkInstance from which this LinkInstance was called</param>
		/// <param name="bInstantiatedFromForwardedAction">True: instantiation starts from the LinkInstance that was the 'owner' of the actions that triggered the current ItemEvent</param>
		/// <returns>The LinkInstance</returns>
		public IDornenoItemWFLinkInstance Instantiate(string sWFInstanceKey, IDornenoItem diMainItem, IDornenoItemWFLinkInstance diWflSourceItem, bool bInstantiatedFromForwardedAction = false)
		{
			string sAlreadyInstantiatingCacheKey = Application.User.UserName + "AlreadyInstantiatingWfAction";
			// True only for the outermost Instantiate call of this user. The zero-day wait path
			// re-enters Instantiate and finds the cache flag already set, so only the outer call
			// sets the flag, clears it again and reports the elapsed time to the performance
			// counter.
			bool bRestoreAlreadyInstantiatingWfAction = Application.Cache.ExpiringCache[sAlreadyInstantiatingCacheKey] == null || !(DornenoGlobal.ConvertNullToBool(Application.Cache.ExpiringCache[sAlreadyInstantiatingCacheKey]));
			DateTime startOfInstantiatingSubLinks = DateTime.Now;
			string sSourceWfLinkInstanceKey = string.Empty;
			if (diWflSourceItem != null) 
				sSourceWfLinkInstanceKey = diWflSourceItem.ItemKey;

			if (bRestoreAlreadyInstantiatingWfAction)
			{
				Application.Cache.ExpiringCache[sAlreadyInstantiatingCacheKey] = true; 
			}

			try
			{
				string sMainItemKey = diMainItem.ItemKey;
				IDornenoItemWFLinkInstance diNewWFLinkInstance = null;
				// Used voor gezamelijke afhandeling in de WorkflowLinkInstance;
				string sCollectorLinkInstanceKey = "";
				string sEveryoneLinkInstsPath = String.Empty;
				IDornenoItemWFInstance diWorkflowInstance = (IDornenoItemWFInstance)DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sWFInstanceKey, Application, "WORKFLOWINSTANCE");
				// When instantiating from a WorkflowLinkInstance all previous links should be completed and/or skipped
				if (sSourceWfLinkInstanceKey.Length == 0 || CanCreateInstance(sWFInstanceKey, diWflSourceItem, out sEveryoneLinkInstsPath))
				{
					if (LinkType == LinkType.Unknown) 
					{
						LinkType = Application.WorkFlow.GetLinkType(DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]));
					}
					// Link types without an instance class give null, and nothing is created.
					diNewWFLinkInstance = Dorneno.DornenoApp.WorkFlow.GetLinkInstanceFromLinkType(LinkType);
					if (diNewWFLinkInstance != null)
					{
						// #122616: Skip Com-koppeling linkinstances to undeleted (verwijderde in SBI) workflows
						if (LinkType != LinkType.LinkTypeNotification || Application.WorkFlow.WorkflowInstanceIsHandled(diWorkflowInstance))
						{
							diNewWFLinkInstance.Application = Application;
							diNewWFLinkInstance.MainItem = diMainItem;
							diNewWFLinkInstance.MainItemKey = sMainItemKey;
							diNewWFLinkInstance.WorkflowLink = this;
							diNewWFLinkInstance.WorkflowInstance = diWorkflowInstance;				
				
							if(LinkType == LinkType.Wait)
							{
								DateTime dtDueDate = ((IDornenoItemWaitPointLinkInstance)diNewWFLinkInstance).CalculateDueDate();
								// A wait that falls due today creates no instance for the wait point.
								// The following links are instantiated right away from the same source
								// instance, and null is returned to the caller.
								if ( dtDueDate != DateTime.MinValue && dtDueDate == DateTime.Today )
								{
									//Vertraging op vandaag -> vervolglinks direct aanmaken en volledig overslaan
									SkipZeroDayWaitLinkInstance(diMainItem, sWFInstanceKey, diWflSourceItem);
									return null; // niet instantiëren vanuit WorkflowLinkInstance
								}
							}
					
							if(LinkType == LinkType.Collect)
							{
								//Kijk of er al een linkinstance bestaat zonder einddatum
								string sQuery = "SELECT CHILD_KEY, MARK FROM ITEM, ITEMREL WHERE ITEM_KEY=CHILD_KEY AND PARENT_KEY=" + Application.DataConn.SqlEncode(sWFInstanceKey)
									+ " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'"
									+ " AND IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
									+ " AND ITEM_DELETED IS NULL";
								DataSet ds = new DataSet();
								Application.DataConn.SqlQuery(sQuery, ds, "ITEM", Index.ITEM_PRIMKEY_IX);
								if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 )
								{
									// The first instance of this collector whose translated status is
									// not "Afgehandeld" (compared case-insensitively) is reused. An
									// open collector is therefore shared by every incoming path
									// instead of getting a new instance per path.
									for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
									{
										DataRow dr = ds.Tables[0].Rows[i];
										string mark = DornenoGlobal.ConvertNullAndTrim(dr["MARK"]);
										if (string.Compare("Afgehandeld", Application.WorkFlow.TranslateStatus(mark), true) != 0)
										{
											sCollectorLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]);
											break;
										}
									}
								}
							}

							if (LinkType != LinkType.Collect || sCollectorLinkInstanceKey.Length == 0)
							{
								CreateNewLinkInstance(sWFInstanceKey, diMainItem, diWflSourceItem, diNewWFLinkInstance, sEveryoneLinkInstsPath, bInstantiatedFromForwardedAction);
							}
							else
							{
								//Vanuit de CollectorLinkInstance::CollectGroups() wordt een query gedaan
								diNewWFLinkInstance.ItemKey = sCollectorLinkInstanceKey;
								diNewWFLinkInstance.MainItem = diMainItem;
								IDornenoItemCollectLinkInstance diCollectorLinkInstance = (IDornenoItemCollectLinkInstance)diNewWFLinkInstance;
								AppendLinkInstanceToWFPath(diNewWFLinkInstance, sSourceWfLinkInstanceKey);
								if (diCollectorLinkInstance.IsCollectorCompleted() ) 
								{
									diNewWFLinkInstance.ItemDataRow["MARK"] = "Afgehandeld";
									diNewWFLinkInstance.ItemDataRow["PROCESSED"] = "Y";
									diNewWFLinkInstance.ItemDataRow["DATE2"] = DateTime.Now;
									diNewWFLinkInstance.SkipMainItemMacroUpdate = true;
									diNewWFLinkInstance.Commit();
								}
							}
							if (sCollectorLinkInstanceKey.Length == 0)
								UpdateWFPath(diNewWFLinkInstance, sSourceWfLinkInstanceKey, sEveryoneLinkInstsPath);
							// Forwarded instantiations send no activity mail.
							if (!bInstantiatedFromForwardedAction)
								diNewWFLinkInstance.EmailActivity();

							// #122100: Distribution algorithm 'Iedereen'
							if (!bInstantiatedFromForwardedAction && UsesDistAlgoEveryone) 
							{
								CreateEveryoneDistributionLinks(sWFInstanceKey, diMainItem, diWflSourceItem, diNewWFLinkInstance, sEveryoneLinkInstsPath);
							}
						}
					}
				}

				return diNewWFLinkInstance;
			}
			finally
			{
				if (bRestoreAlreadyInstantiatingWfAction)
				{
					Application.Cache.ExpiringCache[sAlreadyInstantiatingCacheKey] = false;
					TimeSpan durationBetween = DateTime.Now.Subtract(startOfInstantiatingSubLinks);
					Application.Performance.SubmitTimespanToPerformanceCounter(DornenoDoc.PerformanceCounters.DornenoPerformanceCounterType.Furturama, durationBetween);
				}
			}
		}

		private void SkipZeroDayWaitLinkInstance(IDornenoItem diMainItem, string sWFInstanceKey, IDornenoItemWFLinkInstance diWflSourceItem)
		{
			try
			{
				// Every following link is instantiated with the original source, so those links
				// take their path from it. An exception stops the remaining links and is traced
				// and passed on.
				string[] asLinks = Application.WorkFlow.GetNextLinksForLink(this);
				if (asLinks != null)
				{
					foreach (string sItem in asLinks)
					{
						// Create LinkInstance based on Link
						IDornenoItemWFLink diWFLink = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItem, Application, "WORKFLOWLINK") as IDornenoItemWFLink;
						diWFLink.Instantiate(sWFInstanceKey, diMainItem, diWflSourceItem);
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				throw;
			}
		}

		private void CreateNewLinkInstance(string sWFInstanceKey, IDornenoItem diMainItem, IDornenoItemWFLinkInstance diSourceWfLinkInstance, IDornenoItemWFLinkInstance diNewWfLinkInstance, string sEveryoneLinkInstsPath, bool bInstantiatedFromForwardedAction)
		{
			try
			{
				if (sWFInstanceKey.Length > 0 && diMainItem != null && diNewWfLinkInstance != null)
				{
					// The current setting is kept so it can be restored at the end; forwarded
					// instantiation disables math macros only for the duration of this call.
					bool bSkipMathMacros = diNewWfLinkInstance.DisableMathMacros;
					// FB 16321 Forward applies to following workflowlinkinstances
					if (bInstantiatedFromForwardedAction)
					{
						diNewWfLinkInstance.DisableMathMacros = true;
					}
					diNewWfLinkInstance.NewItem(diMainItem, this, sWFInstanceKey);
					diNewWfLinkInstance.LinkItemByKey(sWFInstanceKey, "WFINSTANCELINK");

					if (diSourceWfLinkInstance != null) UpdateWFPath(diNewWfLinkInstance, diSourceWfLinkInstance.ItemKey, sEveryoneLinkInstsPath); 
					diNewWfLinkInstance.SkipMainItemMacroUpdate = true;

					// Do not save the new LinkInstance;
					// LinkInstances for cascaded actions require additional processing before they are saved.
					if (bInstantiatedFromForwardedAction)
						diNewWfLinkInstance.DisplayContext["InstantiatedFromForwardedAction"] = true;

					// FB 15662 Overtijd overnemen naar volgende WFLinkInstance
					if (diSourceWfLinkInstance != null)
					{
						// The delay is carried over before CreateLinks and Commit, so the delay
						// field is saved together with the new instance.
						TransferDelayToNextLinkInstance(diMainItem, diSourceWfLinkInstance, diNewWfLinkInstance);
						diNewWfLinkInstance.CreateLinks(sWFInstanceKey, diSourceWfLinkInstance.ItemKey);
					}
					// Forwarded instances are left unsaved here; the caller sees this through the
					// DisplayContext flag set above.
					if (!bInstantiatedFromForwardedAction)
						diNewWfLinkInstance.Commit();

					// Passed by ref, so UpdateDefaultFields may change the list. The listed fields
					// keep the values set by the workflow and are not overwritten by defaults.
					string sExceptFields = "|MARK|DATE1|DATE2|DATE3|PROCESSED|TEXT5|TEXT7|TEXT9|TEXT3|";
					diNewWfLinkInstance.UpdateDefaultFields(ref sExceptFields, base.ItemKey, false);
					diNewWfLinkInstance.DisableMathMacros = bSkipMathMacros;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				throw;
			}
		}
		/// <summary>
		/// Transfer the overtime of the source linkinstance to the next linkinstance
		/// </summary>
		/// <param name="diMainItem"></param>
		/// <param name="diSourceWfLinkInstance"></param>
		/// <param name="diNewWfLinkInstance"></param>
		internal static void TransferDelayToNextLinkInstance(IDornenoItem diMainItem, IDornenoItemWFLinkInstance diSourceWfLinkInstance, IDornenoItemWFLinkInstance diNewWfLinkInstance)
		{
			// Nothing is transferred unless the main item is a folder with a case type and the
			// configured delay field exists. Exceptions are traced and leave the new instance
			// without a delay value.
			try
			{
				if (!(diMainItem is IDornenoItemFolder))
				{
					return;
				}

				IDornenoItemFolder diCase = diMainItem as IDornenoItemFolder;
				if (diCase == null || diCase.CaseType == null)
				{
					return;
				}

				DateTime dtStop = DornenoGlobal.ConvertNullToDate(diSourceWfLinkInstance.ItemDataRow["DATE2"]);
				DateTime dtDueDate = DornenoGlobal.ConvertNullToDate(diSourceWfLinkInstance.ItemDataRow["DATE3"]);
				if (DateTime.Compare(DateTime.MinValue, dtStop) == 0)
				{
					return;//bron WFLI was niet beëindigd
				}

				if (DateTime.Compare(DateTime.MinValue, dtDueDate) == 0)
				{
					return;//bron WFLI had geen streefdatum en kon geen vertraging hebben
				}

				// Positive when the source stopped after its due date, negative when it stopped
				// early. Due at noon and stopped 36 hours later gives 1.5.
				double dOvertime = dtStop.Subtract(dtDueDate).TotalDays;
				string sWorkflowDelayFieldName = diNewWfLinkInstance.Application.Config.WorkflowDelayField;
				if (string.IsNullOrEmpty(sWorkflowDelayFieldName))
				{
					return;//ItemSetting 'workflow delay_field' ontbreekt
				}

				if (GoingToPreviousDecision(diSourceWfLinkInstance, diNewWfLinkInstance))
				{
					// On a loop back to an earlier decision, the due date comes from the first
					// instance of that decision. The delay is that instance's stored delay plus
					// the days from its start to this start (or to now when DATE1 is empty). A
					// stored delay of 2 and a first start 5 days earlier gives 7.
					DataRow drFirstInstance = GetDataRowForFirstInstanceOfLink(diNewWfLinkInstance, new string[] { "DATE1", "DATE3", sWorkflowDelayFieldName });
					if (drFirstInstance != null)
					{
						diNewWfLinkInstance.ItemDataRow["DATE3"] = drFirstInstance["DATE3"];
						dOvertime = DornenoGlobal.ConvertNullToDouble(drFirstInstance[sWorkflowDelayFieldName]);
						DateTime dtDate1 = DornenoGlobal.ConvertNullToDate(diNewWfLinkInstance.ItemDataRow["DATE1"]);
						if (dtDate1 == DateTime.MinValue)
							dtDate1 = DateTime.Now;
						DateTime dtStartOfCycle = DornenoGlobal.ConvertNullToDate(drFirstInstance["DATE1"]);
						dOvertime += dtDate1.Subtract(dtStartOfCycle).TotalDays;
					}
				}

				diNewWfLinkInstance.ItemDataRow[sWorkflowDelayFieldName] = dOvertime;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// True when a LinkInstance of class DecisionLinkInstance refers to a decision that was already done
		/// </summary>
		/// <param name="diSourceWfLinkInstance"></param>
		/// <param name="diNewWfLinkInstance"></param>
		/// <returns></returns>
		private static bool GoingToPreviousDecision(IDornenoItemWFLinkInstance diSourceWfLinkInstance, IDornenoItemWFLinkInstance diNewWfLinkInstance)
		{
			// Only a decision-to-decision step counts. It is a loop back when the target link's
			// IT_SEQUENCE is lower than the source link's.
			if (diSourceWfLinkInstance is IDornenoItemDecisionLinkInstance && diNewWfLinkInstance is IDornenoItemDecisionLinkInstance)
			{
				int sourceSequence = DornenoGlobal.ConvertNullToInt32(diSourceWfLinkInstance.WorkflowLink.ItemDataRow["IT_SEQUENCE"]);
				int destinationSequence = DornenoGlobal.ConvertNullToInt32(diNewWfLinkInstance.WorkflowLink.ItemDataRow["IT_SEQUENCE"]);
				return destinationSequence < sourceSequence;
			}

			return false;
		}

		private static DataRow GetDataRowForFirstInstanceOfLink(IDornenoItemWFLinkInstance diWfLinkInstance, string[] asItemFieldsForDataRow)
		{
			try
			{
				string sWorkflowInstanceKey = diWfLinkInstance.WorkflowInstanceKey;
				string sWorkflowLinkKey = diWfLinkInstance.WorkflowLink.ItemKey;
				DateTime createdDate = DornenoGlobal.ConvertNullToDate(diWfLinkInstance.ItemDataRow["ITEM_CREATED"]);
				if (createdDate == DateTime.MinValue)
					createdDate = DateTime.Now;

				// The field list becomes "I.DATE1, I.DATE3, I.<delay field>". Only instances
				// created strictly before this one count, and after ordering by R.SEQUENCE the
				// first returned row is taken as the first instance. Null is returned when there
				// is none or the query fails.
				string sQuery = string.Format("SELECT I.{0} FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY={1} AND R.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R.ITEMREL_DELETED IS NULL AND I.ITEM_KEY=R.CHILD_KEY AND I.IT_PARENT_KEY={2} AND I.ITEM_DELETED IS NULL AND I.ITEM_CREATED < {3} ORDER BY R.SEQUENCE",
				  string.Join(", I.", asItemFieldsForDataRow),
				  diWfLinkInstance.Application.DataConn.SqlEncode(sWorkflowInstanceKey),
				  diWfLinkInstance.Application.DataConn.SqlEncode(sWorkflowLinkKey),
				  diWfLinkInstance.Application.DataConn.DateToSqlRaw(createdDate, true, diWfLinkInstance.Application.DataConn.DbType));

				// Obtain the first ever instance of this WFLink
				// We can not select TOP(1), because Access does not support it :(.
				return diWfLinkInstance.Application.DataConn.SqlFirstRow(sQuery, Index.ITEM_PRIMKEY_IX, "R");

			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return null;
		}

		/// <summary>
		/// Create a new LinkInstance per person in the UserRole based on this link 
		/// </summary>
		/// <param name="sWFInstanceKey">WorkFlowInstance key the LinkInstance should belong to</param>
		/// <param name="diMainItem">The case</param>
		/// <param name="diSourceWFLinkInstance">The source LinkInstance from which this LinkInstance was called</param>
		/// <param name="diFirstWFLinkInstance">The first LinkInstance created in a distribution for everyone</param>
		/// <param name="sEveryoneLinkInstsPath">The key to each of LinkInstances in a distribution for everyone</param>
		private void CreateEveryoneDistributionLinks(string sWFInstanceKey, IDornenoItem diMainItem, IDornenoItemWFLinkInstance diSourceWFLinkInstance, IDornenoItemWFLinkInstance diFirstWFLinkInstance, string sEveryoneLinkInstsPath)
		{
			try
			{
				// One more instance is created per member of the first instance's role. The member
				// whose full name equals the first instance's handler (case-insensitive) is
				// skipped, because the first instance already covers that member.
				if (sWFInstanceKey.Length > 0 && diMainItem != null && diFirstWFLinkInstance != null && diFirstWFLinkInstance != null)
				{
					DornenoUserRole userRole = new DornenoUserRole(Application, diFirstWFLinkInstance.UserRoleKey);
					DataSet ds = userRole.GetUsersWithinRole();
					// WorkflowLink has a UserRole, thus it can be negotiated
					if (ds != null && ds.Tables.Count > 0 && ds.Tables[0] != null 
						&& ds.Tables[0].Rows.Count > 0)
					{
						string sUserName = string.Empty;
						foreach (DataRow drUser in ds.Tables[0].Rows)
						{
							sUserName = DornenoUser.GetFullNameFromDataRow(Application, drUser);

							if (string.Compare(diFirstWFLinkInstance.ActionHandler, sUserName, true) != 0)
							{
								// Create LinkInstance based on Link
								IDornenoItemWFLinkInstance diWFLinkInstance = Dorneno.DornenoApp.WorkFlow.GetLinkInstanceFromLinkType(LinkType);
								diWFLinkInstance.Application = Application;
								diWFLinkInstance.MainItem = diMainItem;
								diWFLinkInstance.MainItemKey = diMainItem.ItemKey;
								// Onderliggende WFLI's
								diWFLinkInstance.WorkflowLink = this;
								// Each copy gets its handler from the member's ITEM_KEY instead of
								// the distribution algorithm.
								diWFLinkInstance.CalculatedHandlerKey = (DornenoGlobal.ConvertNullAndTrim(drUser["ITEM_KEY"]));

								// FB17765
								CreateNewLinkInstance(sWFInstanceKey, diMainItem, diFirstWFLinkInstance, diWFLinkInstance, sEveryoneLinkInstsPath, false);
								diWFLinkInstance.EmailActivity();
								// The WFLINKINSTDISTEVERYONE relation lets the first instance find
								// its copies when checking whether everyone has handled it.
								diFirstWFLinkInstance.LinkItemByKey(diWFLinkInstance.ItemKey, "WFLINKINSTDISTEVERYONE", false);
							}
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

		private void UpdateWFPath(IDornenoItemWFLinkInstance diLinkInstance, string sSourceWFItemKey, string sEveryoneLinkInstsPath)
		{
			try
			{
				// Nothing is saved without a source key. The saved path is the source's path
				// extended with the source key and then each key of the '|'-separated everyone
				// path.
				if (sSourceWFItemKey.Length > 0 && diLinkInstance != null)
				{
					string sPath = Application.WorkFlow.GetPath(sSourceWFItemKey);
					DornenoGlobal.AddStringToList(ref sPath, sSourceWFItemKey, ",");
					// #122616: Append the hierarchy from the first to the parent...
					if (sEveryoneLinkInstsPath.Length > 0)
					{
						foreach (string sEveryoneLinkInstKey in sEveryoneLinkInstsPath.Split('|'))
							DornenoGlobal.AddStringToList(ref sPath, sEveryoneLinkInstKey, ",");
					}
					Application.WorkFlow.SavePath(diLinkInstance.ItemKey, sPath);
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		private bool AppendLinkInstanceToWFPath(IDornenoItemWFLinkInstance diLinkInstance, string sSourceWFItemKey)
		{
			try
			{
				string sPath = Application.WorkFlow.GetPath(diLinkInstance.ItemDataRow);
				// Saves only when the instance already has a path and the source key is not yet in
				// it. IndexOf is a substring test, so a key contained in a longer key also counts
				// as present. Returns true only when the path was saved.
				if (sPath.Length > 0 && sPath.IndexOf(sSourceWFItemKey) < 0)
				{
					DornenoGlobal.AddStringToList(ref sPath, sSourceWFItemKey);
					Application.WorkFlow.SavePath(diLinkInstance.ItemKey, sPath);
					return true;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return false;
		}

		#endregion Special Properties

		#region Calculator Methods
		////////////////////////////////////////////////////////////////////////////////
		//Calculator Methods
		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Determine if UseWeekDays is selected
		/// </summary>
		/// <returns>TRUE if check has been set for weekdays</returns>
		public bool UseWeekDays()
		{
			return ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL6"]);
		}

		/// <summary>
		/// Calculate the total number of days for all links
		/// </summary>
		/// <param name="sWFInstanceKey">Key of the WorkflowInstance</param>
		/// <param name="bIncludeTooLate">Switch to determine if you want to take to late in the calculation</param>
		/// <param name="bIncludeSubLinks">Switch to determine if you want to take the sub links and decisions in account (optional false)</param>
		/// <returns>Double containing the number of days this link must take (including late)</returns>
		public double GetTotalTime(string sWFInstanceKey, bool bIncludeTooLate, bool bIncludeSubLinks) 
		{
			string[] asPreviousKeys = null;
			return GetTotalTime(sWFInstanceKey, bIncludeTooLate, bIncludeSubLinks, ref asPreviousKeys);
		}

		/// <summary>
		/// Calculate the total number of days for all links
		/// </summary>
		/// <param name="sWFInstanceKey">Key of the WorkflowInstance</param>
		/// <param name="bIncludeTooLate">Switch to determine if you want to take to late in the calculation</param>
		/// <param name="bIncludeSubLinks">Switch to determine if you want to take the sub links and decisions in account (optional false)</param>
		/// <param name="asPreviousKeys">List containing all linkkeys that have been analized, to prevent rescanning</param>
		/// <returns>Double containing the number of days this link must take (including late)</returns>
		public double GetTotalTime(string sWFInstanceKey, bool bIncludeTooLate, bool bIncludeSubLinks, ref string[] asPreviousKeys) 
		{
			double dNormalTime = 0, dSubLinkTime = 0, dMaxChildTime = 0;
			
			//Check for recursiveness
			if (asPreviousKeys != null && Array.IndexOf(asPreviousKeys, ItemKey) >= 0) return (0);
			
			int iDim=1;
			if ( asPreviousKeys == null )
			{
				asPreviousKeys = new string[1];
				asPreviousKeys[0] = ItemKey;
			}
			else
			{
				// The array grows by one per visited link and is handed back by ref, so sibling
				// branches see the keys added below them.
				iDim = asPreviousKeys.Length + 1;
				string[] asCopy = new string[iDim];
				Array.Copy(asPreviousKeys, 0, asCopy, 0, iDim-1);
				asPreviousKeys = asCopy;
				asCopy = null;
				asPreviousKeys[iDim-1] = ItemKey;
			}

			//Verify if the standard field NUM5 has been filled in  (Saldo)
			if (ItemDataRow != null && DornenoGlobal.ConvertNullAndTrim(ItemDataRow["NUM5"]).Length > 0)
			{
				dNormalTime = Convert.ToDouble(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["NUM5"]));
			}

			//Calculate all links asociated with this link
			if (bIncludeSubLinks)
			{
				//Obtain all subitems
				foreach ( DataRow dr in GetSubLinks().Tables[0].Rows)
				{
					//Determine the time for this new link
					dSubLinkTime = new DornenoItemWFLink(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]), Application).GetTotalTime(sWFInstanceKey, bIncludeTooLate, bIncludeSubLinks, ref asPreviousKeys);
					//Determine if we should use the max time or the normal time
					if (LinkType == LinkType.Decision)
					{
						//Use the maximum time	
						if (dSubLinkTime > dMaxChildTime)
						{
							//Check which decision has the biggest potential chance of continueing the workflow
							dMaxChildTime = dSubLinkTime;
						}
					}
					else
					{
						//Just add the time
						dNormalTime += dSubLinkTime;
					}
				}
				if (LinkType == LinkType.Decision)
				{
					//Add all children 
					dNormalTime += dMaxChildTime;
				}
			}
			return dNormalTime;
		}
		#endregion Calculator Methods

		#region Decision Properties
		////////////////////////////////////////////////////////////////////////////////
		//Decision Properties
		////////////////////////////////////////////////////////////////////////////////
		public LinkDecisionType DecisionType
		{
			get 
			{
				if (LinkType == LinkType.Decision)
				{
					if (string.Compare(ItemType2, "CHECKLIST", true) == 0)
					{
						return LinkDecisionType.Checklist;
					}
					else if (string.Compare(ItemType2, "WORKFLOWINSTANCE", true) == 0)
					{
						return LinkDecisionType.SubWorkflow;
					}
					else if (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL1"]), "1") == 0)
					{
						return LinkDecisionType.Manual;
					}
					else if (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL1"]), "0") == 0)
					{
						return LinkDecisionType.Automatic;
					}
				}
				return LinkDecisionType.None; 
			}
		}

		#endregion Decision Properties

		#region Action Properties
		////////////////////////////////////////////////////////////////////////////////
		//Action Properties
		////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// [Uit ITEM NAME1] Handler for this action
		/// </summary>
		public string ActionHandler
		{
			get 
			{
				try
				{
					// The placeholders are returned unchanged; a real key is resolved to the
					// user's full name.
					if (UserItemKey.Length > 0 && string.Compare(UserItemKey, "%HANDLER%", true) != 0 && string.Compare(UserItemKey, "%PREVHANDLER%", true) != 0)
					{
						DornenoItemUser du;
						//Determine User
						du = new DornenoItemUser(UserItemKey, Application);
						return (du.FullName());
					}
					else
					{
						return (UserItemKey);
					}
				}
				catch(Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
				return (String.Empty);
			}
		}

		/// <summary>
		/// [IT_PARENT_KEY='USRINFO'] User who will handle this action
		/// </summary>
		public string UserItemKey
		{
			get 
			{
				try
				{
					if (m_sUserItemKey == null)
					{
						// Set to empty before the query. A link type without a handler, a missing
						// relation or a failed query all leave an empty key that is not queried
						// again.
						m_sUserItemKey = String.Empty;
						// Only query if the LinkType can be an action
						if (DornenoApp.WorkFlow.LinkTypeCanHaveActionHandler(LinkType))
						{
							string sQuery="SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) 
								+ " AND CHILD_TYPE='USRINFO'"
								+ " AND ITEMREL_DELETED IS NULL";
							m_sUserItemKey = (Application.DataConn.SqlFirstString(sQuery));
						}
					}
					return m_sUserItemKey;
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// [Uit ITEM SUBJECT1] UserRole that is related to this action
		/// </summary>
		public string UserRoleKey
		{
			get 
			{
				// For other link types the value comes from an earlier load, if one happened.
				if (DornenoApp.WorkFlow.LinkTypeCanHaveActionHandler(LinkType))
				{
					FetchUserRoleActionCodeAndDistAlgoDetail();
				}
				return this.m_sUserRoleKey;
			}
		}

		/// <summary>
		/// [Uit ITEM SUBJECT1] Name of the UserRole that is related to this action
		/// </summary>
		public string UserRoleName
		{
			get 
			{
				if (DornenoApp.WorkFlow.LinkTypeCanHaveActionHandler(LinkType))
				{
					FetchUserRoleActionCodeAndDistAlgoDetail();
				}
				return m_sUserRoleName;
			}
		}
	
		/// <summary>
		/// Key of the action code that is related to this action
		/// </summary>
		public string ActionCodeKey
		{
			get 
			{
				FetchUserRoleActionCodeAndDistAlgoDetail();
				return m_sActionCodeKey;
			}
		}
	
		/// <summary>
		/// [Uit ITEM SUBJECT1] Name of the action code that is related to this action
		/// </summary>
		public string ActionCodeName
		{
			get 
			{
				FetchUserRoleActionCodeAndDistAlgoDetail();
				return (m_sActionCodeName); }
		}

		/// <summary>
		/// Distribution algorithm that is related to this action
		/// </summary>
		public string DistributionAlgorithm
		{
			get 
			{
				FetchUserRoleActionCodeAndDistAlgoDetail();
				return m_sDistributionAlgo; 
			}
		}

		/// <summary>
		/// Standard time assigned to this link
		/// </summary>
		/// <returns>The standard time of this link, 0 when there is no item data</returns>
		public double StandardTime
		{
			get
			{
				if (ItemDataRow == null) return 0;
				if (String.Compare(ItemType2, "WORKFLOWINSTANCE", true) == 0)
				{
					
					// A sub-workflow link takes NUM6 of the item keyed by ParentItem instead of
					// its own NUM5.
					return DornenoDoc.DornenoGlobal.ConvertStrToNum(new DornenoItem.DornenoItemWFInstance(this.ParentItem, this.Application ).ItemDataRow["NUM6"].ToString());
				}
				else
				{
					return DornenoDoc.DornenoGlobal.ConvertStrToNum(ItemDataRow["NUM5"].ToString());
				}
			}
		}

		/// <summary>
		/// [NUM6] HOW DO WE HANDLE THE FORWARD ACTION ?
		/// </summary>
		public ForwardType ForwardType
		{
			get { return (ForwardType)DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM6"]); }
		}

        private void FetchUserRoleActionCodeAndDistAlgoDetail()
        {
            try
            {
                // Loaded once per object. The flag is set only after the loop, so a failed query
                // is retried on the next call.
                if (m_bDataLoaded) return;
                // User role; Action Code; 
                string sQuery = "SELECT I.ITEM_KEY, I.SUBJECT1, R.CHILD_TYPE, R.CHILD_KEY FROM ITEMREL R LEFT OUTER JOIN ITEM I ON R.CHILD_KEY = I.ITEM_KEY WHERE R.PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND R.CHILD_TYPE IN ('USRROLE','ACTION','DISTRIBUTIONALGORITHM') AND I.ITEM_DELETED IS NULL AND R.ITEMREL_DELETED IS NULL";
                DataSet ds = new DataSet();
                Application.DataConn.SqlQuery(sQuery, ds, "DISTALGO", Index.ITEM_PRIMKEY_IX, "R");
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        //Based on Item type determine if we have to look at user role, actioncode or distributionAlgorithm
                        switch (DornenoGlobal.ConvertNullAndTrim(dr["CHILD_TYPE"]).ToUpper())
                        {
                            case ("USRROLE"):
                                m_sUserRoleKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                                if (m_sUserRoleKey.Length == 0)
                                {
                                    m_sUserRoleKey = DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]);
                                }
                                m_sUserRoleName = DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]);
                                break;
                            case ("ACTION"):
                                m_sActionCodeKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                                m_sActionCodeName = DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]);
                                break;
                            case ("DISTRIBUTIONALGORITHM"):
                                m_sDistributionAlgo = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                                // Known algorithm codes are kept as the key; anything else,
                                // including an empty key, is replaced by SUBJECT1. The surrounding
                                // pipes prevent a partial code from matching.
                                if (DISTALGOLIST.IndexOf("|" + m_sDistributionAlgo + "|") < 0)
                                {
                                    m_sDistributionAlgo = DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                m_bDataLoaded = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }

		public string StatusTableValueKey
		{
			get {return (GetFieldValue("TITLE")); }
		}

		public string ResultTableValueKey
		{
			get 
			{
				return (GetFieldValue("DEPARTMENT")); 
			}
		}
		private string GetFieldValue(string sFieldName) 
		{
			string sResult = String.Empty;
			// Empty when the column is missing or the item does not exist.
			if (sFieldName != null && sFieldName.Length > 0 && ItemDataRow != null && ItemDataRow.Table.Columns.Contains(sFieldName) && Exists)
			{
				sResult = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sFieldName]);
			}
			return sResult;
		}

		/// <summary>
		/// Determine if the LinkInstances are handled by the distribution algorithm 'everyone'
		/// </summary>
		public bool UsesDistAlgoEveryone
		{
			get
			{
				try
				{
					// Queried on every get. Only a relation whose CHILD_KEY is exactly the code
					// counts, not the SUBJECT1 fallback used by DistributionAlgorithm.
					string sQuery = "SELECT COUNT(CHILD_KEY) FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey)
						+ " AND CHILD_TYPE='DISTRIBUTIONALGORITHM'"
						+ " AND CHILD_KEY = 'DISTALGOEVERYONE'"
						+ " AND ITEMREL_DELETED IS NULL";
					return Application.DataConn.SqlFirstNum(sQuery) > 0;
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
				}
				return false;
			}
		}

		/// <summary>
		/// Gets/Sets the type of processing that is done 
		/// </summary>
		public WaitingType WaitingType
		{
			get { return (WaitingType)DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM4"]); }
			set { ItemDataRow["NUM4"] = (int)value; }
		}

		/// <summary>
		/// Restores the decision table and the table values that are linked to this link via its decisions.
		/// </summary>
		/// <returns>True when decision table values were found and restored</returns>
		public bool RestoreDecisionTableValues()
		{
			try
			{
				string decisionTableKey = DecisionTableKey;
				if (!string.IsNullOrEmpty(decisionTableKey))
				{
					var deletedValues = new System.Collections.Generic.List<string>();
					string decisionTableValueQuery = String.Format("SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY={0} AND CHILD_TYPE='DECISION' AND ITEMREL_DELETED IS NULL", Application.DataConn.SqlEncode(ItemKey));
					using (var dsDecisions = new System.Data.DataSet())
					{
						Application.DataConn.SqlQuery(decisionTableValueQuery, dsDecisions, "DECISIONS", Index.ITEM_PRIMKEY_IX);
						if (dsDecisions.Tables.Count > 0)
						{
							var memoXml = new XmlDocument();
							foreach (DataRow drDecision in dsDecisions.Tables[0].Rows)
							{
								// To obtain the exact result of a key, we need to parse the value in <actionResult>
								string sMemo = Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(drDecision[0]));
								
								// Only memos in this form carry an outcome. InnerText is the text
								// of the whole document, and memos that fail to parse are ignored.
								// The catch-all outcome has no table value.
								if (sMemo.StartsWith("<decision><actionResult><is>", StringComparison.OrdinalIgnoreCase))
								{
									// Determine the first child
									try
									{
										memoXml.LoadXml(sMemo);
										string result = memoXml.InnerText;
										if (result != "DECOSDOC_ALL_OTHER_CASES")
										{
											deletedValues.Add(result);
										}
									}
									catch (Exception) { }
								}
							}
						}
					}
					if (deletedValues.Count > 0)
					{
						DornenoItem.DornenoItemTable dt;
						// An update that affects a row means the table item exists and is now
						// undeleted. Otherwise a new table is created with this key and a name
						// derived from the workflow.
						if (Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED=NULL WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(decisionTableKey)) > 0)
						{
							dt = new DornenoItem.DornenoItemTable(decisionTableKey, Application);
						}
						else
						{
							dt = new DornenoItem.DornenoItemTable();
							dt.Application = Application;
							var defaultResultsTable = DeriveTableNameFromWorkflowName();
							dt.NewItem(decisionTableKey, defaultResultsTable);
						}
						using (var dsTableValues = new System.Data.DataSet())
						{
							// Within each SUBJECT1, rows without ITEM_DELETED come first.
							// FindMatchingRow then returns a live row when one exists, so a
							// deleted duplicate is undeleted only when no live row matches.
							decisionTableValueQuery = String.Format("SELECT ITEM_KEY, SUBJECT1, ITEM_DELETED FROM ITEM WHERE IT_PARENT_KEY={0} AND ITEMTYPE_KEY='TABLECON' AND SUBJECT1 IS NOT NULL AND NUM1=1 ORDER BY SUBJECT1, ITEM_DELETED", Application.DataConn.SqlEncode(decisionTableKey));
							if (Application.DataConn.DbType == DbProvider.Oracle)
							{
								// Oracle sorts NULL after 'not NULL' by default
								decisionTableValueQuery += " NULLS FIRST";
							}
							Application.DataConn.SqlQuery(decisionTableValueQuery, dsTableValues, "TABLEVALUES", Index.A1_IX);
							foreach (string decisionTableValue in deletedValues)
							{
								DataRow tableValue = FindMatchingRow(dsTableValues, decisionTableValue);
								if (tableValue == null)
								{
									dt.AddTableValue(decisionTableValue, decisionTableValue, false);
								}
								else if (!tableValue.IsNull(2))
								{
									Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED=NULL WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(tableValue[0]));
								}
							}
						}
						// True once any outcomes were found, even when every value was already
						// present.
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return false;
		}

		private string DeriveTableNameFromWorkflowName()
		{
			// "Zaken-Bouw Versie 3" becomes "Bouw-resultaat V3".
			return this.Workflow.WorkflowName.Replace("Zaken-", String.Empty).Replace(" Versie ", "-resultaat V");
		}

		private DataRow FindMatchingRow(DataSet dsTableValues, string sDecisionTableValue)
		{
			if (dsTableValues.Tables != null && dsTableValues.Tables.Count > 0)
			{
				foreach (DataRow dr in dsTableValues.Tables[0].Rows)
				{
					if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr[1]), sDecisionTableValue, true) == 0)
					{
						return dr;
					}
				}
			}
			return null;
		}

		public System.Collections.Generic.List<string> TableValuesNotInLatestVersion(string sTableItemKey, System.Data.DataSet dsTableValues)
		{
			var tableValuesNotInLatestVersion = new System.Collections.Generic.List<string>();
			try
			{
				string sTableName = Application.Item.QueryField("TEXT1", sTableItemKey);
				// The prefix runs up to and including "-resultaat V". "Bouw-resultaat V3" gives
				// prefix "Bouw-resultaat V" and version 3. A name with the tag at position 0 or
				// without it yields an empty list.
				int iResultTagEnd = sTableName.LastIndexOf("-resultaat V", StringComparison.OrdinalIgnoreCase);
				if (iResultTagEnd > 0)
				{
					string sTableNamePrefix = sTableName.Substring(0, iResultTagEnd + "-resultaat V".Length);
					int iHighestVersionNr = GetTableVersion(sTableName, sTableNamePrefix);
					string sTableQuery = "SELECT ITEM_KEY, TEXT1 FROM ITEM WHERE IT_PARENT_KEY='TABLEMENU' AND ITEMTYPE_KEY='CONTAINER' AND ITEMTYPE_KEY2='TABLECON' AND ITEM_DELETED IS NULL"
						+ " AND TEXT1 LIKE " + Application.DataConn.SqlEncode(sTableNamePrefix + "%")
						+ " AND ITEM_KEY <> " + Application.DataConn.SqlEncode(sTableItemKey);
					string sNewestTableItemKey = null;
					using (DataSet dsTables = new DataSet())
					{
						Application.DataConn.SqlQuery(sTableQuery, dsTables, "TABLES", Index.A1_IX);
						if (dsTables.Tables.Count > 0)
						{
							int iCurrentHighestVersionNr = iHighestVersionNr;
							foreach (DataRow drTable in dsTables.Tables[0].Rows)
							{
								string sCurrentTableName = DornenoGlobal.ConvertNullAndTrim(drTable[1]);
								int iCurrentVersionNr = GetTableVersion(sCurrentTableName, sTableNamePrefix);
								// Only tables with a higher version than the given one count.
								// Without one, the list stays empty.
								if (iCurrentVersionNr > iCurrentHighestVersionNr)
								{
									iCurrentHighestVersionNr = iCurrentVersionNr;
									sNewestTableItemKey = DornenoGlobal.ConvertNullAndTrim(drTable[0]);
								}
							}
						}
						if (sNewestTableItemKey != null)
						{
							// Values with TEXT2 set or BOL1 set to a value other than '0' are not
							// counted as present in the newest table.
							sTableQuery = "SELECT DISTINCT TEXT1 FROM ITEM WHERE IT_PARENT_KEY=" + Application.DataConn.SqlEncode(sNewestTableItemKey) + " AND ITEMTYPE_KEY='TABLECON' AND TEXT1 IS NOT NULL AND TEXT2 IS NULL AND ITEM_DELETED IS NULL AND (BOL1 IS NULL OR BOL1 = '0')";
							var tableValuesInLatestVersion = new System.Collections.Generic.List<string>();
							using (DataSet dsTableValuesInLatestVersion = new DataSet())
							{
								Application.DataConn.SqlQuery(sTableQuery, dsTableValuesInLatestVersion, "TABLEVALUES", Index.A1_IX);
								if (dsTableValuesInLatestVersion.Tables.Count > 0)
								{
									foreach (DataRow drTableValue in dsTableValuesInLatestVersion.Tables[0].Rows)
									{
										tableValuesInLatestVersion.Add(DornenoGlobal.ConvertNullAndTrim(drTableValue[0]));
									}
								}
							}
							// The given DataSet must hold a "TABLEVALUES" table with a TEXT1
							// column. List.Contains compares case-sensitively.
							foreach (DataRow drTableValue in dsTableValues.Tables["TABLEVALUES"].Rows)
							{
								string sTableValue = DornenoGlobal.ConvertNullAndTrim(drTableValue["TEXT1"]);
								if (!tableValuesInLatestVersion.Contains(sTableValue))
								{
									tableValuesNotInLatestVersion.Add(sTableValue);
								}

							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return tableValuesNotInLatestVersion;
		}

		private int GetTableVersion(string sTableName, string sTableNamePrefix)
		{
			int iTableVersionNr;
			// A suffix that is not a plain number, such as "3a", gives 0 because TryParse sets the
			// result to 0 on failure.
			Int32.TryParse(sTableName.Substring(sTableNamePrefix.Length), out iTableVersionNr);
			return iTableVersionNr;
		}

		#endregion
    }
}
