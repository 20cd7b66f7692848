/*
 * Drives the transport-agent part of Form1 through the Harness helpers, against the agent text
 * file that Store names and that the PowerShell stub rereads and rewrites on each command. The
 * rows that each test expects right after Run match Run's first argument, so that argument seeds
 * the file. A test then clicks buttons, with Press answering any confirmation that appears. It
 * checks the list, the status bar and the file's text. Several tests also rewrite the file behind
 * the form's back, to show what the form does with changes made outside it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;
using static SendAsGroup.Tests.Harness;

namespace SendAsGroup.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Path of the agent file that the form's commands read and write; tests write it directly
        /// to change agents outside the form.
        /// </summary>
        private static string Store
        {
            get { return Environment.GetEnvironmentVariable("TRANSPORT_AGENTS_FILE"); }
        }

        /// <summary>
        /// Joins four things into one string: the status text, the name of its back colour, and the
        /// captions of the install and enable buttons. For example,
        /// "Running,LightGreen,Uninstall,Disable" means installed and enabled.
        /// </summary>
        private static string Status(Form1 f)
        {
            ToolStripStatusLabel label = Get<ToolStripStatusLabel>(f, "toolStripStatusLabelStatus");
            return label.Text + "," + label.BackColor.Name + "," + Get<Button>(f, "cmdInstallTA").Text + "," + Get<Button>(f, "cmdEnableTA").Text;
        }

        [Fact]
        public void AgentList_ShowsStatusOnStartAndRefresh()
        {
            // SendAsGroup is the third line of the file, so it gets priority 3, a bold light-green
            // row while it is enabled, and 3 in the priority box.
            Run(Agents + "SendAsGroup\tTrue\n", f =>
            {
                ListView list = Get<ListView>(f, "listViewTA");
                Assert.Equal("Transport Rule Agent,Enabled,1;Malware Agent,Enabled,2;SendAsGroup,Enabled,3", Rows(list));
                Assert.Equal(Color.LightGreen, list.Items[2].BackColor);
                Assert.True(list.Items[2].Font.Bold);
                Assert.Equal("Running,LightGreen,Uninstall,Disable", Status(f));
                Assert.Equal(3, Get<NumericUpDown>(f, "numericUpDownPriorityTA").Value);

                // Moving SendAsGroup to the first line and disabling it shows only after Refresh:
                // a yellow row, Stopped on red, an Enable button and priority 1.
                File.WriteAllText(Store, "SendAsGroup\tFalse\n" + Agents);
                Get<Button>(f, "cmdRefreshTA").PerformClick();
                Assert.Equal(Color.Yellow, list.Items[0].BackColor);
                Assert.Equal("Stopped,Red,Uninstall,Enable", Status(f));
                Assert.Equal(1, Get<NumericUpDown>(f, "numericUpDownPriorityTA").Value);
            });
        }

        [Fact]
        public void InstallAndUninstall_ChangeTheStore()
        {
            // The test relies on install finding SendAsGroup.dll from the working directory;
            // Errors_ShowInThePanelUntilCleared shows an error naming that file when it is absent.
            // An empty file in a folder beside the store is therefore enough here.
            string folder = Path.Combine(Path.GetDirectoryName(Store), "agent");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SendAsGroup.dll"), "");
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                Run(Agents, f =>
                {
                    // The first click installs the agent disabled at the end, as priority 3. The
                    // same button then reads Uninstall, so the second click removes the agent and
                    // leaves exactly Agents in the file.
                    Click(f, "cmdInstallTA");
                    Assert.Equal("Transport Rule Agent,Enabled,1;Malware Agent,Enabled,2;SendAsGroup,Disabled,3", Rows(Get<ListView>(f, "listViewTA")));
                    Assert.Equal("Stopped,Red,Uninstall,Enable", Status(f));

                    Click(f, "cmdInstallTA");
                    Assert.Equal(Agents, File.ReadAllText(Store));
                    Assert.Equal("Stopped,Red,Install,Enable", Status(f));
                });
            }
            finally
            {
                // The working directory belongs to the whole process, so it is restored even when
                // an assertion throws; otherwise later tests would run inside the agent folder.
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void Errors_ShowInThePanelUntilCleared()
        {
            Run(Agents, f =>
            {
                TextBox error = Get<TextBox>(f, "textBoxErr");
                Button refresh = Get<Button>(f, "cmdRefreshTA");
                // No SendAsGroup.dll is in the working directory here, so install fails. While the
                // error panel shows, the Refresh button reads Clear, and clicking it hides the
                // panel.
                Click(f, "cmdInstallTA");
                Assert.True(error.Visible);
                Assert.Contains("SendAsGroup.dll' file", error.Text);
                Assert.Equal("Clear", refresh.Text);
                refresh.PerformClick();
                Assert.False(error.Visible);
                Assert.Equal("Refresh", refresh.Text);

                // After a refresh shows SendAsGroup enabled, it is removed from the file. The
                // confirmed Disable then fails with an error naming the agent, and the agent group
                // box is disabled.
                File.WriteAllText(Store, "SendAsGroup\tTrue\n" + Agents);
                refresh.PerformClick();
                File.WriteAllText(Store, Agents);
                Click(f, "cmdEnableTA", Press("Yes"));
                Assert.True(error.Visible);
                Assert.Contains("SendAsGroup", error.Text);
                Assert.False(Get<GroupBox>(f, "groupBoxTA").Enabled);
            });
        }

        [Fact]
        public void EnableAndDisable_AskFirst()
        {
            Run("SendAsGroup\tFalse\n" + Agents, f =>
            {
                // Answering No leaves the form as it was; Yes enables the agent and writes True on
                // its line, which is the first line of the file.
                Click(f, "cmdEnableTA", Press("No"));
                Assert.Equal("Stopped,Red,Uninstall,Enable", Status(f));
                Click(f, "cmdEnableTA", Press("Yes"));
                Assert.Equal("Running,LightGreen,Uninstall,Disable", Status(f));
                Assert.StartsWith("SendAsGroup\tTrue\n", File.ReadAllText(Store));
                // There is no transport service here: its failed restart is shown until Clear.
                Get<Button>(f, "cmdRefreshTA").PerformClick();
                Click(f, "cmdEnableTA", Press("Yes"));
                Assert.Equal("Stopped,Red,Uninstall,Enable", Status(f));
            });
        }

        [Fact]
        public void Prioritize_MovesTheAgent()
        {
            Run("SendAsGroup\tTrue\n" + Agents, f =>
            {
                NumericUpDown priority = Get<NumericUpDown>(f, "numericUpDownPriorityTA");
                // With No the priority box falls back to the agent's current priority, 1. With Yes
                // the agent moves from the first line of the file to the third, after both entries
                // of Agents.
                priority.Value = 3;
                Click(f, "cmdPrioritizeTA", Press("No"));
                Assert.Equal(1, priority.Value);
                priority.Value = 3;
                Click(f, "cmdPrioritizeTA", Press("Yes"));
                Assert.Equal("Transport Rule Agent,Enabled,1;Malware Agent,Enabled,2;SendAsGroup,Enabled,3", Rows(Get<ListView>(f, "listViewTA")));
                Assert.Equal(Agents + "SendAsGroup\tTrue\n", File.ReadAllText(Store));
            });
        }

        [Fact]
        public void ColumnClick_SortsAndReverses()
        {
            Run(Agents + "SendAsGroup\tFalse\n", f =>
            {
                ListView list = Get<ListView>(f, "listViewTA");
                // OnColumnClick is protected, so it is called by reflection to raise ColumnClick
                // as a header click would.
                MethodInfo onColumnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                onColumnClick.Invoke(list, new object[] { new ColumnClickEventArgs(0) });
                // The first click on column 0 sorts names ascending and puts the uparrow image key
                // on that column only; a second click on the same column reverses both the order
                // and the arrow.
                Assert.Equal("Malware Agent;SendAsGroup;Transport Rule Agent", Names(list));
                Assert.Equal("uparrow,,", Arrows(list));
                onColumnClick.Invoke(list, new object[] { new ColumnClickEventArgs(0) });
                Assert.Equal("Transport Rule Agent;SendAsGroup;Malware Agent", Names(list));
                Assert.Equal("downarrow,,", Arrows(list));
            });
        }

        private static string Names(ListView list)
        {
            string[] names = new string[list.Items.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = list.Items[i].Text;
            }
            return string.Join(";", names);
        }

        private static string Arrows(ListView list)
        {
            // One image key per column, joined with commas; an empty key gives an empty field, as
            // in "uparrow,,".
            string[] keys = new string[list.Columns.Count];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = list.Columns[i].ImageKey;
            }
            return string.Join(",", keys);
        }
    }
}
