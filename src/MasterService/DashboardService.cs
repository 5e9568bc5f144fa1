/*
 * Exposes a SOAP method that returns business statistics to administrators, using the crypto, data
 * and logging objects held in Application state.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace MasterService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DashboardService : System.Web.Services.WebService
    {
        private EventViewer m_eventViewer;
        public DashboardService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
        }

        /// <summary>
        /// Decrypts the request, which consumes its token; elements 1 and 2 are the user name and
        /// password. Only a user of business 1 gets stats; anyone else gets null, and so does any
        /// exception, after it is logged.
        /// </summary>
        [WebMethod]
        public string GetBusinessesStats(string i_encryptedData)
        {
            String xmlResult = null;

            try
            {
                CryptoManager cryptoManager = (CryptoManager)Application["cryptoManager"];
                string[] dataResult = cryptoManager.rsaDecrypt(i_encryptedData);

                String username = dataResult[1];
                String password = dataResult[2];
                DataConnection dataConnection = (DataConnection)Application["dataConnection"];
                BusinessUserInfo businessUserInfo = dataConnection.getBusinessUserInfo(username, password);
                if (businessUserInfo.BusinessId == 1) // Must be a ADMIN user
                {
                    return dataConnection.GetBusinessesStats();
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

            return xmlResult;
        }
    }
}
