/*
 * Tests the group list of Form1 and its Form2 and Form3 dialogs, plus ListViewColumnSorter on its
 * own. Program.ReadReg and WriteReg reach the same store the form saves to, so tests can both seed
 * it and check it. StoreRows seeds the stored group rows before the form reads them. Most tests go
 * through StoreRowsThen or Run, act on buttons and dialogs through Click and Press, then compare
 * the list rows and the stored values. Tests that reopen Form1 show what survives a restart.
 */
using System.Collections;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;
using static SendAsGroup.Tests.Harness;

namespace SendAsGroup.Tests
{
    public class GroupTests
    {
        /// <summary>
        /// One row as Rows renders listView1: display name, address, type and send-as text, joined
        /// with commas.
        /// </summary>
        private const string Sales = "Sales,sales@example.org,Distribution group,Sales <sales@example.org>";
        private const string Staff = "Staff,staff@example.org,Security group,Staff <staff@example.org>";
        private const string Help = "Help,help@example.org,Security group,Help <help@example.org>";

        [Fact]
        public void Start_ShowsTitleAgentsAndStoredGroupsAndFlags()
        {
            Run(Agents, f =>
            {
                // The groups and a flag are stored while the first form is open, then that form is
                // closed. A freshly opened form must therefore restore them from the store.
                StoreRows(Sales, Staff);
                // The flag is written as a two-entry list. That is the shape ReadReg returns as
                // "True\n" in CheckBoxes_StoreFlagsAndPickSentence.
                Program.WriteReg("HandleInternal", new[] { "True", "" });
                f.Close();
                using (Form1 g = Open())
                {
                    Assert.Equal("SendAsGroup setup (DEMO)", g.Text);
                    // The file holds only Agents, so no SendAsGroup row appears.
                    Assert.Equal("Transport Rule Agent,Enabled,1;Malware Agent,Enabled,2", Rows(Get<ListView>(g, "listViewTA")));
                    Assert.Equal(Sales + ";" + Staff, Rows(Get<ListView>(g, "listView1")));
                    Assert.True(Get<CheckBox>(g, "checkBox1").Checked);
                }
            });
        }

        [Fact]
        public void Edit_StoresOkTextAndKeepsOldOnCancel()
        {
            StoreRowsThen(f =>
            {
                // Form3 opens filled from row 1, Staff. Its edited text is stored at the same
                // position in the SendAs list, and row 1 stays selected.
                Select(f, 1);
                Click(f, "cmdEdit", d =>
                {
                    Form3 dialog = (Form3)d;
                    Assert.Equal("Staff|staff@example.org|Security group|Staff <staff@example.org>",
                        dialog.label5.Text + "|" + dialog.label6.Text + "|" + dialog.label7.Text + "|" + dialog.textBoxSA.Text);
                    dialog.textBoxSA.Text = "Everyone <staff@example.org>";
                    Press("OK")(d);
                });
                Assert.Equal("Sales <sales@example.org>\nEveryone <staff@example.org>", Program.ReadReg("SendAs"));
                Assert.True(Get<ListView>(f, "listView1").Items[1].Selected);

                // Cancel discards the edit, so the row keeps the text saved by the earlier OK.
                Select(f, 1);
                Click(f, "cmdEdit", d => { ((Form3)d).textBoxSA.Text = "Other"; Press("Cancel")(d); });
                Assert.Equal("Everyone <staff@example.org>", Get<ListView>(f, "listView1").Items[1].SubItems[3].Text);
            }, Sales, Staff);
        }

        [Fact]
        public void MoveUpAndDown_FollowSelection()
        {
            StoreRowsThen(f =>
            {
                // Trace: Sales, Staff, Help with Sales selected. Down gives Staff, Sales, Help,
                // with the selection following to row 1. A second Down puts Sales last and
                // disables Down. Up restores Staff, Sales, Help and enables Down again.
                Select(f, 0);
                Assert.False(Get<Button>(f, "cmdMoveUp").Enabled);
                Click(f, "cmdMoveDown");
                Assert.Equal("Staff\nSales\nHelp", Program.ReadReg("DistGroups"));
                Assert.True(Get<ListView>(f, "listView1").Items[1].Selected);
                Click(f, "cmdMoveDown");
                Assert.False(Get<Button>(f, "cmdMoveDown").Enabled);
                Click(f, "cmdMoveUp");
                Assert.Equal("Staff,staff@example.org,Security group,Staff <staff@example.org>;" + Sales + ";" + Help,
                    Rows(Get<ListView>(f, "listView1")));
                Assert.True(Get<Button>(f, "cmdMoveDown").Enabled);
            }, Sales, Staff, Help);
        }

        [Fact]
        public void DeleteAndDeleteAll_AskFirst()
        {
            StoreRowsThen(f =>
            {
                // No leaves all three groups. Yes removes only the selected Sales. Delete All also
                // asks, and on Yes it stores an empty list.
                Select(f, 0);
                Click(f, "cmdDelete", Press("No"));
                Assert.Equal("Sales\nStaff\nHelp", Program.ReadReg("DistGroups"));
                Click(f, "cmdDelete", Press("Yes"));
                Assert.Equal("Staff\nHelp", Program.ReadReg("DistGroups"));
                Click(f, "cmdDeleteAll", Press("No"));
                Assert.Equal(2, Get<ListView>(f, "listView1").Items.Count);
                Click(f, "cmdDeleteAll", Press("Yes"));
                Assert.Equal("", Program.ReadReg("DistGroups"));
                Assert.Empty(Get<ListView>(f, "listView1").Items);
            }, Sales, Staff, Help);
        }

        [Fact]
        public void Refresh_ReadsStore()
        {
            Run(Agents, f =>
            {
                // Groups stored after the form started appear only once the rules list is
                // refreshed.
                StoreRows(Help);
                Click(f, "cmdRefreshRules");
                Assert.Equal(Help, Rows(Get<ListView>(f, "listView1")));
            });
        }

        [Fact]
        public void CheckBoxes_StoreFlagsAndPickSentence()
        {
            Run(Agents, f =>
            {
                // The stored values show checkBox1 to 3 map to HandleInternal,
                // HandleAnySensitivity and HandlePrivateSubjectPrefix. Each change picks a new
                // label1 sentence at once.
                Get<CheckBox>(f, "checkBox1").Checked = true;
                Get<CheckBox>(f, "checkBox2").Checked = true;
                Assert.Equal("Members of the listed groups will send messages with any sensitivity level on behalf of the group", Get<Label>(f, "label1").Text);
                Get<CheckBox>(f, "checkBox3").Checked = true;
                Assert.Contains("any sensitivity level whose subject line is NOT started", Get<Label>(f, "label1").Text);
                Get<CheckBox>(f, "checkBox2").Checked = false;
                Assert.Contains("only messages with normal sensitivity level whose subject", Get<Label>(f, "label1").Text);
                Assert.Equal("True\n", Program.ReadReg("HandleInternal"));
                Assert.Equal("False\n", Program.ReadReg("HandleAnySensitivity"));
                Assert.Equal("True\n", Program.ReadReg("HandlePrivateSubjectPrefix"));
                f.Close();
                // A reopened form restores all three boxes and the matching sentence.
                using (Form1 g = Open())
                {
                    Assert.True(Get<CheckBox>(g, "checkBox1").Checked);
                    Assert.False(Get<CheckBox>(g, "checkBox2").Checked);
                    Assert.True(Get<CheckBox>(g, "checkBox3").Checked);
                    Assert.Contains("only messages with normal sensitivity level whose subject", Get<Label>(g, "label1").Text);
                }
            });
        }

        [Fact]
        public void Exit_ClosesProgram()
        {
            Run(Agents, f =>
            {
                // Application.Run blocks until the form closes, so a timer clicks Exit 100 ms into
                // the message loop. Without it the test would never return.
                Timer timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) => { timer.Stop(); Get<Button>(f, "btnExit").PerformClick(); };
                timer.Start();
                Application.Run(f);
                Assert.False(f.Visible);
            });
        }

        [Fact]
        public void Restore_ShorterCompanionListGivesFewerColumns()
        {
            Run(Agents, f =>
            {
                StoreRows(Sales, Staff);
                // The type list holds one entry for two groups, so Staff's row has no type cell
                // and shows three fields instead of four.
                Program.WriteReg("DistGroupsType", new[] { "Distribution group" });
                Click(f, "cmdRefreshRules");
                Assert.Equal("Sales,sales@example.org,Distribution group,Sales <sales@example.org>;Staff,staff@example.org,Staff <staff@example.org>",
                    Rows(Get<ListView>(f, "listView1")));
            });
        }

        [Fact]
        public void Sorter_OrdersPrioritiesAsNumbersBothWays()
        {
            // Column 2 holds "9" and "10". As numbers 9 comes first, where text order would put
            // "10" first. Descending negates the result. On column 0, "a" against "b" is also
            // negated, which gives a positive result. None always gives 0.
            ListViewItem[] items = { new ListViewItem(new[] { "b", "", "10" }), new ListViewItem(new[] { "a", "", "9" }) };
            ListViewColumnSorter sorter = new ListViewColumnSorter { SortColumn = 2 };
            Assert.True(sorter.Compare(items[1], items[0]) < 0);
            sorter.Order = SortOrder.Descending;
            Assert.True(sorter.Compare(items[1], items[0]) > 0);
            sorter.SortColumn = 0;
            Assert.True(sorter.Compare(items[1], items[0]) > 0);
            sorter.Order = SortOrder.None;
            Assert.Equal(0, sorter.Compare(items[1], items[0]));
        }

        [Fact]
        public void Add_TwoGroupsFromDirectory()
        {
            Run(Agents, f =>
            {
                // Form2 is expected to list four directory groups. Rows 0 and 2 are chosen, and
                // Form3 then opens once per chosen group, in order. Cancel on the second still
                // adds Accounting, with its default "name <address>" text, and the last added row
                // ends up selected.
                Click(f, "cmdAdd", d =>
                {
                    ListView list = ((Form2)d).listView2;
                    Assert.Equal("Sales Team,sales@example.org,Distribution group;Customer Support,support@example.org,Distribution group;"
                        + "Accounting,accounting@example.org,Security group;Helpdesk,helpdesk@example.org,Security group", Rows(list));
                    list.Items[0].Selected = true;
                    list.Items[2].Selected = true;
                    Press("OK")(d);
                }, d =>
                {
                    Form3 dialog = (Form3)d;
                    Assert.Equal("Sales Team|sales@example.org|Distribution group|Sales Team <sales@example.org>",
                        dialog.label5.Text + "|" + dialog.label6.Text + "|" + dialog.label7.Text + "|" + dialog.textBoxSA.Text);
                    dialog.textBoxSA.Text = "Sales <sales@example.org>";
                    Press("OK")(d);
                }, Press("Cancel"));
                ListView rows = Get<ListView>(f, "listView1");
                Assert.Equal("Sales Team,sales@example.org,Distribution group,Sales <sales@example.org>;"
                    + "Accounting,accounting@example.org,Security group,Accounting <accounting@example.org>", Rows(rows));
                Assert.Equal("Sales Team\nAccounting", Program.ReadReg("DistGroups"));
                Assert.True(rows.Items[1].Selected);
            });
        }

        [Fact]
        public void Add_SkipsDuplicateAndCancel()
        {
            StoreRowsThen(f =>
            {
                // The stored name differs only in case, yet Sales Team is not added again. A
                // Cancel in Form2 adds nothing, so the store keeps its one row.
                Click(f, "cmdAdd", d =>
                {
                    ((Form2)d).listView2.Items[0].Selected = true;
                    Press("OK")(d);
                });
                Click(f, "cmdAdd", d =>
                {
                    ((Form2)d).listView2.Items[1].Selected = true;
                    Press("Cancel")(d);
                });
                Assert.Equal("SALES TEAM", Program.ReadReg("DistGroups"));
            }, "SALES TEAM,Sales@Example.org,Distribution group,Sales");
        }

        /// <summary>
        /// Stores the rows, then clicks Refresh so listView1 shows them before the body runs.
        /// </summary>
        private static void StoreRowsThen(System.Action<Form1> body, params string[] rows)
        {
            Run(Agents, f =>
            {
                StoreRows(rows);
                Click(f, "cmdRefreshRules");
                body(f);
            });
        }
    }
}
