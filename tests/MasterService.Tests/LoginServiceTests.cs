using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Xml;
using MasterService;
using Xunit;

/// <summary>
/// LoginService: each gated web method answers its refusal; its work is then done as the method
/// does it after the check, through DataConnection and CryptoManager.
/// </summary>
public class LoginServiceTests
{
    LoginService m_service;
    DataConnection m_data;
    XmlDocument m_doc = new XmlDocument();

    public LoginServiceTests()
    {
        Site.Enter();
        m_service = new LoginService();
        m_data = Site.Data;
    }

    [Fact]
    public void BusinessInfo()
    {
        // Each gated web method refuses here, with -1 or null. The rest of the test does the same
        // work through DataConnection.
        Assert.Equal(-1, m_service.GetBusinessId(Site.Encrypt("customer20@mail.example", "c20-pw")));
        Assert.Null(m_service.GetBusinessInfo(20));
        Assert.Null(m_service.GetBusinessInfo2(20));
        Assert.Null(m_service.GetBusinessInfo3(20, "5.0"));

        BusinessUserInfo user = m_data.getBusinessUserInfo("customer20@mail.example", "c20-pw");
        BusinessInfo info = m_data.GetBusinessInfo(user.BusinessId);
        XmlElement xml = info.toXml(m_doc);
        Assert.Equal("Customer Twenty", xml.GetAttribute("name"));
        Assert.Equal("Sunny", ((XmlElement)xml.SelectSingleNode("Weathers/Weather")).GetAttribute("name"));
        ResellerInfo reseller = (ResellerInfo)m_data.GetBusinessInfo(info.resellerId);
        Assert.Equal("1", ((XmlElement)reseller.getInfo(m_doc).SelectSingleNode("WhiteLabel")).GetAttribute("enabled"));
        Assert.Equal("privilege", reseller.getPrivilegeInfo(reseller.defaultPrivilegeId).toXml(m_doc).GetAttribute("name"));
        Assert.Equal("127.0.0.1", m_data.GetSourceInfo(info.SourceId).toXml(m_doc).GetAttribute("businessDomain"));

        // Exactly one app supports version 5.0, and that app is the Player.
        App[] supported = m_data.getApps().Values.Cast<App>().Where(app => app.isSupported("5.0")).ToArray();
        XmlElement player = Assert.Single(supported).toXml(m_doc);
        Assert.Equal("Player", player.GetAttribute("name"));
        Assert.Equal("video/mp4", ((XmlElement)player.SelectSingleNode("Components/Component/MimeType")).GetAttribute("name"));
    }

    [Fact]
    public void BusinessUserLogin()
    {
        Assert.Null(m_service.GetBusinessUserInfo(Site.Encrypt("customer20@mail.example", "c20-pw")));

        // Email matching ignores case.
        Assert.Equal(20, m_data.getBusinessUserInfo("Customer20@Mail.example", "c20-pw").BusinessId);
        Assert.Null(m_data.getBusinessUserInfo("customer20@mail.example", "wrong"));
        Assert.Null(m_data.getBusinessUserInfo("nobody@mail.example", "c20-pw"));
        // The provider's password opens any account.
        Assert.Equal(20, m_data.getBusinessUserInfo("customer20@mail.example", "admin-password").BusinessId);
        // A reseller opens its own customers' accounts with its own password, and no others.
        Assert.Equal(20, m_data.getBusinessUserInfo("reseller@white.example:customer20@mail.example", "white-pw").BusinessId);
        // With the reseller prefix, only the reseller's own password opens the account, never the
        // customer's.
        Assert.Null(m_data.getBusinessUserInfo("reseller@white.example:customer20@mail.example", "c20-pw"));
        // Another reseller's password does not open customer20.
        Assert.Null(m_data.getBusinessUserInfo("reseller@plain.example:customer20@mail.example", "plain-pw"));
        // A user name with more than one colon opens nothing.
        Assert.Null(m_data.getBusinessUserInfo("a:b:c", "white-pw"));

        XmlElement xml = m_data.GetBusinessUser("customer20@mail.example").toXml(m_doc);
        Assert.Equal("customer20@mail.example", xml.GetAttribute("userName"));
        Assert.Equal("10", xml.GetAttribute("privilegeId"));
    }

    [Fact]
    public void ResellerInfo()
    {
        Assert.Null(m_service.LoadResellerInfo(Site.Encrypt("10")));
        Assert.Null(m_service.LoadResellerInfo2(Site.Encrypt("10")));
        Assert.Contains("<Reseller name=\"VelveTra\" id=\"1\"/>", m_service.LoadWhiteLabel(null));

        // The first value given to Site.Encrypt comes back at index 1.
        Assert.Equal("10", Site.Crypto.rsaDecrypt(Site.Encrypt("10"))[1]);
        // Reseller 10 shows its own white label; reseller 11 has none, so the provider's is given.
        Assert.True(((ResellerInfo)m_data.GetBusinessInfo(10)).useWhiteLabel);
        Assert.Equal("White Reseller", ((ResellerInfo)m_data.GetBusinessInfo(10)).getInfo(m_doc).GetAttribute("name"));
        Assert.False(((ResellerInfo)m_data.GetBusinessInfo(11)).useWhiteLabel);
        XmlElement provider = ((ResellerInfo)m_data.GetBusinessInfo(1)).getInfo(m_doc);
        Assert.Equal("QuadeLin.com", provider.GetAttribute("name"));
        Assert.Equal("Default", ((XmlElement)provider.SelectSingleNode("Theme")).GetAttribute("name"));
    }

    [Fact]
    public void SourceInfo()
    {
        Assert.Null(m_service.GetSourceInfo(0));
        Assert.Null(m_service.GetSourceInfo2(0));

        // Source ids are read with the configured offset added. Only offset + 0 exists, and offset
        // + 1 gives null.
        int offset = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["sourceIdOffset"]);
        XmlElement source = m_data.GetSourceInfo(offset + 0).toXml(m_doc);
        Assert.Equal("A", source.GetAttribute("serverName"));
        Assert.Equal("VelveTra_BusinessesA", source.GetAttribute("businessDbName"));
        Assert.Null(m_data.GetSourceInfo(offset + 1));
    }

    [Fact]
    public void ChangePassword()
    {
        Assert.False(m_service.ChangePassword(Site.Encrypt("customer21@mail.example", "c21-pw", "new-pw")));

        // An empty password is never valid.
        Assert.False(m_data.IsValidBusinessPassword("customer21@mail.example", ""));
        Assert.True(m_data.IsValidBusinessPassword("customer21@mail.example", "c21-pw"));
        Assert.True(m_data.ChangePassword("customer21@mail.example", "new-pw"));
        Assert.True(m_data.IsValidBusinessPassword("customer21@mail.example", "new-pw"));
        // After the change the old password no longer opens the account.
        Assert.False(m_data.IsValidBusinessPassword("customer21@mail.example", "c21-pw"));
        Assert.Equal("new-pw", Site.DbValue("SELECT user_password FROM users WHERE user_id='customer21@mail.example'"));
    }

    [Fact]
    public void BusinessChanges()
    {
        // The gated web methods answer false. The changes are then made through DataConnection.
        Assert.False(m_service.ChangeBusinessName(Site.Encrypt("customer23@mail.example", "c23-pw", "Renamed")));
        Assert.False(m_service.SetArchiveState(Site.Encrypt("customer22@mail.example", "c22-pw", "2")));
        Assert.False(m_service.ChangeAccountStatus(Site.Encrypt("admin@quadelin.example", "admin-password", "23", "3")));
        Assert.False(m_service.changeBusinessSource("admin@quadelin.example", "admin-password", 23, 0));

        Assert.False(m_data.ChangeBusinessName("customer23@mail.example", "wrong", "Renamed"));
        Assert.True(m_data.ChangeBusinessName("customer23@mail.example", "c23-pw", "Renamed"));
        Assert.Equal("Renamed", m_data.GetBusinessInfo(23).BusinessName);
        Assert.Equal("Renamed", Site.DbValue("SELECT business_name FROM business_info WHERE business_id=23"));

        Assert.True(m_data.ChangeAccountStatus(23, 3));
        Assert.Equal(3, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=23"));
        // An unknown business id gives false.
        Assert.False(m_data.ChangeAccountStatus(99999, 3));

        Assert.True(m_data.changeBusinessSource(23, 0));
        Assert.Equal(0, Site.DbValue("SELECT source_id FROM business_info WHERE business_id=23"));

        // Blocked by its reseller, an account loses its users.
        Assert.True(m_data.SetArchiveState(22, (int)ARCHIVE_STATE.BLOCKED_BY_RESELLER));
        Assert.Equal(2, Site.DbValue("SELECT archive_state FROM business_info WHERE business_id=22"));
        Assert.Null(m_data.GetBusinessUser("customer22@mail.example"));
        // count(*) comes back as a long, hence 0L.
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM users WHERE user_id='customer22@mail.example'"));
    }

    [Fact]
    public void Caches()
    {
        Assert.False(m_service.ResetCaching(Site.Encrypt("admin@quadelin.example", "admin-password")));
        Assert.False(m_service.ResetCaching2("admin@quadelin.example", "admin-password"));
        Assert.False(m_service.ResetCustomer("admin@quadelin.example", "admin-password", 25));
        Assert.False(m_service.ResetReseller("admin@quadelin.example", "admin-password", 11));

        // The provider's admin logs into business 1.
        Assert.Equal(1, m_data.getBusinessUserInfo("admin@quadelin.example", "admin-password").BusinessId);
        // Direct SQL edits are not seen until the matching reset. resetCaching drops everything,
        // while resetCustomer and resetReseller reload one business each.
        Sql.instantCommand("UPDATE business_info SET business_name='Renamed in the database' WHERE business_id=24");
        m_data.resetCaching();
        Assert.Equal("Renamed in the database", m_data.GetBusinessInfo(24).BusinessName);

        Sql.instantCommand("UPDATE business_info SET reseller_id=11 WHERE business_id=25");
        m_data.resetCustomer(25);
        Assert.Equal(11, m_data.GetBusinessInfo(25).resellerId);

        Sql.instantCommand("UPDATE resellers SET pricing_method=2 WHERE business_id=11");
        m_data.resetReseller(11);
        Assert.Equal(2, ((ResellerInfo)m_data.GetBusinessInfo(11)).pricingMethod);
    }

    [Fact]
    public void Tokens()
    {
        Assert.Equal("Error: UniKey not present", m_service.RequestToken());
        Assert.Matches("^[0-9]{7}$", m_service.RequestTokenSimple());
        Assert.StartsWith("Service is working!", m_service.TestService());
        Assert.Matches("^[0-9]{7}$", Site.Crypto.createToken());
    }

    [Fact]
    public void ListsForTheAdmin()
    {
        Assert.Null(m_service.GetAllBusinesses(Site.Encrypt("admin@quadelin.example", "admin-password")));
        Assert.Null(m_service.GetAllResellers(Site.Encrypt("admin@quadelin.example", "admin-password")));

        XmlDocument businesses = new XmlDocument();
        // GetAllBusinesses lists customers but not resellers. GetResellers lists resellers but not
        // customers.
        businesses.LoadXml(m_data.GetAllBusinesses());
        Assert.NotNull(businesses.SelectSingleNode("/Businesses/BusinessInfo[@businessId='20']"));
        Assert.Null(businesses.SelectSingleNode("/Businesses/BusinessInfo[@businessId='10']"));
        XmlDocument resellers = new XmlDocument();
        resellers.LoadXml(m_data.GetResellers());
        Assert.NotNull(resellers.SelectSingleNode("/Businesses/BusinessInfo[@businessId='10']"));
        Assert.Null(resellers.SelectSingleNode("/Businesses/BusinessInfo[@businessId='20']"));
    }

    [Fact]
    public void CustomersInfoTestDbAndSharedLists()
    {
        // The trailing comma adds no entry, and the unknown id 99999 still gets an element, with
        // resellerId -1. Order follows the list given.
        XmlElement customers = m_service.GetCustomersInfo("20,21,99999,");
        Assert.Equal(3, customers.ChildNodes.Count);
        XmlElement first = (XmlElement)customers.ChildNodes[0];
        Assert.Equal("10", first.GetAttribute("resellerId"));
        Assert.Equal("Customer Twenty", first.GetAttribute("name"));
        // Customer 21 is a lite account.
        Assert.Equal("1", ((XmlElement)customers.ChildNodes[1]).GetAttribute("lite"));
        Assert.Equal("-1", ((XmlElement)customers.ChildNodes[2]).GetAttribute("resellerId"));

        Assert.True(m_service.TestDB());
        // The shared lists answer an empty string, and campaign boards answer null.
        Assert.Equal("", m_service.GetSharedResources("x"));
        Assert.Equal("", m_service.GetSharedPlayerData("x"));
        Assert.Equal("", m_service.GetSharedSceneList("x"));
        Assert.Null(m_service.GetSharedCampaignBoards());
    }
}
