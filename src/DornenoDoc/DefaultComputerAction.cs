/*
 * Exposes computer actions that work on items: copying a source item into a book, merging an
 * item's data into a document template and storing the result as a file child, sending HTML
 * emails, setting one field value, creating an item and starting a workflow, and queueing
 * documents for digital sending. Each public entry point traces its name and arguments, and most
 * catch and trace exceptions, returning an empty string or false rather than throwing. The
 * variants without a role forward to the role variants with an empty role key. Template merging
 * has two steps that share state: MergeFile records the template file name in m_sTemplateFileName,
 * and LinkFileToItem reads it to name and tag the stored file, so LinkFileToItem must follow a
 * MergeFile call on the same instance. Some work is handed to a background process through a
 * parameter string instead of being done inline.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Xml.XPath;
using System.Diagnostics;
using System.ComponentModel;
using System.Data;
using System.Collections.Generic;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
  public class DefaultComputerAction : IDefaultComputerAction
  {
    /// <summary>
    /// Application context used for every item lookup, configuration read and workflow call. The
    /// parameterless constructor leaves it null, so Application must be set before any action
    /// method runs.
    /// </summary>
    private App m_App;
    /// <summary>
    /// When true, CreateItemAndStartWorkflow skips the background hand-off check and always does
    /// its work inline.
    /// </summary>
    private bool m_bIsBackgroundProcess;

    /// <summary>
    /// Constructor
    /// </summary>
    public DefaultComputerAction(App app, bool bIsBackgroundProcess = false)
    {
      m_App = app;
      m_bIsBackgroundProcess = bIsBackgroundProcess;
    }

    /// <summary>
    /// Leaves m_App null and the background flag false, so the Application property must be
    /// assigned before use.
    /// </summary>
    public DefaultComputerAction()
    {
    }

    /// <summary>
    /// Helper for compeeractions
    /// </summary>
    public App Application
    {
      get
      {
        return m_App;
      }
      set
      {
        m_App = value;
      }
    }

    public string CreateAnswer(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sTargetBook, string sTemplateKey)
    {
      // The role variant traces again only for a non-empty role key, so a call through here is
      // traced once.
      TraceWebServiceCall("CreateAnswer", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sTargetBook, sTemplateKey);
      return CreateAnswerUsingRole(sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sTargetBook, sTemplateKey, string.Empty);
    }

    /// <summary>
    /// Returns the key of the new copy even when the merge or file link afterwards fails, and
    /// returns an empty string when a key is missing or the copy is not created. sRoleKey must not
    /// be null, because its Length is read before the try block.
    /// </summary>
    public string CreateAnswerUsingRole(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sTargetBook, string sTemplateKey, string sRoleKey)
    {
      string sAnswerItemKey = string.Empty;
      if (sRoleKey.Length > 0)
        TraceWebServiceCall("CreateAnswerUsingRole", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sTargetBook, sTemplateKey, sRoleKey);

      // Only the source, target book and template keys are checked; the link instance and path go
      // to ComputerActionBook as given.
      if (sSourceItemKey == null || sSourceItemKey.Length == 0 || sTargetBook == null || sTargetBook.Length == 0 || sTemplateKey == null || sTemplateKey.Length == 0)
        return string.Empty;
      try
      {
        ComputerActionBook oBook = new ComputerActionBook(sComputeractionLinkInstance, sComputerActionPath, sTargetBook, m_App);
        IDornenoItem diAnswer = oBook.CreateNewCopyFrom(sSourceItemKey, sRoleKey, false);
        if (diAnswer != null)
        {
          sAnswerItemKey = diAnswer.ItemKey;
          // The merge receives an empty role key, not sRoleKey, so MergeFile assigns an empty
          // SelectedRoleKey.
          string sFileName = this.MergeFile(diAnswer.ItemKey, sTemplateKey, string.Empty);
          if (sFileName.Length > 0)
          {
            // LinkFileToItem copies the merged file under its stored name before storing it, so
            // the temp file can be deleted here whether or not linking succeeded.
            LinkFileToItem(sFileName, diAnswer.ItemKey);
            File.Delete(sFileName);
          }
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }
      return sAnswerItemKey;
    }

    public bool MergeWithTemplate(string sComputeractionLinkInstance, string sComputerActionPath, string sItemKey, string sTemplateKey)
    {
      TraceWebServiceCall("MergeWithTemplate", sComputeractionLinkInstance, sComputerActionPath, sItemKey, sTemplateKey);
      return MergeWithTemplateUsingRole(sComputeractionLinkInstance, sComputerActionPath, sItemKey, sTemplateKey, string.Empty);
    } // function

    /// <summary>
    /// Returns true only when the merged file was stored as a new BLOB child item. A role key of
    /// "ALL" in any letter case makes MergeFile keep the merge's default role.
    /// </summary>
    public bool MergeWithTemplateUsingRole(string sComputeractionLinkInstance, string sComputerActionPath, string sItemKey, string sTemplateKey, string sRoleKey)
    {
      if (sRoleKey.Length > 0)
        TraceWebServiceCall("MergeWithTemplate", sComputeractionLinkInstance, sComputerActionPath, sItemKey, sTemplateKey, sRoleKey);

      string sResultItemKey = string.Empty;
      if (sTemplateKey == null || sTemplateKey.Length == 0)
        return false;

      if (sItemKey == null || sItemKey.Length == 0)
        return false;

      // MergeFile returns an empty string on any failure, which skips the linking and makes the
      // method return false.
      string sFileName = this.MergeFile(sItemKey, sTemplateKey, sRoleKey);
      if (sFileName.Length > 0)
      {
        sResultItemKey = LinkFileToItem(sFileName, sItemKey);
        File.Delete(sFileName);
      }

      return (sResultItemKey.Length > 0);
    } // function

    /// <summary>
    /// Loads the item and template, merges the item's data into a new temp file, and renames that
    /// file to a document extension. Returns the final path, or an empty string when the item is
    /// not found or any step throws. As a side effect it sets m_sTemplateFileName, which
    /// LinkFileToItem reads later.
    /// </summary>
    private string MergeFile(string sItemKey, string sTemplateKey, string sRoleKey)
    {
      string sTempFileName = string.Empty;
      try
      {
        IDornenoItem diSourceItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItemKey, m_App);
        if (diSourceItem != null)
        {
          DornenoItemTemplate diTemplate = new DornenoItemTemplate(sTemplateKey, m_App);
          if (diTemplate != null)
          {
            // Kept in the field so the following LinkFileToItem call can name the stored file and
            // record the template in the blob.
            m_sTemplateFileName = diTemplate.TemplateFileName;
            string sTemplateExt = System.IO.Path.GetExtension(diTemplate.TemplateFilePath);

            DornenoMerge oMerge = new DornenoMerge(diTemplate);
            // The comparison ignores case, so "ALL" or "all" leaves the role unset; any other
            // value, the empty string included, is assigned.
            if (string.Compare(sRoleKey, "ALL", true) != 0)
              oMerge.SelectedRoleKey = sRoleKey;

            // The merge steps run in this order: add the item data, create the merge data file,
            // parse the template blocks, then write the output in Merge.
            oMerge.AddItemToMergeData(diSourceItem);
            oMerge.CreateMergeFile();
            oMerge.ParseTemplateBlocks();

            sTempFileName = DornenoFSO.GetTempFileName();
            oMerge.Merge(sTempFileName);

            // sometimes dot template yields file in other format
            // so correct file extension to prevent coreldraw trouble (TFS 71660)
            switch (sTemplateExt.ToLower())
            {
              // Example: a template "letter.dotx" yields a file ending in ".docx", and "memo.rtf"
              // yields ".doc"; any extension not listed, such as ".docx", is kept as it is.
              case ".dot":
              case ".rtf":
                sTemplateExt = ".doc";
                break;
              case ".dotx":
                sTemplateExt = ".docx";
                break;
              case ".ott":
                sTemplateExt = ".odt";
                break;
            }

            // Example: temp file "abc.tmp" with template extension ".dot" becomes "abc.doc" in the
            // same directory.
            string sFileName = System.IO.Path.ChangeExtension(sTempFileName, sTemplateExt);
            System.IO.File.Move(sTempFileName, sFileName);
            System.IO.File.Delete(sTempFileName);
            sTempFileName = sFileName;
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
        // An empty result tells both callers to skip linking and deleting.
        sTempFileName = string.Empty;
      }
      return sTempFileName;
    } // function

    /// <summary>
    /// Stores the merged file as a new BLOB child of the item and returns the blob's key, or an
    /// empty string when the item type is not a file main type, the blob cannot be created, or any
    /// step throws.
    /// </summary>
    private string LinkFileToItem(string sFileName, string sItemKey)
    {
      string sBlobItemKey = string.Empty;
      try
      {
        // IndexOf returns -1 when the item's type is not in the list of item types that can hold
        // files.
        if (m_App.FileMainItemTypes.IndexOf(m_App.Item.GetItemType(sItemKey)) == -1)
        {
          // do not create a new file in masks, it would not work
          return string.Empty;
        }
        DornenoItemBlob blob = new DornenoItemBlob()
        {
          Application = m_App
        };
        // A new BLOB child item is created under the item with a fresh unique id. Its key is
        // returned only when the file was stored.
        if (blob.NewItem(sItemKey, "BLOB", DornenoGlobal.DornenoGetUID()))
        {
          sBlobItemKey = blob.ItemKey;
          var sStoredFileName = string.Empty;
          // The extension is taken from the template name, not from the merged file.
          var fileExt = System.IO.Path.GetExtension(m_sTemplateFileName);
          // The delimiter bars make the test an exact match on the whole extension. RTF, DOT, OTT
          // and DOTX templates were renamed in MergeFile, so their names come from the merged
          // file's extension and not from the template name.
          if ("|.RTF|.DOT|.OTT|.DOTX|".IndexOf("|" + fileExt.ToUpper() + "|") > -1)
          {
            // Example: for template "memo.dot" the merged file ends in ".doc", so the new name is
            // built for ".doc".
            fileExt = System.IO.Path.GetExtension(sFileName);
            sStoredFileName = System.IO.Path.GetFileName(blob.GetNewFileNameForItem(fileExt));
          }
          else
          {
            // Other templates are named by the item's file name macro. Example: a formula result
            // "Report 12" with ".docx" gives "Report 12.docx"; an empty result keeps the template
            // file name.
            string sFormula = blob.CalculateFileNameMacro(sItemKey);
            if (sFormula.Length == 0)
            {
              sStoredFileName = m_sTemplateFileName;
            }
            else
            {
              sStoredFileName = sFormula + fileExt;
            }

          }

          // The copy sits next to the merged file under the chosen name, so StoreFile receives a
          // file with that name; the copy is removed right after storing.
          string newFilePath = DornenoGlobal.AssemblePath(System.IO.Path.GetDirectoryName(sFileName), sStoredFileName);
          DornenoFSO.CopyFile(sFileName, newFilePath);
          blob.StoreFile(sItemKey, newFilePath, sStoredFileName);
          DornenoFSO.DeleteFile(newFilePath);
          // TEXT7 of the blob records which template produced the file; Commit saves this together
          // with the stored file.
          blob.ItemDataRow["TEXT7"] = m_sTemplateFileName;
          blob.Commit();
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
        // An exception after NewItem succeeded still yields an empty key, so callers treat the
        // link as failed.
        sBlobItemKey = string.Empty;
      }
      return sBlobItemKey;
    } // function

    public bool CreateHtmlEmailing(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sEmailTemplateKey, string sFrom, string sSubject, bool bIncludeFile, string sReplyTo)
    {
      TraceWebServiceCall("CreateHtmlEmailing", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sEmailTemplateKey, sFrom, sSubject, bIncludeFile.ToString(), sReplyTo);
      // The role variant traces again only for a non-empty role key.
      return CreateHtmlEmailingUsingRole(sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sEmailTemplateKey, sFrom, sSubject, bIncludeFile, sReplyTo, string.Empty);
    } // function

    /// <summary>
    /// Method exists for backwards compatibility
    /// </summary>
    /// <param name="sComputeractionLinkInstance"></param>
    /// <param name="sComputerActionPath"></param>
    /// <param name="sSourceItemKey"></param>
    /// <param name="sEmailTemplateKey"></param>
    /// <param name="sFrom"></param>
    /// <param name="sSubject"></param>
    /// <param name="bIncludeFile"></param>
    /// <param name="sReplyTo"></param>
    /// <param name="sRoleKey"></param>
    /// <returns></returns>
    public bool CreateHtmlEmailingUsingRole(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sEmailTemplateKey, string sFrom, string sSubject, bool bIncludeFile, string sReplyTo, string sRoleKey)
    {
      // Returns false when the email service is disabled, the source item is not found, or any
      // step throws. sReplyTo and sRoleKey must not be null, since their Length is read.
      bool bResult = false;
      try
      {
        // check email service status
        if (m_App.Config.EmailServiceIsDisabled)
        {
          System.Diagnostics.Trace.WriteLine("Email can not be generated as email service is disabled", "WARNING");
          return false;
        }

        if (sRoleKey.Length > 0)
          TraceWebServiceCall("CreateHtmlEmailingUsingRole", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sEmailTemplateKey, sFrom, sSubject, bIncludeFile.ToString(), sReplyTo, sRoleKey);

        // The book is built from the source item's parent, so the email is created in the context
        // of the book that holds the item.
        ComputerActionBook oBook = new ComputerActionBook(sComputeractionLinkInstance, sComputerActionPath, m_App.Item.GetItemParent(sSourceItemKey), m_App);
        IDornenoItem diSourceItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sSourceItemKey, m_App);
        if (diSourceItem != null)
        {
          // An empty reply-to address falls back to the application's own mailbox address.
          if (sReplyTo.Length == 0)
            sReplyTo = m_App.Email.DornenoMailBoxAddress();

          bResult = oBook.CreateHtmlEmailing(diSourceItem, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile, sRoleKey);
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }
      return bResult;
    } // function

    public bool CreateNewItemAndHtmlEmailing(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sBookKey, string sEmailTemplateKey, string sFrom, string sSubject, bool bIncludeFile, string sReplyTo)
    {
      TraceWebServiceCall("CreateNewItemAndHtmlEmailing", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sBookKey, sEmailTemplateKey, sFrom, sSubject, bIncludeFile.ToString(), sReplyTo);
      return CreateNewItemAndHtmlEmailingUsingRole(sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sBookKey, sEmailTemplateKey, sFrom, sSubject, bIncludeFile, sReplyTo, string.Empty);
    } // function Method exists for backwards compatibility

    /// <summary>
    /// Copies the source item into sBookKey and sends an HTML email for the new copy rather than
    /// for the source. Returns false when the copy is not made or any step throws.
    /// </summary>
    public bool CreateNewItemAndHtmlEmailingUsingRole(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sBookKey, string sEmailTemplateKey, string sFrom, string sSubject, bool bIncludeFile, string sReplyTo, string sRoleKey)
    {
      bool bResult = false;
      try
      {
        if (sRoleKey.Length > 0)
          TraceWebServiceCall("CreateNewItemAndHtmlEmailingUsingRole", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sBookKey, sEmailTemplateKey, sFrom, sSubject, sReplyTo, sRoleKey);

        ComputerActionBook oBook = new ComputerActionBook(sComputeractionLinkInstance, sComputerActionPath, sBookKey, m_App);
        IDornenoItem diAnswer = oBook.CreateNewCopyFrom(sSourceItemKey, sRoleKey, true);
        if (diAnswer != null)
        {
          // Unlike CreateHtmlEmailingUsingRole, the role key is not passed to the emailing call
          // and an empty reply-to is passed unchanged.
          bResult = oBook.CreateHtmlEmailing(diAnswer, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile);
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }
      return bResult;
    } // function

    /// <summary>
    /// Sets one field of an item and commits it. Returns true only when a value was set; a missing
    /// item or field, or any exception, gives false. oValueToSet must not be null, because ToString
    /// is called for tracing inside the try block.
    /// </summary>
    public bool ChangeItemFieldValue(string sComputeractionLinkInstance, string sComputerActionPath, string sSourceItemKey, string sFieldToSet, object oValueToSet, bool bIsMacroValue)
    {
      bool bResult = false;
      DornenoField oField;
      string sValue = string.Empty;

      try
      {
        TraceWebServiceCall("ChangeItemFieldValue", sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sFieldToSet, oValueToSet.ToString(), bIsMacroValue.ToString());

        // With no item key, the item is taken from the workflow link instance instead.
        if (sSourceItemKey.Length == 0 && sComputeractionLinkInstance.Length > 0)
        {
          sSourceItemKey = m_App.WorkFlow.GetItemFromWorkFlowLinkInstance(sComputeractionLinkInstance, false);
        }

        IDornenoItem diItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sSourceItemKey, m_App);
        if (diItem != null)
        {
          // The case-sensitive name "MEMO" writes the item's memo directly, without a form field
          // lookup.
          if (string.Compare(sFieldToSet, "MEMO") == 0)
          {
            diItem.Memo = oValueToSet.ToString();
            bResult = true;
          }
          else
          {
            oField = diItem.FormFields.FindField(sFieldToSet);
            if (oField != null)
            {
              // A macro value is not stored in the data row; it becomes the field's default
              // formula. Example: "`A+B" and "A+B" both become "=A+B", and "=A+B" is kept.
              if (bIsMacroValue)
              {
                oField.DefaultIsMacro = true;
                sValue = DornenoGlobal.ConvertNullAndTrim(oValueToSet);
                if (sValue.StartsWith("`"))
                  sValue = sValue.Substring(1);

                if (!sValue.StartsWith("="))
                  sValue = "=" + sValue;

                oField.DefaultValue = sValue;
                bResult = true;
              }
              else
              {
                // Plain values are converted to the field's type first; see
                // ResolveParameterValueFromParameterType.
                diItem.ItemDataRow[sFieldToSet] = ResolveParameterValueFromParameterType(oField, oValueToSet);
                bResult = true;
              }

              // Only table-select fields, those with a table key and a level above 0, need the
              // fields on higher table levels refreshed.
              if (bResult && !string.IsNullOrEmpty(oField.TableKey) && oField.TableLevel > 0)
              {
                // For a plain value this reads what was just written. For a macro, the row still
                // holds the old value, so the formula, without its leading "=", is evaluated; a
                // numeric result is formatted as a string unless the macro gives a string result.
                string sFieldValue = DornenoGlobal.ConvertNullAndTrim(diItem.ItemDataRow[sFieldToSet]);
                if (bIsMacroValue && sValue.Length > 0)
                {
                  double macroResult = -1;
                  DornenoMacro oMacro = new DornenoMacro(Application);
                  sValue = sValue.Substring(1);
                  sFieldValue = oMacro.EvalItemMathMacro(sValue, diItem, ref macroResult);
                  if (!oMacro.MathUseStringResult)
                    sFieldValue = DornenoGlobal.ConvertNumToStr(macroResult);
                }

                UpdateMultiLevelTableValues(diItem, oField, sFieldValue);
              }
            }
          }

          // Nothing is committed when no value was set.
          if (bResult)
            diItem.Commit();
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }

      return bResult;
    } // function

    /// <summary>
    /// Update all field values at a table level above the original table level, if the item
    /// contains a multi level tableselect with the changed value in its base level.
    /// </summary>
    /// <param name="diItem"></param>
    /// <param name="dfItemField"></param>
    /// <param name="sFieldValue"></param>
    private void UpdateMultiLevelTableValues(IDornenoItem diItem, DornenoField dfItemField, string sFieldValue)
    {
      try
      {
        // Returns without change for a null item or field and for an empty value.
        if (diItem != null && dfItemField != null && !string.IsNullOrEmpty(sFieldValue))
        {
          IDornenoItemTable diTable = DornenoItem.DornenoItem.GetIDornenoItemFromKey(dfItemField.TableKey, Application, "TABLE") as IDornenoItemTable;
          if (diTable != null)
          {
            int tabLevel = diTable.SubLevels.Count;
            DataView dv = diItem.FormFields.GetDependentTableLevelInfo();
            // FindRows searches on the sort key, so the view must be sorted by TABLEKEY first.
            dv.Sort = "TABLEKEY";
            DataRowView[] dependents = dv.FindRows(dfItemField.TableKey);
            if (dependents.Length > 0)
            {
              string fieldName = dfItemField.Field;
              bool found = true;
              // Holds the values chosen so far, from the base level upward; each lookup uses the
              // whole path to pick the next level's value.
              var selectedValues = new LinkedList<string>();
              selectedValues.AddLast(sFieldValue);

              // Each pass looks for the dependency row whose DEPENDENT_FIELD matches the current
              // field, ignoring case, writes the first table value for that row's level into its
              // FIELD, and continues from that field. Example: CITY changed, a row with dependent
              // CITY, field REGION and level 2 writes column TEXT2 into REGION, and the next pass
              // looks for a row with dependent REGION. The loop ends when no row matches.
              do
              {
                foreach (DataRowView drv in dependents)
                {
                  found = false;

                  if (string.Compare(fieldName, DornenoGlobal.ConvertNullAndTrim(drv["DEPENDENT_FIELD"]) , true) == 0)
                  {
                    tabLevel = DornenoGlobal.ConvertNullToInt32(drv["TABLELEVEL"]);
                    fieldName = DornenoGlobal.ConvertNullAndTrim(drv["FIELD"]);
                    var tableValues = diTable.GetTableValuesWithKey(dfItemField.TableKey, tabLevel, selectedValues, false);
                    if (tableValues.Tables.Count > 0 && tableValues.Tables[0].Rows.Count > 0)
                    {
                      sFieldValue = DornenoGlobal.ConvertNullAndTrim(tableValues.Tables[0].Rows[0]["TEXT" + tabLevel.ToString()]);
                      diItem.ItemDataRow[fieldName] = sFieldValue;
                      selectedValues.AddLast(sFieldValue);
                    }

                    found = true;
                    break;
                  }
                }

              } while (found);
            }
          }
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
    }

    /// <summary>
    /// Converts a value to the form stored for the field's type. If a conversion throws, the value
    /// returned is the one last assigned, which is the input unchanged when nothing was assigned.
    /// </summary>
    private object ResolveParameterValueFromParameterType(DornenoField oFieldToSet, object oValueToSet)
    {
      object oValue = oValueToSet;
      string sValue = string.Empty;

      int nFieldLen = oFieldToSet.UsedLen;
      try
      {
        switch (oFieldToSet.FieldType)
        {
          case App.FieldType.Memo:
            oValue = DornenoGlobal.ConvertNullAndTrim(oValueToSet);
            break;
          case App.FieldType.Date:
            sValue = oValueToSet.ToString();
            // Timestamp strings are converted first; any other value goes to the general date
            // parser.
            if (DornenoGlobal.IsTimestamp(sValue))
            {
              oValue = DornenoGlobal.TimestampToDate(sValue);
            }
            else
            {
              oValue = DornenoDate.StringToDate(oValueToSet);
            }
            break;
          case App.FieldType.Number:
            oValue = DornenoGlobal.ConvertNumToStr(oValueToSet);
            break;
          default:
            sValue = DornenoGlobal.ConvertNullAndTrim(oValueToSet);
            // ITEM_APPLIES_TO values are normalized by the current user object before the length
            // check.
            if (string.Compare(oFieldToSet.Field, "ITEM_APPLIES_TO") == 0)
              sValue = this.m_App.User.NormalizeItemAppliesToValue(sValue);

            // Text is cut to the field's used length. Example: UsedLen 5 turns "Amsterdam" into
            // "Amste".
            if (sValue.Length > 0 && sValue.Length > nFieldLen)
            {
              oValue = sValue.Substring(0, nFieldLen);
            }
            else
            {
              oValue = sValue;
            }
            break;
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }

      return oValue;
    } // function

    /// <summary>
    /// Create item and start workflow
    /// </summary>
    /// <param name="sComputeractionLinkInstance"></param>
    /// <param name="sComputerActionPath"></param>
    /// <param name="sSourceItemKey"></param>
    /// <param name="sBookKey"></param>
    /// <param name="sWorkflowToStart">Specific workflow to start for new item</param>
    /// <returns></returns>
    public bool CreateItemAndStartWorkflow(string sComputeractionLinkInstance, string sComputerActionPath,
      string sSourceItemKey, string sBookKey, string sWorkflowToStart)
    {
      // Returns true when a background process was started or when the inline creation succeeded;
      // false when a key is empty, creation fails, or any step throws.
      bool bResult = false;
      // The original value is saved before anything else, so the finally block restores it on
      // every path, the early return included.
      bool oldValue = m_App.Config.DisableAutomaticWorkflow;
      try
      {
        TraceWebServiceCall("CreateItemAndStartWorkflow", sComputeractionLinkInstance, sComputerActionPath,
          sSourceItemKey, sBookKey, sWorkflowToStart);

        // Check if ASync processing must be done
        if (!m_bIsBackgroundProcess && string.Compare(m_App.AppId, "DECOSWEB", true) == 0)
        {
          // When no async setting defined for workflow, then set to true.
          // Default sync setting for a workflow in background process.
          var bAsync = string.IsNullOrEmpty(sWorkflowToStart);
          if (!bAsync)
          {
            // An empty workflow key makes the call async. A key that does not resolve to a
            // workflow leaves bAsync false, so the work runs inline.
            var diWorkflow = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sWorkflowToStart, m_App, "WORKFLOW") as IDornenoItemWorkFlow;
            if (diWorkflow != null)
            {
              bAsync = (diWorkflow.ASyncStartSetting != WorkFlow.ASyncSettings.Synchronous);
            }
          }

          if (bAsync)
          {
            // Start ASync call
            string sParams = string.Format("{0}|{1}|{2}|{3}|{4}",
              sComputeractionLinkInstance, sComputerActionPath, sSourceItemKey, sBookKey, sWorkflowToStart);

            if (DornenoGlobal.StartBackgroundProcess("CREATEITEMANDSTARTWORKFLOW", sParams, Application, null, null, null))
            {
              System.Diagnostics.Trace.WriteLine("Started background process for CreateItemAndStartWorkflow: " + sParams);
              return true;
            }

            // When the hand-off fails, execution falls through and the item is created inline.
            System.Diagnostics.Trace.WriteLine("Failed to start background process for CreateItemAndStartWorkflow: " + sParams, "WARNING");
          }
        }

        // Without both a source key and a book key, nothing is created and the result stays false.
        if (sSourceItemKey.Length > 0 && sBookKey.Length > 0)
        {
          // Automatic workflows are turned off while the book creates the item and starts the
          // given workflow; the finally block restores the saved setting.
          m_App.Config.DisableAutomaticWorkflow = true;
          ComputerActionBook oBook = new ComputerActionBook(sComputeractionLinkInstance, sComputerActionPath, sBookKey, m_App);
          bResult = oBook.CreateNewItemAndStartWorkflow(sWorkflowToStart);
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }
      finally
      {
        m_App.Config.DisableAutomaticWorkflow = oldValue;
      }
      return bResult;
    }

    /// <summary>
    /// Trace call of webservice function
    /// </summary>
    /// <param name="sFunctionName"></param>
    /// <param name="sParams"></param>
    private void TraceWebServiceCall(string sFunctionName, params string[] sParams)
    {
      try
      {
        // Example: name "X" with parameters "a" and "b" writes "Computer action received: X(a,
        // b)".
        System.Diagnostics.Trace.WriteLine("Computer action received: " + sFunctionName + "(" + string.Join(", ", sParams) + ")");
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
    }

    /// <summary>
    /// Send item attachment with recipients from linked address
    /// </summary>
    /// <param name="sItemKey"></param>
    /// <returns></returns>
    public bool SendDocumentsDigitally(string sItemKey)
    {
      // Queues a background process that sends the item's first linked file to its first linked
      // address. Returns true only when that process is started; it returns false when sending is
      // disabled, the item type has no DOCUMENT relation, the book lacks the background preprocess
      // property, no address or file is found, or the start fails.
      bool bResult = false;
      try
      {
        TraceWebServiceCall("SendDocumentsDigitally", sItemKey);

        IDornenoItem diItem = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItemKey, m_App);
        if (diItem != null)
        {
          if (m_App.Config.DigitallySendEnabled
            && !string.IsNullOrEmpty(m_App.Item.GetRelType(diItem.ItemType, "DOCUMENT"))
            && diItem.Container.CheckBookProperty(Dorneno.DornenoApp.App.BookProperty.BOOK_PROP_BACKGROUND_PREPROCESS))
          {
            // check address
            string addressItemKey = string.Empty;

            // bad interface design, empty array or null or can return with text in message box
            // throw dorneno.dornenoException.ComAutomationInvokeFailed will be created
            var keyParams = new GetRelItemKeysParameters();
            keyParams.OrderBy = "I.IT_SEQUENCE ASC";
            // The same parameters are reused for the file lookup below, so both lookups take only
            // the first key in ascending sequence order.
            keyParams.MaxKeys = 1;

            var addressKeys = diItem.GetRelItemKeys("ADDRESS", string.Empty, false, keyParams);
            if (addressKeys != null && addressKeys.Length > 0)
            {
              addressItemKey = addressKeys[0];
            }

            if (string.IsNullOrEmpty(addressItemKey))
            {
              System.Diagnostics.Trace.WriteLine("No linked address found for item: " + sItemKey, "WARNING");
              return false;
            }

            // checked file
            SendDigitallyFile aFile = null;

            // bad interface design, empty array or null or can return with text in message box
            // throw dorneno.dornenoException.ComAutomationInvokeFailed will be created
            var blobKeys = diItem.GetRelItemKeys("BLOB", string.Empty, true, keyParams);
            if (blobKeys != null && blobKeys.Length > 0)
            {
              var diBlob = DornenoItem.DornenoItem.GetIDornenoItemFromKey(blobKeys[0], m_App, "BLOB") as IDornenoItemBlob;
              // The blob must exist both as an item and as a stored file to be sent.
              if (diBlob != null && diBlob.Exists && diBlob.FileExists)
              {
                aFile = new SendDigitallyFile()
                {
                  FileKey = diBlob.ItemKey,
                  FileName = diBlob.FileName,
                  Extension = System.IO.Path.GetExtension(diBlob.FileName)
                };
              }
            }

            if (aFile == null)
            {
              System.Diagnostics.Trace.WriteLine("No linked file found for item: " + sItemKey, "WARNING");
              return false;
            }

            // start with address first
            string sParams = string.Format("<PARAMETERS><PARAMETER KEY='MainItemKey' VALUE='{0}'/><PARAMETER KEY='FILES' VALUE='{1}'/><PARAMETER KEY='ADDRESSES' VALUE='{2}'/></PARAMETERS>",
              sItemKey, DornenoGlobal.XmlEncode(Newtonsoft.Json.JsonConvert.SerializeObject(aFile)), addressItemKey);

            if (DornenoGlobal.StartBackgroundProcess("SendDocumentsDigitally", sParams, Application, null, null, null))
            {
              System.Diagnostics.Trace.WriteLine("Started background process for send documents from workflow: ItemKey-" + sItemKey + ", AddressItemKey-" + addressItemKey
                + ", FileItemKey-" + aFile.FileKey);
              return true;
            }

            // A failed start falls out of the branch and returns false.
            System.Diagnostics.Trace.WriteLine("Failed to start background process for send documents from workflow: ItemKey-" + sItemKey + ", AddressItemKey-" + addressItemKey
              + ", FileItemKey-" + aFile.FileKey, "WARNING");
          }
          else
          {
            System.Diagnostics.Trace.WriteLine("Failed to Send documents from workflow: " + sItemKey, "WARNING");
          }
        }
      }
      catch (System.Exception se)
      {
        Trace.WriteLine(se);
      }

      return bResult;
    }
    
    /// <summary>
    /// Set by MergeFile and read by LinkFileToItem; it holds the last merged template name for this
    /// instance until the next merge replaces it.
    /// </summary>
    string m_sTemplateFileName = string.Empty;

  } // class
} // namespace
