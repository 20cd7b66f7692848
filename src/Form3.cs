namespace WindowsApplication1
{
    /// <summary>
    /// Shows a group's display name, address and type, and edits its send-as text. OK and
    /// Cancel close it with their dialog results.
    /// </summary>
    public partial class Form3 : System.Windows.Forms.Form
    {
        public Form3()
        {
            InitializeComponent();
            this.Text = Program.sSetupTitle;
        }
    }
}
