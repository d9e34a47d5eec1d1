/*
 * Runs the browser's DIP configuration on the listed stations and answers each window through
 * Ui.Answer. It also sends single requests over AsimpUdpLine to check the replies given for a
 * refused request and for an address where nothing answers. The DIP checks build on each other,
 * because each call sees the value the previous call wrote.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;
using Zalrator.Communication.Asimp;

namespace BroadcastFinderUI.Tests
{
    /// <summary>The DIP configuration: the dialog's windows, and the line's error paths.</summary>
    public class DipTests
    {
        /// <summary>DIP configuration on the selected station; each DIP window is answered with the next value (null: Cancel).</summary>
        private static List<string> Configure(EthernetStationBrowseDialog dialog, string ip, ushort?[] dips, DialogResult[] notices)
        {
            List<string> windows = new List<string>();
            int dipIndex = 0, noticeIndex = 0;
            Ui.Select(dialog, ip);
            using (Timer timer = Ui.Answer(form =>
            {
                DipConfig config = form as DipConfig;
                // A window is recorded as DIP plus the value it opened with, in four hex digits,
                // or else by class name. Other windows take the next entry of notices, and DIP
                // windows take the next entry of dips.
                windows.Add(config != null ? "DIP " + config.Dip.ToString("X4") : form.GetType().Name);
                if (config == null)
                    form.DialogResult = notices[noticeIndex++];
                else if (dips[dipIndex] == null)
                    form.DialogResult = DialogResult.Cancel;
                else
                {
                    config.Dip = dips[dipIndex++].Value;
                    form.DialogResult = DialogResult.OK;
                }
            }))
                Ui.Field<ToolStripMenuItem>(dialog, "konfiguraceToolStripMenuItem").PerformClick();
            return windows;
        }

        [Fact]
        public void DipConfiguration_WritesTheDipOrAsksToSwitchDip2Off()
        {
            using (EthernetStationBrowseDialog dialog = Ui.ShowSearched())
            {
                Assert.Equal(new[] { "DIP 0024", "MessageDipComplete" },
                    Configure(dialog, "198.51.100.130", new ushort?[] { 0x0125 }, new[] { DialogResult.OK }));
                // The window opening with 0125 shows that the first call's write took effect. This
                // call writes 0024 back.
                Assert.Equal(new[] { "DIP 0125", "MessageDipComplete" },
                    Configure(dialog, "198.51.100.130", new ushort?[] { 0x0024 }, new[] { DialogResult.Cancel }));
                // On .132 each write of 0021 brings MessageDip2off. After either answer, the DIP
                // window reopens still showing 0021, until the null entry cancels it.
                Assert.Equal(new[] { "DIP 0024", "MessageDip2off", "DIP 0021", "MessageDip2off", "DIP 0021" },
                    Configure(dialog, "198.51.100.132", new ushort?[] { 0x0021, 0x0021, null }, new[] { DialogResult.Cancel, DialogResult.OK }));
            }
        }

        private static AsimpRequest Send(string ip, AsimpRequest req)
        {
            // Opens a line to port 75 of the address, sends one request and waits for it. Returns
            // the same request with its Result and NAK filled in.
            AsimpUdpLine line = new AsimpUdpLine(ip, 75);
            line.Start();
            line.SendPacketSync(req);
            line.Stop();
            return req;
        }

        [Fact]
        public void Line_GivesTheNakOrTimeout()
        {
            // The 0021 value that drew MessageDip2off on .132 gets a NoPermissions NAK here.
            AsimpRequest refused = Send("198.51.100.132", new NgsRequest10E(1, 0x0021));
            Assert.Equal(AsimpResult.aresNAK, refused.Result);
            Assert.Equal(AsimpNAK.NoPermissions, refused.NAK);
            AsimpRequest unknown = Send("198.51.100.131", new NgsRequest10D(1));
            Assert.Equal(AsimpResult.aresNAK, unknown.Result);
            Assert.Equal(AsimpNAK.UnknownFrame, unknown.NAK);
            // No station is listed at .140, and the request ends in a timeout.
            Assert.Equal(AsimpResult.aresTimeout, Send("198.51.100.140", new ReqAsimp99(1, 1)).Result);
        }
    }
}
