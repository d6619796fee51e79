using System;
using System.Data;
using Dorneno.DornenoApp.Item;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The item services of an application over ITEM and ITEMREL.
    /// </summary>
    public class AppItem : IAppItem
    {
        private App m_App;

        /// <summary>
        /// Creates the item services of an application.
        /// </summary>
        public AppItem(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string RootItemTypes
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <inheritdoc/>
        public string GetItemType(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetItemType2(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetItemParent(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string QueryField(string sField, string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public int QueryNumericField(string sField, string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void UpdateItemField(string sItemKey, string sField, string sValue)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool ItemExists(string sItemKey, bool bIncludeDeleted)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public IDornenoItem CreateItem(string sParentKey, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public IDornenoItem InstantiateLinkInstanceObject(string sLinkInstanceKey, int iLinkType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool ItemRelExists(string sParentKey, string sChildKey, string sParentType = null, string sChildType = null, string sRelType = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool HasRelItems(string sItemKey, string sRelItemType, bool bChildren, string sRelType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetRelParentKey(string sChildKey, string sParentType, string sRelType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetRelType(string sParentType, string sChildType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string FindChildItem(string sParentKey, string sChildType, string sRelType, bool bIncludeDeleted)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public int CountChildren(string sParentKey, string sChildType, string sRelType, string sFilter = null, bool bIncludeDeleted = false)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetSelectedRoleItems(DataSet dsRoles, string sRoleKey, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetItemMemo(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void SetItemMemo(string sItemKey, string sMemo)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void AppendXmlDataInToMemo(string sItemKey, string sXmlData)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string CreateMemoXml(string sNodeName, string sValue, bool bXmlEncode)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetMemoDataFromXml(string sItemKey, MemoNode eMemoNode, string sTimestamp)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void SetMemoDataInXml(string sItemKey, MemoNode eMemoNode, string sValue)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetItemTimeStamp(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void SetItemTimeStamp(string sItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetActionInfo(string sActionName, string sItemType)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool ActionTypeforManualDecisionExists(string sActionType, out string sActionCode)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string DefaultProfile(IDornenoItemWFLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void InitActionBook(string sBookType, string sBookTitle, string sUserName, bool bForwardBook)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string BookName(string sContainerItemKey)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetFullNameFromUserName(string sUserName, string sNameOrder = null)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string NormalizeHandlerName(string sFullName)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string TranslateActivityStatus(string sActivityStatus)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void UpdateActionCodeInMemo(string sOldActionCode, string sNewActionCode, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void UpdateHandledByInMemo(string sHandlerItemKey, string sNewStatus, IDornenoItemWFLinkInstance wfLinkInstance, string sHandleNote)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void WriteActionStatusUpdateToMemo(string sOriginalStatus, string sCurrentStatus, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void WriteHandlerUpdateToMemo(string sOldHandler, string sNewHandler, IDornenoItemWFLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void FunctionDFunction(ref string sFieldName)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void ReplaceFunctionWithDFunction(ref string sSql)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetMappingKeyForZTCRootAttributes(string sAttributeName)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public bool MappedInZtcDataSet(string sTableName, string sColumnName, string sValue, string sOrganizationalUnitId, bool bIgnoreCase)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public string GetOrganizationalUnitNameFromCode(string sUnitCode)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <inheritdoc/>
        public void CreateorUpdateFileConfidentiality(IDornenoItemBlob diBlob, IDornenoItemDocument diDocument, IDornenoItem diConfidentialityRow, bool bUpdateExisting)
        {
            throw new NotImplementedException("issue #3");
        }
    }
}
