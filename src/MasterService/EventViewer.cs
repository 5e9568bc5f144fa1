/*
 * Writes messages to a Windows event log, filtered by a configured verbosity level. The
 * constructor reads the log name and the highest level to write from appSettings. log drops
 * messages above that level, maps the level to an entry type, makes sure a per-level event source
 * exists, and prefixes each entry with the caller's address and session values. Every failure
 * inside log is swallowed, so log never throws to the web methods that call it.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using System.Configuration;

namespace MasterService
{
    public class EventViewer
    {
        private string m_logName;
        private int m_logLevel;
        //---------------------------------------------------------
        public EventViewer()
        {
            m_logName = ConfigurationManager.AppSettings["logName"];
            // Convert.ToInt32 turns a missing setting into 0, so only level-0 messages are then
            // written; a non-numeric setting throws from the constructor.
            m_logLevel = System.Convert.ToInt32(ConfigurationManager.AppSettings["logLevel"]);
        }
        //---------------------------------------------------------
        public void log(string i_message, int i_logLevel)
        {
            // Lower numbers are more severe: with logLevel 2, levels 0, 1 and 2 are written and
            // levels 3 and 4 are dropped.
            if (i_logLevel > m_logLevel) return;

            EventLogEntryType logType = EventLogEntryType.Information;

            // Any level other than 0 and 1 keeps the Information default.
            switch (i_logLevel)
            {
                case 0: logType = EventLogEntryType.Error; break;
                case 1: logType = EventLogEntryType.Warning; break;
                case 2: logType = EventLogEntryType.Information; break;
                case 3: logType = EventLogEntryType.Information; break;
                case 4: logType = EventLogEntryType.Information; break;
            }

            // Each level gets its own source in the same log, so with logName X a level-1 message
            // is written under source X_L1.
            string eventSource = m_logName + "_L" + i_logLevel.ToString();
            bool sourceMissing = false;
            try
            {
                // SourceExists can throw when the process may not read every log; that case is
                // treated as a missing source.
                if (!EventLog.SourceExists(eventSource)) sourceMissing = true;
            }
            catch (Exception)
            {
                sourceMissing = true;
            }

            if (sourceMissing)
            {
                // Without the right to create it, or when another request just did, the write below goes on.
                try
                {
                    EventLog.CreateEventSource(
                        eventSource,
                        m_logName);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                EventLog myLog = new EventLog();
                myLog.Log = m_logName;
                myLog.Source = eventSource;

                // getLogInfo puts a header with the client address and the session entries before
                // the message.
                myLog.WriteEntry(getLogInfo() + i_message, logType);

                myLog.Close();
            }
            catch (Exception)
            {
            }
        }
        //---------------------------------------------------------
        public void logException(Exception e)
        {
            log(e.Message + "\n" + e.StackTrace, 0);
        }
        //---------------------------------------------------------
        private string getLogInfo()
        {
            string info = "Log:\n";
            try
            {
                if (HttpContext.Current != null)
                {
                    if (HttpContext.Current.Request != null && HttpContext.Current.Request.UserHostAddress != null)
                    {
                        info += string.Format("userHostAddress={0}\n", HttpContext.Current.Request.UserHostAddress);
                    }
                    if (HttpContext.Current.Session != null && HttpContext.Current.Session.Count > 0)
                    {
                        foreach (string key in HttpContext.Current.Session.Keys)
                        {
                            info += string.Format("{0}={1}\n", key, HttpContext.Current.Session[key]);
                        }
                    }
                }
            }
            catch (Exception e) { info += e.StackTrace+"\n"; }
            return info;
        }
        //---------------------------------------------------------
    }//EventViewer
}//MasterService
