<%@ WebService Language="C#" Class="DataBaseService" %>
// Stand-in for a business server's DataBaseService, served by the same host at the Sources Website
// domain of the dongle stand-in's data (127.0.0.1, port 80). It hands out tokens it keeps, reads each request
// through the master service's CryptoManager (its bin is the site's), answers success, and writes what
// was asked to business-server.log in the host's working folder (host/run/).
using System;
using System.IO;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class DataBaseService : WebService
{
    static MasterService.CryptoManager s_cryptoManager = new MasterService.CryptoManager();

    static string[] Read(string i_method, string i_encryptedData)
    {
        string[] fields = s_cryptoManager.rsaDecrypt(i_encryptedData);
        lock (s_cryptoManager)
            File.AppendAllText("business-server.log", i_method + " " + String.Join(",", fields) + "\n");
        return fields;
    }

    [WebMethod]
    public string RequestToken()
    {
        return s_cryptoManager.createToken();
    }

    /// <summary>
    /// Fields: phrase, business database name, business id.
    /// </summary>
    [WebMethod]
    public bool DeleteAccount(string i_encryptedData)
    {
        Read("DeleteAccount", i_encryptedData);
        return true;
    }

    /// <summary>
    /// Fields: phrase, user name, password, business database name, template business id.
    /// </summary>
    [WebMethod]
    public int SaveTemplateAs(string i_encryptedData)
    {
        Read("SaveTemplateAs", i_encryptedData);
        return 1;
    }
}
