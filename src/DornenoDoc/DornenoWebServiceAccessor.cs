using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Calls a SOAP web service from its WSDL: the service, the parameters of a method (the
    /// elements of its input message, document/literal as ASMX services describe them) and the
    /// call, posted as a SOAP 1.1 envelope, its result read back.
    /// </summary>
    public class DornenoWebServiceAccessor
    {
        private const string C_WSDL_NS = "http://schemas.xmlsoap.org/wsdl/";
        private const string C_SOAP_NS = "http://schemas.xmlsoap.org/wsdl/soap/";
        private const string C_XSD_NS = "http://www.w3.org/2001/XMLSchema";
        private const string C_ENVELOPE_NS = "http://schemas.xmlsoap.org/soap/envelope/";

        private string m_sWsdlUrl;
        private XmlDocument m_xdWsdl;
        private XmlNamespaceManager m_nsWsdl;
        private string m_sStatus = string.Empty;

        /// <summary>
        /// The object a service is called through: its URL (the Url property).
        /// </summary>
        public class WebServiceProxy
        {
            /// <summary>URL the calls are posted to.</summary>
            public string Url { get; set; }
        }

        /// <summary>
        /// A parameter of a method of a service, as the WSDL describes it.
        /// </summary>
        private class WsdlParameterInfo : ParameterInfo
        {
            public WsdlParameterInfo(string sName, Type tType, int iPosition)
            {
                NameImpl = sName;
                ClassImpl = tType;
                PositionImpl = iPosition;
            }

            public override Type ParameterType
            {
                get { return ClassImpl; }
            }
        }

        /// <summary>
        /// Creates the accessor of the web service whose WSDL is at the URL.
        /// </summary>
        public DornenoWebServiceAccessor(string sWsdlUrl)
        {
            m_sWsdlUrl = sWsdlUrl;
        }

        /// <summary>
        /// Status of the last call: the HTTP status.
        /// </summary>
        public string Status
        {
            get { return m_sStatus; }
        }

        /// <summary>
        /// Name of the service at a URL: the service of the WSDL whose address is the URL, else
        /// its first service.
        /// </summary>
        public string ServiceName(string sUrl)
        {
            XmlNode xnService = Wsdl.SelectSingleNode("/wsdl:definitions/wsdl:service[wsdl:port/soap:address[@location=" + XPathLiteral(sUrl) + "]]", m_nsWsdl)
                ?? Wsdl.SelectSingleNode("/wsdl:definitions/wsdl:service", m_nsWsdl);
            return xnService == null ? string.Empty : ((XmlElement)xnService).GetAttribute("name");
        }

        /// <summary>
        /// A new object to call a service through, with the address of the WSDL as its URL.
        /// </summary>
        public object CreateInstance(string sServiceName)
        {
            XmlElement xeAddress = (XmlElement)Wsdl.SelectSingleNode("/wsdl:definitions/wsdl:service[@name=" + XPathLiteral(sServiceName) + "]/wsdl:port/soap:address", m_nsWsdl);
            return new WebServiceProxy { Url = xeAddress == null ? string.Empty : xeAddress.GetAttribute("location") };
        }

        /// <summary>
        /// The parameters of a method of a service, as the WSDL describes them: ParameterInfo
        /// objects with their names and types (string for a type that is no number, boolean or
        /// date).
        /// </summary>
        public object[] GetParameters(object oService, string sMethodName)
        {
            List<object> lstParameters = new List<object>();
            foreach (XmlElement xePart in InputElements(sMethodName))
            {
                lstParameters.Add(new WsdlParameterInfo(xePart.GetAttribute("name"), XsdType(xePart.GetAttribute("type")), lstParameters.Count));
            }
            return lstParameters.ToArray();
        }

        /// <summary>
        /// Calls a method of a service: posts the parameters (in the order of
        /// <see cref="GetParameters"/>; a null one is left out) to the service's URL.
        /// </summary>
        /// <returns>The text of the method's result; null when it gives none.</returns>
        public object Invoke(object oService, string sMethodName, object[] aoParameters)
        {
            WebServiceProxy proxy = (WebServiceProxy)oService;
            string sNamespace = Wsdl.DocumentElement.GetAttribute("targetNamespace");
            List<XmlElement> lstParts = InputElements(sMethodName);

            XmlDocument xdRequest = new XmlDocument();
            XmlElement xeEnvelope = (XmlElement)xdRequest.AppendChild(xdRequest.CreateElement("soap", "Envelope", C_ENVELOPE_NS));
            XmlElement xeBody = (XmlElement)xeEnvelope.AppendChild(xdRequest.CreateElement("soap", "Body", C_ENVELOPE_NS));
            XmlElement xeMethod = (XmlElement)xeBody.AppendChild(xdRequest.CreateElement(sMethodName, sNamespace));
            for (int i = 0; i < lstParts.Count && aoParameters != null && i < aoParameters.Length; i++)
            {
                if (aoParameters[i] != null)
                {
                    xeMethod.AppendChild(xdRequest.CreateElement(lstParts[i].GetAttribute("name"), sNamespace)).InnerText = XmlValue(aoParameters[i]);
                }
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(proxy.Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"" + SoapAction(sMethodName) + "\"";
            byte[] abRequest = new UTF8Encoding(false).GetBytes(xdRequest.OuterXml);
            using (Stream sRequest = request.GetRequestStream())
            {
                sRequest.Write(abRequest, 0, abRequest.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                m_sStatus = response.StatusCode.ToString();
                XmlDocument xdResponse = new XmlDocument();
                xdResponse.XmlResolver = null;
                xdResponse.Load(response.GetResponseStream());
                XmlNamespaceManager nsResponse = new XmlNamespaceManager(xdResponse.NameTable);
                nsResponse.AddNamespace("soap", C_ENVELOPE_NS);
                XmlNode xnResult = xdResponse.SelectSingleNode("/soap:Envelope/soap:Body/*/*", nsResponse);
                return xnResult == null ? null : xnResult.InnerText;
            }
        }

        /// <summary>
        /// The WSDL, read once.
        /// </summary>
        private XmlDocument Wsdl
        {
            get
            {
                if (m_xdWsdl == null)
                {
                    XmlDocument xdWsdl = new XmlDocument();
                    xdWsdl.XmlResolver = null;
                    using (WebClient client = new WebClient())
                    {
                        xdWsdl.LoadXml(client.DownloadString(m_sWsdlUrl));
                    }
                    m_nsWsdl = new XmlNamespaceManager(xdWsdl.NameTable);
                    m_nsWsdl.AddNamespace("wsdl", C_WSDL_NS);
                    m_nsWsdl.AddNamespace("soap", C_SOAP_NS);
                    m_nsWsdl.AddNamespace("xs", C_XSD_NS);
                    m_xdWsdl = xdWsdl;
                }
                return m_xdWsdl;
            }
        }

        /// <summary>
        /// The elements (name, type) of the input of a method: the elements of the sequence of
        /// the element its input message names (document/literal), or the parts of that message.
        /// </summary>
        private List<XmlElement> InputElements(string sMethodName)
        {
            List<XmlElement> lstElements = new List<XmlElement>();
            XmlElement xeInput = (XmlElement)Wsdl.SelectSingleNode("/wsdl:definitions/wsdl:portType/wsdl:operation[@name=" + XPathLiteral(sMethodName) + "]/wsdl:input", m_nsWsdl);
            if (xeInput == null)
            {
                throw new ArgumentException("The web service has no method " + sMethodName);
            }
            string sMessage = LocalName(xeInput.GetAttribute("message"));
            foreach (XmlElement xePart in Wsdl.SelectNodes("/wsdl:definitions/wsdl:message[@name=" + XPathLiteral(sMessage) + "]/wsdl:part", m_nsWsdl))
            {
                if (xePart.HasAttribute("element"))
                {
                    foreach (XmlElement xeElement in Wsdl.SelectNodes("/wsdl:definitions/wsdl:types/xs:schema/xs:element[@name=" + XPathLiteral(LocalName(xePart.GetAttribute("element"))) + "]/xs:complexType/xs:sequence/xs:element", m_nsWsdl))
                    {
                        lstElements.Add(xeElement);
                    }
                }
                else
                {
                    lstElements.Add(xePart);
                }
            }
            return lstElements;
        }

        /// <summary>
        /// The SOAP action of a method (of its SOAP binding).
        /// </summary>
        private string SoapAction(string sMethodName)
        {
            XmlElement xeOperation = (XmlElement)Wsdl.SelectSingleNode("/wsdl:definitions/wsdl:binding/wsdl:operation[@name=" + XPathLiteral(sMethodName) + "]/soap:operation", m_nsWsdl);
            return xeOperation == null ? string.Empty : xeOperation.GetAttribute("soapAction");
        }

        /// <summary>
        /// The type of an XML schema type.
        /// </summary>
        private static Type XsdType(string sType)
        {
            switch (LocalName(sType))
            {
                case "int":
                    return typeof(int);
                case "double":
                case "decimal":
                case "float":
                    return typeof(double);
                case "boolean":
                    return typeof(bool);
                case "dateTime":
                case "date":
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// A value as the text of an XML element.
        /// </summary>
        private static string XmlValue(object oValue)
        {
            if (oValue is bool)
            {
                return XmlConvert.ToString((bool)oValue);
            }
            if (oValue is DateTime)
            {
                return XmlConvert.ToString((DateTime)oValue, XmlDateTimeSerializationMode.RoundtripKind);
            }
            return Convert.ToString(oValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A qualified name without its prefix.
        /// </summary>
        private static string LocalName(string sQName)
        {
            return sQName.Substring(sQName.IndexOf(':') + 1);
        }

        /// <summary>
        /// A text as an XPath string literal.
        /// </summary>
        private static string XPathLiteral(string sValue)
        {
            sValue = sValue ?? string.Empty;
            return sValue.IndexOf('\'') < 0 ? "'" + sValue + "'" : "concat('" + sValue.Replace("'", "',\"'\",'") + "')";
        }
    }
}
