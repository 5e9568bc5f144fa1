using System.Xml;

namespace MasterService
{
    /// <summary>
    /// A theme's name and version, with the sources of its studio and player styles and icons,
    /// written to XML as given.
    /// </summary>
    public class ThemeInfo
    {
        private string m_themeName;
        private string m_themeVer;
        private string m_studioStyles;
        private string m_playerStyles;
        private string m_studioIcons;
        private string m_playerIcons;
        private string m_componentIcons;

        public ThemeInfo(string i_themeName, string i_themeVer, string i_studioStyles, string i_playerStyles, string i_studioIcons, string i_playerIcons, string i_componentIcons)
        {
            m_themeName = i_themeName;
            m_themeVer = i_themeVer;
            m_studioStyles = i_studioStyles;
            m_playerStyles = i_playerStyles;
            m_studioIcons = i_studioIcons;
            m_playerIcons = i_playerIcons;
            m_componentIcons = i_componentIcons;
        }

        public XmlElement toXml(XmlDocument i_doc)
        {
            // The attribute names are the ones readers of this XML see, so renaming one changes
            // the output; the version goes under ver.
            XmlElement element = i_doc.CreateElement("Theme");
            element.SetAttribute("name", m_themeName);
            element.SetAttribute("ver", m_themeVer);
            element.SetAttribute("studioStyles", m_studioStyles);
            element.SetAttribute("playerStyles", m_playerStyles);
            element.SetAttribute("studioIcons", m_studioIcons);
            element.SetAttribute("playerIcons", m_playerIcons);
            element.SetAttribute("componentIcons", m_componentIcons);
            return element;
        }
    }

    /// <summary>
    /// A weather item's name, swf and class, written as the attributes name, swf and class.
    /// </summary>
    public class WeatherInfo
    {
        private string m_weatherName;
        private string m_weatherSwf;
        private string m_weatherClass;

        public WeatherInfo(string i_weatherName, string i_weatherSwf, string i_weatherClass)
        {
            m_weatherName = i_weatherName;
            m_weatherSwf = i_weatherSwf;
            m_weatherClass = i_weatherClass;
        }

        public XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement element = i_doc.CreateElement("Weather");
            element.SetAttribute("name", m_weatherName);
            element.SetAttribute("swf", m_weatherSwf);
            element.SetAttribute("class", m_weatherClass);
            return element;
        }
    }
}
