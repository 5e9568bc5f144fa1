/*
 * Keeps an in-memory cache of the master database's businesses (customers, resellers, admins),
 * their users, privileges, apps, templates, themes, weathers, sources and localization strings,
 * and runs each account operation that must change both the tables and that cache. The constructor
 * reads provider settings from the application's UniKey XML and the registry, fills all caches
 * through resetCaching, and then starts a background thread on run. That thread reconciles
 * reseller account status with the external pay service about every six hours. Public methods
 * usually check a caller against the cached users, write SQL through Sql.instantCommand, and then
 * patch the matching cached object so later lookups see the change without a reload. Account
 * creation, verification and deletion also call a business server's DataBaseService, an ad network
 * endpoint and email, in the order described at each method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Npgsql;
using MasterService.Web.Handlers;

namespace MasterService
{
    /// <summary>
    /// Values are stored as integers in business_info.account_status, and several SQL strings below
    /// write them as literals ('1' VERIFY, '2' ACTIVE, '4' BLOCKING). Code also compares them by
    /// order: AccountStatus &gt; UNVERIFY means VERIFY or higher, so BUEATY_UNVERIFY (-1) goes down
    /// the same paths as UNVERIFY in those checks.
    /// </summary>
    public enum ACCOUNT_STATUS { BUEATY_UNVERIFY = -1, UNVERIFY = 0, VERIFY =1, ACTIVE=2, READ_ONLY=3, BLOCKING=4};

	/// <summary>
	/// The instance owns the shared caches, and mutating methods keep a database row and its cached
	/// object in step, usually writing the table first and the cache second. Most lookups assume
	/// the key is cached and dereference the result directly, so an unknown id or user typically
	/// throws a NullReferenceException rather than returning a failure value.
	/// </summary>
	public class DataConnection
	{
		/// <summary>
		/// Application state that holds the UniKey configuration; the other shared objects
		/// (eventViewer, cryptoManager, masterDir) are read through HttpContext.Current instead, so
		/// the code paths that use them need a live request context.
		/// </summary>
		private System.Web.HttpApplicationState m_application;
		/// <summary>
		/// The m_async* tables are the raw Hashtables; the constructor wraps each one in
		/// Hashtable.Synchronized, and all other code reads and writes only through the wrapped
		/// fields below, so single calls are serialized.
		/// </summary>
		private Hashtable m_asyncSourceInfo;
		private Hashtable m_asyncBusinessInfo;
		private Hashtable m_asyncBusinessUsers;
		private Hashtable m_asyncApps;
		private Hashtable m_asyncResellerTemplates;
		private Hashtable m_asyncLocals;
		private Hashtable m_asyncThemes;
		private Hashtable m_asyncWeathers;
		/// <summary>
		/// Source id, which is a position in the Sources XML, to SourceInfo.
		/// </summary>
		private Hashtable m_sourceInfo;
		/// <summary>
		/// Business id to BusinessInfo; the concrete type (CustomerInfo, ResellerInfo or AdminInfo)
		/// tells the account kind. Enumerating must lock SyncRoot because the synchronized wrapper
		/// guards single calls, not a whole foreach.
		/// </summary>
		private Hashtable m_businessInfo;
		/// <summary>
		/// Lower-cased user id to BusinessUserInfo; every lookup lower-cases its key, so user ids
		/// match case-insensitively.
		/// </summary>
		private Hashtable m_businessUsers;
		/// <summary>
		/// App id to App, with its components and their mime types attached by
		/// PopulateAppComponents.
		/// </summary>
		private Hashtable m_apps;
		/// <summary>
		/// Reseller id to an ArrayList of ResellerTemplate in reseller_template_id order; the list
		/// under id 1 is the fallback for resellers without their own.
		/// </summary>
		private Hashtable m_resellerTemplates;
		/// <summary>
		/// Locale name, taken from the local column, to the Local that holds that locale's resource
		/// strings.
		/// </summary>
		private Hashtable m_locals;
		/// <summary>
		/// Theme id to ThemeInfo; this table is passed to every ResellerInfo and AdminInfo
		/// constructor.
		/// </summary>
		private Hashtable m_themes;
		/// <summary>
		/// Weather id to WeatherInfo; this table is passed to every CustomerInfo constructor.
		/// </summary>
		private Hashtable m_weathers;
		/// <summary>
		/// Body of the mail sent by sendVerifyAccountEmail, read from disk on every resetCaching.
		/// </summary>
		private string m_verificationEmail;
        private System.Xml.XmlElement m_xmlProvider;
		private string m_masterDomain;
		/// <summary>
		/// Base of the activation link built in sendEmailVerification; it ends with a slash so a
		/// page name can be appended directly.
		/// </summary>
		private string m_masterUrl;
		private long m_providerId;		
		/// <summary>
		/// Pay-service credentials read from the registry; they stay null when that registry subkey
		/// is missing.
		/// </summary>
		private string m_payUser;
		private string m_payPassword;
		/// <summary>
		/// Service credentials that renameUser compares against and sendEvent forwards; null when
		/// the Master subkey is missing.
		/// </summary>
		private string m_serviceUser;
		private string m_servicePassword;
        private string m_adNetDomain;
		private bool m_debug = false;
        private System.Threading.Thread m_thread;
        /// <summary>
        /// Number of ResellerInfo objects added since the last PopulateBusinessInfo;
        /// CreateResellerAccount compares it with m_resellerLicenses to cap new resellers.
        /// </summary>
        private int m_resellerCount = 0;
        /// <summary>
        /// License cap from the provider XML's resellerLicenses attribute.
        /// </summary>
        private int m_resellerLicenses = 0;
        /// <summary>
        /// Password of a business-1 user as last read by PopulateBusinessUsers; getBusinessUserInfo
        /// accepts it for any plain user id.
        /// </summary>
        private string m_providerPassword = null;

        /// <summary>
        /// Order matters: configuration and registry values are read first, the synchronized tables
        /// are created, resetCaching fills them, and only then is the background thread started, so
        /// run never starts against empty caches. A missing uniKey entry, Master/Website element or
        /// resellerLicenses attribute throws here.
        /// </summary>
        public DataConnection(System.Web.HttpApplicationState i_application)
		{
			m_application = i_application;

            UniKey uniKey = m_application["uniKey"] as UniKey;

            // The provider XML is kept because PopulateSourceInfo reads its Sources element again
            // on every reset.
            m_xmlProvider = uniKey.xmlConfig;
            System.Xml.XmlElement xmlWebsite = m_xmlProvider.SelectSingleNode("Master/Website") as System.Xml.XmlElement;
			m_masterDomain = xmlWebsite.Attributes["domain"].Value;
			m_masterUrl = String.Format("http://{0}/WebService/",m_masterDomain);
            // resellerLicenses must be an integer attribute on the provider element itself; a
            // missing or non-numeric value throws.
            m_resellerLicenses = System.Convert.ToInt32(m_xmlProvider.Attributes["resellerLicenses"].Value);
			// debug becomes true only when the app setting is exactly the lower-case string true;
			// any other value, including True, leaves it false.
			if(System.Configuration.ConfigurationManager.AppSettings["debug"] != null)
				m_debug = System.Configuration.ConfigurationManager.AppSettings["debug"] == "true";

            // providerId is passed to every ResellerInfo and AdminInfo built later.
            m_providerId = uniKey.providerId;

            // SOFTWARE and the vendor subkey under it must exist; only the two subkeys below are
            // treated as optional.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            RegistryKey velveTraKey = key.OpenSubKey("VelveTra");

            // When this subkey is missing the pay-service credentials stay null and are sent to
            // the pay service as null.
            RegistryKey pritaRioKey = velveTraKey.OpenSubKey("PritaRio");
            if (pritaRioKey != null)
            {
                m_payUser = (string)pritaRioKey.GetValue("adminUser");
                m_payPassword = (string)pritaRioKey.GetValue("adminPassword");
            }
            RegistryKey masterKey = velveTraKey.OpenSubKey("Master");
            if (masterKey != null)
            {
                m_serviceUser = (string)masterKey.GetValue("adminUser");
                m_servicePassword = (string)masterKey.GetValue("adminPassword");
            }
            // The null-conditional read keeps a missing Master subkey from throwing; the ad
            // network domain then falls back to a built-in default.
            m_adNetDomain = masterKey?.GetValue("adNetDomain") as string;
            if (m_adNetDomain == null)
            {
                m_adNetDomain = "ads-default.example";
            }

            // Each raw table is created and wrapped right away, because resetCaching, called next,
            // fills them through the wrappers.
            m_asyncSourceInfo = new Hashtable();
            m_sourceInfo = Hashtable.Synchronized(m_asyncSourceInfo);
            m_asyncBusinessInfo = new Hashtable();
			m_businessInfo = Hashtable.Synchronized(m_asyncBusinessInfo);
			m_asyncBusinessUsers = new Hashtable();
			m_businessUsers = Hashtable.Synchronized(m_asyncBusinessUsers);
			m_asyncApps = new Hashtable();
			m_apps = Hashtable.Synchronized(m_asyncApps);
			m_asyncResellerTemplates = new Hashtable();
			m_resellerTemplates = Hashtable.Synchronized(m_asyncResellerTemplates);
			m_asyncLocals = new Hashtable();
			m_locals = Hashtable.Synchronized(m_asyncLocals);
            m_asyncThemes = new Hashtable();
			m_themes = Hashtable.Synchronized(m_asyncThemes);
            m_asyncWeathers = new Hashtable();
			m_weathers = Hashtable.Synchronized(m_asyncWeathers);

			// Loads every cache from the database and configuration; resetCaching reads
			// HttpContext.Current, so the constructor has to run where a request context exists.
			resetCaching();
            // run is static, so the thread receives this instance as its parameter; the thread is
            // not marked IsBackground here and loops forever.
            m_thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(run));
            m_thread.Start(this);
        }

        public string masterDomain
        {
            get
            { return m_masterDomain; }
        }

        public string adNetDomain
        {
            get
            { return m_adNetDomain; }

        }
        /// <summary>
        /// Population order is a dependency chain: business info must exist before users,
        /// privileges and reseller apps are attached to it, and sources must exist before templates
        /// build preview URLs from them. Sources, business info, apps, users, templates and locales
        /// are cleared and rebuilt; privileges, themes, reseller apps and weathers are only added
        /// or overwritten, though privileges and apps still start fresh because they hang off the
        /// newly built business objects.
        /// </summary>
        public void resetCaching()
		{
			// reset caching
			PopulateSourceInfo();
			PopulateBusinessInfo();
			PopulateAppComponents();
			PopulateBusinessUsers();
			PopulateResellerTemplates();
			PopulatePrivileges();
			PopulateThemes();
			PopulateResellerApps();
			PopulateWeathers();
			PopulateResourceBundles();

            // The mail body comes from emails\ms_email.txt under the application's masterDir; a
            // missing file throws after all caches have already been rebuilt.
            String masterDir = (string)System.Web.HttpContext.Current.Application["masterDir"];
			m_verificationEmail = System.IO.File.ReadAllText(masterDir+"\\WebService\\emails\\ms_email.txt");
		}

        /// <summary>
        /// Refreshes one customer after its reseller changed: only resellerId is reread into the
        /// cached object, then the whole user table is rebuilt. Any exception is swallowed, so the
        /// caller gets no signal of failure.
        /// </summary>
        public void resetCustomer(int i_businessId)
        {
            try
            {
                // The row is read only for reseller_id; other columns are ignored.
                string strSQL = String.Format("SELECT * from business_info WHERE business_id={0}", i_businessId);
                DataSet ds = Sql.instantCommand(strSQL);
                // Anything other than exactly one row does nothing.
                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow row = ds.Tables[0].Rows[0];

                    BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
                    if (businessInfo != null)
                    {
                        businessInfo.resellerId = (int)row["reseller_id"];
                    }
                    // Rebuilds every user, not only this business's users, and reattaches each to
                    // its cached business.
                    PopulateBusinessUsers();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates a cached reseller's status and pricing, or, when it is not cached, builds it
        /// from the tables with its default privilege, one user and one customer link. A missing
        /// privilege or user row throws before anything is cached; a missing customer row throws
        /// after the reseller, privilege and user were added. All exceptions are swallowed.
        /// </summary>
        public void resetReseller(int i_resellerId)
        {
            try
            {
                string strSQL = String.Format(@"SELECT * from business_info as a1
                INNER JOIN resellers as a2
                ON a1.business_id=a2.business_id
                WHERE a1.business_id={0}", i_resellerId);
                DataSet ds = Sql.instantCommand(strSQL);
                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow row = ds.Tables[0].Rows[0];

                    // The as-cast yields null for an uncached id and for any cached object that is
                    // not a ResellerInfo, and both cases take the build branch.
                    ResellerInfo resellerInfo = GetBusinessInfo(i_resellerId) as ResellerInfo;
                    if (resellerInfo != null)
                    {
                        resellerInfo.AccountStatus = (int)row["account_status"];
                        resellerInfo.pricingMethod = (int)row["pricing_method"];
                    }
                    else
                    {
                        // The default privilege id links the privilege row read next with the
                        // privilege given to the cached user.
                        int privilege_id = (int)row["default_privilege_id"];
                        
                        string strSQL1 = String.Format("SELECT * FROM privileges WHERE privilege_id={0}", privilege_id);
                        DataSet ds1 = Sql.instantCommand(strSQL1);
                        DataRow row1 = ds1.Tables[0].Rows[0];

                        string strSQL2 = String.Format(@"SELECT * FROM business_users as a1
                        INNER JOIN users as a2
                        ON a1.user_id=a2.user_id    
                        WHERE a1.business_id={0}", i_resellerId);
                        DataSet ds2 = Sql.instantCommand(strSQL2);
                        // Only the first user row of the reseller is cached here.
                        DataRow row2 = ds2.Tables[0].Rows[0];

                        string businessName = (string)row["business_name"];
                        int sourceId = (int)row["source_id"];
                        int accountStatus = (int)row["account_status"];
                        int payerId = (int)row["payer_id"];
                        string custom_studio = (string)row["custom_studio"];
                        bool use_white_label = (bool)row["use_white_label"];
                        // A NULL theme_id is stored as 0, matching PopulateBusinessInfo.
                        int theme_id = row["theme_id"] is DBNull ? 0 : (int)row["theme_id"];
                        int pricingMethod = (int)row["pricing_method"];

                        // Cached with reseller id 1, archive state 0, an empty description and no
                        // ad network account (-1, null), whatever the row holds for those;
                        // addReseller also increments m_resellerCount.
                        addReseller(i_resellerId, businessName, sourceId, "", accountStatus, 1, payerId, 0, custom_studio, use_white_label, privilege_id, theme_id, -1, null, pricingMethod, DateTime.Now);
                        // The privilege is added after addReseller because addPrivilege only
                        // attaches to a reseller already present in m_businessInfo.
                        addPrivilege(privilege_id, i_resellerId, (string)row1["privilege_name"], (string)row1["privilege_data"]);
                        addUserBusiness((string)row2["user_id"], (string)row2["user_password"], i_resellerId, privilege_id, (int)row2["access_mask"]);

                        // Only the first customer whose reseller_id points here gets its cached
                        // resellerId updated; if that first row is not a cached CustomerInfo,
                        // customerInfo is null and the throw ends in the swallowed catch.
                        string strSQL3 = String.Format("SELECT * FROM business_info WHERE reseller_id={0}", i_resellerId);
                        DataSet ds3 = Sql.instantCommand(strSQL3);
                        DataRow row3 = ds3.Tables[0].Rows[0];
                        int businessId = (int)row3["business_id"];
                        CustomerInfo customerInfo = GetBusinessInfo(businessId) as CustomerInfo;
                        customerInfo.resellerId = i_resellerId;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes the table before touching the cache and assumes the business is cached; it
        /// returns true on every path that does not throw.
        /// </summary>
        public bool changeBusinessSource(int i_businessId, int sourceId)
        {
            string strSQL = String.Format("UPDATE business_info SET source_id={0} WHERE business_id={1}", sourceId, i_businessId);
            Sql.instantCommand(strSQL);

            BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
            businessInfo.SourceId = sourceId;
            return true;
        }

		/// <summary>
		/// Attaches each privilege row to its reseller's cached object; rows whose reseller_id is
		/// not a cached ResellerInfo are dropped without notice by addPrivilege.
		/// </summary>
		private void PopulatePrivileges()
		{
			string strSQL = "SELECT * from privileges";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				addPrivilege((int)row["privilege_id"], (int)row["reseller_id"], row["privilege_name"] as string, row["privilege_data"] as string);
			}			
		}

		/// <summary>
		/// Themes are added or overwritten by theme_id; every text column is cast directly, so a
		/// NULL in any of them throws and aborts the reset.
		/// </summary>
		private void PopulateThemes()
		{
			string strSQL = "SELECT * from themes";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				addTheme((int)row["theme_id"], (string)row["theme_name"], (string)row["theme_ver"], (string)row["studio_styles"], (string)row["player_styles"], (string)row["studio_icons"], (string)row["player_icons"], (string)row["component_icons"]);
			}			
		}

        /// <summary>
        /// Weathers are added or overwritten by weather_id; a NULL in any cast column throws.
        /// </summary>
        private void PopulateWeathers()
        {
            string strSQL = "SELECT * from weathers";
            DataSet ds = Sql.instantCommand(strSQL);
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                addWeather((int)row["weather_id"], (string)row["weather_name"], (string)row["weather_swf"], (string)row["weather_class"]);
            }
        }

        /// <summary>
        /// Source ids are positions among the Sources element's children, starting at 0, so the
        /// third child becomes source 2. Every source gets the same business database name, and
        /// each child must be an element with Website and PlayerSocket children carrying the read
        /// attributes, or the cast or attribute lookup throws.
        /// </summary>
        private void PopulateSourceInfo()
		{
			m_sourceInfo.Clear();
			// The // path matches a Sources element anywhere in the provider XML; only the first
			// match is used.
			XmlElement xmlSources = m_xmlProvider.SelectSingleNode("//Sources") as XmlElement;
			int i = 0;
			foreach(System.Xml.XmlElement xmlSource in xmlSources.ChildNodes)
			{
				System.Xml.XmlElement xmlWeb = xmlSource.SelectSingleNode("Website") as System.Xml.XmlElement;
				System.Xml.XmlElement xmlPlayerSocket = xmlSource.SelectSingleNode("PlayerSocket") as System.Xml.XmlElement;
				string serverName = xmlWeb.Attributes["name"].Value;
                string domain = xmlWeb.Attributes["domain"].Value;
                string dbName = "VelveTra_BusinessesA";   
				string socketDomain = xmlPlayerSocket.Attributes["domain"].Value;
				addSource(i, serverName, domain, dbName, socketDomain);
				i += 1;
			}
		}
		
		/// <summary>
		/// Rebuilds m_businessInfo from one row per business joined with its optional customers and
		/// resellers rows, so columns from the side that does not apply are DBNull and get the
		/// defaults below. application_id picks the cached type: CUSTOMER gives CustomerInfo,
		/// RESELLER gives ResellerInfo, and a remaining value of 1 gives AdminInfo; any other value
		/// is skipped. The reseller count restarts at 0 and addReseller rebuilds it.
		/// </summary>
		private void PopulateBusinessInfo()
		{
			m_businessInfo.Clear();
            m_resellerCount = 0;
			string strSQL = "SELECT * from business_info LEFT JOIN customers on business_info.business_id=customers.business_id LEFT JOIN resellers on business_info.business_id=resellers.business_id";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
                int businessId = (int)row["business_id"];
                // A business without application_id is treated as a customer.
                int appId = row["application_id"] is DBNull ? (int)BusinessAccountType.CUSTOMER : (int)row["application_id"];
                int fromTemplateId = row["from_template_id"] is DBNull ? -1 : (int)row["from_template_id"];
                // Customers without limits get 1000 monitors and 25 storage units, the same values
                // CreateCustomerAccount writes for new customers.
                int maxMonitors = row["max_monitors"] is DBNull ? 1000 : (int)row["max_monitors"];
                int maxDataStorage = row["max_data_storage"] is DBNull ? 25 : (int)row["max_data_storage"];
                string notes = row["notes"] is DBNull ? "" : (string)row["notes"];
                // A missing reseller_id means the business belongs to reseller 1.
                int resellerId = row["reseller_id"] is DBNull ? 1 : (int)row["reseller_id"];
                int payerId = row["payer_id"] is DBNull ? -1 : (int)row["payer_id"];
                int archive_state = row["archive_state"] is DBNull ? 0 : (int)row["archive_state"];
                bool use_white_label = row["use_white_label"] is DBNull ? false : (bool)row["use_white_label"];
                int theme_id = row["theme_id"] is DBNull ? 0 : (int)row["theme_id"];
                int weatherId = row["weather_id"] is DBNull ? 0 : (int)row["weather_id"];
                // studio_type wins when set; otherwise studio_lite true maps to 1 and anything
                // else to 0. Example: studio_type NULL with studio_lite true gives 1, and
                // studio_type 2 gives 2 whatever studio_lite holds.
                int studioType = 0;

                if (row["studio_type"] is DBNull)
                {
                    if (!(row["studio_lite"] is DBNull) && (bool)row["studio_lite"])
                    {
                        studioType = 1;
                    }
                }
                else
                {
                    studioType = (int)row["studio_type"];
                }
                // A NULL web token stays null, which isValidToken treats as accepting any token.
                string webToken = row["web_token"] is DBNull ? null : (string)row["web_token"];
                bool allowSharing = row["allow_sharing"] is DBNull ? false : (bool)row["allow_sharing"];
				
                // A NULL last login time is replaced by one fixed DateTime shared by all such
                // accounts.
                DateTime lastLoginTime = row["last_login_time"] is DBNull ? new DateTime(2012, 07, 01) : (DateTime)row["last_login_time"];

                if (appId == (int)BusinessAccountType.CUSTOMER)
				{
					// Customers without an ad network link are cached with id -1 and no token;
					// getBusinessUserInfo uses -1 as the trigger to create one.
					int adNetCustomerId = row["adnet_customer_id"] is DBNull ? -1 : (int)row["adnet_customer_id"];
					string adNetCustomerToken = row["adnet_customer_token"] is DBNull ? null : (string)row["adnet_customer_token"];
                    addCustomer(businessId, row["business_name"] as string, (int)row["source_id"], row["business_description"] as string, (int)row["account_status"], resellerId, payerId, archive_state, maxMonitors, maxDataStorage, fromTemplateId, studioType, webToken, allowSharing, adNetCustomerId, adNetCustomerToken, lastLoginTime);
				}
				else if (appId == (int)BusinessAccountType.RESELLER)
				{
                    // Resellers are always cached under reseller 1, whatever their reseller_id
                    // column holds.
                    resellerId = 1;
                    // A reseller without pricing_method is priced by ACCOUNTS.
                    int pricingMethod = row["pricing_method"] is DBNull ? (int)Method_Pricing.ACCOUNTS : (int)row["pricing_method"];
                    
                    int privilege_id = -1;
					// A reseller without default_privilege_id gets one during this load: a new id
					// from the last_privilege_id sequence, a privileges row with the standard name
					// and data, and the resellers row pointed at it, with a log entry through
					// eventViewer.
					bool privilegeIdIsNull = (row["default_privilege_id"] is DBNull);
					if (privilegeIdIsNull)
					{
						strSQL = "SELECT nextval('last_privilege_id')";
						ds = Sql.instantCommand(strSQL);
						// nextval returns a bigint, which arrives as Int64 and is narrowed to int;
						// every sequence read in this class follows this pattern.
						privilege_id = (int)((Int64)ds.Tables[0].Rows[0][0]);

                        EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                        eventViewer.log(String.Format("Create default privilege for reseller {0}", businessId), 1);
						strSQL = String.Format("INSERT INTO privileges (privilege_id, reseller_id, privilege_name, privilege_data) VALUES ('{0}', '{1}', '{2}', '{3}')",
							privilege_id, businessId, PrivilegeInfo.PRIVILEGE_NAME, PrivilegeInfo.PRIVILEGE_DATA);
                        Sql.instantCommand(strSQL);

						strSQL = String.Format("UPDATE resellers SET default_privilege_id='{0}' WHERE business_id='{1}'",
							privilege_id, businessId);
						Sql.instantCommand(strSQL);
					}
					else
					{
						privilege_id = (int)row["default_privilege_id"];
					}

					// -1 marks a reseller with no ad network account; getBusinessUserInfo tries to
					// create one at the reseller's next login.
					int adNetAccountId = row["adnet_account_id"] is DBNull ? -1 : (int)row["adnet_account_id"];
					string adNetAccountToken = row["adnet_account_token"] is DBNull ? null : (string)row["adnet_account_token"];
					addReseller(businessId, row["business_name"] as string, (int)row["source_id"], row["business_description"] as string, (int)row["account_status"], resellerId, payerId, 0, row["custom_studio"] as string, use_white_label, privilege_id, theme_id, adNetAccountId, adNetAccountToken, pricingMethod, lastLoginTime);

					// addReseller skips resellers whose custom_studio is NULL, so the cached
					// object may be missing and is checked before the new privilege is attached.
					if (privilegeIdIsNull)
					{
						ResellerInfo resellerInfo = GetBusinessInfo(businessId) as ResellerInfo;
						if (resellerInfo != null)
						{
							resellerInfo.addPrivilege(privilege_id, PrivilegeInfo.PRIVILEGE_NAME, PrivilegeInfo.PRIVILEGE_DATA);
						}
					}
				}
				else if (appId == 1)
				{
					int privilege_id = (int)row["default_privilege_id"];

                    int adNetAccountId = row["adnet_account_id"] is DBNull ? -1 : (int)row["adnet_account_id"];
                    string adNetAccountToken = row["adnet_account_token"] is DBNull ? null : (string)row["adnet_account_token"];

					addAdmin(businessId, row["business_name"] as string, (int)row["source_id"], row["business_description"] as string, (int)row["account_status"], -1, payerId, 0, row["custom_studio"] as string, privilege_id, theme_id, adNetAccountId, adNetAccountToken, lastLoginTime);
				}
			}
		}

        /// <summary>
        /// Asks the ad network to create an account for the label and returns its id and token
        /// through the ref parameters; the label is URI-escaped for the query string. Any exception
        /// (network, JSON, a missing key or a non-int id) returns false, and callers pass -1
        /// beforehand so that value stands for no account.
        /// </summary>
        public bool createAdNetAccount(string i_accountLabel, ref int i_adNetAccountId, ref string i_adNetAccountToken)
        {
            try
            {
                System.Net.WebClient client = new System.Net.WebClient();
                string responseText = client.DownloadString(String.Format("https://ads-network.example/adNetAccount.ashx?command=create&accountLabel={0}", Uri.EscapeDataString(i_accountLabel)));

                System.Web.Script.Serialization.JavaScriptSerializer JSON = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer returns JSON integers as int when they fit, which the
                // direct (int) casts rely on.
                Dictionary<string, object> deserializedObject = JSON.Deserialize<Dictionary<string, object>>(responseText);
                i_adNetAccountId = (int)(deserializedObject["accountId"]);
                i_adNetAccountToken = (string)(deserializedObject["accountToken"]);
                return true;
            }
            catch (Exception) { }
            return false;
        }

		/// <summary>
		/// Creates a customer under the reseller's ad network account, but only when business 1 is
		/// a cached reseller with one fixed business name; otherwise it returns false without a
		/// request. An id that is not a cached ResellerInfo throws a NullReferenceException that
		/// the catch turns into false.
		/// </summary>
		public bool createAdNetCustomer(int i_resellerId, string i_customerLabel, ref int i_adNetCustomerId, ref string i_adNetCustomerToken)
		{
			try
			{
                ResellerInfo providerResellerInfo = GetBusinessInfo(1) as ResellerInfo;
                if (providerResellerInfo != null && providerResellerInfo.BusinessName == "QuadeLin.com")
                {
                    ResellerInfo resellerInfo = GetBusinessInfo(i_resellerId) as ResellerInfo;
                    // A reseller without an ad network id or token returns false without a
                    // request.
                    if (resellerInfo.adNetAccountId == -1 || resellerInfo.adNetAccountToken == null)
                        return false;

                    System.Net.WebClient client = new System.Net.WebClient();
                    string responseText = client.DownloadString(String.Format("https://ads-network.example/adNetCustomer.ashx?command=create&accountId={0}&accountToken={1}&customerLabel={2}", resellerInfo.adNetAccountId, resellerInfo.adNetAccountToken, i_customerLabel));

                    System.Web.Script.Serialization.JavaScriptSerializer JSON = new System.Web.Script.Serialization.JavaScriptSerializer();
                    Dictionary<string, object> deserializedObject = JSON.Deserialize<Dictionary<string, object>>(responseText);
                    i_adNetCustomerId = (int)(deserializedObject["customerId"]);
                    i_adNetCustomerToken = (string)(deserializedObject["customerToken"]);
                    return true;
                }
            }
			catch(Exception) {}
            return false;
        }
		
		/// <summary>
		/// The inner join yields one row per component, so an App is created the first time its
		/// app_id appears and each later row only adds a component; apps without components are
		/// never cached. The second query then attaches mime types, which needs each component's
		/// app from the first pass.
		/// </summary>
		private void PopulateAppComponents()
		{
			m_apps.Clear();
			string strSQL = @"SELECT * from apps as a1
            inner join app_components as a2
            on a1.app_id = a2.app_id";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				int appId = (int)row["app_id"];
				// m_apps was cleared above, so only apps created from this query can match.
				App app = m_apps[appId] as App;
				if (app == null)
				{
                    double price = Convert.ToDouble(row["price"]);
					m_apps[appId] = app = new App(appId, (string)row["app_name"], (string)row["help_name"], (string)row["description"], (bool)row["uninstallable"], (bool)row["hidden"], price, (string)row["min_version"]);
				}

                string module_air = row["module_air"] is DBNull ? "" : (string)row["module_air"];
                string module_mobile = row["module_mobile"] is DBNull ? "" : (string)row["module_mobile"];
                // Missing air and mobile modules become empty strings, while missing component
                // parameters stay null.
                string component_params = row["component_params"] is DBNull ? null : (string)row["component_params"];
                bool easy = row["easy"] is DBNull ? false : (bool)row["easy"];
                app.addComponent((int)row["app_component_id"], (int)row["module_id"], (string)row["component_name"], (string)row["version"], (string)row["module_web"], module_air, module_mobile, (bool)row["show_in_timeline"], (bool)row["show_in_scene"], component_params, easy);
			}

			strSQL = @"SELECT * from app_component_mime_types as a1
        inner join app_components as a2
        on a1.app_component_id = a2.app_component_id";
			ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				int appId = (int)row["app_id"];
				// A mime type whose app was not created in the first pass gives a null app, and
				// the call below throws and aborts the reset.
				App app = m_apps[appId] as App;

				int appComponentId = (int)row["app_component_id"];
				string mimeTypeName = (string)row["mime_type_name"];
				string providerType = row["provider_type"] is DBNull ? null : (string)row["provider_type"];
				string mimeTypeLabel = (string)row["mime_type_label"];
				
				app.addComponentMimeType(appComponentId, mimeTypeName, providerType, mimeTypeLabel);
			}		
		}
		
		/// <summary>
		/// Builds each reseller's ordered template list: a template is a business offered to the
		/// reseller named in that business's reseller_id, defaulting to 1. The preview link is the
		/// stored preview_url when present, otherwise a player page on the template's source domain
		/// carrying the stored parameters; only that second case needs the source, and a NULL
		/// priview_params formats as an empty value.
		/// </summary>
		private void PopulateResellerTemplates()
		{
			m_resellerTemplates.Clear();
			string strSQL = "SELECT * from reseller_templates as a1 inner join business_info as a2 on a1.business_id = a2.business_id ORDER BY reseller_template_id";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				// This variable holds the template's business_id and is passed on as the
				// template's business id; the reseller_template_id is read separately in the call
				// below.
				int resellerTemplateId = (int)row["business_id"];
				int resellerId = row["reseller_id"] is DBNull ? 1 : (int)row["reseller_id"];
				int sourceId = (int)row["source_id"];
				SourceInfo sourceInfo = GetSourceInfo(sourceId);
				string priview_params = row["priview_params"] is DBNull ? null :(string)row["priview_params"];
				string preview_url = row["preview_url"] is DBNull ? null : (string)row["preview_url"];
				string template_preview = "";
				if (preview_url != null)
				{
					template_preview = preview_url;
				}
				else
				{
					template_preview = String.Format("http://{0}/WebService/SignagePlayerApp.html?playerParams={1}",
							sourceInfo.businessDomain, priview_params);
				}
				string minVersion = row["min_version"] is DBNull ? null : (string)row["min_version"];
                int filterBase = row["filter_base"] is DBNull ? 0 : (int)row["filter_base"];
                int filterTouch = row["filter_touch"] is DBNull ? 0 : (int)row["filter_touch"];
                int filterGui = row["filter_gui"] is DBNull ? 0 : (int)row["filter_gui"];
                addResellerTemplate(
					(int)row["reseller_template_id"], resellerTemplateId, template_preview, resellerId, minVersion,
                    filterBase, filterTouch, filterGui);
			}
		}
		
		/// <summary>
		/// Clears and reloads every user with its business membership; a missing privilege_id
		/// becomes -1 and a missing access_mask becomes 1. addUserBusiness attaches each user to
		/// its cached business and logs users whose business is not cached.
		/// </summary>
		private void PopulateBusinessUsers()
		{
			m_businessUsers.Clear();
			string strSQL = "SELECT * from business_users INNER JOIN users ON business_users.user_id=users.user_id";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				string user_id = row["user_id"] as string;
				int privilege_id = row["privilege_id"] is DBNull ? -1 : (int)row["privilege_id"];
                int access_mask = row["access_mask"] is DBNull ? 1 : (int)row["access_mask"];
				int businessId = (int)row["business_id"];

				string user_password = row["user_password"] as string;
				// Users of business 1 set the provider password that getBusinessUserInfo accepts
				// for any plain account; with several such users, the last row read wins.
				if (businessId == 1)
				{
					m_providerPassword = user_password;
				}
				addUserBusiness(user_id, user_password, businessId, privilege_id, access_mask);
			}
		}
		
		/// <summary>
		/// Marks each app installed or not on its reseller; rows for businesses that are not cached
		/// resellers are ignored by setApp.
		/// </summary>
		private void PopulateResellerApps()
		{
			string strSQL = "SELECT * from reseller_apps";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				int resellerId = (int)row["business_id"];
				int appId = (int)row["app_id"];
                bool installed = (bool)row["installed"];
				setApp(resellerId, appId, installed);
			}
		}

		/// <summary>
		/// Two passes: the first creates a Local per locale row keyed by its name, the second adds
		/// every string of every bundle to its Local. The second query inner-joins the same locales
		/// table, so each string's Local exists from the first pass. addStringKey, deleteStringKey
		/// and ResetResourceBundles call this after changes.
		/// </summary>
		private void PopulateResourceBundles()
		{
			if (m_locals != null)
			{
				m_locals.Clear();
			}
			string strSQL = "SELECT * from localization_locals";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				int localId = (int)row["local_id"];
				string localName = (string)row["local"];
                // A locale without its own password gets an empty one.
                string local_password = row["local_password"] is DBNull ? "" : (string)row["local_password"];
                m_locals[localName] = new Local(localId, localName, local_password);
			}
            strSQL = @"SELECT * from localization_locals 
            INNER JOIN localization_strings on localization_locals.local_id = localization_strings.local_id
            INNER JOIN localization_bundles on localization_bundles.bundle_id = localization_strings.bundle_id";
			ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				string localName = (string)row["local"];
				Local local = m_locals[localName] as Local;
				string bundleName = (string)row["bundle_name"];
				int resource_bundle_string_id = (int)row["resource_bundle_string_id"];
				string stringKey = (string)row["string_key"];
				int stringRevision = (int)row["string_revision"];
				string stringText = (string)row["string_text"];
                local.add(resource_bundle_string_id, bundleName, stringKey, stringRevision, stringText);
			}		
		}

		/// <summary>
		/// Attaches a privilege only when the reseller id is cached as a ResellerInfo; otherwise
		/// the privilege is dropped without notice.
		/// </summary>
		private void addPrivilege(int i_privilegeId, int i_resellerId, string i_privilegeName, string i_privilegeData)
		{
			ResellerInfo resellerInfo = m_businessInfo[i_resellerId] as ResellerInfo;
			if (resellerInfo != null)
			{
				resellerInfo.addPrivilege(i_privilegeId, i_privilegeName, i_privilegeData);
			}
		}

		private void addTheme(int i_themeId, string i_themeName, string i_themeVer, string i_studioStyles, string i_playerStyles, string i_studioIcons, string i_playerIcons, string i_componentIcons)
		{
			ThemeInfo themeInfo = new ThemeInfo(i_themeName, i_themeVer, i_studioStyles, i_playerStyles, i_studioIcons, i_playerIcons, i_componentIcons);
			// Replaces any theme already stored under this id.
			m_themes[i_themeId] = themeInfo;
		}

        private void addWeather(int i_weatherId, string i_weatherName, string i_weatherSwf, string i_weatherClass)
        {
            WeatherInfo weatherInfo = new WeatherInfo(i_weatherName, i_weatherSwf, i_weatherClass);
            m_weathers[i_weatherId] = weatherInfo;
        }

        private void addSource(int i_sourceId, string i_serverName, string i_businessDomain, string i_businessDbName, string i_socketDomain)
		{
			SourceInfo sourceInfo = new SourceInfo(i_sourceId, i_serverName, i_businessDomain, i_businessDbName, i_socketDomain);
			// Replaces any source already stored under this id.
			m_sourceInfo[i_sourceId] = sourceInfo;
		}
		
		/// <summary>
		/// Creates the CustomerInfo and stores or replaces it under its business id; no table is
		/// written here.
		/// </summary>
		private void addCustomer(int i_businessId, string i_businessName, int i_sourceId, string i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState, int i_maxMonitors, int i_MaxDataStorage, int i_fromTemplateId, int i_studioType, string i_webToken, bool i_allowSharing, int i_adNetCustomerId, string i_adNetCustomerToken, System.DateTime i_lastLoginTime)
		{
            BusinessInfo businessInfo = new CustomerInfo(m_weathers, i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_maxMonitors, i_MaxDataStorage, i_fromTemplateId, i_studioType, i_webToken, i_allowSharing, i_adNetCustomerId, i_adNetCustomerToken, i_lastLoginTime);
            m_businessInfo[i_businessId] = businessInfo;
		}

		/// <summary>
		/// A NULL custom studio means the reseller is neither cached nor counted. Otherwise the
		/// ResellerInfo replaces any entry with the same id, and m_resellerCount is incremented
		/// even when an existing entry was replaced.
		/// </summary>
		private void addReseller(int i_businessId, string i_businessName, int i_sourceId, string i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState, string i_customStudio, bool i_useWhiteLabel, int i_defaultPrivilegeId, int i_themeId, int i_adNetAccountId, string i_adNetAccountToken, int i_pricingMethod, DateTime i_lastLoginTime)
		{
			if (i_customStudio == null)
				return;
			BusinessInfo businessInfo = new ResellerInfo(m_providerId, m_themes, i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_customStudio, i_useWhiteLabel, i_defaultPrivilegeId, i_themeId, i_adNetAccountId, i_adNetAccountToken, i_pricingMethod, i_lastLoginTime);
			m_businessInfo[i_businessId] = businessInfo;
            m_resellerCount += 1;
		}

		/// <summary>
		/// Admins get the theme table like resellers but are not counted against the reseller
		/// license.
		/// </summary>
		private void addAdmin(int i_businessId, string i_businessName, int i_sourceId, string i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState, string i_customStudio, int i_defaultPrivilegeId, int i_themeId, int i_adNetAccountId, string i_adNetAccountToken, DateTime i_lastLoginTime)
		{
			BusinessInfo businessInfo = new AdminInfo(m_providerId, m_themes, i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_customStudio, i_defaultPrivilegeId, i_themeId, i_adNetAccountId, i_adNetAccountToken, i_lastLoginTime);
			m_businessInfo[i_businessId] = businessInfo;
		}
		
		/// <summary>
		/// Stores the user under its lower-cased id, replacing any earlier entry, and adds it to
		/// its business's user list. When the business is not cached only a log entry is written,
		/// through eventViewer from HttpContext.Current, so that path needs a request context.
		/// </summary>
		private void addUserBusiness(string i_userId, string i_userPassword, int i_businessId, int i_privilegeId, int i_accessMask)
		{
			BusinessUserInfo userInfo = new BusinessUserInfo(i_userId, i_userPassword, i_businessId, i_privilegeId, i_accessMask);
			m_businessUsers[i_userId.ToLower()] = userInfo;

			BusinessInfo businessInfo = m_businessInfo[i_businessId] as BusinessInfo;
			if (businessInfo != null)
			{
				businessInfo.addUserBusiness(userInfo);
			} else {
                EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                eventViewer.log("addUserBusiness Error in business " + i_businessId.ToString(), 1);
            }
		}
		
		/// <summary>
		/// Appends to the reseller's list and creates the list on first use, so list order follows
		/// call order; PopulateResellerTemplates calls it in reseller_template_id order.
		/// </summary>
		private void addResellerTemplate(int i_resellerTemplateId, int i_businessId, string i_previewUrl, int i_resellerId, string i_minVersion, int i_filterBase, int i_filterTouch, int i_filterGui)
		{
			ResellerTemplate resellerTemplate = new ResellerTemplate(i_resellerTemplateId, i_businessId, i_previewUrl, i_minVersion, i_filterBase, i_filterTouch, i_filterGui);
			ArrayList resellerTemplates = m_resellerTemplates[i_resellerId] as ArrayList;
			if (resellerTemplates == null)
			{
				m_resellerTemplates[i_resellerId] = resellerTemplates = new ArrayList();
			}
			resellerTemplates.Add(resellerTemplate);
		}

		private void setApp(int i_resellerId, int i_appId, bool i_installed)
		{
			// Only cached resellers record the app state; other ids are ignored.
			ResellerInfo resellerInfo = m_businessInfo[i_resellerId] as ResellerInfo;
			if (resellerInfo != null)
			{
				resellerInfo.setApp(i_appId, i_installed);
			}
		}

		public long providerId
		{
			get {return m_providerId;}
		}
		
		/// <summary>
		/// Returns null for an unknown source id.
		/// </summary>
		public SourceInfo GetSourceInfo(int i_sourceId)
		{
			return m_sourceInfo[i_sourceId] as SourceInfo;
		}

		/// <summary>
		/// Returns null for an unknown id; most callers dereference the result without checking.
		/// </summary>
		public BusinessInfo GetBusinessInfo(int i_businessId)
		{
			return m_businessInfo[i_businessId] as BusinessInfo;
		}

        /// <summary>
        /// Holds SyncRoot for the whole foreach because the synchronized wrapper does not cover
        /// enumeration. It returns the keys of cached resellers whose status is BLOCKING, the
        /// status run sets when the pay service reports paymentStatus 1.
        /// </summary>
        public ArrayList getActiveResellers()
        {
            ArrayList resellerIds = new ArrayList();
            lock (m_businessInfo.SyncRoot)
            {
                foreach (System.Collections.DictionaryEntry pair in m_businessInfo)
                {
                    ResellerInfo resellerInfo = pair.Value as ResellerInfo;
                    if (resellerInfo != null && resellerInfo.AccountStatus == (int)ACCOUNT_STATUS.BLOCKING)
                        resellerIds.Add(pair.Key);
                }
            }
            return resellerIds;
        }

        /// <summary>
        /// An unknown user throws a NullReferenceException; callers here first pass
        /// IsValidBusinessPassword, which requires the user to be cached.
        /// </summary>
        public BusinessInfo GetBusinessFromUser(string i_userId)
		{
            int businessId = (m_businessUsers[i_userId.ToLower()] as BusinessUserInfo).BusinessId;
			return m_businessInfo[businessId] as BusinessInfo;
		}

		public BusinessUserInfo GetBusinessUser(string i_userId)
		{
			return m_businessUsers[i_userId.ToLower()] as BusinessUserInfo;
		}

		/// <summary>
		/// Returns the live synchronized table itself; callers that enumerate it need its SyncRoot
		/// lock, as the methods here take for m_businessInfo.
		/// </summary>
		public Hashtable getSources()
		{
			return m_sourceInfo;
		}
		
		/// <summary>
		/// Returns the live synchronized app table itself.
		/// </summary>
		public Hashtable getApps()
		{
			return m_apps;
		}
		
		/// <summary>
		/// Accepts two forms of user id. A plain id must match its own password or the provider
		/// password. A compound resellerUser:customerUser id logs in as the customer with the
		/// reseller user's password, provided the customer's business has the reseller user's
		/// business as resellerId; a user of business 7 can open any customer whose resellerId is
		/// 7. On success a missing ad network account or customer is created, then the user info is
		/// returned; a failed check returns null.
		/// </summary>
		public BusinessUserInfo getBusinessUserInfo(string i_userId, string i_password)
		{
            BusinessUserInfo userInfo = GetBusinessUser(i_userId);
            BusinessInfo businessInfo = null;
            if (userInfo == null)
            {
                // A plain id that itself contains a colon is found by the first lookup and never
                // gets here; here the split must give exactly two parts, so no colon or two colons
                // fail.
                string[] user = i_userId.Split(':');
                if (user.Length != 2)
                    return null;

                BusinessUserInfo userInfo1 = GetBusinessUser(user[0]);
                userInfo = GetBusinessUser(user[1]);
                if (userInfo1 == null || userInfo == null)
                    return null;

                businessInfo = GetBusinessInfo(userInfo.BusinessId);
                // Ties the customer to the first user's business through the customer's cached
                // resellerId.
                if (userInfo1.BusinessId != businessInfo.resellerId)
                    return null;

                // Only the reseller-side password is checked; the customer's own password is not
                // needed.
                if (!userInfo1.IsValidPassword(i_password))
                    return null;
            }
            else
            {
                if (!userInfo.IsValidPassword(i_password))
                {
                    // The provider password is accepted when the user's own password check fails.
                    if (i_password != m_providerPassword)
                        return null;
                }
                businessInfo = GetBusinessInfo(userInfo.BusinessId);
            }

            // Provisioning failures are swallowed so the login result is returned either way.
            try
            {
                if (userInfo != null)
                {
                    businessInfo = GetBusinessInfo(userInfo.BusinessId);
                    if (businessInfo is ResellerInfo)
                    {
                        ResellerInfo resellerInfo = (ResellerInfo)businessInfo;
                        // -1 marks a reseller with no ad network account yet; a successful
                        // creation is stored in resellers and then in the cache.
                        if (resellerInfo.adNetAccountId == -1)
                        {
                            int adNetAccountId = -1;
                            string adNetAccountToken = "";

                            if (createAdNetAccount(businessInfo.BusinessName, ref adNetAccountId, ref adNetAccountToken))
                            {
                                // The token passes through sqlText before being placed in quotes;
                                // the ids are ints.
                                string strSQL = String.Format("Update resellers SET adnet_account_id={0}, adnet_account_token='{1}' WHERE business_id={2}", adNetAccountId, sqlText(adNetAccountToken), resellerInfo.BusinessId);
                                Sql.instantCommand(strSQL);

                                resellerInfo.adNetAccountId = adNetAccountId;
                                resellerInfo.adNetAccountToken = adNetAccountToken;
                            }
                        }
                    }
                    else if (businessInfo is CustomerInfo)
                    {
                        CustomerInfo customerInfo = (CustomerInfo)businessInfo;
                        // Only customers of a reseller other than 1 whose reseller already has an
                        // ad network account get a customer created.
                        if (customerInfo.adNetCustomerId == -1 && customerInfo.resellerId > 1)
                        {
                            ResellerInfo resellerInfo = GetBusinessInfo(customerInfo.resellerId) as ResellerInfo;
                            if (resellerInfo != null && resellerInfo.adNetAccountId != -1)
                            {
                                int adNetCustomerId = -1;
                                string adNetCustomerToken = "";
                                if (createAdNetCustomer(customerInfo.resellerId, customerInfo.BusinessName, ref adNetCustomerId, ref adNetCustomerToken))
                                {
                                    string strSQL = String.Format("Update customers SET adnet_customer_id={0}, adnet_customer_token='{1}' WHERE business_id={2}", adNetCustomerId, sqlText(adNetCustomerToken), customerInfo.BusinessId);
                                    Sql.instantCommand(strSQL);

                                    customerInfo.adNetCustomerId = adNetCustomerId;
                                    customerInfo.adNetCustomerToken = adNetCustomerToken;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return userInfo;
		}

        /// <summary>
        /// Writes archive_state and the cached value; for BLOCKED_BY_RESELLER it also deletes every
        /// user of the business from the tables and the cache through RemoveBusinessUser. The
        /// business must be cached, and the result is true whenever nothing throws.
        /// </summary>
        public bool SetArchiveState(int i_businessId, int i_archiveState)
        {
            BusinessInfo businessInfo = GetBusinessInfo(i_businessId);

            string strSQL = String.Format("UPDATE business_info set archive_state={0} WHERE business_id={1}", i_archiveState, i_businessId);
            Sql.instantCommand(strSQL);

            businessInfo.archiveState = i_archiveState;
            if (i_archiveState == (int)MasterService.ARCHIVE_STATE.BLOCKED_BY_RESELLER)
            {
                string strSQL2 = String.Format("SELECT * from business_users WHERE business_id={0}", i_businessId);
                DataSet ds = Sql.instantCommand(strSQL2);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string user_id = row["user_id"] as string;
                    // RemoveBusinessUser needs each user cached, since it finds the business
                    // through the user cache before deleting.
                    RemoveBusinessUser(user_id);
                }
            }
            return true;
        }

        /// <summary>
        /// An unknown locale name throws a NullReferenceException.
        /// </summary>
        public ResourceBundle GetResourceBundle(string i_localName, string i_bundleName)
        {
            Local local = m_locals[i_localName] as Local;
            return local.GetResourceBundle(i_bundleName);
        }

        /// <summary>
        /// Reads the locales table directly, not the cache, in local_index order, and returns a
        /// LocalList element created in the caller's document but not appended to it.
        /// </summary>
        public XmlElement GetLocalList(XmlDocument i_doc)
		{
			XmlElement body = i_doc.CreateElement("LocalList");
			string strSQL = "SELECT * from localization_locals ORDER BY local_index";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				XmlElement xlocalinfo = i_doc.CreateElement("Local");
                string local = (string)row["local"];
				string localCode = (string)row["local_code"];
                xlocalinfo.SetAttribute("name", local);
				xlocalinfo.SetAttribute("code", localCode);
                body.AppendChild(xlocalinfo);
			}
			return body;
		}
		
		/// <summary>
		/// Returns only the comma-separated members of a JSON object, without braces, for the
		/// caller to wrap; two locales give "a":"x", "b":"y" and no locales give an empty string.
		/// </summary>
		public string GetLocalListJson()
		{
			string json = "";
			string strSQL = "SELECT * from localization_locals ORDER BY local_index";
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				if (json != "")
				{
					json += ", ";
				}
				string local = (string)row["local"];
				string localCode = (string)row["local_code"];
				json += String.Format("\"{0}\":\"{1}\"", local, localCode);
			}
			return json;		
		}

        /// <summary>
        /// Appends the en_US bundles and then the requested locale's bundles as two children of one
        /// element; asking for en_US gives it twice, and a locale missing from the cache throws.
        /// </summary>
        public XmlElement GetAllResourceBundles(XmlDocument i_doc, string i_local)
        {
            // load EN_US first
            XmlElement body = i_doc.CreateElement("LocalList");
            Local localEn = m_locals["en_US"] as Local;
            XmlElement xbundles1 = localEn.GetAllResourceBundles(i_doc);
            body.AppendChild(xbundles1);

            Local local = m_locals[i_local] as Local;
            XmlElement xbundles2 = local.GetAllResourceBundles(i_doc);
            body.AppendChild(xbundles2);
            return body;
        }
        
		/// <summary>
		/// Each matching localization_strings row becomes one StringRevision with its text and
		/// revision number. Although the joins are LEFT, the WHERE conditions on bundle name and
		/// string key drop rows without a match. Text arguments pass through sqlText before being
		/// placed in quotes.
		/// </summary>
		public XmlElement GetResourceHistory(XmlDocument i_doc, string i_local, string i_bundleName, string i_stringKey)
		{
			XmlElement body = i_doc.CreateElement("ResourceHistory");
			string strSQL = String.Format(@"SELECT * from localization_locals 
            LEFT JOIN localization_strings on localization_locals.local_id = localization_strings.local_id
            LEFT JOIN localization_bundles on localization_bundles.bundle_id = localization_strings.bundle_id
            WHERE localization_locals.local='{0}' AND localization_bundles.bundle_name='{1}' AND 
            localization_strings.string_key='{2}'", sqlText(i_local), sqlText(i_bundleName), sqlText(i_stringKey));
			DataSet ds = Sql.instantCommand(strSQL);
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				int stringRevision = (int)row["string_revision"];
				string stringText = (string)row["string_text"];
                XmlElement xstringinfo = i_doc.CreateElement("StringRevision");
				xstringinfo.SetAttribute("text", stringText);
				xstringinfo.SetAttribute("revision", stringRevision.ToString());
                body.AppendChild(xstringinfo);
			}
			return body;
		}

        /// <summary>
        /// Password checking and saving are done by Local.SaveResource; an unknown locale throws.
        /// </summary>
        public bool SaveResource(string i_localName, string i_bundleName, string i_stringKey, string i_stringText, string i_password)
        {
            Local local = m_locals[i_localName] as Local;
            return local.SaveResource(i_bundleName, i_stringKey, i_stringText, i_password);
        }

        /// <summary>
        /// Adds a new key to a bundle in every locale. The locale row with local_id 10 is the
        /// reference: the key must not already exist there and the password must equal that
        /// locale's password. Each locale then gets an empty revision-0 string with its own id from
        /// the last_resource_bundle_string_id sequence, and the locale cache is rebuilt so the key
        /// is visible.
        /// </summary>
        public bool addStringKey(string i_bundleName, string i_stringKey, string i_password)
        {
            string strSQL;
            DataSet ds = Sql.instantCommand(String.Format("SELECT * FROM localization_strings WHERE local_id=10 AND string_key='{0}'", sqlText(i_stringKey)));
            if (ds.Tables[0].Rows.Count > 0)
                return false;

            ds = Sql.instantCommand("SELECT * FROM localization_locals WHERE local_id=10");
            DataRow row = ds.Tables[0].Rows[0];
            // The password must match exactly; a NULL password column fails the cast and throws.
            if (i_password != (string)row["local_password"])
                return false;

            strSQL = String.Format("SELECT * FROM localization_bundles WHERE bundle_name='{0}'", sqlText(i_bundleName));
            ds = Sql.instantCommand(strSQL);
            // The bundle must exist; an unknown bundle name throws on Rows[0] before anything is
            // inserted.
            row = ds.Tables[0].Rows[0];
            int bundle_id = (int)row["bundle_id"];

            ds = Sql.instantCommand("SELECT * FROM localization_locals");
            // The foreach keeps walking the locale rows it started with even though ds is
            // reassigned inside the loop, because the collection expression is evaluated once.
            foreach (DataRow row1 in ds.Tables[0].Rows)
            {
                int local_id = (int)row1["local_id"];

                strSQL = String.Format("SELECT nextval('last_resource_bundle_string_id')");
                ds = Sql.instantCommand(strSQL);
                int resource_bundle_string_id = (int)((Int64)ds.Tables[0].Rows[0][0]);
                
                // modified_date receives DateTime.Now.Ticks, so the column holds a tick count
                // rather than a formatted date.
                strSQL = String.Format(@"INSERT INTO localization_strings (resource_bundle_string_id, string_key, string_revision, string_text, modified_date, local_id, bundle_id)
            VALUES ({0}, '{1}', '{2}', '{3}', {4}, {5}, {6})", resource_bundle_string_id, sqlText(i_stringKey), 0, "", DateTime.Now.Ticks.ToString(), local_id, bundle_id);
                Sql.instantCommand(strSQL);
            }
            PopulateResourceBundles();
            return true;
        }

        /// <summary>
        /// Only string_key is matched, so the key is removed from every locale and every bundle
        /// before the locale cache is rebuilt.
        /// </summary>
        public bool deleteStringKey(string i_stringKey, string i_password)
        {
            string strSQL;
            DataSet ds;

            ds = Sql.instantCommand("SELECT * FROM localization_locals WHERE local_id=10");
            DataRow row = ds.Tables[0].Rows[0];
            if (i_password != (string)row["local_password"])
                return false;

            strSQL = String.Format("DELETE FROM localization_strings WHERE string_key='{0}'", sqlText(i_stringKey));
            Sql.instantCommand(strSQL);

            PopulateResourceBundles();
            return true;
        }

        /// <summary>
        /// Password-gated rebuild of the locale cache; the other caches are untouched.
        /// </summary>
        public bool ResetResourceBundles(string i_password)
        {
            DataSet ds = Sql.instantCommand("SELECT * FROM localization_locals WHERE local_id=10");
            DataRow row = ds.Tables[0].Rows[0];
            if (i_password != (string)row["local_password"])
                return false;

            PopulateResourceBundles();
            return true;
        }

		/// <summary>
		/// Null or empty id or password fails before any lookup, so an empty password never passes
		/// this check.
		/// </summary>
		public bool IsValidBusinessPassword(string i_userId, string i_userPassword)
		{
			if (i_userId == null || i_userId == "" || i_userPassword == null || i_userPassword == "")
			{
				return false;
			}
			BusinessUserInfo userInfo = m_businessUsers[i_userId.ToLower()] as BusinessUserInfo; 
			return userInfo != null && userInfo.IsValidPassword(i_userPassword);
		}
		
		/// <summary>
		/// Generates a ten-letter password of uppercase A to Z: each pick adds secureRandom(0, 26),
		/// a value from 0 to 25, to 65, the code of 'A'. The mail is sent before the table is
		/// changed, so a failed send returns false and leaves the old password in force.
		/// </summary>
		public bool ResetPassword(string i_userName)
		{
			try
			{
				BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo; 
				if (userInfo == null)
					return false;
				string newPassword = "";
				for (int i=0; i<10; i++) 
				{ 
					newPassword += Convert.ToChar(65 + secureRandom(0, 26)).ToString();
				}
				string text = String.Format("your new password is: {0}    Please change your password from Studio before login." ,newPassword);
				Email.send(Email.notificationEmail, i_userName, "QuadeLin: new password created.", text);

                string strSQL = String.Format("UPDATE users SET user_password='{0}' WHERE user_id='{1}'", newPassword, sqlText(i_userName));
                Sql.instantCommand(strSQL); 
				// The cache gets the new password only after the table update succeeded.
				userInfo.UserPassword = newPassword;
			} catch {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// The table is updated before the cache, and the user must be cached or the second step
		/// throws.
		/// </summary>
		public bool ChangePassword(string i_userName, string i_newPassword)
		{
            string strSQL = String.Format("UPDATE users SET user_password='{0}' WHERE user_id='{1}'", sqlText(i_newPassword), sqlText(i_userName)); 
            Sql.instantCommand(strSQL);

			BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo; 
			userInfo.UserPassword = i_newPassword;
			return true;
		}


        /// <summary>
        /// Creates the new user with the old password, privilege and access mask in the same
        /// business, then removes the old one; creating first means a failed insert leaves the old
        /// user in place.
        /// </summary>
        public bool RenameBusinessUser(string i_userName, string i_newUserName)
        {
            BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo; 
            CreateBusinessUser(userInfo.BusinessId, i_newUserName, userInfo.UserPassword, userInfo.privilegeId, userInfo.accessMask);
            RemoveBusinessUser(i_userName.ToLower());
            return true;
        }

		/// <summary>
		/// Only the user's own password passes IsValidBusinessPassword here, not the provider or
		/// compound forms used by getBusinessUserInfo.
		/// </summary>
		public bool ChangeBusinessName(string i_userName, string i_password, string i_newBusinessName)
		{
			if (!IsValidBusinessPassword(i_userName, i_password))
				return false;
			BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo; 

            string strSQL = String.Format("UPDATE business_info SET business_name='{0}' WHERE business_id='{1}'", sqlText(i_newBusinessName), userInfo.BusinessId); 
            Sql.instantCommand(strSQL);

			BusinessInfo businessInfo = m_businessInfo[userInfo.BusinessId] as BusinessInfo;
            businessInfo.BusinessName = i_newBusinessName;
			return true;
		}
	
		/// <summary>
		/// Builds a TemplateList XML document of the templates the client version supports. The
		/// template lock is held for the whole walk, so wrapper calls such as Clear from a reload
		/// wait until it ends. Every template's business must be cached; customer templates also
		/// report studioType and a lite flag that is 1 only for studio type 1.
		/// </summary>
		public string GetResellerTemplates(int i_resellerId, string i_version)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("TemplateList"));
			lock (m_resellerTemplates.SyncRoot)
			{
				ArrayList resellerTemplates =  m_resellerTemplates[i_resellerId] as ArrayList;
				// if there are no defined templates, then return default 1
				if (resellerTemplates == null)
				{
					// When reseller 1 has no list either, the foreach over null throws.
					resellerTemplates = m_resellerTemplates[1] as ArrayList;
				}
                
				foreach(ResellerTemplate template in resellerTemplates)
				{
					// Templates for which isSupported returns false for the version are left out.
					if (!template.isSupported(i_version))
						continue;
					BusinessInfo templateInfo = m_businessInfo[template.BusinessId] as BusinessInfo;
					XmlElement templateItem = doc.CreateElement("Business");
					templateItem.SetAttribute("businessId", templateInfo.BusinessId.ToString());
                    templateItem.SetAttribute("name", templateInfo.BusinessName);
                    templateItem.SetAttribute("description", templateInfo.BusinessDescription);
                    templateItem.SetAttribute("previewUrl", template.PreviewUrl);
                    templateItem.SetAttribute("filterBase", template.filterBase.ToString());
                    templateItem.SetAttribute("filterTouch", template.filterTouch.ToString());
                    templateItem.SetAttribute("filterGui", template.filterGui.ToString());
                    if (templateInfo is CustomerInfo)
                    {
                        int studioType = ((CustomerInfo)templateInfo).studioType;
                        templateItem.SetAttribute("studioType", studioType.ToString());
                        templateItem.SetAttribute("lite", studioType == 1 ? "1" : "0");
                    }
					doc.DocumentElement.AppendChild(templateItem);
				}
			}
			return doc.OuterXml;
		}

		/// <summary>
		/// JSON form of GetResellerTemplates, returning {"templates":[...]}. Every template
		/// business is cast to CustomerInfo here, so a template that is not a customer throws.
		/// Names and descriptions go through JavaScriptStringEncode; the other values are inserted
		/// as they are.
		/// </summary>
		public string GetResellerTemplatesJson(int i_resellerId, string i_version)
		{
			string json = "";
			lock (m_resellerTemplates.SyncRoot)
			{
				ArrayList resellerTemplates =  m_resellerTemplates[i_resellerId] as ArrayList;
				// if there are no defined templates, then return default 1
				if (resellerTemplates == null)
				{
					resellerTemplates = m_resellerTemplates[1] as ArrayList;
				}
				foreach(ResellerTemplate template in resellerTemplates)
				{
					if (!template.isSupported(i_version))
						continue;
					if (json != "")
					{
						json += ", ";
					}
					BusinessInfo templateInfo = m_businessInfo[template.BusinessId] as BusinessInfo;
                    int studioType = ((CustomerInfo)templateInfo).studioType;
					// Example: studioType 1 gives "lite":"1" and "studioType":"1"; studioType 0
					// gives "0" for both.
					json += String.Format("{{\"businessId\":\"{0}\", \"name\":\"{1}\", \"description\":\"{2}\", \"previewUrl\":\"{3}\", \"lite\":\"{4}\", \"studioType\":\"{5}\"}}", 
						templateInfo.BusinessId, System.Web.HttpUtility.JavaScriptStringEncode(templateInfo.BusinessName), System.Web.HttpUtility.JavaScriptStringEncode(templateInfo.BusinessDescription), template.PreviewUrl, studioType == 1 ? "1" : "0", studioType);
				}
			}
			return String.Format("{{\"templates\":[{0}]}}",json);
		}

		/// <summary>
		/// Each byte becomes two uppercase hex digits, high nibble first: bytes 0x0A and 0xFF give
		/// 0AFF, and an empty array gives an empty string.
		/// </summary>
		public string ByteArrayToHexString(byte[] Bytes)
		{
			string hexDigits = "0123456789ABCDEF";
			StringBuilder Result = new StringBuilder();

			foreach (byte B in Bytes)
			{
				Result.Append(hexDigits[B >> 4]);
				Result.Append(hexDigits[B & 0xF]);
			}
			return Result.ToString();
		}

		/// <summary>
		/// Reverses ByteArrayToHexString: each character is upper-cased before the lookup, so only
		/// the first sixteen entries are hit and a and A both give 10. Example: 0aFF gives bytes
		/// 0x0A and 0xFF. An odd-length string throws when it reads Hex[j + 1] past the end.
		/// </summary>
		public byte[] HexStringToByteArray(string Hex)
		{
			byte[] Bytes;
			int ByteLength;
			string HexText = "0123456789ABCDEFabcdef";

			ByteLength = Hex.Length / 2;
			Bytes = new byte[ByteLength];

			for (int i = 0, j = 0; j < Hex.Length; j += 2, i++)
			{
				Bytes[i] = (byte)(HexText.IndexOf(Char.ToUpper(Hex[j])) << 4);
				Bytes[i] |= (byte)HexText.IndexOf(Char.ToUpper(Hex[j + 1]));
			}
			return Bytes;
		}

		/// <summary>
		/// Doubles every single quote so the value fits inside a '...' SQL literal, turning O'Neil
		/// into O''Neil. Null stays null, and String.Format writes null as an empty string.
		/// </summary>
		private static string sqlText(string i_value)
		{
			return i_value == null ? null : i_value.Replace("'", "''");
		}

		/// <summary>
		/// Draws four bytes from the cryptographic generator, reads them as an unsigned 32-bit
		/// value and folds it into the range with modulo, so the result runs from i_minValue up to
		/// but not including i_maxValue. Example: (100000, 999999) gives 100000 to 999998. A
		/// zero-width range divides by zero.
		/// </summary>
		private static int secureRandom(int i_minValue, int i_maxValue)
		{
			byte[] bytes = new byte[4];
			using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				rng.GetBytes(bytes);
			}
			uint value = BitConverter.ToUInt32(bytes, 0);
			return i_minValue + (int)(value % (uint)(i_maxValue - i_minValue));
		}
		
        /// <summary>
        /// Signs up a customer under a reseller, with -1 meaning reseller 1, and returns its
        /// business id or -1. An existing user id is reused only while its business is UNVERIFY or
        /// VERIFY: password, name, source, template and studio type are overwritten and the old id
        /// returned, and an UNVERIFY account gets the verification mail again. A new account takes
        /// its source from the template business and its privilege from the reseller's default, so
        /// both must be cached.
        /// </summary>
        public int CreateCustomerAccount(int i_sourceId, string i_businessName, string i_userName, string i_userPassword, int i_templateBusinessId, int i_resellerId, int i_studioType, string i_firstName, string i_lastName, string i_contactEmail, string i_workPhone, string i_cellPhone, string i_address, string i_city, string i_state, string i_country, string i_zipcode)
		{
			int businessId = -1;

            if (i_resellerId == -1)
            {
                i_resellerId = 1;
            }
            ResellerInfo resellerInfo = GetBusinessInfo(i_resellerId) as ResellerInfo;

            string strSQL;
			BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo;
			// Both branches read the template's SourceId, so the template business must be cached.
			BusinessInfo templateInfo = GetBusinessInfo(i_templateBusinessId);
			if (userInfo != null)
			{
				BusinessInfo businessInfo = GetBusinessInfo(userInfo.BusinessId);
				// Only an UNVERIFY account is mailed again; a VERIFY account is updated without
				// mail.
				if (businessInfo.AccountStatus == (int)ACCOUNT_STATUS.UNVERIFY)
				{
					sendEmailVerification(userInfo.BusinessId, i_userName, false, i_resellerId);
				}
				if (businessInfo.AccountStatus == (int)ACCOUNT_STATUS.UNVERIFY || businessInfo.AccountStatus == (int)ACCOUNT_STATUS.VERIFY)
				{
					strSQL = String.Format("UPDATE users SET user_password='{0}' WHERE user_id='{1}'", sqlText(i_userPassword), sqlText(i_userName));
                    Sql.instantCommand(strSQL);

					userInfo.UserPassword = i_userPassword;

                    strSQL = String.Format("UPDATE business_info SET business_name='{0}', source_id='{1}' WHERE business_id='{2}'", sqlText(i_businessName), templateInfo.SourceId, userInfo.BusinessId);
                    Sql.instantCommand(strSQL);

                    businessInfo.BusinessName = i_businessName;
					businessInfo.SourceId = templateInfo.SourceId;

					// set customer info
					strSQL = String.Format("UPDATE customers SET from_template_id={0}, studio_lite={1}, studio_type={2}, creatd_by={3} WHERE business_id={4}", i_templateBusinessId, i_studioType == 1, i_studioType, i_resellerId, userInfo.BusinessId);
                    Sql.instantCommand(strSQL);

					(businessInfo as CustomerInfo).FromTemplateId = i_templateBusinessId;
                    (businessInfo as CustomerInfo).studioType = i_studioType;

					return userInfo.BusinessId;
				} else {
					return -1;
				}
			} 

            // The new id comes from the last_business_id sequence before any row is written.
            string strSQL1 = String.Format("SELECT nextval('last_business_id')");
            DataSet ds1 = Sql.instantCommand(strSQL1);
            businessId = (int)((Int64)ds1.Tables[0].Rows[0][0]);

            string createdHostAddress = "";
            // The client address of the current request is stored when there is one; otherwise an
            // empty string is stored.
            if (System.Web.HttpContext.Current.Request != null && System.Web.HttpContext.Current.Request.UserHostAddress != null)
            {
                createdHostAddress = System.Web.HttpContext.Current.Request.UserHostAddress;
            }
            // application_id CUSTOMER makes a later reload cache this row as a CustomerInfo.
            strSQL = String.Format("INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, created_host_address) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}')",
				businessId, sqlText(i_businessName), templateInfo.SourceId, (int)BusinessAccountType.CUSTOMER, i_resellerId, sqlText(createdHostAddress));
			Sql.instantCommand(strSQL);

			int maxMonitors = 1000;
			int maxDataStorage = 25;
			bool allowSharing = false;
            int adNetCustomerId = -1;
            string adNetCustomerToken = null;
            // The result is not checked; on failure the customer is stored with id -1 and a null
            // token.
            createAdNetCustomer(i_resellerId, i_businessName, ref adNetCustomerId, ref adNetCustomerToken);

            // Six-digit web token from secureRandom, 100000 to 999998, later compared by
            // isValidToken.
            string web_token = secureRandom(100000, 999999).ToString();

            // Cached with status 0 (UNVERIFY) and no payer (-1) before its customers, users and
            // business_users rows are inserted.
            addCustomer(businessId, i_businessName, templateInfo.SourceId, "", 0, i_resellerId, -1, 0, maxMonitors, maxDataStorage, i_templateBusinessId, i_studioType, web_token, allowSharing, adNetCustomerId, adNetCustomerToken, DateTime.Now);
            strSQL = String.Format("INSERT INTO customers (business_id, max_monitors, max_data_storage, from_template_id, studio_lite, studio_type, web_token, adnet_customer_id, adnet_customer_token) VALUES ('{0}', '{1}', '{2}', '{3}', {4}, {5}, '{6}', {7}, '{8}')",
                businessId, maxMonitors, maxDataStorage, i_templateBusinessId, i_studioType == 1, i_studioType, web_token, adNetCustomerId, sqlText(adNetCustomerToken));
			Sql.instantCommand(strSQL);

			strSQL = String.Format("INSERT INTO users (user_id, user_password) VALUES ('{0}', '{1}')", sqlText(i_userName), sqlText(i_userPassword));
			Sql.instantCommand(strSQL);

			// The reseller must be cached to supply its default privilege.
			strSQL = String.Format("INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('{0}', '{1}', '{2}')", sqlText(i_userName), businessId, resellerInfo.defaultPrivilegeId);
			Sql.instantCommand(strSQL);

			// The insert above does not set access_mask, while the cached user gets access mask 1.
			addUserBusiness(i_userName, i_userPassword, businessId, resellerInfo.defaultPrivilegeId, 1);
		
			// Contact details are stored only when a first name is given.
			if (i_firstName != null)
			{
				strSQL = String.Format(@"INSERT INTO business_contact_info 
                    (business_id, contact_first_name, contact_last_name, contact_email, contact_address, contact_city, contact_state, contact_contry, zip_code, contact_work_phone, contact_cell_phone) 
                    VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}')",
					businessId, sqlText(i_firstName), sqlText(i_lastName), sqlText(i_contactEmail), sqlText(i_address), sqlText(i_city), sqlText(i_state), sqlText(i_country), sqlText(i_zipcode), sqlText(i_workPhone), sqlText(i_cellPhone));
				Sql.instantCommand(strSQL);
			}

            // Mail failures are logged and do not undo the account; for customers of resellers
            // other than 1 this call verifies and activates at once instead of mailing.
            try
			{
                sendEmailVerification(businessId, i_userName, false, i_resellerId);
			} catch(Exception) {
                EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                eventViewer.log(String.Format("Fail sending email to businessId={0}", businessId), (int)WARNING_LEVEL.WDG_WARNING);
            }
            
            // Resellers other than 1 are mailed about their new customer.
            if (i_resellerId > 1)
            {
                sendResellerEmail(businessId, i_userName, i_resellerId, i_firstName, i_lastName, i_contactEmail, i_address, i_city, i_state, i_country, i_zipcode, i_workPhone, i_cellPhone);
            }

			return businessId;
		}		
		
		/// <summary>
		/// Writes the users row and the business link before adding the cache entry.
		/// </summary>
		public void CreateBusinessUser(int i_businessId, string i_newUserName, string i_newUserPassword, int i_privilegeId, int i_accessMask)
		{
			string strSQL = String.Format("INSERT INTO users (user_id, user_password) VALUES ('{0}', '{1}')", sqlText(i_newUserName), sqlText(i_newUserPassword));
            Sql.instantCommand(strSQL);

            strSQL = String.Format("INSERT INTO business_users (user_id, business_id, privilege_id, access_mask) VALUES ('{0}', '{1}', '{2}', '{3}')", sqlText(i_newUserName), i_businessId, i_privilegeId, i_accessMask);
            Sql.instantCommand(strSQL);

			addUserBusiness(i_newUserName, i_newUserPassword, i_businessId, i_privilegeId, i_accessMask);
        }

        /// <summary>
        /// The user must be cached, since its business is found through the cache before anything
        /// is deleted. The link row is removed before the user row, then the user leaves its
        /// business's list and the user table.
        /// </summary>
        public bool RemoveBusinessUser(string i_userName)
        {
            BusinessInfo businessInfo = GetBusinessFromUser(i_userName);
            BusinessUserInfo userInfo = GetBusinessUser(i_userName);

            string strSQL = String.Format("DELETE FROM business_users WHERE user_id='{0}'", sqlText(i_userName));
            Sql.instantCommand(strSQL);

            strSQL = String.Format("DELETE FROM users WHERE user_id='{0}'", sqlText(i_userName));
            Sql.instantCommand(strSQL);

            businessInfo.removeUserBusiness(userInfo);
            m_businessUsers.Remove(i_userName.ToLower());
            return true;
        }

        /// <summary>
        /// Deletes an ACTIVE account: first the business server deletes its data, then the master
        /// rows are removed through one Sql object, then the caches, and last the ad network
        /// customer. Any other status returns false without changes, and a false answer from
        /// DeleteAccount stops before any master row is touched.
        /// </summary>
        public bool RemoveBusinessId(int i_businessId)
        {
            BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
            CustomerInfo customerInfo = businessInfo as CustomerInfo;
            SourceInfo sourceInfo = GetSourceInfo(businessInfo.SourceId);

            if (businessInfo.AccountStatus != (int)ACCOUNT_STATUS.ACTIVE)
                return false;

            BusinessService.DataBaseService svc = new BusinessService.DataBaseService();
            CryptoManager cryptoManager = (CryptoManager)System.Web.HttpContext.Current.Application["cryptoManager"];
            // The business server's DataBaseService URL is built from the source's domain.
            svc.Url = "http://" + sourceInfo.businessDomain + "/WebService/DataBaseService.asmx";
            string token = svc.RequestToken();
            string phrase = "DELETE_ACCOUNT_PHRASE_PLACEHOLDER";
            // The server-issued token is RSA-encrypted together with a fixed phrase, the business
            // database name and the id.
            string encryptedText = cryptoManager.rsaEncrypt(token, phrase, sourceInfo.businessDbName, i_businessId);
            if (!svc.DeleteAccount(encryptedText))
                return false;

            Sql sql = new Sql();
            try
            {
                // User ids are read first because the business_users rows that link them are
                // deleted next.
                string strSQL = String.Format("SELECT users.user_id FROM users INNER JOIN business_users on users.user_id=business_users.user_id where business_id='{0}'", i_businessId); 
                DataSet ds = sql.addCommand(strSQL);
				
                strSQL = String.Format("DELETE FROM business_users WHERE business_id='{0}'", i_businessId); 
                sql.addCommand(strSQL);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string user_id = row["user_id"] as string;

                    strSQL = String.Format("DELETE FROM users WHERE user_id='{0}'", sqlText(user_id));
                    sql.addCommand(strSQL);
                }

                strSQL = String.Format("DELETE FROM business_info WHERE business_id='{0}'", i_businessId);
                sql.addCommand(strSQL);
                // Cache entries are removed only after commit returns; an exception before then
                // returns false with the cache unchanged.
                sql.commit();

                m_businessInfo.Remove(i_businessId);

                foreach(DataRow row in ds.Tables[0].Rows)
                {
                    string user_id = row["user_id"] as string;
                    m_businessUsers.Remove(user_id.ToLower());
                }

                // Only customers have an ad network customer to delete, and that call ignores its
                // own errors.
                if (customerInfo != null)
                {
                    deleteAdNetCustomer(customerInfo.adNetCustomerId, customerInfo.adNetCustomerToken);
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
         }

         /// <summary>
         /// Sends a delete request to the ad network and ignores any error.
         /// </summary>
         private void deleteAdNetCustomer(int i_adNetCustomerId, string i_adNetCustomerToken)
         {
             try
             {
                 System.Net.WebClient client = new System.Net.WebClient();
                 client.DownloadString(String.Format("https://ads-network.example/adNetCustomer.ashx?command=delete&adNetCustomerId={0}&adNetCustomerToken={1}", i_adNetCustomerId, i_adNetCustomerToken));
             }
             catch (Exception) { }
         }
		
		/// <summary>
		/// Sets another user's privilege and access mask after the admin's own password check. The
		/// target must be a user of the admin's business or of a business whose resellerId is the
		/// admin's business: a user of business 7 can change users of 7 and of its customers, but
		/// not of business 8.
		/// </summary>
		public bool UpdateUserPrivilege(string i_adminUserName, string i_adminUserPassword, string i_selectedUserName, int i_privilegeId, int i_accessMask)
		{
			//security
			if (!IsValidBusinessPassword(i_adminUserName, i_adminUserPassword))
				return false;
			
			// The admin is cached because the password check passed.
			BusinessUserInfo adminUserInfo = m_businessUsers[i_adminUserName.ToLower()] as BusinessUserInfo;
			BusinessUserInfo selectedUserInfo = m_businessUsers[i_selectedUserName.ToLower()] as BusinessUserInfo;
			// Only a user of the admin's own business, or of one of its customers.
			if (selectedUserInfo == null || (selectedUserInfo.BusinessId != adminUserInfo.BusinessId && GetBusinessInfo(selectedUserInfo.BusinessId).resellerId != adminUserInfo.BusinessId))
				return false;

            string strSQL = String.Format("UPDATE business_users SET privilege_id='{0}', access_mask='{1}' WHERE user_id='{2}'", i_privilegeId, i_accessMask, sqlText(i_selectedUserName));
            Sql.instantCommand(strSQL);

            selectedUserInfo.privilegeId = i_privilegeId;
            selectedUserInfo.accessMask = i_accessMask;
            return true;
				
		}

        /// <summary>
        /// Creates a reseller under reseller 1 and returns its id, or -1 when the user id is taken
        /// or the license count is reached. It first sets up a payer and a fixed recurring charge
        /// at the pay service, then writes business_info, a default privilege, the resellers row,
        /// the user and its link, and caches the reseller, its privilege and its user. The new
        /// reseller starts UNVERIFY.
        /// </summary>
        public int CreateResellerAccount(string i_businessName, string i_userName, string i_userPassword, bool i_needEmailVerification, int pricingMethod)
        {
            int businessId = -1;

            BusinessUserInfo businessUserInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo;
            if (businessUserInfo != null)
            {
                return -1;
            }

            // Example: with resellerLicenses 5 and five resellers counted, a sixth is refused;
            // resellers skipped for a NULL custom studio are not counted.
            if (m_resellerCount >= m_resellerLicenses)
                return -1;

            string strSQL1 = String.Format("SELECT nextval('last_business_id')");
            DataSet ds1 = Sql.instantCommand(strSQL1);
            businessId = (int)((Int64)ds1.Tables[0].Rows[0][0]);
            // New resellers always start on the PRODUCTION source.
            int sourceId = (int)MasterService.Sources.PRODUCTION;

            PritaRio.PayService payService = new PritaRio.PayService();
            payService.Url = "https://billing.example/PayService.asmx";
            // The payer is created first so its id can be stored in business_info.
            int payerId = payService.createPayer(m_payUser, m_payPassword);
            // The recurring charge starts now and is labeled with the new reseller id.
            payService.createPayerRecurring(m_payUser, m_payPassword, payerId, DateTime.Now, 19.99, String.Format("ResellerId {0}", businessId), null);

            strSQL1 = String.Format("INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', {5})",
                businessId, sqlText(i_businessName), sourceId, (int)BusinessAccountType.RESELLER, 1, payerId);
            Sql.instantCommand(strSQL1); 

            // Default studio configuration stored for the reseller; addReseller needs it non-null
            // to cache the reseller.
            string custom_studio = "<Studio>\r\n  <Application>\r\n    <Logo tooltip=\"VelveTra.com\" link=\"http://www.velvetra.com\" />\r\n    <Links home=\"http://velvetra.com\" download=\"http://velvetra.com/html/download.html\" contact=\"http://velvetra.com/html/contact.html\"/>\r\n  </Application>\r\n\r\n  <MainMenu>\r\n    <CommandGroup id=\"help\" label=\"Help\" icon=\"helpIcon\">\r\n      <Command id=\"help1\" label=\"Visit site\" href=\"http://velvetra.com\" />\t\r\n      <Command id=\"help2\" label=\"Video Tutorial\" href=\"http://velvetra.com/html/signage_video.html\" />\r\n      <Command id=\"help3\" label=\"Support\" href=\"http://velvetra.com/simplemachinesforum/index.php\" />\r\n      <Command id=\"help4\" label=\"Report a bug\" href=\"http://velvetra.com/simplemachinesforum/index.php?board=3.0\" />\r\n      <Command id=\"about\" label=\"About...\" />\r\n    </CommandGroup>  \r\n  </MainMenu>\r\n\r\n  <Banner embeddedReference=\"1\"/>\r\n  <Twitter show=\"1\" link=\"http://twitter.com/velvetra\"/>\r\n  <Chat show=\"1\" link=\"http://messenger.providesupport.com/messenger/velvetra.html\"/>\r\n</Studio>";

            strSQL1 = String.Format("SELECT nextval('last_privilege_id')");
            ds1 = Sql.instantCommand(strSQL1);
            int privilegeId = (int)((Int64)ds1.Tables[0].Rows[0][0]);

            string strSQL = String.Format("INSERT INTO privileges (privilege_id, reseller_id, privilege_name, privilege_data) VALUES ('{0}', '{1}', '{2}', '{3}')",
                privilegeId, businessId, PrivilegeInfo.PRIVILEGE_NAME, PrivilegeInfo.PRIVILEGE_DATA);
            Sql.instantCommand(strSQL);

            int adNetAccountId = -1;
            string adNetAccountToken = null;
            // The result is not checked; a failure leaves id -1 and a null token, which are stored
            // as they are.
            createAdNetAccount(i_businessName, ref adNetAccountId, ref adNetAccountToken);

            // addReseller runs before the privilege is attached below, because resellerInfo is
            // read back from the cache.
            addReseller(businessId, i_businessName, sourceId, "", (int)ACCOUNT_STATUS.UNVERIFY, 1, payerId, 0, custom_studio, false, privilegeId, 0, adNetAccountId, adNetAccountToken, (int)Method_Pricing.FEATURES, DateTime.Now);

            strSQL = String.Format("INSERT INTO resellers (business_id, custom_studio, default_privilege_id, adnet_account_id, adnet_account_token, pricing_method) VALUES ('{0}', '{1}', '{2}', {3}, '{4}', {5})",
                businessId, custom_studio, privilegeId, adNetAccountId, sqlText(adNetAccountToken), pricingMethod);
            Sql.instantCommand(strSQL);

            ResellerInfo resellerInfo = GetBusinessInfo(businessId) as ResellerInfo;
            resellerInfo.addPrivilege(privilegeId, PrivilegeInfo.PRIVILEGE_NAME, PrivilegeInfo.PRIVILEGE_DATA);

            strSQL = String.Format("INSERT INTO users (user_id, user_password) VALUES ('{0}', '{1}')", sqlText(i_userName), sqlText(i_userPassword));
            Sql.instantCommand(strSQL);

            strSQL = String.Format("INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('{0}', '{1}', '{2}')", sqlText(i_userName), businessId, privilegeId);
            Sql.instantCommand(strSQL);

            addUserBusiness(i_userName, i_userPassword, businessId, privilegeId, 1);

            // Verification goes through reseller 1, so the mail path is taken unless
            // Email.ignoreEmailVerification is set.
            if (i_needEmailVerification)
            {
				try
				{
					sendEmailVerification(businessId, i_userName, true, 1);
				} catch(Exception) {
                    EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                    eventViewer.log(String.Format("Fail sending email to businessId={0}", businessId), (int)MasterService.WARNING_LEVEL.WDG_WARNING);
				}
			}
            return businessId;
        }

        /// <summary>
        /// Turns a direct customer of reseller 1 into the first customer of a new reseller that
        /// carries the same business name. Returns -3 for a failed login, -4 when the customer
        /// already belongs to another reseller, -5 when the reseller cannot be created, -6 when the
        /// association fails, otherwise the new reseller id. The reseller is made ACTIVE at once;
        /// then the pay-service recurring is switched to the chosen method, and for card payments
        /// the billing details are sent and the status read back.
        /// </summary>
        public int UpgradeToResellerAccount(string i_userName, string i_userPassword, string i_resellerUserName, string i_resellerPassword, int i_cardType, string i_cardNumber, int i_expirationMonth, int i_expirationYear, string i_securityCode)
        {
            int pricingMethod =  (int)Method_Pricing.FEATURES;

            // getBusinessUserInfo also accepts the provider password and the compound login here.
            BusinessUserInfo userInfo = getBusinessUserInfo(i_userName, i_userPassword);
            if (userInfo == null)
                return -3;

            BusinessInfo businessInfo = GetBusinessInfo(userInfo.BusinessId);
            ResellerInfo resellerInfo = null;
            if (businessInfo.resellerId != 1)
                return -4;

            // The reseller gets its own login and password and takes only the customer's business
            // name.
            int businessId = CreateResellerAccount(businessInfo.BusinessName, i_resellerUserName, i_resellerPassword, false, pricingMethod);
            if (businessId == -1)
                return -5;

            resellerInfo = GetBusinessInfo(businessId) as ResellerInfo;
            // ACTIVE (2) is written to cache and table right away, skipping email verification.
            resellerInfo.AccountStatus = (int)ACCOUNT_STATUS.ACTIVE;
            string strSQL = String.Format("UPDATE business_info SET account_status='2' WHERE business_id={0}", businessId);
            Sql.instantCommand(strSQL);

            // associateAccount checks both logins again before moving the customer under the new
            // reseller.
            if (!associateAccount(i_resellerUserName, i_resellerPassword, i_userName, i_userPassword))
                return -6;


            PritaRio.PayService payService = new PritaRio.PayService();
            payService.Url = "https://billing.example/PayService.asmx";

            // MONTHLY maps to 2 and any other card type to 1 for updatePayerRecurring.
            int method_payer = i_cardType == (int)Account_Type.MONTHLY ? 2 : 1;
            payService.updatePayerRecurring(m_payUser, m_payPassword, resellerInfo.payerId, method_payer, 1);

            if (i_cardType != (int)Account_Type.MONTHLY)
            {
                string email = "";
                // An email is sent to billing only when the user name contains an @.
                if (i_userName.IndexOf("@") != -1)
                {
                    email = i_userName;
                }
                payService.updatePayerBilling(m_payUser, m_payPassword, resellerInfo.payerId, "", "", "", "", "", "", "", "", "", "", email, i_cardType, i_cardNumber, i_securityCode, i_expirationMonth, i_expirationYear, null, null);

                // Waits five seconds after sending billing details before reading the payment
                // status back; paymentStatus 1 then sets BLOCKING (4) in cache and table, the same
                // mapping run uses.
                System.Threading.Thread.Sleep(5000);
                System.Xml.XmlElement payerRecurring = payService.getPayerRecurring(m_payUser, m_payPassword, resellerInfo.payerId);
                if (payerRecurring.Attributes["paymentStatus"] != null)
                {
                    int paymentStatus = Convert.ToInt32(payerRecurring.Attributes["paymentStatus"].Value);
                    if (paymentStatus == 1)
                    {
                        resellerInfo.AccountStatus = (int)ACCOUNT_STATUS.BLOCKING;
                        strSQL = String.Format("UPDATE business_info SET account_status='4' WHERE business_id={0}", businessId);
                        Sql.instantCommand(strSQL);
                    }
                }
            }

            return businessId;
        }
		
		/// <summary>
		/// Sends new card details for a reseller and returns 0 when the pay service then reports
		/// paymentStatus 1 and the account is set to BLOCKING; -1 for a failed login, -2 when the
		/// login is not a reseller, and -3 otherwise, including when the status attribute is
		/// missing.
		/// </summary>
		public int UpdateResellerAccount(string i_resellerUserName, string i_resellerPassword, int i_cardType, string i_cardNumber, int i_expirationMonth, int i_expirationYear, string i_securityCode, int pricingMethod)
		{
            BusinessUserInfo userInfo = getBusinessUserInfo(i_resellerUserName, i_resellerPassword);
			if (userInfo == null)
				return -1;

			ResellerInfo resellerInfo = GetBusinessInfo(userInfo.BusinessId) as ResellerInfo;
			if (resellerInfo == null)
				return -2;
			// send billing information to PayService
			PritaRio.PayService payService = new PritaRio.PayService();
			payService.Url = "https://billing.example/PayService.asmx";
			payService.updatePayerBilling(m_payUser, m_payPassword, resellerInfo.payerId, "", "", "", "", "", "", "", "", "", "", "", i_cardType, i_cardNumber, i_securityCode, i_expirationMonth, i_expirationYear, null, null);
			System.Threading.Thread.Sleep(5000);
			System.Xml.XmlElement payerRecurring = payService.getPayerRecurring(m_payUser, m_payPassword, resellerInfo.payerId);
			if (payerRecurring.Attributes["paymentStatus"] != null)
			{
				int paymentStatus = Convert.ToInt32(payerRecurring.Attributes["paymentStatus"].Value);
				if (paymentStatus == 1)
				{
					resellerInfo.AccountStatus = (int)ACCOUNT_STATUS.BLOCKING;
					string strSQL = String.Format("UPDATE business_info SET account_status='4' WHERE business_id={0}", resellerInfo.BusinessId);
                    Sql.instantCommand(strSQL);
					return 0;
				}
			}
			return -3;
		}

        /// <summary>
        /// Builds the activation parameter by RC4-encrypting the text "businessId,userName" with a
        /// fixed key and hex-encoding the result; business 42 and user u give the plain text 42,u.
        /// Accounts of resellers other than 1, or any account when Email.ignoreEmailVerification is
        /// set, are verified at once through AccountVerification with that parameter; otherwise the
        /// user is mailed the activation link and the notification address gets a copy.
        /// </summary>
        private void sendEmailVerification(int i_businessId, string i_userName, bool i_reseller, int i_resellerId)
        {
			CryptoRC4.RC4Engine rc4 = new CryptoRC4.RC4Engine();
			rc4.InClearText = i_businessId.ToString()+","+i_userName;
			rc4.EncryptionKey = "RC4_KEY_PLACEHOLDER";
			rc4.Encrypt();
			// Encoding.Default turns the cipher text into bytes for hex encoding;
			// AccountVerification reverses both steps with the same encoding.
			string encryptedParams = ByteArrayToHexString(System.Text.Encoding.Default.GetBytes(rc4.CryptedText));
			// Simple master email verification
			if (i_resellerId != 1 || Email.ignoreEmailVerification)
			{
				AccountVerification(encryptedParams);
			} else {
                // The link points at CreateNewAccount.aspx under m_masterUrl with the hex
                // parameter.
                string text = String.Format("Welcome \r\n\r\nplease click on the following link to activate your new account:\r\n{0}CreateNewAccount.aspx?params={1}" ,m_masterUrl,encryptedParams);
				EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                eventViewer.log(String.Format("Activation email sent for businessId={0}", i_businessId), (int)WARNING_LEVEL.INF_DETAILED);
                Email.send(Email.fromEmail, i_userName, "QuadeLin: Activate your account now", text);
                // The copy names the role, reseller id, user and business id and uses the user's
                // address as sender.
                Email.send(i_userName, Email.notificationEmail, String.Format("QuadeLin: {0} create new account. resellerId={1}", i_reseller ? "Reseller" : "Customer", i_resellerId), String.Format("userName={0}\nbusinessId={1}\n\n{2}", i_userName, i_businessId, text));
			}
        }

		/// <summary>
		/// Mails the reseller about a new customer, sending to the first user id found for the
		/// reseller's business in hashtable order. No user means no mail, and any failure is only
		/// logged.
		/// </summary>
		private void sendResellerEmail(int i_customerId, string i_customerEmail, int i_resellerId, string i_firstName, string i_lastName, string i_contactEmail, string i_address, string i_city, string i_state, string i_country, string i_zipcode, string i_workPhone, string i_cellPhone)
		{
			try
			{
				BusinessInfo customer = GetBusinessInfo(i_customerId);
				BusinessInfo reseller = GetBusinessInfo(i_resellerId);
				string resellerEmail = null;
				foreach(System.Collections.DictionaryEntry pair in m_businessUsers)
				{
					BusinessUserInfo info = pair.Value as BusinessUserInfo;
					if (info.BusinessId == i_resellerId)
					{
						// The key is the lower-cased user id, used here as the reseller's mail
						// address.
						resellerEmail = pair.Key.ToString();
						break;
					}
				}
                if (resellerEmail == null)
                    return;

				string text = String.Format(
					"Hi {0}\r\n\r\n" +
					"you have new customer account:\r\n" +
					"Name: {1}\r\n" +
					"Email: {2}\r\n" +
					"BusinessId: {3} \r\n" +
					"First name: {4}\r\n" +
					"Last name: {5}\r\n" +
					"Contact email: {6}\r\n" +
					"Address: {7}\r\n" +
					"City: {8}\r\n" +
					"State: {9}\r\n" +
					"Contry: {10}\r\n" +
					"Zip code: {11}\r\n" +
					"Work phone: {12}\r\n" +
					"Cell phone: {13}\r\n" +
					"\r\n" +
					"Best regards,\r\n" +
					"VelveTra.com" ,reseller.BusinessName, customer.BusinessName, i_customerEmail, i_customerId, i_firstName, i_lastName, i_contactEmail, i_address, i_city, i_state, i_country, i_zipcode, i_workPhone, i_cellPhone);
                EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                eventViewer.log("to: " + resellerEmail + "\n" + text, (int)WARNING_LEVEL.INF_DETAILED);
				Email.send(Email.notificationEmail, resellerEmail, "Signage reseller create new account.", text);
			} catch(Exception) {
                EventViewer eventViewer = System.Web.HttpContext.Current.Application["eventViewer"] as EventViewer;
                eventViewer.log(String.Format("Fail sending email to resellerId={0}", i_resellerId), (int)WARNING_LEVEL.WDG_WARNING);
            }
		}

		/// <summary>
		/// The body was read from disk by the last resetCaching.
		/// </summary>
		public void sendVerifyAccountEmail(string i_email)
		{
			Email.send(Email.fromEmail, i_email, "QuadeLin", m_verificationEmail, true);
		}

		/// <summary>
		/// Reads the status from the table, not the cache; an unknown id throws on Rows[0].
		/// </summary>
		public int GetAccountStatus(int i_businessId)
		{				
			string strSQL = String.Format("SELECT account_status FROM business_info WHERE business_id={0}", i_businessId);
			DataSet ds = Sql.instantCommand(strSQL);
			DataRow row = ds.Tables[0].Rows[0];
			return (int)(row["account_status"]);
		}
		
		/// <summary>
		/// Reverses sendEmailVerification and moves the account through VERIFY to ACTIVE. An
		/// unknown business or one already above UNVERIFY returns a message without changes. For a
		/// customer, the business server copies the template into the new account with
		/// SaveTemplateAs; a -1 answer or a missing source puts the account back to UNVERIFY with a
		/// failure message. Every outcome is a text message meant for the user.
		/// </summary>
		public string AccountVerification(string i_params)
		{
			byte[] bytes = HexStringToByteArray(i_params);
			CryptoRC4.RC4Engine rc4 = new CryptoRC4.RC4Engine();
			// The same Encoding.Default as in sendEmailVerification, which the round trip depends
			// on.
			rc4.CryptedText = System.Text.Encoding.Default.GetString(bytes);
			rc4.EncryptionKey = "RC4_KEY_PLACEHOLDER";
			rc4.Decrypt();
	
			// The id is the first comma-separated field and the user the second, so 42,u gives
			// business 42 and user u; a user id containing a comma would be cut at it.
			string[] results = rc4.InClearText.Split(new char[]{','});
			int businessId = Convert.ToInt32(results[0]);
			string email = results[1];
			BusinessInfo businessInfo = GetBusinessInfo(businessId);
			if (businessInfo == null)
			{
				return "Account Verification Fail: the account does not exist anymore!";
			} if (businessInfo.AccountStatus > (int)ACCOUNT_STATUS.UNVERIFY)
			{
				return "Thanks, Account Already Verified!";
			} else {
				// The user id from the parameter must be cached.
				BusinessUserInfo userInfo = m_businessUsers[email.ToLower()] as BusinessUserInfo;
				if (userInfo == null)
				{
					return "Account Verification Fail: the account mail does not match";
				}
			
				// Status moves to VERIFY before the remote copy and to ACTIVE only after it
				// succeeds.
				businessInfo.AccountStatus = (int)ACCOUNT_STATUS.VERIFY;
				string strSQL = String.Format("UPDATE business_info SET account_status='1' WHERE business_id={0}", businessId);
				Sql.instantCommand(strSQL);

				BusinessInfo binfo = GetBusinessInfo(businessId);
				BusinessInfo customerInfo = GetBusinessInfo(businessId);
                BusinessUserInfo customerUserInfo = m_businessUsers[email.ToLower()] as BusinessUserInfo; 
                if (customerInfo == null)
				{
					return "Account Verification Fail: the account does not exist anymore!!";
				}

                if (customerInfo is CustomerInfo)
                {
                    CryptoManager cryptoManager = (CryptoManager)System.Web.HttpContext.Current.Application["cryptoManager"];
                    SourceInfo sourceInfo = GetSourceInfo(customerInfo.SourceId);
                    if (sourceInfo != null)
                    {
                        BusinessService.DataBaseService svc = new BusinessService.DataBaseService();
                        svc.Url = "http://" + sourceInfo.businessDomain + "/WebService/DataBaseService.asmx";
                        string token = svc.RequestToken();
                        string phrase = "TEMPLATE_PHRASE_PLACEHOLDER";
                        // The token is RSA-encrypted together with a fixed phrase, the user id,
                        // the cached password, the database name and the template id.
                        string encryptedText = cryptoManager.rsaEncrypt(token, phrase, email, customerUserInfo.UserPassword, sourceInfo.businessDbName, ((CustomerInfo)customerInfo).FromTemplateId);
                        int status = svc.SaveTemplateAs(encryptedText);
                        if (status == -1)
                        {
                            businessInfo.AccountStatus = (int)ACCOUNT_STATUS.UNVERIFY;
                            strSQL = String.Format("UPDATE business_info SET account_status='0' WHERE business_id={0}", businessId);
                            Sql.instantCommand(strSQL);
                            return "Account creation FAIL.";
                        }
                    }
                    else
                    {
                        businessInfo.AccountStatus = (int)ACCOUNT_STATUS.UNVERIFY;
                        strSQL = String.Format("UPDATE business_info SET account_status='0' WHERE business_id={0}", businessId);
                        Sql.instantCommand(strSQL);
                        return "Account creation FAIL: Can't found business server";
                    }
                }

                // Customers reach ACTIVE after a successful copy; other account kinds reach it
                // directly.
                businessInfo.AccountStatus = (int)ACCOUNT_STATUS.ACTIVE;
                strSQL = String.Format("UPDATE business_info SET account_status='2' WHERE business_id={0}", businessId);
                Sql.instantCommand(strSQL);

                // The extra mail goes only to direct customers of reseller 1 whose business has
                // one fixed name.
                if (binfo.resellerId == 1)
                {
                    if (binfo.BusinessName == "VelveTra")
                    {
                        sendVerifyAccountEmail(email);
                    }
                }
                return "Congratulations, your account is now active, you can go back to the Studio\uFFFD";
			}
        }

		/// <summary>
		/// Serializes every cached customer, skipping other account kinds, under the SyncRoot lock.
		/// </summary>
		public string GetAllBusinesses()
		{
			XmlDocument xmlResults = new XmlDocument();
			xmlResults.AppendChild(xmlResults.CreateElement("Businesses"));
			lock (m_businessInfo.SyncRoot)
			{
				foreach(System.Collections.DictionaryEntry pair in m_businessInfo)
				{
					BusinessInfo businessInfo = pair.Value as BusinessInfo;
					if (businessInfo is CustomerInfo)
					{
						XmlElement xmlResult = businessInfo.toXml(xmlResults);
						xmlResults.DocumentElement.AppendChild(xmlResult);			
					}
				}
			}
			return xmlResults.DocumentElement.OuterXml;
		}
	
		/// <summary>
		/// Same walk as GetAllBusinesses but with each customer's statistics XML.
		/// </summary>
		public string GetBusinessesStats()
		{
			XmlDocument xmlResults = new XmlDocument();
			xmlResults.AppendChild(xmlResults.CreateElement("Businesses"));
			lock (m_businessInfo.SyncRoot)
			{
				foreach(System.Collections.DictionaryEntry pair in m_businessInfo)
				{
					BusinessInfo businessInfo = pair.Value as BusinessInfo;
					if (businessInfo is CustomerInfo)
					{
						XmlElement xmlResult = ((CustomerInfo)businessInfo).toStatXml(xmlResults);
						xmlResults.DocumentElement.AppendChild(xmlResult);			
					}
				}
			}
			return xmlResults.DocumentElement.OuterXml;
		}

		/// <summary>
		/// Removes a customer: asks its business server to delete the account and ignores the
		/// answer, drops the cache entry, then deletes its business_info and customers rows and
		/// each of its users. The users are still found because their business_users rows are
		/// deleted only inside the loop. An uncached id returns without changes.
		/// </summary>
		public void DeleteBusiness(CryptoManager i_cryptoManager, string i_businessDbName, int i_businessId)
		{
            BusinessInfo customerInfo = GetBusinessInfo(i_businessId);
            if (customerInfo == null)
                return;

            SourceInfo sourceInfo = GetSourceInfo(customerInfo.SourceId);
            if (sourceInfo != null)
            {
                BusinessService.DataBaseService svc = new BusinessService.DataBaseService();
                svc.Url = "http://" + sourceInfo.businessDomain + "/WebService/DataBaseService.asmx";
                string token = svc.RequestToken();
                string phrase = "TEMPLATE_PHRASE_PLACEHOLDER";
                // The database name comes from the caller, not from sourceInfo.
                string encryptedText = i_cryptoManager.rsaEncrypt(token, phrase, i_businessDbName, i_businessId);
                svc.DeleteAccount(encryptedText);
            }
            // The cache entry goes first, so lookups for this id fail before the rows are gone.
            m_businessInfo.Remove(i_businessId);

            string strSQL = String.Format("DELETE FROM business_info WHERE business_id='{0}'", i_businessId); 
			DataSet ds = Sql.instantCommand(strSQL);
	
			strSQL = String.Format("DELETE FROM customers WHERE business_id='{0}'", i_businessId); 
			ds = Sql.instantCommand(strSQL);

            strSQL = String.Format("SELECT user_id FROM business_users WHERE business_id='{0}'", i_businessId); 
            ds = Sql.instantCommand(strSQL);
			
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				string user_id = row["user_id"] as string;
                m_businessUsers.Remove(user_id.ToLower());

				strSQL = String.Format("DELETE FROM business_users WHERE user_id='{0}'", sqlText(user_id)); 
                Sql.instantCommand(strSQL);

				strSQL = String.Format("DELETE FROM users WHERE user_id='{0}'", sqlText(user_id)); 
                Sql.instantCommand(strSQL);
			}
		}

        /// <summary>
        /// Removes a reseller's cache entry, rows, users, privileges, billing and contact info, and
        /// moves its customers to reseller 1 in business_info. Cached customers keep their old
        /// resellerId until the business cache is reloaded.
        /// </summary>
        public void DeleteReseller(CryptoManager i_cryptoManager, int i_businessId)
        {
            BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
            if (businessInfo == null)
                return;

            m_businessInfo.Remove(i_businessId);

            string strSQL = String.Format("DELETE FROM business_info WHERE business_id='{0}'", i_businessId);
            DataSet ds = Sql.instantCommand(strSQL);

            strSQL = String.Format("DELETE FROM resellers WHERE business_id='{0}'", i_businessId);
            ds = Sql.instantCommand(strSQL);

            strSQL = String.Format("SELECT user_id FROM business_users WHERE business_id='{0}'", i_businessId);
            ds = Sql.instantCommand(strSQL);

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string user_id = row["user_id"] as string;
                // Each user leaves the cache before its rows are deleted.
                m_businessUsers.Remove(user_id.ToLower());

                strSQL = String.Format("DELETE FROM business_users WHERE user_id='{0}'", sqlText(user_id));
                Sql.instantCommand(strSQL);

                strSQL = String.Format("DELETE FROM users WHERE user_id='{0}'", sqlText(user_id));
                Sql.instantCommand(strSQL);
            }

            strSQL = String.Format("UPDATE business_info SET reseller_id='1' WHERE reseller_id='{0}'", i_businessId);
            Sql.instantCommand(strSQL);

            strSQL = String.Format("DELETE FROM privileges WHERE reseller_id='{0}'", i_businessId);
			Sql.instantCommand(strSQL);

            strSQL = String.Format("DELETE FROM business_billing_info WHERE business_id='{0}'", i_businessId);
			Sql.instantCommand(strSQL);

            strSQL = String.Format("DELETE FROM business_contact_info WHERE business_id='{0}'", i_businessId);
			Sql.instantCommand(strSQL);
		}

		/// <summary>
		/// Any integer is accepted; the cache changes before the table, and an uncached id returns
		/// false.
		/// </summary>
		public bool ChangeAccountStatus(int i_businessId, int i_accountStatus)
		{
			BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
            if (businessInfo == null)
                return false;

			businessInfo.AccountStatus = i_accountStatus;				
			string strSQL = String.Format("UPDATE business_info SET account_status='{0}' WHERE business_id={1}", i_accountStatus, i_businessId);
            Sql.instantCommand(strSQL);
			return true;
		}

		/// <summary>
		/// Checks the login through getBusinessUserInfo, so the second argument is compared as the
		/// current password, then switches a customer to studio type 0 and clears studio_lite.
		/// </summary>
		public bool ConvertLiteToPro(string i_userName, string i_newPassword)
		{
			BusinessUserInfo userInfo = getBusinessUserInfo(i_userName, i_newPassword);
            if (userInfo == null)
                return false;

            CustomerInfo customerInfo = GetBusinessInfo(userInfo.BusinessId) as CustomerInfo;
			if (customerInfo == null)
				return false;
			string strSQL = String.Format("UPDATE customers SET studio_lite=false, studio_type=0 WHERE business_id={0}", customerInfo.BusinessId);
            Sql.instantCommand(strSQL);
			customerInfo.studioType = 0;
			return true;
		}
		
		public string GetSharedResources(string i_search)
		{
			return "";
		}
	
	
		public string GetSharedPlayerData(string i_search)
		{
			return "";
		}
		
		public string GetSharedSceneList(string i_search)
		{
			return "";
		}

		public string GetSharedCampaignBoards()
		{
			return null;
		}
		
		/// <summary>
		/// Every cached ResellerInfo is serialized under the SyncRoot lock.
		/// </summary>
		public string GetResellers()
		{
			XmlDocument xmlResults = new XmlDocument();
			xmlResults.AppendChild(xmlResults.CreateElement("Businesses"));
			lock (m_businessInfo.SyncRoot)
			{
				foreach(System.Collections.DictionaryEntry pair in m_businessInfo)
				{
					ResellerInfo resellerInfo = pair.Value as ResellerInfo;
					if (resellerInfo != null)
					{
						XmlElement xmlResult = resellerInfo.toXml(xmlResults);
						xmlResults.DocumentElement.AppendChild(xmlResult);			
					}
				}
			}
			return xmlResults.DocumentElement.OuterXml;
		}
		
		/// <summary>
		/// Lists a reseller's customers, leaving out those that serve as its own templates.
		/// Template ids are gathered under the template lock and the customers are walked
		/// afterwards under the business lock, so the two locks are never held together. Each
		/// customer gets its source domain and an AdNet child whose token appears only when both id
		/// and token are set.
		/// </summary>
		public string GetCustomers(int i_resellerId)
		{
			XmlDocument xmlResults = new XmlDocument();
			xmlResults.AppendChild(xmlResults.CreateElement("Businesses"));
            Hashtable templates = new Hashtable();
            if (m_resellerTemplates != null)
            {
                lock (m_resellerTemplates.SyncRoot)
                {
                    ArrayList resellerTemplates = m_resellerTemplates[i_resellerId] as ArrayList;
                    if (resellerTemplates != null)
                    {
                        foreach (ResellerTemplate template in resellerTemplates)
                        {
                            templates[template.BusinessId] = true;
                        }
                    }
                }
            }
			lock (m_businessInfo.SyncRoot)
			{
				foreach(System.Collections.DictionaryEntry pair in m_businessInfo)
				{
					CustomerInfo customerInfo = pair.Value as CustomerInfo;
					if (customerInfo != null && customerInfo.resellerId == i_resellerId)
					{
                        if (templates.Contains(customerInfo.BusinessId))
                        {
                            continue;
                        }
						XmlElement xmlCustomer = customerInfo.toXml(xmlResults);
						xmlResults.DocumentElement.AppendChild(xmlCustomer);
                        SourceInfo sourceInfo = GetSourceInfo(customerInfo.SourceId);
                        // Each listed customer's source must be cached, or this throws.
                        xmlCustomer.SetAttribute("domain", sourceInfo.businessDomain);
                        XmlElement xmlAdNet = xmlResults.CreateElement("AdNet");
                        xmlCustomer.AppendChild(xmlAdNet);
                        xmlAdNet.SetAttribute("customerId", customerInfo.adNetCustomerId.ToString());
                        if (customerInfo.adNetCustomerId != -1 && customerInfo.adNetCustomerToken != null)
                        {
                            xmlAdNet.SetAttribute("customerToken", customerInfo.adNetCustomerToken);
                        }
					}
				}
			}
			return xmlResults.DocumentElement.OuterXml;
		}
		
		/// <summary>
		/// Needs the reseller's own password. The name is set on the same object resellerInfo
		/// refers to, since m_businessInfo has one entry per id; the white-label settings change in
		/// the cache before the resellers row is written.
		/// </summary>
		public bool SaveWhiteLabel(string i_resellerUserName, string i_resellerPassword, bool i_useWhiteLabel, string i_resellerName, string i_customStudio, int i_defaultThemeId)
		{
			// security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo; 
            if (resellerInfo == null)
				return false;

            string strSQL1 = String.Format("UPDATE business_info SET business_name='{0}' WHERE business_id='{1}'", sqlText(i_resellerName), resellerInfo.BusinessId);
            Sql.instantCommand(strSQL1);

            BusinessInfo businessInfo = m_businessInfo[resellerInfo.BusinessId] as BusinessInfo;
            businessInfo.BusinessName = i_resellerName;

			resellerInfo.customStudio = i_customStudio;
			resellerInfo.useWhiteLabel = i_useWhiteLabel;
			resellerInfo.themeId = i_defaultThemeId;

            string strSQL = String.Format("UPDATE resellers SET custom_studio='{0}', use_white_label={1}, theme_id={2} WHERE business_id='{3}'", 
				sqlText(i_customStudio), i_useWhiteLabel, i_defaultThemeId, resellerInfo.BusinessId);
            Sql.instantCommand(strSQL);
			return true;
		}

		public bool InstallApp(string i_resellerUserName, string i_resellerPassword, int i_appId)
		{
			// security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;
			
			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo; 
			if (resellerInfo == null)
				return false;
			
            // Writes an installed row and marks the app installed in the cache.
            string strSQL = String.Format(@"INSERT INTO reseller_apps (business_id, app_id, installed) VALUES ({0}, {1}, True)", resellerInfo.BusinessId, i_appId);
            Sql.instantCommand(strSQL);

            resellerInfo.setApp(i_appId, true);
            return true;
		}

		/// <summary>
		/// Writes installed=false whether or not a row exists: an insert when there is none, an
		/// update otherwise.
		/// </summary>
		public bool UninstallApp(string i_resellerUserName, string i_resellerPassword, int i_appId)
		{
			// security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;
			
			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo; 
			if (resellerInfo == null)
				return false;

            string strSQL = String.Format("SELECT installed FROM reseller_apps WHERE business_id={0} AND app_id={1}", resellerInfo.BusinessId, i_appId);
            DataSet ds = Sql.instantCommand(strSQL);
            if (ds.Tables[0].Rows.Count == 0)
            {
                strSQL = String.Format(@"INSERT INTO reseller_apps (business_id, app_id, installed) VALUES ({0}, {1}, False)", resellerInfo.BusinessId, i_appId);
                Sql.instantCommand(strSQL);
            }
            else
            {
                strSQL = String.Format("UPDATE reseller_apps SET installed=False WHERE business_id={0} AND app_id={1}", resellerInfo.BusinessId, i_appId);
                Sql.instantCommand(strSQL);
            }

            resellerInfo.setApp(i_appId, false);
            return true;
		}

		/// <summary>
		/// Returns the new privilege id, or -1 when the login fails or is not a reseller. The id
		/// comes from the sequence on the same Sql object that inserts the row, ended by commit,
		/// and the cache is updated only after that.
		/// </summary>
		public int addPrivilege(string i_resellerUserName, string i_resellerPassword, string i_privilegeName, string i_privilegeData)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return -1;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null)
				return -1;

            Sql sql = new Sql();
            string strSQL = "SELECT nextval('last_privilege_id')";
            DataSet ds = sql.addCommand(strSQL);
            int privilegeId = (int)((Int64)ds.Tables[0].Rows[0][0]);
            strSQL = String.Format("INSERT INTO privileges (privilege_id, reseller_id, privilege_name, privilege_data) VALUES ({0},{1},'{2}','{3}')",
                privilegeId, resellerInfo.BusinessId, sqlText(i_privilegeName), sqlText(i_privilegeData));
            sql.addCommand(strSQL);
            sql.commit();

            resellerInfo.addPrivilege(privilegeId, i_privilegeName, i_privilegeData);
			return privilegeId;
		}

		/// <summary>
		/// The privilege must belong to the caller's reseller: getPrivilegeInfo has to return it,
		/// and a null result makes the comparison false. After deleting, each user holding that
		/// privilege is moved to the reseller's default privilege in table and cache.
		/// </summary>
		public void deletePrivilege(string i_resellerUserName, string i_resellerPassword, int i_privilegeId)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null || resellerInfo.getPrivilegeInfo(i_privilegeId)?.privilegeId != i_privilegeId)
				return;
			
			string strSQL = String.Format("DELETE FROM privileges WHERE privilege_id='{0}'",i_privilegeId);
            Sql.instantCommand(strSQL);

            resellerInfo.removePrivilegeInfo(i_privilegeId);
				
            // Users are matched by privilege id alone; privilege ids come from one sequence, so
            // only this privilege's holders match.
            strSQL = String.Format("SELECT * FROM business_users WHERE privilege_id='{0}'", i_privilegeId); 
            DataSet ds = Sql.instantCommand(strSQL);
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string user_id = row["user_id"] as string;

                // Each holder is moved in the table and then in the cache; the user must be
                // cached.
                strSQL = String.Format("UPDATE business_users SET privilege_id='{0}' WHERE user_id='{1}'", resellerInfo.defaultPrivilegeId, sqlText(user_id));
                Sql.instantCommand(strSQL);

                BusinessUserInfo userInfo = GetBusinessUser(user_id);
                userInfo.privilegeId = resellerInfo.defaultPrivilegeId;
            }
		}

		/// <summary>
		/// Same ownership check as deletePrivilege; the table is updated before the cached
		/// privilege.
		/// </summary>
		public void updatePrivilege(string i_resellerUserName, string i_resellerPassword, int i_privilegeId, string i_privilegeName, string i_privilegeData)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null || resellerInfo.getPrivilegeInfo(i_privilegeId)?.privilegeId != i_privilegeId)
				return;
			
            string strSQL = String.Format("UPDATE privileges SET privilege_name='{0}', privilege_data='{1}' WHERE privilege_id='{2}'", sqlText(i_privilegeName), sqlText(i_privilegeData), i_privilegeId);
            Sql.instantCommand(strSQL);

            PrivilegeInfo privilegeInfo = resellerInfo.getPrivilegeInfo(i_privilegeId);
			privilegeInfo.privilegeName = i_privilegeName;
			privilegeInfo.privilegeData = i_privilegeData;
		}

		/// <summary>
		/// Table first, then cache; the default is what CreateCustomerAccount, associateAccount and
		/// deletePrivilege hand out.
		/// </summary>
		public void setPrivilegeAsDefault(string i_resellerUserName, string i_resellerPassword, int i_privilegeId)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null)
				return;

            string strSQL = String.Format("UPDATE resellers SET default_privilege_id='{0}' WHERE business_id='{1}'", i_privilegeId, resellerInfo.BusinessId);
            Sql.instantCommand(strSQL);
            resellerInfo.defaultPrivilegeId = i_privilegeId;
		}
		
		/// <summary>
		/// Both logins must pass with their own passwords. Only a customer still under reseller 1
		/// can move; its business is reassigned, and only the named user gets the reseller's
		/// default privilege while other users of that business keep theirs.
		/// </summary>
		public bool associateAccount(string i_resellerUserName, string i_resellerPassword, string i_customerUserName, string i_customerPassword)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;
			if (!IsValidBusinessPassword(i_customerUserName, i_customerPassword))
				return false;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null)
				return false;

			CustomerInfo customerInfo = GetBusinessFromUser(i_customerUserName) as CustomerInfo;
			if (customerInfo == null)
				return false;
			if (customerInfo.resellerId != 1)
				return false;

            string strSQL = String.Format("UPDATE business_info SET reseller_id='{0}' WHERE business_id='{1}'", resellerInfo.BusinessId, customerInfo.BusinessId);
            Sql.instantCommand(strSQL);
            customerInfo.resellerId = resellerInfo.BusinessId;

            BusinessUserInfo userInfo = m_businessUsers[i_customerUserName.ToLower()] as BusinessUserInfo; 
			strSQL = String.Format("UPDATE business_users SET privilege_id='{0}' WHERE user_id='{1}'", resellerInfo.defaultPrivilegeId, sqlText(i_customerUserName));
            Sql.instantCommand(strSQL);
			userInfo.privilegeId = resellerInfo.defaultPrivilegeId;
			return true;
		}
		
		/// <summary>
		/// Creates or refreshes a customer for the calling reseller from a template and activates
		/// it without mail. The privilege must belong to the reseller. An existing user is reused
		/// only while its business is UNVERIFY or VERIFY; otherwise a new business is made. After
		/// status VERIFY the business server copies the template; a -1 answer returns false and
		/// leaves the account at VERIFY.
		/// </summary>
		public bool duplicateAccount(string i_resellerUserName, string i_resellerPassword, string i_businessName, string i_userName, string i_userPassword, int i_templateBusinessId, int i_privilegeId, int i_accessMask)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null)
				return false;

			if (resellerInfo.getPrivilegeInfo(i_privilegeId) == null)
				return false;
			
			int newBusinessId = -1;
            string strSQL;
            BusinessUserInfo userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo; 
			BusinessInfo businessInfo = null;
			BusinessInfo templateInfo = GetBusinessInfo(i_templateBusinessId);
			if (userInfo != null)
			{
				businessInfo = GetBusinessInfo(userInfo.BusinessId);
				if (businessInfo.AccountStatus == (int)ACCOUNT_STATUS.UNVERIFY || businessInfo.AccountStatus == (int)ACCOUNT_STATUS.VERIFY)
				{
                    strSQL = String.Format("UPDATE users SET user_password='{0}' WHERE user_id='{1}'", sqlText(i_userPassword), sqlText(i_userName));
                    Sql.instantCommand(strSQL); 
                    userInfo.UserPassword = i_userPassword;

                    businessInfo.SourceId = templateInfo.SourceId;
                    strSQL = String.Format("UPDATE business_info SET business_name='{0}', source_id='{1}', from_template_id='{2}' WHERE business_id='{3}'", sqlText(i_businessName), templateInfo.SourceId, i_templateBusinessId, userInfo.BusinessId);
                    Sql.instantCommand(strSQL); 
                    businessInfo.BusinessName = i_businessName;

					
					newBusinessId = businessInfo.BusinessId;
				} else {
					return false;
				}
			} else {
                string strSQL1 = String.Format("SELECT nextval('last_business_id')");
                DataSet ds1 = Sql.instantCommand(strSQL1);
                newBusinessId = (int)((Int64)ds1.Tables[0].Rows[0][0]);

                strSQL = String.Format("INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}')",
					newBusinessId, sqlText(i_businessName), templateInfo.SourceId, (int)BusinessAccountType.CUSTOMER, resellerInfo.BusinessId);
                Sql.instantCommand(strSQL);

				int maxMonitors = 1000;
				int maxDataStorage = 25;
				// The studio type is copied from the template, which must be a CustomerInfo for
				// this cast.
				int studioType = ((CustomerInfo)templateInfo).studioType;
				bool allowSharing = false;

				addCustomer(newBusinessId, i_businessName, templateInfo.SourceId, "", 0, resellerInfo.BusinessId, -1, 0, maxMonitors, maxDataStorage, i_templateBusinessId, studioType, null, allowSharing, -1, null, DateTime.Now);
                strSQL = String.Format("INSERT INTO customers (business_id, max_monitors, max_data_storage, from_template_id, studio_type) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}')",
                    newBusinessId, maxMonitors, maxDataStorage, i_templateBusinessId, studioType);
                Sql.instantCommand(strSQL);

                strSQL = String.Format("INSERT INTO users (user_id, user_password) VALUES ('{0}', '{1}')", sqlText(i_userName), sqlText(i_userPassword));
                Sql.instantCommand(strSQL);

				strSQL = String.Format("INSERT INTO business_users (user_id, business_id, privilege_id, access_mask) VALUES ('{0}', '{1}', '{2}', '{3}')", sqlText(i_userName), newBusinessId, i_privilegeId, i_accessMask);
                Sql.instantCommand(strSQL);

                // The user id is lower-cased before caching, so the stored BusinessUserInfo keeps
                // the lower-case form.
                addUserBusiness(i_userName.ToLower(), i_userPassword, newBusinessId, i_privilegeId, i_accessMask);
				userInfo = m_businessUsers[i_userName.ToLower()] as BusinessUserInfo;
 
				businessInfo = GetBusinessInfo(newBusinessId);
			}
			strSQL = String.Format("UPDATE business_info SET account_status='1' WHERE business_id={0}", newBusinessId);
            Sql.instantCommand(strSQL);
            businessInfo.AccountStatus = (int)ACCOUNT_STATUS.VERIFY;

			if (businessInfo is CustomerInfo)
			{
				CryptoManager cryptoManager = (CryptoManager)System.Web.HttpContext.Current.Application["cryptoManager"];
				SourceInfo sourceInfo = GetSourceInfo(businessInfo.SourceId);
				if (sourceInfo != null)
				{
					BusinessService.DataBaseService svc = new BusinessService.DataBaseService();
					svc.Url = "http://" + sourceInfo.businessDomain + "/WebService/DataBaseService.asmx";
					string token = svc.RequestToken();
					string phrase = "TEMPLATE_PHRASE_PLACEHOLDER";
					string encryptedText = cryptoManager.rsaEncrypt(token, phrase, i_userName, i_userPassword, sourceInfo.businessDbName, ((CustomerInfo)businessInfo).FromTemplateId);
					int status = svc.SaveTemplateAs(encryptedText);
					if (status == -1)
						return false;
				}
			}

            strSQL = String.Format("UPDATE business_info SET account_status='2' WHERE business_id={0}", newBusinessId);
            Sql.instantCommand(strSQL);
            businessInfo.AccountStatus = (int)ACCOUNT_STATUS.ACTIVE;

            return true;
		}

		/// <summary>
		/// The customer must belong to the calling reseller; only fields that differ from the cache
		/// are written, each as its own update.
		/// </summary>
		public bool updateAccount(string i_resellerUserName, string i_resellerPassword, int i_businessId,
			string i_businessName, int i_maxMonitors, bool i_allowSharing)
		{
			//security
			if (!IsValidBusinessPassword(i_resellerUserName, i_resellerPassword))
				return false;

			ResellerInfo resellerInfo = GetBusinessFromUser(i_resellerUserName) as ResellerInfo;
			if (resellerInfo == null)
				return false;

			CustomerInfo customerInfo = GetBusinessInfo(i_businessId) as CustomerInfo;
			if (customerInfo == null || customerInfo.resellerId != resellerInfo.BusinessId)
				return false;

			if (customerInfo.BusinessName != i_businessName)
			{
                string strSQL = String.Format("UPDATE business_info SET business_name='{0}' WHERE business_id={1}", sqlText(i_businessName), i_businessId);
                Sql.instantCommand(strSQL);
                customerInfo.BusinessName = i_businessName;
			}

			if (customerInfo.MaxMonitors != i_maxMonitors)
			{
                string strSQL = String.Format("UPDATE customers SET max_monitors={0} WHERE business_id={1}", i_maxMonitors, i_businessId);
                Sql.instantCommand(strSQL);
                customerInfo.MaxMonitors = i_maxMonitors;
			}

			if (customerInfo.allowSharing != i_allowSharing)
			{
                string strSQL = String.Format("UPDATE customers SET allow_sharing={0} WHERE business_id={1}", i_allowSharing, i_businessId);
                Sql.instantCommand(strSQL);
                customerInfo.allowSharing = i_allowSharing;
			}
			return true;
		}
		
		/// <summary>
		/// Lists the other customers of the same reseller whose allowSharing is set, grouped in one
		/// Source element per source id in first-seen order: siblings on sources 0, 2 and 0 give
		/// Source 0 with two businesses and Source 2 with one. It returns null for a direct
		/// customer of reseller 1 when that reseller has one fixed name.
		/// </summary>
		public XmlElement getSiblingBusinesses(int i_businessId)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement result = doc.CreateElement("Reseller");
			doc.AppendChild(result);
			BusinessInfo businessInfo = GetBusinessInfo(i_businessId);
			int resellerId = businessInfo.resellerId;
			ResellerInfo resellerInfo = GetBusinessInfo(resellerId) as ResellerInfo;
			if (resellerId == 1 && resellerInfo.BusinessName == "VelveTra")
				return null;

			Hashtable sourceElement = new Hashtable();
			lock (m_businessInfo.SyncRoot)
			foreach(System.Collections.DictionaryEntry pair in m_businessInfo)
			{
				BusinessInfo info = pair.Value as BusinessInfo;
				if (info is CustomerInfo)
				{
					if (info.resellerId == resellerId && info.BusinessId != i_businessId)
					{
						if (!((CustomerInfo)info).allowSharing)
                            continue;

						XmlElement xmlSource = sourceElement[info.SourceId] as XmlElement;
						if (xmlSource == null)
						{
							sourceElement[info.SourceId] = xmlSource = doc.CreateElement("Source");
							xmlSource.SetAttribute("id", info.SourceId.ToString());
							result.AppendChild(xmlSource);
						}
						XmlElement xmlBusiness = doc.CreateElement("Business");
						xmlBusiness.SetAttribute("id", info.BusinessId.ToString());
						xmlBusiness.SetAttribute("name", info.BusinessName);
						xmlSource.AppendChild(xmlBusiness);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Background loop: after a one-minute start delay it runs a cycle, then waits six hours
		/// (21,600,000 ms), or one minute after a cycle the watchdog cancelled. Each cycle reads
		/// all recurring charges, maps payer id to payment status, and updates each cached reseller
		/// except business 1: payer -2 or -3 gives BLOCKING; payer -1 caps the status at ACTIVE; a
		/// listed payer with status 1 gives BLOCKING, with another status turns BLOCKING into
		/// ACTIVE; an unlisted payer caps at ACTIVE.
		/// </summary>
		public static void run(object i_param)
        {
            Watchdog.Start(30, 15, 90.0);
            System.Threading.Thread.Sleep(60000);
            DataConnection dataConnection = (DataConnection)i_param;
            int cycle = 0;
            while (true)
            {
                cycle += 1;
                string operationId = Diagnostics.StartOperation(String.Format("DataConnection.run_cycle_{0}", cycle));
                string operationName = String.Format("DataConnection_cycle_{0}", cycle);
                // Each cycle is registered with the watchdog here and unregistered in finally.
                System.Threading.CancellationToken cancellationToken = Watchdog.RegisterOperation(operationName, "DataConnection.run", 30);
                Diagnostics.CycleStart(cycle, "DataConnection.run");
                int resellersCount = 0;
                int updatesCount = 0;
                bool success = false;
                try
                {
                    Hashtable accountIds = new Hashtable();
                    Hashtable recurringPayerIds = new Hashtable();
                    Hashtable recurringIds = new Hashtable();
                    Hashtable recurringAmounts = new Hashtable();

                    // read recurrings status from PritaRio
                    MasterService.PritaRio.PayService payService = new MasterService.PritaRio.PayService();
                    payService.Url = "https://billing.example/PayService.asmx";
                    Diagnostics.Trace("[PAYSERVICE] Calling getRecurringsStatus...");
                    DateTime payStart = DateTime.Now;
                    // One call returns every recurring charge; a failure here ends the cycle in
                    // the catch below with no status changes.
                    System.Xml.XmlElement recurringsStatus = payService.getRecurringsStatus(dataConnection.m_payUser, dataConnection.m_payPassword);
                    double payDuration = (DateTime.Now - payStart).TotalSeconds;
                    Diagnostics.Trace(String.Format("[PAYSERVICE] Completed in {0:F1}s, got {1} recurrings", payDuration, recurringsStatus.ChildNodes.Count));
                    foreach (System.Xml.XmlElement xpayer in recurringsStatus.ChildNodes)
                    {
                        int payerId = Convert.ToInt32(xpayer.GetAttribute("payerId"));
                        int recurringId = Convert.ToInt32(xpayer.GetAttribute("recurringId"));
                        // An empty attribute counts as 0, so a payer without paymentStatus is not
                        // treated as status 1.
                        int paymentStatus = xpayer.GetAttribute("paymentStatus") == "" ? 0 : Convert.ToInt32(xpayer.GetAttribute("paymentStatus"));
                        double amount = xpayer.GetAttribute("amount") == "" ? 0 : Convert.ToDouble(xpayer.GetAttribute("amount"));
                        // A payer with several recurrings keeps the status of the last one listed.
                        accountIds[payerId] = paymentStatus;
                        recurringPayerIds[payerId] = recurringId;
                        recurringIds[recurringId] = amount;
                        recurringAmounts[recurringId] = paymentStatus == 1 ? amount : 0;
                    }

                    int isActiveCount = 0;
                    int isNotActiveCount = 0;
                    int isNotFoundCount = 0;
                    string strSQL = String.Format(@"select * from resellers as a1
                inner join business_info as a2
                on a1.business_id=a2.business_id");
                    Diagnostics.Trace("[RESELLERS] Querying resellers...");
                    DateTime queryStart = DateTime.Now;
                    DataSet ds = Sql.instantCommand(strSQL);
                    double queryDuration = (DateTime.Now - queryStart).TotalSeconds;
                    int rowCount = ds.Tables[0].Rows.Count;
                    Diagnostics.Trace(String.Format("[RESELLERS] Query returned {0} rows in {1:F1}s", rowCount, queryDuration));
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int businessId = (int)row["business_id"];
                        if (businessId == 1)
                        {
                            continue;
                        }
                        // Rows without a cached business are skipped.
                        BusinessInfo binfo = dataConnection.GetBusinessInfo(businessId);
                        if (binfo == null)
                        {
                            continue;
                        }
                        int accountStatus = binfo.AccountStatus;
                        int newStatus = accountStatus;
                        if (binfo.payerId == -2 || binfo.payerId == -3)
                        {
                            newStatus = (int)ACCOUNT_STATUS.BLOCKING;
                        }
                        else if (binfo.payerId == -1)
                        {
                            // Example: READ_ONLY (3) or BLOCKING (4) drops to ACTIVE (2), while
                            // UNVERIFY and VERIFY stay as they are.
                            if (accountStatus > (int)ACCOUNT_STATUS.ACTIVE)
                            {
                                newStatus = (int)ACCOUNT_STATUS.ACTIVE;
                            }
                        }
                        else
                        {
                            if (accountIds.Contains(binfo.payerId))
                            {
                                int paymentStatus = (int)accountIds[binfo.payerId];
                                if (paymentStatus == 1)
                                {
                                    newStatus = (int)ACCOUNT_STATUS.BLOCKING;
                                    isActiveCount += 1;
                                }
                                else
                                {
                                    isNotActiveCount += 1;
                                    if (accountStatus == (int)ACCOUNT_STATUS.BLOCKING)
                                    {
                                        newStatus = (int)ACCOUNT_STATUS.ACTIVE;
                                    }
                                }
                            } else {
                                isNotFoundCount += 1;
                                if (accountStatus > (int)ACCOUNT_STATUS.ACTIVE)
                                {
                                    newStatus = (int)ACCOUNT_STATUS.ACTIVE;
                                }
                            }
                        }

                        // Writes happen only on change, with a 100 ms pause after each write.
                        if (accountStatus != newStatus)
                        {
                            strSQL = String.Format("UPDATE business_info SET account_status={0} WHERE business_id={1}", newStatus, businessId);
                            Sql.instantCommand(strSQL);
                            binfo.AccountStatus = newStatus;
                            System.Threading.Thread.Sleep(100);
                        }

                        // White label follows the status: ACTIVE turns it off, BLOCKING turns it
                        // on, and other statuses leave it alone.
                        if (binfo is ResellerInfo)
                        {
                            if (newStatus == (int)ACCOUNT_STATUS.ACTIVE && ((ResellerInfo)binfo).useWhiteLabel)
                            {
                                strSQL = String.Format("UPDATE resellers SET use_white_label=FALSE WHERE business_id={0}", businessId);
                                Sql.instantCommand(strSQL);
                                ((ResellerInfo)binfo).useWhiteLabel = false;
                                System.Threading.Thread.Sleep(100);
                            }
                            if (newStatus == (int)ACCOUNT_STATUS.BLOCKING && !((ResellerInfo)binfo).useWhiteLabel)
                            {
                                strSQL = String.Format("UPDATE resellers SET use_white_label=TRUE WHERE business_id={0}", businessId);
                                Sql.instantCommand(strSQL);
                                ((ResellerInfo)binfo).useWhiteLabel = true;
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                    }
                    // Set only after every reseller row was processed; it decides the COMPLETED or
                    // FAILED label.
                    success = true;
                }
                catch (OperationCanceledException)
                {
                    Diagnostics.Trace(String.Format("[WATCHDOG-ABORT] Cycle {0} was cancelled by watchdog", cycle));
                    Diagnostics.TrackError("Watchdog", "Cycle cancelled by watchdog", null);
                    Log.Error(String.Format("DataConnection.run cycle {0} cancelled by watchdog", cycle));
                }
                catch (Exception ex)
                {
                    Diagnostics.Trace("[ERROR] DataConnection.run failed: " + ex.Message);
                    Diagnostics.TrackError("DataConnection", String.Format("Cycle {0} failed", cycle), ex);
                    Log.Error("DataConnection.run", ex);
                }
                finally
                {
                    Diagnostics.EndOperation(operationId, success ? "COMPLETED" : "FAILED");
                    Diagnostics.CycleEnd(cycle, "DataConnection.run", success, String.Format("resellers={0}, updates={1}", resellersCount, updatesCount));
                    Watchdog.UnregisterOperation(operationName);
                }

                // A watchdog cancellation shortens the wait to one minute so the next cycle comes
                // soon.
                if (cancellationToken.IsCancellationRequested)
                {
                    Diagnostics.Trace("[WATCHDOG] Sleeping 1 minute before next cycle due to cancellation");
                    System.Threading.Thread.Sleep(60000);
                }
                else
                {
                    System.Threading.Thread.Sleep(21600000);
                }
            }
        }

		
		private double getAmount(int i_screens, int i_paymentMethod)
		{
			double amount = 0;
			i_screens = Math.Max(1, i_screens);
            if (i_paymentMethod == (int)Method_Pricing.FULL_ACCOUNT || i_paymentMethod == (int)Method_Pricing.ACCOUNTS)
			{
				if (i_screens > 79)
				{
					amount = 299;
				}
				else if (i_screens > 39)
				{
					amount =  249;
				}
				else if (i_screens > 19)
				{
					amount =  199;
				}
				else if (i_screens > 9)
				{
					amount =  149;
				}
				else if (i_screens > 1)
				{
					amount =  99;
				}
				else
				{
					amount =  49;
				}
            }
            else if (i_paymentMethod == (int)Method_Pricing.SCREENS)
            {
				amount = 3 * i_screens;
            }
            else if (i_paymentMethod == (int)Method_Pricing.FEATURES)
            {
                double unroundValue = 2.8 * i_screens + 17.19 * Math.Pow(i_screens, 0.5);
                amount = Math.Round(unroundValue, 2);
            }
			return amount;
		}

		/// <summary>
		/// Forwards an event for the logged-in user's business to its business server: the value is
		/// the request body, and the service credentials, business id and event name go in the
		/// query string. It returns true whenever the upload does not throw.
		/// </summary>
		public bool sendEvent(string i_user, string i_password, string i_eventName, string i_eventValue)
		{
			BusinessUserInfo userInfo = getBusinessUserInfo(i_user, i_password);
			if (userInfo == null)
				return false;
			BusinessInfo businessInfo = GetBusinessInfo(userInfo.BusinessId);
			SourceInfo sourceInfo = GetSourceInfo(businessInfo.SourceId);
			string url = String.Format("https://{0}/WebService/sendEvent.ashx?adminUser={1}&adminPass={2}&businessId={3}&event={4}", 
				sourceInfo.businessDomain, m_serviceUser, m_servicePassword, userInfo.BusinessId, i_eventName);
			System.Net.WebClient client = new System.Net.WebClient();
			// UploadString sends the value with WebClient's default POST method.
			client.UploadString(url, i_eventValue);
			return true;
		}

		/// <summary>
		/// A customer without a web token accepts any token; otherwise the token must match
		/// exactly. An id that is not a cached customer throws.
		/// </summary>
		public bool isValidToken(int i_businessId, string i_webToken)
		{
			CustomerInfo customerInfo = GetBusinessInfo(i_businessId) as CustomerInfo;
			return (customerInfo.webToken == null || customerInfo.webToken == i_webToken);
		}

        /// <summary>
        /// Checks the service credentials instead of a user password, renames like
        /// RenameBusinessUser, and returns false for wrong credentials or an unknown user.
        /// </summary>
        public bool renameUser(string i_serviceUser, string i_servicePassword, string oldUserName, string newUserName)
        {
			if (i_serviceUser == m_serviceUser && i_servicePassword == m_servicePassword)
			{
				BusinessUserInfo userInfo = m_businessUsers[oldUserName.ToLower()] as BusinessUserInfo; 
				if (userInfo != null)
				{
					CreateBusinessUser(userInfo.BusinessId, newUserName, userInfo.UserPassword, userInfo.privilegeId, userInfo.accessMask);
					RemoveBusinessUser(oldUserName.ToLower());
					return true;
				}
			}
            return false;
        }

		/// <summary>
		/// True only when the business 1 row can be read and its name equals one fixed value.
		/// </summary>
		public bool TestDB()
		{
            string strSQL = "SELECT * FROM business_info WHERE business_id=1"; 
			DataSet ds = Sql.instantCommand(strSQL);
            if (ds.Tables[0].Rows.Count == 1)
            {
                DataRow row = ds.Tables[0].Rows[0];
                string businessName = (string)row["business_name"];
                if (businessName == "QuadeLin.com")
                    return true;
            }
            return false;
		}
	}
}
