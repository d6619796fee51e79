namespace Dorneno.DornenoApp.Db
{
    /// <summary>
    /// The index a query is meant to use. The data connection may turn it into an index hint for
    /// its database; on MySql/MariaDB the queries that need a hint write it themselves.
    /// </summary>
    public enum Index
    {
        None = 0,
        A1_IX,
        DbCONSTRAINT_PK,
        DbITEM_INDEX,
        DbNC_ITEMPROFILE_1,
        DbNC_ITEMS_SUBJECT1,
        IDX_ITEMREL_21,
        IDX_POSTPONEMENT_1,
        IDX_POSTPONEMENT_2,
        ITEM,
        ITEMREL_CHILD,
        ITEMREL_IDX2,
        ITEMREL_REF1_CHILD,
        ITEMREL_REF1_PARENT,
        ITEM_ON_ITEM,
        ITEM_ON_ITEMKEY,
        ITEM_PRIMKEY_IX,
        ITEM_REL_CHILD_KEY_IDX,
        ITEM_REL_PARENT_KEY_IDX_COMP,
        IX_ITEMR_CHILD_TYPE,
        IX_ITEMR_PARENT_TYPE,
        ItemITParentKeyNumeric,
        ItemRel,
        ItemRelationChildKey,
        ItemRelationParentKey,
        ItemTypeKey,
        NOTIFICATIONS,
        PK11,
        PRIMARY,
        Postponement,
        RelTypeParentType,
        System,
        TEXT7,
        US_ITEM_PARENTITEM_ITEMTYPE_0,
        W,
        W_SUBJECT,
        WfLinkInstPostponementIdx,
        XREF_ITEMTYPE,
        cnPostponementIndex1
    }
}
