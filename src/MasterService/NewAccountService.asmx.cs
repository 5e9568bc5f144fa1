/*
 * Web methods for creating and upgrading accounts and for listing templates. The methods that
 * create, upgrade or convert accounts, or send mail, first require the application's UniKey to
 * report IsPresent. They then decrypt their single argument with the shared CryptoManager and read
 * numbered fields from the result, starting at index 1, before handing them to the shared
 * DataConnection. Account methods return -2 when the key is absent or anything throws. Caught
 * exceptions are logged through the event viewer instead of being sent to the client.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace MasterService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class NewAccountService : System.Web.Services.WebService
    {
        private EventViewer m_eventViewer;
        public NewAccountService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
        }

        [WebMethod]
        public string GetTemplateList()
        {
            string result = null;
            try
            {
                // Uses fixed reseller 1 and version "1.7"; GetResellerTemplates2 takes both values
                // from the caller.
                result = ((DataConnection)Application["dataConnection"]).GetResellerTemplates(1, "1.7");
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            return result;
        }

        [WebMethod]
        public string GetResellerTemplates(int i_resellerId)
        {
            string result = null;
            try
            {
                // Same lookup with the fixed version string "5.1".
                result = ((DataConnection)Application["dataConnection"]).GetResellerTemplates(i_resellerId, "5.1");
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            return result;
        }

        [WebMethod]
        public string GetResellerTemplates2(int i_resellerId, string i_version)
        {
            string result = null;
            try
            {
                result = ((DataConnection)Application["dataConnection"]).GetResellerTemplates(i_resellerId, i_version);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
            return result;
        }

        [WebMethod]
        public void SendVerifyAccountEmail(string i_email)
        {
            try
            {
                // as yields null when the entry is missing, and the exception that follows is
                // caught and logged below.
                UniKey key = Application["uniKey"] as UniKey;

                // Without the key nothing is sent, and the caller gets no signal because the
                // method returns void.
                if (!key.IsPresent()) return;

                ((DataConnection)Application["dataConnection"]).sendVerifyAccountEmail(i_email);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }
        }

        [WebMethod]
        public int CreateAccount(string i_encryptedData)
        {
            // -2 is returned unless DataConnection produced a result, including when the key is
            // absent.
            int result = -2;

            try
            {
                UniKey key = Application["uniKey"] as UniKey;

                if (!key.IsPresent()) return -2;

                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string emailAddress = dataArray[1];
                string password = dataArray[2];
                string businessName = dataArray[3];
                // Convert.ToInt32 throws on a non-numeric serial, which leaves result at -2.
                int serialNumber = System.Convert.ToInt32(dataArray[4]);
                {
                    // Source 0, package -1, studio type 0 and ten null optional fields are fixed
                    // for this path.
                    result = ((DataConnection)Application["dataConnection"]).CreateCustomerAccount(
                        0, emailAddress, password, businessName, serialNumber, -1, 0,
                        null, null, null, null, null, null, null, 
                        null, null, null);
                }
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return result;
        }

        [WebMethod]
        public int CreateCustomerAccount(string i_encryptedData)
        {
            int result = -2;

            try
            {
                UniKey key = Application["uniKey"] as UniKey;

                if (!key.IsPresent()) return -2;

                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = dataArray[1];
                string password = dataArray[2];
                string businessName = dataArray[3];
                int serialNumber = System.Convert.ToInt32(dataArray[4]);
                int packageId = System.Convert.ToInt32(dataArray[5]);

                // Package 0 is treated as package 1.
                if (packageId == 0) packageId = 1;

                int sourceId = 0;
                // sourceId and studioType default to 0. They come from the business registered
                // under the serial number, and studioType is read only when that record is a
                // CustomerInfo.
                BusinessInfo businessInfo = ((DataConnection)Application["dataConnection"]).GetBusinessInfo(serialNumber);
                if (businessInfo != null)
                {
                    sourceId = businessInfo.SourceId;
                }
                int studioType = 0;
                CustomerInfo cInfo = businessInfo as CustomerInfo;
                if (cInfo != null)
                {
                    studioType = cInfo.studioType;
                }

                // More than six fields means the ten optional fields 6 to 15 were sent, so the
                // array must then hold 16 entries; a seven-entry array throws at index 7 and
                // returns -2.
                if (dataArray.Length > 6)
                {
                    result = ((DataConnection)Application["dataConnection"]).CreateCustomerAccount(
                        sourceId, userName, password, businessName, serialNumber, packageId, studioType,
                            dataArray[6], dataArray[7], dataArray[8], dataArray[9], dataArray[10], dataArray[11], dataArray[12], dataArray[13], dataArray[14], dataArray[15]);
                }
                else
                {
                    result = ((DataConnection)Application["dataConnection"]).CreateCustomerAccount(
                        sourceId, userName, password, businessName, serialNumber, packageId, studioType,
                        null, null, null, null, null, null, null, null, null, null);
                }
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return result;

        }

        [WebMethod]
        public int CreateResellerAccount(string i_encryptedData)
        {
            int result = -2;
            try
            {
                UniKey key = Application["uniKey"] as UniKey;

                if (!key.IsPresent()) return -2;

                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = dataArray[1];
                string password = dataArray[2];
                string businessName = dataArray[3];
                int serialNumber = System.Convert.ToInt32(dataArray[4]);

                // Fields 1 to 3 are passed with a fixed true and the ACCOUNTS pricing value; field
                // 4 must still parse as an integer, or the call returns -2.
                result = ((DataConnection)Application["dataConnection"]).CreateResellerAccount(
                    userName, password, businessName, true, (int)Method_Pricing.ACCOUNTS
                    );

            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return result;
        }

        [WebMethod]
        public int UpgradeToResellerAccount(string i_encryptedData)
        {
            int result = -2;
            try
            {
                UniKey key = Application["uniKey"] as UniKey;

                if (!key.IsPresent()) return -2;

                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string adminName = dataArray[1];
                string adminPassword = dataArray[2];
                string businessName = dataArray[3];
                string businessEmail = dataArray[4];
                // Fields 5, 7 and 8 must parse as integers; field 9 is passed on as raw text.
                int businessId = System.Convert.ToInt32(dataArray[5]);
                string businessPassword = dataArray[6];
                int maxBoards = System.Convert.ToInt32(dataArray[7]);
                int maxDataStorage = System.Convert.ToInt32(dataArray[8]);
                string postData = dataArray[9];

                result = ((DataConnection)Application["dataConnection"]).UpgradeToResellerAccount(
                    adminName, adminPassword, businessName, businessEmail, businessId, businessPassword, maxBoards, maxDataStorage, postData);
            }
            catch (System.Exception e)
            {
                m_eventViewer.logException(e);
            }

            return result;
        }

        [WebMethod]
        public int GetAccountStatus(int i_businessId)
        {
            int result = 0;
            try
            {
                // 0 is returned both when the lookup throws and when DataConnection reports 0.
                result = ((DataConnection)Application["dataConnection"]).GetAccountStatus(i_businessId);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
            return result;
        }


        [WebMethod]
        public bool ConvertLiteToPro(string i_encryptedData)
        {
            try
            {
                UniKey key = Application["uniKey"] as UniKey;

                if (!key.IsPresent()) return false;

                string[] dataArray = ((CryptoManager)Application["cryptoManager"]).rsaDecrypt(i_encryptedData);
                string userName = dataArray[1];
                string password = dataArray[2];

                // false comes back both for a missing key or bad payload and for a false result
                // from DataConnection.
                return ((DataConnection)Application["dataConnection"]).ConvertLiteToPro(userName, password);
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            return false;
        }

        [WebMethod]
        public bool SetBillingInfo(int i_businessId, string i_userName, string i_encryptedPassword, int i_cardType, string i_cardOwner, string i_cardNamber,
        string i_expirationDate, string i_securityCode, string i_address, string i_city, string i_state, string i_zipCode)
        {
            return true;
        }
        [WebMethod]
        public bool UpgradeBusiness(string i_adminName, string i_adminPassword, int i_businessId, int i_maxMonitors, int i_maxDataStorage)
        {
            return true;
        }
        [WebMethod]
        public decimal CalcMonthlyCharge(int i_maxMonitors, int i_maxDataStorage)
        {
            return 0;
        }
    }//NewAccountService
}//MasterService
