<%@ WebHandler Language="C#" Class="SendEvent" %>
// Stand-in for a business server's event endpoint, served by the same host as DataBaseService.asmx
// (https://127.0.0.1/WebService/sendEvent.ashx): it writes the business id, the event and the posted
// value to business-server.log beside the other entries and answers OK.
using System.IO;
using System.Web;

public class SendEvent : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext i_context)
    {
        string value = new StreamReader(i_context.Request.InputStream).ReadToEnd();
        File.AppendAllText("business-server.log", "sendEvent " + i_context.Request.QueryString["businessId"] + "," + i_context.Request.QueryString["event"] + "," + value + "\n");
        i_context.Response.Write("OK");
    }
}
