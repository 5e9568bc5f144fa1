/*
 * Holds a privilege set as an id, a name and an XML text, and writes it out either embedded in an
 * XML element or as a base64 JSON member. PRIVILEGE_NAME and PRIVILEGE_DATA supply a name and an
 * XML body of the expected shape. The id is fixed at construction, while name and data can be
 * changed through the properties before serializing.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;


namespace MasterService
{
    public class PrivilegeInfo
    {
        //-----------------------------------------------------------
        public static string PRIVILEGE_NAME = "privilege";

        /// <summary>
        /// XML in the shape that privilegeData carries: a Groups root with one Group per area. Each
        /// Group has a name, flags such as visible, and a Tables element whose attribute names are
        /// table names, each set to a numeric value. The Changelist group has an empty Tables
        /// element.
        /// </summary>
        public static string PRIVILEGE_DATA =
        @"<Groups>
      <Group name=""Global"" visible=""1"">
        <Tables global_settings=""7""/>
      </Group>
      <Group name=""Screens"" visible=""1"">
        <Tables boards=""7"" board_templates=""7"" board_template_viewers=""7""/>
      </Group>
      <Group name=""Resources"" visible=""1"">
        <Tables resources=""7""/>
      </Group>
      <Group name=""Editors"" visible=""1"">
        <Tables player_data=""7""/>
      </Group>
      <Group name=""Catalog"" visible=""1"">
        <Tables catalog_items=""7"" catalog_item_infos=""7"" catalog_item_resources=""7"" catalog_item_categories=""7"" category_values=""7""/>
      </Group>
      <Group name=""Campaigns"" visible=""1"">
        <Tables campaigns=""7"" campaign_timelines=""7"" campaign_timeline_sequences=""7"" campaign_timeline_schedules=""7"" campaign_timeline_channels=""7"" campaign_timeline_chanels=""7"" campaign_timeline_chanel_players=""7"" campaign_timeline_board_viewer_channels=""7"" campaign_timeline_board_viewer_chanels=""7"" campaign_timeline_board_templates=""7"" campaign_channels=""7"" campaign_channel_players=""7"" campaign_boards=""7""/>
      </Group>
      <Group name=""Advertisements"" visible=""1"" globalSearch=""1"">
        <Tables ad_in_domains=""7"" ad_in_domain_businesses=""7"" ad_in_domain_business_packages=""7"" ad_in_domain_business_package_stations=""7"" ad_out_packages=""7"" ad_out_package_stations=""7"" ad_out_package_contents=""7"" ad_rates=""7""/>
      </Group>
      <Group name=""Music"" visible=""1"">
        <Tables music_channels=""7"" music_channel_songs=""7""/>
      </Group>
      <Group name=""Stations"" visible=""1"" stationsNetwork=""1"" updateOnSave=""1"">
        <Tables branch_stations=""7"" station_ads=""7""/>
      </Group>
      <Group name=""Changelist"" visible=""1"">
        <Tables/>
      </Group>  
    </Groups>";
        //-----------------------------------------------------------
        public PrivilegeInfo(int i_privilegeId, string i_privilegeName, string i_privilegeData)
        {
            m_privilegeId = i_privilegeId;
            m_privilegeName = i_privilegeName;
            m_privilegeData = i_privilegeData;
        }
        //-----------------------------------------------------------
        public int privilegeId { get { return m_privilegeId; } }
        public string privilegeName { get { return m_privilegeName; } set { m_privilegeName = value; } }
        public string privilegeData { get { return m_privilegeData; } set { m_privilegeData = value; } }
        //-----------------------------------------------------------
        public XmlElement toXml(XmlDocument i_doc)
        {
            // The element is created in i_doc but not appended; the caller places it.
            XmlElement element = i_doc.CreateElement("Privilege");
            element.SetAttribute("id", m_privilegeId.ToString());
            element.SetAttribute("name", m_privilegeName);

            XmlDocumentFragment df = i_doc.CreateDocumentFragment();
            // privilegeData is parsed as a fragment in i_doc's context, so malformed text throws
            // XmlException; the parsed nodes become children of the Privilege element.
            df.InnerXml = m_privilegeData.ToString();
            element.AppendChild(df);

            return element;
        }
        //-----------------------------------------------------------
        public string toJson()
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(m_privilegeData);

            // Base64 keeps quotes, angle brackets and line breaks in the XML from needing JSON
            // escaping: "<a/>" becomes "PGEvPg==".
            string b64 = System.Convert.ToBase64String(data);

            // Returns a single name/value pair without braces, so the caller must place it inside
            // a JSON object.
            string jsonText = string.Format("\"privilegeInfo\": \"{0}\"", b64);
            return jsonText;
        }
        //-----------------------------------------------------------
        private int m_privilegeId;
        private string m_privilegeName;
        private string m_privilegeData;
    }//class PrivilegeInfo
}//namespace MasterService
