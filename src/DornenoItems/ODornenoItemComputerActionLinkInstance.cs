using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;
using System.Web;

using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

using System.Web.Hosting;
using System.Security.Permissions;
using Dorneno.Ztc.ComputerActions;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// Summary description for DornenoItemComputerActionLinkInstance.
	/// </summary>
	public class ODornenoItemComputerActionLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemComputerActionLinkInstance
	{
		#region Member Functions

		//Default ASMX for computer actions provided by Dorneno
		private const string DefaultComputerActionsAsmx = "DefaultComputerActions.asmx";

		//ASMX for computer action specifically for the PDF printing purpose
		private const string DornenoPDFConversionAsmx = "DornenoPDFConversion.asmx";

		// It constains computer action path in each execution.
		private static string m_sComputerActionPath = string.Empty;


		public ODornenoItemComputerActionLinkInstance()
		{
		}

		public ODornenoItemComputerActionLinkInstance(string sItemKey)
			: this(sItemKey, null)
		{
		}

		public ODornenoItemComputerActionLinkInstance(string sItemKey, App app)
			: base(sItemKey, app)
		{
		}

		public override void Reset()
		{
			base.Reset();

			m_sURL = string.Empty;
			m_sParameters = string.Empty;
			m_sMethodName = string.Empty;
			m_iWebCallType = 0;
			m_oEvaluatedParameters = null;
		}

		public override LinkType LinkInstanceType
		{
			get { return LinkType.ComputerAction; }
		}

		public override void Commit()
		{
			try
			{
				// The handling fields are updated only once. When the existing MARK already
				// translates to the handled status, a repeat commit leaves them as they are.
				string oldMark = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK"]);

				// Update the profile for handling only while the link instance is not already handled
				bool isAlreadyHandled = (String.Compare("Afgehandeld", Application.WorkFlow.TranslateStatus(oldMark), true) == 0);
				if (!isAlreadyHandled)
				{
					UpdateItemDataRowForHandling();
				}

				//should be done after other properties are assigned with values since it is caching the field values
				this.DisableMathMacros = true;

				//Let caller handle updating main item profile macro fields in the case of IDornenoItemComputerActionLinkInstance objects (i.e. rack operations)
				SkipMainItemMacroUpdate = true;

				base.Commit();
			} // try

			catch (Exception Ex)
			{
				Trace.Write(Ex);
				throw;
			}

		} //Commit

		protected override void Handle()
		{
			bool bFirstExecutionPath = false;
			try
			{
				//	get the link data from the link instance item
				GetComputerActionLinkData();

				//Check if cyclic behavior is detected
				if (Application.WorkFlow.ComputerActionPathContains(WorkflowLink.ItemKey))
				{
					string sErr = Application.LoadString("COMPUTERACTIONISCYCLIC");
					sErr = sErr.Replace("%1", WorkflowLink.ActionCodeName);
					sErr = sErr.Replace("%2", WorkflowLink.ItemKey);
					sErr = sErr.Replace("%3", Application.WorkFlow.ComputerActionPath);
					Trace.WriteLine(sErr);
					Application.AuditRecord("ITEM", MainItem.ItemKey, App.AuditType.WFComputerActionEvaluationCycle, string.Empty, 0, "<COMMENT>" + sErr + "</COMMENT>", true, null);
				}
				else //Proceed with executing a computer action
				{
					// Only the outermost computer action in a chain finds the path empty. That
					// outermost action clears the path after the call, also when it fails, so
					// nested actions keep extending the same path. The path is used to detect cycles.
					bFirstExecutionPath = ((Application.WorkFlow.ComputerActionPath == null || Application.WorkFlow.ComputerActionPath.Length == 0));
					Application.WorkFlow.ComputerActionPathAppend(WorkflowLink.ItemKey);
					bool bNeedToCheckItemIntegrity;
					// This call passes no bInstantiateDirectly, so it returns true only for a
					// relative URL that names ZtcComputerActions.asmx. In the remaining case where
					// the URL still names that asmx, the main item is committed before the call
					// and reset after it, so the remote side sees saved data and this side reloads
					// afterwards.
					bool bSubstituteReflectedMethod = UseReflection("ZtcComputerActions.asmx", out bNeedToCheckItemIntegrity);
					if (!bSubstituteReflectedMethod && bNeedToCheckItemIntegrity)
						MainItem.Commit();

					switch (WebCallType)
					{
						case (int)WFWEBCALLType.WEBCALLWebsite:
							CallWebsite();
							break;
						default:
							CallWebService();
							break;
					}

					if (!bSubstituteReflectedMethod && bNeedToCheckItemIntegrity)
						MainItem.Reset();

					if (bFirstExecutionPath)
					{
						Application.WorkFlow.ComputerActionPath = string.Empty;
					}
				}
				// The main item is reset on every path, including after a detected cycle, so later
				// steps reload its current data.
				MainItem.Reset();

				base.Handle();
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
				if (bFirstExecutionPath)
				{
					Application.WorkFlow.ComputerActionPath = string.Empty;
				}
				throw;
			}//catch 
		} //Handle()

		#endregion Public Functions

		#region Private Functions

		private void GetComputerActionLinkData()
		{
			XmlDocument xmlLinkData = new XmlDocument();
			bool bCreateItemWithIncExclusive = false;

			try
			{
				string sXmlData = WorkflowLink.XmlData;
				xmlLinkData.LoadXml(sXmlData);

				string[] pXmlFields = null;
				string sFieldOrder = "|WEBCALL_TYPE|WEBCALL_URL|WEBCALL_METHODNAME|" + 
					 "WEBCALL_PARAMETERS|BOOK_TEXT|ITEM_PROFILE_KEY|IS_MACRO|FIELD_TYPE|";

				if (sFieldOrder.Length > 0)
				{
					pXmlFields = sFieldOrder.Split('|');
				}

				if (pXmlFields.Length == 0)
				{
					return;
				}

				XmlNode nodeRoot = xmlLinkData.ChildNodes[0];

				// Element names are matched case-insensitively. pXmlFields[0] is the empty string
				// before the first "|", so the field names start at index 1.
				foreach (XmlNode xmlNode in nodeRoot.ChildNodes)
				{
                    if (String.Compare(xmlNode.Name, pXmlFields[1], true) == 0)	//WEBCALL_TYPE
                    {
                        WebCallType = DornenoGlobal.ConvertNullToInt32(xmlNode.InnerText);
                    }
                    else if (String.Compare(xmlNode.Name, pXmlFields[2], true) == 0)	//WEBCALL_URL
                    {
                        string link = xmlNode.InnerText.Trim();
                        if (!link.ToLower().StartsWith("http://") && !link.ToLower().StartsWith("https://"))
                        {
                            // A URL without an http or https scheme is treated as relative to the
                            // configured computer-action root, or to the site root when no
                            // computer-action root is set. It is also marked as eligible to run
                            // in-process.
                            m_bOwnDefaultComputerAction = true;
                            string aspxSite = Application.Config.ComputerActionRootUrl;
                            if (aspxSite.Length == 0)
                                aspxSite = Application.Config.AspxSite;
                            link = DornenoGlobal.AssembleURL(aspxSite, link);   //get AbsoluteUri for the specified link instance URL
                        }

                        URL = link;
                    }
                    else if (String.Compare(xmlNode.Name, pXmlFields[3], true) == 0)	//WEBCALL_METHODNAME
                    {
                        MethodName = xmlNode.InnerText.Trim();
                    }
                    else if (String.Compare(xmlNode.Name, pXmlFields[4], true) == 0)	//WEBCALL_PARAMETERS
                    {
                        Parameters = xmlNode.InnerText;
                    }
                    else if (String.Compare(xmlNode.Name, "IS_CREATEITEM_AND_INCLUDEFILES_EXCLUSIVE", true) == 0)
                    {
                        bCreateItemWithIncExclusive = true;
                    }
                } // foreach

				// Parameters are only remapped for older layouts when the link data has no
				// IS_CREATEITEM_AND_INCLUDEFILES_EXCLUSIVE element.
				if (!bCreateItemWithIncExclusive)
				{
					// Amongst others, if the existing 
					// parameter-list is shorter than the parameter-list of the existing method,
					// the missing parameters are assumed to be "null".
					// However, it was possible to use references to the macro-fields 
					// of lower parameters, e.g. #4#, or even the item-key of items that are part of the relations of the item the 
					// computer-action is linked to, e.g. #PROJECT_DOCUMENT#. Therefore, <ItemProfile> is 
					// prepended at those places where needed.
					if (!string.IsNullOrEmpty(MethodName))
					{
						Parameters = CorrectParameterListForBackwardCompatibility(MethodName);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			} //catch 
		} // GetComputerActionLinkData

		/// <summary>
		/// Rewrites the parameter list only for CreateNewItemAndHtmlEmailing and
		/// CreateNewItemAndHtmlEmailingUsingRole; for every other method the stored Parameters
		/// string is returned unchanged. The method name comparison is case-sensitive.
		/// </summary>
		private string CorrectParameterListForBackwardCompatibility(string sMethodName)
		{
			string strParamlistNew = string.Empty;

			string[] parlist = Parameters.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			// In V.9 several computer-actions have been extended in such a way
			// that a parameter has been added to the end of the existing parameter list.
			// In those cases we can safely add the parameter at the end of the existing parameter-list.
			if ((string.Compare(sMethodName, "CreateNewItemAndHtmlEmailingUsingRole") == 0 ||
				string.Compare(sMethodName, "CreateNewItemAndHtmlEmailing") == 0) && parlist.Length < m_tDefaultComputerAction.GetMethod(sMethodName).GetParameters().Length)
			{
				// The new list has one more slot than the old one. Example: 9 stored lines become
				// 10, with "0" at index 7 and old indexes 7 and 8 moved to 8 and 9. The stored
				// list needs at least 7 lines, or reading parlist[6] throws and the caller's catch
				// leaves Parameters unchanged.
				string[] parlistnew = new string[parlist.Length + 1];

				// But first, a list shorter than the method's parameters lacks the include-file
				// flag on the 8th position (bIncludeFile): "0" is inserted there, and the
				// existing parameters after that position need to be correctly
				// shifted, otherwise the wrong globals will be used.
				parlistnew[0] = parlist[0];
				parlistnew[1] = parlist[1];
				parlistnew[2] = parlist[2];
				parlistnew[3] = parlist[3];
				parlistnew[4] = parlist[4];
				parlistnew[5] = parlist[5];
				parlistnew[6] = parlist[6];
				parlistnew[7] = "0";
				for (int i = 7; i < parlist.Length; i++)
				{
					parlistnew[i + 1] = parlist[i];
				}

				// Every entry, including the last, gets a trailing "\r\n", so the rebuilt string
				// ends with an empty line. After the later split this gives one extra empty
				// parameter, which GetEvaluatedParams drops or keeps by trimming to the method's
				// parameter count.
				foreach (string sParam in parlistnew)
				{
					strParamlistNew = strParamlistNew + sParam + "\r\n";
				}
			}

			if (!string.IsNullOrEmpty(strParamlistNew))
			{
				return strParamlistNew;
			}
			return Parameters;
		}

		/// <summary>
		/// Function to call web service and store result into the data structures
		/// </summary>
		private void CallWebService()
		{
			string sReturnValue = string.Empty;
			string sStatus = string.Empty;

			try
			{
				Trace.WriteLine("CallWebService computer action URL: " + URL);

				//check if looking for a method in the AASPX DefaultComputerAction.asmx 
				//If so, invoke that method directly through reflection
				bool bMethodExecutedViaReflection = false;
				object oResult = null;
				bool bNeedToCheckItemIntegrityForThisActionHere;

				// The three in-process handlers are tried in a fixed order by asmx name in the
				// URL. If a handler has no method with this name, or throws,
				// bMethodExecutedViaReflection stays false and the call falls through to a real
				// web-service request at the same URL.
				if (UseReflection(DefaultComputerActionsAsmx, out bNeedToCheckItemIntegrityForThisActionHere, true))
				{
					//try to use a computer action specified in DefaultComputerActions.asmx
					try
					{
						IDefaultComputerAction oDefaultCompAction = new DefaultComputerAction(Application, false);
						MethodInfo oMI = m_tDefaultComputerAction.GetMethod(MethodName);
						if (oMI != null)
						{
							ParameterInfo[] pParameters = oMI.GetParameters();
							object[] oParams = pParameters;
							EvaluatedParameters = GetEvaluatedParams(oParams);
							oResult = m_tDefaultComputerAction.InvokeMember(MethodName, BindingFlags.InvokeMethod, null, oDefaultCompAction, EvaluatedParameters);
							sStatus = "Invoked " + MethodName + " " + GetParameters();
							bMethodExecutedViaReflection = true;
						}
					}
					catch (Exception ex)
					{
						Trace.Write(ex);
						bMethodExecutedViaReflection = false;
					}
				}
				//added user defined computer actions made with ZTC class library
				else if (UseReflection("ZtcComputerActions.asmx", out bNeedToCheckItemIntegrityForThisActionHere, true))
				{
					try
					{
						IZtcComputerAction oZtcCompAction = new ZtcComputerAction(Application);
						if (oZtcCompAction != null)
						{
							//Get the type from the instantiated object
							Type compActionType = oZtcCompAction.GetType();
							oZtcCompAction.SetWorkflowContext(this.MainItem, this);
							//if there's no match, then oInfo would be null
							//https://msdn.microsoft.com/en-us/library/bt2bys96(v=vs.110).aspx
							MethodInfo oMI = compActionType.GetMethod(MethodName);
							if (oMI != null)
							{
								ParameterInfo[] parameterInfoCollection = oMI.GetParameters();
								object[] oParams = parameterInfoCollection;
								EvaluatedParameters = GetEvaluatedParams(oParams);
								oResult = compActionType.InvokeMember(MethodName, BindingFlags.InvokeMethod, null, oZtcCompAction, EvaluatedParameters);
								sStatus = "Invoked " + MethodName + " " + GetParameters();
								bMethodExecutedViaReflection = true;
							}
						}
					}
					catch (Exception ex)
					{
						Trace.Write(ex);
						bMethodExecutedViaReflection = false;
					}
				}
				else if (UseReflection(DornenoPDFConversionAsmx, out bNeedToCheckItemIntegrityForThisActionHere, true))
				{
					//attempt to use a computer action specified in DornenoPDFConversion.asmx
					try
					{
						IPDFConvertorComputerAction oPdfCompAction = new PDFConvertorComputerAction(Application);
						if (oPdfCompAction != null)
						{
							Type actionType = oPdfCompAction.GetType();
							MethodInfo oMI = actionType.GetMethod(MethodName);
							if (oMI != null)
							{
								ParameterInfo[] pParameters = oMI.GetParameters();
								object[] oParams = pParameters;
								EvaluatedParameters = GetEvaluatedParams(oParams);
								oResult = actionType.InvokeMember(MethodName, BindingFlags.InvokeMethod, null, oPdfCompAction, EvaluatedParameters);
								sStatus = "Invoked " + MethodName + " " + GetParameters();
								bMethodExecutedViaReflection = true;
							}
						}
					}
					catch (Exception ex)
					{
						Trace.Write(ex);
						bMethodExecutedViaReflection = false;
					}
				}

				if (!bMethodExecutedViaReflection)	//use web service instead through http call
				{
					//
					// get the web service wsdl first
					//

					DornenoWebServiceAccessor wsaccessor = new DornenoWebServiceAccessor(URL + "?wsdl");
					if (wsaccessor != null)
					{
						//
						// get the parameter object array
						//
						object wsobj = wsaccessor.CreateInstance(wsaccessor.ServiceName(URL));

						// set the URL for call back back webservice (even though it already hardcoded in wdsl file)
						wsobj.GetType().InvokeMember("Url", BindingFlags.SetProperty
							| BindingFlags.Public | BindingFlags.Instance,
							null, wsobj, new object[] { URL });

						object[] oParams = null;
						oParams = wsaccessor.GetParameters(wsobj, MethodName);
						EvaluatedParameters = GetEvaluatedParams(oParams);

						//
						// finally, invokes the method
						//
						Trace.WriteLine("Parameters: " + GetParameters());
						oResult = wsaccessor.Invoke(wsobj, MethodName,
							EvaluatedParameters);
						sStatus = GetStatus(wsaccessor.Status);
					}
				}

				sReturnValue = DornenoGlobal.ConvertNullAndTrim(oResult);

                if (!String.IsNullOrEmpty(sStatus))
                {
                    Trace.WriteLine("Result: " + sReturnValue + ", Status: " + sStatus, "VERBOSE");
                }

				//update the main item with returned result or the message is not unique
				StoreCallResult(sReturnValue);

				StoreCallStatus(sStatus);
			}//try
			catch (WebException ex)
			{
				Trace.Write(ex);
				// After a transport failure, the exception message is saved as the status, and any
				// result text already read is saved as well.
				StoreResultStatus(sReturnValue, ex.Message);
			}//catch
			catch (Exception Ex)
			{
				Trace.Write(Ex);
				StoreResultStatus(sReturnValue, Ex.Message);
			}
		}//end CallWebService()

		// brief    : to indicate if the selected DefaultComputerAction.asmx method should be invoked
		//            directly or through http call, this is implicitely used by CallWebService()
		//            currently Job Queue Manager perform the re-evaluation of
		//            of linked computer action using this method because it is
		//            extremely slow when calls link via http
		private bool UseReflection(string sAsmxName, out bool bActionIsInThisAsmx, bool bInstantiateDirectly = false)
		{
			// Set a return state that the computer actions is not in the asmx
			bActionIsInThisAsmx = false;
			try
			{
				// Check if the method has anything to do with these AASPX computer action
				// But first grab the URL 
				if (URL.IndexOf("/" + sAsmxName, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					bActionIsInThisAsmx = true;
					m_bStandardComputerAction = true;
					if (bInstantiateDirectly)
					{
						m_bOwnDefaultComputerAction = true;
					}
					if (m_bOwnDefaultComputerAction)
					{
						return true;
					}
				}
			}
			catch (Exception Ex)
			{
				Trace.Write(Ex);
			}
			return false;
		}//UseReflection

		public bool IsStandardComputerAction { get { return m_bStandardComputerAction; } }

		/// <summary>
		/// Function to call website and store result into the data structures
		/// </summary>
		private void CallWebsite()
		{
			string sReturnValue = string.Empty;
			string sStatus = string.Empty;

			// To evaluatedparameters
			object[] oEvaluatedParameters = null;
			string strParamForAssignment = string.Empty;

			try
			{
				// parameters are substituted into the url placeholders <1>, <2>, ...
				if (Parameters.Length > 0)
				{
					Parameters = Parameters.Replace("\r\n", "\n");
					Parameters = Parameters.Replace('\r', '\n');
					object[] oParams = Parameters.Split('\n');

					oEvaluatedParameters = oParams;

					if (oEvaluatedParameters != null && oEvaluatedParameters.Length > 0)
					{
						DornenoMacro dMacro = InitDornenoMacroObject();
						for (int i = 0; i < oEvaluatedParameters.Length; i++)
						{
							strParamForAssignment = oEvaluatedParameters[i].ToString();

							if (strParamForAssignment.Length > 0)
								strParamForAssignment = EvaluateItemMacro(dMacro, strParamForAssignment);

							// The value is URL-encoded, so it cannot change the query or path of the URL
							URL = URL.Replace("<" + (i + 1) + ">", Uri.EscapeDataString(strParamForAssignment ?? string.Empty));
						}
					}
				} //if (Parameters.Length > 0)

				Trace.WriteLine(URL);
				var req = (HttpWebRequest)WebRequest.Create(URL);
				var response = (HttpWebResponse)req.GetResponse();
				sStatus = GetStatus(response.StatusCode.ToString());

				//get the content
				Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
				StreamReader readStream = new StreamReader(response.GetResponseStream(), encode);
				sReturnValue = readStream.ReadToEnd();
				readStream.Close();

				response.Close();

				//update the main item with returned result or the message is not unique
				StoreCallResult(sReturnValue);
				StoreCallStatus(sStatus);
			}//try
			catch (WebException ex)
			{
				Trace.Write(ex);
				StoreResultStatus(sReturnValue, ex.Message);
			}
			catch (Exception Ex)
			{
				Trace.Write(Ex);
				StoreResultStatus(sReturnValue, Ex.Message);
			}
		} // CallWebsite()

		private void StoreResultStatus(string sResult, string sStatus)
		{
			//update the main item with returned result or the message is not unique
			if (sResult != string.Empty)
			{
				StoreCallResult(sResult);
			}

			//compute status
			sStatus = GetStatus(sStatus);
			StoreCallStatus(sStatus);
		}//StoreResultStatus

		private string GetStatus(string sStatus)
		{
			//compute status
			string sTmpStatus = string.Empty;
			try
			{
				// The status is formatted as "URL - method{params} - local time - status". A
				// method named literally "null" is left out.
				sTmpStatus = URL + " - " + ((MethodName != "null") ? MethodName : "") + GetParameters();
				sTmpStatus += " - " + DateTime.Now.ToString() + " - " + sStatus;
			} // try

			catch (Exception Ex)
			{
				Trace.Write(Ex);
			} // catch

			return sTmpStatus;
		} //GetStatus(string sStatus)

		private string GetParameters()
		{
			string sParameters = string.Empty;
			try
			{
				if (EvaluatedParameters != null)
				{
					for (int i = 0; i < EvaluatedParameters.Length; i++)
					{
						if (EvaluatedParameters[i] == null)
						{
							sParameters += "null,";
						}
						else
						{
							sParameters += "'" + EvaluatedParameters[i].ToString() + "',";
						}
					}
					if (sParameters.Length > 0)
					{
						// Produces a list such as {'a',null,'3'}, with each non-null value in
						// quotes and the trailing comma removed. It returns an empty string when
						// there are no evaluated parameters.
						sParameters = "{" + sParameters.Substring(0, sParameters.Length - 1) + "}";
					}
				} // if (EvaluatedParameters != null)
			} // try

			catch (Exception Ex)
			{
				Trace.Write(Ex);
			} // catch

			return sParameters;
		} //GetParameters()

		private void StoreCallResult(string sResult)
		{
			try
			{
				// The result is stored in TEXT5 of this step's own ITEM row and is cut to 250
				// characters. An empty or blank result leaves the stored value untouched.
				sResult = sResult.Trim();

				if (sResult.Length > 0)
				{
					sResult = sResult.Substring(0, sResult.Length > 250 ? 250 : sResult.Length);

					Application.DataConn.SqlExec("UPDATE ITEM SET TEXT5=" + Application.DataConn.SqlEncode(sResult) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(ItemKey));
				}
			}
			catch (Exception Ex)
			{
				Trace.Write(Ex);
			}
		}//StoreCallResult

		/// <summary>
		/// A blank status leaves the existing Memo unchanged.
		/// </summary>
		private void StoreCallStatus(string sStatus)
		{
			try
			{
				sStatus = sStatus.Trim();
				if (sStatus.Length > 0)
				{
					Memo = sStatus;
				}
			}
			catch (Exception Ex)
			{
				Trace.Write(Ex);
			}
		}//StoreCallStatus

		/// <summary>
		/// Makes the configured newline-separated values line up with the target method's parameter
		/// count. Surplus values are cut off, and missing ones become null. Each non-empty value is
		/// then passed through macro evaluation and converted to the declared parameter type.
		/// Example: three lines for a five-parameter method give {v1, v2, v3, null, null}.
		/// </summary>
		private object[] GetEvaluatedParams(object[] oMethodParams)
		{
			object[] oFinalParams = null;
			object[] oParams = null;
			string strParam = string.Empty;

			try
			{
				// CR-LF and lone CR are both turned into LF before splitting, so "a\r\nb\rc" gives
				// three values and not empty entries between them.
				if (Parameters.Length > 0)
				{
					Parameters = Parameters.Replace("\r\n", "\n");
					Parameters = Parameters.Replace('\r', '\n');
					object[] oPars = Parameters.Split('\n');

					oParams = oPars;
				}

				// When nothing is configured but the method takes parameters, every argument is
				// null. When oMethodParams itself is null, oFinalParams stays null. The later
				// loops then throw, and the catch returns null.
				if (oParams != null)
				{
					if (oParams.Length != oMethodParams.Length)
					{
						oFinalParams = new object[oMethodParams.Length];

						if (oParams.Length > oMethodParams.Length)	//just copy over the first n params
						{
							for (int i = 0; i < oMethodParams.Length; i++)
							{
								oFinalParams[i] = oParams[i];
							}
						} // if (oParams.Length > oMethodParams.Length)	
						else	//append with nulls
						{
							for (int i = 0; i < oMethodParams.Length; i++)
							{
								if (i < oParams.Length)
								{
									oFinalParams[i] = oParams[i];
								}
								else
								{
									oFinalParams[i] = null;
								}
							}
						} // if (oParams.Length > oMethodParams.Length) else ...
					} // if (oParams.Length != oMethodParams.Length)
					else
					{
						oFinalParams = oParams;
					}

				} // if (oParams != null)
				else if (oMethodParams != null)
				{
					//no parameters configured, pass nulls
					oFinalParams = new object[oMethodParams.Length];
				}

				// Slot 4 (the fifth argument) is overwritten with the first related workflow key,
				// replacing whatever was configured there. If no related workflow is found, the
				// configured value is kept.
				if (string.Compare(MethodName, "CREATEITEMANDSTARTWORKFLOW", true) == 0
					&& oFinalParams.Length > 4)
				{
					//set param #4 to the instance of the workflow because AASPX does not support substuting main item key at design time
					string[] workflowItems = WorkflowLink.GetRelItemKeys("WORKFLOW", "WFLINKSTARTWF", true);
					if (workflowItems != null && workflowItems.Length > 0)
					{
						oFinalParams[4] = workflowItems[0];
					}
				}



				//parameters can have macro definitions (e.g. values of) item metadata field mentioned as #RELATION#, so evaluate!
				//  computer action entry would have macro (e.g. #RELATION#) that needs to be inserted with 
				// instance details such as an email. Let computer actions be executed from the main item.
				DornenoMacro dMacro = InitDornenoMacroObject();

				string sParamForAssignment = string.Empty;
				for (int i = 0; i < oFinalParams.Length; i++)
				{
					if (oFinalParams[i] != null)
					{
						sParamForAssignment = oFinalParams[i].ToString();
						strParam = sParamForAssignment;
						if (sParamForAssignment.Length > 0)
						{
							strParam = EvaluateItemMacro(dMacro, sParamForAssignment);
							oFinalParams[i] = strParam;
						}
					}
				} // for (int i = 0; i < oFinalParams.Length; i++)

				//need to store the parameters with reflected type of the function call parameters
				//to do that we perform a reverse mapping of the string typed parameter values to c# types of cloned parameters
				//then store the casted values back in the evaluated parameters array
				oParams = oFinalParams;
				oFinalParams = new object[oParams.Length];

				for (int i = 0; i < oParams.Length; i++)
				{
					// Each element of oMethodParams must be a ParameterInfo for this cast. The
					// reflection callers pass GetParameters() arrays. The web-service path passes
					// whatever the accessor's GetParameters returns.
					oFinalParams[i] = ResolveParameterType(oParams[i], (ParameterInfo)oMethodParams[i]);
				}
			}//try
			catch (Exception Ex)
			{
				Trace.Write(Ex);
			}

			return oFinalParams;
		}// GetEvaluatedParams()

		private DornenoMacro InitDornenoMacroObject()
		{
			DornenoMacro dMacro = null;
			try
			{
				dMacro = new DornenoMacro(Application);
				dMacro.RelWorkflowInstanceKey = this.WorkflowInstanceKey;
				dMacro.RelWorkflowLinkInstanceKey = this.ItemKey;
				dMacro.SetExtraVariable("CA_PATH", Application.WorkFlow.ComputerActionPath);
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return dMacro;
		}

		/// <summary>
		/// Only values starting with "=" are evaluated, as math macros against the main item, with
		/// the "=" removed first. Other values are returned unchanged. The caller must not pass an
		/// empty string, because Substring(0, 1) would throw; the catch would then return the
		/// input.
		/// </summary>
		private string EvaluateItemMacro(DornenoMacro dMacro, string sMacro)
		{
			string sValue = sMacro;
			try
			{
				double dReturn = 0;
				if (String.Compare(sMacro.Substring(0, 1), "=", true) == 0)
				{
                    // USE metadata based evaluation for everything
                    sMacro = sMacro.Substring(1);
                    sValue = dMacro.EvalItemMathMacro(sMacro, MainItem, ref dReturn);
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return sValue;
		}

		/// <summary>
		/// Only Boolean, Int32, Double and DateTime get converted; every other declared type
		/// receives the value as it is, usually a string. If conversion throws, the unconverted
		/// value is kept.
		/// </summary>
		private object ResolveParameterType(object ParamValue, ParameterInfo ParamInfo)
		{
			object oParam = ParamValue;

			try
			{
				switch (ParamInfo.ParameterType.Name.ToUpper())
				{
					case "BOOLEAN":
						oParam = DornenoGlobal.ConvertNullToBool(ParamValue);
						break;
					case "INT":
					case "INT32":
						oParam = DornenoGlobal.ConvertNullToInt32(ParamValue);
						break;
					case "DOUBLE":
						oParam = DornenoGlobal.ConvertStrToNum(ParamValue.ToString());
						break;
					case "DATE":
					case "DATETIME":
						oParam = DornenoGlobal.ConvertNullToDate(ParamValue);
						// A date that fails normal parsing but is numeric is read as an OLE
						// Automation date. For example, "45000" becomes a date counted in days
						// from 30 December 1899.
						if (oParam.Equals(DateTime.MinValue))
						{
							if (DornenoGlobal.IsNumeric(ParamValue.ToString()))
							{
								oParam = DateTime.FromOADate(DornenoGlobal.ConvertNullToDouble(ParamValue));
							}
						}
						break;
					default: //string and other types not handled
						oParam = ParamValue;
						break;
				}
			}//try
			catch (Exception Ex)
			{
				Trace.WriteLine(Ex);
			}

			return oParam;
		}//ResolveParameterType()

		public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
		{
			base.CreateLinks(sWFInstanceKey, sSourceItem);

			//Assign macro field from main item to locale
			string sWFMacro = Application.Item.QueryField("TEXT7", ParentItem);
			ItemDataRow["TEXT7"] = sWFMacro;
		} // CreateLinks(string sWFInstanceKey, string sSourceItem)

		private string ProcessURL(string sURL)
		{
			object[] oParams = null;
			string sFinalURL = sURL;
			string strParam = string.Empty;

			try
			{
				// A <1> at position 0 is not detected, because IndexOf must be greater than 0, so
				// such URLs are returned unchanged. The same check applies to each later
				// placeholder.
				if (sURL.IndexOf("<1>") > 0)
				{

					if (Parameters.Length > 0)
					{
						// Splitting on the characters CR and LF separately turns each "\r\n" into
						// an empty entry between the two values. This array is not what reaches
						// GetEvaluatedParams, which receives oParams as the method-parameter list.
						object[] oPars = Parameters.Split("\r\n".ToCharArray());
						oParams = oPars;
					}

					EvaluatedParameters = GetEvaluatedParams(oParams);

					for (int i = 0; i < EvaluatedParameters.Length; i++)
					{
						//  get the actual parameter value by replacing instances like <1> with real value
						strParam = "<" + (i + 1) + ">";

						if (sURL.IndexOf(strParam) > 0)
						{
							sURL = sURL.Replace(strParam, Uri.EscapeDataString(EvaluatedParameters[i].ToString()));
						}
					} //for (int i = 0; i < EvaluatedParameters.Length; i++)

					sFinalURL = sURL;
				} //if (sURL.IndexOf("<1>") > 0) 
			}//try
			catch (Exception Ex)
			{
				Trace.Write(Ex);
			}

			return sFinalURL;
		}//ProcessURL
		#endregion Private Functions

		#region Private Attributes

		private string m_sURL = string.Empty;

		private static readonly Type m_tDefaultComputerAction = typeof(DefaultComputerAction);

		private string m_sParameters = string.Empty;
		private string m_sMethodName = string.Empty;
		private int m_iWebCallType;
		private object[] m_oEvaluatedParameters = null;
		private bool m_bOwnDefaultComputerAction = false;
		private bool m_bStandardComputerAction = false;

		#endregion Private Attributes

		#region Private Properties
		private string URL { get { return m_sURL; } set { m_sURL = value; } }
		private string Parameters { get { return m_sParameters; } set { m_sParameters = value; } }
		private string MethodName { get { return m_sMethodName; } set { m_sMethodName = value; } }
		private int WebCallType { get { return m_iWebCallType; } set { m_iWebCallType = value; } }
		private object[] EvaluatedParameters { get { return m_oEvaluatedParameters; } set { m_oEvaluatedParameters = value; } }
		#endregion Private Properties
	} //ODornenoItemComputerActionLinkInstance

	// link type DECADE
	public class ODornenoItemDecadeLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemDecadeLinkInstance
	{
		public ODornenoItemDecadeLinkInstance()
		{
		}

		public ODornenoItemDecadeLinkInstance(string sItemKey)
			: this(sItemKey, null)
		{
		}


		public ODornenoItemDecadeLinkInstance(string sItemKey, App app)
			: base(sItemKey, app)
		{
		}

		protected override void Handle(string sWFInstanceKey)
		{
			base.Handle(sWFInstanceKey);
		} //Handle(string sWFInstanceKey)


		/// <summary>
		/// A Decade link never leads to further links, so the workflow stops here.
		/// </summary>
		public override string[] GetNextLinksForInstance()
		{
			return new string[0];
		}//GetNextLinksForInstance()

		public override LinkType LinkInstanceType
		{
			get { return LinkType.Decade; }
		}
	} //ODornenoItemDecadeLinkInstance
}//Dorneno.DornenoItems
