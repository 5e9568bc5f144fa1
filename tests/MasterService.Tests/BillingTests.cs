using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using MasterService;
using MasterService.PritaRio;
using Xunit;

/// <summary>
/// Reseller billing through the pay service stand-in that the host serves.
/// </summary>
public class BillingTests
{
    const string PayUser = "pay-admin", PayPassword = "pay-password";
    DataConnection m_data;

    public BillingTests()
    {
        Site.Enter();
        m_data = Site.Data;
    }

    static XmlElement PayerRecurring(int i_payerId)
    {
        PayService payService = new PayService();
        payService.Url = "https://billing.example/PayService.asmx";
        return payService.getPayerRecurring(PayUser, PayPassword, i_payerId);
    }

    /// <summary>
    /// The test's own call to the stand-in: only this makes a payment.
    /// </summary>
    static void Pay(int i_payerId)
    {
        using (WebClient client = new WebClient())
            client.DownloadString("http://127.0.0.1:8080/PayService/PayService.asmx/setPaymentStatus?i_payerId=" + i_payerId + "&i_paymentStatus=1");
    }

    [Fact]
    public void CreatingAResellerMakesItsPayerAndRecurring()
    {
        // The web method refuses its encrypted input with -2, so the account is then made directly
        // through DataConnection.
        Assert.Equal(-2, new NewAccountService().CreateResellerAccount(Site.Encrypt("New Reseller", "new.reseller@mail.example", "nr-pw", "0")));

        int resellerId = m_data.CreateResellerAccount("New Reseller", "new.reseller@mail.example", "nr-pw", true, 1);
        ResellerInfo reseller = (ResellerInfo)m_data.GetBusinessInfo(resellerId);
        Assert.True(reseller.payerId > 0);
        // The payer id in business_info must match the one on the cached info.
        Assert.Equal(reseller.payerId, Site.DbValue("SELECT payer_id FROM business_info WHERE business_id=" + resellerId));
        Assert.Equal(1, Site.DbValue("SELECT pricing_method FROM resellers WHERE business_id=" + resellerId));
        XmlElement recurring = PayerRecurring(reseller.payerId);
        // A new reseller's recurring starts at 19.99 with payment status 0, and stays so until Pay
        // runs.
        Assert.Equal("19.99", recurring.GetAttribute("amount"));
        Assert.Equal("0", recurring.GetAttribute("paymentStatus"));
        // The reseller's email and password log straight into the new business.
        Assert.Equal(resellerId, m_data.getBusinessUserInfo("new.reseller@mail.example", "nr-pw").BusinessId);

        // A second account with the same email is refused with -1, whatever the business name.
        Assert.Equal(-1, m_data.CreateResellerAccount("Again", "new.reseller@mail.example", "nr-pw", true, 1));
    }

    [Fact]
    public void UpgradingACustomerMakesItsResellerAndSendsTheBilling()
    {
        Assert.Equal(-2, new NewAccountService().UpgradeToResellerAccount(Site.Encrypt("customer27@mail.example", "c27-pw")));

        Assert.Equal(-3, m_data.UpgradeToResellerAccount("customer27@mail.example", "wrong", "upgraded@mail.example", "up-pw", 1, "4111111111111111", 12, 2030, "123"));
        // customer27 is accepted while customer20 is refused with -4.
        Assert.Equal(-4, m_data.UpgradeToResellerAccount("customer20@mail.example", "c20-pw", "upgraded@mail.example", "up-pw", 1, "4111111111111111", 12, 2030, "123"));
        int resellerId = m_data.UpgradeToResellerAccount("customer27@mail.example", "c27-pw", "upgraded@mail.example", "up-pw", 1, "4111111111111111", 12, 2030, "123");
        ResellerInfo reseller = (ResellerInfo)m_data.GetBusinessInfo(resellerId);
        Assert.Equal("Customer TwentySeven", reseller.BusinessName);
        // Unpaid at the pay service, so active but not paid up.
        Assert.Equal((int)ACCOUNT_STATUS.ACTIVE, reseller.AccountStatus);
        // The customer's own record now points at the new reseller, both in the cache and in the
        // database.
        Assert.Equal(resellerId, m_data.GetBusinessInfo(27).resellerId);
        Assert.Equal(resellerId, Site.DbValue("SELECT reseller_id FROM business_info WHERE business_id=27"));
        // A recurring id shows the billing reached the pay service.
        Assert.NotEqual("", PayerRecurring(reseller.payerId).GetAttribute("recurringId"));
    }

    [Fact]
    public void UpdatingAResellersBillingMakesItPaidOnlyWhenThePayServiceSaysSo()
    {
        int resellerId = m_data.CreateResellerAccount("Billed Reseller", "billed.reseller@mail.example", "br-pw", false, 1);
        // Refusals in order: -1 for a wrong password, -2 for an account that is not a reseller,
        // and -3 for a reseller the pay service shows unpaid.
        Assert.Equal(-1, m_data.UpdateResellerAccount("billed.reseller@mail.example", "wrong", 1, "4111111111111111", 12, 2030, "123", 1));
        Assert.Equal(-2, m_data.UpdateResellerAccount("customer20@mail.example", "c20-pw", 1, "4111111111111111", 12, 2030, "123", 1));
        Assert.Equal(-3, m_data.UpdateResellerAccount("billed.reseller@mail.example", "br-pw", 1, "4111111111111111", 12, 2030, "123", 1));
        // A refused update leaves the status set at creation untouched.
        Assert.Equal((int)ACCOUNT_STATUS.UNVERIFY, m_data.GetBusinessInfo(resellerId).AccountStatus);

        Pay(m_data.GetBusinessInfo(resellerId).payerId);
        Assert.Equal(0, m_data.UpdateResellerAccount("billed.reseller@mail.example", "br-pw", 1, "4111111111111111", 12, 2030, "123", 1));
        // Once the pay service reports payment, the reseller is stored as BLOCKING, which is 4 in
        // the database.
        Assert.Equal((int)ACCOUNT_STATUS.BLOCKING, m_data.GetBusinessInfo(resellerId).AccountStatus);
        Assert.Equal(4, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=" + resellerId));
    }

    [Fact]
    public void CheckoutPagesRedirectWithTheTokenAndMakeTheProfile()
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site.Url + "CreateResellerRecurring.aspx?resellerId=12");
        // The Location header is read rather than followed to the outside checkout page.
        request.AllowAutoRedirect = false;
        string location;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            location = response.Headers["Location"];
        Assert.StartsWith("https://www.paypal.com/webscr&cmd=_express-checkout&token=EC-", location);
        // The token is everything after "token=", which is 6 characters.
        string token = location.Substring(location.IndexOf("token=") + 6);

        Site.Get("CreateResellerRecurringSuccess.aspx?resellerId=12&token=" + token);
        // Payer 900 is the one this test reads for reseller 12. The success page must have made
        // its profile.
        XmlElement recurring = PayerRecurring(900);
        Assert.StartsWith("I-", recurring.GetAttribute("profileId"));
        Assert.Equal("99", recurring.GetAttribute("amount"));
    }

    [Fact]
    public void StatusSyncFollowsThePayService()
    {
        int paid = m_data.CreateResellerAccount("Paid Reseller", "paid.reseller@mail.example", "pr-pw", false, 1);
        int unpaid = m_data.CreateResellerAccount("Unpaid Reseller", "unpaid.reseller@mail.example", "ur-pw", false, 1);
        // Unpaid starts out BLOCKING and paid starts out UNVERIFY, so the sync has to move each of
        // them. Nothing here holds its status already.
        m_data.ChangeAccountStatus(unpaid, (int)ACCOUNT_STATUS.BLOCKING);
        Pay(m_data.GetBusinessInfo(paid).payerId);

        // run takes the DataConnection as its state. As a background thread it does not keep the
        // test process alive.
        new Thread(DataConnection.run) { IsBackground = true }.Start(m_data);
        // The first cycle runs a minute after the thread starts; a cycle writes the database first.
        int[] blocked = { paid, 13, 14 }, active = { unpaid, 15, 16 };
        Func<int, ResellerInfo> reseller = id => (ResellerInfo)m_data.GetBusinessInfo(id);
        Assert.True(Wait.Until(() => blocked.All(id => reseller(id).AccountStatus == (int)ACCOUNT_STATUS.BLOCKING && reseller(id).useWhiteLabel)
            && active.All(id => reseller(id).AccountStatus == (int)ACCOUNT_STATUS.ACTIVE && !reseller(id).useWhiteLabel), 150));
        foreach (int id in blocked)
        {
            // The database is checked as well, since the cached info alone could match without
            // anything being written.
            Assert.Equal(4, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=" + id));
            Assert.Equal(true, Site.DbValue("SELECT use_white_label FROM resellers WHERE business_id=" + id));
        }
        foreach (int id in active)
        {
            Assert.Equal(2, Site.DbValue("SELECT account_status FROM business_info WHERE business_id=" + id));
            Assert.Equal(false, Site.DbValue("SELECT use_white_label FROM resellers WHERE business_id=" + id));
        }
    }
}
