namespace MasterService
{
    /// <summary>
    /// A template business that a reseller offers for new accounts.
    /// </summary>
    public class ResellerTemplate
    {
        private int m_id;
        private int m_businessId;
        private string m_previewUrl;
        private string m_minVersion;
        private int m_filterBase;
        private int m_filterTouch;
        private int m_filterGui;

        /// <summary>
        /// Values are kept as given and nothing is checked here.
        /// </summary>
        public ResellerTemplate(int i_id, int i_businessId, string i_previewUrl, string i_minVersion, int i_filterBase, int i_filterTouch, int i_filterGui)
        {
            m_id = i_id;
            m_businessId = i_businessId;
            m_previewUrl = i_previewUrl;
            m_minVersion = i_minVersion;
            m_filterBase = i_filterBase;
            m_filterTouch = i_filterTouch;
            m_filterGui = i_filterGui;
        }

        public int BusinessId { get { return m_businessId; } }
        public string PreviewUrl { get { return m_previewUrl; } }
        public int filterBase { get { return m_filterBase; } }
        public int filterTouch { get { return m_filterTouch; } }
        public int filterGui { get { return m_filterGui; } }

        public bool isSupported(string i_version)
        {
            // Same rule as for apps. A null or empty min version supports every client; otherwise
            // versions are compared part by part as numbers.
            return App.isVersionSupported(m_minVersion, i_version);
        }
    }
}
