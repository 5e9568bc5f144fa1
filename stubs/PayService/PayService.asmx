<%@ WebService Language="C#" Class="PayService" %>
// Stand-in for the PritaRio pay service (billing), served by the same host at /PayService/. It answers
// the calls the master service makes and keeps what it was given (payers, recurrings, checkout tokens,
// profiles) in memory while it runs. Every recurring is unpaid (paymentStatus 0); only a test's own
// call to setPaymentStatus sets another status. The admin user and password are those of the
// registry key SOFTWARE\VelveTra\PritaRio.
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Xml;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class PayService : WebService
{
    class Recurring
    {
        public int id, payerId, paymentStatus, recurringMode, terms;
        public double amount;
        public string description, profileId;
    }

    static readonly object s_lock = new object();
    static int s_lastId = 0;
    static Dictionary<int, Dictionary<string, object>> s_payers = new Dictionary<int, Dictionary<string, object>>();
    static List<Recurring> s_recurrings = new List<Recurring>();
    static Dictionary<string, string> s_checkouts = new Dictionary<string, string>();

    static bool IsAdmin(string i_adminUser, string i_adminPassword)
    {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VelveTra\PritaRio");
        return key != null && i_adminUser == (string)key.GetValue("adminUser") && i_adminPassword == (string)key.GetValue("adminPassword");
    }

    static XmlElement ToXml(XmlDocument i_doc, Recurring i_recurring)
    {
        XmlElement element = i_doc.CreateElement("Recurring");
        element.SetAttribute("payerId", i_recurring.payerId.ToString());
        element.SetAttribute("recurringId", i_recurring.id.ToString());
        element.SetAttribute("paymentStatus", i_recurring.paymentStatus.ToString());
        element.SetAttribute("amount", i_recurring.amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (i_recurring.profileId != null)
            element.SetAttribute("profileId", i_recurring.profileId);
        return element;
    }

    [WebMethod]
    public int createPayer(string i_adminUser, string i_adminPassword)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return -1;
        lock (s_lock)
        {
            s_payers[++s_lastId] = new Dictionary<string, object>();
            return s_lastId;
        }
    }

    [WebMethod]
    public int createPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, DateTime i_startDate, double i_amount, string i_description, string i_metadata)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return -1;
        lock (s_lock)
        {
            if (!s_payers.ContainsKey(i_payerId)) return -1;
            s_recurrings.Add(new Recurring { id = ++s_lastId, payerId = i_payerId, amount = i_amount, description = i_description });
            return s_lastId;
        }
    }

    [WebMethod]
    public bool updatePayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, int i_recurringMode, int i_terms)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return false;
        lock (s_lock)
        {
            List<Recurring> recurrings = s_recurrings.FindAll(r => r.payerId == i_payerId);
            recurrings.ForEach(r => { r.recurringMode = i_recurringMode; r.terms = i_terms; });
            return recurrings.Count > 0;
        }
    }

    [WebMethod]
    public bool updatePayerBilling(string i_adminUser, string i_adminPassword, int i_payerId, string i_billFirstName, string i_billLastName, string i_billAddress1, string i_billAddress2, string i_billCity, string i_billState, string i_billCountry, string i_billZipCode, string i_billPhone1, string i_billPhone2, string i_billEmail, object i_cardType, string i_cardNumber, string i_securityCode, object i_expirationMonth, object i_expirationYear, object i_billCountryCode, object i_billCompany)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return false;
        lock (s_lock)
        {
            if (!s_payers.ContainsKey(i_payerId)) return false;
            Dictionary<string, object> billing = s_payers[i_payerId];
            billing["email"] = i_billEmail;
            billing["cardType"] = i_cardType;
            billing["cardNumber"] = i_cardNumber;
            billing["expiration"] = i_expirationMonth + "/" + i_expirationYear;
            return true;
        }
    }

    [WebMethod]
    public XmlElement getPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement result = doc.CreateElement("Recurring");
        result.SetAttribute("payerId", i_payerId.ToString());
        if (!IsAdmin(i_adminUser, i_adminPassword)) return result;
        lock (s_lock)
        {
            Recurring recurring = s_recurrings.FindLast(r => r.payerId == i_payerId);
            return recurring == null ? result : ToXml(doc, recurring);
        }
    }

    [WebMethod]
    public XmlElement getRecurringsStatus(string i_adminUser, string i_adminPassword)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement result = doc.CreateElement("Recurrings");
        if (!IsAdmin(i_adminUser, i_adminPassword)) return result;
        lock (s_lock)
        {
            foreach (Recurring recurring in s_recurrings)
                result.AppendChild(ToXml(doc, recurring));
        }
        return result;
    }

    [WebMethod]
    public string setExpressCheckout(string i_adminUser, string i_adminPassword, double i_paymentAmount, string i_returnURL, string i_cancelURL, bool i_recurring, string i_description)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return null;
        lock (s_lock)
        {
            string token = "EC-" + (++s_lastId) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            s_checkouts[token] = i_description;
            return token;
        }
    }

    [WebMethod]
    public string createPaypalRecurringProfile(string i_adminUser, string i_adminPassword, string i_token, DateTime i_startDate, double i_amount, string i_description, int i_payerId)
    {
        if (!IsAdmin(i_adminUser, i_adminPassword)) return null;
        lock (s_lock)
        {
            if (i_token == null || !s_checkouts.Remove(i_token)) return null;
            if (!s_payers.ContainsKey(i_payerId))
                s_payers[i_payerId] = new Dictionary<string, object>();
            Recurring recurring = new Recurring { id = ++s_lastId, payerId = i_payerId, amount = i_amount, description = i_description, profileId = "I-" + s_lastId };
            s_recurrings.Add(recurring);
            return recurring.profileId;
        }
    }

    /// <summary>
    /// For tests only: sets the payment status of a payer's recurrings.
    /// </summary>
    [WebMethod]
    public bool setPaymentStatus(int i_payerId, int i_paymentStatus)
    {
        lock (s_lock)
        {
            List<Recurring> recurrings = s_recurrings.FindAll(r => r.payerId == i_payerId);
            recurrings.ForEach(r => r.paymentStatus = i_paymentStatus);
            return recurrings.Count > 0;
        }
    }
}
