using System.Xml;

namespace MasterService
{
    /// <summary>
    /// Where a business's data lives: its server, its domain, its database name and its socket
    /// domain.
    /// </summary>
    public class SourceInfo
    {
        private int m_id;
        private string m_serverName;
        private string m_businessDomain;
        private string m_businessDbName;
        private string m_socketDomain;

        public SourceInfo(int i_id, string i_serverName, string i_businessDomain, string i_businessDbName, string i_socketDomain)
        {
            m_id = i_id;
            m_serverName = i_serverName;
            m_businessDomain = i_businessDomain;
            m_businessDbName = i_businessDbName;
            m_socketDomain = i_socketDomain;
        }

        public string businessDomain { get { return m_businessDomain; } }
        public string businessDbName { get { return m_businessDbName; } }

        /// <summary>
        /// All five fields are written as held; only the business domain and the database name are
        /// readable otherwise.
        /// </summary>
        public XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement element = i_doc.CreateElement("SourceInfo");
            element.SetAttribute("id", m_id.ToString());
            element.SetAttribute("serverName", m_serverName);
            element.SetAttribute("businessDomain", m_businessDomain);
            element.SetAttribute("businessDbName", m_businessDbName);
            element.SetAttribute("socketDomain", m_socketDomain);
            return element;
        }
    }
}
