using System;
using System.Net;
using System.Windows.Forms;
using BroadcastFinderUI;

namespace BrowseDialog
{
    /// <summary>
    /// Example of the station browser as a library. Without arguments it lets the user choose a
    /// station and prints its address and port; with an argument (a suggested address) it asks for
    /// a station's address and sets that station's IP, or prints why it cannot and returns 1.
    /// Usage: BrowseDialog.exe [address]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            using (EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(true))
            {
                if (args.Length > 0)
                {
                    string address = InputBox.Show("Station IP address:", "Set IP", args[0]);
                    if (address == "")
                        return 1;
                    try
                    {
                        dialog.NastavIP(IPAddress.Parse(address), 75);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return 1;
                    }
                    return 0;
                }
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    Console.WriteLine("Cancelled");
                    return 1;
                }
                Console.WriteLine("Chosen station: {0}, port {1}", dialog.StationIPAddress, dialog.StationPort);
                return 0;
            }
        }
    }
}
