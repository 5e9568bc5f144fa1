/*
 * Holds one module's id, moduleWeb and moduleAir strings and required flag, and writes them as a
 * Module XML element.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace MasterService
{
    public class ModuleInfo
    {
        //-----------------------------------------------------------
        public ModuleInfo(int i_moduleId, string i_moduleWeb, string i_moduleAir, bool i_required)
        {
            m_moduleId = i_moduleId;
            m_moduleWeb = i_moduleWeb;
            m_moduleAir = i_moduleAir;
            m_required = i_required;
        }
        //-----------------------------------------------------------
        public XmlElement toXml(XmlDocument i_doc)
        {
            // The element is created in i_doc but not appended. The id is written in decimal form
            // and the flag as "1" or "0", so module 12, required, gives moduleId="12"
            // required="1".
            XmlElement element = i_doc.CreateElement("Module");
            element.SetAttribute("moduleId", m_moduleId.ToString());
            element.SetAttribute("moduleWeb", m_moduleWeb);
            element.SetAttribute("moduleAir", m_moduleAir);
            element.SetAttribute("required", m_required ? "1" : "0");

            return element;
        }
        //-----------------------------------------------------------
        private int m_moduleId;
        private string m_moduleWeb;
        private string m_moduleAir;
        private bool m_required;
    }

}
