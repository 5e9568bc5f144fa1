/*
 * Script-callable web service with a liveness check and a random seven-digit token generator; both
 * methods accept HTTP GET.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Services;
using System.Web.Services;

namespace MasterService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class SimpleLoginService : System.Web.Services.WebService
    {
        [WebMethod]
        [ScriptMethod(UseHttpGet = true)]
        public string TestMethod()
        {
            return "SimpleLoginService is working! Time: " + DateTime.Now.ToString();
        }

        [WebMethod]
        [ScriptMethod(UseHttpGet = true)]
        public string GetToken()
        {
            byte[] data = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(data);
            }
            uint value = BitConverter.ToUInt32(data, 0);
            // The remainder is 0 to 8999998, so the token runs from 1000000 to 9999998 and always
            // has seven digits; a random value of 9000000 gives 1000001.
            return (1000000 + (int)(value % 8999999u)).ToString();
        }
    }
}
