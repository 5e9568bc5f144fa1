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

    // call paypal with the Success page parameter
    string success_page = String.Format("https://portal.vendor.example/WebService/CreateResellerRecurringSuccess.aspx?resellerId={0}", resellerId);
    string desc = String.Format("ResellerId {0}", resellerId);    
    string token = m_payService.setExpressCheckout( payAdminUser, payAdminPassword, 99, success_page, "http://www.cnn.com", true, desc );    
    
    // redirect to paypal site
    this.Response.Redirect(String.Format("https://www.paypal.com/webscr&cmd=_express-checkout&token={0}", token));    
  }
}
