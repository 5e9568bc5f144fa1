using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class CreateResellerRecurring : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {                        
    string resellerId = Request["resellerId"];

    string payAdminUser, payAdminPassword;

    // Get the admin user info for the PayPal webService
    Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
    Microsoft.Win32.RegistryKey velveTraKey = softwareKey.OpenSubKey("VelveTra");
    // The null-conditional lets a missing VelveTra key reach the close-window branch instead of
    // throwing.
    Microsoft.Win32.RegistryKey pritaRioKey = velveTraKey?.OpenSubKey("PritaRio");
    velveTraKey?.Close();
    softwareKey.Close();

    // Without the PritaRio key there are no credentials, so the page only closes its window and
    // makes no payment call.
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

    // call paypal with the Success page parameter
    string success_page = String.Format("https://portal.vendor.example/WebService/CreateResellerRecurringSuccess.aspx?resellerId={0}", resellerId);
    string desc = String.Format("ResellerId {0}", resellerId);    
    // The 99 and the "ResellerId {0}" description must match the createPaypalRecurringProfile call
    // on the success page.
    string token = payService.setExpressCheckout( payAdminUser, payAdminPassword, 99, success_page, "http://www.cnn.com", true, desc );    
    
    // redirect to paypal site
    this.Response.Redirect(String.Format("https://www.paypal.com/webscr&cmd=_express-checkout&token={0}", token));    
  }
}
