/*
 * Shows the Ethernet stations found by a UDP broadcast search and lets the user pick one, change
 * its IP settings, or read and write its DIP value. A refresh builds a new AsimpBroadcastFinder
 * for the configured port; its FoundStation and SearchComplete events may arrive off the UI
 * thread, so AddToListView and SetButton pass their work back to the list view and button through
 * Invoke. Each list row keeps its AsimpStationInfo in Tag, and the OK, change-IP and DIP actions
 * read the station from there. A change to IP settings or the DIP value can end with a station
 * restart and always ends with a fresh search. The UI language comes from the IDE preferences file
 * or from app settings and is applied to the thread's UI culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using System.Resources;
using System.Threading;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Zalrator.Communication.Asimp;

namespace BroadcastFinderUI
{
    /// <summary>
    /// In modal mode the bottom panel with OK/Cancel is shown, and the chosen station comes back
    /// through StationIPAddress and StationPort after DialogResult.OK.
    /// </summary>
    public class EthernetStationBrowseDialog : Form
    {

        /// <summary>
        /// Two-letter language code. The constructor sets it, and finder_FoundStation uses it again
        /// to set the culture on whichever thread it runs on.
        /// </summary>
        private string lang = "";
        /// <summary>
        /// UDP port for the broadcast search. It defaults to 75 and can be replaced by the "Port"
        /// app setting.
        /// </summary>
        private int port = 75;
        /// <summary>
        /// Finder of the most recent refresh. Each refresh replaces it, and FormClosing and the
        /// Escape key cancel it.
        /// </summary>
        private AsimpBroadcastFinder finder;
        private bool modalDialog = false;
     
        /// <summary>
        /// DIP value shared by GetDipSwitch, which fills it from the station, and SetDipSwitch,
        /// which shows it in the dialog and stores the value the user entered.
        /// </summary>
        private ushort dip = 0;

        /// <summary>
        /// Konstrukor
        /// </summary>
        /// <param name="modalDialog">Pokud true, zobrazit jako modální dialog s OK/Cancel</param>
        public EthernetStationBrowseDialog(bool modalDialog)
        {            
        
            // Language precedence: the UI culture's own code first, then IdeLanguage from the
            // preferences file if that file exists, otherwise the "Localized" app setting. When
            // the preferences file exists, "Localized" is never read, even if the file has no
            // IdeLanguage node or fails to parse.
            this.modalDialog = modalDialog;

            lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            // The preferences file is IdePreferences.xml in a folder under the user's local
            // application data.
            string ideprefs = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DetStudio"), "IdePreferences.xml");

            if (File.Exists(ideprefs))
            {       
                XmlDocument xd = new XmlDocument();
                try
                {
                    // Any load or XPath error is swallowed by the empty catch, and lang keeps
                    // whatever value it had before.
                    using (StreamReader reader = new StreamReader(ideprefs)) xd.Load(reader);
                    XmlNode idePrefs = xd.SelectSingleNode("IdePreferences");
                    if(idePrefs!=null)
                    {
                        if (idePrefs["IdeLanguage"] != null) 
                            lang = idePrefs["IdeLanguage"].InnerText;
                    }
                }
                catch(Exception) { }               

            }
            else
            {
                if (ConfigurationManager.AppSettings["Localized"] != null)
                    lang = ConfigurationManager.AppSettings["Localized"];   
            }

            // "cs" switches the UI culture to Czech, any other language to English.
            if (lang != "cs")
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en");
            else
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("cs");

            // A missing "Port" key keeps 75. A key that isn't an integer also ends with 75, but
            // the user is told.
            string portStr = ConfigurationManager.AppSettings["Port"];
            if (portStr != null)
            {
                if (int.TryParse(portStr, out port) == false)
                {
                    port = 75; // TryParse has set it to 0
                    MessageBox.Show("Chybně zadán port v konfiguračním souboru. Bude nastaven defautní 75");                    
                }
            }
            

            // InitializeComponent must run before the control lines below, because they set
            // properties on the controls it creates.
            InitializeComponent();
            circularProgressControl1.Visible = false;
            label2.Visible = false;
            testToolStripMenuItem.Visible = false;
            // OK/Cancel only appear when the dialog is modal. The spinner, label2, the test menu
            // item and button1 start hidden.
            panelBottom.Visible = modalDialog;
            button1.Visible = false;

            if (modalDialog)
            {
                // Lets Escape close the modal dialog. Form1_KeyDown also uses Escape to cancel a
                // running search.
                this.CancelButton = buttonCancel;
            }
        }

        /// <summary>
        /// On load, warns the user if any Wi-Fi adapter is up, then starts the first search by
        /// clicking the refresh button in code.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            bool wifiActive = false;
            
            foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if(ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    && ni.OperationalStatus == OperationalStatus.Up)
                    wifiActive = true;
            }

            if (wifiActive)
            {
                MessageBox.Show(Strings.Msg_wifi_active, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            button2.PerformClick();
        }

        /// <summary>
        /// Refresh
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            // Refresh: if no network is available, only a message is shown and the list keeps its
            // rows. Otherwise the list is cleared and the controls are disabled until
            // finder_SearchComplete turns them back on.
            if (NetworkInterface.GetIsNetworkAvailable() == false)
            {
                MessageBox.Show(Strings.Msg_no_net, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                // refresh
                this.listView1.Items.Clear();
                // Refresh repaints the emptied list at once, before the search starts filling it.
                this.listView1.Refresh();
                SetButton(false);
                // Each refresh gets a new finder, so its handlers are attached here.
                // finder_SearchComplete removes them from the same instance when that search ends.
                finder = new AsimpBroadcastFinder(port);
                finder.SearchComplete += new AsimpBroadcastFinder.SearchCompleteEventHandler(finder_SearchComplete);
                finder.FoundStation += new AsimpBroadcastFinder.FoundStationEventHandler(finder_FoundStation);
                // Find starts the search. Results come back through the two events above.
                finder.Find();
            }
        }
       

        /// <summary>
        /// Turns one found station into a list row: hardware string, IP (tagged when DHCP is used),
        /// MAC, serial number, mask, and port, plus a tooltip with more detail.
        /// </summary>
        private void finder_FoundStation(object sender, AsimpStationInfoEventArgs e)
        {
            // This handler may run off the UI thread (see AddToListView), where the UI culture set
            // in the constructor does not apply. Setting it here as the constructor does (Czech
            // for "cs", else English) makes the Strings lookups below use lang.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang == "cs" ? "cs" : "en");
            // The station's port is read through the finder before the row is built, so the port
            // column, the tooltip and later actions all see the same value.
            e.info.Port = finder.GetStationPort(e.info); 

            ListViewItem item = new ListViewItem(e.info.HwStrg);
            item.SubItems.Add(e.info.IpAddress.ToString() + (e.info.DHCP ? "   (DHCP)" : ""));
            item.SubItems.Add(AsimpBroadcastFinder.MACtoString(e.info.MAC));            
            item.SubItems.Add(e.info.SerialNumber);

            if (e.info.IPMask.ToString() == "0.0.0.0")
            {
                item.SubItems.Add("----");
            }
            else
            {
                item.SubItems.Add(e.info.IPMask.ToString());
            }

            string port = e.info.Port.ToString();
            // Port in parentheses means the station can't change its port. For example, 75 is
            // shown as "(75)".
            if (!e.info.SupportChangePort)
                port = "(" + port + ")";
            item.SubItems.Add(port);            

            //IP adaptéru
            IPAddress ipAdapter = null;
            // The loop doesn't break, so the adapter's last IPv4 unicast address is the one shown
            // in the tooltip.
            foreach (UnicastIPAddressInformation unicast in e.info.Adapter.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ipAdapter = unicast.Address;

            string info = string.Format(Strings.Msg_serial_number,e.info.SerialNumber) + Environment.NewLine;
            info += "HW:" + e.info.HwStrg + Environment.NewLine;
            info += "HwId:" + e.info.HwId + Environment.NewLine;
            info += "DHCP:" + e.info.DHCP + Environment.NewLine;
            info += Strings.Msg_gateway + e.info.IPGateway + Environment.NewLine;
            info += Strings.Msg_system_port + e.info.Port + Environment.NewLine;
            info += "Adapter: " + e.info.Adapter.Name + "  " + ipAdapter.ToString() + Environment.NewLine;
            item.ToolTipText = info;

            // Tag holds the station info. The OK, change-IP and DIP actions, and the grouping in
            // AddToListView, all read it from here.
            item.Tag = e.info;

            AddToListView(item);
            Debug.WriteLine(e.info.MAC.ToString());
        }

        /// <summary>
        /// Runs when the search ends. It detaches both handlers from the finder that raised the
        /// event and turns the controls back on through SetButton, which takes care of the thread
        /// switch.
        /// </summary>
        private void finder_SearchComplete(object sender, EventArgs e)
        {            
            AsimpBroadcastFinder finder = sender as AsimpBroadcastFinder;
            finder.SearchComplete -= new AsimpBroadcastFinder.SearchCompleteEventHandler(finder_SearchComplete);
            finder.FoundStation -= new AsimpBroadcastFinder.FoundStationEventHandler(finder_FoundStation);           
            SetButton(true);
        }

        /// <summary>
        /// Delegate for passing AddToListView back to the UI thread.
        /// </summary>
        private delegate void AddItemCallback(ListViewItem item);

        /// <summary>
        /// Prida ucelove do listview (i z jineho threadu)
        /// </summary>
        public void AddToListView(ListViewItem item)
        {            
            // Called from any thread. Off the UI thread, Invoke calls this method again on the UI
            // thread and waits until it finishes. On the UI thread, the row is put into a group
            // named after the station's adapter. The group is created the first time that name is
            // seen, so two stations on the same adapter share one group.
            if (listView1.InvokeRequired)
            {
                AddItemCallback d = new AddItemCallback(AddToListView);
                listView1.Invoke(d, new object[] { item });
            }
            else
            {
                // The Tag must already hold an AsimpStationInfo, as finder_FoundStation sets it.
                // The adapter name here depends on it.
                AsimpStationInfo info = item.Tag as AsimpStationInfo;
                string adptName = "Adapter: " + info.Adapter.Name;

                if ( listView1.Groups[adptName] == null)
                {
                    item.Group = listView1.Groups.Add(adptName, adptName);
                }
                else
                    item.Group = listView1.Groups[adptName];

                listView1.Items.Add(item);
            }
        }

        
        /// <summary>
        /// Return station ip address
        /// </summary>
        public IPAddress StationIPAddress
        {
            // Set only by buttonOK_Click. If OK was never pressed, this stays 0.0.0.0.
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        /// Station port
        /// </summary>
        public int StationPort
        {
            // Set only by buttonOK_Click. If OK was never pressed, this stays 75.
            get { return stationPort; }
            set { stationPort = value; }
        }




        /// <summary>
        /// Double-clicking a row does the same as pressing OK.
        /// </summary>
        private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            buttonOK.PerformClick();
        }

        /// <summary>
        /// While the form closes, any running search is cancelled and both handlers are detached.
        /// This stops further callbacks into a form that is going away.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if(finder!=null)
            {  
                finder.CancelDetect();
                finder.SearchComplete-=new AsimpBroadcastFinder.SearchCompleteEventHandler(finder_SearchComplete);
                finder.FoundStation -= new AsimpBroadcastFinder.FoundStationEventHandler(finder_FoundStation);                        
            }
        }



        /// <summary>
        /// Delegates used to pass calls back to the UI thread. SetButton uses EnabledCallback.
        /// </summary>
        private delegate void EnabledCallback(bool enabled);
        private delegate void StatusCallback(string s);

        /// <summary>
        /// enable, disable tlacitko
        /// </summary>
        /// <param name="enabled"></param>
        public void SetButton(bool enabled)
        {
            // Enabled=false means a search is running: the spinner starts and the list, OK and
            // Cancel are disabled. Enabled=true ends that state and selects the first row if there
            // is one. Off the UI thread the call is passed back through Invoke.
            if (button2.InvokeRequired)
            {
                EnabledCallback d = new EnabledCallback(SetButton);
                button2.Invoke(d, new object[] { enabled });
            }
            else
            {
                button2.Enabled = enabled;
                if (enabled)
                {                    
                    circularProgressControl1.Stop();
                    circularProgressControl1.Visible = false;
                    listView1.Enabled = true;
                    // Putting focus on the list and selecting row 0 means OK or Enter can act on a
                    // station right away.
                    if (listView1.Items.Count > 0)
                    {                        
                        listView1.Focus();
                        listView1.Items[0].Selected = true;
                    }

                    buttonOK.Enabled = true;
                    buttonCancel.Enabled = true;
                   
                }
                else
                {
                    circularProgressControl1.Start();
                    circularProgressControl1.Visible = true;
                    listView1.Enabled = false;
                    buttonOK.Enabled = false;
                    buttonCancel.Enabled = false;
                   
                }

            }
        }

        private void listView1_MouseDown(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo h = listView1.HitTest(e.Location);
            if (h.Item != null)
            {

            }
            
        }

        /// <summary>
        /// Opens the IP settings for the selected row. It does nothing if no row is selected or the
        /// Tag holds no station.
        /// </summary>
        private void changeIPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count == 0)
                return;

            AsimpStationInfo st = listView1.SelectedItems[0].Tag as AsimpStationInfo;
            if (st == null)
                return;

            // The finder of the last search is passed in, and SettingsIP talks to the station
            // through it.
            SettingsIP(st, finder, false);

            
        }

        /// <summary>
        /// Nastaveni parametrů vybrané stanice
        /// </summary>
        /// <param name="station">stanice</param>
        private void SettingsIP(AsimpStationInfo station, AsimpBroadcastFinder finder, bool showMessageBoxWhenFinished)
        {
            // Edits a station's network settings. It checks the adapter, fills EnterEthernetParams
            // from the station and, on OK, sends the port and IP settings. It may then restart the
            // station, and it always starts a new search. On Cancel only the dialog is closed.
            if(station == null )
                throw new ArgumentNullException();

            // The station can only be reached through the adapter it was found on. If that adapter
            // is down, the user is told and nothing is sent.
            if (station.Adapter.OperationalStatus != OperationalStatus.Up)
            {
                MessageBox.Show(Strings.Msg_error_no_active_adapter + "\n\n" + station.Adapter.Name, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            EnterEthernetParams p = new EnterEthernetParams(station.Adapter);

            p.Ip = station.IpAddress;
            p.Gateway = station.IPGateway;
            p.DHCP = station.DHCP;
            p.Port = station.Port;     
            p.SupportChangePort = station.SupportChangePort;
            // The mask is only pre-filled when the station reported one that isn't 0.0.0.0. This
            // matches the "----" shown in the list.
            if (station.IPMask.ToString() != "0.0.0.0")
                p.Mask = station.IPMask;

            if (p.ShowDialog() == DialogResult.OK)
            {
                finder.Port = station.Port; // pri nastavovani komunikuji na daném portu

                // The port is sent first, while the finder still uses the station's old port as
                // set just above.
                if (station.SupportChangePort)
                {
                    finder.SetStationPort(station, p.Port);
                }

                // Starts as Error, so a detection mode not covered by the switch below ends with
                // the error-settings message.
                AsimpBroadcastFinder.EthernetSettingsResult result = AsimpBroadcastFinder.EthernetSettingsResult.Error;

                IPAddress old = station.IpAddress;
                IPAddress ip = p.Ip;
                IPAddress mask = p.Mask;
                IPAddress gateway = p.Gateway;
                // Worked out before anything on the station changes. A restart is needed when DHCP
                // is switched on or off, or the port changes. For example, DHCP staying off with
                // the port going from 75 to 80 needs a restart.
                bool restartRequired = p.DHCP != station.DHCP || station.Port != p.Port;
                bool useDHCP = p.DHCP;

                switch (station.DetectionMode)
                {
                    // Only the obsolete 0x90 frame mode passes false as the last argument. Both
                    // 0x8F modes pass true.
                    case AsimpBroadcastFinder.DetectionMode.Frame90obsolete:
                        result = finder.SetEthernetSettings(station, ip, mask, gateway, useDHCP, false);
                        break;

                    case AsimpBroadcastFinder.DetectionMode.Frame8Fbroadcast:
                        result = finder.SetEthernetSettings(station, ip, mask, gateway, useDHCP, true);
                        break;

                    case AsimpBroadcastFinder.DetectionMode.Frame8F:
                        result = finder.SetEthernetSettings(station, ip, mask, gateway, useDHCP, true);
                        break;
                }
                               
                switch (result)
                {
                    case AsimpBroadcastFinder.EthernetSettingsResult.OK: 
                        // Deletes the host's ARP entry for the old address, so that traffic to the
                        // station isn't sent to the old entry. The exit code of arp is not
                        // checked.
                        DoCommandLine("arp","-d " + old);
                        station.IpAddress = ip; // the restart below goes to the new address
                        break;
                    case AsimpBroadcastFinder.EthernetSettingsResult.NotSupported: MessageBox.Show(Strings.Msg_permission, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk); break;
                    default: MessageBox.Show(Strings.Msg_error_settings, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk); break;
                }

                // The restart question is asked whatever result the settings call gave, as long as
                // DHCP or the port changed.
                if (restartRequired)
                {
                    // DefaultDesktopOnly puts the message box on the default desktop instead of
                    // making it a child of this form.
                    if (MessageBox.Show(Strings.Msg_restart_question, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
                    {
                        Thread.Sleep(1000); //musi se pockat ted, sice se port nezmeni
                        int error = finder.RestartStartion(station);
                        bool restartFailed = false;

                        // Restart result codes: 0 means success; 1 and 0x8203 each show their own
                        // message; 5 shows nothing of its own. Every non-zero code then also shows
                        // the restart-required message below.
                        switch (error)
                        {
                            case 0: break; //ok
                            case 0x8203: MessageBox.Show(Strings.Msg_restart, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); restartFailed = true; break;
                            case 1: MessageBox.Show(Strings.Msg_error_timeout, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); restartFailed = true; break;
                            case 5: restartFailed = true; break;
                            default: MessageBox.Show(string.Format(Strings.Msg_error_code, error), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); restartFailed = true; break;
                        }

                        if (restartFailed)
                            MessageBox.Show(Strings.Msg_restart_required, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }

                }

                // The search runs again with the configured port, so the list shows the station's
                // new settings. This replaces this.finder.
                button2.PerformClick(); // znovunačtení
            }

            // The parameter dialog is closed on both paths, OK or Cancel.
            p.Close();
        }


        
        /// <summary>
        /// Volani programu
        /// </summary>
        /// <returns>Vraci navratovy kod</returns>
        internal int DoCommandLine(string program, string arguments)
        {            
            // Runs an external program without the shell and without a window, then waits for it
            // to finish. This blocks the calling thread, here the UI thread, until the program
            // exits, and returns its exit code. If the program can't be started, Process.Start
            // throws and the exception reaches the caller.
            Process p = new Process();
            p.StartInfo.FileName = program;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;            
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;                        
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.Start();            
            p.WaitForExit();
            int code = p.ExitCode;
            p.Dispose();
            return code;
        }


        internal volatile bool send = false;

        /// <summary>
        /// Diagnostic action whose menu item the constructor hides. It shows a progress form, sends
        /// one synchronous ping with a 1500 ms timeout, keeps the UI responsive for 2 more seconds,
        /// then shows the ping status.
        /// </summary>
        private void testToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CircularProgressInfo progress = new CircularProgressInfo();
            progress.Show();
            progress.Refresh();
                       

            Ping ping = new Ping();
            PingReply reply = ping.Send(IPAddress.Parse("192.168.35.198"), 1500);

            // TickCount difference loop: it sleeps 50 ms and pumps messages until 2000 ms have
            // passed since start.
            int start = Environment.TickCount;
            do
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
            while (Environment.TickCount - start < 2000);
            progress.Close();

            MessageBox.Show("Ping result " + reply.Status);

            

        }

        internal volatile int opak = 0;
        /// <summary>
        /// Context-menu entry for DIP configuration. contextMenuStrip1_Opening decides whether it
        /// is enabled, and it needs a selected row.
        /// </summary>
        private void konfiguraceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count == 0)
                return;

            SetDipSwitch();
            

        }

        /// <summary>
        /// Rucni nastaveni DIP
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            SetDipSwitch();
        }

        /// <summary>
        /// Nastaveni DIP
        /// </summary>
        private void SetDipSwitch()
        {
            // Reads the station's DIP value, then loops over the DipConfig dialog. The loop only
            // runs again when a write is refused with NoPermissions, and then the dialog opens
            // with the value last entered. A successful write, a timeout, an unknown-frame NAK,
            // any other error, and Cancel all end the loop.
            if (listView1.SelectedItems.Count == 0)
                return;

            AsimpStationInfo st = listView1.SelectedItems[0].Tag as AsimpStationInfo;

            // Default value shown in the dialog if GetDipSwitch can't read the station. A
            // successful read replaces it.
            dip = 36;

            GetDipSwitch(st.IpAddress);
            bool ok = false;
            while (ok == false)
            {
                DipConfig dipc = new DipConfig();
                dipc.Dip = dip;
                if (dipc.ShowDialog(this) == DialogResult.OK)
                {                    
                    // DIP traffic goes over its own UDP line to the station on port 75, whatever
                    // the Port setting is.
                    AsimpUdpLine line = new AsimpUdpLine(st.IpAddress.ToString(), 75);
                    line.Start();   
                    dip = dipc.Dip;

                    // Request 0x10E carries the new DIP value. SendPacketSync waits and leaves the
                    // outcome in req.Result and req.NAK.
                    NgsRequest10E req = new NgsRequest10E(1, dipc.Dip);
                    line.SendPacketSync(req);                    
                    if(req.Result == AsimpResult.aresOK)
                    {
                        Debug.WriteLine("DIP Zapsán OK");

                        // Zdaři se uložit a je potřeba pouze provést reset (preferovaná metoda )
                        ok = true;
                        // After a successful write, a message dialog offers a restart. Only OK on
                        // that dialog restarts the station through the finder.
                        ZalratorDeviceDetection.MessageDipComplete onoff = new ZalratorDeviceDetection.MessageDipComplete();
                        if (onoff.ShowDialog(this) == DialogResult.OK)
                        {
                            int error = finder.RestartStartion(st);
                            switch (error)
                            {
                                case 0: break; //ok
                                case 0x8203: MessageBox.Show(Strings.Msg_restart, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                                case 1: MessageBox.Show(Strings.Msg_error_timeout, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                                default: MessageBox.Show(string.Format(Strings.Msg_error_code, error), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                            }                            
                        }

                    }
                    else if (req.Result == AsimpResult.aresTimeout)
                    {
                        Debug.WriteLine("timeout: " + req.NAK.ToString());
                        MessageBox.Show(Strings.Msg_error_timeout, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);                        
                        ok = true;
                    }
                    else
                    {                        
                        // The error text is made up front from the NAK code as an int. The
                        // unknown-frame and default branches use it.
                        string msg =  string.Format(Strings.Msg_error_code,(int)req.NAK);
                        switch (req.NAK)
                        {
                            case AsimpNAK.NoPermissions:
                                // On NoPermissions the user gets a message dialog and can restart
                                // the station. ok stays false, so the DIP dialog opens again.
                                ZalratorDeviceDetection.MessageDip2off dip2off = new ZalratorDeviceDetection.MessageDip2off();                                
                                if (dip2off.ShowDialog(this) == DialogResult.OK)
                                {
                                    int error = finder.RestartStartion(st);
                                    switch (error)
                                    {
                                        case 0: break; //ok
                                        case 0x8203: MessageBox.Show(Strings.Msg_restart, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                                        case 1: MessageBox.Show(Strings.Msg_error_timeout, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                                        default: MessageBox.Show(string.Format(Strings.Msg_error_code, error), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); break;
                                    }
                                    
                                }
                                break;
                            case AsimpNAK.UnknownFrame:
                                MessageBox.Show(string.Format(Strings.Msg_error_unknown_frame + "\n{0}",msg), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                                ok = true;
                                break;
                            default:                                         
                                MessageBox.Show(msg);
                                ok = true;
                                break;
                        }


                    }
                    // Each pass through the loop starts and stops its own UDP line.
                    line.Stop();

                    
                }
                else
                    ok = true;

                dipc.Close();

            }

            
        }

        /// <summary>
        /// Cteni DIP
        /// </summary>
        private void GetDipSwitch(IPAddress ipStation)
        {
            // Sends the 0x10D DIP read request to port 75. A Busy NAK is retried: each Busy adds
            // one to the local opak counter (not the field) and waits 100 ms, with at most 5 sends
            // in total. On the fifth Busy the loop ends without a message. Only a successful read
            // changes dip.
            AsimpUdpLine line = new AsimpUdpLine(ipStation.ToString(), 75);
            line.Start();   

            NgsRequest10D req = new NgsRequest10D(1);
            int opak = 0;
            while (true)
            {
                line.SendPacketSync(req);
                if (req.Result == AsimpResult.aresOK)
                {
                    dip = req.GetDipValue();
                    Debug.WriteLine("Přečteno OK " + string.Format("DIP:{0:X04}",dip));
                    
                }
                else if (req.Result == AsimpResult.aresTimeout)
                {
                    Debug.WriteLine("DIP read timeout: " + req.NAK.ToString());
                    MessageBox.Show(Strings.Msg_Dip_timeout, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (req.Result == AsimpResult.aresNAK && req.NAK != AsimpNAK.Busy)
                {
                    MessageBox.Show(Strings.Msg_Dip_NAK, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    switch (req.NAK)
                    {
                        case AsimpNAK.NoPermissions:
                            break;
                        case AsimpNAK.UnknownFrame:
                            break;
                        case AsimpNAK.Busy:
                            opak++;
                            Thread.Sleep(100);                            
                            if (opak < 5)
                                continue;
                            break;
                    }
                    
                }
                // Every path that doesn't continue comes here, so the loop runs once more only for
                // a Busy NAK.
                break;
            }
            line.Stop();
        }

        private void button1_Click_1(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Restartuje stanici, vrátí kód výsledku
        /// </summary>
        private int RestartStartion(AsimpStationInfo station)
        {
            // Sends restart request 99 to the station on port 75 and builds an int result: the low
            // byte is the AsimpResult value, and for a NAK result the NAK byte is shifted into
            // bits 8–15. For example, a NAK byte of 0x10 adds 0x1000 to the result value. The Info
            // dialog is then shown modally before the code is returned.
            AsimpUdpLine line = new AsimpUdpLine(station.IpAddress.ToString(), 75);
            line.Start();   
            ReqAsimp99 req = new ReqAsimp99(1,1);
            line.SendPacketSync(req);


            line.Stop();
            int reason = (int)req.Result;
            if (req.Result == AsimpResult.aresNAK)
                reason += (byte)req.NAK << 8;

            new Info().ShowDialog();
            return reason;
        }

        /// <summary>
        /// Enables DIP configuration when the selected station's hardware string is in the
        /// comma-separated "DipConfiguration" setting. The match ignores case and surrounding
        /// spaces: "abc, Def" matches a station "DEF". Configuration = "1" enables the item
        /// whatever the match gives. With no row selected, the item keeps the state it had last
        /// time.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {

            if (listView1.SelectedItems.Count > 0)
            {
                AsimpStationInfo st = listView1.SelectedItems[0].Tag as AsimpStationInfo;
                if (st != null)
                {
                    List<string> dips = new List<string>();
                    string dipStr = ConfigurationManager.AppSettings["DipConfiguration"];
                    if (dipStr != null)
                    {
                        foreach(string s in dipStr.ToUpperInvariant().Split(','))
                            dips.Add(s.Trim());                        
                    }



                    konfiguraceToolStripMenuItem.Enabled = dips.Contains(st.HwStrg.ToUpperInvariant());
                }
          
            }

            if (ConfigurationManager.AppSettings["Configuration"] != null)
                if (ConfigurationManager.AppSettings["Configuration"] == "1")
                    konfiguraceToolStripMenuItem.Enabled = true;
            

        }

        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            Debug.WriteLine(e.ToString());

            // KeyPreview is on, so Escape reaches the form first and cancels a running search.
            if (e.KeyCode == Keys.Escape && finder != null)
            {
                // zruseni
                finder.CancelDetect();
            }
        }

        /// <summary>
        /// Backing fields for StationIPAddress and StationPort. buttonOK_Click fills them from the
        /// selected row.
        /// </summary>
        IPAddress ipAddress = IPAddress.Parse("0.0.0.0");
        int stationPort = 75;

        /// <summary>
        /// With no row selected, nothing happens and the dialog stays open. Otherwise the selected
        /// station's IP and port are stored and DialogResult.OK closes a modal dialog.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count == 0)
                return;
            AsimpStationInfo st = listView1.SelectedItems[0].Tag as AsimpStationInfo;
            ipAddress = st.IpAddress;
            stationPort = st.Port;
            this.DialogResult = DialogResult.OK;
            
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;         
        }


        /// <summary>
        /// Nastaveni ip adresy stanice
        /// </summary>
        /// <param name="stationIp">ip adresa stanice, který chci nastavit</param>
        public void NastavIP(IPAddress stationIp, int port)
        {        
            // Sets up one known station without a broadcast: it picks a local adapter, runs a
            // Frame8F detection aimed straight at stationIp, takes the first station found and
            // reads its port, then opens SettingsIP with a finder that lives only for this call.
            // If no adapter or no station is found, the progress window is closed and an Exception
            // is thrown.
            ProgressInfo p = new ProgressInfo(true);
            p.Text = "Komunikace se stanicí";           
            p.Show(this);
            p.Refresh();
            NetworkInterface myAdapter = null;
            IPEndPoint local=null;
            // Takes the first adapter that is up, is Ethernet or Wi-Fi, has no "VirtualBox" in its
            // name and has an IPv4 address. The local endpoint is that adapter's own address with
            // the given port.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPAddress ip = null;
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    continue;                
                if (adapter.Name.Contains("VirtualBox"))
                    continue;

                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {                
                    if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // myAdapter is only assigned together with an IPv4 address, so a non-null
                        // myAdapter means local was set as well.
                        myAdapter = adapter;
                        ip = unicast.Address;
                        break;
                    }
                }

                if (ip != null)
                {
                    // The local endpoint and the station endpoint use the same port.
                    local = new IPEndPoint(ip, port);
                    break;
                }
            }

            if (myAdapter == null)
            {
                p.Close();
                throw new Exception("Nelze nalézt síťový adaptér");
               
            }

            IPEndPoint to = new IPEndPoint(stationIp, port);
            AsimpBroadcastFinder find = new AsimpBroadcastFinder(port);
            find.StationDetect(AsimpBroadcastFinder.DetectionMode.Frame8F, local, to, myAdapter );
            // GetStationList is read after StationDetect returns, so the detection is taken to
            // have finished here.
            if (find.GetStationList().Length == 0)
            {
                p.Close();
                throw new Exception("Nelze se připojit ke stanici");                
            }

            AsimpStationInfo station = find.GetStationList()[0];
            station.Port = find.GetStationPort(station);
            p.Close();
            SettingsIP(station, find, true);
             
        }

        /// <summary>
        /// Click handler of button1, which the constructor hides. It runs NastavIP on a fixed
        /// station address and port 75.
        /// </summary>
        private void button1_Click_2(object sender, EventArgs e)
        {
            NastavIP(IPAddress.Parse("192.168.35.185"),75);
        }

        /// <summary>
        /// Container for components that get it in InitializeComponent, here the timer and context
        /// menu. Dispose disposes it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem changeIPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testToolStripMenuItem;
        private OptProgressControl.CircularProgressControl circularProgressControl1;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ToolStripMenuItem konfiguraceToolStripMenuItem;
        private System.Windows.Forms.ColumnHeader columnPort;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel3;

        /// <summary>
        /// Disposes the component container when disposing, then lets Form do the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, applies their localized resources, places the panels and wires
        /// every event handler used above, including Load, FormClosing and KeyDown. KeyPreview is
        /// turned on so the form sees Escape. The constructor's changes to visibility depend on
        /// this running first.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EthernetStationBrowseDialog));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.button2 = new System.Windows.Forms.Button();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnPort = new System.Windows.Forms.ColumnHeader();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.changeIPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.konfiguraceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.circularProgressControl1 = new OptProgressControl.CircularProgressControl();
            this.contextMenuStrip1.SuspendLayout();
            this.panelBottom.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 300;
            // 
            // button2
            // 
            resources.ApplyResources(this.button2, "button2");
            this.button2.Image = global::BroadcastFinderUI.Properties.Resources._112_RefreshArrow_Green_32x32_72;
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click_1);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // columnHeader3
            // 
            resources.ApplyResources(this.columnHeader3, "columnHeader3");
            // 
            // listView1
            // 
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnPort});
            this.listView1.ContextMenuStrip = this.contextMenuStrip1;
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.FullRowSelect = true;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView1.HideSelection = false;
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.ShowItemToolTips = true;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDoubleClick);
            this.listView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDown);
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // columnHeader5
            // 
            resources.ApplyResources(this.columnHeader5, "columnHeader5");
            // 
            // columnPort
            // 
            resources.ApplyResources(this.columnPort, "columnPort");
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.changeIPToolStripMenuItem,
            this.testToolStripMenuItem,
            this.konfiguraceToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // changeIPToolStripMenuItem
            // 
            this.changeIPToolStripMenuItem.Name = "changeIPToolStripMenuItem";
            resources.ApplyResources(this.changeIPToolStripMenuItem, "changeIPToolStripMenuItem");
            this.changeIPToolStripMenuItem.Click += new System.EventHandler(this.changeIPToolStripMenuItem_Click);
            // 
            // testToolStripMenuItem
            // 
            this.testToolStripMenuItem.Name = "testToolStripMenuItem";
            resources.ApplyResources(this.testToolStripMenuItem, "testToolStripMenuItem");
            this.testToolStripMenuItem.Click += new System.EventHandler(this.testToolStripMenuItem_Click);
            // 
            // konfiguraceToolStripMenuItem
            // 
            this.konfiguraceToolStripMenuItem.Name = "konfiguraceToolStripMenuItem";
            resources.ApplyResources(this.konfiguraceToolStripMenuItem, "konfiguraceToolStripMenuItem");
            this.konfiguraceToolStripMenuItem.Click += new System.EventHandler(this.konfiguraceToolStripMenuItem_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.button1);
            this.panelBottom.Controls.Add(this.buttonCancel);
            this.panelBottom.Controls.Add(this.buttonOK);
            resources.ApplyResources(this.panelBottom, "panelBottom");
            this.panelBottom.Name = "panelBottom";
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click_2);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.button2);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.circularProgressControl1);
            this.panel2.Controls.Add(this.label2);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // panel3
            // 
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";
            // 
            // circularProgressControl1
            // 
            this.circularProgressControl1.BackColor = System.Drawing.Color.Transparent;
            this.circularProgressControl1.Interval = 60;
            resources.ApplyResources(this.circularProgressControl1, "circularProgressControl1");
            this.circularProgressControl1.Name = "circularProgressControl1";
            this.circularProgressControl1.Rotation = OptProgressControl.CircularProgressControl.Direction.CLOCKWISE;
            this.circularProgressControl1.StartAngle = 270;
            this.circularProgressControl1.TickColor = System.Drawing.Color.FromArgb(58, 58, 58);
            // 
            // EthernetStationBrowseDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panelBottom);
            this.KeyPreview = true;
            this.Name = "EthernetStationBrowseDialog";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.contextMenuStrip1.ResumeLayout(false);
            this.panelBottom.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

    }
}
