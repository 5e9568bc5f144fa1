namespace MasterService
{
    /// <summary>
    /// business_info.application_id of a business.
    /// </summary>
    public enum BusinessAccountType { CUSTOMER = 2, RESELLER = 3 };

    public enum ARCHIVE_STATE { BLOCKED_BY_RESELLER = 2 };

    /// <summary>
    /// Log levels of EventViewer.log: 0 error, 1 warning, 2 information, 3 and 4 detail.
    /// </summary>
    public enum WARNING_LEVEL { WDG_WARNING = 1, INF_DETAILED = 3 };

    public enum Method_Pricing { FULL_ACCOUNT = 0, ACCOUNTS = 1, SCREENS = 2, FEATURES = 3 };

    public enum Account_Type { MONTHLY = 0 };

    /// <summary>
    /// Index of a source in the provider's Sources list.
    /// </summary>
    public enum Sources { PRODUCTION = 0 };

    /// <summary>
    /// Log levels of the application's own events.
    /// </summary>
    public class SCL
    {
        public const int OCLWarning = 1;
        public const int OCLInformation = 2;
        public const int OCLSessionStart = 3;
    }
}
