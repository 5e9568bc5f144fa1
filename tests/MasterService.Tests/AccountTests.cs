using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using MasterService;
using Xunit;

/// <summary>
/// Accounts: passwords by mail, deleting, creating and verifying, through the mail sink and the
/// business server stand-in.
/// </summary>
public class AccountTests
{
    DataConnection m_data;

    public AccountTests()
    {
        Site.Enter();
        m_data = Site.Data;
    }

    /// <summary>
    /// A missing log reads as empty, so Contains checks fail and DoesNotContain checks pass.
    /// </summary>
    static string BusinessServerLog()
    {
        string log = Path.Combine(Site.Root, "host/run/business-server.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    /// <summary>
    /// The link's params, made as sendEmailVerification makes them.
    /// </summary>
    string VerificationParams(int i_businessId, string i_email)
    {
        CryptoRC4.RC4Engine rc4 = new CryptoRC4.RC4Engine { InClearText = i_businessId + "," + i_email, EncryptionKey = "RC4_KEY_PLACEHOLDER" };
        rc4.Encrypt();
        return m_data.ByteArrayToHexString(Encoding.Default.GetBytes(rc4.CryptedText));
    }

    [Fact]
    public void ResetPasswordMailsANewOne()
    {
        // Through the web service the reset returns false, so the reset itself is checked through
        // the data layer.
        Assert.False(new LoginService().ResetPassword(Site.Encrypt("customer24@mail.example")));

        Assert.False(m_data.ResetPassword("nobody@mail.example"));
        Assert.True(m_data.ResetPassword("customer24@mail.example"));
        // The mailed password is ten capital letters. If the mail text changes the match fails and
        // gives an empty string.
        string password = Regex.Match(Site.MailsTo("customer24@mail.example").Last(), "your new password is: ([A-Z]{10})").Groups[1].Value;
        Assert.True(m_data.IsValidBusinessPassword("customer24@mail.example", password));
        // The password is stored as mailed, so the column holds the same text.
        Assert.Equal(password, Site.DbValue("SELECT user_password FROM users WHERE user_id='customer24@mail.example'"));
    }

    [Fact]
    public void DeleteBusinessAndReseller()
    {
        // These web methods leave business 28 in place; the deletion is checked through the data
        // layer below.
        new LoginService().DeleteBusiness(Site.Encrypt("admin@quadelin.example", "admin-password", "VelveTra_BusinessesA", "28"));
        new LoginService().DeleteReseller(Site.Encrypt("admin@quadelin.example", "admin-password", "17"));
        Assert.NotNull(m_data.GetBusinessInfo(28));

        m_data.DeleteBusiness(Site.Crypto, "VelveTra_BusinessesA", 28);
        Assert.Null(m_data.GetBusinessInfo(28));
        Assert.Null(m_data.GetBusinessUser("customer28@mail.example"));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM business_info WHERE business_id=28"));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM users WHERE user_id='customer28@mail.example'"));
        // The business server must have logged DeleteAccount with the database name and the
        // business id.
        Assert.Contains("DeleteAccount TEMPLATE_PHRASE_PLACEHOLDER,VelveTra_BusinessesA,28\n", BusinessServerLog());

        m_data.DeleteReseller(Site.Crypto, 17);
        Assert.Null(m_data.GetBusinessInfo(17));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM resellers WHERE business_id=17"));
        Assert.Equal(0L, Site.DbValue("SELECT count(*) FROM privileges WHERE reseller_id=17"));
        // Deleting reseller 17 moves its business 29 to reseller 1 instead of deleting it.
        Assert.Equal(1, Site.DbValue("SELECT reseller_id FROM business_info WHERE business_id=29"));
    }

    [Fact]
    public void NewCustomerAccountIsVerifiedThroughTheMailedLinkOverHttp()
    {
        // Both web methods answer -2, so the account is made through the data layer.
        Assert.Equal(-2, new NewAccountService().CreateAccount(Site.Encrypt("Fresh Shop", "fresh@mail.example", "fresh-pw", "2")));
        Assert.Equal(-2, new NewAccountService().CreateCustomerAccount(Site.Encrypt("Fresh Shop", "fresh@mail.example", "fresh-pw", "2", "0")));

        int businessId = m_data.CreateCustomerAccount(0, "Fresh Shop", "fresh@mail.example", "fresh-pw", 2, -1, 0,
            "Fresh", "Owner", "owner@mail.example", "555", "556", "1 Road", "Town", "ST", "Land", "12345");
        // A customer with no reseller (-1) starts unverified, status 0, and is mailed a
        // verification link.
        Assert.Equal(0, m_data.GetBusinessInfo(businessId).AccountStatus);
        Assert.Equal("owner@mail.example", Site.DbValue("SELECT contact_email FROM business_contact_info WHERE business_id=" + businessId));
        Assert.Contains("businessId=" + businessId, Site.MailsTo("notify@quadelin.example").Last());
        string link = Regex.Match(Site.MailsTo("fresh@mail.example").Last(), @"http://\S+CreateNewAccount\.aspx\?params=[0-9A-F]+").Value;
        Assert.StartsWith(Site.Url, link);

        Site.RestartHost();
        // Verifying sets status 2 and copies the template on the business server; a second visit
        // reports the account already verified.
        Assert.StartsWith("Congratulations, your account is now active", Site.Get(link.Substring(Site.Url.Length)));
        Assert.Equal(2, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=" + businessId));
        Assert.Contains("SaveTemplateAs TEMPLATE_PHRASE_PLACEHOLDER,fresh@mail.example,fresh-pw,VelveTra_BusinessesA,2\n", BusinessServerLog());
        Assert.StartsWith("Thanks, Account Already Verified!", Site.Get(link.Substring(Site.Url.Length)));
    }

    [Fact]
    public void UnverifiedAccountSignedUpAgainTakesTheNewTemplate()
    {
        int businessId = m_data.CreateCustomerAccount(0, "Again Shop", "again@mail.example", "again-pw", 2, -1, 0,
            null, null, null, null, null, null, null, null, null, null);
        // Signing up again before verifying returns the same business id, takes the new template
        // and studio type, and mails a second link.
        Assert.Equal(businessId, m_data.CreateCustomerAccount(0, "Again Shop", "again@mail.example", "new-pw", 26, -1, 1,
            null, null, null, null, null, null, null, null, null, null));
        Assert.Equal(26, Site.DbValue("SELECT from_template_id FROM customers WHERE business_id=" + businessId));
        Assert.Equal(1, Site.DbValue("SELECT studio_type FROM customers WHERE business_id=" + businessId));
        Assert.Equal(2, Site.MailsTo("again@mail.example").Count(mail => mail.Contains("CreateNewAccount.aspx?params=")));
    }

    [Fact]
    public void CustomerAccountOfAResellerIsVerifiedAtOnceAndTheResellerMailed()
    {
        int businessId = m_data.CreateCustomerAccount(0, "Reseller's Shop", "shop10@mail.example", "shop-pw", 2, 10, 0,
            null, null, null, null, null, null, null, null, null, null);
        // With reseller 10 the account is verified at once. The customer gets no mail and the
        // reseller does.
        Assert.Equal(2, m_data.GetBusinessInfo(businessId).AccountStatus);
        Assert.Equal(10, m_data.GetBusinessInfo(businessId).resellerId);
        Assert.Empty(Site.MailsTo("shop10@mail.example"));
        Assert.Contains("Email: shop10@mail.example", Site.MailsTo("reseller@white.example").Last());

        // Again with the same user: the account exists, verified, so it is refused.
        Assert.Equal(-1, m_data.CreateCustomerAccount(0, "Shop", "shop10@mail.example", "other-pw", 2, 10, 0,
            null, null, null, null, null, null, null, null, null, null));
    }

    [Fact]
    public void AccountVerificationBranches()
    {
        // Each branch answers with its own text, and a failed check leaves the status at 0.
        Assert.Equal("Account Verification Fail: the account does not exist anymore!", m_data.AccountVerification(VerificationParams(99999, "x@mail.example")));
        Assert.Equal("Thanks, Account Already Verified!", m_data.AccountVerification(VerificationParams(20, "customer20@mail.example")));
        Assert.Equal("Account Verification Fail: the account mail does not match", m_data.AccountVerification(VerificationParams(30, "other@mail.example")));
        Assert.Equal(0, m_data.GetBusinessInfo(30).AccountStatus);

        // Without a business server the account stays unverified.
        Assert.Equal("Account creation FAIL: Can't found business server", m_data.AccountVerification(VerificationParams(31, "customer31@mail.example")));
        Assert.Equal(0, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=31"));

        // A reseller needs no template copied.
        Assert.StartsWith("Congratulations", m_data.AccountVerification(VerificationParams(18, "reseller18@mail.example")));
        Assert.Equal(2, m_data.GetBusinessInfo(18).AccountStatus);
        Assert.DoesNotContain("reseller18@mail.example", BusinessServerLog());

        // The provider's own account named VelveTra gets the verified account email too.
        Assert.StartsWith("Congratulations", m_data.AccountVerification(VerificationParams(32, "velvetra@mail.example")));
        Assert.Contains("Subject: QuadeLin", Site.MailsTo("velvetra@mail.example").Last());
    }

    [Fact]
    public void SendVerifyAccountEmailMailsTheVerifiedAccountText()
    {
        // Through the web service nothing is mailed; the data layer sends one HTML mail.
        new NewAccountService().SendVerifyAccountEmail("refused@mail.example");
        Assert.Empty(Site.MailsTo("refused@mail.example"));

        // A fresh address, so Single sees only this test's mail.
        string email = "verified." + Guid.NewGuid() + "@mail.example";
        m_data.sendVerifyAccountEmail(email);
        string mail = Site.MailsTo(email).Single();
        Assert.Contains("Content-Type: text/html", mail);
    }

    [Fact]
    public void AccountStatusLiteToProAndTheFixedAnswers()
    {
        NewAccountService service = new NewAccountService();
        // A lite account gives 1 and an unknown business 0.
        Assert.Equal(1, service.GetAccountStatus(37));
        Assert.Equal(0, service.GetAccountStatus(99999));
        Assert.False(service.ConvertLiteToPro(Site.Encrypt("lite37@mail.example", "lite-pw")));

        // Converting needs the right password. It sets studioType 0 and clears studio_lite; a
        // reseller's login is refused.
        Assert.False(m_data.ConvertLiteToPro("lite37@mail.example", "wrong"));
        Assert.True(m_data.ConvertLiteToPro("lite37@mail.example", "lite-pw"));
        Assert.Equal(0, ((CustomerInfo)m_data.GetBusinessInfo(37)).studioType);
        Assert.Equal(false, Site.DbValue("SELECT studio_lite FROM customers WHERE business_id=37"));
        Assert.False(m_data.ConvertLiteToPro("reseller@white.example", "white-pw"));

        // These answer fixed values: billing and upgrade return true, and the monthly charge is 0.
        Assert.True(service.SetBillingInfo(37, "lite37@mail.example", "x", 1, "Owner", "4111", "12/30", "123", "Road", "Town", "ST", "12345"));
        Assert.True(service.UpgradeBusiness("admin@quadelin.example", "admin-password", 37, 10, 25));
        Assert.Equal(0m, service.CalcMonthlyCharge(10, 25));
    }

    [Fact]
    public void ResourceUploadSavesThePostedFileInTheResellersFolder()
    {
        // Uploads go under masterResourceDir in Resellers and the reseller's business id, and a
        // second upload of the same name overwrites the first.
        string folder = Path.Combine((string)Site.Application["masterResourceDir"], "Resellers/10");
        Upload(Site.Encrypt("reseller@white.example", "white-pw", "logo.swf"), "the logo");
        Assert.Equal("the logo", File.ReadAllText(Path.Combine(folder, "logo.swf")));
        Upload(Site.Encrypt("reseller@white.example", "white-pw", "logo.swf"), "a new logo");
        Assert.Equal("a new logo", File.ReadAllText(Path.Combine(folder, "logo.swf")));

        // Not a reseller, a wrong password, a name that leaves the folder, or a type that isn't a
        // resource: nothing is saved.
        Upload(Site.Encrypt("customer20@mail.example", "c20-pw", "customer.swf"), "x");
        Upload(Site.Encrypt("reseller@white.example", "wrong", "wrong.swf"), "x");
        Upload(Site.Encrypt("reseller@white.example", "white-pw", "../escaped.swf"), "x");
        Upload(Site.Encrypt("reseller@white.example", "white-pw", "page.aspx"), "x");
        Assert.False(File.Exists(Path.Combine(folder, "page.aspx")));
        // Folder 20 would be the customer's own, so its absence shows that the customer's upload
        // was refused.
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(folder), "20")));
        Assert.False(File.Exists(Path.Combine(folder, "wrong.swf")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder), "escaped.swf")));

        // Over HTTP the host knows no token that this process made: the page fails, and
        // Application_Error logs it.
        new WebClient().UploadData(Site.Url + "ResourceUpload.aspx?encryptedData=" + HttpUtility.UrlEncode(Site.Encrypt("reseller@white.example", "white-pw", "http.png")), new byte[0]);
        Assert.False(File.Exists(Path.Combine(folder, "http.png")));
        Assert.True(Site.EventLogHas(Site.HostEventLog, "Token does not Exist"));
    }

    static void Upload(string i_encryptedData, string i_content)
    {
        // One file part, with a boundary that must match the Content-Type's. The part is named
        // upload.png, yet the saved name comes from the encrypted data.
        string body = "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"upload.png\"\r\nContent-Type: image/png\r\n\r\n"
            + i_content + "\r\n--XyZ--\r\n";
        HttpContext context = new HttpContext(new PostRequest("ResourceUpload.aspx", "encryptedData=" + HttpUtility.UrlEncode(i_encryptedData),
            "multipart/form-data; boundary=XyZ", Encoding.ASCII.GetBytes(body)));
        // The page's load with the request, as the page's lifecycle runs it; its constructor and
        // lifecycle read System.Web's configuration, which needs a host.
        ResourceUpload page = (ResourceUpload)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ResourceUpload));
        // The page gets its request through Page's non-public SetContext, as a host would give it.
        typeof(System.Web.UI.Page).GetMethod("SetContext", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { context });
        // Page_Load is called with the page as its sender, as the lifecycle calls it.
        typeof(ResourceUpload).GetMethod("Page_Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { page, EventArgs.Empty });
    }
}
