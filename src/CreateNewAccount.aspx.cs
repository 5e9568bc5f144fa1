using System;

public partial class CreateNewAccount : System.Web.UI.Page
{
  protected void Page_Load(object sender, EventArgs e)
  {
    MasterService.EventViewer eventViewer = Application["eventViewer"] as MasterService.EventViewer;

    try
    {
      eventViewer.log("Email: params=" + Request.Params["params"], 2);
      string message = ((MasterService.DataConnection)Application["dataConnection"]).AccountVerification(Request.Params["params"]);
      // HTML-encoding makes the returned message show as text, never as page markup.
      Response.Write(Server.HtmlEncode(message));
    }
    catch (System.Exception ex) { eventViewer.logException(ex); }
  }
}
