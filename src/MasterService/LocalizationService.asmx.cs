/*
 * Web methods for reading and editing localized strings. Each method gets the shared
 * DataConnection from application state on every call and delegates to it. The read methods format
 * the resulting bundles as XML or JSON. The write methods first pass their single argument through
 * the shared CryptoManager's rsaDecrypt and read fields from the returned array starting at index
 * 1. Each method catches its own exceptions, logs them through the event viewer, and returns
 * false, null or whatever it had built so far.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace MasterService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class LocalizationService : System.Web.Services.WebService
    {
        private EventViewer m_eventViewer;
        public LocalizationService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
        }

        [WebMethod]
        public string GetResourceBundles(string i_local, string i_bundleList)
        {
            XmlElement element = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                element = doc.CreateElement("ResourceBundleList");
                // The list is split on commas only, with no trimming, so "a, b" asks for bundles
                // "a" and " b".
                string[] bundleArray = i_bundleList.Split(',');
                for (int i = 0; i < bundleArray.Length; ++i)
                {
                    ResourceBundle bundle = ((DataConnection)Application["dataConnection"]).GetResourceBundle(i_local, bundleArray[i]);
                    // Names that the locale doesn't have are skipped without a log entry.
                    if (bundle == null) continue;
                    XmlElement bundleElement = bundle.getXmlString(doc);
                    // Each bundle element is tagged with the requested locale name.
                    bundleElement.SetAttribute("local", i_local);
                    element.AppendChild(bundleElement);
                }
            }
            catch (System.Exception e)
            {
                // A failure part-way keeps the bundles appended so far. The request is logged at
                // level 1, a warning, before the exception itself is logged.
                m_eventViewer.log("local=" + i_local + "\nbundleList=" + i_bundleList, 1);
                m_eventViewer.logException(e);
            }

            return element.OuterXml;
        }

        [WebMethod]
        public XmlElement GetResourceBundles2(string i_local, string i_bundleList)
        {
            XmlElement element = null;
            // Holds the name being looked up when an exception hits, so the log shows which bundle
            // failed.
            string bundleName = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                element = doc.CreateElement("ResourceBundleList");
                string[] bundleArray = i_bundleList.Split(',');
                for (int i = 0; i < bundleArray.Length; ++i)
                {
                    bundleName = bundleArray[i];
                    ResourceBundle bundle = ((DataConnection)Application["dataConnection"]).GetResourceBundle(i_local, bundleArray[i]);
                    if (bundle == null) continue;
                    XmlElement bundleElement = bundle.getXmlString(doc);
                    bundleElement.SetAttribute("local", i_local);
                    element.AppendChild(bundleElement);
                }
            }
            catch (System.Exception e)
            {
                m_eventViewer.log("local=" + i_local + "\nbundleList=" + i_bundleList + "\nbundleName=" + bundleName, 1);
                m_eventViewer.logException(e);
            }

            // Returns the element itself for the SOAP serializer instead of its OuterXml string;
            // the result is null if the failure came before the element was created.
            return element;
        }


        [WebMethod]
        public string GetResourceBundlesJson(string i_local, string i_bundleList)
        {
            string resourceBundles = "";
            try
            {
                string[] bundleArray = i_bundleList.Split(',');
                for (int i = 0; i < bundleArray.Length; ++i)
                {
                    ResourceBundle bundle = ((DataConnection)Application["dataConnection"]).GetResourceBundle(i_local, bundleArray[i]);
                    if (bundle != null)
                    {
                        // The separator is empty for the first bundle and a comma after that, so
                        // bundles a and b give "a": {…}, "b": {…}, with each body taken from
                        // getJson.
                        resourceBundles += string.Format("{0}\"{1}\":\n{{\n{2}\n}}", resourceBundles == "" ? "" : ",\n", bundleArray[i], bundle.getJson());

                    }
                }
            }
            catch (System.Exception e)
            {
                m_eventViewer.log("local=" + i_local + "\nbundleList=" + i_bundleList, 1);
                m_eventViewer.logException(e);
            }

            // The result is wrapped in braces even when empty, so a request that finds no bundles
            // yields an object with no members.
            string jsonText = string.Format("{{\n{0}\n}}\n", resourceBundles);
            return jsonText;
        }

        [WebMethod]
        public XmlElement GetLocalList()
        {
            XmlElement element = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                element = ((DataConnection)Application["dataConnection"]).GetLocalList(doc);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            return element;
        }

        [WebMethod]
        public string GetAllResourceBundles(string i_local)
        {
            XmlElement element = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                element = ((DataConnection)Application["dataConnection"]).GetAllResourceBundles(doc, i_local);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            // The null-conditional returns null when the lookup failed, instead of throwing.
            return element?.OuterXml;
        }
        //-------------------------------------------------------------------------
        [WebMethod]
        public string GetResourceHistory(string i_local, string i_bundleName, string i_stringKey)
        {
            XmlElement element = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                element = ((DataConnection)Application["dataConnection"]).GetResourceHistory(doc, i_local, i_bundleName, i_stringKey);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            return element?.OuterXml;
        }
        //-------------------------------------------------------------------------
        [WebMethod]
        public bool SaveResource(string i_encryptedData)
        {
            try
            {
                // Fields 1 to 5 are locale, bundle, key, text and password; index 0 isn't read. A
                // shorter array throws, is logged, and yields false.
                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string local = dataArray[1];
                string bundleName = dataArray[2];
                string stringKey = dataArray[3];
                string stringText = dataArray[4];
                string password = dataArray[5];

                return ((DataConnection)Application["dataConnection"]).SaveResource(local, bundleName, stringKey, stringText, password);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return false;
        }
        //-------------------------------------------------------------------------
        [WebMethod]
        public bool AddStringKey(string i_encryptedData)
        {
            try
            {
                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string a_local = dataArray[1];
                string a_bundleName = dataArray[2];
                // Fields 1 to 3 give locale, bundle and key; no text is sent for a new key.
                string a_stringKey = dataArray[3];

                return ((DataConnection)Application["dataConnection"]).addStringKey(a_local, a_bundleName, a_stringKey);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return false;
        }

        //-------------------------------------------------------------------------
        [WebMethod]
        public bool DeleteStringKey(string i_encryptedData)
        {
            try
            {
                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string local = dataArray[1];
                string bundleName = dataArray[2];

                return ((DataConnection)Application["dataConnection"]).deleteStringKey(local, bundleName);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return false;
        }
        //-------------------------------------------------------------------------
        [WebMethod]
        public bool ResetResourceBundles(string i_encryptedData)
        {
            try
            {
                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                // Only field 1, the locale, is read.
                string local = dataArray[1];

                return ((DataConnection)Application["dataConnection"]).ResetResourceBundles(local);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return false;
        }
    }//LocalizationService
}//MasterService
