using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// The base of the workflow item classes (workflow, link, instance, link instances): an
    /// item (<see cref="DornenoItem.DornenoItem"/>) with the hooks that these classes override:
    /// the edit form, bulk actions, default field values and the search index.
    /// </summary>
    public abstract class ODornenoItem : DornenoItem.DornenoItem
    {
        /// <summary>
        /// Creates an empty item object.
        /// </summary>
        protected ODornenoItem()
        {
        }

        /// <summary>
        /// Creates the item object of a key.
        /// </summary>
        protected ODornenoItem(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }

        /// <summary>
        /// Key of the item profile of the item: its ITEMPROFILE_KEY.
        /// </summary>
        public virtual string ItemProfileKey
        {
            get { return ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY"]); }
        }

        /// <summary>
        /// The profile whose fields are the form fields: <see cref="ItemProfileKey"/>, or the
        /// item type when it is empty.
        /// </summary>
        protected override string FormProfileKey
        {
            get
            {
                string sProfileKey = ItemProfileKey;
                return string.IsNullOrEmpty(sProfileKey) ? ItemType : sProfileKey;
            }
        }

        /// <summary>
        /// Gives each field of the item profile its default value
        /// (<see cref="ProcessDefaultField"/>), except the fields in sExceptFields (a '|' list,
        /// which gets the processed fields added); bCopyFrom copies the values of the parent
        /// (sParentKey) instead. The values are set in the row; the caller stores them.
        /// </summary>
        public virtual void UpdateDefaultFields(ref string sExceptFields, string sParentKey, bool bCopyFrom)
        {
            try
            {
                if (ItemDataRow == null)
                {
                    return;
                }
                foreach (DornenoField field in FormFields)
                {
                    ProcessDefaultField(field, ref sExceptFields, sParentKey, bCopyFrom);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Sets the default value of one profile field, unless it is in sFieldsNotToBeCopied (a
        /// '|' list, to which the field is added): with bCopyFrom the value of the field in the
        /// parent (sParentKey), else the default value when it is no macro (macros are
        /// evaluated with the math macros) and the field is empty.
        /// </summary>
        protected virtual void ProcessDefaultField(DornenoField field, ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom)
        {
            DataRow dr = ItemDataRow;
            string sList = "|" + (sFieldsNotToBeCopied ?? string.Empty).Trim('|') + "|";
            if (dr == null || field == null || string.IsNullOrEmpty(field.Field) || !dr.Table.Columns.Contains(field.Field)
                || sList.IndexOf("|" + field.Field + "|", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }
            if (bCopyFrom)
            {
                DataRow drParent = string.IsNullOrEmpty(sParentKey) ? null : Application.DataConn.SqlFirstRow("SELECT `" + field.Field + "` FROM ITEM WHERE ITEM_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sParentKey);
                if (drParent != null && !drParent.IsNull(0))
                {
                    dr[field.Field] = drParent[0];
                }
            }
            else if (!field.DefaultIsMacro && !string.IsNullOrEmpty(field.DefaultValue) && DornenoGlobal.ConvertNullAndTrim(dr[field.Field]).Length == 0)
            {
                DornenoGlobal.TextValueToDataColumn(field.Field, field.DefaultValue, dr);
            }
            sFieldsNotToBeCopied = sList + field.Field + "|";
        }

        /// <summary>
        /// Copies fields (a '|' list such as "MEMO|DATE2|TEXT5", MEMO being the memo) from an
        /// activity; bOnlyEmpty copies into empty fields only.
        /// </summary>
        public virtual void CopyFieldsFromSource(IDornenoItemWFLinkInstance wfSourceLinkInstance, string sFields, bool bOnlyEmpty)
        {
            DataRow dr = ItemDataRow;
            if (dr == null || wfSourceLinkInstance == null || wfSourceLinkInstance.ItemDataRow == null || string.IsNullOrEmpty(sFields))
            {
                return;
            }
            foreach (string sField in sFields.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Compare(sField, "MEMO", true) == 0)
                {
                    if (!bOnlyEmpty || Memo.Length == 0)
                    {
                        Memo = wfSourceLinkInstance.Memo;
                    }
                }
                else if (dr.Table.Columns.Contains(sField) && wfSourceLinkInstance.ItemDataRow.Table.Columns.Contains(sField)
                    && (!bOnlyEmpty || DornenoGlobal.ConvertNullAndTrim(dr[sField]).Length == 0))
                {
                    dr[sField] = wfSourceLinkInstance.ItemDataRow[sField];
                }
            }
        }

        /// <summary>
        /// Sets the properties (read-only, shown, table) of a field of the edit form. The base
        /// item leaves the field as its profile row gives it.
        /// </summary>
        public virtual void SetFormFieldProperties(DataRow drField, string sFieldName)
        {
        }

        /// <summary>
        /// Updates the item from the XML of the edit form: each child element of its root
        /// (&lt;ITEM&gt;&lt;TEXT5&gt;value&lt;/TEXT5&gt;...&lt;/ITEM&gt;) named after a column of ITEM gives that
        /// column its text (empty: no value), MEMO the memo; the key, type, parent and creation,
        /// deletion and timestamp columns are not taken. The row is not stored.
        /// </summary>
        /// <returns>True when the item was updated from the XML.</returns>
        public virtual bool UpdateByEditFormXml(XmlDocument xdItemData)
        {
            bool bResult = false;
            try
            {
                if (ItemDataRow == null || xdItemData == null || xdItemData.DocumentElement == null)
                {
                    return false;
                }
                foreach (XmlNode xnField in ChangedEditFormFields(xdItemData))
                {
                    if (string.Compare(xnField.Name, "MEMO", true) == 0)
                    {
                        Memo = xnField.InnerText;
                    }
                    else
                    {
                        DornenoGlobal.TextValueToDataColumn(ItemDataRow.Table.Columns[xnField.Name].ColumnName, xnField.InnerText.Trim(), ItemDataRow);
                    }
                }
                bResult = true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            return bResult;
        }

        /// <summary>
        /// True when the XML of the edit form (as <see cref="UpdateByEditFormXml"/> reads it)
        /// holds a value other than the item's.
        /// </summary>
        public virtual bool EditFormXmlIsChanged(XmlDocument xdItemData)
        {
            if (ItemDataRow == null || xdItemData == null || xdItemData.DocumentElement == null)
            {
                return false;
            }
            return ChangedEditFormFields(xdItemData).Any();
        }

        /// <summary>
        /// The elements of the edit form's XML whose value differs from the item's: the memo, and
        /// the columns of ITEM that the edit form may set.
        /// </summary>
        private IEnumerable<XmlNode> ChangedEditFormFields(XmlDocument xdItemData)
        {
            DataRow dr = ItemDataRow;
            foreach (XmlNode xnField in xdItemData.DocumentElement.ChildNodes)
            {
                if (xnField.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (string.Compare(xnField.Name, "MEMO", true) == 0)
                {
                    if (string.CompareOrdinal(Memo, xnField.InnerText) != 0)
                    {
                        yield return xnField;
                    }
                }
                else if (IsFormColumn(dr, xnField.Name) && ValueDiffers(dr, xnField.Name, xnField.InnerText))
                {
                    yield return xnField;
                }
            }
        }

        /// <summary>
        /// Updates the item from the XML of a bulk action, which is read as the XML of the edit
        /// form (<see cref="UpdateByEditFormXml"/>); iCanArchive is -1 (not known).
        /// </summary>
        /// <returns>True when the item was updated.</returns>
        public virtual bool UpdateByBulkActionXml(XmlDocument xdItemData, out int iCanArchive)
        {
            iCanArchive = -1;
            return UpdateByEditFormXml(xdItemData);
        }

        /// <summary>
        /// Validates the values of the fields of the item. The base item has no rules of its own:
        /// the classes of the items add theirs.
        /// </summary>
        /// <returns>The validation messages in the format asked for; empty when valid.</returns>
        public virtual string ValidateItem(Hashtable htItemFields, DornenoProfile.ValidateItemFormat format)
        {
            return string.Empty;
        }

        /// <summary>
        /// Adds the item to the search index, or updates it there. The base item is not in the
        /// search index (the activities are), so it does nothing.
        /// </summary>
        public virtual void AddOrUpdateExternalSearchIndex()
        {
        }

        /// <summary>
        /// Removes the item from the search index. The base item is not in the search index (the
        /// activities are), so it does nothing.
        /// </summary>
        public virtual void DeleteExternalSearchIndex()
        {
        }

        /// <summary>
        /// True for a column of ITEM that the edit form may set.
        /// </summary>
        private static bool IsFormColumn(DataRow dr, string sName)
        {
            return dr.Table.Columns.Contains(sName)
                && "|ITEM_KEY|ITEMTYPE_KEY|IT_PARENT_KEY|ITEM_CREATED|ITEM_CREATED_BY|ITEM_DELETED|ITEM_TIMESTAMP|MEMO|".IndexOf("|" + sName.ToUpperInvariant() + "|") < 0;
        }

        /// <summary>
        /// True when a text of the form means another value than the column holds: compared as
        /// dates, numbers, yes/no or trimmed texts by the type of the column.
        /// </summary>
        private static bool ValueDiffers(DataRow dr, string sColumn, string sText)
        {
            object oValue = dr[sColumn];
            sText = (sText ?? string.Empty).Trim();
            switch (DornenoField.ColumnFieldType(sColumn))
            {
                case App.FieldType.Date:
                    return DornenoGlobal.ConvertNullToDate(oValue) != DornenoGlobal.ConvertNullToDate(sText);
                case App.FieldType.Number:
                    return (oValue == DBNull.Value) != (sText.Length == 0) || DornenoGlobal.ConvertNullToDouble(oValue) != DornenoGlobal.ConvertNullToDouble(sText);
                case App.FieldType.Boolean:
                    return (oValue == DBNull.Value) != (sText.Length == 0) || DornenoGlobal.ConvertNullToBool(oValue) != DornenoGlobal.ConvertNullToBool(sText);
                default:
                    return string.CompareOrdinal(DornenoGlobal.ConvertNullAndTrim(oValue), sText) != 0;
            }
        }
    }
}
