/*
 * Web service class with no web methods; its constructor only fetches the shared event viewer from
 * application state.
 */
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace MasterService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ModuleService : System.Web.Services.WebService
    {
        private EventViewer m_eventViewer;
        //--------------------------------------------------------
        public ModuleService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;
        }
    }
}
