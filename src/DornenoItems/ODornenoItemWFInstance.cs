/*
 * Represents one workflow instance item that joins a main item to the workflow definition stored
 * as its ParentItem. Most properties resolve their value on first read from the database, the
 * workflow row or the main item, cache it in a field, and reload cached objects when their key no
 * longer matches. CreateLinks ties a new instance to its main item, AddManualActivity adds child
 * WORKFLOWLINKINSTANCE items, and UnlinkFromItem moves the relation to an archive type, closes or
 * deletes the open children and deletes the instance once no undeleted children remain. The
 * remaining methods list, renumber, re-evaluate or delete those children, and derive postponement
 * data and the due date (DATE2) from the workflow row and the POSTPONEMENT table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.Search.Configuration;
using Dorneno.Search.Entities;

namespace Dorneno.DornenoItems {
	/// <summary>
	/// Most getters below fill a backing field on first use and reuse it afterwards, so whatever a
	/// setter, Init or a constructor leaves in a field decides what later reads return.
	/// </summary>
	public class ODornenoItemWFInstance : ODornenoItem, IDornenoItemWFInstance {
		/// <summary>
		/// A null value means the key has not been looked up yet; an empty string (set by the
		/// MainItem setter with null) is kept and never looked up again.
		/// </summary>
		string m_sMainItemKey;
		string m_sWorkflowType;
		/// <summary>
		/// Starts empty, and WorkflowName keeps retrying on each read while it stays empty.
		/// </summary>
		string m_sWorkflowName = string.Empty;
		/// <summary>
		/// Both null and empty make MainItemBookKey derive the value again.
		/// </summary>
		string m_sMainItemBookKey = string.Empty;
		/// <summary>
		/// Cached workflow definition; the Workflow getter rebuilds it whenever its ItemKey differs
		/// from ParentItem.
		/// </summary>
		DornenoItemWorkFlow m_Workflow;
		/// <summary>
		/// Cached main item; the MainItem getter reloads it whenever its ItemKey differs from
		/// MainItemKey.
		/// </summary>
		IDornenoItem m_MainItem;

		public ODornenoItemWFInstance()
			: base() {
		}

		public ODornenoItemWFInstance(string sItemKey)
			: this(sItemKey, null) {
		}

		/// <summary>
		/// Used for an existing instance: the main item key is left null so the MainItemKey getter
		/// fetches it lazily from the workflow service using ItemKey.
		/// </summary>
		public ODornenoItemWFInstance(string sItemKey, App app)
			: base() {
			base.ItemKey = sItemKey;
			m_sMainItemKey = null;
			base.Application = app;
			m_sMainItemBookKey = null;
		}

		/// <summary>
		/// Used for a new instance: ItemKey is not set here, only the main item key and the
		/// workflow type that CreateLinks later uses to build relation type names.
		/// </summary>
		public ODornenoItemWFInstance(string sMainItemKey, string sWorkflowType, App app)
			: base() {
			Init(sMainItemKey, sWorkflowType, app);
		}

		/// <summary>
		/// Can re-point an existing object; a previously cached m_MainItem is not cleared here, but
		/// the MainItem getter replaces it because its key no longer matches.
		/// </summary>
		public void Init(string sMainItemKey, string sWorkflowType, App app) {
			m_sMainItemKey = sMainItemKey;
			m_sWorkflowType = sWorkflowType;
			base.Application = app;
		}

		public string MainItemKey {
			get {
				// Lazy lookup through the workflow service, done only while the field is null.
				if (m_sMainItemKey == null)
					m_sMainItemKey = Application.WorkFlow.GetItemFromWorkFlowInstance(ItemKey);

				return m_sMainItemKey;
			}
			set { m_sMainItemKey = value; }
		}

		public string MainItemBookKey {
			get {
				// Derived from the INITIALS column of this item's row, falling back to
				// MainItem.ParentItem when INITIALS is blank. If ItemDataRow is null, the field is
				// returned unchanged, which may still be null or empty.
				if (m_sMainItemBookKey == null || m_sMainItemBookKey.Length == 0) {
					if (ItemDataRow != null) {
						m_sMainItemBookKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["INITIALS"]);
						if (m_sMainItemBookKey.Length == 0) {
							//if no initials found, book key should be the same as MainItem.ParentItem (we don't use MainItem.Parent.ParentItem, because it can be empty)
							m_sMainItemBookKey = MainItem.ParentItem;
						}
					}
				}

				return m_sMainItemBookKey;
			}
			set { m_sMainItemBookKey = value; }
		}

		public IDornenoItem MainItem {
			get {
				// Both branches load through the expiring cache; the else branch covers a main
				// item key changed by Init or the MainItemKey setter after the item was cached.
				if (m_MainItem == null)
					m_MainItem = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(MainItemKey, Application, null);
				else {
					if (m_MainItem.ItemKey != MainItemKey)
						m_MainItem = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(MainItemKey, Application, null);
				}

				return m_MainItem;
			}
			// Keeps the key in step with the object; a null item gives an empty key, which the
			// MainItemKey getter treats as resolved. The book key is cleared so it is derived
			// again for the new main item.
			set {
				m_MainItem = value;
				if (m_MainItem != null)
					m_sMainItemKey = m_MainItem.ItemKey;
				else
					m_sMainItemKey = string.Empty;

				m_sMainItemBookKey = string.Empty;
			}
		}

		public DornenoItemWorkFlow Workflow {
			get {
				// The workflow definition is built from ParentItem, so changing ParentItem makes
				// the next read build a new DornenoItemWorkFlow.
				if (m_Workflow == null)
					m_Workflow = new DornenoItemWorkFlow(ParentItem, Application);
				else {
					if (m_Workflow.ItemKey != ParentItem)
						m_Workflow = new DornenoItemWorkFlow(ParentItem, Application);
				}

				return m_Workflow;
			}
			set { m_Workflow = value; }
		}

		public bool IsManualWorkflow {
			// A manual workflow is recognised only by this exact ParentItem value; WorkflowName
			// and CreateLinks branch on the same value.
			get { return ParentItem.Equals("DECOSMANUALWORKFLOW");  }
		}

		public string WorkflowType {
			get {
				// Falls back to the main item's ItemType when no type was passed to Init; stays
				// null or empty if there is no main item. The value becomes the prefix of the
				// relation types "WF" and "ARCHIVEWF".
				if (m_sWorkflowType == null || m_sWorkflowType.Length == 0) {
					if (MainItem != null)
						m_sWorkflowType = MainItem.ItemType;
				}

				return m_sWorkflowType;
			}
		}

		public string WorkflowName {
			get {
				// Cached once non-empty. A manual workflow takes a localized string, any other
				// takes SUBJECT1 of the workflow row; if neither yields text, the lookup repeats
				// on the next read.
				if (m_sWorkflowName.Length == 0) {
					if (string.Compare(ParentItem, "DECOSMANUALWORKFLOW") == 0)
						m_sWorkflowName = this.Application.LoadString("DECOSMANUALWORKFLOW_NAME");
					else {
						if (this.Workflow != null && this.Workflow.ItemDataRow != null)
							m_sWorkflowName = DornenoGlobal.ConvertNullAndTrim(this.Workflow.ItemDataRow["SUBJECT1"]);
					}
				}
				return m_sWorkflowName;
			}
		}

		public string DisabledAppIdsForNotification {
			// Pipe-delimited list; callers wrap the app id in pipes before searching, so only a
			// whole entry matches and a partial name does not.
			get { return "|POSTPONEMENTAUTORESUME|"; }
		}

		/// <summary>
		/// Creates a new child activity under this instance. Application and the main item are set
		/// before NewItem so the new item has them when it is created and linked; macro values are
		/// copied from the main item before the single Commit.
		/// </summary>
		public DornenoItemActionLinkInstance AddManualActivity() {
			DornenoItemActionLinkInstance wflinkinstance = new DornenoItemActionLinkInstance();
			wflinkinstance.Application = Application;
			wflinkinstance.MainItemKey = MainItemKey;
			wflinkinstance.MainItem = MainItem;
			wflinkinstance.IsManual = true;
			wflinkinstance.NewItem(ItemKey, "WORKFLOWLINKINSTANCE");
			wflinkinstance.CreateLinks(this.ItemKey, "");
			wflinkinstance.DoNotUpdateItemCreatedNullValue = true;
			DornenoMacro dm = new DornenoMacro(Application);
			dm.CopyMacroValues(MainItem, wflinkinstance);
			wflinkinstance.Commit();
			// A processed main item has PROCESSED reset to "N" and is committed, so adding an
			// activity leaves the main item unprocessed.
			if (MainItem.IsProcessed) {
				MainItem.ItemDataRow["PROCESSED"] = "N";
				MainItem.Commit();
			}

			return wflinkinstance;
		}

		/// <summary>
		/// Needs MainItemKey and WorkflowType to be resolvable, since both form the relation; all
		/// values are written into this item's row and saved by one Commit at the end.
		/// </summary>
		public void CreateLinks(DateTime dtStartDate, DateTime dtEndDate) {
			LinkItemByKey(MainItemKey, WorkflowType + "WF", true);
			ItemDataRow["TEXT9"] = MainItem.GetActItemReference();
			ItemDataRow["URL"] = MainItemKey;
			ItemDataRow["INITIALS"] = MainItemBookKey;
			ItemDataRow["DATE1"] = dtStartDate;
			ItemDataRow["DATE2"] = dtEndDate;
			// Manual workflows have no workflow definition row to copy from, so SUBJECT1 and BOL3
			// are only taken from the definition for other workflows.
			if (!IsManualWorkflow) {
				ItemDataRow["SUBJECT1"] = WorkflowName;
				ItemDataRow["BOL3"] = DornenoGlobal.ConvertNullAndTrim(Workflow.ItemDataRow["BOL3"]);
			}
			Commit();
		}

		/// <summary>
		/// Moves the main-item relation from the "WF" type to the "ARCHIVEWF" type, then deals with
		/// open child activities, and finally deletes this instance if it has no undeleted children
		/// left.
		/// </summary>
		public void UnlinkFromItem() {
			string sql;
			string sKeys = "";

			UnlinkItemByKey(MainItemKey, WorkflowType + "WF", true);
			LinkItemByKey(MainItemKey, WorkflowType + "ARCHIVEWF", true);

			// Selects undeleted child activities without an end date (DATE2). Children with NUM1 =
			// 1 qualify only when BOL1 is not '0' or ITEMTYPE_KEY2 is CHECKLIST; children with any
			// other NUM1 always qualify.
			DataTable dt = Application.DataConn.GetDataTable("SELECT ITEM_KEY FROM ITEM, ITEMREL WHERE PARENT_KEY=" +
							 Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'" +
							 " AND ITEM_KEY=CHILD_KEY" +
							 " AND ((NUM1 = 1 AND (BOL1 <> '0' OR ITEMTYPE_KEY2 = 'CHECKLIST')) OR (NUM1 <> 1))" +
							 " AND DATE2 IS NULL" +
							 " AND ITEM_DELETED IS NULL", Dorneno.DornenoApp.Db.Index.IDX_ITEMREL_21, "ITEM");
			if (dt != null && dt.Rows.Count > 0) {
				foreach (DataRow dr in dt.Rows) {
					// Builds a comma-separated list of SqlEncode-d keys that is used directly in
					// SQL IN clauses; the later single-quote Replace and Trim turn the entries
					// back into bare keys.
					DornenoGlobal.AddStringToList(ref sKeys, Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"])), ",");
				}
				if (sKeys.Length > 0) {
					// A configuration switch picks one of two paths: hand the open activities to
					// the edit form service, or mark them deleted and remove them from the
					// external search index directly.
					if (Application.Config.HandleActivityWithUnlinkWorkflow) {
						DornenoUser du = Application.User;
						// The first of the open activities (sKeys is a list) gives the workflow link.
						IDornenoItemWFLinkInstance wfl = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(sKeys.Replace("\'", "").Split(',')[0], Application, Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
						if (wfl != null && wfl.ItemDataRow != null) {
							var workflowLink = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(wfl.ParentItem, Application, Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINK) as IDornenoItemWFLink;
							// The UNLINKWORKFLOW flag is set on the cached workflow link before
							// HandleActivity runs, so it is present while the activities are
							// handled.
							workflowLink.DisplayContext["UNLINKWORKFLOW"] = true;
							Application.EditFormService.HandleActivity(du.UserName, du, sKeys.Replace("\'", ""), false, true);
						}
					}
					else {
						MarkWFLInstanceDeleted(sKeys);
						DeleteWFLInstanceFromSearch(sKeys);
					}
				}
			}

			// Counts every undeleted child, whether open or closed, so the instance is deleted
			// only when all of its children are already deleted.
			sql = "SELECT COUNT(ITEM_KEY) AS CNT FROM ITEM, ITEMREL WHERE PARENT_KEY=" +
							 Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE'" +
							 " AND ITEM_KEY=CHILD_KEY" +
							 " AND ITEM_DELETED IS NULL";

			if (string.Compare(Application.DataConn.SqlFirstString(sql, Dorneno.DornenoApp.Db.Index.IDX_ITEMREL_21), "0") == 0) {
				// The instance and its outgoing relations are marked deleted with the current
				// time, except relations of type WFINSTANCELINK; the instance is then removed from
				// the external search index.
				Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED = " + Application.DataConn.SqlEncode(DateTime.Now) + " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey));
				Application.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED = " + Application.DataConn.SqlEncode(DateTime.Now) + " WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEMREL_DELETED IS NULL  AND RELTYPE_KEY <> 'WFINSTANCELINK'");
				DeleteExternalSearchIndex();
			}
		}

		/// <summary>
		/// Expects the comma-separated, SqlEncode-d key list built in UnlinkFromItem. One timestamp
		/// is taken and reused so the items, both directions of their relations and the lock update
		/// all carry the same deletion time.
		/// </summary>
		private void MarkWFLInstanceDeleted(string sKeys) {
			DateTime deleteDate = DateTime.Now;
			string deleteDateAsSql = Application.DataConn.DateToSql(deleteDate, true);
			// Only rows not already deleted are touched, so an earlier deletion time is never
			// overwritten.
			Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED = " + deleteDateAsSql + " WHERE ITEM_KEY IN (" + sKeys + ") AND ITEM_DELETED IS NULL");
			// WFINSTANCELINK relations are excluded here and in the next statement, so those
			// relations are not marked deleted.
			Application.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED = " + deleteDateAsSql + " WHERE PARENT_KEY IN (" + sKeys + ") AND ITEMREL_DELETED IS NULL AND RELTYPE_KEY <> 'WFINSTANCELINK'");
			Application.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED = " + deleteDateAsSql + " WHERE CHILD_KEY IN (" + sKeys + ") AND ITEMREL_DELETED IS NULL AND RELTYPE_KEY <> 'WFINSTANCELINK'");
			Application.Lock.UpdateActionBookLockOnDelete(sKeys, Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE, deleteDate);
		}

		private void DeleteWFLInstanceFromSearch(string sKeys) {
			// Does nothing when there is no application or the external search engine is turned
			// off.
			if (Application == null || !Application.Config.UseExternalSearchEngine)
				return;
			string[] keys = sKeys.Split(new char[] { ',' });
			foreach (string key in keys) {
				// Each entry loses its single quotes, so the index object receives the bare key;
				// the parent is recorded as this instance's key.
				string sIndexItemKey = key.Trim(new char[] { '\'' });
				IndexItemObject oIndexItem = new IndexItemObject();
				oIndexItem.ItemKey = sIndexItemKey;
				oIndexItem.ItemType = Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE;
				oIndexItem.MainItemKey = this.ItemKey;
				Application.ExternalSearchEngineServiceClient.DeleteItem(oIndexItem, false);
			}
		}

		public DataTable GetInstantiatedLinks() {
			return GetInstantiatedLinks(ItemKey);
		}

		/// <summary>
		/// Returns undeleted children linked by undeleted relations, in relation SEQUENCE order. An
		/// empty key or any exception gives null, which DestroyItem and DeleteItem check before
		/// iterating.
		/// </summary>
		public DataTable GetInstantiatedLinks(string sWorkflowInstanceKey) {
			DataSet dsWfLinkInstances = null;
			string sql = null;
			try {
				if (sWorkflowInstanceKey.Length > 0) {
					dsWfLinkInstances = new DataSet();
					sql = "SELECT I1.ITEM_KEY, I1.DATE1, I1.DATE2" +
						" FROM ITEM I1, ITEMREL R1" +
						" WHERE I1.ITEM_KEY=R1.CHILD_KEY" +
						" AND I1.ITEM_DELETED IS NULL AND R1.PARENT_KEY=" + Application.DataConn.SqlEncode(sWorkflowInstanceKey) + " AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE'" +
						" AND R1.ITEMREL_DELETED IS NULL ORDER BY R1.SEQUENCE";
					Application.DataConn.SqlQuery(sql, dsWfLinkInstances, "WFLinkInstance", Dorneno.DornenoApp.Db.Index.IDX_ITEMREL_21, "R1");
					if (dsWfLinkInstances.Tables.Count > 0)
						return dsWfLinkInstances.Tables["WFLinkInstance"];
				}
			} catch (Exception e) { Trace.WriteLine(e); }
			return null;
		}

		/// <summary>
		/// Retrieves all visible workflow link instances
		/// </summary>
		/// <returns>DataSet containing all visible workflow link instances</returns>
		public DataSet GetVisibleWorkflowLinkInstances(bool bIncludeDeleted = false) {
			DataSet dsWorkflowLinkInstances = new DataSet();
			try {
				// optimization
				if (this.DisplayContext != null && this.DisplayContext["cached"] != null) {
					IDornenoItemWFInstance wfInstance = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(this.ItemKey, this.Application, this.ItemType) as IDornenoItemWFInstance;
					return wfInstance.GetVisibleWorkflowLinkInstances(bIncludeDeleted);
				}

				// only return non-deleted links, but include links that have been marked 'Afgehandeld' if the workflow is marked 'Afgehandeld'
				string sFilter = this.Application.WorkFlow.GetVisibleWfLinkInstanceFilter("I");
				// A deleted instance shows only links whose MARK is 'AFGEHANDELD'.
				if (this.IsDeleted) sFilter += " AND " + Application.DataConn.UpperWhenNeeded("MARK") + " = 'AFGEHANDELD'";

				// The caller's filter, for example the MARK filter added by
				// UpdateMacroForWFLinkInstances, is saved before FilterSql is overwritten and is
				// applied only in the second query below.
				string sSavedFilter = Filter.GetFilterSQL("I");
				Filter.FilterSql = sFilter;
				// A PHONE3 value of "Rolledback" (any case) forces deleted links to be included.
				if (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["PHONE3"]), "Rolledback", true) == 0) {
					bIncludeDeleted = true;
				}
				// The first load uses only the visibility filter, so the sequence numbers below
				// are computed over every visible link and not just the caller's subset.
				SetItemFromParent(Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE, Dorneno.DornenoDoc.RelationType.WFINSTANCELINK, (this.IsDeleted || bIncludeDeleted)
					? Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Latest | Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Deleted
					: Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Latest);

				dsWorkflowLinkInstances = ItemDataSet;
				if (dsWorkflowLinkInstances.Tables != null && dsWorkflowLinkInstances.Tables.Count > 0) {
					DataTable tbWorkflowLinkInstances = dsWorkflowLinkInstances.Tables[0];
					int i;
					#region Determine Reason sequences (with RelSequence)
					// Renumbers IT_SEQUENCE as 1..n. Example: keys K1, K2, K3 with sequences 10,
					// 30, 20 sort by sequence to K1, K3, K2 and become 1, 2, 3. The second sort
					// reorders by key, giving K1 = 1, K2 = 3, K3 = 2, so BinarySearch on keys can
					// find each key's position.
					int[] seqs = new int[tbWorkflowLinkInstances.Rows.Count];
					string[] keys = new string[seqs.Length];
					for (i = 0; i < seqs.Length; i++) {
						DataRow dr = tbWorkflowLinkInstances.Rows[i];
						seqs[i] = DornenoGlobal.ConvertNullToInt32(dr["IT_SEQUENCE"]);
						keys[i] = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
					}
					Array.Sort(seqs, keys);
					for (i = 0; i < seqs.Length; i++) {
						seqs[i] = i + 1;
					}
					Array.Sort(keys, seqs);
					#endregion

					#region Repeat search without Non-Cancelled filter in SQL, but filter Non-Cancelled workflow link instances to sort link list
					// Runs a second query only when the caller supplied a filter. Rows keep the
					// positions from the full list, so a filtered result can skip numbers; for
					// example, without K3 it still shows K1 = 1 and K2 = 3.
					if (sSavedFilter != null && sSavedFilter.Length > 0) {
						Filter.FilterSql = sSavedFilter + " AND " + sFilter;
						SetItemFromParent(Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE, Dorneno.DornenoDoc.RelationType.WFINSTANCELINK, (this.IsDeleted || bIncludeDeleted)
							? Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Latest | Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Deleted
							: Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.Latest);
						dsWorkflowLinkInstances = ItemDataSet;
					}
					if (dsWorkflowLinkInstances.Tables != null && dsWorkflowLinkInstances.Tables.Count > 0) {
						tbWorkflowLinkInstances = dsWorkflowLinkInstances.Tables[0];

						string type = string.Empty;
						int outcome = 0;
						// Outcomes are translated only for the DECOSWEB app, a main item in a
						// decision-making document book, and a context that does not set
						// DONOTTRANSLATE_OUTCOME.
						var translateOutcome = this.Application.AppId == "DECOSWEB"
							&& MainItem != null
							&& MainItem.Container.DecisionMakingDocumentBook
							&& !DornenoGlobal.ConvertNullToBool(DisplayContext["DONOTTRANSLATE_OUTCOME"]);
						for (i = 0; i < tbWorkflowLinkInstances.Rows.Count; i++) {
							DataRow dr = tbWorkflowLinkInstances.Rows[i];
							string sKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
							int j = Array.BinarySearch(keys, sKey);
							if (j >= 0) {
								dr["IT_SEQUENCE"] = seqs[j];
							}
							// For completed links of the ADVICE, Approval or SUGGESTION type
							// (matched case-insensitively), the numeric TEXT5 outcome is replaced
							// by the text from TranslateOutcome. Links of any other type keep
							// their value.
							if (translateOutcome && string.Compare("Afgehandeld", DornenoGlobal.ConvertNullAndTrim(dr["MARK"]), true) == 0) {
								type = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY2"]);
								if (!string.IsNullOrEmpty(type)) {
									outcome = DornenoGlobal.ConvertNullToInt32(dr["TEXT5"]);
									if (string.Compare(type, DecisionMakingLinkType.ADVICE.ToString(), true) == 0) {
										dr["TEXT5"] = Application.WorkFlow.TranslateOutcome(DecisionMakingLinkType.ADVICE, outcome);
									}
									else if (string.Compare(type, DecisionMakingLinkType.Approval.ToString(), true) == 0) {
										dr["TEXT5"] = Application.WorkFlow.TranslateOutcome(DecisionMakingLinkType.Approval, outcome);
									}
									else if (string.Compare(type, DecisionMakingLinkType.SUGGESTION.ToString(), true) == 0) {
										dr["TEXT5"] = Application.WorkFlow.TranslateOutcome(DecisionMakingLinkType.SUGGESTION, outcome);
									}
								}
							}
						}
					}
					#endregion
				}
			} catch (Exception e) {
				Trace.WriteLine(e);
			}

			// Returns the last ItemDataSet loaded, or the empty DataSet created at the start if an
			// exception came before the first assignment.
			return dsWorkflowLinkInstances;
		}

		/// <summary>
		/// Gets a dictionary containing activity titles for keys and completion dates for values.
		/// </summary>
		/// <returns>Dictionary containing activity titles for keys and completion dates for values.</returns>
		public Dictionary<string, DateTime> GetStatusCompletionDates() {
			// Rows arrive newest DATE2 first, so for repeated titles only the latest completion
			// date is kept. For example, a title completed on day 5 and again on day 1 keeps day
			// 5. Rows without a date (MinValue) are skipped, and any exception returns null.
			try {
				Dictionary<string, DateTime> dicStatusCompletionDates = new Dictionary<string, DateTime>();
				string sql = "SELECT ITEM_KEY, TITLE, DATE2 " +
					"FROM ITEMREL R, ITEM I " +
					"WHERE R.PARENT_KEY=" + Application.DataConn.SqlEncode(this.ItemKey) + " " +
					"AND R.CHILD_TYPE='" + Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE + "' " +
					"AND I.ITEM_KEY = R.CHILD_KEY " +
					"AND I.ITEM_DELETED IS NULL AND R.ITEMREL_DELETED IS NULL " +
					"ORDER BY DATE2 DESC";
				DataSet dsActions = new DataSet();
				Application.DataConn.SqlQuery(sql, dsActions, "ACTIONS", Dorneno.DornenoApp.Db.Index.IDX_ITEMREL_21, "R");
				if (dsActions.Tables.Count > 0 && dsActions.Tables["ACTIONS"] != null && dsActions.Tables["ACTIONS"].Rows.Count > 0) {
					foreach (DataRow dr in dsActions.Tables["ACTIONS"].Rows) {
						DateTime dt = DornenoGlobal.ConvertNullToDate(dr["DATE2"]);
						string sTitle = DornenoGlobal.ConvertNullAndTrim(dr["TITLE"]);
						if (!dicStatusCompletionDates.ContainsKey(sTitle) && DateTime.Compare(DateTime.MinValue, dt) != 0) {
							dicStatusCompletionDates[sTitle] = dt;
						}
					}
				}
				return dicStatusCompletionDates;
			} catch (Exception e) {
				Trace.WriteLine(e);
			}
			return null;
		}

		public override bool DestroyItem() {
			DataTable dt = GetInstantiatedLinks();
			if (dt != null && dt.Rows.Count > 0) {
				// One item object is reused for all children; reassigning its ItemKey before each
				// DestroyItem call makes it act on the next child. All children are destroyed
				// before the instance itself.
				Dorneno.DornenoItem.DornenoItem wfLinkInstance = Application.GetItemOfType(Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE);
				foreach (System.Data.DataRow dr in dt.Rows) {
					string sKey = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
					wfLinkInstance.ItemKey = sKey;
					wfLinkInstance.DestroyItem();
				}
			}

			return base.DestroyItem();
		}

		public override void DeleteItem() {
			DataTable dt = GetInstantiatedLinks();
			if (dt != null && dt.Rows.Count > 0) {
				foreach (System.Data.DataRow dr in dt.Rows) {
					// Each child is loaded as a link instance, deleted and removed from the
					// external search index before the instance's own base deletion.
					var link = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), Application, Dorneno.DornenoDoc.DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
					link.DeleteItem();
					link.DeleteExternalSearchIndex();
				}
			}

			base.DeleteItem();
		}

		public override void SetFormFieldProperties(DataRow drField, string sFieldName) {
			// Fields whose profile is a WORKFLOWLINKINSTANCE profile get the link instance's
			// shared field rules instead of this item's base rules.
			if (DornenoProfile.GetItemProfileType(DornenoGlobal.ConvertNullAndTrim(drField["ITEMPROFILE_KEY"]), Application) == DornenoItemType.WORKFLOWLINKINSTANCE) {
				// use static function to set the properties
				ODornenoItemWFLinkInstance.SetCommonFormFieldProperties(drField, sFieldName, DisplayContext);
			} else {
				base.SetFormFieldProperties(drField, sFieldName);
			}
		}

		public void UpdateMacroForWFLinkInstances() {
			UpdateMacroForWFLinkInstances(false);
		}

		public void UpdateMacroForWFLinkInstances(bool bSendNotification) {
			try {
				bool bMainItemMoved = false;
				// Unless completed macros are configured to update, the MARK filter added here is
				// picked up by GetVisibleWorkflowLinkInstances as the saved filter, so only links
				// not marked AFGEHANDELD are processed.
				if (!Application.Config.UpdateCompletedWFMacros) {
					Filter.AddFilter("MARK", "<>'AFGEHANDELD'");
				}
				DataSet ds = GetVisibleWorkflowLinkInstances();
				if (ds != null && ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0) {
					ODornenoItemGeneralLinkInstance linkinstance = null;
					// The main item's MOVEITEM flag is read once and copied as MAINITEMMOVED onto
					// the main item of each link before that link is committed.
					if(MainItem.DisplayContext["MOVEITEM"] != null) {
						bMainItemMoved = DornenoGlobal.ConvertNullToBool(MainItem.DisplayContext["MOVEITEM"]);
					}
					foreach (DataRow dr in ds.Tables[0].Rows) {
						linkinstance = new ODornenoItemGeneralLinkInstance(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), Application);
						if (linkinstance != null) {
							linkinstance.EvaluateMacros();
							linkinstance.MainItem.DisplayContext["MAINITEMMOVED"] = bMainItemMoved;
							linkinstance.SkipMainItemMacroUpdate = true; // At this point, we don't need to update the macro values on the parent level.
							// A notification is sent only when requested and when the current user
							// name or app id is not an entry in DisabledAppIdsForNotification.
							if (bSendNotification && DisabledAppIdsForNotification.IndexOf("|" + Application.UserNameOrAppId + "|") == -1)
								linkinstance.SendNotification(NotificationType.WFInstanceMacroValuesChanged);
							linkinstance.Commit();
						}
					}
				}
			} catch (Exception e) {
				// An exception is logged and stops processing of the remaining links; links
				// already committed stay committed.
				Trace.WriteLine(e);
			}
		}

		public bool AllowPostponement {
			get {
				// False when the workflow definition has no row; otherwise the BOL4 flag.
				return Workflow.ItemDataRow != null && DornenoGlobal.ConvertNullToBool(Workflow.ItemDataRow["BOL4"]);
			}
		}

		public int PostponementDuration {
			get {
				if (Workflow.ItemDataRow != null) {
					// Taken from NUM5 of the workflow row; 0 when the row is missing.
					return DornenoGlobal.ConvertNullToInt32(Workflow.ItemDataRow["NUM5"]);
				}
				return 0;
			}
		}

		public DataSet PostponementOverviewDataSet {
			get {
				DataSet ds = new DataSet();
				try {
					// Postponements are fetched for the keys of the related link instances and
					// ordered by ENDDATE.
					string[] keys = GetRelItemKeys(DornenoItemType.WORKFLOWLINKINSTANCE, RelationType.WFINSTANCELINK, true);
					string sql = @"SELECT P.WFLINKINSTANCE_KEY, P.ITEM_KEY, P.STARTDATE, P.EXPECTED_ENDDATE, P.ENDDATE, P.REASON " +
						"FROM POSTPONEMENT P " +
						"WHERE (" + DornenoGlobal.GetFilterQueryFromKeyBatch(keys.ToList(), this.Application.DataConn.DbType, true, "WFLINKINSTANCE_KEY") + ") " +
						"ORDER BY ENDDATE";
					Application.DataConn.SqlQuery(sql, ds, "POSTPONEMENT", Index.IDX_POSTPONEMENT_2, "P");

					DataTable dt = new DataTable();
					dt.Columns.Add("WFLINKINSTANCE_KEY", typeof(string));
					dt.Columns.Add("ITEM_KEY", typeof(string));
					dt.Columns.Add("STARTDATE", typeof(DateTime));
					dt.Columns.Add("EXPECTED_ENDDATE", typeof(DateTime));
					// ENDDATE is a string column so it can hold either a date or the localized
					// "still active" text.
					dt.Columns.Add("ENDDATE", typeof(string));
					dt.Columns.Add("REASON", typeof(string));
					dt.Columns.Add("ACTIVITY", typeof(string));
					DataRow drNew;
					foreach (DataRow dr in ds.Tables[0].Rows) {
						drNew = dt.NewRow();
						string sPostponementWFLInstanceKey = DornenoGlobal.ConvertNullAndTrim(dr["WFLINKINSTANCE_KEY"]);
						drNew["WFLINKINSTANCE_KEY"] = sPostponementWFLInstanceKey;
						drNew["ITEM_KEY"] = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
						drNew["STARTDATE"] = DornenoGlobal.ConvertNullToDate(dr["STARTDATE"]);
						drNew["REASON"] = DornenoGlobal.ConvertNullAndTrim(dr["REASON"]);
						drNew["EXPECTED_ENDDATE"] = DornenoGlobal.ConvertNullToDate(dr["EXPECTED_ENDDATE"]);
						// A postponement with no end date shows the localized text with %1
						// replaced by the expected end date; otherwise it shows the actual end
						// date.
						if (DornenoGlobal.ConvertNullToDate(dr["ENDDATE"]) == DateTime.MinValue)
							drNew["ENDDATE"] = Application.LoadString("POSTPONEMENTACTIVITYSTILLACTIVE").Replace("%1", DornenoGlobal.ConvertNullAndTrim(DornenoGlobal.ConvertNullToDate(dr["EXPECTED_ENDDATE"])));
						else
							drNew["ENDDATE"] = DornenoGlobal.ConvertNullToDate(dr["ENDDATE"]);
						drNew["REASON"] = DornenoGlobal.ConvertNullAndTrim(dr["REASON"]);
						// The ACTIVITY column comes from TEXT7 of the postponed link instance and
						// is left empty when that item cannot be loaded.
						IDornenoItemWFLinkInstance wfli = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sPostponementWFLInstanceKey, Application, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
						if (wfli != null) {
							drNew["ACTIVITY"] = DornenoGlobal.ConvertNullAndTrim(wfli.ItemDataRow["TEXT7"]);
						}
						wfli = null;
						dt.Rows.Add(drNew);
					}
					return new DataSet() { Tables = { dt } };
				} catch (Exception e) {
					Trace.WriteLine(e);
					// Any failure returns null instead of a partial result.
					return null;
				}
			}
		}

		/// <summary>
		/// Sets DATE2 from DATE1 plus the workflow's processing time, finished postponements, any
		/// active postponement term and, if the main item's BOL5 is set, the container metadata's
		/// NUM3 days. Example with calendar days: start day 1, 2 days 4 hours, 5 postponed days, no
		/// active term and NUM3 = 3 gives day 11 plus 4 hours.
		/// </summary>
		public bool CalculateDueDate() {
			bool bResult = false;
			try {
				if (ItemDataRow != null && Workflow != null && Workflow.ItemDataRow != null) {
					DateTime dt = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE1"]);
					double dProcessingTime = DornenoGlobal.ConvertStrToNum(Workflow.ItemDataRow["NUM6"].ToString());
					if (dProcessingTime > 0) {
						int days = 0;
						int hours = 0;
						// NUM6 is split into days and hours; when both come out as zero, or DATE1
						// is empty, no processing time is added.
						DornenoGlobal.GetDaysAndHoursFromProcessingTime(dProcessingTime, ref days, ref hours);
						if (days > 0 || hours > 0) {
							if (dt != DateTime.MinValue) {
								// BOL6 of the workflow (count weekdays) sends the days and hours
								// through CalculateWeekDate instead of plain calendar addition.
								if (DornenoGlobal.ConvertNullToBool(Workflow.ItemDataRow["BOL6"])) {
									dt = Application.WorkFlow.CalculateWeekDate(dt, days, hours);
								}
								else {
									dt = dt.AddDays(days).AddHours(hours);
								}
							}
						}
					}

					string[] keys = GetRelItemKeys(DornenoItemType.WORKFLOWLINKINSTANCE, RelationType.WFINSTANCELINK, true);
					// Without related link keys nothing is written and the method returns false.
					if (keys != null) {
						// Only finished postponements (with ENDDATE) for this main item count, and
						// those flagged DONOTUPDATEDUEDATE are left out.
						int iPostponedDays = Application.DataConn.SqlFirstNum("SELECT SUM(POSTPONED_DAYS) " +
							"FROM POSTPONEMENT " +
							"WHERE (" + DornenoGlobal.GetFilterQueryFromKeyBatch(keys.ToList(), this.Application.DataConn.DbType, true, "WFLINKINSTANCE_KEY") + ") " +
							"AND ITEM_KEY = " + Application.DataConn.SqlEncode(MainItemKey) + " " +
							"AND ENDDATE IS NOT NULL " +
							"AND (DONOTUPDATEDUEDATE IS NULL OR DONOTUPDATEDUEDATE='0')",
							Index.IDX_POSTPONEMENT_1);

						dt = dt.AddDays(iPostponedDays);
						dt = dt.AddDays(Application.WorkFlow.GetActivePostponementTerm(MainItemKey));
						if (MainItem != null && MainItem.ItemDataRow != null && DornenoGlobal.ConvertNullToBool(MainItem.ItemDataRow["BOL5"])) {
							if (MainItem.Container != null && MainItem.Container.MetaDataItem != null && MainItem.Container.MetaDataItem.ItemDataRow != null) {
								dt = dt.AddDays(DornenoGlobal.ConvertNullToInt32(MainItem.Container.MetaDataItem.ItemDataRow["NUM3"]));
							}
						}
						// DATE2 is committed and true returned only on this path; any exception is
						// logged and false is returned.
						ItemDataRow["DATE2"] = dt;
						Commit();
						bResult = true;
					}
				}
			} catch (Exception e) {
				Trace.WriteLine(e);
			}
			return bResult;
		}
	}
}
