/*
 * Decides which workflow link comes after a decision step, then saves and completes that step.
 * Handle queries the decision items under the parent item and the workflow links attached to them.
 * It tests each decision against this instance's result and instantiates the first link that
 * matches. An "all other cases" link is instantiated only when nothing else matched. A decision is
 * tested in one of two ways. Manual, checklist and sub-workflow decisions compare their "is"
 * values with TEXT5. Other decisions evaluate "sql" or "xpath" conditions against the main item.
 * The rest of the class keeps TEXT5, MARK and the checklist XML in step through form edits,
 * commits and completion calls.
 */
using System.Diagnostics;
namespace Dorneno.DornenoItems
{
	/// <summary>
	/// Afhandel-/beslismoment instantie
	/// </summary>
	public class ODornenoItemDecisionLinkInstance : ODornenoItemWFLinkInstance, Dorneno.DornenoItem.IDornenoItemDecisionLinkInstance
	{
		public ODornenoItemDecisionLinkInstance() : base()
		{}
		public ODornenoItemDecisionLinkInstance(string sItemKey) : this(sItemKey,null)
		{}
		public ODornenoItemDecisionLinkInstance(string sItemKey,Dorneno.DornenoApp.App app) : base(sItemKey,app)
		{}
		/// <summary>
		/// Saves the decision instance; a handled manual decision without a result is set back to active.
		/// </summary>
		public override void Commit() 
		{
			// TEXT5 is compared in its original and current row versions, both trimmed and
			// null-converted. Only a real change copies the new value into DecisionResult, so a
			// result that was set in memory survives a commit that leaves TEXT5 untouched.
			if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5",System.Data.DataRowVersion.Original]) != Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5",System.Data.DataRowVersion.Current]))
			{
				DecisionResult = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5",System.Data.DataRowVersion.Current]);
			}
			// A manual decision marked handled but without a result goes back to Actief, with its
			// handled date and processed flag as stored. Forwarded actions are exempt.
			if (string.Compare(Application.WorkFlow.TranslateStatus(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK",System.Data.DataRowVersion.Current]),"NL"),"AFGEHANDELD",true) == 0 && Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5",System.Data.DataRowVersion.Current]).Length == 0 && DecisionType == Dorneno.DornenoItem.LinkDecisionType.Manual && !IsForwardedAction)
			{ //When we set mark of decisionlinkinstance to AFGEHANDELD but did not have a decision result, set mark to Actief while saving
				ItemDataRow["MARK"] = "Actief";
				ItemDataRow["DATE2"] = ItemDataRow["DATE2", System.Data.DataRowVersion.Original];
				ItemDataRow["PROCESSED"] = ItemDataRow["PROCESSED", System.Data.DataRowVersion.Original];
			}
			// The base commit runs last, so the MARK, DATE2 and PROCESSED values restored above
			// are the ones that get saved.
			base.Commit();			
		}
		/// <summary>
		/// Recomputed on every read from ItemType2 and BOL1, with no caching. CreateLinks therefore
		/// copies BOL1 from the workflow link before any code that branches on the type.
		/// </summary>
		public Dorneno.DornenoItem.LinkDecisionType DecisionType
		{
			get 
			{
				// ItemType2 is checked before BOL1, so checklists and sub-workflows never count as
				// manual or automatic. When neither applies, the value is None.
				if (string.Compare(ItemType2,"CHECKLIST",true) == 0)
				{
					return Dorneno.DornenoItem.LinkDecisionType.Checklist;
				}
				else if (string.Compare(ItemType2,"WORKFLOWINSTANCE",true) == 0)
				{
					return Dorneno.DornenoItem.LinkDecisionType.SubWorkflow;
				}
				else if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL1"]),"1") == 0)
				{
					return Dorneno.DornenoItem.LinkDecisionType.Manual;
				}
				else if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL1"]),"0") == 0)
				{
					return Dorneno.DornenoItem.LinkDecisionType.Automatic;
				}
				return Dorneno.DornenoItem.LinkDecisionType.None;
			}
		}
		/// <summary>
		/// Held in memory only. Commit fills it from a changed TEXT5, and Handle writes it back to
		/// the TEXT5 column when the two differ.
		/// </summary>
		private string m_sDecisionResult = string.Empty;
		public string DecisionResult
		{
			get
			{
				return m_sDecisionResult;
			}
			set
			{
				m_sDecisionResult = value;
			}
		}
		/// <summary>
		/// Picks the next link or links after the decision. The base handling runs first. The
		/// decision and link rows are then loaded, optionally narrowed by the skip condition. An
		/// explicit match is instantiated at once and ends the search, while an "all other cases"
		/// match is kept as a fallback. Instantiated links are added to
		/// InstantiatedWFLinkInstances.
		/// </summary>
		protected override void Handle(string sWFInstanceKey)
		{
			bool bFetchAllForSkip=false;
			string sOtherCasesLinkKey="";
			bool bOutCome = false;
			System.Data.DataSet ds = new System.Data.DataSet();
			int nLastLinkUsedInHandleLinks = -1;
			base.Handle(sWFInstanceKey);
			string sSkipCondition = string.Empty;
			// When the display context asks to skip the activity, the query is limited to links
			// whose NUM1 is 9.
			if((DisplayContext["SKIPACTIVITY"] != null) && Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(DisplayContext["SKIPACTIVITY"]))
				sSkipCondition = " AND I2.NUM1 = 9";
			string sSql=GenerateSql(sSkipCondition);
			// The rows come back in one table. Each row carries the link's NUM1 and BOL1, the
			// decision key as ITEM_KEY and the link key as CHILD_KEY.
			Application.DataConn.SqlQuery(sSql,ds,"ITEM",Dorneno.DornenoApp.Db.Index.US_ITEM_PARENTITEM_ITEMTYPE_0,"R1"); 
			if (ds.Tables[0].Rows.Count > 0)
			{
                // The TEXT5 column is updated directly with SQL and mirrored in the data row, so
                // the stored result matches DecisionResult before any outcome is tested. The
                // comparison ignores case, so a change in case alone writes nothing.
                if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5"]), DecisionResult, true) != 0)
                {
                    Application.DataConn.SqlExec("UPDATE ITEM SET TEXT5=" + Application.DataConn.SqlEncode(DecisionResult) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(ItemKey));
                    ItemDataRow["TEXT5"] = DecisionResult;
                }
            }
			else if (sSkipCondition.Length > 0)
			{
				// When the skip filter found no rows, every link is loaded again without it.
				// bFetchAllForSkip then makes the first row count as a match.
				bFetchAllForSkip=true;
				sSql=GenerateSql(string.Empty);
				Application.DataConn.SqlQuery(sSql,ds,"ITEM",Dorneno.DornenoApp.Db.Index.US_ITEM_PARENTITEM_ITEMTYPE_0,"R1"); 
			}
			
			bool bSucces = false;
			bool bDecisionIsOtherCase = false;
			bool bUnlink = false;
			
			// An UNLINKWORKFLOW context flag, or InstantiateResultLink, skips the loop and leaves
			// no link instantiated by this method.
			if (DisplayContext != null && Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(DisplayContext["UNLINKWORKFLOW"]))
				bUnlink = true;
			if(!InstantiateResultLink && !bUnlink)
			{
				foreach(System.Data.DataRow dRow in ds.Tables[0].Rows)
				{
					if (bSucces)
						break;
					bDecisionIsOtherCase = false;
					bOutCome=CheckOutComeFromDataRow(dRow, out bDecisionIsOtherCase);

					// Only reached after the skip query returned nothing. The first row is forced
					// to match, and clearing sSkipCondition stops the skip-specific block below
					// from running for it.
					if(bFetchAllForSkip && sSkipCondition.Length > 0)
					{
						bOutCome=true;
						sSkipCondition = string.Empty; //Turn off to only do the 1 Go Next Activity thing
					}
					// With the skip filter active, the link type passed on is
					// nLastLinkUsedInHandleLinks. It is still -1 unless an earlier row matched.
					if(sSkipCondition.Length > 0)
					{
						Dorneno.DornenoItem.IDornenoItemWFLink oLink=null;
						//Get the link for this instance
						Dorneno.DornenoItem.IDornenoItemWFLink dornenoItemWFLink = new Dorneno.DornenoItem.DornenoItemWFLink(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dRow["CHILD_KEY"]),(Dorneno.DornenoApp.WorkFlow.LinkType)nLastLinkUsedInHandleLinks,Application);
						//Check if this instance has more than 1 instantiated link
						string[] asNextLinks=GetNextLinksForInstanceForSkip(dornenoItemWFLink);
						// When the link has next links, the first one is fetched from the expiring
						// cache. The loop ends after one instantiation, and bSucces stays false.
						if (asNextLinks.Length > 0)
						{
                            oLink=Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(asNextLinks[0], Application) as Dorneno.DornenoItem.IDornenoItemWFLink;
							// For a sub-workflow next link, the current row's own link is
							// instantiated instead of the next one.
							if(oLink.LinkType == Dorneno.DornenoApp.WorkFlow.LinkType.SubWorkflow)
							{
								InstantiatedWFLinkInstances.Add(dornenoItemWFLink.Instantiate(sWFInstanceKey, MainItem,this,false));	
							}
							else
							{
								InstantiatedWFLinkInstances.Add(oLink.Instantiate(sWFInstanceKey, MainItem,this,false));
							}
							break;
						}
					}
					// A row for "all other cases" is only remembered in sOtherCasesLinkKey and the loop
					// goes on. A later explicit match wins over it, and the remembered link is
					// used only when nothing else matched.
					if(bOutCome)
					{
						// NUM1 of the matching row becomes the link type for this instantiation
						// and for the later "other cases" fallback.
						nLastLinkUsedInHandleLinks=Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(dRow["NUM1"]);
						if(bDecisionIsOtherCase ) 
						{
							sOtherCasesLinkKey=Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dRow["CHILD_KEY"]);
						}
						else
						{
							Dorneno.DornenoItem.DornenoItemWFLink oLink=new Dorneno.DornenoItem.DornenoItemWFLink(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dRow["CHILD_KEY"]),(Dorneno.DornenoApp.WorkFlow.LinkType)nLastLinkUsedInHandleLinks,Application);
							InstantiatedWFLinkInstances.Add(oLink.Instantiate(sWFInstanceKey,MainItem, this, false));
							bSucces = true;
							break;
						}
					}
				}
			}
			// Runs only when no explicit match was instantiated. When several rows were "other
			// cases" matches, the last one seen is used, with the link type from the last matching
			// row.
			if (!bSucces && sOtherCasesLinkKey.Length > 0)
			{
				Dorneno.DornenoItem.DornenoItemWFLink oLink=new Dorneno.DornenoItem.DornenoItemWFLink(sOtherCasesLinkKey,(Dorneno.DornenoApp.WorkFlow.LinkType)nLastLinkUsedInHandleLinks,Application);
				InstantiatedWFLinkInstances.Add(oLink.Instantiate(sWFInstanceKey,MainItem, this, false));
			}
		}
		/// <summary>
		/// Generates the SQL that fetches the workflow links of the decisions below the parent item.
		/// </summary>
		/// <param name="sSkipCondition">Extra condition appended to the SQL</param>
		/// <returns></returns>
		private string GenerateSql(string sSkipCondition)
		{
			// Joins the parent item to its DECISION children through R1, and each decision to its
			// WORKFLOWLINK children through R2. Deleted items and relations are left out. The skip
			// condition is appended as raw SQL text.
			return
				"SELECT I2.NUM1, I2.BOL1, I.ITEM_KEY AS ITEM_KEY, R2.CHILD_KEY AS CHILD_KEY " +
				"FROM ITEM I, ITEM I2, ITEMREL R1, ITEMREL R2 " +
				"WHERE I2.ITEM_KEY=R2.CHILD_KEY " +
				" AND R1.CHILD_KEY=I.ITEM_KEY " +
				" AND R1.PARENT_KEY=" + Application.DataConn.SqlEncode(ParentItem) +
				" AND R1.CHILD_TYPE='DECISION' " +
				" AND R2.PARENT_KEY=R1.CHILD_KEY " +
				" AND R2.CHILD_TYPE='WORKFLOWLINK' " +
				" AND I.ITEM_DELETED IS NULL AND I2.ITEM_DELETED IS NULL AND R1.ITEMREL_DELETED IS NULL AND R2.ITEMREL_DELETED IS NULL" +
				sSkipCondition;
		}
		/// <summary>
		/// Loads the XML memo of the decision named in the row and tests whether this instance
		/// matches it. bDecisionIsOtherCase is set when the match came from the "all other cases"
		/// marker. A row without an ITEM_KEY column returns false. Any exception is written to the
		/// trace, and the flag as it stood at that point is returned.
		/// </summary>
		internal bool CheckOutComeFromDataRow(System.Data.DataRow drItem, out bool bDecisionIsOtherCase )
		{
			bool bSucces = false;
			bDecisionIsOtherCase = false;
			try
			{
				if (drItem != null && drItem.Table.Columns.Contains("ITEM_KEY"))
				{
					System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
					string sXML = Application.Item.GetItemMemo(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]));
					xml.LoadXml(sXML);
					// User-driven decision types match on the stored result in TEXT5. Automatic
					// and untyped decisions evaluate conditions against the item instead.
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Manual || DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist || DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
					{
						if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist)
						{
							// The checklist outcome is recalculated first, so TEXT5 holds the
							// current outcome before the "is" values are compared with it.
							CalculateCheckListOutcome();
						}

                        // Only the children of the first child of the document's first node are
                        // scanned. The first "is" value that equals the marker or TEXT5, ignoring
                        // case, ends the scan.
                        foreach (System.Xml.XmlNode xnTemp in xml.ChildNodes[0].ChildNodes[0].ChildNodes)
                        {
                            if (string.Compare(xnTemp.Name, "is", true) == 0)
                            {
                                // Check if this "is" node indicates other cases
                                if (xnTemp.InnerText.ToUpper() == "DECOSDOC_ALL_OTHER_CASES")
                                {
                                    bDecisionIsOtherCase = true;
                                    bSucces = true;
                                }
                                // Check explicit outcome
                                else if (string.Compare(xnTemp.InnerText, Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5"]), true) == 0)
                                {
                                    bSucces = true;
                                }
                            }
                            if (bSucces)
                                break;

                        }
                    }
					else
					{
						// Each "sql" or "xpath" node is tested on its own, and the first one that
						// passes ends the loop, so several nodes act as OR. Nodes with other names
						// are skipped.
						foreach (System.Xml.XmlNode xn in xml.ChildNodes[0].ChildNodes) /* Multiple statement always lead to OR */
						{
							// Both flags are reset for each node, so a failed node leaves no
							// result from an earlier one.
							bSucces = false;
							bDecisionIsOtherCase = false;
							if ("|sql|xpath|".IndexOf("|" + xn.Name + "|") >= 0)
							{
								if (xn.InnerText.ToUpper() == "DECOSDOC_ALL_OTHER_CASES")
								{
									bDecisionIsOtherCase = true;
									bSucces = true;
								}
								else if (string.Compare(xn.Name, "sql", true) == 0)
								{
									bSucces = CompliesWithSQL(xn.InnerText);
								}
								else
								{
									string sTemplateKey = string.Empty;
									// The template key comes from the templatekey attribute of a
									// "friendly" node under the same parent. It stays empty when
									// that node is missing.
									System.Xml.XmlNode xnFriendly = xml.ChildNodes[0].SelectSingleNode("friendly");
									if (xnFriendly != null)
									{
										sTemplateKey = Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValueFromNode(xnFriendly, "templatekey", string.Empty);
									}
									bSucces = CompliesWithXPath(xn.InnerText, sTemplateKey);
								}
							}
							if (bSucces)
								break;
						}
					}
				}
			}
			catch (System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
			return bSucces;
		}
		/// <summary>
		/// Checks a stored SQL condition against the main item's current data row. Plain AND-joined
		/// comparisons are evaluated in memory. OR, LIKE and unrecognised conditions fall back to a
		/// COUNT query on the database. With no main item data row, the result is false.
		/// </summary>
		public bool CompliesWithSQL(string sInputSQL)
		{
			string sName = string.Empty;
			bool bSucces = true;
			System.Data.DataRow drItem = MainItem.ItemDataRow;
			if (drItem != null)
			{
				bool bSql = true;
				// A condition containing " OR " skips the in-memory pass. bSql stays true and the
				// whole text goes to the database.
				if (sInputSQL.IndexOf(" OR ") == -1)
				{
					// Splitting on " AND " also splits quoted values that contain " AND ". The
					// loop below joins such pieces back together.
					string[] sCondItems = sInputSQL.Replace(" AND ", "|").Split('|');

					//check if subexpressions are stored in sCondItems richtig. E.g.(stockman IS NULL  AND stockman IS NULL)
					System.Collections.ArrayList outputSQLCondList = new System.Collections.ArrayList();
					for (int i = 0; i < sCondItems.Length; i++)
					{
						string sCondStatement = sCondItems[i];
						string sOperator = GetOperator(sCondStatement);

						string[] arrsConditions = sCondStatement.Replace(sOperator, "|").Split('|');
						if (arrsConditions != null && arrsConditions.Length > 0 && arrsConditions.Length > 1)
						{
							string sValue = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(arrsConditions[1]);
							if (string.Compare(sOperator, "LIKE") == 0)
							{
								// For LIKE, a % goes before the last quote. For example, NAME LIKE
								// 'ab' becomes NAME LIKE 'ab%', a prefix match.
								sCondItems[i] = sCondItems[i].Insert(sCondItems[i].LastIndexOf("'"), "%");
							}
						    // For example, NAME = 'A AND B' split into "NAME = 'A" and "B'". The
						    // value opens with a quote but does not close it, and the next piece
						    // ends with one, so both are joined again and the next piece is
						    // skipped.
						    if (sValue.StartsWith("'") && !sValue.EndsWith("'") && sCondItems.Length > i + 1 && sCondItems[i + 1].EndsWith("'"))
						    {
						        outputSQLCondList.Add(sCondItems[i] + " AND " + sCondItems[i + 1]);
						        i++;//skip next statement which contains the 2nd subpart
						    }
						    else
						    {
						        outputSQLCondList.Add(sCondItems[i]);
						    }
						}
					}
					sCondItems = (string[])outputSQLCondList.ToArray(typeof (string)); //Set the output to the string array


					// From here on, bSql becomes true only when a condition cannot be evaluated in
					// memory. bSucces keeps its starting value true unless a condition fails.
					bSql = false;
					for (int nCondItem=0; nCondItem < sCondItems.Length; nCondItem++)
					{
						string sCondItem = sCondItems[nCondItem];
						if (sCondItem != null && sCondItem.Length>0)
						{
							sCondItem = sCondItem.Trim();
						}
						bool bEquals = false, bNotEquals = false, bSmaller = false, bGreater = false;
						string[] sSubCond;
						// Two-character operators are tested before their one-character forms, so
						// ">=" is never split as ">". Each operator must appear after the first
						// character of the condition.
						if (sCondItem.IndexOf("<>") > 0)
						{
							sSubCond = sCondItem.Replace("<>", "|").Split('|');
							bNotEquals = true;
						}
						else if (sCondItem.IndexOf(">=") > 0)
						{
							sSubCond = sCondItem.Replace(">=", "|").Split('|');
							bGreater = true;
						}
						else if (sCondItem.IndexOf(">") > 0)
						{
							sSubCond = sCondItem.Split('>');
							bGreater = true;
						}
						else if (sCondItem.IndexOf("<=") > 0)
						{
							sSubCond = sCondItem.Replace("<=", "|").Split('|');
							bSmaller = true;
						}
						else if (sCondItem.IndexOf("<") > 0)
						{
							sSubCond = sCondItem.Split('<');
							bSmaller = true;
						}
						else if (sCondItem.IndexOf("=") > 0)
						{
							sSubCond = sCondItem.Split('=');
							bEquals = true;
						}
						else if (sCondItem.IndexOf(" IS NULL") > 0)
						{
							// IS NULL is handled as equality with an empty string, and IS NOT NULL
							// as inequality with an empty string. A trimmed null field converts to
							// an empty string.
							sSubCond = sCondItem.Replace(" IS NULL", "|").Split('|');
							bEquals = true;
						}
						else if (sCondItem.IndexOf(" IS NOT NULL") > 0)
						{
							sSubCond = sCondItem.Replace(" IS NOT NULL", "|").Split('|');
							bNotEquals = true;
						}
						else if (sCondItem.IndexOf("LIKE") > 0)
						{
							// If decison contains operator LIKE then add it to original input SQL and execute it against the database.
							sInputSQL = string.Empty;
							// A LIKE condition cannot be evaluated in memory. The input SQL is
							// rebuilt from the normalised list, which includes the added % and the
							// joined quoted values, and then goes to the database check.
							for (int i = 0; i < sCondItems.Length; i++)
							{
								if (string.IsNullOrEmpty(sInputSQL))
									sInputSQL += sCondItems[i];
								else
									sInputSQL = sInputSQL + " AND " + sCondItems[i];
							}
							bSql = true;
							break;
						}
						else
						{
							// Any condition with no recognised operator sends the whole input to
							// the database check.
							bSql = true;
							break;
						}

						

						string sResult = string.Empty;
						string sCond = string.Empty;
						try
						{
							// The field name is upper-cased and passed through FunctionDFunction
							// before it indexes the main item's row. If the lookup throws, for
							// example on an unknown column, sResult stays empty. Surrounding
							// single quotes are trimmed from the compared value.
							sName = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sSubCond[0]).ToUpper();
							base.FunctionDFunction(ref sName);
							sResult = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(drItem[sName]);
							if (sSubCond.Length > 1)
							{
								sCond = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sSubCond[1]).Trim('\'');
							}
						}
						catch
						{}
						bool bFail = false;
						// For "NUM1 >= 5", sName is NUM1 and sCond is 5. A Number field fails only
						// when its value converts below 5. Char fields compare text without regard
						// to case. Fields of other types never fail on an ordering operator.
						if (bGreater)
						{
							if (Dorneno.DornenoApp.App.ItemFieldType(sName)==Dorneno.DornenoApp.App.FieldType.Number)
							{
								if (Dorneno.DornenoDoc.DornenoGlobal.ConvertStrToNum(sResult)<Dorneno.DornenoDoc.DornenoGlobal.ConvertStrToNum(sCond))
								{
									bFail=true;
								}
							}
							else if (Dorneno.DornenoApp.App.ItemFieldType(sName)==Dorneno.DornenoApp.App.FieldType.Char && string.Compare(sResult,sCond,true)<0)
							{
								bFail=true;
							}
						}
						if (bSmaller)
						{
							if (Dorneno.DornenoApp.App.ItemFieldType(sName)==Dorneno.DornenoApp.App.FieldType.Number)
							{
								if (Dorneno.DornenoDoc.DornenoGlobal.ConvertStrToNum(sResult)>Dorneno.DornenoDoc.DornenoGlobal.ConvertStrToNum(sCond))
								{
									bFail=true;
								}
							}
							else if (Dorneno.DornenoApp.App.ItemFieldType(sName)==Dorneno.DornenoApp.App.FieldType.Char && string.Compare(sResult,sCond,true)>0)
							{
								bFail=true;
							}
						}
						// The first failing condition ends the loop with false. Because bSql is
						// still false, no database query runs in that case.
						if ((bEquals && string.Compare(sResult, sCond, true) != 0) ||
							(bNotEquals && string.Compare(sResult,sCond,true) == 0) ||
							bFail)
						{
							bSucces = false;
							break;
						}
					}
				}
				if (bSql)
				{
					// The condition is restricted to the main item's key, and a count above zero
					// means it holds. ApplyNeedsUpper rewrites the condition before
					// ReplaceFunctionWithDFunction processes the whole statement.
					string sCheckSQL = "SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY=" +
						Application.DataConn.SqlEncode(MainItemKey) +
						" AND (" + ApplyNeedsUpper(sInputSQL) + ")";
					Application.Item.ReplaceFunctionWithDFunction(ref sCheckSQL);
					bSucces = Application.DataConn.SqlFirstNum(sCheckSQL) > 0;
				}
			}
			else
			{
				bSucces = false;
			}
			return bSucces;
		}
		/// <summary>
		/// Rewrites a condition so that each field name goes through UpperWhenNeeded and each value
		/// is upper-cased. For example, NAME = 'abc' becomes the wrapped NAME followed by = 'ABC'.
		/// If the rewrite yields nothing or throws, the input is returned unchanged.
		/// </summary>
		private string ApplyNeedsUpper(string sSQLCondition)
		{
			string result=sSQLCondition;
			try
			{
				string sInput = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(sSQLCondition);
				string[] sConds = null;
				string[] arrsConditions=null;
				string sOperator=string.Empty;
				string sSeparator=string.Empty;
				if (sInput.Length>0)
				{
					// Conditions that mix AND and OR are returned as they are.
					if ((sInput.IndexOf(" AND ")>0)
						&& (sInput.IndexOf(" OR ")>0))
					{
						//can't be done
					}
					else
					{
						if(sInput.IndexOf(" AND ")>0)
						{
							sSeparator=" AND ";
						}
						else
						{
							// With no " AND " present, " OR " is used as the separator. A single
							// condition with neither still passes through the loop as one piece.
							sSeparator=" OR ";
						}
						sConds=sInput.Replace(sSeparator,"|").Split('|');
						sInput=string.Empty;
						for (int i = 0; i < sConds.Length; i++)
						{
							string sCondStatement = sConds[i];
							bool nextIsPartOfLikeStatement = false;
							if (sCondStatement != null && sCondStatement.Length>0)
							{
								//Get current operator
								sOperator = GetOperator(sCondStatement);
								//Replace the operator in the statement with the | operator so we can get the first and second substatement
								sCondStatement = sCondStatement.Replace(sOperator, "|");
								//Split statement into substatement
								arrsConditions = sCondStatement.Split('|');
								if (arrsConditions.Length != 0)
								{
									string sFieldName = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(arrsConditions[0]);
									if(sFieldName.Length>0)
									{
										// Only the part before the operator counts as the field
										// name. Anything after the operator is treated as the
										// value.
										arrsConditions[0] = Application.DataConn.UpperWhenNeeded(sFieldName);
									}
									if(arrsConditions.Length > 1)
									{
										string sValue = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(arrsConditions[1]);
										// A quoted value that was cut by the separator is put back
										// together with the next piece, and both are upper-cased.
										// The i++ below then skips that piece so it is not added
										// twice.
										if (sValue.StartsWith("'") && !sValue.EndsWith("'") && sConds.Length > i + 1 && sConds[i + 1].EndsWith("'")) {
										    sConds[i] = arrsConditions[0] + " " + sOperator + " " + sValue.ToUpper() + sSeparator + sConds[i + 1].ToUpper();
										    nextIsPartOfLikeStatement = true;
										}
										else {
										    sConds[i] = arrsConditions[0] + " " + sOperator + " " +sValue.ToUpper();
										}
									}
									else
									{
										sConds[i] = arrsConditions[0] + " " + sOperator ;
									}
								}
								Dorneno.DornenoDoc.DornenoGlobal.AddStringToList(ref sInput,sConds[i],sSeparator);
								if (nextIsPartOfLikeStatement)
								    i++; //Forward i for being part of a like statement, so we do not 'Upper' twice (for part of the like statement and the exact compare)
							}
						}
						if (sInput.Length>0)
						{
							result = sInput;
						}
					}
				}
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
			return result;
		}
		/// <summary>
		/// Returns the first operator found, in an order that puts compound operators before their
		/// single-character parts. An operator at index 0 is not detected. With no operator, the
		/// result is empty.
		/// </summary>
		private string GetOperator(string sCond)
		{
			string sReturn = string.Empty;
			if (sCond!=null && sCond.Length > 0)
			{
				if (sCond.IndexOf("<>") > 0)
				{
					sReturn = "<>";
				}
				else if (sCond.IndexOf(">=") > 0)
				{
					sReturn = ">=";
				}
				else if (sCond.IndexOf(">") > 0)
				{
					sReturn = ">";
				}
				else if (sCond.IndexOf("<=") > 0)
				{
					sReturn = "<=";
				}
				else if (sCond.IndexOf("<") > 0)
				{
					sReturn = "<";
				}
				else if (sCond.IndexOf("=") > 0)
				{
					sReturn = "=";
				}
				else if (sCond.IndexOf("IS NULL") > 0)
				{
					sReturn = "IS NULL";
				}
				else if (sCond.IndexOf("IS NOT NULL") > 0)
				{
					sReturn = "IS NOT NULL";
				}
				else if (sCond.IndexOf("LIKE") > 0)
				{
					sReturn = "LIKE";
				}
			}
			return sReturn;
		}
		/// <summary>
		/// Asks the XML store for item keys under the main item's parent and of its type that match
		/// the XPath. The search is restricted to the main item's own key, so any hit means the
		/// condition holds. An exception is traced and gives false.
		/// </summary>
		private bool CompliesWithXPath(string sInputXML, string sXSDKey)
		{
			bool bSucces = false;
			try
			{
				bSucces = (Application.DBXML.GetItemKeysFromXpath(MainItem.ParentItem, MainItem.ItemType,
					"ITEM_KEY = " + Application.DataConn.SqlEncode(MainItem.ItemKey), sXSDKey, sInputXML).Length > 0);
			}
			catch(System.Exception e)
			{Trace.WriteLine(e);}
			return bSucces;
		}
		/// <summary>
		/// Sets this instance up from its workflow link when the workflow reaches it. The commit
		/// below is skipped for an instance created from a forwarded action. An automatic decision
		/// is then prepared for handling and committed again.
		/// </summary>
		public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
		{
			// BOL1 and ITEMTYPE_KEY2 are copied before base.CreateLinks, so everything after that
			// call sees the link's decision type.
			ItemDataRow["BOL1"] = WorkflowLink.ItemDataRow["BOL1"];
			ItemDataRow["ITEMTYPE_KEY2"] = WorkflowLink.ItemDataRow["ITEMTYPE_KEY2"];
			base.CreateLinks(sWFInstanceKey, sSourceItem);
            if (DecisionType != Dorneno.DornenoItem.LinkDecisionType.Automatic)
            {
				ItemDataRow["TEXT7"] = WorkflowLink.ItemDataRow["TEXT7"];
            }
			if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist)
			{
		        XmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(GenerateChecksXml());
			}
			else if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
			{
				ItemDataRow["TEXT1"] = WorkflowLink.ItemDataRow["TEXT1"];  
				ItemDataRow["TEXT2"] = WorkflowLink.ItemDataRow["TEXT2"]; 
				StartSubWorkflowProcess();
			}
			// A checklist instance stores its checks XML, and a sub-workflow instance copies TEXT1
			// and TEXT2 and starts its process. Both happen before this commit.
			if (Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(DisplayContext["InstantiatedFromForwardedAction"]) == false)
			{
				Commit();
			}
            if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Automatic)
            {
                UpdateItemDataRowForHandling();
                Commit();
            }
        }
		/// <summary>
		/// Builds the checklist XML from the checklist under the workflow link, including deleted
		/// checklists. It does nothing unless this item exists, and returns an empty string on
		/// failure.
		/// </summary>
		private string GenerateChecksXml()
		{
			string sReturn=string.Empty;
			try
			{
				if (Exists == true)
				{
					// The cache is keyed per workflow link, so every instance of the same link
					// shares one copy of the checks XML.
					string sChkCache = "CheckListXml_" + WorkflowLink.ItemKey;
					string sXml = Application.Cache.ExpiringCache[sChkCache] as string;
					if (!string.IsNullOrEmpty(sXml))
					{
						return sXml;
					}
					Dorneno.DornenoItem.IDornenoItemWFLink oWfLink = Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(WorkflowLink.ItemKey,Application,"WORKFLOWLINK") as Dorneno.DornenoItem.IDornenoItemWFLink;
					if (oWfLink != null)
					{
						oWfLink.SetItemFromParent("CHECKLIST","WFLINKCHECKLIST", Dorneno.DornenoItem.DornenoItem.ItemIncludeDeletedRecords.IncludeDeletedItems);
						System.Data.DataSet dSet = oWfLink.ItemDataSet;
						if (dSet != null && dSet.Tables.Count > 0 && dSet.Tables["ITEM"].Rows.Count > 0)
						{
							string sKeyCkl = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dSet.Tables["ITEM"].Rows[0]["ITEM_KEY"]);
							if (sKeyCkl.Length>0)
							{
								Dorneno.DornenoItem.DornenoItemChecklist ckl = new Dorneno.DornenoItem.DornenoItemChecklist(sKeyCkl,Application);
								if (ckl.IsDeleted)
								{
									ckl.AllowDeleted = true;
								}
								if (ckl != null)
								{
									sReturn=ckl.GetChecksAsXml();
									if (!string.IsNullOrEmpty(sReturn))
									{
										// A non-empty result is cached with a 30-minute sliding
										// expiration and no absolute expiration.
										Application.Cache.ExpiringCache.Insert(sChkCache, sReturn, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new System.TimeSpan(0,30,0));
									}
								}
							}
						}
					}
				}
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
			return sReturn;
		}
		/// <summary>
		/// Uses the stored XmlData, or generates the checks XML and commits it to the memo once
		/// when it is missing. The first checklist element found anywhere in the XML becomes the
		/// checklist instance. Errors are traced and leave the instance unset.
		/// </summary>
		private void InitChecklistInstance()
		{
			try
			{
				string sXmlData = XmlData;
				if (string.IsNullOrEmpty(sXmlData))
				{
					sXmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(GenerateChecksXml());
					if (!string.IsNullOrEmpty(sXmlData))
					{
						XmlData = sXmlData;
						CommitMemo();
					}
				}
				System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
				xml.LoadXml(Dorneno.DornenoDoc.DornenoGlobal.XmlDecode(sXmlData));
				if (xml != null)
				{
					System.Xml.XmlNode node = xml.SelectSingleNode("//checklist");
					if (node != null)
					{
						m_dciChecklist = new Dorneno.DornenoDoc.DornenoChecklistInstance(node,Application,this);
					}
				}
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
		}
		private Dorneno.DornenoDoc.DornenoChecklistInstance m_dciChecklist;
		/// <summary>
		/// Created lazily, and only for checklist decisions. For other types it stays null. While
		/// creation fails, every read tries again.
		/// </summary>
		public Dorneno.DornenoDoc.DornenoChecklistInstance ChecklistInstance
		{
			get 
			{
				if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist && m_dciChecklist == null)
				{
					InitChecklistInstance();
				}
				return m_dciChecklist;
			}
		}
		/// <summary>
		/// Writes the checklist outcome into TEXT5 and recalculates the math macros, but only when
		/// the outcome differs from TEXT5 with case counted. If no checklist instance exists, the
		/// exception is traced and TEXT5 is left as it is.
		/// </summary>
		public void CalculateCheckListOutcome()
		{
			try
			{
				string sOutcome = ChecklistInstance.OutCome();
				if (string.Compare(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5"]),sOutcome) != 0)
				{
					ItemDataRow["TEXT5"] = sOutcome;
					RecalcAndCommitMathMacros(true);
				}
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
		}
		/// <summary>
		/// Returns null because the next links of a decision are chosen by Handle from the decision
		/// rows.
		/// </summary>
		public override string[] GetNextLinksForInstance()
		{
			return null;
		}
		public override Dorneno.DornenoApp.WorkFlow.LinkType LinkInstanceType
		{
			get { return Dorneno.DornenoApp.WorkFlow.LinkType.Decision; }
		}

        /// <summary>
        /// Adjusts how the edit form shows this instance's fields. For a manual decision, TEXT5
        /// becomes an optional single choice from the decision table. For other types, TEXT5 is
        /// read-only. TEXT7 is always read-only, and MARK and DATE2 are read-only for
        /// sub-workflows.
        /// </summary>
        public override void SetFormFieldProperties(System.Data.DataRow drField, string sFieldName) {
			base.SetFormFieldProperties(drField,sFieldName);
			if (ItemDataRow != null)
			{
				if (sFieldName == "TEXT5")
				{
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Manual)
					{
						drField["TABLE_KEY"]=WorkflowLink.DecisionTableKey;
						// A deleted decision table is undeleted so the choice list can still be
						// filled. The in-memory existence cache is then set to true so later
						// checks see it.
						if (!Application.Item.ItemExists(WorkflowLink.DecisionTableKey, true))
						{
							System.Diagnostics.Trace.WriteLine("Undeleting table " + WorkflowLink.DecisionTableKey + " since we still need it for succesfully running workflow for item " + ItemKey);
							(Dorneno.DornenoItem.DornenoItem.GetIDornenoItemFromKey(WorkflowLink.DecisionTableKey, Application,"TABLE") as Dorneno.DornenoItem.IDornenoItemTable).UndeleteItem();
							Application.Cache.InMemoryCache["ItemExists_" + WorkflowLink.DecisionTableKey] = true;
						}
						drField["MANDATORY"]="0";
						drField["TABLEVALUES"]="1";
						drField["MAX_ONE_TABLEVALUE"] = "1";
					}
					else
					{
						drField["READONLY"]="1";
					}
				}
				else  if (sFieldName == "TEXT7")
				{
					drField["READONLY"]="1";
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
					{
						string sValue = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);
						if (sValue.Length > 0 && sValue.StartsWith("dorneno://") && sValue.IndexOf("@display:") > 0)
						{
							drField["DEFAULTVALUE"] = sValue.Substring(sValue.IndexOf("@display:"));
							drField["DEFAULT_IS_MACRO"] = "1";
						}
					}
					else if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist)
					{
						//Handle size of TEXT7 (if extended use this)
						drField["USED_LEN"] = 250;
					}

				}
				else  if (sFieldName == "MARK")
				{
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
					{
						drField["READONLY"]="1";
					}
				}
				else  if (sFieldName == "DATE2")
				{
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
					{
						drField["READONLY"] = "1";
					}
				}
			}
			return;
		}
		/// <summary>
		/// Applies a posted edit form. Checklist and sub-workflow decisions get their own handling
		/// first, and only when the user may edit. The base update always runs afterwards and gives
		/// the result. Exceptions are traced and return false.
		/// </summary>
		public override bool UpdateByEditFormXml(System.Xml.XmlDocument xdItemData)
        {

			bool bSuccess = false;
			try
			{
				if (xdItemData != null)
				{
					if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist || DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
					{
						if (Rights.MayEdit)
						{
							if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist)
							{
								System.Xml.XmlNode xnChecklist = xdItemData.SelectSingleNode("/ITEM/CHECKLIST");
								bool bDoNotCalculateOutcomeOrHandle = false;
								if (xnChecklist != null && Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(Dorneno.DornenoDoc.DornenoGlobal.GetAttributeValue(ref xnChecklist,"doNotCalculateOutcomeOrHandle")))
								{
									bDoNotCalculateOutcomeOrHandle=true;
								}
								// When the display context says the data comes from the edit form,
								// the checklist is only stored with its outcome, and it is not
								// handled.
								bool bHandle=!Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(DisplayContext["UpdateItemDataFromEditForm"]);
								//dus ook bij generic transition nodes (met is=FData gedeelte) wordt er wel gehandeld, en bij deze wordt er niks mee gedaan
								if (xnChecklist != null && ChecklistInstance != null)
								{
									// All checks are cleared first, so checks missing from the
									// posted list end up unchecked. Auto checks are evaluated only
									// when the posted list has children.
									ChecklistInstance.UnCheckAll();
									if (xnChecklist.ChildNodes.Count > 0)
									{
										ChecklistInstance.EvaluateAutoChecks();
										foreach (System.Xml.XmlNode xnChecklistItem in xnChecklist.ChildNodes)
										{
											string sChkInput = xnChecklistItem.InnerText;
											// Only entries ending in _CHK count, and the suffix is
											// removed to get the check key. For example, "A_CHK"
											// sets check A. With ischkempty="1", the check is
											// marked as checked-empty instead of checked.
											if (sChkInput.EndsWith("_CHK"))
											{
												sChkInput=sChkInput.Replace("_CHK",string.Empty);
												if (!string.IsNullOrEmpty(sChkInput))
												{
													Dorneno.DornenoDoc.IDornenoCheckInstance checkInstance = ChecklistInstance[sChkInput];
													if (checkInstance != null)
													{	
														if(xnChecklistItem.Attributes["ischkempty"]!=null &&
															xnChecklistItem.Attributes["ischkempty"].InnerText=="1")
														{
															checkInstance.CheckEmpty=true;
														}
														else
														{
															checkInstance.Checked = true;
														}
													}
												}
											}
										}
										// In store-only mode, the outcome is written to
										// DecisionResult and TEXT5, and the checklist XML is
										// saved, without handling.
										if (!bHandle)
										{
                                            DecisionResult = ChecklistInstance.OutCome();
                                            ItemDataRow["TEXT5"] = DecisionResult;
											XmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(ChecklistInstance.ChecklistNode.OuterXml);
										}
									}
									if (bDoNotCalculateOutcomeOrHandle)
									{
										XmlData=Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(ChecklistInstance.ChecklistNode.OuterXml);
									}
								}
								if (bHandle && !bDoNotCalculateOutcomeOrHandle)
								{
									HandleChecklistActivity(xdItemData);
								}
							}
							else if (DecisionType == Dorneno.DornenoItem.LinkDecisionType.SubWorkflow)
							{
								System.Xml.XmlNode xnLinkParameters = xdItemData.SelectSingleNode("/ITEM/TEXT7");
								if (xnLinkParameters != null)
								{
									// The posted TEXT7 is replaced with the stored value, so form
									// edits to a sub-workflow's link parameters are discarded.
									xnLinkParameters.InnerText = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]);
								}
							}
						}
					}
				}
				bSuccess = base.UpdateByEditFormXml(xdItemData);
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.WriteLine(e);}
			return bSuccess;
		}
        /// <summary>
        /// Always reports a change, so an edit form is never skipped as unchanged.
        /// </summary>
        public override bool EditFormXmlIsChanged(System.Xml.XmlDocument xdItemData)
        {
            return true;
        }
        public string GetChecksXML()
		{
			return GenerateChecksXml();
		}
		/// <summary>
		/// Marks a checklist decision as handled once all checks are accepted, and stores its
		/// outcome and XML. With a form document, the posted MARK node is changed. Without one, the
		/// data row is changed directly.
		/// </summary>
		public void HandleChecklistActivity(System.Xml.XmlDocument xdItemData)
		{
			System.Xml.XmlNode xnMark=null;
			if (xdItemData != null)
			{
				xnMark = xdItemData.SelectSingleNode("/ITEM/MARK");
			}

			if (ChecklistInstance.AllCheckAccepted)
			{
				string sAfgehandeld = "Afgehandeld";
				//IN INFOWORKS HEB JE TEXT STAFUS AFGEHANDELD EN IN IWP HEB JE DE DUTCH ERTNAAST STAAN, vandaar dit.
				if (xnMark!=null)
				{
					string sLastHandledStatus = Application.WorkFlow.TranslateStatus(Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK", System.Data.DataRowVersion.Original]));
					// MARK is set only when the stored status does not already translate to
					// Afgehandeld and the instance is not completed, so a finished step is not
					// marked handled again.
					if (xnMark != null && string.Compare(sLastHandledStatus, sAfgehandeld, true) !=0 && !IsCompleted)
					{
						xnMark.InnerText = sAfgehandeld;
					}
				}
				else
				{
					ItemDataRow["MARK"] = sAfgehandeld;
				}
			}
			// The outcome goes into TEXT5 when a form is posted or all checks are accepted.
			// Without a form and with open checks, TEXT5 is left as it is.
			if (xnMark!=null || ChecklistInstance.AllCheckAccepted)
			{
                DecisionResult = ChecklistInstance.OutCome();
                ItemDataRow["TEXT5"] = DecisionResult;
			}
            //Now workflow results of a per-checklist outcome are in all workflows stored as xml in xml. It is not possible nor desirable to have a table for each and every workflow
            //Note: it is not depicted in the WF Editor.
            string sOut = string.Empty;
            // For partner case type workflows, old xmldata is kept apart from its checklist
            // element. That remainder is appended after the new checklist XML, so other stored
            // data is not lost.
            if (WorkflowInstance.Workflow.IsPartnerCasetypeWorkflow && !string.IsNullOrEmpty(XmlData))
            {
                string sOldXml = Dorneno.DornenoDoc.DornenoGlobal.XmlDecode(XmlData);
                if (!string.IsNullOrEmpty(sOldXml))
                {
                    System.Xml.XmlDocument oldXml = new System.Xml.XmlDocument();
                    oldXml.LoadXml(sOldXml);
                    if (oldXml != null)
                    {
                        if (oldXml.ChildNodes.Count > 0)
                        {
                            if (string.Compare(oldXml.ChildNodes[0].Name, "xmldata", true) == 0)
                            {
                                System.Xml.XmlNode oldChecklistNode = oldXml.SelectSingleNode("/xmldata/checklist");
                                if (oldChecklistNode != null)
                                {
                                    oldXml.ChildNodes[0].RemoveChild(oldChecklistNode);
                                    sOut = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(oldXml.ChildNodes[0].InnerXml);
                                }
                            }
                        }
                    }
                }
            }
            XmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(ChecklistInstance.ChecklistNode.OuterXml) + sOut;
        }
		/// <summary>
		/// Sends manual and checklist decisions to their own completion. Other types return
		/// Completed without any work. An exception is traced, and the value already set is
		/// returned, which is Completed unless the handler had finished.
		/// </summary>
		public Dorneno.DornenoApp.WFCompleteResult CompleteDecision(Dorneno.DornenoApp.WFCompleteMode wfcMode, string sWFResult)
		{
			Dorneno.DornenoApp.WFCompleteResult oWFCompleteResult = Dorneno.DornenoApp.WFCompleteResult.Completed;
			try
			{
                switch (DecisionType)
                {
                    case Dorneno.DornenoItem.LinkDecisionType.Manual:
                        oWFCompleteResult = CompleteManualDecision(wfcMode, sWFResult);
                        break;
                    case Dorneno.DornenoItem.LinkDecisionType.Checklist:
                        oWFCompleteResult = CompleteChecklist(wfcMode);
                        break;
                    default:
                        // Automatic decisions are (completed) by default
                        break;

                }
			}
			catch(System.Exception e)
			{System.Diagnostics.Trace.Write(e);}
			return oWFCompleteResult;
		}

        /// <summary>
        /// Completes a checklist in this decision
        /// </summary>
        /// <param name="wfcMode"></param>
        /// <returns></returns>
        private Dorneno.DornenoApp.WFCompleteResult CompleteChecklist(Dorneno.DornenoApp.WFCompleteMode wfcMode)
        {
            // Cancel resets the decision to unhandled. NoUserInteraction checks every required
            // check, stores the outcome and handles and commits the step. Its result follows
            // IsProcessed. Any other mode returns NotCompleted and changes nothing.
            switch (wfcMode)
            {
                case Dorneno.DornenoApp.WFCompleteMode.Cancel:
                    /* "Cancel" any previous state, essentially setting this decision to unhandled */
                    SetUnhandled();
                    return Dorneno.DornenoApp.WFCompleteResult.Unhandled;
                case Dorneno.DornenoApp.WFCompleteMode.NoUserInteraction:
                    // Auto checks run before the required checks are forced on, so optional checks
                    // keep the state the auto checks gave them.
                    ChecklistInstance.EvaluateAutoChecks();
                    foreach (Dorneno.DornenoDoc.DornenoCheckInstance dornenoCheckInstance in ChecklistInstance)
                    {
                        if (!dornenoCheckInstance.IsOptional)
                        {
                            dornenoCheckInstance.Checked = true;
                        }
                    }
                    DecisionResult = ChecklistInstance.OutCome();
                    ItemDataRow["TEXT5"] = DecisionResult;
                    XmlData = Dorneno.DornenoDoc.DornenoGlobal.XmlEncode(ChecklistInstance.ChecklistNode.OuterXml);
                    HandleChecklistActivity(null);
                    Commit();
                    return IsProcessed ? Dorneno.DornenoApp.WFCompleteResult.Completed : Dorneno.DornenoApp.WFCompleteResult.Unhandled;
                default:
                    return Dorneno.DornenoApp.WFCompleteResult.NotCompleted;
            }
        }

        /// <summary>
        /// Completes a manual decision. Table contents of appropriate table is set as result.
        /// </summary>
        /// <param name="wfcMode"></param>
        /// <param name="sWFResult"></param>
        /// <returns></returns>
        private Dorneno.DornenoApp.WFCompleteResult CompleteManualDecision(Dorneno.DornenoApp.WFCompleteMode wfcMode, string sWFResult)
        {
            // A user completion without a result goes straight to unhandled. Other modes, or a
            // given result, look the result up in the decision table.
            if (wfcMode != Dorneno.DornenoApp.WFCompleteMode.ByUser || !(string.IsNullOrEmpty(sWFResult)))
            {
                string sTableKey = WorkflowLink.DecisionTableKey;
                if (!string.IsNullOrEmpty(sTableKey))
                {
                    System.Data.DataTable dtTable = Application.WorkFlow.GetResultTable(sTableKey, true);
                    if (dtTable != null && dtTable.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow drValue in dtTable.Rows)
                        {
                            string sDisplayMember = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(drValue["DISPLAYMEMBER"]);
                            // The first table row whose DISPLAYMEMBER matches the result, ignoring
                            // case, becomes TEXT5. With an empty result in a non-user mode, the
                            // first row is taken. For example, NoUserInteraction with "" picks row
                            // one.
                            if (string.Compare(sDisplayMember, sWFResult, true) == 0 || string.IsNullOrEmpty(sWFResult))
                            {
                                ItemDataRow["TEXT5"] = sDisplayMember;
                                Commit();
                                return Dorneno.DornenoApp.WFCompleteResult.Completed;
                            }
                        }
                    }
                }
            }

            // Not completed
            SetUnhandled();
            // Reached when there is no table key, the table is empty, or no row matches. The
            // decision has already been reset to unhandled at this point.
            return Dorneno.DornenoApp.WFCompleteResult.ResultNotSet;
        }

        /// <summary>
        /// Resets the status to Actief, PROCESSED to N, and clears the handled date and the result,
        /// then commits. The Commit override leaves this state alone because MARK is no longer
        /// AFGEHANDELD.
        /// </summary>
        private void SetUnhandled()
        {
            ItemDataRow["MARK"] = "Actief";
            ItemDataRow["PROCESSED"] = "N";
            ItemDataRow["DATE2"] = System.DBNull.Value;
			ItemDataRow["TEXT5"] = System.DBNull.Value;

            Commit();
        }

		/// <summary>
		/// -1 means not yet queried. The count is stored on the first read and reused for the life
		/// of the instance.
		/// </summary>
		private int m_iForwarded = -1;
		private bool IsForwardedAction
		{
			get
			{
				if (m_iForwarded == -1)
				{
					// Counts relations in which this item is the child of a parent whose key
					// starts with AB_FORWARDED. Any such relation makes it a forwarded action.
					m_iForwarded = Application.DataConn.SqlFirstNum(string.Format("SELECT COUNT(*) FROM ITEMREL WHERE CHILD_KEY = {0} AND PARENT_KEY LIKE 'AB_FORWARDED%'", Application.DataConn.SqlEncode(ItemKey)));
				}
				return m_iForwarded > 0;
			}
		}
        /// <summary>
        /// Loads the item data; for a completed checklist the outcome is translated into the user's language
        /// </summary>
        /// <returns></returns>
        protected override bool FetchItemData()
        {
            bool result = false;
            try
            {
                // Only a completed checklist decision has its TEXT5 outcome translated into the
                // user's language after loading. If loading throws, the exception is traced and
                // the method returns false.
                bool bFetched = base.FetchItemData();
                if (bFetched && DecisionType == Dorneno.DornenoItem.LinkDecisionType.Checklist && IsCompleted)
                {
                    string sTempValue = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5"]);
                    ItemDataRow["TEXT5"] = Application.WorkFlow.TranslateChekclistOutcome(sTempValue, Application.User.Language);
                }
                result = bFetched;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e);
            }
            return result;
        }

    }
}
