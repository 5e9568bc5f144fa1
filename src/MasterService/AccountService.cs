namespace MasterService
{
    public class AccountService
    {
        /// <summary>
        /// One instance shared by all of the process; null until something assigns it.
        /// </summary>
        public static EventViewer m_eventViewer;
    }
}
