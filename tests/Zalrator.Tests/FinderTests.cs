/*
 * Runs the library's broadcast search and address change against three stations on the asimp0
 * adapter, checking the fields each reply layout fills. Search waits up to 30 s for SearchComplete
 * before reading the finder's list, so every check sees a finished search. Addresses a test
 * changes are restored in finally, and tests run one at a time because they share the stations.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zalrator.Communication.Asimp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalrator.Tests
{
    /// <summary>Jobs of the Zalrator library against the stand-in stations (run inside asimp-pc).</summary>
    public class FinderTests
    {
        internal static AsimpStationInfo[] Search(AsimpBroadcastFinder finder, bool cancel = false)
        {
            // The handler is attached before Find so that a fast completion is not missed. On a
            // reused finder each call adds another handler, and the older handlers only set events
            // nobody waits on.
            ManualResetEvent complete = new ManualResetEvent(false);
            finder.SearchComplete += (sender, e) => complete.Set();
            finder.Find();
            if (cancel)
                finder.CancelDetect();
            Assert.True(complete.WaitOne(30000), "SearchComplete was not raised");
            return finder.GetStationList();
        }

        private static AsimpStationInfo ByIp(AsimpStationInfo[] list, string ip)
        {
            // Single fails the test if the address is missing or listed twice.
            return list.Single(s => s.IpAddress.ToString() == ip);
        }

        [Fact]
        public void Find_ReportsEveryStationWithTheFieldsOfBothLayouts()
        {
            AsimpBroadcastFinder finder = new AsimpBroadcastFinder();
            int reported = 0;
            // Interlocked is used since FoundStation may be raised off the test thread. reported
            // spans both searches, so 3 is the total for the cancelled search and the full one
            // together.
            finder.FoundStation += (sender, e) => Interlocked.Increment(ref reported);
            Search(finder, true); // a cancelled search does not stop the next one
            AsimpStationInfo[] list = Search(finder);

            // asimp2, the PC's first adapter, has no IPv4 address and is not searched.
            Assert.Equal(3, list.Length);
            Assert.Equal(3, reported);
            AsimpStationInfo a = ByIp(list, "198.51.100.130");
            // .130 is detected as Frame8Fbroadcast and .131 as Frame90obsolete, and the asserts
            // show the same fields filled from both.
            Assert.Equal(AsimpBroadcastFinder.DetectionMode.Frame8Fbroadcast, a.DetectionMode);
            Assert.Equal("02-00-5E-10-01-30", AsimpBroadcastFinder.MACtoString(a.MAC));
            Assert.Equal(new object[] { 216u, 1u, "A0000130", "EIO-216", "Basic", "Station A", "255.255.255.0", "198.51.100.1", false, "asimp0" },
                new object[] { a.HwId, a.CfgId, a.SerialNumber, a.HwStrg, a.CfgStrg, a.UserStrg, a.IPMask.ToString(), a.IPGateway.ToString(), a.DHCP, a.Adapter.Name });
            AsimpStationInfo b = ByIp(list, "198.51.100.131");
            Assert.Equal(AsimpBroadcastFinder.DetectionMode.Frame90obsolete, b.DetectionMode);
            Assert.Equal(new object[] { "02-00-5E-10-01-31", 100u, 2u, "B0000131", "EIO-100", "Old", "Station B", "255.255.255.0", "198.51.100.1", false },
                new object[] { AsimpBroadcastFinder.MACtoString(b.MAC), b.HwId, b.CfgId, b.SerialNumber, b.HwStrg, b.CfgStrg, b.UserStrg, b.IPMask.ToString(), b.IPGateway.ToString(), b.DHCP });
            Assert.Equal("C0000132", ByIp(list, "198.51.100.132").SerialNumber);
            // Lookup by MAC returns the very object held in the list. The adapter given as ASIMP0
            // still matches asimp0, so that match ignores case.
            Assert.Same(a, finder.GetStationInfoByMAC(a.MAC));
            Assert.Same(b, finder.GetStationInfoByMAC(b.MAC, "ASIMP0"));

            // While this socket holds UDP port 75 on the PC's address, a new finder's search
            // completes with an empty list.
            using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                taken.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // Mono sets it
                taken.Bind(new IPEndPoint(IPAddress.Parse("198.51.100.1"), 75)); // port 75 in use on the PC
                Assert.Empty(Search(new AsimpBroadcastFinder()));
            }
        }

        [Fact]
        public void SetEthernetSettings_ChangesTheIpByBroadcastAndDirectly()
        {
            AsimpBroadcastFinder finder = new AsimpBroadcastFinder();
            AsimpStationInfo[] list = Search(finder);
            AsimpStationInfo a = ByIp(list, "198.51.100.130"), b = ByIp(list, "198.51.100.131");
            // These are the stations' original mask and gateway, used again when restoring.
            IPAddress mask = IPAddress.Parse("255.255.255.0"), gateway = IPAddress.Parse("198.51.100.1");
            try
            {
                // Station a moves to .150 and keeps its mask and gateway. Station b moves to .151
                // with a new mask and gateway, and the two calls differ in the last flag.
                Assert.Equal(AsimpBroadcastFinder.EthernetSettingsResult.OK,
                    finder.SetEthernetSettings(a, IPAddress.Parse("198.51.100.150"), mask, gateway, true));
                Assert.Equal(AsimpBroadcastFinder.EthernetSettingsResult.OK,
                    finder.SetEthernetSettings(b, IPAddress.Parse("198.51.100.151"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("198.51.100.2"), false));

                // A fresh finder searches again, so the results come from the stations and not
                // from the earlier list.
                AsimpStationInfo[] after = Search(new AsimpBroadcastFinder());
                Assert.Equal("02-00-5E-10-01-30", AsimpBroadcastFinder.MACtoString(ByIp(after, "198.51.100.150").MAC));
                AsimpStationInfo b2 = ByIp(after, "198.51.100.151");
                Assert.Equal("255.255.0.0", b2.IPMask.ToString());
                Assert.Equal("198.51.100.2", b2.IPGateway.ToString());
            }
            finally
            {
                // Restores from a fresh search matched by MAC, touching only a station whose
                // address differs and passing the same flag as its change. This also gives b back
                // its original mask and gateway.
                AsimpBroadcastFinder back = new AsimpBroadcastFinder();
                foreach (AsimpStationInfo s in Search(back))
                {
                    if (s.MAC.Equals(a.MAC) && !s.IpAddress.Equals(a.IpAddress))
                        back.SetEthernetSettings(s, a.IpAddress, mask, gateway, true);
                    if (s.MAC.Equals(b.MAC) && !s.IpAddress.Equals(b.IpAddress))
                        back.SetEthernetSettings(s, b.IpAddress, mask, gateway, false);
                }
            }
            AsimpStationInfo[] restored = Search(new AsimpBroadcastFinder());
            // Confirms that all three stations are back at their original addresses.
            Assert.Equal(new[] { "198.51.100.130", "198.51.100.131", "198.51.100.132" },
                restored.Select(s => s.IpAddress.ToString()).OrderBy(s => s));
        }
    }
}
