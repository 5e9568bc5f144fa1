namespace MasterService.PritaRio {
    /// <summary>
    /// The SOAP 1.1 contract of the pay service, as PayServiceSoapClient calls it.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="PritaRio.PayServiceSoap")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public interface PayServiceSoap {

        /// <summary>
        /// Every operation takes the admin user and password first. With XmlSerializerFormat the
        /// parameter names become element names in the message, so renaming one changes what is
        /// sent.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/chargeNow", ReplyAction="*")]
        string chargeNow(string i_adminUser, string i_adminPassword, int i_payerId, double i_amount);

        /// <summary>
        /// The Action strings must match the service's exactly, as operations are told apart by
        /// them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/createPayer", ReplyAction="*")]
        int createPayer(string i_adminUser, string i_adminPassword);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/removeFakeCC", ReplyAction="*")]
        bool removeFakeCC(string i_adminUser, string i_adminPassword);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/removePayer", ReplyAction="*")]
        bool removePayer(string i_adminUser, string i_adminPassword, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/removePayerRecurring", ReplyAction="*")]
        bool removePayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId);

        /// <summary>
        /// Same arguments as getPayerBilling2; this one returns the reply as an XmlElement, the
        /// other as a string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getPayerBilling", ReplyAction="*")]
        System.Xml.XmlElement getPayerBilling(string i_adminUser, string i_adminPassword, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getPayerBilling2", ReplyAction="*")]
        string getPayerBilling2(string i_adminUser, string i_adminPassword, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getPayerShipping", ReplyAction="*")]
        System.Xml.XmlElement getPayerShipping(string i_adminUser, string i_adminPassword, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getPayerRecurring", ReplyAction="*")]
        System.Xml.XmlElement getPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/invalidEmail", ReplyAction="*")]
        bool invalidEmail(string i_adminUser, string i_adminPassword, int i_payerId);

        /// <summary>
        /// The last five parameters are typed object, so the contract fixes no type for them, and
        /// the runtime type of the value passed decides how it is serialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/updatePayerBilling", ReplyAction="*")]
        bool updatePayerBilling(string i_adminUser, string i_adminPassword, int i_payerId, string i_billFirstName, string i_billLastName, string i_billAddress1, string i_billAddress2, string i_billCity, string i_billState, string i_billCountry, string i_billZipCode, string i_billPhone1, string i_billPhone2, string i_billEmail, object i_cardType, string i_cardNumber, string i_securityCode, object i_expirationMonth, object i_expirationYear, object i_billCountryCode, object i_billCompany);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/updatePayerShipping", ReplyAction="*")]
        bool updatePayerShipping(string i_adminUser, string i_adminPassword, int i_payerId, string i_shipFirstName, string i_shipLastName, string i_shipAddress1, string i_shipAddress2, string i_shipCity, string i_shipState, string i_shipCountry, string i_shipZipCode, string i_shipPhone1, string i_shipPhone2, string i_shipEmail);

        /// <summary>
        /// A DateTime is serialized with its Kind: a local time carries its offset, an unspecified
        /// one carries none.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/createPayerRecurring", ReplyAction="*")]
        int createPayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, System.DateTime i_startDate, double i_amount, string i_description, string i_metadata);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/updatePayerRecurring", ReplyAction="*")]
        bool updatePayerRecurring(string i_adminUser, string i_adminPassword, int i_payerId, int i_recurringMode, int i_terms);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/resubscribeRecurring", ReplyAction="*")]
        bool resubscribeRecurring(string i_adminUser, string i_adminPassword, int i_payerId);

        /// <summary>
        /// The discount and its dates are passed as strings; the contract sets no format for them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/albemexUpdateRecurring", ReplyAction="*")]
        bool albemexUpdateRecurring(string i_adminUser, string i_adminPassword, int i_payerId, int i_recurringMode, int i_terms, string i_discount, string i_spesialDiscount, string i_startSpesialDiscount, string i_endSpesialDiscount, string i_comment);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getRecurringsStatus", ReplyAction="*")]
        System.Xml.XmlElement getRecurringsStatus(string i_adminUser, string i_adminPassword);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getAllRecurringModes", ReplyAction="*")]
        string getAllRecurringModes(string i_adminUser, string i_adminPassword);

        /// <summary>
        /// Nothing is returned, so a fault, raised on the client as an exception, is the only sign
        /// of failure.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/updateAllAmounts", ReplyAction="*")]
        void updateAllAmounts(string i_adminUser, string i_adminPassword, string i_data);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getPaymentsReport", ReplyAction="*")]
        string getPaymentsReport(string i_adminUser, string i_adminPassword);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/setExpressCheckout", ReplyAction="*")]
        string setExpressCheckout(string i_adminUser, string i_adminPassword, double i_paymentAmount, string i_returnURL, string i_cancelURL, bool i_recurring, string i_description);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetExpressCheckoutDetails", ReplyAction="*")]
        string GetExpressCheckoutDetails(string i_adminUser, string i_adminPassword, string i_token);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/createPaypalRecurringProfile", ReplyAction="*")]
        string createPaypalRecurringProfile(string i_adminUser, string i_adminPassword, string i_token, System.DateTime i_startDate, double i_amount, string i_description, int i_payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getAllRecurrings", ReplyAction="*")]
        string getAllRecurrings(string i_adminUser, string i_adminPassword);

        /// <summary>
        /// These take payerId and the later arguments without the i_ prefix. The names go on the
        /// wire, so they must stay as they are.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/getRecurringPayments", ReplyAction="*")]
        string getRecurringPayments(string i_adminUser, string i_adminPassword, int payerId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/updateRecurringPayment", ReplyAction="*")]
        bool updateRecurringPayment(string i_adminUser, string i_adminPassword, int payerId, int paymentId, string paymentDate, int pricingMethod, int stations, double amount, double discount, int terms, int status, string transactionId, string comment, bool sendEmail);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/deleteRecurringPayment", ReplyAction="*")]
        bool deleteRecurringPayment(string i_adminUser, string i_adminPassword, int payerId, int paymentId);
    }
}
