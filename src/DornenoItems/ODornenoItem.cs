using System;
using System.Collections;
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
        /// Key of the item profile of the item.
        /// </summary>
        public virtual string ItemProfileKey
        {
            get { throw new NotImplementedException("issue #3"); }
        }

        /// <summary>
        /// Copies the default values of the profile fields into the item, except the fields in
        /// sExceptFields (a '|' list, which gets the copied fields added).
        /// </summary>
        public virtual void UpdateDefaultFields(ref string sExceptFields, string sParentKey, bool bCopyFrom)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Sets the default value of one profile field.
        /// </summary>
        protected virtual void ProcessDefaultField(DornenoField field, ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Copies fields (a '|' list such as "MEMO|DATE2|TEXT5") from an activity; bOnlyEmpty
        /// copies into empty fields only.
        /// </summary>
        public virtual void CopyFieldsFromSource(IDornenoItemWFLinkInstance wfSourceLinkInstance, string sFields, bool bOnlyEmpty)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Sets the properties (read-only, shown, table) of a field of the edit form.
        /// </summary>
        public virtual void SetFormFieldProperties(DataRow drField, string sFieldName)
        {
            throw new NotImplementedException("issue #9");
        }

        /// <summary>
        /// Updates the item from the XML of the edit form.
        /// </summary>
        /// <returns>True when the item was updated.</returns>
        public virtual bool UpdateByEditFormXml(XmlDocument xdItemData)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// True when the XML of the edit form changes the item.
        /// </summary>
        public virtual bool EditFormXmlIsChanged(XmlDocument xdItemData)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Updates the item from the XML of a bulk action; iCanArchive tells whether the item may
        /// be archived (-1 when not known).
        /// </summary>
        /// <returns>True when the item was updated.</returns>
        public virtual bool UpdateByBulkActionXml(XmlDocument xdItemData, out int iCanArchive)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Validates the values of the fields of the item.
        /// </summary>
        /// <returns>The validation messages in the format asked for; empty when valid.</returns>
        public virtual string ValidateItem(Hashtable htItemFields, DornenoProfile.ValidateItemFormat format)
        {
            throw new NotImplementedException("issue #7");
        }

        /// <summary>
        /// Adds the item to the search index, or updates it there.
        /// </summary>
        public virtual void AddOrUpdateExternalSearchIndex()
        {
            throw new NotImplementedException("issue #9");
        }

        /// <summary>
        /// Removes the item from the search index.
        /// </summary>
        public virtual void DeleteExternalSearchIndex()
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
