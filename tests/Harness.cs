/*
 * Drives Form1 from xunit tests. Run resets the registry key and writes the agent file, then runs
 * the test body on a new STA thread and rethrows any failure on the caller's thread. Inside a
 * body, Click presses a button while a WinForms timer answers the modal dialogs it raises. Select
 * mimics a row click, Rows flattens the list view into one comparable string, and StoreRows seeds
 * the registry as four parallel column arrays. Get reads fields by reflection, and Click and
 * Select use it to reach controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WindowsApplication1;
using Xunit;

namespace SendAsGroup.Tests
{
    /// <summary>
    /// Opens Form1 as Program.Main does, on an STA thread, over an empty store and the given agent
    /// list, and answers the dialogs that its buttons open.
    /// </summary>
    static class Harness
    {
        /// <summary>
        /// Each line pairs an agent name with True, separated by a tab.
        /// </summary>
        public const string Agents = "Transport Rule Agent\tTrue\nMalware Agent\tTrue\n";

        public static void Run(string agents, Action<Form1> body)
        {
            // Passing false makes this a no-op when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GarnoVo\SendAsGroup", false);
            // Written before the thread starts, so the file exists when Open builds the form.
            File.WriteAllText(Environment.GetEnvironmentVariable("TRANSPORT_AGENTS_FILE"), agents);
            Exception error = null;
            // Exceptions are caught inside the thread, because an unhandled one there would end
            // the process instead of failing the test.
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (Form1 form = Open())
                    {
                        body(form);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // The apartment state must be set before Start, and WinForms needs STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                // Capture keeps the original stack trace when rethrowing.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static Form1 Open()
        {
            Form1 form = new Form1();
            form.Show();
            // Pumps messages queued by Show before the body touches the form.
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// Clicks the button and answers each modal dialog it opens, in turn, with the next answer.
        /// </summary>
        public static void Click(Form1 form, string button, params Action<Form>[] answers)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
            List<Form> answered = new List<Form>();
            // Ticks run through the dialog's own modal message loop, so they fire while
            // PerformClick is still blocked.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms)
                {
                    // Recording each dialog keeps one that lingers after its answer from being
                    // answered again. A dialog beyond the supplied answers gets Cancel.
                    if (dialog.Modal && dialog.Visible && !answered.Contains(dialog))
                    {
                        answered.Add(dialog);
                        (queue.Count > 0 ? queue.Dequeue() : Press("Cancel"))(dialog);
                        break;
                    }
                }
            };
            timer.Start();
            // Returns only after every dialog the click opened has closed.
            Get<Button>(form, button).PerformClick();
            timer.Dispose();
            Application.DoEvents();
            // With three answers but two dialogs, one answer stays queued and this fails. With an
            // extra dialog, the count check fails instead.
            Assert.Empty(queue);
            Assert.Equal(answers.Length, answered.Count);
        }

        /// <summary>
        /// An answer that clicks the dialog's button with this caption.
        /// </summary>
        public static Action<Form> Press(string caption)
        {
            return dialog => Find(dialog.Controls, caption).PerformClick();
        }

        private static Button Find(Control.ControlCollection controls, string caption)
        {
            foreach (Control c in controls)
            {
                // Stripping & lets the caption "OK" match "&OK". Nested containers are searched
                // depth first, and null is returned when no button matches.
                if (c is Button && c.Text.Replace("&", "") == caption)
                {
                    return (Button)c;
                }
                Button b = Find(c.Controls, caption);
                if (b != null)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Selects a row as a click on it does.
        /// </summary>
        public static void Select(Form1 form, int index)
        {
            ListView list = Get<ListView>(form, "listView1");
            list.Items[index].Selected = true;
            // OnClick is protected, so it is invoked by reflection after the selection is set.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
        }

        public static string Rows(ListView list)
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem li in list.Items)
            {
                List<string> cells = new List<string>();
                foreach (ListViewItem.ListViewSubItem si in li.SubItems)
                {
                    cells.Add(si.Text);
                }
                rows.Add(string.Join(",", cells));
            }
            // Rows a|b and c|d become "a,b;c,d".
            return string.Join(";", rows);
        }

        /// <summary>
        /// Stores rows as SaveSettings does: each given as "name,address,type,send-as".
        /// </summary>
        public static void StoreRows(params string[] rows)
        {
            string[][] columns = new string[4][];
            for (int c = 0; c < 4; c++)
            {
                // For the row "G,g@x,T,True", column 2 collects "T".
                columns[c] = Array.ConvertAll(rows, r => r.Split(',')[c]);
            }
            Program.WriteReg("DistGroups", columns[0]);
            Program.WriteReg("DistGroupsAddr", columns[1]);
            Program.WriteReg("DistGroupsType", columns[2]);
            Program.WriteReg("SendAs", columns[3]);
        }
    }
}
