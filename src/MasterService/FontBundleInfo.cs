/*
 * Holds one font bundle's name, swf and fontList strings and writes them out as XML.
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
    public class FontBundleInfo
    {
        //-----------------------------------------------------------
        public FontBundleInfo(string i_name, string i_swf, string i_fontList)
        {
            m_name = i_name;
            m_swf = i_swf;
            m_fontList = i_fontList;
        }
        //-----------------------------------------------------------
        public XmlElement toXml(XmlDocument i_doc)
        {
            // Creates a Bundle element owned by i_doc but doesn't append it, so the caller places
            // it in the tree. The name, swf and fontList attributes are copied as given.
            XmlElement element = i_doc.CreateElement("Bundle");
            element.SetAttribute("name", m_name);
            element.SetAttribute("swf", m_swf);
            element.SetAttribute("fontList", m_fontList);

            return element;
        }
        //-----------------------------------------------------------
        private string m_name;
        private string m_swf;
        private string m_fontList;
    }
}
