/*
 * Keeps in-memory account records for businesses and turns them into JSON fragments and XML
 * elements. BusinessInfo holds the fields shared by all account kinds, plus a synchronized table
 * of its users keyed by lower-cased user id. CustomerInfo, ResellerInfo and AdminInfo extend it,
 * and each constructor fixes its own application id. Each override of toJson wraps base.toJson()
 * in a named object, and each override of toXml adds attributes and children to the element the
 * base creates, so the base output comes first. updateLastLogin writes the login date to the
 * database at most once per 24 hours per instance and records the caller's host address, which
 * toStatXml reports.
 */
using System;
using System.Collections;
using System.Xml;
using System.Data;
using System.Web;
using System.Web.Configuration;

namespace MasterService
{
    #region BusinessInfo
    public class BusinessInfo
    {
        protected int m_sourceId;
        protected int m_businessId;
        protected String m_businessName;
        protected String m_businessDescription;
        protected int m_accountStatus;
        /// <summary>
        /// Not set by this constructor; each subclass constructor assigns it, so a plain
        /// BusinessInfo reports 0.
        /// </summary>
        protected int m_applicationId;
        protected int m_resellerId;
        protected int m_payerId;
        protected int m_archiveState;
        /// <summary>
        /// Unwrapped storage behind m_businessUsers; after construction the code touches it only
        /// through the synchronized wrapper.
        /// </summary>
        private Hashtable m_asyncBusinessUsers;
        /// <summary>
        /// Thread-safe wrapper over m_asyncBusinessUsers. Keys are lower-cased user ids, so ids
        /// that differ only in letter case map to one entry.
        /// </summary>
        protected Hashtable m_businessUsers;
        /// <summary>
        /// Compared with DateTime.Now by updateLastLogin and by the subclasses' lastLogin output.
        /// </summary>
        protected DateTime m_lastLoginTime;
        /// <summary>
        /// Replaced with a "userHostAddress=...\n" line once updateLastLogin runs inside an HTTP
        /// request; until then toStatXml reports "N/A".
        /// </summary>
        protected string m_userHostAddress = "N/A";
        /// <summary>
        /// Copies the given fields and creates an empty user table; m_applicationId is left for the
        /// subclass to assign.
        /// </summary>
        public BusinessInfo(int i_businessId, String i_businessName, int i_sourceId, String i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState, DateTime i_lastLoginTime)
        {
            m_businessId = i_businessId;
            m_businessName = i_businessName;
            m_sourceId = i_sourceId;
            m_businessDescription = i_businessDescription;
            m_accountStatus = i_accountStatus;
            m_resellerId = i_resellerId;
            m_payerId = i_payerId;
            m_archiveState = i_archiveState;
            m_lastLoginTime = i_lastLoginTime;

            m_asyncBusinessUsers = new Hashtable();
            // Both fields refer to the same storage, so entries written through the wrapper are
            // also in the inner table.
            m_businessUsers = Hashtable.Synchronized(m_asyncBusinessUsers);
        }

        /// <summary>
        /// Adds or replaces the user under its lower-cased UserId, so adding "Bob" after "bob"
        /// overwrites the first entry.
        /// </summary>
        public void addUserBusiness(BusinessUserInfo i_businessUserInfo)
        {
            m_businessUsers[i_businessUserInfo.UserId.ToLower()] = i_businessUserInfo;
        }

        /// <summary>
        /// Removes by the same lower-cased key that addUserBusiness used; a Hashtable ignores a key
        /// it does not hold.
        /// </summary>
        public void removeUserBusiness(BusinessUserInfo i_businessUserInfo)
        {
            m_businessUsers.Remove(i_businessUserInfo.UserId.ToLower());
        }


        #region Public Properties
        public int BusinessId
        {
            get { return m_businessId; }
        }
        public int resellerId
        {
            get { return m_resellerId; }
            set
            {
                m_resellerId = value;
            }
        }

        public int payerId
        {
            get { return m_payerId; }
            set
            {
                m_payerId = value;
            }
        }

        public int archiveState
        {
            get { return m_archiveState; }
            set
            {
                m_archiveState = value;
            }
        }

        public int SourceId
        {
            get { return m_sourceId; }
            set
            {
                m_sourceId = value;
            }
        }

        public String BusinessName
        {
            get { return m_businessName; }
            set
            {
                m_businessName = value;
            }
        }

        public String BusinessDescription
        {
            get { return m_businessDescription; }
        }

        public int AccountStatus
        {
            get { return m_accountStatus; }
            set
            {
                m_accountStatus = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the members of a JSON object without the surrounding braces, so subclasses can
        /// splice them into their own object. Name and description go through
        /// JavaScriptStringEncode, so quotes and control characters cannot end the string literals
        /// early. The numeric fields are written as bare numbers, e.g. businessId 7 gives
        /// "businessId":7. Unlike toXml, the output includes sourceId.
        /// </summary>
        public virtual String toJson()
        {
            String jsonResult = String.Format(
                "\"businessId\":{0}, " +
                "\"name\":\"{1}\", " +
                "\"description\":\"{2}\", " +
                "\"accountStatus\":{3}, " +
                "\"archiveState\":{4}, " +
                "\"applicationId\":{5}, " +
                "\"resellerId\":{6}, " +
                "\"payerId\":{7}, " +
                "\"sourceId\":{8}",
                m_businessId,
                HttpUtility.JavaScriptStringEncode(m_businessName),
                HttpUtility.JavaScriptStringEncode(m_businessDescription),
                m_accountStatus,
                m_archiveState,
                m_applicationId,
                m_resellerId,
                m_payerId,
                m_sourceId);

            return jsonResult;
        }


        /// <summary>
        /// Creates a BusinessInfo element owned by i_doc but not yet attached to it, with one
        /// attribute per field and no sourceId. Subclass overrides call this first and then add
        /// their own attributes and children.
        /// </summary>
        public virtual XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement resultElement = i_doc.CreateElement("BusinessInfo");
            resultElement.SetAttribute("businessId", m_businessId.ToString());
            resultElement.SetAttribute("name", m_businessName);
            resultElement.SetAttribute("businessDescription", m_businessDescription);
            resultElement.SetAttribute("accountStatus", m_accountStatus.ToString());
            resultElement.SetAttribute("archiveState", m_archiveState.ToString());
            resultElement.SetAttribute("applicationId", m_applicationId.ToString());
            resultElement.SetAttribute("resellerId", m_resellerId.ToString());
            resultElement.SetAttribute("payerId", m_payerId.ToString());

            return resultElement;
        }

        /// <summary>
        /// Appends one element per user to i_xmlUsers and tags each with this business's id, so
        /// users of several businesses can share one parent element.
        /// </summary>
        public void appendUsersXml(XmlDocument i_doc, XmlElement i_xmlUsers)
        {
            // Enumerating a synchronized Hashtable is not thread-safe by itself; holding SyncRoot
            // keeps addUserBusiness and removeUserBusiness from changing the table during the
            // loop.
            lock (m_businessUsers.SyncRoot)
            foreach (DictionaryEntry userInfo in m_businessUsers)
            {
                BusinessUserInfo businessUserInfo = userInfo.Value as BusinessUserInfo;

                XmlElement xmlResultBusinessUser = businessUserInfo.toXml(i_doc);
                xmlResultBusinessUser.SetAttribute("businessId", m_businessId.ToString());
                i_xmlUsers.AppendChild(xmlResultBusinessUser);
            }
        }

        /// <summary>
        /// Refreshes the stored login time no more than once a day and records the current
        /// request's client address.
        /// </summary>
        public void updateLastLogin()
        {
            TimeSpan loginTime = DateTime.Now - m_lastLoginTime;
            // Writes only when the stored time is over 24 hours old: a login 30 hours ago gives
            // TotalHours 30 > 24, so the time is reset and written; a login 2 hours ago skips the
            // write.
            if (loginTime.TotalHours > 24)
            {
                // Any exception from the update is swallowed, so callers never see a failure from
                // this method.
                try
                {
                    // The in-memory time is set before the SQL runs, so the next write waits
                    // another 24 hours even if this one fails.
                    m_lastLoginTime = DateTime.Now;
                    // Only the date part is stored, in the current culture's short date format.
                    String strSQL = String.Format("UPDATE business_info SET last_login_time='{0}' WHERE  business_id={1}",
                                                  m_lastLoginTime.ToShortDateString(),
                                                  m_businessId);
                    Sql.instantCommand(strSQL);
                }
                catch (Exception)
                {
                }
            }

            // Outside an HTTP request HttpContext.Current is null, and the previously recorded
            // address is kept.
            if (HttpContext.Current != null)
            {
                if (HttpContext.Current.Request != null && HttpContext.Current.Request.UserHostAddress != null)
                {
                    m_userHostAddress = $"userHostAddress={HttpContext.Current.Request.UserHostAddress}\n";
                }
            }
        }

        #endregion

    }
    #endregion

    #region CustomerInfo
    /// <summary>
    /// A customer account. It adds quotas, studio settings, a web token and a caller-supplied table
    /// of WeatherInfo entries, and sets its application id to the CUSTOMER account type.
    /// </summary>
    public class CustomerInfo : BusinessInfo
    {
        /// <summary>
        /// The caller's table object itself is stored. toXml emits one element per entry and uses
        /// the entry's key as its id.
        /// </summary>
        private Hashtable m_weathers;
        private int m_maxMonitors;
        private int m_maxDataStorage;
        private int m_fromTemplateId;
        private int m_studioType;
        private string m_webToken;
        private bool m_allowSharing;
        private int m_adNetCustomerId = -1;
        private string m_adNetCustomerToken = null;

        public CustomerInfo(Hashtable i_weathers, int i_businessId, String i_businessName, int i_sourceId, String i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState, int i_maxMonitors, int i_maxDataStorage, int i_fromTemplateId, int i_studioType, string i_webToken, bool i_allowSharing, int i_adNetCustomerId, string i_adNetCustomerToken, DateTime i_lastLoginTime)
            : base(i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_lastLoginTime)
        {
            m_weathers = i_weathers;
            m_maxMonitors = i_maxMonitors;
            m_maxDataStorage = i_maxDataStorage;
            m_fromTemplateId = i_fromTemplateId;
            m_studioType = i_studioType;
            m_webToken = i_webToken;
            m_allowSharing = i_allowSharing;
            m_adNetCustomerId = i_adNetCustomerId;
            m_adNetCustomerToken = i_adNetCustomerToken;
            // Fixes the application id that toJson and toXml emit for every customer.
            m_applicationId = (int)BusinessAccountType.CUSTOMER;
        }

        public int FromTemplateId
        {
            get { return m_fromTemplateId; }
            set { m_fromTemplateId = value; }
        }

        public int MaxMonitors
        {
            get { return m_maxMonitors; }
            set { m_maxMonitors = value; }
        }

        public int studioType
        {
            get { return m_studioType; }
            set { m_studioType = value; }
        }

        public string webToken
        {
            get { return m_webToken; }
            set { m_webToken = value; }
        }

        public bool allowSharing
        {
            get { return m_allowSharing; }
            set { m_allowSharing = value; }
        }

        public int adNetCustomerId
        {
            get { return m_adNetCustomerId; }
            set { m_adNetCustomerId = value; }
        }

        public string adNetCustomerToken
        {
            get { return m_adNetCustomerToken; }
            set { m_adNetCustomerToken = value; }
        }

        /// <summary>
        /// Wraps the base members in a "businessInfo" object and adds the customer fields. The
        /// doubled braces in the format string produce literal { and }. lastLogin is the whole
        /// number of minutes since the last login when that is under 365 days, otherwise "N/A";
        /// e.g. 90.5 minutes ago gives "90". loginTime is the raw DateTime as formatted by
        /// String.Format in the current culture.
        /// </summary>
        public override String toJson()
        {
            String lastLogin = "N/A";
            TimeSpan timeSpan = DateTime.Now - m_lastLoginTime;
            if (timeSpan.TotalDays < 365)
            {
                lastLogin = ((int)timeSpan.TotalMinutes).ToString();
            }
            String jsonResult = String.Format(
                "\"businessInfo\":{{{0}, " +
                "\"fromTemplateId\":{1}, " +
                "\"maxMonitors\":{2}, " +
                "\"maxDataStorage\":{3}, " +
                "\"studioType\":{4}, " +
                "\"webToken\":\"{5}\", " +
                "\"allowSharing\":{6}, " +
                "\"lastLogin\":\"{7}\", " +
                "\"loginTime\":\"{8}\" " +
                "}}",
                base.toJson(),
                m_fromTemplateId,
                m_maxMonitors,
                m_maxDataStorage,
                m_studioType,
                m_webToken,
                m_allowSharing ? "true" : "false",
                lastLogin,
                m_lastLoginTime);

            return jsonResult;
        }

        /// <summary>
        /// Extends the base element with the customer attributes and computes lastLogin the same
        /// way as toJson. It then appends a Weathers child that holds each weather's XML, with the
        /// table key as the id attribute; an empty table still yields an empty Weathers element.
        /// </summary>
        public override XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement resultElement = base.toXml(i_doc);
            resultElement.SetAttribute("fromTemplateId", m_fromTemplateId.ToString());
            resultElement.SetAttribute("maxMonitors", m_maxMonitors.ToString());
            resultElement.SetAttribute("maxDataStorage", m_maxDataStorage.ToString());
            // Derived flag: "1" only when studioType is exactly 1, "0" for any other value; the
            // raw studioType is written alongside it.
            resultElement.SetAttribute("studioLite", m_studioType == 1 ? "1" : "0");
            resultElement.SetAttribute("studioType", m_studioType.ToString());
            resultElement.SetAttribute("allowSharing", m_allowSharing ? "1" : "0");
            String lastLogin = "N/A";
            TimeSpan timeSpan = DateTime.Now - m_lastLoginTime;
            if (timeSpan.TotalDays < 365)
            {
                lastLogin = ((int)timeSpan.TotalMinutes).ToString();
            }
            resultElement.SetAttribute("lastLogin", lastLogin);
            XmlElement xmlWeathers = i_doc.CreateElement("Weathers");

            foreach (DictionaryEntry weather in m_weathers)
            {
                // A value that is not a WeatherInfo makes the 'as' cast yield null, and the toXml
                // call on the next line then throws.
                WeatherInfo weatherInfo = weather.Value as WeatherInfo;
                XmlElement xmlWeatherInfo = weatherInfo.toXml(i_doc);
                xmlWeatherInfo.SetAttribute("id", weather.Key.ToString());
                xmlWeathers.AppendChild(xmlWeatherInfo);
            }

            resultElement.AppendChild(xmlWeathers);
            return resultElement;
        }

        /// <summary>
        /// Builds a reduced element for statistics listings with quotas, status and the host
        /// address recorded by updateLastLogin. lastLogin is written as the literal "N/A", and no
        /// weathers are included.
        /// </summary>
        public XmlElement toStatXml(XmlDocument i_doc)
        {
            XmlElement resultElement = i_doc.CreateElement("BusinessInfo");
            resultElement.SetAttribute("businessId", m_businessId.ToString());
            resultElement.SetAttribute("name", m_businessName);
            resultElement.SetAttribute("maxMonitors", m_maxMonitors.ToString());
            resultElement.SetAttribute("maxDataStorage", m_maxDataStorage.ToString());
            resultElement.SetAttribute("accountStatus", m_accountStatus.ToString());
            resultElement.SetAttribute("lastLogin", "N/A");
            resultElement.SetAttribute("userHostAddress", m_userHostAddress);
            return resultElement;
        }

    }
    #endregion

    #region ResellerInfo
    /// <summary>
    /// A reseller account. It holds its provider id, themes, privileges, templates, a table of
    /// installed-app flags and white-label studio markup, and writes all of them to XML.
    /// </summary>
    public class ResellerInfo : BusinessInfo
    {
        protected long m_providerId;
        /// <summary>
        /// Caller-supplied table of ThemeInfo entries keyed by theme id; read by toXml and getInfo.
        /// </summary>
        private Hashtable m_themes;
        /// <summary>
        /// -1 means no default privilege is set; getPrivilegeInfo then has no valid fallback for an
        /// unknown id.
        /// </summary>
        private int m_defaultPrivilegeId = -1;
        private int m_themeId = -1;
        private int m_adNetAccountId = -1;
        private string m_adNetAccountToken = null;
        private int m_pricingMethod = 0;
        private string m_customStudio;
        private bool m_useWhiteLabel;
        private ArrayList m_asyncTemplateList;
        /// <summary>
        /// Synchronized wrapper over m_asyncTemplateList; only the wrapper is exposed, through
        /// templateList.
        /// </summary>
        private ArrayList m_templateList;

        private Hashtable m_asyncPrivilegeList;
        /// <summary>
        /// Privileges keyed by int privilege id, filled by addPrivilege and emptied by
        /// removePrivilegeInfo.
        /// </summary>
        private Hashtable m_privilegeList;


        private Hashtable m_asyncInstalledAppList;
        /// <summary>
        /// Maps app id to an installed flag. The constructor seeds a fixed set of ids, and setApp
        /// adds or changes entries.
        /// </summary>
        private Hashtable m_installedAppList;

        /// <summary>
        /// Largest amount below the current one seen since m_beginAmount; 0 means none has been
        /// tracked since the last reset.
        /// </summary>
        private double m_maxAmount;
        private DateTime m_beginAmount;

        public ResellerInfo(long i_providerId, Hashtable i_themes,
            int i_businessId, String i_businessName, int i_sourceId, String i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState,
            String i_customStudio, bool i_useWhiteLabel, int i_defaultPrivilegeId, int i_themeId, int i_adNetAccountId, string i_adNetAccountToken, int i_pricingMethod, DateTime i_lastLoginTime)
            : base(i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_lastLoginTime)
        {
            m_providerId = i_providerId;
            m_themes = i_themes;
            m_customStudio = i_customStudio;
            m_applicationId = (int)BusinessAccountType.RESELLER;
            m_useWhiteLabel = i_useWhiteLabel;

            m_defaultPrivilegeId = i_defaultPrivilegeId;
            m_themeId = i_themeId;
            m_adNetAccountId = i_adNetAccountId;
            m_adNetAccountToken = i_adNetAccountToken;
            m_pricingMethod = i_pricingMethod;

            m_asyncTemplateList = new ArrayList();
            m_templateList = ArrayList.Synchronized(m_asyncTemplateList);

            m_asyncPrivilegeList = new Hashtable();
            m_privilegeList = Hashtable.Synchronized(m_asyncPrivilegeList);

            m_asyncInstalledAppList = new Hashtable();
            m_installedAppList = Hashtable.Synchronized(m_asyncInstalledAppList);

            // Every new reseller starts with this fixed set of app ids marked installed; setApp
            // can later change these entries or add others.
            m_installedAppList[10005] = true;
            m_installedAppList[10010] = true;
            m_installedAppList[10020] = true;
            m_installedAppList[10030] = true;
            m_installedAppList[10040] = true;
            m_installedAppList[10050] = true;
            m_installedAppList[10060] = true;
            m_installedAppList[10070] = true;
            m_installedAppList[10080] = true;
            m_installedAppList[10090] = true;
            m_installedAppList[10100] = true;
            m_installedAppList[10110] = true;
            m_installedAppList[10120] = true;
            m_installedAppList[10130] = true;
            m_installedAppList[10140] = true;
            m_installedAppList[10145] = true;
            m_installedAppList[12100] = true;
            m_installedAppList[10195] = true;
            m_installedAppList[12010] = true;
            m_maxAmount = 0;
            m_beginAmount = DateTime.Now;
        }

        /// <summary>
        /// Creates a PrivilegeInfo and stores it under its id, replacing any earlier entry with the
        /// same id.
        /// </summary>
        public void addPrivilege(int i_privilegeId, String i_privilegeName, String i_privilegeData)
        {
            PrivilegeInfo privilegeInfo = new PrivilegeInfo(i_privilegeId, i_privilegeName, i_privilegeData);
            m_privilegeList[i_privilegeId] = privilegeInfo;
        }

        /// <summary>
        /// Resolves a privilege with a fallback to the default. An id that is in the table returns
        /// its own entry; an unknown id or -1 uses m_defaultPrivilegeId instead. Example: with
        /// default 3, a request for 9 that is not stored returns entry 3; a request for -1 while
        /// the default is also -1 looks up key -1. Returns null when the resolved id has no entry.
        /// </summary>
        public PrivilegeInfo getPrivilegeInfo(int i_privilegeId)
        {
            int privilegeId = -1;
            if (i_privilegeId != -1)
            {
                privilegeId = i_privilegeId;
                // The Hashtable indexer returns null for a missing key instead of throwing, and
                // this test relies on that.
                if (m_privilegeList[privilegeId] == null)
                {
                    privilegeId = m_defaultPrivilegeId;
                }
            }
            else if (m_defaultPrivilegeId != -1)
            {
                privilegeId = m_defaultPrivilegeId;
            }

            return m_privilegeList[privilegeId] as PrivilegeInfo;
        }

        public void removePrivilegeInfo(int i_privilegeId)
        {
            m_privilegeList.Remove(i_privilegeId);
        }

        public int defaultPrivilegeId
        {
            get { return m_defaultPrivilegeId; }
            set { m_defaultPrivilegeId = value; }
        }

        public int themeId
        {
            get { return m_themeId; }
            set { m_themeId = value; }
        }

        public int adNetAccountId
        {
            get { return m_adNetAccountId; }
            set { m_adNetAccountId = value; }
        }

        public string adNetAccountToken
        {
            get { return m_adNetAccountToken; }
            set { m_adNetAccountToken = value; }
        }

        public int pricingMethod
        {
            get { return m_pricingMethod; }
            set { m_pricingMethod = value; }
        }

        public ArrayList templateList
        {
            get { return m_templateList; }
        }

        public string customStudio
        {
            get { return m_customStudio; }
            set { m_customStudio = value; }
        }

        public bool useWhiteLabel
        {
            get { return m_useWhiteLabel; }
            set { m_useWhiteLabel = value; }
        }

        /// <summary>
        /// Adds or overwrites the flag for one app id. Passing false keeps the id listed with
        /// installed="0" instead of removing it.
        /// </summary>
        public void setApp(int i_appId, bool i_installed)
        {
            m_installedAppList[i_appId] = i_installed;
        }


        /// <summary>
        /// Wraps the base members in a "resellerInfo" object. customStudio is sent as Base64 of its
        /// UTF-8 bytes, so its markup needs no JSON escaping; a null customStudio makes GetBytes
        /// throw. pricingMethod is written as a quoted string, e.g. 2 gives "2".
        /// </summary>
        public override string toJson()
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(m_customStudio);
            string encodingCustomStudio = Convert.ToBase64String(buffer);
            String jsonResult = String.Format(
                "\"resellerInfo\":{{ {0}, " +
                "\"providerId\": {1}, " +
                "\"whiteLabel\": {2}, " +
                "\"customStudio\": \"{3}\", " +
                "\"pricingMethod\": \"{4}\" " +
                "}}",
                base.toJson(),
                m_providerId,
                m_useWhiteLabel ? "true" : "false",
                encodingCustomStudio, pricingMethod);

            return jsonResult;
        }


        /// <summary>
        /// Builds the full reseller element: the base attributes and providerId, then the
        /// WhiteLabel, Privileges, Themes and InstalledApps children in that order.
        /// </summary>
        public override XmlElement toXml(XmlDocument i_doc)
        {
            XmlElement resultElement = base.toXml(i_doc);
            resultElement.SetAttribute("providerId", m_providerId.ToString());

            XmlElement xmlWhiteLabel = i_doc.CreateElement("WhiteLabel");
            xmlWhiteLabel.SetAttribute("enabled", m_useWhiteLabel ? "1" : "0");
            // The string is parsed as XML markup rather than escaped as text, so it must be a
            // well-formed fragment or InnerXml throws.
            xmlWhiteLabel.InnerXml = m_customStudio;
            resultElement.AppendChild(xmlWhiteLabel);

            XmlElement xmlPrivileges = i_doc.CreateElement("Privileges");
            xmlPrivileges.SetAttribute("defaultPrivilegeId", m_defaultPrivilegeId.ToString());

            // Holding SyncRoot keeps addPrivilege and removePrivilegeInfo from changing the table
            // while it is enumerated.
            lock (m_privilegeList.SyncRoot)
            foreach (DictionaryEntry privilege in m_privilegeList)
            {
                PrivilegeInfo privilegeInfo = privilege.Value as PrivilegeInfo;
                xmlPrivileges.AppendChild(privilegeInfo.toXml(i_doc));
            }
            resultElement.AppendChild(xmlPrivileges);

            XmlElement xmlThemes = i_doc.CreateElement("Themes");
            xmlThemes.SetAttribute("defaultThemeId", m_themeId.ToString());

            foreach (DictionaryEntry theme in m_themes)
            {
                ThemeInfo themeInfo = theme.Value as ThemeInfo;
                XmlElement xmlThemeInfo = themeInfo.toXml(i_doc);
                xmlThemeInfo.SetAttribute("id", theme.Key.ToString());
                xmlThemes.AppendChild(xmlThemeInfo);
            }

            resultElement.AppendChild(xmlThemes);

            XmlElement xmlApps = i_doc.CreateElement("InstalledApps");
            // Locked for the same reason as the privileges: setApp could otherwise modify the
            // table during enumeration.
            lock (m_installedAppList.SyncRoot)
            foreach (DictionaryEntry entry in m_installedAppList)
            {
                XmlElement xmlApp = i_doc.CreateElement("App");
                xmlApp.SetAttribute("id", entry.Key.ToString());
                xmlApp.SetAttribute("installed", ((bool)entry.Value) ? "1" : "0");
                xmlApps.AppendChild(xmlApp);
            }
            resultElement.AppendChild(xmlApps);
            return resultElement;
        }

        /// <summary>
        /// A shorter variant of toXml. It has the same base attributes and WhiteLabel child, a
        /// single theme element in place of the Themes list, no privileges, and the installed apps.
        /// </summary>
        public XmlElement getInfo(XmlDocument i_doc)
        {
            XmlElement resultElement = base.toXml(i_doc);
            resultElement.SetAttribute("providerId", m_providerId.ToString());

            XmlElement xmlWhiteLabel = i_doc.CreateElement("WhiteLabel");
            xmlWhiteLabel.SetAttribute("enabled", m_useWhiteLabel ? "1" : "0");
            xmlWhiteLabel.InnerXml = m_customStudio;
            resultElement.AppendChild(xmlWhiteLabel);

            // The key looked up is the smaller of 1 and m_themeId, e.g. 5 gives 1 and 0 gives 0. A
            // key with no entry makes themeInfo null, and the next line then throws.
            int themeId = Math.Min(1, m_themeId);
            ThemeInfo themeInfo = m_themes[themeId] as ThemeInfo;
            resultElement.AppendChild(themeInfo.toXml(i_doc));

            XmlElement xmlApps = i_doc.CreateElement("InstalledApps");
            lock (m_installedAppList.SyncRoot)
            foreach (DictionaryEntry entry in m_installedAppList)
            {
                XmlElement xmlApp = i_doc.CreateElement("App");
                xmlApp.SetAttribute("id", entry.Key.ToString());
                xmlApp.SetAttribute("installed", ((bool)entry.Value) ? "1" : "0");
                xmlApps.AppendChild(xmlApp);
            }
            resultElement.AppendChild(xmlApps);
            return resultElement;
        }

        /// <summary>
        /// Decides which amount to keep. A new amount at or above the current one is accepted at
        /// once and resets the tracking. A lower amount is only tracked, keeping the largest in
        /// m_maxAmount, and the current amount is returned until more than 4 days have passed since
        /// m_beginAmount; then the tracked maximum is returned. Example: current 100, then 80 and
        /// 90 within 4 days both return 100; a call with 70 five days later returns 90.
        /// </summary>
        public double getMaxAmountV1(double i_currentAmount, double i_newAmount)
        {
            if (i_newAmount >= i_currentAmount)
            {
                m_beginAmount = DateTime.Now;
                m_maxAmount = 0;
                return i_newAmount;
            }

            // Starts the 4-day window at the first lower amount after a reset. A new amount of 0
            // leaves m_maxAmount at 0, so every such call restarts the window.
            if (m_maxAmount == 0)
            {
                m_beginAmount = DateTime.Now;
            }

            m_maxAmount = Math.Max(m_maxAmount, i_newAmount);
            if ((DateTime.Now - m_beginAmount).TotalDays > 4)
            {
                double maxAmount = m_maxAmount;
                m_beginAmount = DateTime.Now;
                m_maxAmount = 0;
                return maxAmount;
            }

            return i_currentAmount;
        }

        /// <summary>
        /// Same rule as getMaxAmountV1, except the 4-day window runs from the last reset:
        /// construction, an accepted higher amount or a returned maximum. Example: 5 days after
        /// construction, a first call with current 100 and new 80 returns 80 at once.
        /// </summary>
        public double getMaxAmountV2(double currentAmount, double newAmount)
        {
            if (newAmount >= currentAmount)
            {
                m_beginAmount = DateTime.Now;
                m_maxAmount = 0;
                return newAmount;
            }

            m_maxAmount = Math.Max(m_maxAmount, newAmount);
            if ((DateTime.Now - m_beginAmount).TotalDays > 4)
            {
                double maxAmount = m_maxAmount;
                m_beginAmount = DateTime.Now;
                m_maxAmount = 0;
                return maxAmount;
            }

            return currentAmount;
        }

    }
    #endregion

    #region AdminInfo
    /// <summary>
    /// An administrator account: a reseller with white label forced on and pricing method 0.
    /// </summary>
    public class AdminInfo : ResellerInfo
    {
        public AdminInfo(long i_providerId, Hashtable i_themes,
            int i_businessId, String i_businessName, int i_sourceId, String i_businessDescription, int i_accountStatus, int i_resellerId, int i_payerId, int i_archiveState,
            String i_customStudio, int i_defaultPrivilegeId, int i_themeId, int i_adNetAccountId, string i_adNetAccountToken, DateTime i_lastLoginTime)
            : base(i_providerId, i_themes, i_businessId, i_businessName, i_sourceId, i_businessDescription, i_accountStatus, i_resellerId, i_payerId, i_archiveState, i_customStudio, true, i_defaultPrivilegeId, i_themeId, i_adNetAccountId, i_adNetAccountToken, 0, i_lastLoginTime)
        {
            // Assigned after the base constructor has set the RESELLER id, so this value replaces
            // it.
            m_applicationId = 1;  // FOR ADMINISTRATOR

        }
    }
    #endregion
}
