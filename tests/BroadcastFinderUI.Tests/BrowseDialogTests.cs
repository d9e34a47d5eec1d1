/*
 * Runs the station browser dialog against three stations reached over the asimp0 adapter. It reads
 * and clicks the dialog's private controls through the Ui helpers, and each window the dialog
 * opens is answered by a Ui.Answer timer. A search counts as ended when Ui.WaitSearched sees
 * button2 enabled again, so every step that starts a search is followed by that wait before the
 * list is read. Each test that changes a station's address puts it back, and parallel runs are
 * switched off, because all tests share the same stations and open-window list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using Zalrator.Communication.Asimp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BroadcastFinderUI.Tests
{
    /// <summary>The station browser's jobs against the stand-in stations (inside asimp-pc, under Xvfb).</summary>
    public class BrowseDialogTests
    {
        [Fact]
        public void Search_ListsEveryStationUnderItsAdapter()
        {
            using (EthernetStationBrowseDialog dialog = Ui.ShowSearched())
            {
                ListView list = Ui.Field<ListView>(dialog, "listView1");
                // The addresses in column 1 are sorted first, so the order the rows were added in
                // does not matter to the check.
                Assert.Equal(new[] { "198.51.100.130", "198.51.100.131", "198.51.100.132" },
                    list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).OrderBy(s => s));
                // All three rows sit in one group whose header names the adapter they were found
                // on.
                Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal("Adapter: asimp0", i.Group.Header));
                ListViewItem b = Ui.Select(dialog, "198.51.100.131");
                // Columns of a row, in order: hardware string, address, MAC, serial number, mask
                // and port. This station shows its port in parentheses, unlike the .130 station
                // checked next.
                Assert.Equal(new[] { "EIO-100", "198.51.100.131", "02-00-5E-10-01-31", "B0000131", "255.255.255.0", "(75)" },
                    b.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                Assert.Equal("75", Ui.Select(dialog, "198.51.100.130").SubItems[5].Text);
                Assert.Contains("asimp0  198.51.100.1", b.ToolTipText);

                using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    taken.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // Mono sets it
                    taken.Bind(new IPEndPoint(IPAddress.Parse("198.51.100.1"), 75)); // port 75 in use on the PC
                    // A refresh clears the earlier rows, so an empty list shows that the new
                    // search found nothing while the socket held the port.
                    Ui.Field<Button>(dialog, "button2").PerformClick();
                    Ui.WaitSearched(dialog);
                    Assert.Empty(list.Items);
                }
            }
        }

        [Fact]
        public void Escape_CancelsTheSearch()
        {
            // The dialog is shown without waiting, so Escape reaches the KeyDown handler while its
            // first search is still under way.
            using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(false))
            {
                dialog.Show();
                int start = Environment.TickCount;
                Ui.Call(dialog, "Form1_KeyDown", dialog, new KeyEventArgs(Keys.Escape));
                Ui.WaitSearched(dialog);
                Assert.True(Environment.TickCount - start < 3000, "the search ran on");

                // the cancelled finder searches in full when asked again
                AsimpBroadcastFinder finder = Ui.Field<AsimpBroadcastFinder>(dialog, "finder");
                // The handler is attached before Find so that a quick completion is not missed.
                // Find runs on the dialog's own finder, the one that was just cancelled.
                System.Threading.ManualResetEvent complete = new System.Threading.ManualResetEvent(false);
                finder.SearchComplete += (sender, e) => complete.Set();
                finder.Find();
                Assert.True(complete.WaitOne(30000));
                Assert.Equal(3, finder.GetStationList().Length);
            }
        }

        [Fact]
        public void ModalOk_ReturnsTheSelectedStation()
        {
            // ShowDialog blocks this thread in a modal loop, so the timer's Tick, which runs
            // inside that loop, does the user's part.
            using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(true))
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Waits until the dialog is up and its search has ended, which shows as
                    // button2 being enabled again.
                    if (!dialog.Visible || !Ui.Field<Button>(dialog, "button2").Enabled)
                        return;
                    // Stopping the timer first keeps the select and OK click from running again on
                    // a later tick.
                    timer.Stop();
                    Ui.Select(dialog, "198.51.100.131");
                    Ui.Field<Button>(dialog, "buttonOK").PerformClick();
                };
                timer.Start();
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal(IPAddress.Parse("198.51.100.131"), dialog.StationIPAddress);
                Assert.Equal(75, dialog.StationPort);
            }
        }

        [Fact]
        public void InputBox_ReturnsTheTextOnOkOnly()
        {
            using (Ui.Answer(form => form.AcceptButton.PerformClick()))
                Assert.Equal("198.51.100.130", InputBox.Show("Address", "Set IP", "198.51.100.130"));
            using (Ui.Answer(form => form.CancelButton.PerformClick()))
                Assert.Equal("", InputBox.Show("Address", "Set IP", "198.51.100.130"));
        }

        [Fact]
        public void NastavIP_SetsTheIpOfTheStationAtThatAddress()
        {
            // The dialog is created but never shown, because NastavIP is called directly with a
            // station's address and port.
            using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(true))
            {
                string to = "198.51.100.150";
                List<string> others = new List<string>();
                // The callback reads to when it runs, not when it is made. Assigning to again
                // later steers the second NastavIP call back to .130.
                using (Ui.Answer(form =>
                {
                    EnterEthernetParams p = form as EnterEthernetParams;
                    if (p == null)
                    {
                        others.Add(form.GetType().Name);
                        form.DialogResult = DialogResult.No;
                        return;
                    }
                    p.Ip = IPAddress.Parse(to);
                    p.AcceptButton.PerformClick();
                }))
                {
                    dialog.NastavIP(IPAddress.Parse("198.51.100.130"), 75);
                    // A separate browser does a fresh search, confirming that the station with the
                    // .130 station's MAC now answers at .150.
                    using (EthernetStationBrowseDialog search = Ui.ShowSearched())
                        Assert.Equal("02-00-5E-10-01-30", Ui.Select(search, "198.51.100.150").SubItems[2].Text);
                    to = "198.51.100.130";
                    dialog.NastavIP(IPAddress.Parse("198.51.100.150"), 75);
                }
                Assert.Empty(others.Where(name => name != "ProgressInfo")); // no restart asked for an IP alone
            }
        }

        /// <summary>Change IP on the selected station: fills in the dialog, says yes to the restart.</summary>
        private static List<Form> ChangeIp(EthernetStationBrowseDialog dialog, string from, string ip, int port)
        {
            // Every window the change opens is collected in order, so callers can check which
            // windows appeared.
            List<Form> windows = new List<Form>();
            Ui.Select(dialog, from);
            using (Timer timer = Ui.Answer(form =>
            {
                windows.Add(form);
                EnterEthernetParams p = form as EnterEthernetParams;
                if (p == null)
                {
                    form.DialogResult = DialogResult.Yes;
                    return;
                }
                p.Ip = IPAddress.Parse(ip);
                p.Port = port;
                p.AcceptButton.PerformClick();
            }))
            {
                // The first item of the row's context menu starts the change. The wait lets any
                // search started by the change finish, and disposing the timer at the end of the
                // using stops the answering.
                Ui.Field<ContextMenuStrip>(dialog, "contextMenuStrip1").Items[0].PerformClick();
                Ui.WaitSearched(dialog);
            }
            return windows;
        }

        [Fact]
        public void ChangeIp_GivesTheStationANewIpAndPort()
        {
            using (EthernetStationBrowseDialog dialog = Ui.ShowSearched())
            {
                // The finally puts the station back at .130 port 75 even when an assertion fails,
                // so later tests find the usual three stations.
                try
                {
                    List<Form> windows = ChangeIp(dialog, "198.51.100.130", "198.51.100.150", 76);
                    Assert.IsType<EnterEthernetParams>(windows[0]);
                    Assert.Equal(2, windows.Count); // the restart question, and no error
                    ListViewItem a = Ui.Select(dialog, "198.51.100.150");
                    // The MAC shows it is the same station, now listed at .150 with port 76.
                    Assert.Equal("02-00-5E-10-01-30", a.SubItems[2].Text);
                    Assert.Equal("76", a.SubItems[5].Text);
                }
                finally
                {
                    ChangeIp(dialog, "198.51.100.150", "198.51.100.130", 75);
                }
                Assert.Equal("75", Ui.Select(dialog, "198.51.100.130").SubItems[5].Text);
            }
        }

        [Fact]
        public void EnterEthernetParams_StaysOpenUntilThePortIsValid()
        {
            // Single throws unless exactly one interface is named asimp0.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == "asimp0");
            using (EnterEthernetParams p = new EnterEthernetParams(adapter))
            {
                List<Form> windows = new List<Form>();
                p.Ip = p.Gateway = IPAddress.Parse("198.51.100.130");
                p.SupportChangePort = true;
                // Port 0 is set so that the first OK is refused.
                p.Port = 0;
                using (Ui.Answer(form =>
                {
                    windows.Add(form);
                    if (form == p)
                    {
                        // The first window seen is the parameters dialog itself. BeginInvoke posts
                        // the OK click so it runs after this callback returns, outside the timer's
                        // Tick.
                        p.BeginInvoke(new Action(p.AcceptButton.PerformClick));
                        return;
                    }
                    // The next window is the message about the port. It is closed, a valid port is
                    // set, and OK is posted again, which this time closes the dialog with OK.
                    form.DialogResult = DialogResult.OK;
                    p.Port = 65535;
                    p.BeginInvoke(new Action(p.AcceptButton.PerformClick));
                }))
                    Assert.Equal(DialogResult.OK, p.ShowDialog());
                Assert.Equal(2, windows.Count); // the dialog, then the message about the port
                Assert.Equal(65535, p.Port);
                Assert.Equal("255.255.255.0", p.Mask.ToString());
            }
        }

        [Fact]
        public void DipMenu_IsEnabledOnlyForTheConfiguredHwTypes()
        {
            using (EthernetStationBrowseDialog dialog = Ui.ShowSearched())
            {
                ToolStripMenuItem dip = Ui.Field<ToolStripMenuItem>(dialog, "konfiguraceToolStripMenuItem");
                Ui.Select(dialog, "198.51.100.131");
                // Opening is invoked directly to recompute the item's Enabled state for the
                // selected row without showing the menu. The .131 station, listed with hardware
                // EIO-100, gets it disabled.
                Ui.Call(dialog, "contextMenuStrip1_Opening", dialog, new CancelEventArgs());
                Assert.False(dip.Enabled);
                Ui.Select(dialog, "198.51.100.130");
                Ui.Call(dialog, "contextMenuStrip1_Opening", dialog, new CancelEventArgs());
                Assert.True(dip.Enabled);
            }
        }
    }
}
