using System.Web.Services;
using System.Web.Services.Protocols;

namespace MasterService.BusinessService
{
    /// <summary>
    /// SOAP client of a business server's DataBaseService.asmx. Callers set Url.
    /// </summary>
    [WebServiceBinding(Name = "DataBaseServiceSoap", Namespace = "http://tempuri.org/")]
    public class DataBaseService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/RequestToken")]
        public string RequestToken()
        {
            // Invoke returns the reply values with the method's return value at index 0. Each call
            // is a blocking HTTP request to Url.
            return (string)Invoke("RequestToken", new object[0])[0];
        }

        /// <summary>
        /// A SOAP fault or a network failure comes back as an exception, not as false or 0.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/DeleteAccount")]
        public bool DeleteAccount(string i_encryptedData)
        {
            return (bool)Invoke("DeleteAccount", new object[] { i_encryptedData })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SaveTemplateAs")]
        public int SaveTemplateAs(string i_encryptedData)
        {
            return (int)Invoke("SaveTemplateAs", new object[] { i_encryptedData })[0];
        }
    }
}
