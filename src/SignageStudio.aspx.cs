using System;

using MasterService;

public partial class SignageStudio : System.Web.UI.Page
{
  /// <summary>
  /// It is protected so the page's markup can read it.
  /// </summary>
  protected string m_version = "6.2.22";

  EventViewer m_eventViewer;

  protected void Page_Load(object sender, EventArgs e)
  {
    m_eventViewer = Application["eventViewer"] as EventViewer;
    m_eventViewer.log("Open SignageStudio " + Request.UserHostAddress.ToString(), 2);
  }
}
