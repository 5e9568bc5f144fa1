using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class CreateResellerRecurringSuccess : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {                    
    string resellerId = Request["resellerId"];

    MasterService.DataConnection dataConnection = (MasterService.DataConnection)Application["dataConnection"];

    MasterService.BusinessInfo info = dataConnection.GetBusinessInfo(Convert.ToInt32(resellerId));

    string payAdminUser, payAdminPassword;

    // Get the admin user info for the PayPal webService
    Microsoft.Win32.RegistryKey localKey1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
    Microsoft.Win32.RegistryKey localKey2 = localKey1.OpenSubKey("VelveTra");
    Microsoft.Win32.RegistryKey localKey3 = localKey2?.OpenSubKey("PritaRio");
    localKey2?.Close();
    localKey1.Close();

    if (localKey3 != null)
    {
      payAdminUser = (string)localKey3.GetValue("adminUser");
      payAdminPassword = (string)localKey3.GetValue("adminPassword");
      localKey3.Close();
    }
    else
    {
      Response.Write("<script language='javascript'> { self.close() }</script>");
      return;
    }

    MasterService.PritaRio.PayService m_payService = new MasterService.PritaRio.PayService();
    m_payService.Url = "https://pay.vendor.example/PayService.asmx";

    string token = Request["token"];

    // now that the user has approved the paypal charges, call web service to create the recurring profile
    String description = String.Format("ResellerId {0}", resellerId);
    string profileID = m_payService.createPaypalRecurringProfile(payAdminUser, payAdminPassword, token, DateTime.Now, 99, description, info.payerId);
  }
}
