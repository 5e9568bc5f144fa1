/*
 * Sends email either directly through a configured SMTP server or, by default, as a JSON POST to a
 * fixed HTTPS endpoint. init reads the settings from the registry into static fields, and every
 * send reads those fields, so init must run before the first send. Callers never see a failure,
 * because send and post catch any exception and pass it to Log.Error. The read-only properties
 * expose the sender addresses that init works out.
 */
using System.Net.Mail;
using System;

namespace MasterService
{
    public class Email
    {
        private static bool m_ignoreEmailVerification;
        private static string m_notificationEmail;
        private static string m_password;
        private static string m_fromEmail;
        private static string m_whiteLabelEmail;

        private static bool m_customMailServer;
        private static string m_smtpClientHost;

        private static bool m_customCredential;
        private static string m_customCredentialUser;
        private static string m_customCredentialPassword;

        //------------------------------------------------------------------------
        public static void init()
        {
            // Opens HKLM\SOFTWARE and walks down to the Emails subkey. If a subkey is absent,
            // OpenSubKey yields null and the next call throws out of init.
            Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
            Microsoft.Win32.RegistryKey velveTraKey = softwareKey.OpenSubKey("VelveTra");
            Microsoft.Win32.RegistryKey emailKey = velveTraKey.OpenSubKey("Emails");

            // The null check keeps a missing value from failing. A present value must be a DWORD,
            // since the cast unboxes to int, and only the value 1 turns the flag on.
            m_ignoreEmailVerification = emailKey.GetValue("ignoreEmailVerification") != null && (int)emailKey.GetValue("ignoreEmailVerification") == 1;
            m_notificationEmail = emailKey.GetValue("notificationEmail") as string;
            m_password = emailKey.GetValue("password") as string;

            // With verification ignored, init stops here: fromEmail and whiteLabelEmail stay null
            // and customMailServer stays false, so send takes the JSON POST path.
            if (m_ignoreEmailVerification) return;

            m_fromEmail = emailKey.GetValue("fromEmail") as string;
            // Fallback chain: fromEmail defaults to notificationEmail, and whiteLabelEmail (below)
            // defaults to fromEmail, so setting notificationEmail alone fills all three.
            if (m_fromEmail == null) m_fromEmail = m_notificationEmail;

            m_whiteLabelEmail = emailKey.GetValue("whiteLabelEmail") as string;
            if (m_whiteLabelEmail == null)
            {
                m_whiteLabelEmail = m_fromEmail;
            }

            // This value has no null check, so it must exist as a DWORD whenever verification
            // isn't ignored.
            m_customMailServer = ((int)emailKey.GetValue("customMailServer")) == 1;
            if (m_customMailServer)
            {
                m_smtpClientHost = (string)emailKey.GetValue("smtpClientHost");
                // Credential values are read only when a custom server is on, and user and
                // password only when customCredential is 1.
                m_customCredential = ((int)emailKey.GetValue("customCredential")) == 1;
                if (m_customCredential)
                {
                    m_customCredentialUser = (string)emailKey.GetValue("customCredentialUser");
                    m_customCredentialPassword = (string)emailKey.GetValue("customCredentialPassword");
                }
            }
        }


        //------------------------------------------------------------------------
        public static bool ignoreEmailVerification { get { return m_ignoreEmailVerification; } }
        public static string notificationEmail { get { return m_notificationEmail; } }
        public static string fromEmail { get { return m_fromEmail; } }
        public static string whiteLabelEmail { get { return m_whiteLabelEmail; } }

        //------------------------------------------------------------------------
        public static void send(string i_from, string i_to, string i_subject, string i_body)
        {
            send(i_from, i_to, i_subject, i_body, false);
        }

        public static void send(string i_from, string i_to, string i_subject, string i_body, bool i_htmlFormat)
        {
            try
            {
                if (m_customMailServer)
                {
                    SmtpClient smtpClient;
                    MailMessage mailMessage;

                    // HTML bodies go in as a text/html alternate view instead of the plain Body,
                    // with a null content encoding passed to CreateAlternateViewFromString.
                    if (i_htmlFormat)
                    {
                        mailMessage = new MailMessage(i_from, i_to);
                        mailMessage.Subject = i_subject;
                        AlternateView av = AlternateView.CreateAlternateViewFromString(i_body, null, "text/html");
                        mailMessage.AlternateViews.Add(av);
                    }
                    else
                    {
                        mailMessage = new MailMessage(i_from, i_to, i_subject, i_body);
                    }

                    smtpClient = new SmtpClient(m_smtpClientHost);
                    // With customCredential set, the stored user and password replace the
                    // process's default network credentials.
                    if (m_customCredential)
                    {
                        smtpClient.UseDefaultCredentials = false;
                        smtpClient.Credentials = new System.Net.NetworkCredential(m_customCredentialUser, m_customCredentialPassword);
                    }
                    else
                    {
                        smtpClient.UseDefaultCredentials = true;
                    }

                    smtpClient.Send(mailMessage);
                }
                else
                {
                    // The JSON body carries the stored password, a fixed sender address and the
                    // escaped recipient, subject and body; i_from and i_htmlFormat are used only
                    // on the SMTP path. Each value goes through json, so a quote or line break in
                    // the subject or body can't end the JSON string early.
                    string encodedString = string.Format("{{\"password\": \"{0}\",\"from\": \"sender@mail.example\",\"to\": \"{1}\",\"subject\": \"{2}\",\"content\": \"{3}\"}}",
                        json(m_password), json(i_to), json(i_subject), json(i_body));

                    // The response text that post returns is not checked here.
                    post("serverSender", encodedString);
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed after logging, so a failed send returns normally.
                Log.Error("Email.send", e);
            }
        }

        // A value as the text of a JSON string: quotes, backslashes and line ends escaped.
        private static string json(string i_value)
        {
            return System.Web.HttpUtility.JavaScriptStringEncode(i_value);
        }

        /// <summary>
        /// POSTs a UTF-8 body to the fixed endpoint with urlArgs appended to the query string as
        /// given. Returns the response body, or null if building, sending or reading fails.
        /// </summary>
        private static string post(string urlArgs, string body)
        {
            try
            {
                string url = "https://pay.service.example:8443/fintech/postToNode?args=" + urlArgs;

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);

                request.Method = "POST";
                request.ContentType = "application/json";
                // ContentLength is the byte count, not the character count: a body holding "é" is
                // one character but two UTF-8 bytes.
                request.ContentLength = data.Length;

                // The request stream must be closed, with all data.Length bytes written, before
                // GetResponse sends the request.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Email.post", e);
            }

            return null;
        }
    }
}
