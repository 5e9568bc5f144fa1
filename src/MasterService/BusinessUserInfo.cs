using System;
using System.Xml;

namespace MasterService
{
    /// <summary>
    /// A business user's login, business, privilege and access mask.
    /// </summary>
    public class BusinessUserInfo
    {
        private string m_userId;
        private string m_userPassword;
        private int m_businessId;
        private int m_privilegeId;
        private int m_accessMask;

        public BusinessUserInfo(string i_userId, string i_userPassword, int i_businessId, int i_privilegeId, int i_accessMask)
        {
            m_userId = i_userId;
            m_userPassword = i_userPassword;
            m_businessId = i_businessId;
            m_privilegeId = i_privilegeId;
            m_accessMask = i_accessMask;
        }

        public string UserId { get { return m_userId; } }
        public int BusinessId { get { return m_businessId; } }
        public string UserPassword { get { return m_userPassword; } set { m_userPassword = value; } }
        public int privilegeId { get { return m_privilegeId; } set { m_privilegeId = value; } }
        public int accessMask { get { return m_accessMask; } set { m_accessMask = value; } }

        public bool IsValidPassword(string i_password)
        {
            // A null or empty stored password never matches, not even an empty input. The
            // comparison is exact and case-sensitive.
            return !String.IsNullOrEmpty(m_userPassword) && m_userPassword == i_password;
        }

        public XmlElement toXml(XmlDocument i_doc)
        {
            // The password is not written; the user id goes out under the name userName.
            XmlElement element = i_doc.CreateElement("BusinessUserInfo");
            element.SetAttribute("userName", m_userId);
            element.SetAttribute("privilegeId", m_privilegeId.ToString());
            element.SetAttribute("accessMask", m_accessMask.ToString());
            return element;
        }
    }
}
