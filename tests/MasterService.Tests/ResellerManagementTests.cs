using System;
using System.IO;
using System.Xml;
using MasterService;
using Xunit;

/// <summary>
/// The public calls of DataConnection that no web method calls, in-process, as reseller 19 would
/// make them.
/// </summary>
public class ResellerManagementTests
{
    /// <summary>
    /// Reseller 19's login. Wrong passwords and customers' logins below must be refused.
    /// </summary>
    const string Reseller = "reseller19@mail.example", Password = "r19-pw";
    DataConnection m_data;

    /// <summary>
    /// xUnit builds a new instance for each test, so Site.Enter runs before every test.
    /// </summary>
    public ResellerManagementTests()
    {
        Site.Enter();
        m_data = Site.Data;
    }

    /// <summary>
    /// Read afresh at each use. The tests check this object and the database side by side, so a
    /// change has to reach both.
    /// </summary>
    ResellerInfo Reseller19 { get { return (ResellerInfo)m_data.GetBusinessInfo(19); } }

    [Fact]
    public void Privileges()
    {
        // -1 for a wrong password and for a customer's login alike; only the reseller's own login
        // gets an id.
        Assert.Equal(-1, m_data.addPrivilege(Reseller, "wrong", "editors", "<Groups/>"));
        Assert.Equal(-1, m_data.addPrivilege("customer33@mail.example", "c33-pw", "editors", "<Groups/>"));
        int privilegeId = m_data.addPrivilege(Reseller, Password, "editors", "<Groups/>");
        Assert.Equal("editors", Site.DbValue("SELECT privilege_name FROM privileges WHERE reseller_id=19 AND privilege_id=" + privilegeId));

        m_data.updatePrivilege(Reseller, Password, privilegeId, "designers", "<Groups><Group name=\"Screens\" visible=\"0\"/></Groups>");
        Assert.Equal("designers", Reseller19.getPrivilegeInfo(privilegeId).privilegeName);
        Assert.Equal("designers", Site.DbValue("SELECT privilege_name FROM privileges WHERE privilege_id=" + privilegeId));

        Assert.False(m_data.UpdateUserPrivilege(Reseller, "wrong", "customer33@mail.example", privilegeId, 3));
        Assert.True(m_data.UpdateUserPrivilege(Reseller, Password, "customer33@mail.example", privilegeId, 3));
        // Users of another reseller's customers, and that reseller's privileges, are not its own.
        Assert.False(m_data.UpdateUserPrivilege(Reseller, Password, "customer20@mail.example", privilegeId, 3));
        Assert.Equal(10, m_data.GetBusinessUser("customer20@mail.example").privilegeId);
        // Privilege 10 belongs to another reseller: neither the update nor the delete may touch
        // it, so its name is still "privilege".
        m_data.updatePrivilege(Reseller, Password, 10, "taken", "<Groups/>");
        m_data.deletePrivilege(Reseller, Password, 10);
        Assert.Equal("privilege", Site.DbValue("SELECT privilege_name FROM privileges WHERE privilege_id=10"));
        Assert.Equal("privilege", Reseller19.getPrivilegeInfo(19).privilegeName);
        Assert.Equal(3, m_data.GetBusinessUser("customer33@mail.example").accessMask);
        Assert.Equal(privilegeId, Site.DbValue("SELECT privilege_id FROM business_users WHERE user_id='customer33@mail.example'"));

        m_data.setPrivilegeAsDefault(Reseller, Password, privilegeId);
        Assert.Equal(privilegeId, Reseller19.defaultPrivilegeId);
        Assert.Equal(privilegeId, Site.DbValue("SELECT default_privilege_id FROM resellers WHERE business_id=19"));
        // The default goes back to 19 before the delete, so the users of the deleted privilege
        // fall back to 19 and not to the privilege being removed.
        m_data.setPrivilegeAsDefault(Reseller, Password, 19);

        // Its users fall back to the reseller's default privilege.
        m_data.deletePrivilege(Reseller, Password, privilegeId);
        // Asking for a deleted privilege gives the default privilege, whose id is 19.
        Assert.Equal("19", Reseller19.getPrivilegeInfo(privilegeId).toXml(new XmlDocument()).GetAttribute("id"));
        Assert.Equal(19, m_data.GetBusinessUser("customer33@mail.example").privilegeId);
        // PostgreSQL's count(*) comes back as a long, hence 0L. An int 0 would not be equal.
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM privileges WHERE privilege_id=" + privilegeId));
    }

    [Fact]
    public void Apps()
    {
        Assert.False(m_data.InstallApp(Reseller, "wrong", 101));
        Assert.True(m_data.InstallApp(Reseller, Password, 101));
        // The boolean column comes back as a bool object, so it is compared with Assert.Equal, not
        // Assert.True.
        Assert.Equal(true, Site.DbValue("SELECT installed FROM reseller_apps WHERE business_id=19 AND app_id=101"));
        Assert.NotNull(Reseller19.toXml(new XmlDocument()).SelectSingleNode("InstalledApps/App[@id='101' and @installed='1']"));

        Assert.True(m_data.UninstallApp(Reseller, Password, 101));
        // This test never installs app 100. Uninstalling it still returns true, and the row reads
        // false afterwards.
        Assert.True(m_data.UninstallApp(Reseller, Password, 100));
        Assert.Equal(false, Site.DbValue("SELECT installed FROM reseller_apps WHERE business_id=19 AND app_id=101"));
        Assert.Equal(false, Site.DbValue("SELECT installed FROM reseller_apps WHERE business_id=19 AND app_id=100"));
        Assert.NotNull(Reseller19.toXml(new XmlDocument()).SelectSingleNode("InstalledApps/App[@id='100' and @installed='0']"));
    }

    [Fact]
    public void WhiteLabel()
    {
        Assert.False(m_data.SaveWhiteLabel(Reseller, "wrong", true, "Nineteen Labs", "<Studio />", 0));
        Assert.False(m_data.SaveWhiteLabel("customer33@mail.example", "c33-pw", true, "Nineteen Labs", "<Studio />", 0));
        Assert.True(m_data.SaveWhiteLabel(Reseller, Password, true, "Nineteen Labs", "<Studio><Application><Logo tooltip=\"19\" /></Application></Studio>", 0));
        XmlElement info = Reseller19.getInfo(new XmlDocument());
        Assert.Equal("Nineteen Labs", info.GetAttribute("name"));
        Assert.Equal("19", ((XmlElement)info.SelectSingleNode("WhiteLabel/Studio/Application/Logo")).GetAttribute("tooltip"));
        Assert.Equal("Nineteen Labs", Site.DbValue("SELECT business_name FROM business_info WHERE business_id=19"));
        // Stored as sent, down to the space before "/>".
        Assert.Equal("<Studio><Application><Logo tooltip=\"19\" /></Application></Studio>", Site.DbValue("SELECT custom_studio FROM resellers WHERE business_id=19"));
    }

    [Fact]
    public void CustomerAccountsOfAReseller()
    {
        XmlDocument customers = new XmlDocument();
        customers.LoadXml(m_data.GetCustomers(19));
        Assert.Equal("127.0.0.1", ((XmlElement)customers.SelectSingleNode("/Businesses/BusinessInfo[@businessId='33']")).GetAttribute("domain"));
        Assert.Equal(3, customers.DocumentElement.ChildNodes.Count);

        // Siblings: the reseller's other customers that allow sharing.
        XmlElement siblings = m_data.getSiblingBusinesses(33);
        // The sibling checks have to come before updateAccount, which turns sharing off for 34.
        Assert.NotNull(siblings.SelectSingleNode("Source[@id='0']/Business[@id='34']"));
        Assert.Null(siblings.SelectSingleNode("Source/Business[@id='35']"));

        Assert.True(m_data.updateAccount(Reseller, Password, 34, "Renamed ThirtyFour", 50, false));
        Assert.Equal(50, Site.DbValue("SELECT max_monitors FROM customers WHERE business_id=34"));
        Assert.Equal(false, Site.DbValue("SELECT allow_sharing FROM customers WHERE business_id=34"));
        Assert.Equal("Renamed ThirtyFour", m_data.GetBusinessInfo(34).BusinessName);
        // Customer 20 is not reseller 19's, so the rename is refused and its name stays.
        Assert.False(m_data.updateAccount(Reseller, Password, 20, "Taken", 50, false));
        Assert.Equal("Customer Twenty", m_data.GetBusinessInfo(20).BusinessName);

        // A customer's JSON, through a BusinessInfo, with its own fields and a name that needs escaping.
        m_data.updateAccount(Reseller, Password, 34, "The \"34\" shop\\", 50, false);
        // toJson gives the members without the outer braces, so they are added before parsing.
        var json = (System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject("{" + m_data.GetBusinessInfo(34).toJson() + "}");
        var customerJson = (System.Collections.Generic.Dictionary<string, object>)json["businessInfo"];
        Assert.Equal("The \"34\" shop\\", customerJson["name"]);
        // JavaScriptSerializer gives an int for a small number, so 50 compares as an int.
        Assert.Equal(50, customerJson["maxMonitors"]);

        Assert.True(m_data.associateAccount(Reseller, Password, "customer36@mail.example", "c36-pw"));
        Assert.Equal(19, m_data.GetBusinessInfo(36).resellerId);
        Assert.Equal(19, Site.DbValue("SELECT privilege_id FROM business_users WHERE user_id='customer36@mail.example'"));
        // An account that is already associated can't be associated again.
        Assert.False(m_data.associateAccount(Reseller, Password, "customer36@mail.example", "c36-pw"));

        Assert.True(m_data.isValidToken(33, "111111"));
        Assert.False(m_data.isValidToken(33, "222222"));
        Assert.True(m_data.isValidToken(34, "anything"));
        Assert.Contains(19, m_data.getActiveResellers().ToArray());
        Assert.Contains("\"businessId\":\"2\"", m_data.GetResellerTemplatesJson(19, "5.0"));

        // A copy of template 2: made, copied by the business server, then removed again.
        Assert.False(m_data.duplicateAccount(Reseller, "wrong", "Copy Shop", "copy19@mail.example", "copy-pw", 2, 19, 1));
        // The copy is removed at the end, so a later run can create copy19 again.
        Assert.True(m_data.duplicateAccount(Reseller, Password, "Copy Shop", "copy19@mail.example", "copy-pw", 2, 19, 1));
        BusinessUserInfo copy = m_data.getBusinessUserInfo("copy19@mail.example", "copy-pw");
        Assert.Equal(2, m_data.GetBusinessInfo(copy.BusinessId).AccountStatus);
        Assert.Equal(19, m_data.GetBusinessInfo(copy.BusinessId).resellerId);
        // Matches the whole line the business server wrote, trailing newline included, so the
        // field order counts.
        Assert.Contains("SaveTemplateAs TEMPLATE_PHRASE_PLACEHOLDER,copy19@mail.example,copy-pw,VelveTra_BusinessesA,2\n", File.ReadAllText(Path.Combine(Site.Root, "host/run/business-server.log")));
        Assert.True(m_data.RemoveBusinessId(copy.BusinessId));
        Assert.Null(m_data.GetBusinessInfo(copy.BusinessId));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM users WHERE user_id='copy19@mail.example'"));
        Assert.Contains("DeleteAccount DELETE_ACCOUNT_PHRASE_PLACEHOLDER,VelveTra_BusinessesA," + copy.BusinessId + "\n", File.ReadAllText(Path.Combine(Site.Root, "host/run/business-server.log")));
    }

    [Fact]
    public void Users()
    {
        m_data.CreateBusinessUser(19, "staff19@mail.example", "staff-pw", 19, 1);
        Assert.Equal(19, m_data.getBusinessUserInfo("staff19@mail.example", "staff-pw").BusinessId);
        Assert.True(m_data.RenameBusinessUser("staff19@mail.example", "staff19b@mail.example"));
        Assert.Null(m_data.GetBusinessUser("staff19@mail.example"));
        Assert.True(m_data.IsValidBusinessPassword("staff19b@mail.example", "staff-pw"));

        Assert.False(m_data.renameUser("service-admin", "wrong", "staff19b@mail.example", "staff19c@mail.example"));
        Assert.True(m_data.renameUser("service-admin", "service-password", "staff19b@mail.example", "staff19c@mail.example"));
        Assert.Equal(1L, Site.DbValue("SELECT count(*) FROM business_users WHERE user_id='staff19c@mail.example' AND business_id=19"));
        // In LIKE, '_' stands for one character, so every staff19? name other than the last must
        // be gone from users.
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM users WHERE user_id LIKE 'staff19_@mail.example' AND user_id<>'staff19c@mail.example'"));
    }

    [Fact]
    public void LocalListJsonAndEvents()
    {
        // The exact text, with en_US before fr_FR and ", " between entries.
        Assert.Equal("\"en_US\":\"en\", \"fr_FR\":\"fr\"", m_data.GetLocalListJson());
        Assert.False(m_data.sendEvent("customer35@mail.example", "wrong", "played", "1"));
        Assert.True(m_data.sendEvent("customer35@mail.example", "c35-pw", "played", "1"));
        // The event is logged under business id 35, not under the user's name.
        Assert.Contains("sendEvent 35,played,1\n", File.ReadAllText(Path.Combine(Site.Root, "host/run/business-server.log")));
    }
}
