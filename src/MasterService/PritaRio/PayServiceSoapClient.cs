namespace MasterService.PritaRio {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PayService : System.ServiceModel.ClientBase<MasterService.PritaRio.PayServiceSoap>, MasterService.PritaRio.PayServiceSoap {

        public PayService() {
        }

        public PayService(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }

        public PayService(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public PayService(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public PayService(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        /// <summary>
        /// The pay service's address. The setting PayServiceUrl, when present, takes the place of the
        /// address that a caller gives.
        /// </summary>
        public string Url {
            get { return base.Endpoint.Address.Uri.ToString(); }
            set { base.Endpoint.Address = new System.ServiceModel.EndpointAddress(System.Configuration.ConfigurationManager.AppSettings["PayServiceUrl"] ?? value); }
        }

        public string chargeNow(string i_adminUser, string i_adminPassword, int i_payerId, double i_amount) {
            return base.Channel.chargeNow(i_adminUser, i_adminPassword, i_payerId, i_amount);
        }

        public int createPayer(string i_adminUser, string i_adminPassword) {
            return base.Channel.createPayer(i_adminUser, i_adminPassword);
        }

        public bool removeFakeCC(string i_adminUser, string i_adminPassword) {
            return base.Channel.removeFakeCC(i_adminUser, i_adminPassword);
        }

        public bool removePayer(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.removePayer(i_adminUser, i_adminPassword, i_payerId);
        }

        public bool removePayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.removePayerRecurring(i_adminUser, i_adminPassword, i_payerId);
        }

        public System.Xml.XmlElement getPayerBilling(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.getPayerBilling(i_adminUser, i_adminPassword, i_payerId);
        }

        public string getPayerBilling2(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.getPayerBilling2(i_adminUser, i_adminPassword, i_payerId);
        }

        public System.Xml.XmlElement getPayerShipping(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.getPayerShipping(i_adminUser, i_adminPassword, i_payerId);
        }

        public System.Xml.XmlElement getPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.getPayerRecurring(i_adminUser, i_adminPassword, i_payerId);
        }

        public bool invalidEmail(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.invalidEmail(i_adminUser, i_adminPassword, i_payerId);
        }

        public bool updatePayerBilling(string i_adminUser, string i_adminPassword, int i_payerId, string i_billFirstName, string i_billLastName, string i_billAddress1, string i_billAddress2, string i_billCity, string i_billState, string i_billCountry, string i_billZipCode, string i_billPhone1, string i_billPhone2, string i_billEmail, object i_cardType, string i_cardNumber, string i_securityCode, object i_expirationMonth, object i_expirationYear, object i_billCountryCode, object i_billCompany) {
            return base.Channel.updatePayerBilling(i_adminUser, i_adminPassword, i_payerId, i_billFirstName, i_billLastName, i_billAddress1, i_billAddress2, i_billCity, i_billState, i_billCountry, i_billZipCode, i_billPhone1, i_billPhone2, i_billEmail, i_cardType, i_cardNumber, i_securityCode, i_expirationMonth, i_expirationYear, i_billCountryCode, i_billCompany);
        }

        public bool updatePayerShipping(string i_adminUser, string i_adminPassword, int i_payerId, string i_shipFirstName, string i_shipLastName, string i_shipAddress1, string i_shipAddress2, string i_shipCity, string i_shipState, string i_shipCountry, string i_shipZipCode, string i_shipPhone1, string i_shipPhone2, string i_shipEmail) {
            return base.Channel.updatePayerShipping(i_adminUser, i_adminPassword, i_payerId, i_shipFirstName, i_shipLastName, i_shipAddress1, i_shipAddress2, i_shipCity, i_shipState, i_shipCountry, i_shipZipCode, i_shipPhone1, i_shipPhone2, i_shipEmail);
        }

        public int createPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, System.DateTime i_startDate, double i_amount, string i_description, string i_metadata) {
            return base.Channel.createPayerRecurring(i_adminUser, i_adminPassword, i_payerId, i_startDate, i_amount, i_description, i_metadata);
        }

        public bool updatePayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, int i_recurringMode, int i_terms) {
            return base.Channel.updatePayerRecurring(i_adminUser, i_adminPassword, i_payerId, i_recurringMode, i_terms);
        }

        public bool resubscribeRecurring(string i_adminUser, string i_adminPassword, int i_payerId) {
            return base.Channel.resubscribeRecurring(i_adminUser, i_adminPassword, i_payerId);
        }

        public bool albemexUpdateRecurring(string i_adminUser, string i_adminPassword, int i_payerId, int i_recurringMode, int i_terms, string i_discount, string i_spesialDiscount, string i_startSpesialDiscount, string i_endSpesialDiscount, string i_comment) {
            return base.Channel.albemexUpdateRecurring(i_adminUser, i_adminPassword, i_payerId, i_recurringMode, i_terms, i_discount, i_spesialDiscount, i_startSpesialDiscount, i_endSpesialDiscount, i_comment);
        }

        public System.Xml.XmlElement getRecurringsStatus(string i_adminUser, string i_adminPassword) {
            return base.Channel.getRecurringsStatus(i_adminUser, i_adminPassword);
        }

        public string getAllRecurringModes(string i_adminUser, string i_adminPassword) {
            return base.Channel.getAllRecurringModes(i_adminUser, i_adminPassword);
        }

        public void updateAllAmounts(string i_adminUser, string i_adminPassword, string i_data) {
            base.Channel.updateAllAmounts(i_adminUser, i_adminPassword, i_data);
        }

        public string getPaymentsReport(string i_adminUser, string i_adminPassword) {
            return base.Channel.getPaymentsReport(i_adminUser, i_adminPassword);
        }

        public string setExpressCheckout(string i_adminUser, string i_adminPassword, double i_paymentAmount, string i_returnURL, string i_cancelURL, bool i_recurring, string i_description) {
            return base.Channel.setExpressCheckout(i_adminUser, i_adminPassword, i_paymentAmount, i_returnURL, i_cancelURL, i_recurring, i_description);
        }

        public string GetExpressCheckoutDetails(string i_adminUser, string i_adminPassword, string i_token) {
            return base.Channel.GetExpressCheckoutDetails(i_adminUser, i_adminPassword, i_token);
        }

        public string createPaypalRecurringProfile(string i_adminUser, string i_adminPassword, string i_token, System.DateTime i_startDate, double i_amount, string i_description, int i_payerId) {
            return base.Channel.createPaypalRecurringProfile(i_adminUser, i_adminPassword, i_token, i_startDate, i_amount, i_description, i_payerId);
        }

        public string getAllRecurrings(string i_adminUser, string i_adminPassword) {
            return base.Channel.getAllRecurrings(i_adminUser, i_adminPassword);
        }

        public string getRecurringPayments(string i_adminUser, string i_adminPassword, int payerId) {
            return base.Channel.getRecurringPayments(i_adminUser, i_adminPassword, payerId);
        }

        public bool updateRecurringPayment(string i_adminUser, string i_adminPassword, int payerId, int paymentId, string paymentDate, int pricingMethod, int stations, double amount, double discount, int terms, int status, string transactionId, string comment, bool sendEmail) {
            return base.Channel.updateRecurringPayment(i_adminUser, i_adminPassword, payerId, paymentId, paymentDate, pricingMethod, stations, amount, discount, terms, status, transactionId, comment, sendEmail);
        }

        public bool deleteRecurringPayment(string i_adminUser, string i_adminPassword, int payerId, int paymentId) {
            return base.Channel.deleteRecurringPayment(i_adminUser, i_adminPassword, payerId, paymentId);
        }
    }
}
