using System;
using System.DirectoryServices;

namespace WindowsApplication1
{
    /// <summary>
    /// Lists the directory's mail-enabled groups for Form1's Add. Each row holds the display
    /// name, the e-mail address and the type; OK and Cancel close it with their dialog results.
    /// </summary>
    public partial class Form2 : System.Windows.Forms.Form
    {
        public Form2()
        {
            InitializeComponent();
            this.Text = Program.sSetupTitle;
        }

        /// <summary>
        /// Searches the LDAP path that the SENDASGROUP_LDAP_PATH environment variable gives, or
        /// the domain's default when it is empty. The top bit of groupType marks a security group.
        /// </summary>
        private void Form2_Load(System.Object sender, System.EventArgs e)
        {
            string sPath = Environment.GetEnvironmentVariable("SENDASGROUP_LDAP_PATH");
            try
            {
                DirectoryEntry de = string.IsNullOrEmpty(sPath) ? new DirectoryEntry() : new DirectoryEntry(sPath);
                DirectorySearcher ds = new DirectorySearcher(de, "(&(objectClass=group)(mail=*))", new string[] { "cn", "displayName", "mail", "groupType" });
                foreach (SearchResult sr in ds.FindAll())
                {
                    string sName = ReadProperty(sr, "displayName");
                    if (sName == "")
                    {
                        sName = ReadProperty(sr, "cn");
                    }
                    string sGroupType = ReadProperty(sr, "groupType");
                    string sType = "Distribution group";
                    if (sGroupType != "" && (Convert.ToInt64(sGroupType) & 0x80000000) != 0)
                    {
                        sType = "Security group";
                    }
                    System.Windows.Forms.ListViewItem li = this.listView2.Items.Add(sName);
                    li.SubItems.Add(ReadProperty(sr, "mail"));
                    li.SubItems.Add(sType);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, Program.sSetupTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        private static string ReadProperty(SearchResult sr, string sName)
        {
            return sr.Properties.Contains(sName) && sr.Properties[sName].Count > 0 ? sr.Properties[sName][0].ToString() : "";
        }
    }
}
