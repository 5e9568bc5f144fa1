using System;

public partial class CreateNewAccount : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {
    MasterService.EventViewer eventViewer = Application["eventViewer"] as MasterService.EventViewer;

    try { eventViewer.log("Email: params=" + Request.Params["params"], 2); }
    catch (System.Exception ex) { eventViewer.logException(ex); }
  }
}
