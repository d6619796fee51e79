/*
 * Works out who handles a workflow link instance and links the instance to that handler.
 * CreateLinks fills the instance's row and sets its due date through UpdateDueDate. For action
 * links and qualifying decisions it then either links every user of the role (manual distribution)
 * or uses CalculateHandlingUser, unless CalculatedHandlerKey is already set. The result is linked
 * as a user or as a role, and the instance is added to that handler's active action book.
 * CalculateHandlingUser can change UserRoleKey and ItemDataRow as side effects, so the order of
 * these calls matters. Most methods catch exceptions, write them to Trace and return empty or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Diagnostics;

using Newtonsoft.Json;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Cache;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{
	public abstract partial class ODornenoItemWFLinkInstance : ODornenoItem, IDornenoItemWFLinkInstance
	{
		#region IDornenoItem Members
		/// <summary>
		/// Returns a user item key or, for DISTALGOASSIGNTOUSERROLE, a role key; CreateLinks tells
		/// the two apart by item type. A fixed handler on the workflow link wins over any
		/// distribution algorithm. Side effects: UserRoleKey may be replaced, round robin writes
		/// TEXT1 on the role row, and %PREVHANDLER% may copy the assignee field. An empty string
		/// means no handler could be found.
		/// </summary>
		protected string CalculateHandlingUser()
		{
			string sHandlingUserKey = string.Empty;

			DataSet dstUsers = null;
			DataRow drUserRole = null;
			string sFirstPrevUserKey = string.Empty;
			StringBuilder sbSql = new StringBuilder();

			// An empty handler on the link selects the algorithm path; a filled one is used as is
			// or resolved from one of two placeholders in the else branch.
			string sHandler = WorkflowLink != null ? WorkflowLink.UserItemKey : string.Empty;
			if (sHandler.Length == 0)
			{
				IDornenoItemUserRole iUserRoleItem = UserRoleItem();
				if (iUserRoleItem != null && iUserRoleItem.ItemDataRow != null)
				{
					drUserRole = iUserRoleItem.ItemDataRow;
				}
				// When the link has neither a handler nor an algorithm, the result stays empty.
				string sAlgorithm = WorkflowLink != null ? WorkflowLink.DistributionAlgorithm : string.Empty;
				if (sAlgorithm.Length > 0)
				{
					// If this instance has no role of its own, it takes over the role of the
					// nearest earlier instance in the workflow path that had a handler.
					if (drUserRole == null)
					{
						IDornenoItemWFLinkInstance iPrevHandlerLinkInstance = GetPreviousHandlerLinkInstance();
						if (iPrevHandlerLinkInstance != null && !string.IsNullOrEmpty(iPrevHandlerLinkInstance.UserRoleKey))
						{
							UserRoleKey = iPrevHandlerLinkInstance.UserRoleKey;
							iUserRoleItem = UserRoleItem();
							if (iUserRoleItem != null && iUserRoleItem.ItemDataRow != null)
							{
								drUserRole = iUserRoleItem.ItemDataRow;
							}
							Trace.WriteLine(string.Concat("Using previous handling role as the current action does not have a user role: ", UserRoleKey));
						}
					}

					// Every algorithm, including DISTALGOASSIGNTOUSERROLE, needs a role row, so
					// the method returns before the switch when there is none.
					if (string.IsNullOrEmpty(UserRoleKey) || drUserRole == null)
					{
						Trace.WriteLine(string.Concat("No user role found for item ", ItemKey));
						return string.Empty;
					}

					// The key is taken again from the role row, trimmed, so the role key returned
					// by DISTALGOASSIGNTOUSERROLE and the update below use the stored key.
					UserRoleKey = DornenoGlobal.ConvertNullAndTrim(drUserRole["ITEM_KEY"]);

					switch (sAlgorithm)
					{
						// Round robin: TEXT1 of the role item holds the last chosen user, and the
						// next user in the order returned by GetUsersWithinRole is taken, wrapping
						// to the first. Example: users A, B, C with TEXT1=B gives C; TEXT1=C gives
						// A; an empty TEXT1 or one not in the list gives A.
						case "DISTALGOROUNDROBIN":
							dstUsers = GetUsersWithinRole();
							if (dstUsers.Tables[0].Rows.Count > 0)
							{
								// The first user serves both as the wrap-around target and as the
								// fallback below.
								sFirstPrevUserKey = DornenoGlobal.ConvertNullAndTrim(dstUsers.Tables[0].Rows[0]["ITEM_KEY"]);
							}
							// The last pick is read from the database: a role item cached by this or
							// another application object may hold an older one.
							string sLastUserKey = Application.Item.QueryField("TEXT1", UserRoleKey);
							// Loop de gebruikers af die handlingrole vervullen
							int userindex = 0;
							// The index is declared outside the loop so the increment below can
							// move it past the last pick.
							for (; userindex < dstUsers.Tables[0].Rows.Count; userindex++) // Loop through available users
							{
								if (sLastUserKey.Equals(DornenoGlobal.ConvertNullAndTrim(dstUsers.Tables[0].Rows[userindex]["ITEM_KEY"])))
								{
									// Deze gebruiker heeft de behandeling gehad.
									userindex++;
									if (userindex < dstUsers.Tables[0].Rows.Count) // When more available users take the next
									{
										sHandlingUserKey = DornenoGlobal.ConvertNullAndTrim(dstUsers.Tables[0].Rows[userindex]["ITEM_KEY"]);
									}
									else // If not take the first
									{
										sHandlingUserKey = sFirstPrevUserKey;
									}
									break;
								}
							}
							// Voor het geval de huidige handlingsrole in de lijst met users niet voorkomt gaan we van waarde 1 uit
							if (sFirstPrevUserKey.Length > 0)
							{
								// Covers a last pick that isn't among the role's users and a role
								// with no stored last pick.
								if (sHandlingUserKey.Length == 0 || sLastUserKey.Length == 0)
								{
									sHandlingUserKey = sFirstPrevUserKey;
								}
							}
							// The pick is written back to TEXT1 so that the next distribution
							// continues from this user; the role's cached item is dropped so that
							// it is read again.
							if (sHandlingUserKey.Length > 0)
							{
								// Remember the chosen user on the user role for the next distribution
								string sUpdateSQL = "UPDATE ITEM SET TEXT1=" + Application.DataConn.SqlEncode(sHandlingUserKey) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drUserRole["ITEM_KEY"]));
								Application.DataConn.SqlExec(sUpdateSQL);
								DornenoItem.DornenoItem.RemoveIDornenoItemFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(drUserRole["ITEM_KEY"]), Application);
							}
							break;
						// Chooses the user with the fewest pending items in their active action
						// book. Users without a TEXT7 name are skipped. Because the comparison is
						// strict, a tie keeps the earlier user: counts 3, 1, 1 select the second
						// user. A user is picked only with a count below the starting 10000.
						case "DISTALGOEMPTYQUEUE":
							int iMinActions = 10000;
							dstUsers = GetUsersWithinRole();
							foreach (DataRow r in dstUsers.Tables[0].Rows)
							{
								string userName = DornenoGlobal.ConvertNullAndTrim(r["TEXT7"]);
								if (userName.Length > 0)
								{
									int iActions = 0;
									iActions = GetNumberActivitiesForUserName(userName);
									if (iActions < iMinActions)
									{
										sHandlingUserKey = DornenoGlobal.ConvertNullAndTrim(r["ITEM_KEY"]);
										iMinActions = iActions;
									}
								}
							}
							break;
						// Looks for earlier instances in the same workflow instance, with a
						// sequence lower than this one's, whose related link item has
						// ITEMPROFILE_KEY2 equal to the handling role. It takes the newest of
						// these that has an action handler.
						case "DISTALGOPREVIOUSHANDLER":
							string sWFInstanceKey = Application.WorkFlow.GetWorkflowFromItem(MainItemKey);
							// The sequence is read from this instance's relation under its
							// workflow or workflow instance parent.
							int iSequence = GetLinkSequence(ItemKey);
							string sHandlingUserRoleKey = DornenoGlobal.ConvertNullAndTrim(drUserRole["ITEM_KEY"]);
							// The four queries differ only in index hints and locking syntax per
							// provider; filter and ordering are the same, so a change to one must
							// be made in all four.
							switch (Application.DataConn.DbType)
							{
								case DbProvider.SqlServer:
								    sbSql.Clear();
									sbSql.Append("SELECT");
									sbSql.Append(" R2.CHILD_KEY, R1.SEQUENCE FROM ITEMREL R1 WITH(INDEX(ITEMREL_IDX2),NOLOCK)");
									sbSql.Append(", ITEMREL R2 WITH(INDEX(ITEMREL_IDX3),NOLOCK)");
									sbSql.Append(", ITEM I WITH(NOLOCK)");
									sbSql.Append(" WHERE R1.PARENT_KEY=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sWFInstanceKey));
									sbSql.Append(" AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R1.SEQUENCE < ");
									sbSql.Append(iSequence);
									sbSql.Append(" AND R1.ITEMREL_DELETED IS NULL AND R2.CHILD_KEY=R1.CHILD_KEY AND R2.PARENT_TYPE='WORKFLOWLINK' AND R2.ITEMREL_DELETED IS NULL");
									sbSql.Append(" AND I.ITEM_KEY=R2.CHILD_KEY AND I.ITEMPROFILE_KEY2=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sHandlingUserRoleKey));
									sbSql.Append(" AND I.ITEM_DELETED IS NULL");
									sbSql.Append(" ORDER BY R1.SEQUENCE DESC");
									break;
								case DbProvider.Oracle:
								    sbSql.Clear();
									sbSql.Append("SELECT /*+ INDEX(R1 ITEMREL_IDX2) INDEX(R2 ITEMREL_IDX3) */ R2.CHILD_KEY, R1.SEQUENCE FROM ITEMREL R1, ITEMREL R2, ITEM I");
									sbSql.Append(" WHERE R1.PARENT_KEY=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sWFInstanceKey));
									sbSql.Append(" AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R1.SEQUENCE < ");
									sbSql.Append(iSequence);
									sbSql.Append(" AND R1.ITEMREL_DELETED IS NULL AND R2.CHILD_KEY=R1.CHILD_KEY AND R2.PARENT_TYPE='WORKFLOWLINK' AND R2.ITEMREL_DELETED IS NULL");
									sbSql.Append(" AND I.ITEM_KEY=R2.CHILD_KEY AND I.ITEMPROFILE_KEY2=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sHandlingUserRoleKey));
									sbSql.Append(" AND I.ITEM_DELETED IS NULL");
									sbSql.Append(" ORDER BY R1.SEQUENCE DESC");
									break;
								case DbProvider.MySql:
								    sbSql.Clear();
									sbSql.Append("SELECT R2.CHILD_KEY, R1.SEQUENCE FROM ITEMREL R1 USE INDEX(ITEMREL_IDX2), ITEMREL R2 USE INDEX(ITEMREL_IDX3), ITEM I USE INDEX(PRIMARY)");
									sbSql.Append(" WHERE R1.PARENT_KEY=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sWFInstanceKey));
									sbSql.Append(" AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R1.SEQUENCE < ");
									sbSql.Append(iSequence);
									sbSql.Append(" AND R1.ITEMREL_DELETED IS NULL AND R2.CHILD_KEY=R1.CHILD_KEY AND R2.PARENT_TYPE='WORKFLOWLINK' AND R2.ITEMREL_DELETED IS NULL");
									sbSql.Append(" AND I.ITEM_KEY=R2.CHILD_KEY AND I.ITEMPROFILE_KEY2=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sHandlingUserRoleKey));
									sbSql.Append(" AND I.ITEM_DELETED IS NULL");
									sbSql.Append(" ORDER BY R1.SEQUENCE DESC");
									break;
								default:
								    sbSql.Clear();
									sbSql.Append("SELECT R2.CHILD_KEY, R1.SEQUENCE FROM ITEMREL R1, ITEMREL R2, ITEM I");
									sbSql.Append(" WHERE R1.PARENT_KEY=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sWFInstanceKey));
									sbSql.Append(" AND R1.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R1.SEQUENCE < ");
									sbSql.Append(iSequence);
									sbSql.Append(" AND R1.ITEMREL_DELETED IS NULL AND R2.CHILD_KEY=R1.CHILD_KEY AND R2.PARENT_TYPE='WORKFLOWLINK' AND R2.ITEMREL_DELETED IS NULL");
									sbSql.Append(" AND I.ITEM_KEY=R2.CHILD_KEY AND I.ITEMPROFILE_KEY2=");
									sbSql.Append(this.Application.DataConn.SqlEncode(sHandlingUserRoleKey));
									sbSql.Append(" AND I.ITEM_DELETED IS NULL");
									sbSql.Append(" ORDER BY R1.SEQUENCE DESC");
									break;
							}

							DataSet dsRel = new DataSet();
							Application.DataConn.SqlQuery(sbSql.ToString(), dsRel, "ITEMREL");

							if (dsRel.Tables.Count > 0)
							{
								foreach (DataRow r in dsRel.Tables[0].Rows)
								{
									// Each matching instance is loaded through the expiring cache
									// by its CHILD_KEY.
									IDornenoItemWFLinkInstance iLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(r["CHILD_KEY"]), Application, "WORKFLOWLINKINSTANCE") as IDornenoItemWFLinkInstance;

									// Rows whose instance has an empty handler are passed over;
									// the first row with a handler ends the search.
									sHandlingUserKey = iLinkInstance.ActionHandlerKey;
									if (sHandlingUserKey.Length > 0)
									{
										// The previous instance's role is used only when this
										// instance has none.
										if (iLinkInstance.AssignedToUserRole)
										{
											if (UserRoleKey.Length == 0)
											{
												UserRoleKey = iLinkInstance.UserRoleKey;
											}
										}
										break;
									}
								}
							}
							break;
						// Only the first user returned by GetUsersWithinRole becomes the handler
						// key.
						case "DISTALGOEVERYONE":
							dstUsers = GetUsersWithinRole();
							if (dstUsers != null)
							{
								if (dstUsers.Tables.Count > 0 && dstUsers.Tables[0] != null && dstUsers.Tables[0].Rows.Count > 0)
								{
									sHandlingUserKey = DornenoGlobal.ConvertNullAndTrim(dstUsers.Tables[0].Rows[0]["ITEM_KEY"]);
								}
							}
							break;
						// The role key itself is returned; CreateLinks finds its item type is
						// USRROLE and links the role as handler.
						case "DISTALGOASSIGNTOUSERROLE":
							sHandlingUserKey = UserRoleKey;
							break;							
						default:
							break;
					}
				}
			}
			else
			{
				// A fixed handler is returned unchanged unless it is one of the two placeholders
				// tested below.
				sHandlingUserKey = sHandler;
				// The user handles the id. This can be a predefined value
				if (string.Compare(sHandler, "%HANDLER%", true) == 0)
				{
					// TEXT2 of the workflow link names the main item field that holds the
					// handler's full name; that field is expected to use the USERMENU table. When
					// the named field exists with another table, only the warning is logged and
					// the field is still read below.
					string sHandlerField = DornenoGlobal.ConvertNullAndTrim(WorkflowLink.ItemDataRow["TEXT2"]);
					DornenoField dfHandlerField = null;
					// Get the main item action handler
					IDornenoItem mainItem = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(MainItemKey, Application, null);
					if (sHandlerField.Length > 0)
					{
						dfHandlerField = mainItem.FormFields.FindField(sHandlerField);
						if (dfHandlerField == null || (dfHandlerField != null && string.Compare(dfHandlerField.TableKey, "USERMENU", true) != 0))
						{
							Trace.WriteLine(string.Format("Handler field [{0}] not found in main item profile, check if profile contains field with user table", sHandlerField), "WARNING");
						}
					}
					// Only when the link names no field does the first USERMENU field of the main
					// item's form serve as the handler field.
					if (dfHandlerField == null && sHandlerField.Length == 0)
					{
						// Sometimes the action handler field isn't specified
						foreach (DornenoField field in mainItem.FormFields)
						{
							if (string.Compare(field.TableKey, "USERMENU", true) == 0)
							{
								dfHandlerField = field;
								break;
							}
						}
					}

					// The field holds a full name, which is turned into a user item key.
					if (dfHandlerField != null)
					{
						string sHandlerFullName = mainItem.ItemDataRow[dfHandlerField.Field].ToString();
						sHandlingUserKey = GetUserItemKeyFromHandlerFullName(sHandlerFullName, false);
					}
				}
				else
				{
					// The user handles the id.
					if (string.Compare(sHandler, "%PREVHANDLER%", true) == 0)
					{
						// %PREVHANDLER% takes the handler of the nearest earlier instance in the
						// path, skipping forwarded ones.
						IDornenoItemWFLinkInstance iLinkInstance = GetPreviousHandlerLinkInstance();
						if (iLinkInstance != null)
						{
							sHandlingUserKey = iLinkInstance.ActionHandlerKey;
							if (iLinkInstance.AssignedToUserRole)
							{
								// The role and assignee are copied when the previous instance was
								// handled by a role, or when this instance has no role yet.
								if (iLinkInstance.ActionHandlerType == WFActionHandlerType.UserRole || UserRoleKey.Length == 0)
								{
									UserRoleKey = iLinkInstance.UserRoleKey;
									// Copy the assigned user role from the previos link to this link instance
									string sPrevAssignee = DornenoGlobal.ConvertNullAndTrim(iLinkInstance.ItemDataRow[ODornenoItemWFLinkInstance.ASSIGNEEFIELD]);
									if (sPrevAssignee.Length > 0)
									{
										ItemDataRow[ODornenoItemWFLinkInstance.ASSIGNEEFIELD] = sPrevAssignee;
									}
								}
							}
						}
					}
				}
			}

			return sHandlingUserKey;
		}

		/// <summary>
		/// Loads the role item for UserRoleKey through the expiring cache; returns null for an
		/// empty key, an item that isn't a user role, or an exception.
		/// </summary>
		private IDornenoItemUserRole UserRoleItem()
		{
			IDornenoItemUserRole iUserRoleItem = null;
			try
			{
				string userRoleItemKey = UserRoleKey;
				if (userRoleItemKey.Length > 0)
				{
					iUserRoleItem = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(userRoleItemKey, Application, "USRROLE") as IDornenoItemUserRole;
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return iUserRoleItem;
		}

		/// <summary>
		/// Returns the workflow link's role key, resolving the %USERROLE% placeholder from the main
		/// item. A field named in TEXT2 with the USERROLE table gives a role name, which is turned
		/// into a key. With no field named, WorkFlow.GetMainItemUserRoleKey decides. Without a main
		/// item the result is null; after an exception it is empty.
		/// </summary>
		private string CalculateHandlingUserRoleKey()
		{
			try
			{
				string userRoleKey = WorkflowLink != null ? WorkflowLink.UserRoleKey : string.Empty;
				if (string.Compare(userRoleKey, "%USERROLE%", true) == 0)
				{
					if (MainItem == null)
					{
						userRoleKey = null;
					}
					else
					{
						string sUserRoleField = DornenoGlobal.ConvertNullAndTrim(WorkflowLink.ItemDataRow["TEXT2"]);
						if (sUserRoleField.Length > 0)
						{
							DornenoField userRoleField = MainItem.FormFields.FindField(sUserRoleField);

							if (userRoleField != null && string.Compare(userRoleField.TableKey, "USERROLE", true) == 0)
							{
								userRoleKey = DornenoUserRole.GetUserRoleKeyFromName(DornenoGlobal.ConvertNullAndTrim(MainItem.ItemDataRow[userRoleField.Field]), Application, false);
							}
							else
							{
								Trace.WriteLine(string.Format("User role handler field [{0}] not found in main item profile, check if profile contains field with user role table", sUserRoleField), "WARNING");
							}
						}
						else
						{
							userRoleKey = Application.WorkFlow.GetMainItemUserRoleKey(MainItem);
						}
					}
				}
				return userRoleKey;
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return string.Empty;
		}

		/// <summary>
		/// Determine the previous handler for the current link instance
		/// </summary>
		/// <returns></returns>
		private IDornenoItemWFLinkInstance GetPreviousHandlerLinkInstance()
		{
			// Walks the comma-separated path from its last entry back to the first, so the most
			// recent instance wins. Forwarded instances are skipped, and the first instance with a
			// non-empty handler key is returned. Example: path K1,K2,K3 with K3 forwarded and K2
			// handled gives K2. Returns null when none qualifies or on error.
			try
			{
				string sWFItemPath = Application.WorkFlow.GetPath(ItemDataRow);
				if (sWFItemPath.Length > 0)
				{
					string[] lstLinkInstances = sWFItemPath.Split(',');
					string sForwardedLinks = GetForwardedLinkKeysFromPath(sWFItemPath);
					for (int line = lstLinkInstances.Length; line > 0; line--)
					{
						// Exclude forwarded links
						if (sForwardedLinks.Length == 0 || (sForwardedLinks.Length > 0 && sForwardedLinks.IndexOf(lstLinkInstances[line - 1].Trim()) == -1))
						{
							IDornenoItemWFLinkInstance linkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(lstLinkInstances[line - 1], Application, "WORKFLOWLINKINSTANCE") as IDornenoItemWFLinkInstance;
							if (linkInstance != null && linkInstance.ActionHandlerKey.Length > 0)
							{
								return linkInstance;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return null;
		}

		/// <summary>
		/// Gets all the keys of the action books links wich are forwarded from the link keys in the workflow path.
		/// </summary>
		/// <param name="sPath"></param>
		/// <returns></returns>
		private string GetForwardedLinkKeysFromPath(string sPath)
		{
			// Builds an SQL IN list from the path. Example: "A, B" loses its spaces to become
			// "A,B"; once encoded and quoted, each comma becomes "','", giving 'A','B'.
			string sFwLinkKeys = string.Empty;
			if (sPath != null && sPath.Length > 0)
			{
				sPath = sPath.Trim();
				sPath = sPath.Replace(" ", "");
				sPath = this.Application.DataConn.SqlEncode(sPath).Replace(",", "','");
				// Only relations to a CONTAINER parent with type WFFORWARDEDITEM that aren't
				// deleted mark a forwarded instance.
				DataTable fwactionbooksTable = this.Application.DataConn.GetDataTable(string.Format("SELECT CHILD_KEY FROM ITEMREL WHERE CHILD_KEY IN ({0}) AND PARENT_TYPE = 'CONTAINER' AND RELTYPE_KEY ='WFFORWARDEDITEM' AND ITEMREL_DELETED IS NULL", sPath), Index.ITEMREL_IDX2, "ITEM");
				if (fwactionbooksTable != null && fwactionbooksTable.Rows.Count > 0)
				{
					foreach (DataRow fwactionbookRow in fwactionbooksTable.Rows)
					{
						// The keys are joined with '|', which is the form
						// GetPreviousHandlerLinkInstance searches.
						DornenoGlobal.AddStringToList(ref sFwLinkKeys, DornenoGlobal.ConvertNullAndTrim(fwactionbookRow["CHILD_KEY"]), "|");
					}
				}
			}
			return sFwLinkKeys;
		}

		/// <summary>
		/// Returns the key of the first USRROLE item related under the given instance.
		/// </summary>
		private string GetLinkRoleKey(string sWFLinkInstanceKey)
		{
			string sSQL = "SELECT ITEM_KEY FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY=" + Application.DataConn.SqlEncode(sWFLinkInstanceKey.Trim()) + " AND R.CHILD_TYPE='USRROLE' AND R.CHILD_KEY=I.ITEM_KEY";
			return Application.DataConn.SqlFirstString(sSQL);
		}

		/// <summary>
		/// Reads the instance's SEQUENCE under a WORKFLOW or WORKFLOWINSTANCE parent; the
		/// previous-handler query compares against this number.
		/// </summary>
		private int GetLinkSequence(string sKey)
		{
			return Application.DataConn.SqlFirstNum("SELECT SEQUENCE FROM ITEMREL WHERE CHILD_KEY=" + Application.DataConn.SqlEncode(sKey) + " AND (PARENT_TYPE='WORKFLOW' OR PARENT_TYPE='WORKFLOWINSTANCE')");
		}

		/// <summary>
		/// Resolves the user's TEXT7 name and counts that user's pending items. Returns 999999 when
		/// there is no name or an error occurs.
		/// </summary>
		private int GetNumberActivitiesForUser(string sUserKey)
		{
			try
			{
				string sSQL = "SELECT TEXT7 FROM ITEM WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(sUserKey);

				string userName = this.Application.DataConn.SqlFirstString(sSQL);
				if (userName.Length > 0)
				{
					return GetNumberActivitiesForUserName(userName);
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return 999999;
		}

		/// <summary>
		/// Counts WFPENDINGITEM children of type WORKFLOWLINKINSTANCE under the user's active
		/// action book. The book key is AB_ACTIVE_ plus the 18-character user key, the same key
		/// CreateLinks links to.
		/// </summary>
		private int GetNumberActivitiesForUserName(string sUserName)
		{
			return this.Application.Item.CountChildren(AB_ACTIVE_ + DornenoUser.ToUserKey18(sUserName), "WORKFLOWLINKINSTANCE", "WFPENDINGITEM");
		}
	
		/// <summary>
		/// NUM1 of the action code row holds a period in days, with its fraction taken as hours.
		/// Example: NUM1=2.25 gives 2 days and 0.25*24 = 6 hours. The due date in DATE3 is DATE1
		/// plus that period, in week days when UseWeekDays says so. An empty DATE1 or a zero period
		/// sets DATE3 to DateTime.MinValue.
		/// </summary>
		private void UpdateDueDate(string sActionKey)
		{
			try
			{
				DataRow actionDataRow = null;
				if (sActionKey != null && sActionKey.Length > 0)
				{
					actionDataRow = this.Application.DataConn.SqlFirstRow("SELECT NUM1,TEXT2, BOL3, BOL4 FROM ITEM WHERE ITEM_KEY="+this.Application.DataConn.SqlEncode(sActionKey));
				}
				int iDays = 0;
				int iHours = 0;
				// CreateLinks passes the link's own ActionCodeKey, so from there this branch is
				// taken only for manual instances.
				if (actionDataRow != null && (IsManual || string.Compare(sActionKey,this.WorkflowLink.ActionCodeKey,true)!=0))
				{
					DateTime dtActionDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE1"]);
					if (actionDataRow.IsNull("NUM1") == false)
					{
						iDays = DornenoGlobal.ConvertNullToInt32(actionDataRow["NUM1"]);
						iHours = (int)((System.Convert.ToDecimal(actionDataRow["NUM1"]) - iDays)*24);
					}
					if (iDays > 0 || iHours > 0)
					{
						if (System.DateTime.Compare(dtActionDate,System.DateTime.MinValue)!=0)
						{
							DateTime dtDueDate;
							if (UseWeekDays())
							{
								dtDueDate = Application.WorkFlow.CalculateWeekDate(dtActionDate, iDays, iHours);
							}
							else
							{
								dtDueDate = dtActionDate.AddDays(iDays);
								dtDueDate = dtDueDate.AddHours(iHours);
							}
							ItemDataRow["DATE3"] = dtDueDate;
						}
						else
							ItemDataRow["DATE3"] = DateTime.MinValue;
					}
					else
						ItemDataRow["DATE3"] = DateTime.MinValue;
				}
				else
				{
					// The total time is converted into whole days and remaining hours: 50 hours
					// gives 2 days and 2 hours.
					iHours = (int)(this.GetTotalTime(this.ItemKey,false,false)/0.04);
					iDays = (iHours - iHours%24)/24;
					iHours = iHours-(iDays*24);
					DateTime dtDueDate;
					if (UseWeekDays())
					{
						dtDueDate = Application.WorkFlow.CalculateWeekDate(System.DateTime.Now, iDays, iHours);
					}
					else
					{
						dtDueDate = System.DateTime.Now;
						dtDueDate = dtDueDate.AddDays(iDays);
						dtDueDate = dtDueDate.AddHours(iHours);
					}
					// In this branch the stored due date is set by CalculateDueDateInternal.
					CalculateDueDateInternal(false);
					// Alleen bij actielijnen de conversietijd opslaan in het document
					if (this.LinkInstanceType == LinkType.Action)
					{
						// BOL7 is copied from the action's BOL4 unless the action's TEXT2 is "N"
						// or its BOL3 is set.
						if (actionDataRow!=null)
						{
							string sImportInToolsPath = DornenoGlobal.ConvertNullAndTrim(actionDataRow["TEXT2"]);
							if (string.Compare(sImportInToolsPath,"N",true)!=0)
							{
								if (!DornenoGlobal.ConvertNullToBool(actionDataRow["BOL3"]))
								{
									ItemDataRow["BOL7"] = DornenoGlobal.ConvertNullToBool(actionDataRow["BOL4"]) ? "1" : "0";
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}

		/// <summary>
		/// Fills the new instance's row, then sets its due date, its handler and its macros. DATE1
		/// must be filled before UpdateDueDate reads it. Any exception is only traced, so the row
		/// may be left partly filled.
		/// </summary>
		public virtual void CreateLinks(string sWFInstanceKey, string sSourceItem)
		{
			try
			{
				string sItemRefOfMainItemKey = MainItem.GetActItemReference();

				// DATE1 is set only when empty: always for event node action links, and for other
				// types only when the main item has no NOLEGALANDSERVICEDATE context entry.
				if (System.DateTime.Compare(System.DateTime.MinValue, DornenoGlobal.ConvertNullToDate(base.ItemDataRow["DATE1"])) == 0)
				{
					// Do not override the already filled in date fields for nolegalanddateservice with the system date!
					if (LinkInstanceType == LinkType.EventNodeActionLink || MainItem.DisplayContext["NOLEGALANDSERVICEDATE"] == null)
					{
						base.ItemDataRow["DATE1"] = System.DateTime.Now;
					}
				}
				// Records the source item, the main item's reference and key, the MARK status text
				// and the link type as its integer value.
				base.ItemDataRow["TEXT8"] = sSourceItem;
				base.ItemDataRow["TEXT9"] = sItemRefOfMainItemKey;
				base.ItemDataRow["URL"] = MainItemKey;
				base.ItemDataRow["MARK"] = "Actief";
				base.ItemDataRow["NUM1"] = (int)LinkInstanceType;
				if (WorkflowLink != null)
				{
					string sActionKey = WorkflowLink.ActionCodeKey;
					UpdateDueDate(sActionKey);
				}
				else
				{
					Trace.WriteLine("Strange: Workflowlink is null. WFINST '" + sWFInstanceKey + "' SRC: '" + sSourceItem + "'");
				}
				// BOL8 mirrors IsManual as "1" or "0".
				if (IsManual)
				{
					ItemDataRow["BOL8"] = "1";
				}
				else
				{
					ItemDataRow["BOL8"] = "0";
				}
				// Only action links, and decisions that are manual (BOL1) or checklists, get a
				// handler.
				if (LinkInstanceType == LinkType.Action || (LinkInstanceType == LinkType.Decision && (DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]) || string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]), "CHECKLIST", true) == 0)))
				{
					// With manual distribution every user of the role is linked and no single
					// handler is calculated.
					if (base.Application.WorkFlow.IsManualDistribution(this.ParentItem))
					{
						LinkManualDistribUsers();
					}
					else
					{
                        string handlingUserKey;
                        // A handler key set beforehand in CalculatedHandlerKey skips the
                        // calculation.
                        if (CalculatedHandlerKey.Length == 0)
                        {
                            handlingUserKey = CalculateHandlingUser();
                        }
                        else
                        {
                            handlingUserKey = CalculatedHandlerKey;
                        }
                        if (handlingUserKey.Length > 0)
						{
							string sUserKey18 = string.Empty;
							// The item type of the key decides between the role path and the user
							// path.
							string sItemType = base.Application.Item.GetItemType(handlingUserKey);
							if (string.Compare(sItemType, "USRROLE") == 0)
							{
								UserRoleKey = handlingUserKey;
								// Ensures that every userrole has the action books created before assigning it to the workflow instance
								DornenoUserRole userrole = new DornenoUserRole(base.Application, handlingUserKey);
								if (userrole != null)
								{
									userrole.CreateActionBooks();
								}
								base.ItemDataRow[HANDLERFIELD] = UserRoleName;
								LinkHandler(handlingUserKey, WFActionHandlerType.UserRole, string.Empty, string.Empty);
								// The role's action book key is built from the role name, not from
								// its item key.
								sUserKey18 = base.Application.UserRole.ToUserRoleKey18(UserRoleName);
								base.LinkItemByKey(AB_ACTIVE_ + sUserKey18, "WFPENDINGITEM", true);
								// Existing items are also taken out of the inactive action book;
								// new items aren't.
								if (!DornenoGlobal.ConvertNullToBool(base.DisplayContext["NewItem"]))
                                    UnlinkItemByKey(AB_INACTIVE_ + sUserKey18, "WFINACTIVEPENDINGITEM", true);
							}
							else
							{
								// The name fields give the handler's full name, and TEXT7 gives
								// the user name used for the action book key. Without TEXT7 the
								// user is recorded as handler but no action book link is made.
								DataRow userhandlingdatarow = Application.DataConn.SqlFirstRow("SELECT SURNAME, FIRSTNAME, PREFIX, TEXT7 FROM ITEM WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(handlingUserKey));
								if (userhandlingdatarow != null)
								{
									string sTokenKey = DornenoGlobal.ConvertNullAndTrim(userhandlingdatarow["TEXT7"]);
									LinkHandler(handlingUserKey, WFActionHandlerType.User, string.Empty, string.Empty);								
									string userName = DornenoUser.GetFullNameFromDataRow(base.Application, userhandlingdatarow, null);
									base.ItemDataRow[HANDLERFIELD] = userName;
									if (sTokenKey.Length > 0)
									{
										sUserKey18 = DornenoUser.ToUserKey18(sTokenKey);
										base.LinkItemByKey(AB_ACTIVE_ + sUserKey18, "WFPENDINGITEM", true);
										if (!DornenoGlobal.ConvertNullToBool(base.DisplayContext["NewItem"]))
											UnlinkItemByKey(AB_INACTIVE_ + sUserKey18, "WFINACTIVEPENDINGITEM", true);
									}
								}
							}

                            // Clear cached item count for action book
                            IExpiringCache expCache = base.Application.Cache.ExpiringCache;
                            if (expCache != null)
                            {
                                // The cached pending count uses the same 18-character key as the
                                // action book, and it is removed so the next count is read again.
                                string actionBookKey = "PENDINGITEMCOUNT_AB_ACTIVE_" + sUserKey18;
                                expCache.Remove(actionBookKey);
                            }
							// Set back to -1 because the handler has just changed.
							this.m_iUserIsHandlerOrDelegated = -1;
						}
					}

					if (this.WorkflowLink != null)
					{
						// BOL3 is copied from the workflow link for every instance that takes this
						// branch.
						base.ItemDataRow["BOL3"] = DornenoGlobal.ConvertNullAndTrim(this.WorkflowLink.ItemDataRow["BOL3"]);
					}
				}
				// Macros are copied unless the main item is being moved (MOVEITEM) without
				// UPDATEWFMACROS also being set.
				bool bUpdateWFMacros = true;
				if (DornenoGlobal.ConvertNullToBool(MainItem.DisplayContext["MOVEITEM"]) == true
					&& !DornenoGlobal.ConvertNullToBool(MainItem.DisplayContext["UPDATEWFMACROS"]))
				{
					bUpdateWFMacros = false;
				}
				if (bUpdateWFMacros && base.ItemDataRow != null && MainItem.ItemDataRow != null)
				{
					DornenoMacro macro = new DornenoMacro(base.Application);
					macro.CopyMacroValues(MainItem, this);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Links each user of the role as a User handler and adds the instance to that user's
		/// active action book. Unlike the single-handler path in CreateLinks, it neither sets
		/// HANDLERFIELD nor touches the inactive book.
		/// </summary>
		private void LinkManualDistribUsers()
		{
			try
			{
				DataTable dtbl = GetUserListForManualDistribution();
				if (dtbl != null && dtbl.Rows.Count > 0)
				{
					foreach (DataRow dr in dtbl.Rows)
					{						
						LinkHandler(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), WFActionHandlerType.User, string.Empty, string.Empty);
						base.LinkItemByKey(AB_ACTIVE_ + DornenoUser.ToUserKey18(DornenoGlobal.ConvertNullAndTrim(dr["TEXT7"])), "WFPENDINGITEM", true);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
		#endregion IDornenoItem Members

		/// <summary>
		/// Returns the first table of the role's users, or null when there is no role, no table, or
		/// an error.
		/// </summary>
		public DataTable GetUserListForManualDistribution()
		{
			try
			{
				if (this.UserRoleKey.Length > 0)
				{
					DornenoUserRole userRole = new DornenoUserRole(Application, UserRoleKey);
					DataSet users = userRole.GetUsersWithinRole();
					if (users != null && users.Tables.Count > 0)
					{
						return users.Tables[0];
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}

			return null;
		}

		/// <summary>
		/// Get the UserName and ItemKey of the next manual distribution user
		/// </summary>
		/// <param name="sHandlerFullName"></param>
		/// <param name="sHandlerItemKey"></param>
		private void EvaluateManualDistributionUserName(out string sHandlerFullName, out string sHandlerItemKey)
		{
			// Both outputs start empty and stay empty when no user can be chosen.
			sHandlerFullName = string.Empty;
			sHandlerItemKey = string.Empty;
			try
			{
				string sUserName = string.Empty;
				string sNewHandlerUserName = string.Empty;

				// The signer, or the current user when there is no signer, is the candidate.
				sUserName = this.SignerUserName;
				if (sUserName.Length == 0)
				{
					sUserName = base.Application.User.UserName;
				}
				if (sUserName.Length > 0)
				{
					DornenoUser dornenoUser = base.Application.User;
					if (dornenoUser == null || sUserName != base.Application.User.UserName)
					{
						dornenoUser = new DornenoUser(base.Application, sUserName);
					}

					DataTable dtbl = this.GetUserListForManualDistribution();
					if (dtbl != null && dtbl.Rows.Count > 0)
					{
						// The user names from TEXT7 are joined with '|'.
						string sUserNames = DornenoGlobal.GetStringFromDataSet(dtbl.DataSet, "TEXT7");
						// The name must be one of the '|'-joined names as a whole.
						if (("|" + sUserNames + "|").IndexOf("|" + sUserName + "|") >= 0)
						{
							sNewHandlerUserName = sUserName;
						}
						else
						{
							// Otherwise the first listed user is taken who matches the candidate
							// apart from case, or for whom the candidate is a delegate. Example:
							// list u1|u2, candidate u3 a delegate for u2, gives u2.
							if (dtbl.Rows.Count > 0)
							{
								foreach (DataRow dr in dtbl.Rows)
								{
									string sHandlerUserName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT7"]);
									if (string.Compare(sUserName, sHandlerUserName, true) == 0 || dornenoUser.IsDelegateFor(sHandlerUserName))
									{
										sNewHandlerUserName = sHandlerUserName;
										break;
									}
								}
							}
							if (sNewHandlerUserName.Length == 0)
							{
								// With no match, the first name in the list is taken.
								sNewHandlerUserName = sUserNames.Split('|')[0];
							}
						}
					}
					if (sNewHandlerUserName.Length > 0)
					{
						// A new user object is built only when the chosen name differs from the
						// candidate's, ignoring case.
						if (string.Compare(sNewHandlerUserName, sUserName, true) != 0)
						{
							dornenoUser = new DornenoUser(base.Application, sNewHandlerUserName);
						}
						sHandlerFullName = dornenoUser.FullName;
						sHandlerItemKey = dornenoUser.UserItemKey;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Gives the old handler's name for display. A role gives the role name, or sOldHandler
		/// itself when the new handler is a role too. A user's full name is turned into an item key
		/// and then into a user name. Returns empty on error.
		/// </summary>
		private string GetOldHandlerName(bool bOldHandlerIsRole, string sOldHandler, bool bNewHandlerIsRole)
		{
			String sOldHandlerFullName = string.Empty;
			string sOldHandlerKey = string.Empty;
			try
			{
				if (bOldHandlerIsRole)
				{
					sOldHandlerFullName = this.UserRoleName;
					if (bNewHandlerIsRole)
					{
						sOldHandlerFullName = sOldHandler;
					}
				}
				else
				{
					sOldHandlerKey = GetUserItemKeyFromHandlerFullName(sOldHandler, false);
					sOldHandlerFullName = this.Application.User.UserNameFromItemKey(sOldHandlerKey);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return sOldHandlerFullName;
		}
	}
}
