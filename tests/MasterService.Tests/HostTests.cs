using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

/// <summary>
/// The site as host/start.sh serves it, over SOAP and HTTP.
/// </summary>
public class HostTests
{
    public HostTests()
    {
        Site.Enter();
    }

    [Fact]
    public void ServicesAnswerOverSoapFromTheDatabase()
    {
        Assert.Equal("true", Site.Soap("LoginService.asmx", "TestDB").InnerText);
        Assert.Contains("<Business businessId=\"2\" name=\"Starter template\"", Site.Soap("NewAccountService.asmx", "GetTemplateList").InnerText);
        XmlElement locals = Site.Soap("LocalizationService.asmx", "GetLocalList");
        // en_US is listed first.
        Assert.Equal("en_US", ((XmlElement)locals.SelectSingleNode("*/*[1]")).GetAttribute("name"));
    }

    [Fact]
    public void GatedCallsAnswerTheirRefusalOverSoap()
    {
        Assert.Equal("Error: UniKey not present", Site.Soap("LoginService.asmx", "RequestToken").InnerText);
        // This refusal comes back as an empty result rather than as text.
        Assert.Null(Site.Soap("LoginService.asmx", "GetBusinessInfo3", "i_businessId", "1", "i_version", "5.0"));
        Assert.Equal("-2", Site.Soap("NewAccountService.asmx", "CreateAccount", "i_encryptedData", "x").InnerText);
    }

    [Fact]
    public void AddLogsReachesTheHostsEventLog()
    {
        string text = "client log " + Guid.NewGuid();
        Site.Soap("DebugLogService.asmx", "AddLogs", "i_logs", text);
        Assert.True(Site.EventLogHas(Site.HostEventLog, text));
        // Without a session, RequestSessionId answers "-".
        Assert.Equal("-", Site.Soap("DebugLogService.asmx", "RequestSessionId").InnerText);
    }

    [Fact]
    public void PagesAndServicesWithoutMethodsLoad()
    {
        Assert.Contains("Signage Studio 6.2.22", Site.Get("SignageStudio.aspx"));
        Assert.True(Site.EventLogHas(Site.HostEventLog, "Open SignageStudio 127.0.0.1"));
        Assert.Contains("ModuleService", Site.Get("ModuleService.asmx"));
        Assert.StartsWith("SimpleLoginService is working!", Site.Soap("SimpleLoginService.asmx", "TestMethod").InnerText);
        Assert.Matches("^[0-9]{7}$", Site.Soap("SimpleLoginService.asmx", "GetToken").InnerText);
    }

    [Fact]
    public void HostsStatusSyncRunsItsFirstCycle()
    {
        // The host's thread log, in its working folder; the cycle runs a minute after the start.
        DateTime started = File.GetLastWriteTime(Path.Combine(Site.Root, "host/run/fastcgi.pid"));
        // The host writes its thread log under a "C:/log" folder inside its working folder, named
        // by today's date.
        string log = Path.Combine(Site.Root, "host/run/C:/log/dev/MasterService/thread/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        Assert.True(Wait.Until(() => File.ReadAllLines(log).Any(line => line.Contains("[CYCLE-END] DataConnection.run cycle 1 succeeded")
            && DateTime.Parse(line.Substring(1, 19)) >= started.AddSeconds(-1)), 150));
        // The first cycle has already blocked business 13, as the billing sync does.
        Assert.Equal(4, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=13"));
    }
}
