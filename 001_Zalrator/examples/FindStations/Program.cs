/*
 * Runs one broadcast search for stations and prints each one as FoundStation reports it, then can
 * write new Ethernet settings to one of them. The SearchComplete handler sets an event that the
 * main thread waits on, so the station list is read only after the search has ended. With four
 * arguments the MAC is matched against that list, and the new IP, mask and gateway are sent by
 * broadcast or directly, depending on how the station was detected. The exit code is 0 after a
 * search alone or a setting answered OK, and 1 otherwise.
 */
using System;
using System.Net;
using System.Threading;
using Zalrator.Communication.Asimp;

namespace FindStations
{
    /// <summary>
    /// Example of the Zalrator library: lists the stations found on every adapter and, given a MAC
    /// and a new IP, mask and gateway, sets them on that station.
    /// Usage: FindStations.exe [MAC IP MASK GATEWAY]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            AsimpBroadcastFinder finder = new AsimpBroadcastFinder();
            ManualResetEvent complete = new ManualResetEvent(false);
            finder.FoundStation += (sender, e) =>
            {
                AsimpStationInfo s = e.info;
                Console.WriteLine("{0}  IP {1}  mask {2}  gateway {3}  DHCP {4}  HW {5}  serial {6}  {7}  adapter {8}",
                    AsimpBroadcastFinder.MACtoString(s.MAC), s.IpAddress, s.IPMask, s.IPGateway, s.DHCP,
                    s.HwStrg, s.SerialNumber, s.DetectionMode, s.Adapter.Name);
            };
            finder.SearchComplete += (sender, e) => complete.Set();
            finder.Find();
            // Waits with no timeout, so the program goes on only once SearchComplete has been
            // raised.
            complete.WaitOne();
            Console.WriteLine("Search complete: {0} station(s)", finder.GetStationList().Length);

            if (args.Length < 4)
                return 0;
            // The argument is upper-cased and its colons become dashes, so 02:00:5e:00:00:01 is
            // compared as 02-00-5E-00-00-01 against the text that MACtoString gives.
            AsimpStationInfo station = Array.Find(finder.GetStationList(),
                s => AsimpBroadcastFinder.MACtoString(s.MAC) == args[0].ToUpperInvariant().Replace(':', '-'));
            if (station == null)
            {
                Console.WriteLine("No station with MAC " + args[0]);
                return 1;
            }
            // Only a station detected as Frame90obsolete gets a direct send; every other detection
            // mode uses broadcast.
            bool broadcast = station.DetectionMode != AsimpBroadcastFinder.DetectionMode.Frame90obsolete;
            AsimpBroadcastFinder.EthernetSettingsResult result = finder.SetEthernetSettings(station,
                IPAddress.Parse(args[1]), IPAddress.Parse(args[2]), IPAddress.Parse(args[3]), broadcast);
            Console.WriteLine("SetEthernetSettings ({0}): {1}", broadcast ? "broadcast" : "direct", result);
            return result == AsimpBroadcastFinder.EthernetSettingsResult.OK ? 0 : 1;
        }
    }
}
