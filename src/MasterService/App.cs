using System;
using System.Collections;
using System.Xml;

namespace MasterService
{
    /// <summary>
    /// An app of the studio, its components and their mime types, as the apps tables hold them.
    /// </summary>
    public class App
    {
        private int m_id;
        private string m_name;
        private string m_helpName;
        private string m_description;
        private bool m_uninstallable;
        private bool m_hidden;
        private double m_price;
        private string m_minVersion;
        /// <summary>
        /// Owns the component elements. toXml imports copies into the target document, as a node
        /// cannot be appended to another document.
        /// </summary>
        private XmlDocument m_doc = new XmlDocument();
        private ArrayList m_components = new ArrayList();

        public App(int i_id, string i_name, string i_helpName, string i_description, bool i_uninstallable, bool i_hidden, double i_price, string i_minVersion)
        {
            m_id = i_id;
            m_name = i_name;
            m_helpName = i_helpName;
            m_description = i_description;
            m_uninstallable = i_uninstallable;
            m_hidden = i_hidden;
            m_price = i_price;
            m_minVersion = i_minVersion;
        }

        /// <summary>
        /// Components keep the order they were added in. Flags are written as "1" or "0", and
        /// params is left out when null.
        /// </summary>
        public void addComponent(int i_appComponentId, int i_moduleId, string i_componentName, string i_version, string i_moduleWeb, string i_moduleAir, string i_moduleMobile, bool i_showInTimeline, bool i_showInScene, string i_componentParams, bool i_easy)
        {
            XmlElement component = m_doc.CreateElement("Component");
            component.SetAttribute("id", i_appComponentId.ToString());
            component.SetAttribute("moduleId", i_moduleId.ToString());
            component.SetAttribute("name", i_componentName);
            component.SetAttribute("version", i_version);
            component.SetAttribute("moduleWeb", i_moduleWeb);
            component.SetAttribute("moduleAir", i_moduleAir);
            component.SetAttribute("moduleMobile", i_moduleMobile);
            component.SetAttribute("showInTimeline", i_showInTimeline ? "1" : "0");
            component.SetAttribute("showInScene", i_showInScene ? "1" : "0");
            component.SetAttribute("easy", i_easy ? "1" : "0");
            if (i_componentParams != null)
                component.SetAttribute("params", i_componentParams);
            m_components.Add(component);
        }

        /// <summary>
        /// Appends to every component with this id, so call it after addComponent. An id with no
        /// component adds nothing, and a repeated id gets the mime type more than once.
        /// </summary>
        public void addComponentMimeType(int i_appComponentId, string i_mimeTypeName, string i_providerType, string i_mimeTypeLabel)
        {
            foreach (XmlElement component in m_components)
            {
                if (component.GetAttribute("id") != i_appComponentId.ToString())
                    continue;
                XmlElement mimeType = m_doc.CreateElement("MimeType");
                mimeType.SetAttribute("name", i_mimeTypeName);
                if (i_providerType != null)
                    mimeType.SetAttribute("providerType", i_providerType);
                mimeType.SetAttribute("label", i_mimeTypeLabel);
                component.AppendChild(mimeType);
            }
        }

        public bool isSupported(string i_version)
        {
            return isVersionSupported(m_minVersion, i_version);
        }

        /// <summary>
        /// A client version is supported when no min version is set, or when it is at least the
        /// min version, compared part by part as numbers ("4.10" is above "4.9").
        /// </summary>
        public static bool isVersionSupported(string i_minVersion, string i_version)
        {
            // With no min version every client is supported, even one that gives no version.
            if (String.IsNullOrEmpty(i_minVersion))
                return true;
            if (String.IsNullOrEmpty(i_version))
                return false;
            string[] min = i_minVersion.Split('.');
            string[] version = i_version.Split('.');
            for (int i = 0; i < Math.Max(min.Length, version.Length); i++)
            {
                // A missing part counts as 0, and so does one that is not a number: "4.10" equals
                // "4.10.0", and "4.x" compares as "4.0".
                int minPart = i < min.Length ? versionPart(min[i]) : 0;
                int clientPart = i < version.Length ? versionPart(version[i]) : 0;
                // The first part that differs decides. Min "4.9" against client "4.10" compares 10
                // with 9, so the client is supported.
                if (clientPart != minPart)
                    return clientPart > minPart;
            }
            // Every part is equal, so the client is exactly at the min version.
            return true;
        }

        private static int versionPart(string i_part)
        {
            int value;
            return Int32.TryParse(i_part, out value) ? value : 0;
        }

        public XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement element = i_doc.CreateElement("App");
            element.SetAttribute("id", m_id.ToString());
            element.SetAttribute("name", m_name);
            element.SetAttribute("helpName", m_helpName);
            element.SetAttribute("description", m_description);
            element.SetAttribute("uninstallable", m_uninstallable ? "1" : "0");
            element.SetAttribute("hidden", m_hidden ? "1" : "0");
            // Invariant culture keeps the dot as decimal separator, so 9.5 is written "9.5" on any
            // server locale.
            element.SetAttribute("price", m_price.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Only null leaves the attribute out; an empty min version is written as an empty
            // attribute.
            if (m_minVersion != null)
                element.SetAttribute("minVersion", m_minVersion);
            XmlElement components = i_doc.CreateElement("Components");
            foreach (XmlElement component in m_components)
            {
                components.AppendChild(i_doc.ImportNode(component, true));
            }
            element.AppendChild(components);
            return element;
        }
    }
}
