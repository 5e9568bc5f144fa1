using System;
using System.Xml;
using Unikey.Net;

namespace MasterService
{
    /// <summary>
    /// Wraps the licence dongle: whether it is present, and the provider data it holds.
    /// </summary>
    public class UniKey
    {
        private static string m_providerData;
        private XmlElement m_xmlConfig;
        private long m_providerId;

        /// <summary>
        /// Must run before any UniKey is constructed, as the constructor parses the data read here.
        /// </summary>
        public static void init()
        {
            m_providerData = UniKeyApi.ReadProviderData();
        }

        public UniKey()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m_providerData);
            m_xmlConfig = doc.DocumentElement;
            // The provider data must be XML whose root element has a numeric id attribute; a
            // missing or non-numeric id throws.
            m_providerId = Convert.ToInt64(m_xmlConfig.GetAttribute("id"));
        }

        public bool IsPresent()
        {
            return UniKeyApi.Find() == Unikey.UniKeyResult.SUCCESS;
        }

        public XmlElement xmlConfig
        {
            get { return m_xmlConfig; }
        }

        public long providerId
        {
            get { return m_providerId; }
        }
    }
}
