/*
 * Runs a setup window for an Exchange transport agent named by Program.sAppName, and the window
 * has two halves. The group half keeps a four-column list of display name, address, type and
 * send-as. Every add, edit, move or delete saves it through SaveSettings as four parallel
 * line-feed-separated lists and rebuilds it through RestoreSettings, so the screen always shows
 * what was stored; the three check boxes store their own flags the same way. The agent half runs
 * Exchange management cmdlets in a PowerShell runspace to list, install, uninstall, enable,
 * disable and reprioritize the agent, and it can restart the MSExchangeTransport service.
 * PopulateTransportAgents sets the button captions and the status label colour, and the action
 * handlers read them back: the captions become cmdlet verbs, and a LightGreen label means the
 * agent is listed and enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.ServiceProcess;

namespace WindowsApplication1
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Sorter for the agent list. It starts on column 2, the Priority column, and
        /// HandleColumnClick changes its column and direction.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorterTA;
        private bool blnRealClick = false;

        public Form1()
        {
            InitializeComponent();
            this.Text = Program.sSetupTitle;
            this.Text += " (DEMO)";

            lvwColumnSorterTA = new ListViewColumnSorter();
            lvwColumnSorterTA.SortColumn = 2;
            // Column 2 is the Priority column, which matches the up arrow that Form1_Load puts on
            // that header.
            this.listViewTA.ListViewItemSorter = lvwColumnSorterTA;

            toolStripStatusLabelStatus.Text = "Version " + System.Windows.Forms.Application.ProductVersion;
        }

        private void Form1_Load(System.Object sender, System.EventArgs e)
        {
            ToolStripStatusLabel3.Text = " Version " + System.Windows.Forms.Application.ProductVersion + "  ";
            groupBoxTA.Text = "Transport Agent '" + Program.sAppName + "'";
            // The agent list is read first, so the status label and agent buttons reflect the
            // server before the stored group settings are loaded.
            PopulateTransportAgents();
            this.listViewTA.Columns[2].ImageKey = "uparrow";
            RestoreSettings();
        }

        private void btnExit_Click(System.Object sender, System.EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        private void ToolStripStatusLabel2_Click(System.Object sender, System.EventArgs e)
        {
            // Starts IEXPLORE.EXE and passes it the label's Tag text as its argument.
            System.Diagnostics.Process.Start("IEXPLORE.EXE", ToolStripStatusLabel2.Tag.ToString());
        }


        /// <summary>
        /// Adds each group picked in Form2 that is not already listed, asks Form3 for its send-as
        /// text, and stores the list after each addition.
        /// </summary>
        private void cmdAdd_Click(System.Object sender, System.EventArgs e)
        {
            Form2 frmAdGroups = new Form2();
            System.Windows.Forms.DialogResult dr = frmAdGroups.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Forms.ListViewItem li = null;
                System.Windows.Forms.ListViewItem newItem = null;
                int idx = 0;
                int lastIdx = 0;

                for (int i = 0; i < frmAdGroups.listView2.SelectedItems.Count; i++)
                {
                    li = frmAdGroups.listView2.SelectedItems[i];

                    // Duplicate scan. It stops at the first row whose display name and address
                    // both match, ignoring case. When no row matches, idx ends equal to Count; for
                    // example, with 3 rows and no match idx is 3, which is greater than 2, so the
                    // group is added.
                    idx = 0;
                    while (idx < this.listView1.Items.Count)
                    {
                        if (this.listView1.Items[idx].Text.Equals(li.Text, StringComparison.CurrentCultureIgnoreCase) &&
                            this.listView1.Items[idx].SubItems.Count > 1 &&
                            li.SubItems.Count > 1 &&
                            this.listView1.Items[idx].SubItems[1].Text.Equals(li.SubItems[1].Text, StringComparison.CurrentCultureIgnoreCase))
                        {
                            break;
                        }
                        idx++;
                    }
                    if (idx > this.listView1.Items.Count - 1)
                    {
                        newItem = this.listView1.Items.Add(li.Text);

                        // Copies the columns from 1 onward (address, type). Column 0 is already
                        // the item text.
                        idx = 1;
                        while (idx < li.SubItems.Count)
                        {
                            newItem.SubItems.Add(li.SubItems[idx].Text);
                            idx++;
                        }

                        // Form3 shows name, address and type, so each row coming from Form2 must
                        // carry at least three columns.
                        Form3 frmSetSA = new Form3();
                        frmSetSA.label5.Text = li.Text;
                        frmSetSA.label6.Text = li.SubItems[1].Text;
                        frmSetSA.label7.Text = li.SubItems[2].Text;
                        // The default send-as is the display name followed by the address in angle
                        // brackets. For a group named Sales, that is "Sales <" + address + ">".
                        frmSetSA.textBoxSA.Text = li.Text + " <" + li.SubItems[1].Text + ">";
                        dr = frmSetSA.ShowDialog();
                        if (dr == System.Windows.Forms.DialogResult.OK)
                        {
                            newItem.SubItems.Add(frmSetSA.textBoxSA.Text);
                        }
                        else
                        {
                            // On cancel the default is still stored, so every new row gets the
                            // fourth column that SaveSettings reads.
                            newItem.SubItems.Add(li.Text + " <" + li.SubItems[1].Text + ">");
                        }
                        // The round trip rebuilds listView1 from storage, which clears the
                        // selection. The new row is last, so it is reselected by index.
                        SaveSettings();
                        RestoreSettings();
                        lastIdx = this.listView1.Items.Count - 1;
                        try
                        {
                            this.listView1.Items[lastIdx].Selected = true;
                            this.listView1.Items[lastIdx].EnsureVisible();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Changes only the send-as column of the selected row. It saves and reloads even when the
        /// dialog is cancelled, then reselects the same index because RestoreSettings clears the
        /// list.
        /// </summary>
        private void cmdEdit_Click(System.Object sender, System.EventArgs e)
        {
            if (this.listView1.SelectedItems.Count > 0)
            {
                System.Windows.Forms.ListViewItem li = this.listView1.SelectedItems[0];

                int idx = li.Index;
                Form3 frmSetSA = new Form3();
                frmSetSA.label5.Text = li.Text;
                frmSetSA.label6.Text = li.SubItems[1].Text;
                frmSetSA.label7.Text = li.SubItems[2].Text;
                frmSetSA.textBoxSA.Text = li.SubItems[3].Text;
                System.Windows.Forms.DialogResult dr = frmSetSA.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    li.SubItems[3].Text = frmSetSA.textBoxSA.Text;
                }
                SaveSettings();
                RestoreSettings();
                try
                {
                    this.listView1.Items[idx].Selected = true;
                    this.listView1.Items[idx].EnsureVisible();
                }
                catch { }
            }
        }

        private void cmdRefreshRules_Click(System.Object sender, System.EventArgs e)
        {
            RestoreSettings();
        }

        /// <summary>
        /// Rebuilds listView1 from four stored lists matched by position (names, addresses, types,
        /// send-as), then loads the three flags and refreshes the buttons.
        /// </summary>
        private void RestoreSettings()
        {
            this.listView1.Items.Clear();

            string sList = Program.ReadReg("DistGroups");

            // Split on an empty string yields one empty element, so without this guard an empty
            // store would show one blank row.
            if (sList != "")
            {
                // The separator is the line feed.
                string[] arList = sList.Split("\n".ToCharArray());

                sList = Program.ReadReg("DistGroupsAddr");
                string[] arList2 = sList.Split("\n".ToCharArray());

                sList = Program.ReadReg("DistGroupsType");
                string[] arList3 = sList.Split("\n".ToCharArray());

                sList = Program.ReadReg("SendAs");
                string[] arList4 = sList.Split("\n".ToCharArray());

                int i;
                // Row i takes element i of each list. When a companion list is shorter, the
                // IndexOutOfRange exception is swallowed and the row just gets fewer columns.
                for (i = 0; i <= arList.GetUpperBound(0); i++)
                {
                    this.listView1.Items.Add(arList[i]);
                    try
                    {
                        this.listView1.Items[i].SubItems.Add(arList2[i]);
                    }
                    catch { }
                    try
                    {
                        this.listView1.Items[i].SubItems.Add(arList3[i]);
                    }
                    catch { }
                    try
                    {
                        this.listView1.Items[i].SubItems.Add(arList4[i]);
                    }
                    catch { }

                }
            }
            string[] arList1 = null;

            try
            {
                // Only the first element is tested against "True", ignoring case. A missing value
                // throws inside the try and leaves the box as it was. Setting Checked raises
                // CheckedChanged only when the value changes, and that handler writes the flag
                // back.
                arList1 = Program.ReadReg("HandleInternal").Split("\n".ToCharArray());
                this.checkBox1.Checked = arList1[0].Equals("True", StringComparison.CurrentCultureIgnoreCase);
            }
            catch 
            { }

            try
            {
                arList1 = Program.ReadReg("HandlePrivateSubjectPrefix").Split("\n".ToCharArray());
                this.checkBox3.Checked = arList1[0].Equals("True", StringComparison.CurrentCultureIgnoreCase);
            }
            catch 
            { }

            try
            {
                arList1 = Program.ReadReg("HandleAnySensitivity").Split("\n".ToCharArray());
                // Checked does not raise CheckedChanged when the value stays the same, so the
                // handler is called directly to refresh label1. A null sender tells it not to
                // write the flag back.
                bool blnPre = this.checkBox2.Checked;
                this.checkBox2.Checked = arList1[0].Equals("True", StringComparison.CurrentCultureIgnoreCase);
                if (this.checkBox2.Checked == blnPre)
                {
                    checkBox2_CheckedChanged(null, null);
                }
            }
            catch 
            { }
            // The list was just rebuilt with nothing selected, so the row buttons are recomputed.
            btnEnable();
        }

        /// <summary>
        /// Writes each of the four columns as its own list, in row order. Every row must have at
        /// least four columns, or reading SubItems[3] throws.
        /// </summary>
        private void SaveSettings()
        {
            int i;

            string sList = "";
            string sList2 = "";
            string sList3 = "";
            string sList4 = "";
            for (i = 0; i < this.listView1.Items.Count; i++)
            {
                // Values are joined with the line feed and split again, which gives one array
                // element per row. For example, rows A and B give "A\nB" and then {"A","B"}. With
                // no rows, each list becomes a single empty element.
                sList += this.listView1.Items[i].Text;
                sList2 += this.listView1.Items[i].SubItems[1].Text;
                sList3 += this.listView1.Items[i].SubItems[2].Text;
                sList4 += this.listView1.Items[i].SubItems[3].Text;
                if (i < this.listView1.Items.Count - 1)
                {
                    sList += "\n";
                    sList2 += "\n";
                    sList3 += "\n";
                    sList4 += "\n";
                }
            }

            string[] arList1 = sList.Split("\n".ToCharArray());
            Program.WriteReg("DistGroups", arList1);

            arList1 = sList2.Split("\n".ToCharArray());
            Program.WriteReg("DistGroupsAddr", arList1);

            arList1 = sList3.Split("\n".ToCharArray());
            Program.WriteReg("DistGroupsType", arList1);

            arList1 = sList4.Split("\n".ToCharArray());
            Program.WriteReg("SendAs", arList1);
        }

        private void cmdMoveUp_Click(System.Object sender, System.EventArgs e)
        {
            MoveListViewItem(true);
        }

        private void cmdMoveDown_Click(System.Object sender, System.EventArgs e)
        {
            MoveListViewItem(false);
        }

        /// <summary>
        /// Moves the selected row one place up or down by swapping the text of each column with its
        /// neighbour, then stores and reloads. A row must be selected, which btnEnable ensures by
        /// enabling the move buttons only then.
        /// </summary>
        private void MoveListViewItem(bool moveUp)
        {
            int itemIndex = this.listView1.SelectedItems[0].Index;

            // -1 means there is no neighbour in that direction. For example, moving up from index
            // 2 targets 1, while moving up from index 0 leaves -1 and nothing is swapped.
            int itemIndex2 = -1;

            if (moveUp == true)
            {
                if (itemIndex != 0)
                {
                    itemIndex2 = itemIndex - 1;

                }
            }
            else
            {
                if (itemIndex != this.listView1.Items.Count - 1)
                {
                    itemIndex2 = itemIndex + 1;
                }
            }

            if (itemIndex2 > -1)
            {
                string s;
                int i;
                // The loop runs over the selected row's column count, so the neighbour needs at
                // least as many columns.
                for (i = 0; i < this.listView1.Items[itemIndex].SubItems.Count; i++)
                {
                    s = this.listView1.Items[itemIndex2].SubItems[i].Text;
                    this.listView1.Items[itemIndex2].SubItems[i].Text = this.listView1.Items[itemIndex].SubItems[i].Text;
                    this.listView1.Items[itemIndex].SubItems[i].Text = s;
                }

                SaveSettings();
                RestoreSettings();
                try
                {
                    // The reload cleared the selection, so the moved row is reselected at its new
                    // index.
                    this.listView1.Items[itemIndex2].Selected = true;
                    this.listView1.Items[itemIndex2].EnsureVisible();
                }
                catch { }
            }
            this.listView1.Refresh();
            this.listView1.Focus();
            btnEnable();
        }

        /// <summary>
        /// Sets the list buttons from the selection. For example, with 3 rows and the last one
        /// (index 2) selected, Move Up is enabled and Move Down is not, because 2 is not less than
        /// 3 - 1.
        /// </summary>
        private void btnEnable()
        {
            long idx = 0;
            long liCnt = 0;
            try
            {
                liCnt = this.listView1.SelectedItems.Count;
                this.cmdDeleteAll.Enabled = this.listView1.Items.Count > 0;
                if (liCnt > 0)
                {
                    idx = this.listView1.SelectedItems[0].Index;
                    this.cmdDelete.Enabled = true;
                    this.cmdEdit.Enabled = true;
                    this.cmdMoveUp.Enabled = idx > 0;
                    this.cmdMoveDown.Enabled = idx < this.listView1.Items.Count - 1;
                }
                else
                {
                    idx = -1;
                    this.cmdDelete.Enabled = false;
                    this.cmdEdit.Enabled = false;
                    this.cmdMoveUp.Enabled = false;
                    this.cmdMoveDown.Enabled = false;
                }

            }
            catch
            {
            }

        }

        private void listView1_Click(System.Object sender, System.EventArgs e)
        {
            btnEnable();
        }


        /// <summary>
        /// Removes only the first selected row. The designer sets MultiSelect off on listView1, so
        /// there is at most one.
        /// </summary>
        private void cmdDelete_Click(System.Object sender, System.EventArgs e)
        {
            if (this.listView1.SelectedItems.Count > 0)
            {
                System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("Are you sure you want to delete selection?", Program.sSetupTitle, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
                if (dr == System.Windows.Forms.DialogResult.Yes)
                {
                    this.listView1.SelectedItems[0].Remove();
                    SaveSettings();
                    RestoreSettings();
                }
            }
        }

        private void cmdDeleteAll_Click(System.Object sender, System.EventArgs e)
        {
            System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("Are you sure you want to delete all items in the list?", Program.sSetupTitle, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                this.listView1.Items.Clear();
                SaveSettings();
                RestoreSettings();
            }

        }

        private void checkBox1_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            // "True\n" splits into {"True", ""}, so the stored list holds two elements.
            // RestoreSettings reads only the first.
            string sValue = this.checkBox1.Checked.ToString() + "\n";
            string[] arList1 = sValue.Split("\n".ToCharArray());
            Program.WriteReg("HandleInternal", arList1);
        }

        /// <summary>
        /// Stores the any-sensitivity flag and sets label1 to one of four sentences, chosen by this
        /// box and checkBox3 together.
        /// </summary>
        private void checkBox2_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            string sValue = this.checkBox2.Checked.ToString() + "\n";
            string sValue2 = this.checkBox3.Checked.ToString() + "\n";

            if (sValue == "True" + "\n")
            {
                if (sValue2 == "True" + "\n")
                {
                    this.label1.Text = "Members of the listed groups will send messages with any sensitivity level whose subject line is NOT started with 'Private:' prefix on behalf of the group";
                }
                else
                {
                    this.label1.Text = "Members of the listed groups will send messages with any sensitivity level on behalf of the group";
                }
            }
            else
            {
                if (sValue2 == "True" + "\n")
                {
                    this.label1.Text = "Members of the listed groups will send only messages with normal sensitivity level whose subject line is NOT started with 'Private:' prefix on behalf of the group";
                }
                else
                {
                    this.label1.Text = "Members of the listed groups will send only messages with normal sensitivity level on behalf of the group";
                }
            }
            // RestoreSettings passes a null sender just to refresh the label, so the flag is not
            // written back then.
            if (sender != null)
            {
                string[] arList1 = sValue.Split("\n".ToCharArray());
                Program.WriteReg("HandleAnySensitivity", arList1);
            }
        }

        /// <summary>
        /// Picks the same four sentences as checkBox2_CheckedChanged, with the roles of the two
        /// boxes reversed. It writes its flag on every change, including changes made by
        /// RestoreSettings.
        /// </summary>
        private void checkBox3_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            string sValue = this.checkBox3.Checked.ToString() + "\n";
            string sValue2 = this.checkBox2.Checked.ToString() + "\n";
            
            if (sValue2 == "True" + "\n")
            {
                if (sValue == "True" + "\n")
                {
                    this.label1.Text = "Members of the listed groups will send messages with any sensitivity level whose subject line is NOT started with 'Private:' prefix on behalf of the group";
                }
                else
                {
                    this.label1.Text = "Members of the listed groups will send messages with any sensitivity level on behalf of the group";
                }
            }
            else
            {
                if (sValue == "True" + "\n")
                {
                    this.label1.Text = "Members of the listed groups will send only messages with normal sensitivity level whose subject line is NOT started with 'Private:' prefix on behalf of the group";
                }
                else
                {
                    this.label1.Text = "Members of the listed groups will send only messages with normal sensitivity level on behalf of the group";
                }
            }

            string[] arList1 = sValue.Split("\n".ToCharArray());
            Program.WriteReg("HandlePrivateSubjectPrefix", arList1);
        }

        private void cmdRefreshTA_Click(object sender, EventArgs e)
        {
            // ShowErr sets the caption to "Clear" while an error is shown. Clicking it restores
            // the list view before the list is read again.
            if (this.cmdRefreshTA.Text == "Clear")
            {
                ClearErr();
            }
            PopulateTransportAgents();
        }

        /// <summary>
        /// Any row that becomes selected is deselected at once, so the agent list only displays.
        /// </summary>
        private void listViewTA_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
             if (e.IsSelected == true)
            {
                e.Item.Selected = false;
            }
        }

        /// <summary>
        /// Undoes ShowErr: it enables the agent group box again, hides the error box and shows the
        /// agent list.
        /// </summary>
        private void ClearErr()
        {
            this.groupBoxTA.Enabled = true;
            this.textBoxErr.Text = "";
            this.cmdRefreshTA.Text = "Refresh";
            this.groupBox3.Text = "All Transport agents";
            this.textBoxErr.Enabled = false;
            this.textBoxErr.Visible = false;
            this.listViewTA.Visible = true;
        }

        /// <summary>
        /// Installs or uninstalls the agent, depending on the caption PopulateTransportAgents set.
        /// </summary>
        private void cmdInstallTA_Click(object sender, EventArgs e)
        {
            // A LightGreen status means the agent was found and enabled. Only then does the action
            // ask for confirmation and restart the transport service; otherwise it runs at once
            // with no restart.
            bool blnRestart = toolStripStatusLabelStatus.BackColor == System.Drawing.Color.LightGreen;
            System.Windows.Forms.DialogResult dr = System.Windows.Forms.DialogResult.Yes;
            if (blnRestart)
            {
                // The caption plus "ing" gives "Installing" or "Uninstalling".
                dr = System.Windows.Forms.MessageBox.Show("Are you sure you want to perform this action?\n" + cmdInstallTA.Text + "ing Transport agent '" + Program.sAppName + "'.\nService 'MSExchangeTransport' will be restarted for the change to take effect.", 
                                                             Program.sSetupTitle, 
                                                             System.Windows.Forms.MessageBoxButtons.YesNo, 
                                                             System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                string sRes = ""; 
                // The caption "Install" or "Uninstall" becomes the verb, giving
                // Install-TransportAgent or Uninstall-TransportAgent.
                string sComm = cmdInstallTA.Text + "-TransportAgent";
                if (sComm.StartsWith("Un"))
                {
                    sComm += " -Identity \"" + Program.sAppName + "\"";
                }
                else
                {
                    // The agent assembly is looked for in the current working directory, named
                    // after the application with a .dll extension.
                    string sDll = System.IO.Directory.GetCurrentDirectory() + "\\" + Program.sAppName + ".dll";
                    if (System.IO.File.Exists(sDll) == true)
                    {
                        // Escapes the path for a PowerShell double-quoted string. The backtick is
                        // doubled first, so the backticks added by the later replacements are not
                        // doubled again. For example, a$b becomes a`$b.
                        string sDllEscaped = sDll.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
                        // The factory type name repeats the application name. For an application
                        // name X it reads XRoutingAgent.XRoutingAgentFactory.
                        sComm += " -Name \"" + Program.sAppName + "\" -TransportAgentFactory \"" + Program.sAppName + "RoutingAgent.";
                        sComm += Program.sAppName + "RoutingAgentFactory\" -AssemblyPath \"" + sDllEscaped + "\"";
                    }
                    else
                    {
                        sRes = "There is no '" + sDll + "' file.\r\n\r\nThe Transport Agent cannot be installed.";
                    }
                }
                if (string.IsNullOrEmpty(sRes))
                {
                    // -Confirm:$false keeps the cmdlet from prompting, because the runspace has no
                    // console to answer.
                    sComm += " -Confirm:$false";
                    ExecPowerShellScript(sComm, blnRestart);
                }
                else
                {
                    ShowErr(sRes);
                }
            }
        }

        private void cmdEnableTA_Click(object sender, EventArgs e)
        {
            // Replacing "ble" with "bling" turns the caption into "Enabling" or "Disabling". The
            // same caption forms the Enable-TransportAgent or Disable-TransportAgent verb below,
            // and a restart is always requested.
            System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("Are you sure you want to perform this action?\n" + cmdEnableTA.Text.Replace("ble", "bling") + " Transport agent '" + Program.sAppName + "'.\nService 'MSExchangeTransport' will be restarted for the change to take effect.", 
                                                                                         Program.sSetupTitle, 
                                                                                         System.Windows.Forms.MessageBoxButtons.YesNo, 
                                                                                         System.Windows.Forms.MessageBoxIcon.Exclamation);
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                string sComm = cmdEnableTA.Text + "-TransportAgent -Identity \"" + Program.sAppName + "\" -Confirm:$false";
                ExecPowerShellScript(sComm, true);
            }
        }

        private void StartAction()
        {
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
        }

        private void EndAction()
        {
            this.Cursor = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Runs one Exchange cmdlet line synchronously on the UI thread. On success it clears any
        /// error, restarts the transport service if asked and re-reads the agents; on failure, its
        /// own or the restart's, it shows the exception text.
        /// </summary>
        private void ExecPowerShellScript(string sCommand, bool blnRestart)
        {

            string sRes = "";
            toolStripStatusLabelStatus.BackColor = System.Drawing.Color.Yellow;
            toolStripStatusLabelStatus.Text = "Please wait...";
            // Refresh paints the yellow "Please wait..." label now, because the rest of the method
            // blocks the message loop.
            this.Refresh();
            StartAction();
            bool blnExec = false;
            InitialSessionState iss = InitialSessionState.CreateDefault();
            PSSnapInException snapInException;
            string sSnapInCaption = "Microsoft.Exchange.Management.PowerShell.Admin";
            // Tries the first snap-in and falls back to the second only if importing the first
            // throws. sSnapInCaption is left holding the last name tried, and the command is
            // qualified with it.
            try
            {
                iss.ImportPSSnapIn(sSnapInCaption, out snapInException);
            }
            catch (Exception ex)
            {
                sRes = ex.ToString();
            }
            if (!string.IsNullOrEmpty(sRes))
            {
                sRes = "";
                sSnapInCaption = "Microsoft.Exchange.Management.PowerShell.E2010";
                try
                {
                    iss.ImportPSSnapIn(sSnapInCaption, out snapInException);
                }
                catch (Exception ex)
                {
                    sRes = ex.ToString();
                }
            }

            using (Runspace runSpace = RunspaceFactory.CreateRunspace(iss))
            {
                runSpace.Open();
                using (PowerShell powerShellInstance = PowerShell.Create())
                {
                    // Prefixing "snap-in\" qualifies the cmdlet name. AddScript is used because
                    // the string also carries the parameters.
                    powerShellInstance.AddScript(sSnapInCaption + "\\" + sCommand);
                    powerShellInstance.Runspace = runSpace;
                    // Only an exception thrown by Invoke marks failure. Errors the cmdlet reports
                    // without throwing still count as success.
                    blnExec = true;
                    try
                    {
                        powerShellInstance.Invoke();
                    }
                    catch (Exception ex)
                    {
                        blnExec = false;
                        sRes = ex.ToString();
                    }
                }
                runSpace.Close();
            }
            if (blnExec)
            {
                ClearErr();
                if (blnRestart)
                {
                    // The service gets 90000 ms in total for stopping and starting. A failure
                    // shows in the error panel.
                    sRes = RestartService("MSExchangeTransport", 90000);
                    if (!string.IsNullOrEmpty(sRes))
                    {
                        ShowErr(sRes);
                    }
                }
                // Re-reading the agents resets the captions and the status label that was set to
                // yellow above.
                PopulateTransportAgents();
            }
            else
            {
                ShowErr(sRes);
            }
            EndAction();
        }

        /// <summary>
        /// Stops the service and waits for Stopped, then starts it and waits for Running, with both
        /// waits sharing one time budget. It returns the failure text, or "" once the service runs.
        /// </summary>
        private static string RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // The start gets whatever the stop left over. For example, with 90000 ms in total
                // and a stop taking 20000 ms, the start waits up to 70000 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return "";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Disables the agent group box, swaps the agent list for the error text box and renames
        /// Refresh to Clear, so the next refresh calls ClearErr.
        /// </summary>
        private void ShowErr(string sErr)
        {
            this.groupBoxTA.Enabled = false;
            this.cmdRefreshTA.Text = "Clear";
            this.groupBox3.Text = "Error:";
            this.textBoxErr.Visible = true;
            this.textBoxErr.Enabled = true;
            this.listViewTA.Visible = false;
            this.textBoxErr.Text = sErr;
        }

        /// <summary>
        /// Any change enables Prioritize. PopulateTransportAgents disables it again after setting
        /// the value itself.
        /// </summary>
        private void numericUpDownPriorityTA_ValueChanged(object sender, EventArgs e)
        {
            cmdPrioritizeTA.Enabled = true;
        }

        /// <summary>
        /// Sets the agent priority from the spinner. A restart is requested only when the status
        /// shows the agent enabled. Declining reloads the agents, which puts the spinner back to
        /// the current priority.
        /// </summary>
        private void cmdPrioritizeTA_Click(object sender, EventArgs e)
        {
            bool blnRestart = false;
            System.Windows.Forms.DialogResult dr = System.Windows.Forms.DialogResult.Yes;
            if (toolStripStatusLabelStatus.BackColor == System.Drawing.Color.LightGreen)
            {
                dr = System.Windows.Forms.MessageBox.Show("Are you sure you want to perform this action?\nChanging priopity of Transport agent '" + Program.sAppName + "'.\nService 'MSExchangeTransport' will be restarted for the change to take effect.", 
                                                             Program.sSetupTitle, 
                                                             System.Windows.Forms.MessageBoxButtons.YesNo, 
                                                             System.Windows.Forms.MessageBoxIcon.Exclamation);
                blnRestart = true;
            }
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                string sComm = "Set-TransportAgent -Identity \"" + Program.sAppName + "\" -Priority " + this.numericUpDownPriorityTA.Value.ToString().Trim();
                ExecPowerShellScript(sComm, blnRestart);
            }
            else
            {
                PopulateTransportAgents();
            }
        }

        /// <summary>
        /// Lists every transport agent through Get-TransportAgent, highlights this application's
        /// agent, and sets the captions, spinner and status label used by the action handlers.
        /// </summary>
        private void PopulateTransportAgents()
        {
            StartAction();
            this.listViewTA.Items.Clear();
            int idx = -1;
            string sRes = "";
            // Starting at 1 keeps the spinner range valid when no agent reports a positive
            // priority.
            int maxPriority = 1;
            InitialSessionState iss = InitialSessionState.CreateDefault();
            PSSnapInException snapInException;
            string sSnapInCaption = "Microsoft.Exchange.Management.PowerShell.Admin";
            try
            {
                iss.ImportPSSnapIn(sSnapInCaption, out snapInException);
            }
            catch (Exception ex)
            {
                sRes = ex.ToString();
            }
            if (!string.IsNullOrEmpty(sRes))
            {
                sRes = "";
                sSnapInCaption = "Microsoft.Exchange.Management.PowerShell.E2010";
                try
                {
                    iss.ImportPSSnapIn(sSnapInCaption, out snapInException);
                }
                catch (Exception ex)
                {
                    sRes = ex.ToString();
                }
            }

            using (Runspace runSpace = RunspaceFactory.CreateRunspace(iss))
            {
                runSpace.Open();
                using (PowerShell powerShellInstance = PowerShell.Create())
                {
                    powerShellInstance.AddCommand(sSnapInCaption + "\\Get-TransportAgent");
                    powerShellInstance.Runspace = runSpace;
                    Collection<PSObject> reply = null;
                    try
                    {
                        reply = powerShellInstance.Invoke();
                    }
                    catch (Exception ex)
                    {
                        sRes = ex.ToString();
                    }
                    if (reply != null)
                    {
                        int iCnt = 0;
                        try
                        {
                            iCnt = reply.Count;
                        }
                        catch { }
                        if (iCnt <= 0)
                        {
                            System.Windows.Forms.ListViewItem TAli = new System.Windows.Forms.ListViewItem("<none>");
                            this.listViewTA.Items.Add(TAli);
                        }
                        else
                        {
                            foreach (PSObject agent in reply)
                            {
                                string TAIdentity = agent.Members["Identity"].Value.ToString();
                                System.Windows.Forms.ListViewItem TAli = new System.Windows.Forms.ListViewItem(TAIdentity);
                                TAli.ImageKey = "ta";

                                // Enabled is cast directly to bool. Priority is read inside a try,
                                // so a missing or non-int value leaves 0, which shows as an empty
                                // cell and is not counted toward the maximum.
                                bool blnTAEnabled = (bool)agent.Members["Enabled"].Value;
                                string sTAEnabled = "Enabled";
                                if (!blnTAEnabled)
                                {
                                    sTAEnabled = "Disabled";
                                }
                                TAli.SubItems.Add(sTAEnabled);
                                string sPriority = "";
                                int iPriority = 0;
                                try
                                {
                                    iPriority = (int)agent.Members["Priority"].Value;
                                }
                                catch { }
                                if (iPriority > 0)
                                {
                                    // Keeps the highest priority seen. For agents with priorities
                                    // 1, 2 and 3, maxPriority ends at 3.
                                    if (iPriority > maxPriority)
                                    {
                                        maxPriority = iPriority;
                                    }
                                    sPriority = iPriority.ToString();
                                }
                                TAli.SubItems.Add(sPriority);
                                this.listViewTA.Items.Add(TAli);
                                // The agent whose identity matches the application name, ignoring
                                // case, is shown bold on green if enabled or yellow if disabled.
                                // HandleColumnClick finds this row again by those colours.
                                if (string.Compare(TAIdentity, Program.sAppName, true) == 0)
                                {
                                    TAli.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
                                    if (sTAEnabled == "Enabled")
                                    {
                                        TAli.BackColor = Color.LightGreen;
                                    }
                                    else
                                    {
                                        TAli.BackColor = Color.Yellow;
                                    }
                                    idx = TAli.Index;                                
                                }
                            }
                        }
                    }
                }
                runSpace.Close();
            }

            // The error panel is shown, but the buttons below are still set from whatever rows
            // were read.
            if (!string.IsNullOrEmpty(sRes))
            {
                ShowErr(sRes);
            }
            // When the agent is not listed, it offers Install, disables enable and prioritize, and
            // shows a red Stopped status.
            if (idx< 0)
            {
                cmdInstallTA.Text = "Install";
                cmdEnableTA.Text = "Enable";
                cmdEnableTA.Enabled = false;
                cmdPrioritizeTA.Enabled = false;
                numericUpDownPriorityTA.Enabled = false;
                toolStripStatusLabelStatus.Text = "Stopped";
                toolStripStatusLabelStatus.BackColor = System.Drawing.Color.Red;
            }
            else
            {
                this.listViewTA.Items[idx].Selected = true;
                this.listViewTA.Items[idx].Focused = true;
                this.listViewTA.Items[idx].EnsureVisible();
                this.listViewTA.Focus();
                cmdInstallTA.Text = "Uninstall";
                cmdEnableTA.Enabled = true;
                numericUpDownPriorityTA.Enabled = true;
                // The spinner range runs from 1 to the highest listed priority; with priorities 1
                // to 3 it allows 1 to 3. Setting Value raises ValueChanged, which enables
                // Prioritize, so disabling it must come after.
                numericUpDownPriorityTA.Minimum = 1;
                numericUpDownPriorityTA.Maximum = maxPriority;
                numericUpDownPriorityTA.Value = int.Parse(this.listViewTA.Items[idx].SubItems[2].Text);
                cmdPrioritizeTA.Enabled = false;
                // The LightGreen Running status set here is what cmdInstallTA_Click and
                // cmdPrioritizeTA_Click test to decide on a confirmation and a restart.
                if (this.listViewTA.Items[idx].SubItems[1].Text == "Enabled")
                {
                    cmdEnableTA.Text = "Disable";
                    toolStripStatusLabelStatus.Text = "Running";
                    toolStripStatusLabelStatus.BackColor = System.Drawing.Color.LightGreen;
                }
                else
                {
                    cmdEnableTA.Text = "Enable";
                    toolStripStatusLabelStatus.Text = "Stopped";
                    toolStripStatusLabelStatus.BackColor = System.Drawing.Color.Red;
                }
            }
            EndAction();
        }

        private void listViewTA_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            HandleColumnClick(e.Column, lvwColumnSorterTA, listViewTA);
        }

        /// <summary>
        /// Clicking the sorted column again reverses the direction, and clicking another column
        /// sorts it ascending. After sorting, the agent list scrolls to this application's coloured
        /// row, and only the clicked header shows an arrow.
        /// </summary>
        private void HandleColumnClick(int ColIdx, ListViewColumnSorter lvwColumnSorter, ListView lv)
        {
            if (ColIdx == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = ColIdx;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            lv.Sort();
           
            if (lv.Name == "listViewTA")
            {
                foreach (ListViewItem li in lv.Items)
                {
                    if (li.BackColor == Color.LightGreen || li.BackColor == Color.Yellow)
                    {
                        li.EnsureVisible();
                        break;
                    }  
                }
            }

            foreach (System.Windows.Forms.ColumnHeader ch in lv.Columns)
            {
                // The clicked column index is compared with each header's display position.
                if (ColIdx == ch.DisplayIndex)
                {
                    if (lvwColumnSorter.Order == SortOrder.Ascending)
                    {
                        ch.ImageKey = "uparrow";
                    }
                    else
                    {
                        ch.ImageKey = "downarrow";
                    }
                }
                else
                {
                    ch.ImageKey = "";
                    ch.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
                }
            }
        }

    }
}
