using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Xml;
using MasterService;
using Xunit;

/// <summary>
/// The web methods that ask no dongle, called in-process as the host calls them.
/// </summary>
public class ServicesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Site.Enter runs before every test.
    /// </summary>
    public ServicesTests()
    {
        Site.Enter();
    }

    [Fact]
    public void Templates()
    {
        NewAccountService service = new NewAccountService();
        Assert.Contains("<Business businessId=\"2\" name=\"Starter template\"", service.GetTemplateList());
        // Reseller 10's only template needs 6.0; reseller 11 has none, so the provider's are given.
        Assert.Equal("<TemplateList />", service.GetResellerTemplates(10));
        XmlDocument templates = new XmlDocument();
        // With version 6.1, template 26 (which needs 6.0) is given, though the version-less call
        // above leaves it out.
        templates.LoadXml(service.GetResellerTemplates2(10, "6.1"));
        XmlElement touch = (XmlElement)templates.SelectSingleNode("/TemplateList/Business[@businessId='26']");
        Assert.Equal("1", touch.GetAttribute("filterTouch"));
        Assert.Equal("http://127.0.0.1:8080/WebService/SignageStudio.aspx", touch.GetAttribute("previewUrl"));
        Assert.Contains("businessId=\"2\"", service.GetResellerTemplates(11));
    }

    [Fact]
    public void ReadingBundles()
    {
        LocalizationService service = new LocalizationService();
        XmlDocument bundles = new XmlDocument();
        // Bundle names go as one comma-separated string.
        bundles.LoadXml(service.GetResourceBundles("en_US", "studio,player"));
        Assert.Equal("Good bye", ((XmlElement)bundles.SelectSingleNode("//ResourceBundle[@name='studio']/String[@key='goodbye']")).GetAttribute("text"));
        Assert.Equal("en_US", ((XmlElement)bundles.SelectSingleNode("//ResourceBundle[@name='player']")).GetAttribute("local"));
        // A bundle that isn't there is left out; the ones after it still come.
        bundles.LoadXml(service.GetResourceBundles("en_US", "none,player"));
        Assert.NotNull(bundles.SelectSingleNode("//ResourceBundle[@name='player']"));
        Assert.NotNull(service.GetResourceBundles2("en_US", "none,player").SelectSingleNode("*[@name='player']"));
        Assert.Equal("1", ((XmlElement)service.GetResourceBundles2("en_US", "studio").SelectSingleNode("*/String[@key='goodbye']")).GetAttribute("revision"));

        // Maps bundle name to key and text. The bundle "none" is left out, so there are two
        // entries, and the quotes in "Play \"now\"" must survive the escaping.
        var json = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(service.GetResourceBundlesJson("en_US", "studio,player,none"));
        Assert.Equal("Play \"now\"", json["player"]["play"]);
        Assert.Equal(2, json.Count);

        XmlDocument all = new XmlDocument();
        all.LoadXml(service.GetAllResourceBundles("fr_FR"));
        // Asked for fr_FR, the list still holds every local, en_US included.
        Assert.Equal("Welcome", ((XmlElement)all.SelectSingleNode("/LocalList/Local[@name='en_US']/ResourceBundle/String[@key='welcome']")).GetAttribute("text"));
        Assert.Equal("Au revoir", ((XmlElement)all.SelectSingleNode("/LocalList/Local[@name='fr_FR']/ResourceBundle/String[@key='goodbye']")).GetAttribute("text"));

        // An unknown local gives null, not an empty list.
        Assert.Null(service.GetAllResourceBundles("xx_XX"));

        XmlDocument history = new XmlDocument();
        history.LoadXml(service.GetResourceHistory("en_US", "studio", "goodbye"));
        Assert.Equal(2, history.DocumentElement.ChildNodes.Count);
        XmlElement locals = service.GetLocalList();
        Assert.Equal("en_US", ((XmlElement)locals.ChildNodes[0]).GetAttribute("name"));
        Assert.Equal("fr", ((XmlElement)locals.ChildNodes[1]).GetAttribute("code"));
    }

    [Fact]
    public void EditingStrings()
    {
        LocalizationService service = new LocalizationService();
        // Each call takes one encrypted argument. Its last part is the password, here the fr_FR
        // local's.
        Assert.False(service.SaveResource(Site.Encrypt("fr_FR", "studio", "welcome", "Salut", "wrong")));
        Assert.True(service.SaveResource(Site.Encrypt("fr_FR", "studio", "welcome", "Salut", "fr-password")));
        Assert.Equal("Salut", Site.DbValue("SELECT string_text FROM localization_strings WHERE local_id=11 AND string_key='welcome'"));
        Assert.Equal(1, Site.Data.GetResourceBundle("fr_FR", "studio").getStringRevision("welcome").revision);
        // A key that the local doesn't hold yet is stored.
        Assert.True(service.SaveResource(Site.Encrypt("fr_FR", "player", "play", "Jouer", "fr-password")));
        Assert.Equal("Jouer", Site.DbValue("SELECT string_text FROM localization_strings WHERE local_id=11 AND string_key='play'"));
        Assert.Equal("Jouer", Site.Data.GetResourceBundle("fr_FR", "player").getStringRevision("play").text);

        // The client sends the bundle, the key and en_US's password.
        Assert.True(service.AddStringKey(Site.Encrypt("player", "stop", "local-password")));
        // The key is added to every local: one row each for en_US and fr_FR. The fr_FR text starts
        // empty.
        Assert.Equal(2L, Site.DbValue("SELECT count(*) FROM localization_strings WHERE string_key='stop'"));
        Assert.Equal("", Site.Data.GetResourceBundle("fr_FR", "player").getStringRevision("stop").text);
        // A key that is already there, or an unknown bundle, is refused.
        Assert.False(service.AddStringKey(Site.Encrypt("player", "stop", "local-password")));
        Assert.False(service.AddStringKey(Site.Encrypt("no-such-bundle", "other", "local-password")));

        // Only en_US's password may delete a key; fr_FR's is refused.
        Assert.False(service.DeleteStringKey(Site.Encrypt("stop", "fr-password")));
        Assert.True(service.DeleteStringKey(Site.Encrypt("stop", "local-password")));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM localization_strings WHERE string_key='stop'"));
        // A key that isn't there gives null.
        Assert.Null(Site.Data.GetResourceBundle("en_US", "player").getStringRevision("stop"));

        Assert.False(service.ResetResourceBundles(Site.Encrypt("wrong")));
        Assert.True(service.ResetResourceBundles(Site.Encrypt("local-password")));
    }

    [Fact]
    public void BusinessesStatsForTheAdminOnly()
    {
        DashboardService service = new DashboardService();
        XmlDocument stats = new XmlDocument();
        stats.LoadXml(service.GetBusinessesStats(Site.Encrypt("admin@quadelin.example", "admin-password")));
        Assert.Equal("Customer Twenty", ((XmlElement)stats.SelectSingleNode("/Businesses/BusinessInfo[@businessId='20']")).GetAttribute("name"));
        Assert.Null(stats.SelectSingleNode("/Businesses/BusinessInfo[@businessId='10']"));
        // A customer's login gets null, not an empty list.
        Assert.Null(service.GetBusinessesStats(Site.Encrypt("customer20@mail.example", "c20-pw")));
    }

    [Fact]
    public void DebugLogsAndSimpleLogin()
    {
        string text = "client log " + Guid.NewGuid();
        new DebugLogService().AddLogs(text);
        Assert.True(Site.EventLogHas(Site.OwnEventLog, text));
        Assert.Equal("-", new DebugLogService().RequestSessionId());

        SimpleLoginService simple = new SimpleLoginService();
        Assert.StartsWith("SimpleLoginService is working!", simple.TestMethod());
        // Seven digits exactly.
        Assert.Matches("^[0-9]{7}$", simple.GetToken());
        Assert.NotNull(new ModuleService());
    }
}
