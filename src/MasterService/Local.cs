/*
 * Caches one locale's resource bundles in memory, keyed by bundle name, and writes string edits
 * through to the localization tables. add fills the cache one string at a time, GetResourceBundle
 * and GetAllResourceBundles read it, and SaveResource checks the locale's password, updates the
 * cached string and then the database. All access to the table goes through a synchronized
 * Hashtable wrapper.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Collections;
using Npgsql;

namespace MasterService
{
    public class Local
    {
        //-----------------------------------------------------------
        public Local(int i_id, string i_name, string i_password)
        {
            m_id = i_id;
            m_name = i_name;
            m_password = i_password;

            // The plain Hashtable serves only as the store behind the synchronized wrapper; every
            // member reads and writes through m_resourceBundles.
            m_asyncResourceBundles = new Hashtable();
            m_resourceBundles = Hashtable.Synchronized(m_asyncResourceBundles);
        }
        //-----------------------------------------------------------
        public void Clear()
        {
            // Drops every cached bundle and leaves the database as it is.
            m_resourceBundles.Clear();
        }
        //-----------------------------------------------------------
        public void add(int i_id, string i_bundleName, string i_stringKey, int i_revision, string i_string_text)
        {
            // Bundles are created on first use, so the first string added under a new name also
            // creates its bundle.
            ResourceBundle bundle = m_resourceBundles[i_bundleName] as ResourceBundle;
            if (bundle == null)
            {
                bundle = new ResourceBundle(i_bundleName);
                m_resourceBundles[i_bundleName] = bundle;
            }

            bundle.add(i_id, i_stringKey, i_revision, i_string_text);
        }
        //-----------------------------------------------------------
        public ResourceBundle GetResourceBundle(string i_bundleName)
        {
            return m_resourceBundles[i_bundleName] as ResourceBundle;
        }
        //-----------------------------------------------------------
        public XmlElement GetAllResourceBundles(XmlDocument i_doc)
        {
            XmlElement element = i_doc.CreateElement("Local");
            element.SetAttribute("name", m_name);

            // Each bundle becomes a child of one Local element; with no bundles the element has
            // only its name attribute.
            foreach (DictionaryEntry entry in m_resourceBundles)
            {
                ResourceBundle rb = entry.Value as ResourceBundle;
                XmlElement rbElement = rb.getXmlString(i_doc);
                element.AppendChild(rbElement);
            }

            return element;
        }
        //-----------------------------------------------------------
        public bool SaveResource(string i_bundleName, string i_stringKey, string i_stringText, string i_password)
        {
            // A wrong password returns false before anything, cache or database, is touched.
            if (m_password != i_password) return false;

            ResourceBundle bundle = m_resourceBundles[i_bundleName] as ResourceBundle;
            if (bundle == null)
            {
                m_resourceBundles[i_bundleName] = bundle = new ResourceBundle(i_bundleName);
            }

            string query;
            // Rows[0] throws when no localization_bundles row has this name, so the bundle must
            // already exist in the database; the exception goes to the caller.
            query = string.Format("SELECT * from localization_bundles WHERE bundle_name='{0}'", escapeSql(i_bundleName));
            DataSet dataSet = Sql.instantCommand(query);
            DataRow dataRow = dataSet.Tables[0].Rows[0];
            int bundleId = (int)dataRow["bundle_id"];

            int revision = 0;
            StringRevision sr = bundle.getStringRevision(i_stringKey);
            if (sr != null)
            {
                // An existing key bumps its cached revision, for example from 3 to 4, and takes
                // the new text before the UPDATE runs.
                revision = ++sr.revision;
                sr.text = i_stringText;

                // modified_date stores DateTime.Now.Ticks, counted in 100-nanosecond units since
                // year 1, not a SQL timestamp.
                query = string.Format(@"UPDATE localization_strings SET string_text='{0}', modified_date={1}
                WHERE local_id={2} AND bundle_id={3} AND string_key='{4}'",
                escapeSql(i_stringText), DateTime.Now.Ticks.ToString(), m_id, bundleId, escapeSql(i_stringKey));
            }
            else
            {
                // A key that the bundle doesn't hold yet gets its first row, revision 0.
                NpgsqlConnection connection = Sql.openConnection();
                try
                {
                    NpgsqlCommand insert = new NpgsqlCommand(@"INSERT INTO localization_strings (resource_bundle_string_id, string_key, string_revision, string_text, modified_date, local_id, bundle_id)
                    VALUES (nextval('last_resource_bundle_string_id'), @key, @revision, @text, @date, @local, @bundle) RETURNING resource_bundle_string_id", connection);
                    insert.Parameters.AddWithValue("key", i_stringKey);
                    insert.Parameters.AddWithValue("revision", revision);
                    insert.Parameters.AddWithValue("text", i_stringText);
                    insert.Parameters.AddWithValue("date", DateTime.Now.Ticks);
                    insert.Parameters.AddWithValue("local", m_id);
                    insert.Parameters.AddWithValue("bundle", bundleId);
                    // ExecuteScalar yields the id from RETURNING, and the string is cached under
                    // that id only after the INSERT succeeds.
                    bundle.add((int)insert.ExecuteScalar(), i_stringKey, revision, i_stringText);
                }
                finally
                {
                    // The connection is closed whether or not the INSERT throws.
                    Sql.closeConnection(connection);
                }
                // The new-key path returns here, so the UPDATE below runs only for keys that were
                // already cached.
                return true;
            }

            Sql.instantCommand(query);
            return true;
        }
        //-----------------------------------------------------------
        private static string escapeSql(string i_value)
        {
            // Doubles single quotes for the string literals built above, so O'Neil becomes
            // O''Neil; null stays null.
            return i_value == null ? null : i_value.Replace("'", "''");
        }
        //-----------------------------------------------------------
        private int m_id;
        private string m_name;
        private string m_password;
        /// <summary>
        /// Maps bundle name to ResourceBundle, behind the synchronized wrapper.
        /// </summary>
        private Hashtable m_resourceBundles;
        private Hashtable m_asyncResourceBundles;
    }
}
