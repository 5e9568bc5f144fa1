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

    // Convert.ToInt32 gives 0 for a missing resellerId and throws FormatException for a
    // non-numeric one.
    MasterService.BusinessInfo info = dataConnection.GetBusinessInfo(Convert.ToInt32(resellerId));

    string payAdminUser, payAdminPassword;

    // Get the admin user info for the PayPal webService
    Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
    Microsoft.Win32.RegistryKey velveTraKey = softwareKey.OpenSubKey("VelveTra");
    Microsoft.Win32.RegistryKey pritaRioKey = velveTraKey?.OpenSubKey("PritaRio");
    velveTraKey?.Close();
    softwareKey.Close();

    // Without the PritaRio key there are no credentials, so the page only closes its window and
    // creates no profile.
    if (pritaRioKey != null)
    {
      payAdminUser = (string)pritaRioKey.GetValue("adminUser");
      payAdminPassword = (string)pritaRioKey.GetValue("adminPassword");
      pritaRioKey.Close();
    }
    else
    {
      Response.Write("<script language='javascript'> { self.close() }</script>");
      return;
    }

    MasterService.PritaRio.PayService payService = new MasterService.PritaRio.PayService();
    payService.Url = "https://pay.vendor.example/PayService.asmx";

    // The token from setExpressCheckout comes back on the query string once the payer approves.
    string token = Request["token"];

    // now that the user has approved the paypal charges, call web service to create the recurring profile
    String description = String.Format("ResellerId {0}", resellerId);
    // The 99 and the description must match the setExpressCheckout call in
    // CreateResellerRecurring.
    payService.createPaypalRecurringProfile(payAdminUser, payAdminPassword, token, DateTime.Now, 99, description, info.payerId);
  }
}
