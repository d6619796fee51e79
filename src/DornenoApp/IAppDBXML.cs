namespace Dorneno.DornenoApp
{
    /// <summary>
    /// XML queries on items (<see cref="App.DBXML"/>).
    /// </summary>
    public interface IAppDBXML
    {
        /// <summary>
        /// Keys of the items of a type below a parent, limited by a SQL filter, that the XPath
        /// expression in sInputXML selects from their XML form (built with the XSD sXSDKey).
        /// </summary>
        /// <returns>The keys as a comma list; empty when the XPath selects none.</returns>
        string GetItemKeysFromXpath(string sParentKey, string sItemType, string sFilter, string sXSDKey, string sInputXML);
    }
}
