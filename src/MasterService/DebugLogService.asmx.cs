/*
 * Web service that takes log text from clients and writes it to the application's shared event
 * viewer, which the constructor fetches from application state.
 */
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace MasterService
{
    [WebService(Namespace="http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DebugLogService : System.Web.Services.WebService
    {
        private EventViewer m_eventViewer;
        public DebugLogService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
        }

        [WebMethod]
        public string RequestSessionId()
        {
            return "-";
        }

        [WebMethod]
        public void AddLogs(string i_logs)
        {
            // Level 0 is the lowest level, so it is filtered out only when the configured level is
            // below zero; entries at this level are written as errors.
            m_eventViewer.log(i_logs, 0);
        }
    }
}
