/*
 * Loads settings from the registry into ASP.NET application state at startup, creates the shared
 * objects that requests use, and logs application and session lifecycle events. Application_Start
 * stores an EventViewer under "eventViewer" first; if creating it fails, startup returns early and
 * nothing else is initialised. The other handlers each look that entry up and skip event logging
 * when it is absent.
 */
using System;
using System.Web;
using Unikey;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Resources;
using System.Diagnostics;
using System.Web.Util;
using MasterService.Web.Handlers;

namespace MasterService
{
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// When the application is started then get all the resources needed
        /// from the registry
        /// </summary>
        void Application_Start(Object sender, EventArgs e)
        {
            // Fetch registry values
            RegistryKey HKLMSoftware = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            // OpenSubKey returns null for a missing key, so a missing SOFTWARE, VelveTra or Master
            // key throws here, before any logging is set up.
            var velveTraKey = HKLMSoftware.OpenSubKey("VelveTra");
            var masterKey = velveTraKey.OpenSubKey("Master");
            // The explicit casts yield null for a missing value but throw if the value is not a
            // string, whereas the "as" on the token silently gives null.
            Application["masterDir"] = (string) masterKey.GetValue("masterDir");
            Application["masterResourceDir"] = (string) masterKey.GetValue("masterResourceDir");
            String facebookToken = velveTraKey.GetValue("facebookToken") as String;
            Application["facebookToken"] = facebookToken;

            EventViewer eventViewer;

            try
            {
                Application["eventViewer"] = new EventViewer();
            }
            catch (System.Exception)
            {
                // Returning here skips the static inits and the shared objects, so later handlers
                // see no "eventViewer" and log nothing there.
                return;
            }

            eventViewer = Application["eventViewer"] as EventViewer;

            try
            {
                Log.Info("=== MasterService Application_Start ===");
                
                // Log diagnostics about the environment
                Diagnostics.LogSnapshot("Application_Start");
                
                // These static inits run in this order before the shared objects are built; an
                // exception in any one skips everything after it in the block.
                Sql.init();
                Email.init();
                UniKey.init();
                
                // Create the shared objects when the application starts
                Application["uniKey"] = new UniKey();
                // DataConnection gets the Application state itself, so the directory and token
                // entries stored above are already present when it is constructed.
                Application["dataConnection"] = new DataConnection(Application);
                Application["cryptoManager"] = new CryptoManager();

                // Log activation of the site
                eventViewer.log("Application_Start", SCL.OCLInformation);
                // A static field, so every AccountService use shares this single EventViewer.
                AccountService.m_eventViewer = eventViewer;
                
                Log.Info("Application_Start completed successfully");
            }
            catch (System.Exception error)
            {
                Log.Error("Application_Start failed", error);
                Diagnostics.Trace("[ERROR] Application_Start failed: " + error.Message);
                // Startup failure is only logged, leaving whatever Application entries were set
                // before the exception in place.
                eventViewer.logException(error);
            }
        }

        void Application_End(Object sender, EventArgs e)
        {
            // Log and Diagnostics run unconditionally here, even when Application_Start returned
            // early.
            Log.Info("=== MasterService Application_End ===");
            Diagnostics.LogSnapshot("Application_End");
            EventViewer eventViewer = Application["eventViewer"] as EventViewer;
            if (eventViewer != null)
            {
                eventViewer.log("Application_End",
                    SCL.OCLWarning);
            }
        }

        void Application_Error(Object sender, EventArgs e)
        {
            // GetLastError returns null when no error is pending: then there is nothing to log.
            Exception error = Server.GetLastError()?.GetBaseException();
            if (error == null)
                return;
            
            Log.Error("Application_Error", error);
            Diagnostics.Trace("[ERROR] Application_Error: " + error.Message);
            
            EventViewer eventViewer = Application["eventViewer"] as EventViewer;
            if (eventViewer != null)
            {
                eventViewer.logException(error);
                // The error is cleared only when it was logged to the event viewer; otherwise it
                // stays pending for ASP.NET's own error handling.
                Server.ClearError();
            }
        }

        void Session_Start(Object sender, EventArgs e)
        {
            EventViewer eventViewer = Application["eventViewer"] as EventViewer;
            if (eventViewer != null)
            {
                eventViewer.log("Session_Start",
                    SCL.OCLSessionStart);
            }
        }

        void Session_End(Object sender, EventArgs e)
        {
            EventViewer eventViewer = Application["eventViewer"] as EventViewer;
            if (eventViewer != null)
            {
                eventViewer.log("Session_End",
                    SCL.OCLSessionStart);
            }
        }
    }
}
