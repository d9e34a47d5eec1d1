/*
 * Starts a Windows Forms application whose only window is the Ethernet station browse dialog.
 */
using System;
using System.Windows.Forms;

namespace TestAsimp
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Run returns, and the program ends, when this dialog closes.
			Application.Run(new BroadcastFinderUI.EthernetStationBrowseDialog(false));
		}
	}
}
