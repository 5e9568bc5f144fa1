using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using MasterService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The application as Global.Application_Start builds it, in this process (started once), and SOAP
/// calls to the site that host/start.sh serves.
/// </summary>
public static class Site
{
    public const string Url = "http://127.0.0.1:8080/WebService/";
    static bool s_started = false;

    public static void Enter()
    {
        // Outside a host, System.Web's configuration can't load: keep the test's own (App.config).
        FieldInfo configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        object appConfig = configSystem.GetValue(null);
        HttpContext.Current = new HttpContext(new HttpRequest("", Url, ""), new HttpResponse(TextWriter.Null));
        configSystem.SetValue(null, appConfig);
        if (s_started)
            return;
        s_started = true;
        // Under MONO_IOMAP the log's files open mapped to real folders, which Log doesn't make.
        Directory.CreateDirectory("C:/log/dev/MasterService/thread");
        Directory.CreateDirectory("C:/log/dev/MasterService/errors");
        typeof(Global).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Global(), new object[] { null, EventArgs.Empty });
        // The billing sync thread would keep the test process alive.
        ((Thread)typeof(DataConnection).GetField("m_thread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Data)).IsBackground = true;
    }

    public static HttpApplicationState Application { get { return HttpContext.Current.Application; } }
    public static DataConnection Data { get { return (DataConnection)Application["dataConnection"]; } }
    public static CryptoManager Crypto { get { return (CryptoManager)Application["cryptoManager"]; } }

    /// <summary>
    /// The first value that a query of the database answers.
    /// </summary>
    public static object DbValue(string i_sql)
    {
        return Sql.instantCommand(i_sql).Tables[0].Rows[0][0];
    }

    /// <summary>
    /// What the client sends as i_encryptedData: a fresh token, a result key, then the fields.
    /// </summary>
    public static string Encrypt(params object[] i_fields)
    {
        return Crypto.rsaEncrypt(Crypto.createToken(), "resultKey", i_fields);
    }

    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "host")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>
    /// Whether an entry of the event log in i_folder (the host's or this process's) holds i_text.
    /// </summary>
    public static bool EventLogHas(string i_folder, string i_text)
    {
        return EventLogHas(i_folder, i_text, DateTime.MinValue);
    }

    /// <summary>
    /// The same, among the entries written since i_since.
    /// </summary>
    public static bool EventLogHas(string i_folder, string i_text, DateTime i_since)
    {
        return Directory.Exists(i_folder) && Directory.GetFiles(i_folder, "*.log", SearchOption.AllDirectories)
            .Any(f => File.GetLastWriteTime(f) >= i_since && File.ReadAllText(f).Contains(i_text));
    }

    public static string OwnEventLog { get { return Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length); } }
    public static string HostEventLog { get { return Path.Combine(Root, "host/run/eventlog"); } }

    /// <summary>
    /// Calls a web method over SOAP 1.1 and returns the element of its result (null when nil).
    /// </summary>
    public static XmlElement Soap(string i_service, string i_method, params string[] i_namesAndValues)
    {
        StringBuilder body = new StringBuilder();
        for (int i = 0; i < i_namesAndValues.Length; i += 2)
            body.AppendFormat("<{0}>{1}</{0}>", i_namesAndValues[i], System.Security.SecurityElement.Escape(i_namesAndValues[i + 1]));
        string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
            String.Format("<{0} xmlns=\"http://tempuri.org/\">{1}</{0}>", i_method, body) + "</soap:Body></soap:Envelope>";
        using (WebClient client = new WebClient())
        {
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            client.Headers["SOAPAction"] = "\"http://tempuri.org/" + i_method + "\"";
            XmlDocument response = new XmlDocument();
            response.LoadXml(client.UploadString(Url + i_service, envelope));
            XmlNamespaceManager ns = new XmlNamespaceManager(response.NameTable);
            ns.AddNamespace("t", "http://tempuri.org/");
            XmlElement result = response.SelectSingleNode("//t:" + i_method + "Result", ns) as XmlElement;
            return result == null || result.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true" ? null : result;
        }
    }

    public static string Get(string i_path)
    {
        using (WebClient client = new WebClient())
            return client.DownloadString(Url + i_path);
    }

    /// <summary>
    /// The mails that the mail sink received for i_to, oldest first.
    /// </summary>
    public static string[] MailsTo(string i_to)
    {
        return Directory.GetFiles(Path.Combine(Root, "host/run/mail/new")).OrderBy(File.GetLastWriteTime)
            .Select(File.ReadAllText).Where(mail => mail.Contains("X-RcptTo: " + i_to)).ToArray();
    }

    /// <summary>
    /// Restarts the host's application, as a change of its Web.config does, so that it loads what
    /// the tests wrote to the database.
    /// </summary>
    public static void RestartHost()
    {
        File.SetLastWriteTime(Path.Combine(Root, "src/Web.config"), DateTime.Now);
        Thread.Sleep(3000);
    }
}

/// <summary>
/// A POST of a multipart body to a page, as the host hands it to ASP.NET.
/// </summary>
public class PostRequest : System.Web.Hosting.SimpleWorkerRequest
{
    byte[] m_body;
    string m_contentType;

    public PostRequest(string i_page, string i_query, string i_contentType, byte[] i_body)
        : base("/WebService", AppDomain.CurrentDomain.BaseDirectory, i_page, i_query, TextWriter.Null)
    {
        m_body = i_body;
        m_contentType = i_contentType;
    }

    public override string GetHttpVerbName() { return "POST"; }
    public override byte[] GetPreloadedEntityBody() { return m_body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }

    public override string GetKnownRequestHeader(int i_index)
    {
        if (i_index == HeaderContentType) return m_contentType;
        if (i_index == HeaderContentLength) return m_body.Length.ToString();
        return base.GetKnownRequestHeader(i_index);
    }
}
