using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Xml;

namespace MasterService
{
    /// <summary>
    /// The latest revision of a localized string.
    /// </summary>
    public class StringRevision
    {
        public int revision;
        public string text;
    }

    /// <summary>
    /// The strings of one bundle of one local, by key, each at its latest revision.
    /// </summary>
    public class ResourceBundle
    {
        private string m_name;
        /// <summary>
        /// Sorted by key, so the XML and the JSON list keys in the same order. Single calls are
        /// synchronized, but an enumeration or a read-then-write must lock SyncRoot.
        /// </summary>
        private SortedList m_strings = SortedList.Synchronized(new SortedList());

        public ResourceBundle(string i_name)
        {
            m_name = i_name;
        }

        public void add(int i_id, string i_stringKey, int i_revision, string i_text)
        {
            // The read and the write are one step under the lock, so two racing adds cannot let an
            // older revision win.
            lock (m_strings.SyncRoot)
            {
                StringRevision sr = m_strings[i_stringKey] as StringRevision;
                // An older revision never replaces a newer one. An equal one does, so the last add
                // at that revision wins.
                if (sr != null && sr.revision > i_revision)
                    return;
                m_strings[i_stringKey] = new StringRevision { revision = i_revision, text = i_text };
            }
        }

        public StringRevision getStringRevision(string i_stringKey)
        {
            // Null for a key that is not held.
            return m_strings[i_stringKey] as StringRevision;
        }

        public XmlElement getXmlString(XmlDocument i_doc)
        {
            XmlElement element = i_doc.CreateElement("ResourceBundle");
            element.SetAttribute("name", m_name);
            lock (m_strings.SyncRoot)
            {
                // Enumerating a synchronized list is not itself locked, hence the SyncRoot lock.
                foreach (DictionaryEntry entry in m_strings)
                {
                    StringRevision sr = (StringRevision)entry.Value;
                    XmlElement stringElement = i_doc.CreateElement("String");
                    stringElement.SetAttribute("key", (string)entry.Key);
                    stringElement.SetAttribute("revision", sr.revision.ToString());
                    stringElement.SetAttribute("text", sr.text);
                    element.AppendChild(stringElement);
                }
            }
            return element;
        }

        public string getJson()
        {
            StringBuilder json = new StringBuilder();
            lock (m_strings.SyncRoot)
            {
                foreach (DictionaryEntry entry in m_strings)
                {
                    // Entries are joined by a comma and a newline, with no braces around them. Key
                    // title with text Hi gives "title": "Hi".
                    if (json.Length > 0)
                        json.Append(",\n");
                    json.AppendFormat("{0}: {1}", HttpUtility.JavaScriptStringEncode((string)entry.Key, true),
                        HttpUtility.JavaScriptStringEncode(((StringRevision)entry.Value).text, true));
                }
            }
            return json.ToString();
        }
    }
}
