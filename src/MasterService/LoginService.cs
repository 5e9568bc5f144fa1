/*
 * Exposes SOAP web methods that sign business users in and return their business, reseller, source
 * and app data as XML, along with admin operations and token generation. Most methods first read a
 * UniKey from application state and stop early when IsPresent is false. They then decrypt their
 * one encrypted argument through the shared CryptoManager into a string array: field 0 is a server
 * token, 1 a user name, 2 a password, and later fields are specific to each method. A
 * DataConnection kept in application state supplies the data, and the shared EventViewer receives
 * log entries. Most methods catch and log errors, returning a default value; admin methods act
 * only for users of business id 1.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Configuration;
using System.Web.Configuration;
using System.IO;
using System.Data;
using System.Security.Cryptography;
using Npgsql;
using Unikey.Net;


namespace MasterService
{
    /// <summary>
    /// One instance serves each request, and everything shared between requests (key, crypto
    /// manager, data connection, event viewer) is read from the Application state rather than held
    /// here.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class LoginService : System.Web.Services.WebService
    {
        /// <summary>
        /// Taken from application state in the constructor; it stays null if that entry is missing
        /// or of another type, and only RequestToken checks for null before logging.
        /// </summary>
        private EventViewer m_eventViewer;

        /// <summary>
        /// Any exception while reading application state is swallowed, so construction never fails;
        /// methods that log later depend on the entry having been set.
        /// </summary>
        public LoginService()
        {
            try
            {
                if (Application != null)
                {
                    m_eventViewer = Application["eventViewer"] as EventViewer;
                }
            }
            catch (System.Exception)
            {
            }
        }
        #region DEPRECATED
        /// <summary>
        /// Returns the business id for the decrypted credentials, or -1 when the key is absent, the
        /// credentials match no user, or anything throws.
        /// </summary>
        [WebMethod]
        public int GetBusinessId(string i_encryptedData)
        {
            // Stays -1 unless every step succeeds, because the catch block falls through to the
            // return below with this value.
            int businessId = -1;
            try
            {
               UniKey key = (Application["uniKey"] as UniKey);
               if (key.IsPresent() == false) return -1;
               // The decrypted array is indexed directly, so fewer than three fields throws
               // IndexOutOfRangeException, which the catch turns into a -1 result.
               string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);                  
               string userName = result[1];
               string password = result[2];
            
               DataConnection dc = (DataConnection)Application["dataConnection"];

               BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);
               // A null user means the name or password did not match; the password is left out of
               // the log message.
               if (businessUserInfo == null)
               {
                  m_eventViewer.log("Invalid User:" + userName + " or Password", 1);                        
                  return -1;
               }
               BusinessInfo businessInfo = dc.GetBusinessInfo(businessUserInfo.BusinessId);
               // Records the login on the business record before the id is returned, so a
               // successful call here counts as a login.
               businessInfo.updateLastLogin();
               businessId = businessInfo.BusinessId;

               m_eventViewer.log("GetBusinessId: " + businessId.ToString(), 4);                    
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return businessId;
        }
        #endregion

        #region DEPRECATED
        /// <summary>
        /// Builds a business XML tree with reseller branding, privilege and source data and returns
        /// it serialized; unlike getBusinessInfo3 it neither records a login nor adds AdNet or Apps
        /// elements.
        /// </summary>
        [WebMethod]
        public string GetBusinessInfo(int i_businessId)
        {
            XmlDocument doc = new XmlDocument();
            DataConnection dc;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                #endregion    
        
              
                XmlElement businessInfoElement;

                dc = (DataConnection)Application["dataConnection"];

                // An unknown id returns null here, which leads to the else branch that logs it and
                // leaves the document empty.
                BusinessInfo info = dc.GetBusinessInfo(i_businessId);
                if (info != null)
                {
                    businessInfoElement = info.toXml(doc);
                
                    XmlElement resellerInfoElement = null;
                    // The business's reseller is looked up through the same call as any business;
                    // the as cast yields null when the record is not a ResellerInfo.
                    ResellerInfo resellerInfo = (dc.GetBusinessInfo(info.resellerId) as ResellerInfo);
                    resellerInfoElement = doc.CreateElement("ResellerInfo");
                    XmlElement resellerElement = null;
               
                    // Branding comes from the business's own reseller only when that reseller uses
                    // white labelling; otherwise reseller id 1 supplies it.
                    if (resellerInfo != null && resellerInfo.useWhiteLabel)
                    {
                        resellerElement = resellerInfo.getInfo(doc);
                    }
                    else
                    {
                        // If business 1 is not a ResellerInfo this is null and the next call
                        // throws, ending in the catch with an empty document.
                        ResellerInfo ri = (dc.GetBusinessInfo(1) as ResellerInfo);
                        resellerElement = ri.getInfo(doc);
                    }
                    resellerInfoElement.AppendChild(resellerElement);

                    // The privilege is taken from the real reseller's default even when the
                    // branding came from reseller 1, so it is skipped when the reseller lookup
                    // failed.
                    if (resellerInfo != null)
                    {
                        PrivilegeInfo pr = resellerInfo.getPrivilegeInfo(resellerInfo.defaultPrivilegeId);
                        if (pr != null)
                        {
                            resellerElement.AppendChild(pr.toXml(doc));
                        }
                    }

                    // This element is always created above, so the check always passes and the
                    // reseller block is always attached.
                    if (resellerInfoElement != null)
                    {
                        businessInfoElement.AppendChild(resellerInfoElement);
                    }
                
                    // A source is optional; when the lookup returns null the business element
                    // simply has no source child.
                    SourceInfo si = dc.GetSourceInfo(info.SourceId);
                    if (si != null)
                    {
                        XmlElement sourceElement = si.toXml(doc);
                        businessInfoElement.AppendChild(sourceElement);
                    }

                    doc.AppendChild(businessInfoElement);
                }
                else
                {
                    m_eventViewer.log(String.Format("GetBusinessInfo({0}) does not exsit", i_businessId), 1);
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            // With no root appended (unknown id, missing key path excluded, or an exception) this
            // serializes an empty document.
            return doc.OuterXml;
        }
        #endregion



        /// <summary>
        /// Same result as GetBusinessInfo3 with the version fixed at "4.50", which decides which
        /// apps are listed.
        /// </summary>
        [WebMethod]
        public XmlElement GetBusinessInfo2(int i_businessId)
        {
            return this.getBusinessInfo3(i_businessId, "4.50");
        }

        /// <summary>
        /// Public entry point; all the work happens in the private getBusinessInfo3 with the
        /// caller's version string.
        /// </summary>
        [WebMethod]
        public XmlElement GetBusinessInfo3(int i_businessId, string i_version)
        {
            return this.getBusinessInfo3(i_businessId, i_version);
        }

        /// <summary>
        /// Builds the business XML with login recorded, AdNet domain, reseller branding and
        /// privilege, source and the apps that support i_version; returns the root element, or null
        /// when the key is absent, the id is unknown or an exception stops the build before the
        /// root is appended.
        /// </summary>
        private XmlElement getBusinessInfo3(int i_businessId, string i_version)
        {
            XmlDocument doc = new XmlDocument();
            DataConnection dc;
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                
                XmlElement businessInfoElement;

                dc = (DataConnection)Application["dataConnection"];

                BusinessInfo info = dc.GetBusinessInfo(i_businessId);
            
                if (info != null)
                {
                    // The login time is updated before any XML is built, so it is recorded even if
                    // a later step throws and the caller gets null.
                    info.updateLastLogin();
                
                    businessInfoElement = info.toXml(doc);

                    // Carries only the connection's AdNet domain; account and customer tokens are
                    // not included on this path.
                    XmlElement adNetElement = doc.CreateElement("AdNet");
                    adNetElement.SetAttribute("adNetDomain", dc.adNetDomain);	            
	                businessInfoElement.AppendChild(adNetElement);


                    XmlElement resellerInfoElement = null;
                    // Same branding rule as GetBusinessInfo: own reseller when it is
                    // white-labelled, else reseller id 1.
                    ResellerInfo resellerInfo = (dc.GetBusinessInfo(info.resellerId) as ResellerInfo);

                    resellerInfoElement = doc.CreateElement("ResellerInfo");
                    XmlElement resellerElement = null;
               
                    if (resellerInfo != null && resellerInfo.useWhiteLabel)
                    {
                        resellerElement = resellerInfo.getInfo(doc);
                    }
                    else
                    {
                        ResellerInfo ri = (dc.GetBusinessInfo(1) as ResellerInfo);
                        resellerElement = ri.getInfo(doc);
                    }

                    resellerInfoElement.AppendChild(resellerElement);

                    if (resellerInfo != null)
                    {
                        PrivilegeInfo pr = resellerInfo.getPrivilegeInfo(resellerInfo.defaultPrivilegeId);
                        if (pr != null)
                        {
                            resellerElement.AppendChild(pr.toXml(doc));
                        }
                    }

                    if (resellerInfoElement != null)
                    {
                        businessInfoElement.AppendChild(resellerInfoElement);
                    }

                    SourceInfo si = dc.GetSourceInfo(info.SourceId);
                    if (si != null)
                    {
                        XmlElement sourceElement = si.toXml(doc);
                        businessInfoElement.AppendChild(sourceElement);
                    }

                    XmlElement appsElement = doc.CreateElement("Apps");
                    businessInfoElement.AppendChild(appsElement);

                    // Every app known to the connection is visited; entries are taken from
                    // DictionaryEntry values and cast to App, so a value of another type throws.
                    foreach (DictionaryEntry de in dc.getApps())
                    {
                        App app = (App)de.Value;

                        // Apps that do not support the requested version are left out; e.g. with
                        // version "4.50" only apps whose isSupported("4.50") is true appear under
                        // Apps.
                        if (app.isSupported(i_version) == false)
                        {
                            continue;
                        }
	                    
                        XmlElement appElement = app.toXml(doc);
	                    appsElement.AppendChild(appElement);
                    }

              
                    doc.AppendChild(businessInfoElement);
                }
                else
                {
                    m_eventViewer.log(String.Format("GetBusinessInfo({0}) does not exsit", i_businessId), 1);
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }

            // DocumentElement is null when nothing was appended, so the caller sees a null element
            // for unknown ids and for failures.
            return doc.DocumentElement;
        }


       

        /// <summary>
        /// Authenticates the decrypted credentials and returns a tree rooted at the user element,
        /// holding the business with AdNet data, reseller branding and the user's privilege, its
        /// source, all sources and the supported apps; returns null on a missing key, bad
        /// credentials or any exception.
        /// </summary>
        [WebMethod]        
        public XmlElement GetBusinessUserInfo(string i_encryptedData)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;

                // Default app version used when the decrypted data has only three fields; a fourth
                // field overrides it.
                string version = "4.50";
                // Field 0 is kept as serverToken because it is the value the AdNet tokens are
                // encrypted with further down.
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string serverToken = result[0];
                string userName = result[1];
                string password = result[2];
                // A fourth field is optional, so older callers sending only token, name and
                // password still get a result.
                if (result.Length > 3)
                {
                    version = result[3];
                }
                    
            
                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);
                // Bad credentials return null without logging, unlike GetBusinessId.
                if (businessUserInfo == null) return null;

                BusinessInfo ci = dc.GetBusinessInfo(businessUserInfo.BusinessId);
                ci.updateLastLogin();

                XmlElement businessUserInfoElement = businessUserInfo.toXml(doc);
                XmlElement customerInfoElement = ci.toXml(doc);
                            
                // AdNet data is best effort: any exception in this block is swallowed so the rest
                // of the tree is still built and returned.
                try
                {
                    if (ci is ResellerInfo)
                    {
                        XmlElement adNetElement = doc.CreateElement("AdNet");    	            
                        customerInfoElement.AppendChild(adNetElement);
                        ResellerInfo ri = (ResellerInfo)ci;
	                    adNetElement.SetAttribute("accountId", ri.adNetAccountId.ToString());
                        // The account token is added only when an account id is set (not -1) and a
                        // token exists; the id attribute itself is always written, so callers may
                        // see accountId="-1".
                        if (ri.adNetAccountId != -1 && ri.adNetAccountToken != null)
                        {
                            adNetElement.SetAttribute("accountToken", ((CryptoManager)Application["cryptoManager"]).encryptResult(ri.adNetAccountToken, serverToken));
                        }
                    }
                    else if (ci is CustomerInfo)
                    {
                        CustomerInfo cinfo = ci as CustomerInfo;
                        if (cinfo != null)
                        {
                            // A customer's AdNet block uses its reseller's account plus the
                            // customer's own ids; with no reseller found, no AdNet element is
                            // added at all.
                            ResellerInfo ri = (dc.GetBusinessInfo(cinfo.resellerId) as ResellerInfo);
                            if (ri != null)
                            {
                                XmlElement adNetElement = doc.CreateElement("AdNet");
                                customerInfoElement.AppendChild(adNetElement);
                                adNetElement.SetAttribute("adNetDomain", dc.adNetDomain);
                                adNetElement.SetAttribute("accountId", ri.adNetAccountId.ToString());
                                adNetElement.SetAttribute("customerId", cinfo.adNetCustomerId.ToString());
                                // All four values must be present before the customer token is
                                // encrypted and added; if either id is -1 or either token is null
                                // the element holds ids only.
                                if (ri.adNetAccountId != -1 && ri.adNetAccountToken != null && 
                                    cinfo.adNetCustomerId != -1 && cinfo.adNetCustomerToken != null)
                                {
                                    adNetElement.SetAttribute("customerToken", ((CryptoManager)Application["cryptoManager"]).encryptResult(cinfo.adNetCustomerToken, serverToken));
                                }
                            }
                        }
                    }
                }
                catch (System.Exception) { }
           
                businessUserInfoElement.AppendChild(customerInfoElement);

                XmlElement resellerInfoElement = null;
                // The reseller here is looked up from the business itself, and the branding
                // follows the same white-label rule as getBusinessInfo3.
                ResellerInfo resellerInfo = (dc.GetBusinessInfo(ci.resellerId) as ResellerInfo);

                resellerInfoElement = doc.CreateElement("ResellerInfo");
                XmlElement resellerElement = null;

                if (resellerInfo != null && resellerInfo.useWhiteLabel)
                {
                    resellerElement = resellerInfo.getInfo(doc);
                }
                else
                {
                    ResellerInfo ri = (dc.GetBusinessInfo(1) as ResellerInfo);
                    resellerElement = ri.getInfo(doc);
                }

                resellerInfoElement.AppendChild(resellerElement);

                if (resellerInfo != null)
                {
                    // Unlike getBusinessInfo3, the privilege shown is the signed-in user's
                    // privilegeId, not the reseller's default.
                    PrivilegeInfo pr = resellerInfo.getPrivilegeInfo(businessUserInfo.privilegeId);
                    if (pr != null)
                    {
                        resellerElement.AppendChild(pr.toXml(doc));
                    }
                }

                if (resellerInfoElement != null)
                {
                    customerInfoElement.AppendChild(resellerInfoElement);
                }
                
                SourceInfo si = dc.GetSourceInfo(ci.SourceId);
                if (si != null)
                {
                    XmlElement sourceElement = si.toXml(doc);
                    customerInfoElement.AppendChild(sourceElement);
                }
	            

                // Lists every source the connection knows, separate from the single source of this
                // business attached above.
                XmlElement sourcesElement = doc.CreateElement("Sources");
                customerInfoElement.AppendChild(sourcesElement);

                foreach (DictionaryEntry de in dc.getSources())
                {
                    si = (SourceInfo)de.Value;
                    XmlElement sourceElement = si.toXml(doc);
                    sourcesElement.AppendChild(sourceElement);
                }

                XmlElement appsElement = doc.CreateElement("Apps");
                customerInfoElement.AppendChild(appsElement);

                // Filtered by the version from the decrypted data, or "4.50" by default, in the
                // same way as getBusinessInfo3.
                foreach (DictionaryEntry de in dc.getApps())
                {
                    App app = (App)de.Value;
                    if (app.isSupported(version) == false)
                    {
                        continue;
                    }
                    XmlElement appElement = app.toXml(doc);
                    appsElement.AppendChild(appElement);
                }

              

                doc.AppendChild(businessUserInfoElement);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
                // Any failure yields null, even if part of the tree was already built, so callers
                // never get a partial result.
                return null;
            }

            return doc.DocumentElement;
        }


        #region DEPRECATED
        /// <summary>
        /// Sets the archive state of the user's business from the decrypted fourth field; returns
        /// true once the data call returns, false on missing key, bad credentials or any exception.
        /// </summary>
        [WebMethod]
        public bool SetArchiveState(string i_encryptedData)
        {
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];
                // Convert.ToInt32 throws on a non-numeric or missing fourth field, which the catch
                // turns into false.
                int archiveState = System.Convert.ToInt32(result[3]);
            
                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);
                if (businessUserInfo == null) return false;
            
                dc.SetArchiveState(businessUserInfo.BusinessId, archiveState);
            
                return true;
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
                return false;
            }
        }
        #endregion
        #region DEPRECATED
        /// <summary>
        /// Returns a fixed white-label markup block no matter what argument is passed; it does no
        /// key check, decryption or database work.
        /// </summary>
        [WebMethod]
        public string LoadWhiteLabel(string i_encryptedData)
        {
            return ""
                + "<WhiteLabel>\r\n"
                + "    <Studio>\r\n"
                + "      <Application>\r\n"
                + "        <Logo tooltip=\"studio-vendor.example\" link=\"http://www.studio-vendor.example\" filename=\"Logo.swf\"/>\r\n"
                + "        <Links home=\"http://studio-vendor.example\" download=\"http://studio-vendor.example/html/download.html\" contact=\"http://studio-vendor.example/html/contact.html\"/>\r\n"
                + "      </Application>\r\n"
                + "\r\n"
                + "      <MainMenu>\r\n"
                + "        <CommandGroup id=\"help\" label=\"Help\" icon=\"helpIcon\">\r\n"
                + "          <Command id=\"website\" label=\"Visit site\" href=\"http://studio-vendor.example\" />\t\r\n"
                + "          <Command id=\"tutorial\" label=\"Video Tutorial\" href=\"http://studio-vendor.example/html/signage_video.html\" />\r\n"
                + "          <Command id=\"support\" label=\"Support\" href=\"http://studio-vendor.example/simplemachinesforum/index.php\" />\r\n"
                + "          <Command id=\"reportBug\" label=\"Report a bug\" href=\"http://studio-vendor.example/simplemachinesforum/index.php?board=3.0\" />\r\n"
                + "          <Command id=\"about\" label=\"About...\" />\r\n"
                + "        </CommandGroup>  \r\n"
                + "      </MainMenu>\r\n"
                + "    </Studio>\r\n"
                + "    <Reseller name=\"VelveTra\" id=\"1\"/>\r\n"
                + "</WhiteLabel>";
        }
        #endregion
        /// <summary>
        /// Returns the serialized branding info of a reseller whose id comes from decrypted field
        /// 1, falling back to reseller id 1; returns null when neither lookup gives a ResellerInfo
        /// or on error.
        /// </summary>
        [WebMethod]
        public string LoadResellerInfo(string i_encryptedData)
        {
            string info = null;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                #endregion    
      
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                int resellerId = System.Convert.ToInt32(result[1]);
                DataConnection dc = (DataConnection)Application["dataConnection"];
                ResellerInfo resellerInfo = null;
                
                // Ids of 1 or less go straight to reseller 1; a higher id is used only if it is a
                // white-labelling reseller. E.g. id 7 without white labelling falls back to 1, and
                // id 0 also gives 1.
                if (resellerId > 1)
                {
                    resellerInfo = (dc.GetBusinessInfo(resellerId) as ResellerInfo);
                    if (resellerInfo == null || !resellerInfo.useWhiteLabel)
                    {
                        // This assignment is not read afterwards; only resellerInfo decides the
                        // output.
                        resellerId = 1;
                        resellerInfo = (dc.GetBusinessInfo(1) as ResellerInfo);
                    }                    
                }
                else
                {
                    resellerInfo = (dc.GetBusinessInfo(1) as ResellerInfo);
                }

                // The branding is built in a throwaway document just so its OuterXml can be
                // returned as a string.
                if (resellerInfo != null)
                {
                    XmlDocument doc = new XmlDocument();                    
                    XmlElement rinfo = resellerInfo.getInfo(doc);
                    info = rinfo.OuterXml;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return info;
        }


        /// <summary>
        /// Same reseller choice as LoadResellerInfo, but returns the branding element itself
        /// instead of its serialized text.
        /// </summary>
        [WebMethod]
        public XmlElement LoadResellerInfo2(string i_encryptedData)
        {
            XmlElement info = null;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                #endregion    

                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                int resellerId = System.Convert.ToInt32(result[1]);
                DataConnection dc = (DataConnection)Application["dataConnection"];
                ResellerInfo resellerInfo = null;

                if (resellerId > 1)
                {
                    resellerInfo = (dc.GetBusinessInfo(resellerId) as ResellerInfo);
                    if (resellerInfo == null || !resellerInfo.useWhiteLabel)
                    {
                        resellerId = 1;
                        resellerInfo = (dc.GetBusinessInfo(1) as ResellerInfo);
                    }
                }
                else
                {
                    resellerInfo = (dc.GetBusinessInfo(1) as ResellerInfo);
                }

                if (resellerInfo != null)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement rinfo = resellerInfo.getInfo(doc);
                    // The returned element belongs to the local document created just above, which
                    // exists only for this call.
                    info = rinfo;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return info;
        }

        #region DEPRECATED
        /// <summary>
        /// Returns one source serialized as XML after shifting the requested id by the configured
        /// offset; the result has no element when the source is unknown or on error.
        /// </summary>
        [WebMethod]
        public string GetSourceInfo(int i_sourceId)
        {
            XmlDocument doc = new XmlDocument();            
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                #endregion    

                // The offset defaults to 0 when the sourceIdOffset app setting is absent; a
                // non-numeric setting throws and ends in the catch.
                int sourceIdOffset = 0;
                if(ConfigurationManager.AppSettings["sourceIdOffset"] != null)
	                sourceIdOffset = System.Convert.ToInt32(ConfigurationManager.AppSettings["sourceIdOffset"]);

                // E.g. an offset of 1000 and i_sourceId 5 look up source 1005.
                int sourceId = sourceIdOffset + i_sourceId;
            
                m_eventViewer.log("sourceId=" + sourceId.ToString() + "\nsourceIdOffset" + sourceIdOffset.ToString(), 2);
           

                SourceInfo source = ((DataConnection)Application["dataConnection"]).GetSourceInfo(sourceId);
                if (source != null)
                {                    
                    XmlElement sourceElement = source.toXml(doc);
                    doc.AppendChild(sourceElement);
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return doc.OuterXml;
        }
        #endregion
        /// <summary>
        /// Same id offset and lookup as GetSourceInfo, but returns the source element, or null when
        /// nothing was found or an error occurred.
        /// </summary>
        [WebMethod]
        public XmlElement GetSourceInfo2(int i_sourceId)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                #endregion    

                int sourceIdOffset = 0;
                if (ConfigurationManager.AppSettings["sourceIdOffset"] != null)
                    sourceIdOffset = System.Convert.ToInt32(ConfigurationManager.AppSettings["sourceIdOffset"]);

                int sourceId = sourceIdOffset + i_sourceId;

                m_eventViewer.log("sourceId=" + sourceId.ToString() + "\nsourceIdOffset" + sourceIdOffset.ToString(), 2);


                SourceInfo source = ((DataConnection)Application["dataConnection"]).GetSourceInfo(sourceId);
                if (source != null)
                {
                    XmlElement sourceElement = source.toXml(doc);
                    doc.AppendChild(sourceElement);
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return doc.DocumentElement;
        }

        /// <summary>
        /// Resets the password of the user named in decrypted field 1; no password is needed, and
        /// the result is whatever the data connection reports, or false on error.
        /// </summary>
        [WebMethod]
        public bool ResetPassword(string i_encryptedData)
        {
            bool reset = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion    

                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];

                // Only the user name is read from the decrypted data, so fields 0 and 2 onward are
                // ignored here.
                reset = ((DataConnection)Application["dataConnection"]).ResetPassword(userName);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return reset;
        }

        /// <summary>
        /// Changes a password after checking the old one; fields 1 to 3 are user name, old password
        /// and new password.
        /// </summary>
        [WebMethod]
        public bool ChangePassword(string i_encryptedData)
        {
            bool changed = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion    

                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string oldPassword = result[2];
                string newPassword = result[3];

                // The old password is verified first, so a wrong one returns false before any
                // change is attempted.
                if (((DataConnection)Application["dataConnection"]).IsValidBusinessPassword(userName, oldPassword) == false)
                    return false;
                              

                changed = ((DataConnection)Application["dataConnection"]).ChangePassword(userName, newPassword);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return changed;
        }


        /// <summary>
        /// Renames a business using name, password and new name from decrypted fields 1 to 3; the
        /// data connection is passed the credentials directly and decides the result.
        /// </summary>
        [WebMethod]
        public bool ChangeBusinessName(string i_encryptedData)
        {
            bool changed = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion    

                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];
                string newName = result[3];
                changed = ((DataConnection)Application["dataConnection"]).ChangeBusinessName(userName, password, newName);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return changed;
        }


        /// <summary>
        /// Clears the data connection's caches when the decrypted credentials belong to business 1;
        /// returns true only in that case.
        /// </summary>
        [WebMethod]
        public bool ResetCaching(string i_encryptedData)
        {
            bool bStat = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion    

                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];

                DataConnection dc = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                // If the lookup yields null, reading BusinessId throws, and the catch logs it and
                // leaves the result false.
                if(businessUserInfo.BusinessId == 1)
                {
                    dc.resetCaching();
                    bStat = true;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return bStat;
        }

        /// <summary>
        /// Same as ResetCaching, but takes the admin name and password as plain parameters instead
        /// of encrypted data.
        /// </summary>
        [WebMethod]
        public bool ResetCaching2(string i_adminUser, string i_adminPass)
        {
            bool bStat = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion
     
                DataConnection dc = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(i_adminUser, i_adminPass);

                if (businessUserInfo.BusinessId == 1)
                {
                    dc.resetCaching();
                    bStat = true;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return bStat;
        }



        /// <summary>
        /// Resets cached data for one customer id once the plain admin credentials are confirmed as
        /// business 1; returns true only then.
        /// </summary>
        [WebMethod]
        public bool ResetCustomer(string i_adminUser, string i_adminPass, int i_businessId)
        {
            bool bStat = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion
      
                DataConnection dc = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(i_adminUser, i_adminPass);

                if (businessUserInfo.BusinessId == 1)
                {
                    dc.resetCustomer(i_businessId);
                    bStat = true;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return bStat;
        }

        /// <summary>
        /// Resets cached data for one reseller id under the same business-1 admin check as
        /// ResetCustomer.
        /// </summary>
        [WebMethod]
        public bool ResetReseller(string i_adminUser, string i_adminPass, int i_resellerId)
        {
            bool bStat = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion

                DataConnection dc = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(i_adminUser, i_adminPass);

                if (businessUserInfo.BusinessId == 1)
                {
                    dc.resetReseller(i_resellerId);
                    bStat = true;
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return bStat;
        }




        /// <summary>
        /// Moves a business to another source under the business-1 admin check; returns the data
        /// connection's result, or false when the check fails or anything throws.
        /// </summary>
        [WebMethod]
        public bool changeBusinessSource(string i_adminUser, string i_adminPass, int i_businessId, int sourceId)
        {
            bool bStat = false;
            try
            {
                #region UniKey
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                #endregion

                DataConnection dc = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(i_adminUser, i_adminPass);

                if (businessUserInfo.BusinessId == 1)
                {
                    // Returns from inside the try, so bStat stays unused on this path and false is
                    // returned only on the other paths.
                    return dc.changeBusinessSource(i_businessId, sourceId);
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return bStat;
        }


        /// <summary>
        /// Lets a plain HTTP GET check that the service responds, with no key check or database
        /// use.
        /// </summary>
        [WebMethod]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true)]
        public string TestService()
        {
            return "Service is working! Time: " + DateTime.Now.ToString();
        }

        /// <summary>
        /// Returns a random seven-digit number as text, made from four cryptographically random
        /// bytes; this token is not handed to the CryptoManager.
        /// </summary>
        [WebMethod]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true)]
        public string RequestTokenSimple()
        {
            try
            {
                // Four bytes are exactly what BitConverter.ToUInt32 reads to make one unsigned
                // 32-bit value.
                byte[] bytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                // The modulo gives 0 to 8999998, so the token runs from 1000000 to 9999998 and
                // always has seven digits. E.g. a raw value of 20000000 gives 20000000 % 8999999 =
                // 2000002, so the token is 3000002.
                int token = 1000000 + (int)(BitConverter.ToUInt32(bytes, 0) % 8999999u);
                return token.ToString();
            }
            catch (System.Exception ex)
            {
                return "Error in RequestTokenSimple: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns a token from the CryptoManager, or an "Error: ..." string naming the missing
        /// piece of application state, so callers must tell tokens from error text by content.
        /// </summary>
        [WebMethod]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true)]
        public string RequestToken()
        {
            string token = null;
            try
            {
                // The state checks run in order of dependency: state itself, the key entry, its
                // type, its presence, then the crypto manager, and each returns a distinct
                // message.
                if (Application == null)
                {
                    return "Error: Application is null";
                }
                if (Application["uniKey"] == null)
                {
                    return "Error: UniKey not initialized - Application_Start may not have run";
                }
                UniKey key = (Application["uniKey"] as UniKey);
                if (key == null)
                {
                    return "Error: UniKey cast failed";
                }
                if (key.IsPresent() == false)
                {
                    return "Error: UniKey not present";
                }
                if (Application["cryptoManager"] == null)
                {
                    return "Error: CryptoManager not initialized";
                }
                // Because the code returns on a null token, a null result at the end of the method
                // is not reachable.
                token = ((CryptoManager)Application["cryptoManager"]).createToken();
                if (token == null) return "Error: createToken returned null";
            }
            catch (System.Exception ex)
            {
                if (m_eventViewer != null)
                    m_eventViewer.logException(ex);
                // On an exception the message and stack trace are sent back to the caller in the
                // string, and logged only when the event viewer was found.
                return "Error: " + ex.Message + " StackTrace: " + ex.StackTrace;
            }
            return token;
        }




        /// <summary>
        /// Returns the data connection's list of all businesses when the decrypted credentials
        /// belong to business 1; otherwise, or on error, returns null.
        /// </summary>
        [WebMethod]
        public string GetAllBusinesses(string i_encryptedData)
        {
            string allBusinesses = null;
            try
            {                
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];

                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                // A null user lookup throws here and ends in the catch, giving the null result
                // below.
                if (businessUserInfo.BusinessId == 1)
                {
                    return dc.GetAllBusinesses();
                }
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return allBusinesses;
        }




        /// <summary>
        /// Returns the reseller list under the same business-1 check as GetAllBusinesses, or null
        /// otherwise.
        /// </summary>
        [WebMethod]
        public string GetAllResellers(string i_encryptedData)
        {
            string allResellers = null;
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return null;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];

                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                if (businessUserInfo.BusinessId == 1)
                    return dc.GetResellers();
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return allResellers;
        }




        /// <summary>
        /// Deletes a business under the business-1 admin check; returns nothing, so callers cannot
        /// tell success, refusal or logged failure apart.
        /// </summary>
        [WebMethod]
        public void DeleteBusiness(string i_encryptedData)
        {
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];
                // Field 3 is passed on with the crypto manager to the data connection, which
                // decides how it is used; field 4 is the id of the business to delete.
                string codeWord = result[3];
                int businessId = System.Convert.ToInt32(result[4]);


                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                if (businessUserInfo.BusinessId == 1)
                {
                    dc.DeleteBusiness((CryptoManager)Application["cryptoManager"], codeWord, businessId);
                }

            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
        }

        /// <summary>
        /// Deletes a reseller whose id is in decrypted field 3, under the business-1 check; like
        /// DeleteBusiness it gives the caller no result.
        /// </summary>
        [WebMethod]
        public void DeleteReseller(string i_encryptedData)
        {
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];
                int resellerId = System.Convert.ToInt32(result[3]);

                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                if (businessUserInfo.BusinessId == 1)
                {
                    dc.DeleteReseller((CryptoManager)Application["cryptoManager"], resellerId);
                }

            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
        }

        /// <summary>
        /// Sets the status of the business in field 3 to the value in field 4 under the business-1
        /// check; returns the data connection's result, or false if the check fails or anything
        /// throws.
        /// </summary>
        [WebMethod]
        public bool ChangeAccountStatus(string i_encryptedData)
        {
            try
            {
                UniKey key = (Application["uniKey"] as UniKey);
                if (key.IsPresent() == false) return false;
                string[] result = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = result[1];
                string password = result[2];
                int businessId = System.Convert.ToInt32(result[3]);
                int status = System.Convert.ToInt32(result[4]);
                
                DataConnection dc = (DataConnection)Application["dataConnection"];

                BusinessUserInfo businessUserInfo = dc.getBusinessUserInfo(userName, password);

                if (businessUserInfo.BusinessId == 1)
                {
                    return dc.ChangeAccountStatus(businessId, status);
                }

            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return false;
        }

        /// <summary>
        /// Passes the search text straight to the data connection with no key check; returns ""
        /// only when that call throws.
        /// </summary>
        [WebMethod]
        public string GetSharedResources(string i_search)
        {
            // Reached only through the catch, since the try returns the data connection's result
            // directly.
            string info = "";
            try
            {
                return ((DataConnection)Application["dataConnection"]).GetSharedResources(i_search);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }

            return info;
        }

        /// <summary>
        /// Same pattern as GetSharedResources for shared player data: no key check, "" on error.
        /// </summary>
        [WebMethod]
        public string GetSharedPlayerData(string i_search)
        {
            string info = "";
            try
            {
                return ((DataConnection)Application["dataConnection"]).GetSharedPlayerData(i_search);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }

            return info;
        }

        /// <summary>
        /// Same pattern for the shared scene list: no key check, and "" when the lookup throws.
        /// </summary>
        [WebMethod]
        public string GetSharedSceneList(string i_search)
        {
            string info = "";
            try
            {
                return ((DataConnection)Application["dataConnection"]).GetSharedSceneList(i_search);
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }

            return info;
        }

        /// <summary>
        /// Same pattern with no search text: returns the shared campaign boards, or "" on error.
        /// </summary>
        [WebMethod]
        public string GetSharedCampaignBoards()
        {
            string info = "";
            try
            {
                return ((DataConnection)Application["dataConnection"]).GetSharedCampaignBoards();
            }
            catch (System.Exception ex)
            {
                m_eventViewer.logException(ex);
            }

            return info;
        }
        /// <summary>
        /// Builds a Customers element with one Customer child per id in a comma-separated list;
        /// there is no key check or try block, so an exception here reaches the web service
        /// framework.
        /// </summary>
        [WebMethod]
        public XmlElement GetCustomersInfo(string i_customerList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement customersElement = doc.CreateElement("Customers");
            DataConnection dc = (DataConnection)Application["dataConnection"];

            // E.g. "12,,7" splits into "12", "" and "7"; the empty entry is skipped and two
            // Customer elements are written.
            string[] customers = i_customerList.Split(',');
            foreach (string customer in customers)
            {
                if (customer == "")
                {
                    continue;
                }
                // A non-numeric entry throws FormatException and ends the whole call, since
                // nothing here catches it.
                int customerId = System.Convert.ToInt32(customer);
                BusinessInfo info = dc.GetBusinessInfo(customerId);
                // The element is appended before its attributes are set, so every listed id gets
                // an entry even if its business is unknown.
                XmlElement customerElement = doc.CreateElement("Customer");
                customersElement.AppendChild(customerElement);
                customerElement.SetAttribute("id", customerId.ToString());
                if (info != null)
                {
                    customerElement.SetAttribute("resellerId", info.resellerId.ToString());
                    customerElement.SetAttribute("name", info.BusinessName);
                    // Only customers carry a studio type; resellers and other business kinds get
                    // id, resellerId and name alone.
                    if (info is CustomerInfo)
                    {
                        int studioType = (info as CustomerInfo).studioType;
                        // lite is "1" only when studioType is exactly 1; any other value, e.g. 2,
                        // gives "0" while studioType still holds the raw number.
                        customerElement.SetAttribute("lite", (studioType == 1) ? "1" : "0");
                        customerElement.SetAttribute("studioType", studioType.ToString());
                    }
                }
                else
                {
                    // An unknown id is marked with resellerId -1 and uses the id itself as its
                    // name, so callers still get a row for it.
                    customerElement.SetAttribute("resellerId", "-1");
                    customerElement.SetAttribute("name", customerId.ToString());
                }
            }

            // Returns the Customers element, which was never appended to its owning document.
            return customersElement;
        }



        /// <summary>
        /// Returns the data connection's database test result; with no try block an exception
        /// reaches the caller as a service fault.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool TestDB()
        {
            DataConnection dc = (DataConnection)Application["dataConnection"];
            return dc.TestDB();
            
        }
    }
}
