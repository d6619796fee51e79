using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// XML queries on the items of an application.
    /// </summary>
    public class AppDBXML : IAppDBXML
    {
        private App m_App;

        /// <summary>
        /// Creates the XML queries of an application.
        /// </summary>
        public AppDBXML(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string GetItemKeysFromXpath(string sParentKey, string sItemType, string sFilter, string sXSDKey, string sInputXML)
        {
            throw new NotImplementedException("issue #5");
        }
    }
}
