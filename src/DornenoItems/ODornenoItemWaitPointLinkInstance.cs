using System;
using System.Data;
using Dorneno.DornenoDoc;
using TelneTix;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;
using Db = Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoItems
{

	/// <summary>
	/// ODornenoItemWaitPointLinkInstance is a retail class of type <see cref="DornenoItemWaitPointLinkInstance"/>
	/// </summary>
	public class ODornenoItemWaitPointLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemWaitPointLinkInstance
	{
		#region "Constructor/Initialise"

		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemWaitPointLinkInstance() : base()
		{ 
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key of item</param>
		public ODornenoItemWaitPointLinkInstance(string sItemKey): this(sItemKey, null) 
		{ 
		}

		/// <summary>
		/// Constructor including app
		/// </summary>
		/// <param name="sItemKey">Item key</param>
		/// <param name="app">The app</param>
		public ODornenoItemWaitPointLinkInstance(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		#endregion

		protected override void Handle(string sWFInstanceKey)
		{
			base.Handle (sWFInstanceKey);
		}

		/// <summary>
		/// Sets the handler, then works out and stores the due date in DATE3. If the wait is
		/// already over the step is marked handled at once. Otherwise, when the link's BOL1 is set,
		/// the due date is also copied to the workflow instance's DATE2.
		/// </summary>
		public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
		{
			base.CreateLinks(sWFInstanceKey, sSourceItem);
			ItemDataRow["TEXT3"] = this.Application.LoadString("WAITLINK_HANDLER");
			DateTime dtDueDate = CalculateDueDate();
			this.ItemDataRow["DATE3"] = dtDueDate;
			if (this.WaitCompleted())
			{
				this.ItemDataRow["MARK"] = "Afgehandeld";
			}
			else
			{
				if (DornenoGlobal.ConvertNullToBool(this.WorkflowLink.ItemDataRow["BOL1"]))
				{
					DornenoItemWFInstance itemWFI = new DornenoItemWFInstance(this.WorkflowInstanceKey, this.Application);
					if (itemWFI != null)
					{
						itemWFI.ItemDataRow["DATE2"] = dtDueDate;
						itemWFI.Commit();
					}
				}
			}
			Commit();
		}

		/// <summary>
		/// Returns DateTime.MinValue when the type is unknown, a status wait is not yet reached, or
		/// any error occurs, since errors are only traced.
		/// </summary>
		public DateTime CalculateDueDate()
		{
			DateTime dtDueDate = DateTime.MinValue;
			DateTime dtStart = DateTime.MinValue;
			// The start time is the instance's DATE1; the current time is used when there is no
			// row or DATE1 is empty.
			if (this.ItemDataRow != null && !this.ItemDataRow.IsNull("DATE1"))
			{
				dtStart = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DATE1"]);
			}
			else
			{
				dtStart = DateTime.Now;
			}
			try
			{
				if (this.WorkflowLink != null)
				{
					int iValue = DornenoGlobal.ConvertNullToInt32(this.WorkflowLink.ItemDataRow["NUM5"]);
					switch (this.WorkflowLink.WaitingType)
					{
						case WaitingType.UntilDate:
							DateTime dtDate = DornenoGlobal.ConvertNullToDate(this.WorkflowLink.ItemDataRow["DATE1"]);
							dtDueDate = CalcDueDateForTypeUntilDate(dtStart, dtDate);
							break;
						case WaitingType.UntilNumberOfDays:
							int iHours = DornenoGlobal.ConvertNullToInt32(this.WorkflowLink.ItemDataRow["PHONE1"]);
							int iMinutes = DornenoGlobal.ConvertNullToInt32(this.WorkflowLink.ItemDataRow["PHONE2"]);
							int iCountInWorkdays = DornenoGlobal.ConvertNullToInt32(this.WorkflowLink.ItemDataRow["NUM6"]);
							dtDueDate = CalcDueDateForTypeUntilNumberOfDays(dtStart, iValue, iHours, iMinutes, iCountInWorkdays);
							break;
						case WaitingType.UntilNextDayOfWeek:
							dtDueDate = CalcDueDateForTypeUntilNextDayOfWeek(dtStart, (Workflow.DayOfWeek) iValue);
							break;
						case WaitingType.UntilNextDayOfMonth:
							// Rolls to next month when the day is past, e.g. start 20 March with
							// NUM5=15 gives 15 April. A day that the month lacks, such as 31 in
							// April, throws and is caught, giving MinValue.
							if (dtStart.Day > iValue) dtStart = dtStart.AddMonths(1);
							dtDueDate = new DateTime(dtStart.Year, dtStart.Month, iValue);
							break;
						case WaitingType.UntilNextWeekOfDay:
							Workflow.DayOfWeek eDayOfWeek = (Workflow.DayOfWeek) DornenoGlobal.ConvertNullToInt32(this.WorkflowLink.ItemDataRow["NUM6"]);
							Workflow.WeekOfMonth eWhichWeek = (Workflow.WeekOfMonth) iValue;
							dtDueDate = CalcDueDateForTypeUntilNextWeekOfDay(dtStart, eDayOfWeek, eWhichWeek);
							break;
						case WaitingType.UntilDateInDatefield:
							string sDateFieldToUse = DornenoGlobal.ConvertNullAndTrim(this.WorkflowLink.ItemDataRow["TEXT2"]);
							#region DWF-3802 Workaround for use of mathmacro
							if (sDateFieldToUse.Length > 0)
							{
								// The field name may be a function expression, which is resolved
								// into a real column name here.
								Application.Item.FunctionDFunction(ref sDateFieldToUse);
							}
							#endregion
							DateTime dtLinkInstanceDate3 = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DATE3"]);
							dtDueDate = CalcDueDateForTypeOnDate(sDateFieldToUse, dtLinkInstanceDate3, dtStart);
							break;
						case WaitingType.UntilWaitingPointStatusHasBeenAchieved:
							if (WaitingPointStatusAchieved())
							{
								dtDueDate = DateTime.Now;
							}
							break;
					}
				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e);
			}
			return dtDueDate;
		}

		/// <summary>
		/// Even when the criteria match, completion is held back within the minimum wait period
		/// when an earlier instance of the same link completed within that period. Number-of-days
		/// waits are not held back this way.
		/// </summary>
		public bool WaitCompleted()
		{
			WaitingType waitingType;
			if (WaitCompleted(System.DateTime.Now, out waitingType))
			{
                if (waitingType != WaitingType.UntilNumberOfDays)
                {
                    // This is inserted to handle the scenario in WFI-17015 in which a waitlink is processed immediately after it is started, thus
                    // because the value of ItemRow["DATE1"] is set twice by the caller. To avoid the abovementioned scenario, waitlinks with 
                    // WaitingType UntilNumberOfDays are excluded from the below check, although further analysis shows that the scenario can occur
                    // indepent of the waitingType. The value of max waitlink processing delay below is set equal to DOCUMENT_DELAY_PROCESS, however,
                    // it is expected that a more granular configuration setting suits better.
                    DateTime dtComparison = DateTime.Now;
                    DateTime dtLnkStart = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DATE1"]);
                    string sPrevLinkinstanceKey;
                    DateTime dtPrevLnkInstCompleted;
                    int minWaitLinkPeriodInMinutes = this.Application.Config.MinimumWaitLinkPeriodInMinutes;
                    // E.g. with a 10 minute minimum: a step started 3 minutes ago, whose previous
                    // instance completed 5 minutes ago, stays open.
                    if ((dtComparison.Subtract(dtLnkStart).TotalMinutes < minWaitLinkPeriodInMinutes) && PreviousInstanceOfThisLinkCompletedAfter(dtComparison.AddMinutes(-minWaitLinkPeriodInMinutes), out sPrevLinkinstanceKey, out dtPrevLnkInstCompleted))
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("WaitLink {0} type {1} is not set to completed, because the previous instance {2} was completed less than {3} minutes ago ({4})", this.ItemKey, waitingType, sPrevLinkinstanceKey, minWaitLinkPeriodInMinutes, dtPrevLnkInstCompleted));
                        return false; // Do not set waitlink to completed even though criterias have matched, because the previous instance completed less than x mins agoo, and thus we assume that the criteria for completion matched on previous instance
                    }
                }
				return true;
			}
			return false;
		}

		/// <summary>
		/// Finds the latest other instance of this link (NUM1=5) under the same workflow instance
		/// that started or completed after dtComparison. Any query error also gives true, so
		/// completion is then held back.
		/// </summary>
		private bool PreviousInstanceOfThisLinkCompletedAfter(DateTime dtComparison, out string sPrevLinkInstanceKey, out DateTime dtPreviousInstanceCompleted)
		{
			// Will return the last created wait link instance of type "WORKFLOWLINKINSTANCE" with an association to the current wf instance and the 
			// current wf link and which does not relate to the current link instance, as such it will return the latest point in time for when this type
			// of instance of this link type was completed
			sPrevLinkInstanceKey = "?";
			dtPreviousInstanceCompleted = dtComparison;
			DataRow dr = null;

			try
			{
                // TOP 1 is added only on SQL Server; other providers rely on taking the first row
                // of the ordered result.
                string sSQL = string.Format("SELECT {0}I.ITEM_KEY, I.DATE2 FROM ITEM I, ITEMREL R WHERE R.PARENT_KEY={1} AND R.CHILD_TYPE='WORKFLOWLINKINSTANCE' AND R.ITEMREL_DELETED IS NULL AND R.CHILD_KEY<>{2} AND I.ITEM_KEY=R.CHILD_KEY AND I.ITEM_DELETED IS NULL AND I.NUM1=5 AND (I.DATE1 > {3} OR I.DATE2 > {3}) AND I.IT_PARENT_KEY={4} ORDER BY R.SEQUENCE DESC",
					(this.Application.DataConn.DbType == Db.DbProvider.SqlServer) ? "TOP 1 " : string.Empty,
					this.Application.DataConn.SqlEncode(this.WorkflowInstanceKey),
					this.Application.DataConn.SqlEncode(this.ItemKey),
					this.Application.DataConn.DateToSql(dtComparison, true),
					this.Application.DataConn.SqlEncode(this.ParentItem)
					);

				dr = Application.DataConn.SqlFirstRow(sSQL, Db.Index.PK11, "R");
				if (dr != null)
				{
					sPrevLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(dr[0]);
					dtPreviousInstanceCompleted = DornenoGlobal.ConvertNullToDate(dr[1]);
					return true;
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.Write(e); // DWF-17360 Disregard any errors
				return true; // Workaround for DWF-17499
			}
			finally
			{
				if (dr != null)
				{
					try
					{
						dr.Table.Dispose();
					}
					catch
					{ }
				}
			}

			return false;
		}


		/// <summary>
		/// Reads the link settings (I1) and this instance's dates (I2) fresh from the database
		/// rather than from cached rows. Errors and unknown types give false.
		/// </summary>
		public bool WaitCompleted(DateTime dtComparisonDateTime, out WaitingType waitingType)
		{
			DataRow dr = null;
			DateTime dtWaitUntil = DateTime.MinValue;
			waitingType = WaitingType.UntilDate;

			try
			{
				// DWF-17015  some wait links were missing startdate, fix it before we use it.
				CorrectEmptyStartDate();

				string sSQL = "SELECT I1.NUM4, I1.NUM5, I1.NUM6, I1.DATE1, I1.PHONE1, I1.PHONE2, I1.TEXT2, I2.DATE1 AS STARTDATE, I2.DATE3 FROM ITEM I1, ITEM I2 WHERE I1.ITEM_KEY=" + Application.DataConn.SqlEncode(ParentItem) + " AND I2.ITEM_KEY=" + Application.DataConn.SqlEncode(ItemKey);
				dr = Application.DataConn.SqlFirstRow(sSQL);
				if (dr != null)
				{
					waitingType = (WaitingType) DornenoGlobal.ConvertNullToInt32(dr["NUM4"]);
					switch(waitingType)
					{
						case WaitingType.UntilDate: 
							DateTime dtDate = DornenoGlobal.ConvertNullToDate(dr["DATE1"]);
							DateTime dtStart = DornenoGlobal.ConvertNullToDate(dr["STARTDATE"]);
							dtWaitUntil = CalcDueDateForTypeUntilDate(dtStart, dtDate);
							return (dtComparisonDateTime >= dtWaitUntil);
						case WaitingType.UntilNumberOfDays:
                            //Check for null/empty start date as it might cause an exception with ConvertNullToDate
                            if (!String.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(dr["STARTDATE"])))
                            {
                                dtStart = DornenoGlobal.ConvertNullToDate(dr["STARTDATE"]);
                            int iValue = DornenoGlobal.ConvertNullToInt32(dr["NUM5"]);
                                int iHours = DornenoGlobal.ConvertNullToInt32(dr["PHONE1"]);
                            int iMinutes = DornenoGlobal.ConvertNullToInt32(dr["PHONE2"]);
                                int iCountInWorkdays = DornenoGlobal.ConvertNullToInt32(dr["NUM6"]);
                            dtWaitUntil = CalcDueDateForTypeUntilNumberOfDays(dtStart, iValue, iHours, iMinutes, iCountInWorkdays);
                            return (dtComparisonDateTime >= dtWaitUntil);
                        }
                            else
                                return false;
						case WaitingType.UntilNextDayOfWeek:
							dtStart = DornenoGlobal.ConvertNullToDate(dr["STARTDATE"]);
							Workflow.DayOfWeek eDayOfWeek = (Workflow.DayOfWeek) DornenoGlobal.ConvertNullToInt32(dr["NUM5"]);
							dtWaitUntil = CalcDueDateForTypeUntilNextDayOfWeek(dtStart, eDayOfWeek);
							return (dtComparisonDateTime >= dtWaitUntil);
						case WaitingType.UntilNextDayOfMonth:
							int iDayOfMonth = DornenoGlobal.ConvertNullToInt32(dr["NUM5"]);
							// Completes only on that exact day of the month, unlike
							// CalculateDueDate, which rolls to next month.
							return dtComparisonDateTime.Day == iDayOfMonth;
						case WaitingType.UntilNextWeekOfDay:
							Workflow.WeekOfMonth eWeekOfMonth = (Workflow.WeekOfMonth) DornenoGlobal.ConvertNullToInt32(dr["NUM5"]);
							eDayOfWeek = (Workflow.DayOfWeek) DornenoGlobal.ConvertNullToInt32(dr["NUM6"]);
							return IsWeekdayOfWeekInMonth(dtComparisonDateTime, eDayOfWeek, eWeekOfMonth);
						case WaitingType.UntilDateInDatefield:
							string sDateFieldToUse = DornenoGlobal.ConvertNullAndTrim(dr["TEXT2"]);
							DateTime dtLinkInstanceDate3 = DornenoGlobal.ConvertNullToDate(dr["DATE3"]);
							dtStart = DornenoGlobal.ConvertNullToDate(dr["STARTDATE"]);
							dtWaitUntil = CalcDueDateForTypeOnDate(sDateFieldToUse, dtLinkInstanceDate3, dtStart);
							return (dtComparisonDateTime >= dtWaitUntil);
						case WaitingType.UntilWaitingPointStatusHasBeenAchieved:
							return WaitingPointStatusAchieved();
						default:
							break;
					}
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.Write(e); // DWF-17360 Just disregard in case of error...
			}
			finally
			{
				if (dr != null)
				{
					try
					{
						dr.Table.Dispose();
					}
					catch
					{ }
				}

				// DWF-17360 Save calculated future due date (if still unknown after consulting all sources including MathMacros et al. ) in DOCUMENT_DATE 
				// to avoid recalculate & running the expensive SQL using dates on other link/wf instances, which are all expensive MathMacros
				if (dtWaitUntil > dtComparisonDateTime && this.Application.Config.ReduceWaitlinkMonitorLoad)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("Saving future due date {0} for waitlink instance {1} of type {2} to reduce waitlink monitor load.", dtWaitUntil, this.ItemKey, waitingType));
					this.Application.Item.UpdateItemField(this.ItemKey, "DOCUMENT_DATE", DornenoGlobal.TimestampString(dtWaitUntil));
				}
			}

			return false;
		}

		private void CorrectEmptyStartDate()
		{
			if (this.ItemDataRow.IsNull("DATE1") && !this.ItemDataRow.IsNull("ITEM_CREATED"))
			{
				// Only when the update changes a row is the cached row updated; the DATE1 IS NULL
				// guard keeps a start date set meanwhile by another writer.
				if (0 < Application.DataConn.SqlExec(string.Format("UPDATE ITEM SET DATE1=ITEM_CREATED WHERE ITEM_KEY={0} AND DATE1 IS NULL", Application.DataConn.SqlEncode(ItemKey))))
				{
					ItemDataRow["DATE1"] = ItemDataRow["ITEM_CREATED"];
					System.Diagnostics.Trace.WriteLine(string.Format("Corrected empty start date to {0} for wait link {1}", ItemDataRow["DATE1"], ItemKey));
				}
			}
		}

		private static DateTime CalcDueDateForTypeUntilDate(DateTime dtStartDate, DateTime dtLinkDueDate)
		{
			// DateTime.MaxValue for the link date means no fixed date, so the wait ends at the
			// start date.
			if (dtLinkDueDate != DateTime.MaxValue) return dtLinkDueDate;
			else return dtStartDate;
		}

		private DateTime CalcDueDateForTypeUntilNumberOfDays(DateTime dtStartDate, int iDays, int iHours, int iMinutes, int iCountInWorkdays)
		{
			DateTime dtReturn = dtStartDate;
			// A wait of zero is replaced by the minimum period, e.g. 1500 minutes gives 1 day, 1
			// hour and 0 minutes.
			if (iDays <= 0 && iHours <= 0 && iMinutes <= 0)
			{
				//#WFI-16222: Workflow scheduling bug: 1 hour wait link processed directly
				//Without any waiting period, the configured minimum wait link period is used instead.
				iMinutes=Application.Config.MinimumWaitLinkPeriodInMinutes; //Added this as a temporary workaround.
				iDays = iMinutes / 60 / 24;
				iHours = iMinutes / 60 % 24;
				iMinutes = iMinutes % 60;
			}

			// Days and hours are added only for the two known counting modes; minutes are always
			// added as clock minutes.
			if (iCountInWorkdays == (int) WaitHoursCountInType.WorkHoursBetwBeginAndEndTime)
			{
				dtReturn = this.Application.WorkFlow.CalculateWeekDate(dtReturn, iDays, iHours);
			}
			else if (iCountInWorkdays == (int) WaitHoursCountInType.AllHours)
			{
				dtReturn = dtReturn.AddDays(iDays);
				dtReturn = dtReturn.AddHours(iHours);
			}
			dtReturn = dtReturn.AddMinutes(iMinutes);
			return dtReturn;
		}

		public static DateTime CalcDueDateForTypeUntilNextDayOfWeek(DateTime dtStartDate, Workflow.DayOfWeek dayOfWeek)
		{
            return dtStartDate.GetNextDateForDay(dayOfWeek.ToSystemDayOfWeek());
		}

        public static DateTime CalcDueDateForTypeUntilNextWeekOfDay(DateTime dtStartDate, Workflow.DayOfWeek dayOfWeek, Workflow.WeekOfMonth weekOfMonth)
        {
            DateTime dtDueDate = dtStartDate;
            // Checks up to 31 days from the start, start day included; when none match, the start
            // plus 31 days is returned.
            for (int i = 0; i < 31; i++)
            {
                if (!IsWeekdayOfWeekInMonth(dtDueDate, dayOfWeek, weekOfMonth))
                    dtDueDate = dtStartDate.AddDays(i + 1);
                else break;
            }
            return dtDueDate;
		}

		private DateTime CalcDueDateForTypeOnDate(string sDateFieldToUse, DateTime dtLinkInstanceDate3, DateTime dtStartDate)
		{
			DateTime dtDueDate = DateTime.MinValue;
			//Try to sniff the due date from the maindocument
			if(!string.IsNullOrEmpty(sDateFieldToUse) && this.MainItem != null && this.MainItem.ItemDataRow.Table.Columns.Contains(sDateFieldToUse))
				dtDueDate = DornenoGlobal.ConvertNullToDate(this.MainItem.ItemDataRow[sDateFieldToUse]);
			//Hack for older implementations: Uses DATE3 instead of the configured field
			if(dtDueDate == DateTime.MinValue)
				dtDueDate = dtLinkInstanceDate3 == DateTime.MinValue ? dtStartDate : dtLinkInstanceDate3;
			return dtDueDate;
		}

        public static bool IsWeekdayOfWeekInMonth(DateTime dtComparisonDateTime, Workflow.DayOfWeek dayOfWeek, Workflow.WeekOfMonth weekOfMonth)
        {
            return dtComparisonDateTime.IsMatchingWeekDayInMonth(dayOfWeek.ToSystemDayOfWeek(), weekOfMonth.ToWeekDayOfItsKind());
		}

		private bool WaitingPointStatusAchieved()
		{
			bool bReturn = false;
			try
			{
				string sFieldToUse = DornenoGlobal.ConvertNullAndTrim(this.WorkflowLink.ItemDataRow["PHONE1"]);
				if (sFieldToUse.Length > 0)
				{
					this.Application.Item.FunctionDFunction(ref sFieldToUse); //DWF-15895
					string sValueToUseForCompare = DornenoGlobal.ConvertNullAndTrim(this.WorkflowLink.ItemDataRow["TEXT2"]);
					// The comparison ignores case, and both sides are trimmed, with null read as
					// an empty string.
					bReturn = (string.Compare(DornenoGlobal.ConvertNullAndTrim(this.MainItem.ItemDataRow[sFieldToUse]), sValueToUseForCompare, true) == 0); // case insensitive
				}
				else
                {
                    // Without a field the status can never be met, so the instance is set
                    // processed to stop it being checked again.
                    if (this.Application.Config.ReduceWaitlinkMonitorLoad)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("Status will never be reached for waitlink instance {0} because field to check is not set in associated link {1} of workflow {2} ({3}).", ItemKey, WorkflowLink.ItemKey, WorkflowInstance.WorkflowName, WorkflowInstance.Workflow.ItemKey), "WARNING");
                        this.Application.Item.UpdateItemField(this.ItemKey, "PROCESSED", "J");
                    }
                }
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e);
			}
			return bReturn;
		}

		#region "Public Methods"

		public override LinkType LinkInstanceType
		{
			get { return LinkType.Wait; }
		}

		#endregion

		#region overriden from DornenoItemWFLinkInstance
		public override void SetFormFieldProperties(DataRow drField, string sFieldName)
		{
			base.SetFormFieldProperties(drField, sFieldName);
			if (this.ItemDataRow != null && sFieldName == "TEXT7") 
			{
				drField["READONLY"] = "1"; // DWF-7192 Always readonly on relation cases.
			}
		}
		#endregion
	}
}
