using System;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Calls a SOAP web service from its WSDL: the service class, the parameters of a method and
    /// the call.
    /// </summary>
    public class DornenoWebServiceAccessor
    {
        private string m_sWsdlUrl;

        /// <summary>
        /// Creates the accessor of the web service whose WSDL is at the URL.
        /// </summary>
        public DornenoWebServiceAccessor(string sWsdlUrl)
        {
            m_sWsdlUrl = sWsdlUrl;
        }

        /// <summary>
        /// Status of the last call.
        /// </summary>
        public string Status
        {
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <summary>
        /// Name of the service at a URL.
        /// </summary>
        public string ServiceName(string sUrl)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// A new object of the proxy class of a service.
        /// </summary>
        public object CreateInstance(string sServiceName)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// The parameters of a method of a service, as the WSDL describes them.
        /// </summary>
        public object[] GetParameters(object oService, string sMethodName)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Calls a method of a service.
        /// </summary>
        /// <returns>The result of the method.</returns>
        public object Invoke(object oService, string sMethodName, object[] aoParameters)
        {
            throw new NotImplementedException("issue #8");
        }
    }
}
