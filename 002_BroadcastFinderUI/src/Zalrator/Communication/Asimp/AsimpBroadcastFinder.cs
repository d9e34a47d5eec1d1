/*
 * Finds devices on the local networks over UDP and changes their network settings. Find starts a
 * background thread that, for each detection mode and each usable IPv4 adapter, broadcasts a
 * request three times and parses every checksummed reply into an AsimpStationInfo. Each new
 * station goes into a shared, locked list and is reported through FoundStation, and SearchComplete
 * follows at the end, both raised on that worker thread. Requests are built by WrapAsimpMessage,
 * replies are checked by CheckMessage, and fields are read at fixed byte offsets by the GetData
 * helpers. The settings, port and restart calls each send one wrapped request and wait about a
 * second for the first accepted reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Zalrator.Communication.Asimp
{
    /// <summary>
    /// Carries one parsed station to FoundStation handlers; it is the same instance just added to
    /// the finder's list, so changes made through it also show in GetStationList.
    /// </summary>
    public class AsimpStationInfoEventArgs : EventArgs
    {
        public AsimpStationInfo info = null;
        public AsimpStationInfoEventArgs(AsimpStationInfo info)
        {
            this.info = info;
        }
    }

    public class AsimpStationInfo
    {
#region Property
        /// <summary>
        /// The identity fields below are set only by Parse and their properties are read-only, so a
        /// station keeps the values of the frame it was built from.
        /// </summary>
        private uint hwId = 0;
        private uint cfgId = 0;
        private string hw = string.Empty;
        private string cfg = string.Empty;
        private string user = string.Empty;
        private string serialNumber = string.Empty;
        /// <summary>
        /// Adapter and addressing fields are settable: the finder stores the receiving adapter
        /// here, and the settings and port calls read the adapter name and current IP from these
        /// properties.
        /// </summary>
        private NetworkInterface adapter = null;
        private bool dhcp = false;
        private PhysicalAddress mac = null;
        private IPAddress ip = null;
        private IPAddress ipmask = null;
        private IPAddress ipgateway = null;
        /// <summary>
        /// Defaults to 75, the finder's default port; StationDetect overwrites it with the UDP
        /// source port of the reply.
        /// </summary>
        private int port = 75;
        /// <summary>
        /// Stays false until GetStationPort gets an OK reply long enough to hold a port word.
        /// </summary>
        private bool supportChangePort = false;
        /// <summary>
        /// Overwritten with the mode whose request first got an answer from this station on this
        /// adapter.
        /// </summary>
        private AsimpBroadcastFinder.DetectionMode detectionMode = AsimpBroadcastFinder.DetectionMode.Frame8Fbroadcast;

        public UInt32 HwId { get { return hwId; } }
        public UInt32 CfgId { get { return cfgId; } }
        public string HwStrg { get { return hw; } }
        public string CfgStrg { get { return cfg; } }
        public string UserStrg { get { return user; } }
        public string SerialNumber { get { return serialNumber; } }
        public NetworkInterface Adapter { get { return adapter; } set { adapter = value; } }
        public bool DHCP { get { return dhcp; } set { dhcp = value; } }
        public PhysicalAddress MAC { get { return mac; } set { mac = value; } }
        public IPAddress IpAddress { get { return ip; } set { ip = value; } }
        public IPAddress IPMask { get { return ipmask; } set { ipmask = value; } }
        public IPAddress IPGateway { get { return ipgateway; } set { ipgateway = value; } }
        public int Port { get { return port; } set { port = value; } }
        public bool SupportChangePort { get { return supportChangePort; } set { supportChangePort = value; } }

        public AsimpBroadcastFinder.DetectionMode DetectionMode { get { return detectionMode; } set { detectionMode = value; } }
#endregion

        #region Parsing methods        
        /// <summary>
        /// Picks the layout from the frame id at offset 1; data is the reply without its 4-byte
        /// header, so offset 0 is the address byte. Frames with any other id leave every field at
        /// its default. Both parsers index fixed offsets, so a frame too short for its layout
        /// throws, and StationDetect then skips the station.
        /// </summary>
        public void Parse(byte[] data)
        {
            if (data[1] == 0x90) ParseFrame90(data);            
            else if (data[1] == 0x8F) ParseFrame8F(data);            
        }

        /// <summary>
        /// Layout for frame 0x90: MAC at 6, dwords at 12 and 16, serial in 20..27, IP at 28,
        /// zero-terminated strings at 36, 68 and 100, and mask and gateway at 140 and 144 on long
        /// frames. Nothing here reads a DHCP flag, so dhcp is reset to false.
        /// </summary>
        public void ParseFrame90(byte[] data)
        {
            dhcp = false;
            byte[] adrbytes = new byte[6];            
            Array.Copy(data, 6, adrbytes, 0, adrbytes.Length);
            mac = new PhysicalAddress(adrbytes);
            hwId = AsimpBroadcastFinder.GetDataDWord(12,data);
            cfgId = AsimpBroadcastFinder.GetDataDWord(16,data);            
            serialNumber = "";
            // Zero bytes are skipped instead of ending the text, and Trim then removes outer
            // spaces. Example: 'A','B',0,0,' ','1',0,0 gives "AB 1".
            for (int i = 20; i <= 27; ++i) if (data[i] > 0) serialNumber += Convert.ToChar(data[i]);
            serialNumber = serialNumber.Trim();
            // The three strings start 32 bytes apart and each ends at its first zero byte.
            hw = AsimpBroadcastFinder.GetString(36, data);
            cfg = AsimpBroadcastFinder.GetString(68, data);
            user = AsimpBroadcastFinder.GetString(100, data);
            adrbytes = new byte[4];
            Array.Copy(data, 28, adrbytes, 0, adrbytes.Length);
            ip = new IPAddress(adrbytes);            
            if (data.Length > 146)
            {
                adrbytes = new byte[4];
                Array.Copy(data, 140, adrbytes, 0, adrbytes.Length);
                ipmask = new IPAddress(adrbytes);
                adrbytes = new byte[4];
                Array.Copy(data, 144, adrbytes, 0, adrbytes.Length);
                ipgateway = new IPAddress(adrbytes);
            }
            else
            {
                adrbytes = new byte[4];
                ipmask = new IPAddress(adrbytes);
                ipgateway = new IPAddress(adrbytes);
            }

        }

        /// <summary>
        /// Layout for frame 0x8F: MAC, ids and serial sit where frame 0x90 has them, but the
        /// strings move to 28, 60 and 92, and IP, mask and gateway follow at 124, 128 and 132, so
        /// the frame needs at least 136 bytes.
        /// </summary>
        public void ParseFrame8F(byte[] data)
        {
            // Only bit 0 of byte 5 counts: 0x03 gives DHCP on, 0x02 gives off.
            dhcp = (AsimpBroadcastFinder.GetDataByte(5, data) & 0x01) > 0;
            byte[] adrbytes = new byte[6];
            Array.Copy(data, 6, adrbytes, 0, adrbytes.Length);
            mac = new PhysicalAddress(adrbytes);
            hwId = AsimpBroadcastFinder.GetDataDWord(12, data);
            cfgId = AsimpBroadcastFinder.GetDataDWord(16, data);
            serialNumber = "";
            for (int i = 20; i <= 27; ++i) if (data[i] > 0) serialNumber += Convert.ToChar(data[i]);
            serialNumber = serialNumber.Trim();
            hw = AsimpBroadcastFinder.GetString(28, data);
            cfg = AsimpBroadcastFinder.GetString(60, data);
            user = AsimpBroadcastFinder.GetString(92, data);
            adrbytes = new byte[4];
            Array.Copy(data, 124, adrbytes, 0, adrbytes.Length);
            ip = new IPAddress(adrbytes);
            adrbytes = new byte[4];
            Array.Copy(data, 128, adrbytes, 0, adrbytes.Length);
            ipmask = new IPAddress(adrbytes);
            Array.Copy(data, 132, adrbytes, 0, adrbytes.Length);
            ipgateway = new IPAddress(adrbytes);
        }
        #endregion
    }

    /// <summary>
    /// Owns the discovery thread, the list of stations found so far, and the UDP port used both as
    /// the destination port of every request and as the local bind port.
    /// </summary>
    public class AsimpBroadcastFinder
    {
        /// <summary>
        /// Socket of the current StationDetect call; each call replaces it and closes it in its
        /// finally block.
        /// </summary>
        private Socket sock;
        /// <summary>
        /// BroadcastSend tries these in declaration order, since Enum.GetValues returns them sorted
        /// by value, so a station is recorded with the first mode that hears it.
        /// </summary>
        public enum DetectionMode
        {
            Frame8Fbroadcast,
            Frame8F,
            Frame90obsolete
        }

        /// <summary>
        /// OK means the reply's status byte was zero, NotSupported maps the NoPermissions NAK, and
        /// Timeout means no accepted reply within the wait.
        /// </summary>
        public enum EthernetSettingsResult
        {
            OK,
            NotSupported,
            Timeout,
            Error
        }

#region Struct
        /// <summary>
        /// Overlays four bytes on uint, int, float and the low ushort, so writing b0..b3 and then
        /// reading another field reinterprets the same memory in host byte order. On a
        /// little-endian machine bytes 0x78,0x56,0x34,0x12 read as ul 0x12345678.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct MyUnion
        {
            [FieldOffset(0)]
            public byte b0;
            [FieldOffset(1)]
            public byte b1;
            [FieldOffset(2)]
            public byte b2;
            [FieldOffset(3)]
            public byte b3;
            [FieldOffset(0)]
            public float f;
            [FieldOffset(0)]
            public uint ul;
            [FieldOffset(0)]
            public int l;
            [FieldOffset(0)]
            public ushort w;
        };

        /// <summary>
        /// Two-byte overlay for short and ushort; b0 is the low byte on a little-endian machine.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct unionInt
        {
            [FieldOffset(0)]
            public byte b0;
            [FieldOffset(1)]
            public byte b1;
            [FieldOffset(0)]
            public short i;
            [FieldOffset(0)]
            public ushort ui;
        };    
#endregion

        #region Event
        public delegate void SearchCompleteEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised at the end of each search run, also after CancelDetect, from the worker thread,
        /// so UI handlers must marshal to their own thread.
        /// </summary>
        public event SearchCompleteEventHandler SearchComplete;
        public delegate void FoundStationEventHandler(object sender, AsimpStationInfoEventArgs e);
        /// <summary>
        /// Raised from the worker thread for each newly added station, after it is already in the
        /// list.
        /// </summary>
        public event FoundStationEventHandler FoundStation;
        #endregion

        /// <summary>
        /// Shared between the worker thread that adds stations and callers that look them up, so
        /// every access locks it. Find does not clear it, so stations from earlier runs stay and
        /// are not reported again.
        /// </summary>
        private List<AsimpStationInfo> list = new List<AsimpStationInfo>();
        /// <summary>
        /// Volatile so the worker sees CancelDetect's write without a lock; it is polled in the
        /// receive loop, after each adapter and after each mode.
        /// </summary>
        private volatile bool cancelDetect = false;
        /// <summary>
        /// Serves as both the destination port of every request and the local port that the
        /// discovery and broadcast sockets bind to.
        /// </summary>
        private int ipPort = 75; 

        public AsimpBroadcastFinder(int port)
        {
            ipPort = port;
        }

        public int Port { get { return ipPort; } set { ipPort = value;} }

        #region Find
        /// <summary>
        /// Returns at once and runs the search on a background thread, which does not keep the
        /// process alive. Each mode and adapter pair takes about 1.5 s, so two adapters across
        /// three modes take about 9 s unless cancelled.
        /// </summary>
        public void Find()
        {
            cancelDetect = false;
            Thread thrd = new Thread(BroadcastSend);
            thrd.IsBackground = true;
            thrd.Start();
        }

        private void BroadcastSend()
        {
            Debug.WriteLine("Broadcast send");
            IPAddress address = null;
            // Limited broadcast on ipPort; the interface it leaves on is chosen by binding the
            // socket to one adapter's address.
            IPEndPoint iepBroadcast = new IPEndPoint(IPAddress.Broadcast, ipPort);

            foreach (DetectionMode mode in  Enum.GetValues(typeof(DetectionMode)))
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Reset for each adapter so an address from a previous adapter is never
                    // reused.
                    address = null;
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    // Only adapters that are up and are Ethernet or Wi-Fi qualify, and any adapter
                    // whose name contains VirtualBox is skipped.
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;                    
                    if (adapter.Name.Contains("VirtualBox")) continue;
                    // When an adapter has several IPv4 addresses the last one wins, IPv6 addresses
                    // are ignored, and adapters with no IPv4 address are skipped below.
                    foreach (UnicastIPAddressInformation addr in adapter.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork) address = addr.Address;
                    if (address == null) continue;
                    IPEndPoint iepLocal = new IPEndPoint(address, ipPort);
                    StationDetect(mode, iepLocal, iepBroadcast, adapter);
                    // Cancelling stops the adapter loop here and the mode loop below, and
                    // SearchComplete is still raised.
                    if (cancelDetect) break;
                }
                if (cancelDetect)
                {
                    Debug.WriteLine("Končíme");
                    break;
                }
            }
            OnSearchComplete();
            Debug.WriteLine("Complete");
        }

        /// <summary>
        /// Sends the mode's request three times and, after each send, listens for 0.5 s while
        /// polling every 10 ms, so one call lasts about 1.5 s. Replies are deduplicated by MAC and
        /// adapter name, so a station that answers all three requests, or answers again in a later
        /// mode, is added and reported once per adapter.
        /// </summary>
        public void StationDetect(DetectionMode mode, IPEndPoint iepLocal, IPEndPoint iepRemote, NetworkInterface adapter)
        {
            byte[] data2Send = new byte[2];
            // get information
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);        
            try
            {
                // DontRoute sends straight to the bound interface's attached network instead of
                // using the routing table.
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                if (iepRemote.Address == IPAddress.Broadcast) sock.EnableBroadcast = true;
                // Binding to this adapter's IPv4 address decides which interface the broadcast
                // leaves on.
                sock.Bind(iepLocal);
                for (int i = 0; i < 3; ++i)
                {                
                    // Frame90obsolete and Frame8F use type byte 0x10 and Frame8Fbroadcast uses
                    // 0x20. All three address 0xff with a 2-byte zero payload, which gives a
                    // 12-byte datagram.
                    switch (mode)
                    {
                        case DetectionMode.Frame90obsolete:
                            data2Send = WrapAsimpMessage(0, 0x10, 0, 0xff, 0x90, new byte[2]);
                            break;
                        case DetectionMode.Frame8F:
                            data2Send = WrapAsimpMessage(0, 0x10, 0, 0xff, 0x8f, new byte[2]);
                            break;
                        case DetectionMode.Frame8Fbroadcast:
                            data2Send = WrapAsimpMessage(0, 0x20, 0, 0xff, 0x8F, new byte[2]);
                            break;                    
                    }
                    sock.SendTo(data2Send, iepRemote);
                    // Each ReceiveFrom overwrites this with the reply's source.
                    EndPoint epSender = new IPEndPoint(IPAddress.Any, 0);
                    // The 0.5 s window restarts after every send and is measured in wall-clock
                    // time.
                    DateTime dtEnd = DateTime.Now.AddSeconds(0.5);
                    while (true)
                    {
                        if (cancelDetect) break;
                        Thread.Sleep(10);
                        if (sock.Available > 0)
                        {
                            byte[] bytes = new byte[1024];
                            int iLen = sock.ReceiveFrom(bytes, ref epSender);
                            // Skips this host's own broadcast, which comes back to the bound
                            // socket.
                            if (iepLocal.Address.Equals(((IPEndPoint)epSender).Address)) continue;
                            // A reply needs a valid checksum and more than 20 bytes. The MAC is
                            // read at datagram offset 10, which is frame offset 6 after the 4-byte
                            // header, the same offset the parsers use.
                            if (CheckMessage(bytes, iLen) && iLen > 20)
                            {
                                byte[] macbytes = new byte[6];
                                Array.Copy(bytes, 10, macbytes, 0, macbytes.Length);
                                PhysicalAddress pa = new PhysicalAddress(macbytes);                            
                                AsimpStationInfo item = GetStationInfoByMAC(pa, adapter.Name);
                                if (item == null)
                                {
                                    AsimpStationInfo info = new AsimpStationInfo();
                                    // Strips the 4-byte header but keeps the 2 checksum bytes, so
                                    // byte 1 of the frame is the frame id that Parse switches on.
                                    // For example, a 152-byte datagram gives a 148-byte frame.
                                    byte[] frame = new byte[iLen - 4];
                                    Array.Copy(bytes, 4, frame, 0, frame.Length);
                                    // A frame too short for its layout throws inside Parse; the
                                    // catch only logs it, and the station is neither listed nor
                                    // reported.
                                    try
                                    {
                                        info.Parse(frame);
                                        info.DetectionMode = mode;
                                        info.Adapter = adapter;
                                        // This is the reply's source port, which can differ from
                                        // ipPort.
                                        info.Port = ((IPEndPoint)epSender).Port;
                                        lock (list) list.Add(info);
                                        OnFoundStation(info);
                                    }
                                    catch (Exception ex) { Debug.WriteLine("Station not reported: " + ex.Message); }
                                }
                            }
                        }
                        // When the window ends, the next of the three sends starts.
                        if (DateTime.Now > dtEnd) break;
                    }                              
                }
            }
            catch (SocketException ex)
            {
                // e.g. the port is already taken on this address: this adapter is skipped in this mode
                Debug.WriteLine("Detection on " + adapter.Name + " failed: " + ex.Message);
            }
            finally
            {
                sock.Close();
            }
        }
#endregion

        #region Settings IP       

        /// <summary>
        /// Builds a 21-byte payload: 255, a flag byte, 0, then the station's MAC (3..8), the new IP
        /// (9..12), mask (13..16) and gateway (17..20). With broadcast set it goes out as frame
        /// 0x88 to the limited broadcast address from the station's adapter; otherwise it goes as
        /// frame 0x97 to the station's current IP. In both cases the reply's status byte decides
        /// the result.
        /// </summary>
        public EthernetSettingsResult SetEthernetSettings(AsimpStationInfo station, IPAddress ip, IPAddress mask, IPAddress gateway, bool dhcp, bool broadcast)
        {
            EthernetSettingsResult Result = EthernetSettingsResult.OK;
            byte[] data = new byte[21];
            data[0] = 255;
            data[1] = 0;
            // Bit 0 is set only when the requested DHCP state differs from the one the station
            // reported. Keeping static with a non-zero IP gives 0x1C; switching a static station
            // to DHCP gives 0x01|0x20 = 0x21.
            if (station.DHCP != dhcp) data[1] |= 0x1;
            if (dhcp) data[1] |= 32;
            else data[1] |= 28;
            data[2] = 0;
            data[3] = station.MAC.GetAddressBytes()[0];
            data[4] = station.MAC.GetAddressBytes()[1];
            data[5] = station.MAC.GetAddressBytes()[2];
            data[6] = station.MAC.GetAddressBytes()[3];
            data[7] = station.MAC.GetAddressBytes()[4];
            data[8] = station.MAC.GetAddressBytes()[5];
            data[9] = ip.GetAddressBytes()[0];
            data[10] = ip.GetAddressBytes()[1];
            data[11] = ip.GetAddressBytes()[2];
            data[12] = ip.GetAddressBytes()[3];
            data[13] = mask.GetAddressBytes()[0];
            data[14] = mask.GetAddressBytes()[1];
            data[15] = mask.GetAddressBytes()[2];
            data[16] = mask.GetAddressBytes()[3];
            data[17] = gateway.GetAddressBytes()[0];
            data[18] = gateway.GetAddressBytes()[1];
            data[19] = gateway.GetAddressBytes()[2];
            data[20] = gateway.GetAddressBytes()[3];
            if (data[9] == 0 && data[10] == 0 && data[11] == 0 && data[12] == 0) data[1] &= 0xfb; // discovery IP                        
            if (broadcast)
            {
                data = WrapAsimpMessage(0, 0x20, 0, 0xff, 0x88, data);                
                // SendAsimpWaitIpBroadcast picks its source address through station.Adapter.Name,
                // and its result still ends with the two checksum bytes.
                byte[] received = SendAsimpWaitIpBroadcast(data, station.IpAddress, ip, station.Adapter.Name);
                if (received == null) Result = EthernetSettingsResult.Timeout;
                else
                {
                    // received starts at the frame's address byte, so index 4 is the first payload
                    // byte, read here as a status where 0 means OK.
                    if (received.Length > 6)
                    {
                        if (received[4] == 0) Result = EthernetSettingsResult.OK;
                        else if (received[4] == (byte)AsimpNAK.NoPermissions) Result = EthernetSettingsResult.NotSupported;
                        else Result = EthernetSettingsResult.Error;
                    }
                    else Result = EthernetSettingsResult.Error;
                }
            }
            else
            {
                // Unicast path: type 0, address 0x01 and frame 0x97, sent to the station's current
                // IP.
                data = WrapAsimpMessage(0x0, 0x0, 0, 0x01, 0x97, data);
                byte[] received = SendAsimpWaitIp(data, station.IpAddress, ip);
                if (received == null) Result = EthernetSettingsResult.Timeout;
                else
                {
                    if (received.Length > 6)
                    {
                        if (received[4] == 0) Result = EthernetSettingsResult.OK;
                        else if (received[4] == (byte)AsimpNAK.NoPermissions) Result = EthernetSettingsResult.NotSupported;
                        else Result = EthernetSettingsResult.Error;
                    }
                    else Result = EthernetSettingsResult.Error;
                }
            }
            return Result;
        }
        #endregion

#region Network communication

        /// <summary>
        /// Only sets the flag. The worker notices it at its next poll, runs through its remaining
        /// sends without listening, stops the loops and still raises SearchComplete.
        /// </summary>
        public void CancelDetect()
        {
            cancelDetect = true;            
        }
        
        private byte[] SendAsimpWait(byte[] data, IPAddress ip)
        {
            return SendAsimpWaitIp(data,ip,null);
        }

        /// <summary>
        /// Sends once from an unbound socket, whose local port the system assigns, to oldip on
        /// ipPort. It then waits up to 1000 ms, polling every 5 ms, for the first datagram of at
        /// least 4 bytes from any sender. ReceiveFrom overwrites epRemote, so ip does not filter
        /// replies. Returns the reply without its header, or null on timeout.
        /// </summary>
        private byte[] SendAsimpWaitIp(byte[] data, IPAddress oldip, IPAddress ip)
        {
            byte[] received = null;
            int TimeOut = 1000;
            EndPoint epRemote;
            Socket sockW = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                IPEndPoint iepOld = new IPEndPoint(oldip, ipPort);
                if (ip != null) epRemote = new IPEndPoint(ip, ipPort);
                else epRemote = iepOld;            
                sockW.SendTo(data, iepOld);
                // The TickCount difference stays correct across its wraparound because int
                // subtraction wraps in unchecked code.
                int tStart = Environment.TickCount;
                while (true)
                {
                    Thread.Sleep(5);
                    if (sockW.Available > 0)
                    {
                        byte[] bytes = new byte[2048];
                        int read;
                        try
                        {
                            read = sockW.ReceiveFrom(bytes, ref epRemote);                        
                        }
                        catch
                        {
                            // Any receive error is ignored and polling goes on.
                            continue;
                        }
                        if (read < 4) continue;
                        Debug.WriteLine("Receive " + epRemote);
                        for (int i = 0; i < read; ++i) Debug.Write(bytes[i].ToString("X2") + ",");
                        if (CheckMessage(bytes, read))
                        {
                            // With a valid checksum both the header and the checksum are dropped,
                            // so a 14-byte reply yields 8 bytes.
                            received = new byte[read - 4 - 2];  // response is 4 bytes + request
                            Array.Copy(bytes, 4, received, 0, received.Length);
                        }
                        else
                        {
                            // Without a valid checksum only the header is dropped, and the reply
                            // is still returned, with its last two bytes kept.
                            received = new byte[read - 4];  // response is 4 bytes + request
                            Array.Copy(bytes, 4, received, 0, received.Length);
                            Debug.Write("Nepotvrzená odpověď!");
                        }
                        break;
                    }
                    else
                    {
                        if (Environment.TickCount - tStart > TimeOut)
                        {
                            Debug.WriteLine("Timeout");
                            break;
                        }
                    }
                }
            }
            finally
            {
                sockW.Close();
            }
            return received;
        }

        /// <summary>
        /// Takes the last IPv4 address of the adapter with exactly this name as the source. If none
        /// matches, sourceIp stays null and building the local endpoint throws
        /// ArgumentNullException. It binds there on ipPort, broadcasts once, and then waits about
        /// 1000 ms, polling every 50 ms, for a datagram of at least 8 bytes that did not come from
        /// this host.
        /// </summary>
        private byte[] SendAsimpWaitIpBroadcast(byte[] data, IPAddress oldip, IPAddress ip, string niname)
        {
            byte[] received = null;
            IPAddress sourceIp = null;
            int TimeOut = 1000;            
            EndPoint epRemote;
            IPEndPoint iepBroadcast = new IPEndPoint(IPAddress.Broadcast, ipPort);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.Name == niname)
                {
                    foreach (UnicastIPAddressInformation addr in adapter.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork) sourceIp = addr.Address;
                }
            }
            IPEndPoint iepLocal = new IPEndPoint(sourceIp,ipPort);
            Socket sockW = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                sockW.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                sockW.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                sockW.EnableBroadcast = true;
                sockW.Bind(iepLocal);
                sockW.SendTo(data, iepBroadcast);
                if (ip != null) epRemote = new IPEndPoint(ip, ipPort);
                else epRemote = iepBroadcast;            
                int tStart = Environment.TickCount;
                while (true)
                {
                    Thread.Sleep(50);
                    if (sockW.Available > 0)
                    {
                        byte[] bytes = new byte[1024];
                        int read = sockW.ReceiveFrom(bytes, ref epRemote);                    
                        // This host's own broadcast echo is recognised by its source address and
                        // skipped.
                        if (sourceIp.Equals(((IPEndPoint)epRemote).Address)) continue;
                        if (read < 8) continue;
                        if (CheckMessage(bytes, read))
                        {
                            // Both branches drop only the 4-byte header, so the two checksum bytes
                            // stay at the end. A checksum failure is only logged and the reply is
                            // still returned.
                            received = new byte[read - 4];  // response is 4 bytes + request
                            Array.Copy(bytes, 4, received, 0, received.Length);
                        }
                        else
                        {
                            received = new byte[read - 4];  // response is 4 bytes + request
                            Array.Copy(bytes, 4, received, 0, received.Length);
                            Debug.Write("Nepotvrzená odpověď!");
                        }
                        break;
                    }
                    else
                    {
                        if (Environment.TickCount - tStart > TimeOut)
                        {
                            Debug.WriteLine("Timeout");
                            break;
                        }
                    }
                }
            }
            finally
            {
                sockW.Close();
            }
            return received;
        }

        /// <summary>
        /// Adds every byte from offset 4 up to the last two to the little-endian 16-bit value in
        /// those last two bytes, and a correct frame totals 0 modulo 65536. Example: 00 00 20 00 FF
        /// 8F 02 02 00 00 6E FE gives 0xFE6E + 0x192 = 0x10000, which masks to 0, so the result is
        /// true. A null array, a length under 6 or a length past the buffer gives false.
        /// </summary>
        internal static bool CheckMessage(byte[] receiveBytes, int iLen)
        {
            if (receiveBytes == null || iLen < 6 || iLen > receiveBytes.Length) return false;
            int index = iLen - 2;
            int checksum = (receiveBytes[iLen - 1] << 8) + receiveBytes[iLen - 2];
            for (int q = 4; q < index; ++q) checksum += receiveBytes[q];
            checksum &= 0xffff;
            if (checksum != 0) return false;
            return true;
        }

        /// <summary>
        /// Builds a 4-byte header (idRelace low byte first, typKomunikace, odpoved) and then the
        /// frame: adr, frameId, msg.Length modulo 256 twice, the payload, and a 16-bit checksum
        /// stored low byte first. The checksum makes the frame bytes sum to zero in CheckMessage.
        /// </summary>
        public static byte[] WrapAsimpMessage(ushort idRelace, byte typKomunikace, byte odpoved, int adr, int frameId, byte[] msg)
        {
            byte[] packetData = new byte[msg.Length + 6];            
            byte[] fullPacketData = new byte[packetData.Length + 4];
            packetData[0] = (byte)adr;
            packetData[1] = (byte)frameId;
            packetData[2] = (byte)msg.Length;
            packetData[3] = (byte)msg.Length;            
            for (int j = 0; j < msg.Length; ++j) packetData[4 + j] = msg[j];
            Int16 checksum = 0;
            // The Int16 subtraction wraps in unchecked code. Example: FF 8F 02 02 00 00 sums to
            // 402 (0x192), so the checksum is 0xFE6E and is stored as 6E FE.
            for (int k = 0; k < packetData.Length - 2; k++) checksum -= packetData[k];           
            packetData[4 + msg.Length] = (byte)checksum;
            packetData[5 + msg.Length] = (byte)(checksum >> 8);
            fullPacketData[0] = (byte)idRelace;
            fullPacketData[1] = (byte)(idRelace >> 8);
            fullPacketData[2] = typKomunikace;
            fullPacketData[3] = odpoved;
            int pos = 4;
            foreach (byte item in packetData) fullPacketData[pos++] = item;
            return fullPacketData;
        }
#endregion

#region Data read
        /// <summary>
        /// Each GetData helper throws a plain Exception that names the index when the value would
        /// run past the end of data.
        /// </summary>
        public static byte GetDataByte(int index, byte[] data)
        {
            if (index >= data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            return data[index];
        }

        /// <summary>
        /// Reads two bytes in host order with data[index] as b0; on a little-endian machine 01 02
        /// gives 0x0201 = 513.
        /// </summary>
        public static UInt16 GetDataWord(int index, byte[] data)
        {
            if ((index + 2) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            unionInt v = new unionInt();
            v.b0 = data[index];
            v.b1 = data[index + 1];
            return v.ui;
        }

        /// <summary>
        /// Swaps the bytes so that data[index] is the high byte. On a little-endian machine 01 02
        /// gives 258, and FF FE gives the signed short -2.
        /// </summary>
        public static int GetDataInt(int index, byte[] data)
        {
            if ((index + 2) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            unionInt v = new unionInt();
            v.b0 = data[index + 1];
            v.b1 = data[index];
            return v.i;
        }

        /// <summary>
        /// Same byte order as GetDataWord but over four bytes: 10 00 00 00 reads as 16 on a
        /// little-endian machine.
        /// </summary>
        public static UInt32 GetDataDWord(int index, byte[] data)
        {
            if ((index + 4) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            MyUnion v = new MyUnion();
            v.b0 = data[index];
            v.b1 = data[index + 1];
            v.b2 = data[index + 2];
            v.b3 = data[index + 3];
            return v.ul;
        }

        /// <summary>
        /// Signed version of GetDataDWord: FF FF FF FF gives -1.
        /// </summary>
        public static int GetDataLong(int index, byte[] data)
        {
            if ((index + 4) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            MyUnion v = new MyUnion();
            v.b0 = data[index];
            v.b1 = data[index + 1];
            v.b2 = data[index + 2];
            v.b3 = data[index + 3];
            return v.l;
        }

        /// <summary>
        /// Reinterprets the four bytes as an IEEE float; 00 00 80 3F gives 1.0 on a little-endian
        /// machine.
        /// </summary>
        public static float GetDataFloat(int index, byte[] data)
        {
            if ((index + 4) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            MyUnion v = new MyUnion();
            v.b0 = data[index];
            v.b1 = data[index + 1];
            v.b2 = data[index + 2];
            v.b3 = data[index + 3];
            return v.f;
        }

        /// <summary>
        /// Adds the unsigned seconds count to the fixed base DateTime, so a value of 90 lands 1
        /// minute 30 seconds after it; Kind stays Unspecified.
        /// </summary>
        public static DateTime GetDataDateTime(int index, byte[] data)
        {
            if ((index + 4) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            DateTime date = new DateTime(2000, 1, 1, 0, 0, 0);
            UInt32 secs = GetDataDWord(index, data);
            return date.AddSeconds(secs);
        }

        /// <summary>
        /// Maps each byte to the char with the same code, up to the first zero or the end of the
        /// array. A zero at index gives an empty string, and index equal to data.Length throws.
        /// </summary>
        public static string GetString(int index, byte[] data)
        {
            if ((index + 1) > data.Length) throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            string str = "";
            for (int i = index; i < data.Length; i++)
            {
                if (data[i] == 0x00) break;
                str += Convert.ToChar(data[i]);
            }
            return str;
        }
#endregion

        /// <summary>
        /// Matches on MAC alone and returns the first match, even if the same station was found on
        /// several adapters.
        /// </summary>
        public AsimpStationInfo GetStationInfoByMAC(PhysicalAddress mac)
        {
            lock (list) foreach (AsimpStationInfo info in list) if (info.MAC.Equals(mac)) return info;
            return null;
        }

        /// <summary>
        /// Compares adapter names case-insensitively through ToUpper. StationDetect uses this
        /// overload, so a station seen on two adapters produces two entries.
        /// </summary>
        public AsimpStationInfo GetStationInfoByMAC(PhysicalAddress mac, string adapter)
        {
            lock (list) foreach (AsimpStationInfo info in list) if (info.MAC.Equals(mac) && info.Adapter.Name.ToUpper() == adapter.ToUpper()) return info;
            return null;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while discovery keeps
        /// adding.
        /// </summary>
        public AsimpStationInfo[] GetStationList()
        {
            lock (list) return list.ToArray();
        }

        /// <summary>
        /// Runs on the caller's thread; during discovery that is the worker thread.
        /// </summary>
        public void OnSearchComplete()
        {
            if (SearchComplete != null) SearchComplete(this, EventArgs.Empty);
        }

        public void OnFoundStation(AsimpStationInfo info)
        {
            if (FoundStation != null) FoundStation(this, new AsimpStationInfoEventArgs(info));
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, joined by dashes: bytes 00 1A 2B give
        /// "00-1A-2B", and an empty address gives an empty string.
        /// </summary>
        public static string MACtoString(PhysicalAddress mac)
        {
            string str = "";
            foreach (byte b in mac.GetAddressBytes()) str += string.Format("{0:X02}-", b);
            return str.TrimEnd('-');
        }

        #region DIP switch

        /// <summary>
        /// Sends the same 21-byte layout as SetEthernetSettings, but with flag byte 0x1C and the
        /// station's own IP, mask and gateway, as frame 0x88 with type 0x10 and address 0x01 to its
        /// current IP. It depends on parsing having set IPMask and IPGateway, and the result comes
        /// from the first reply's status byte.
        /// </summary>
        public EthernetSettingsResult ReadDipSwitch(AsimpStationInfo info)
        {
            EthernetSettingsResult Result = EthernetSettingsResult.OK;
            byte[] data = new byte[21];
            data[0] = 255;
            data[1] = 0x1C;
            data[2] = 0;
            data[3] = info.MAC.GetAddressBytes()[0];
            data[4] = info.MAC.GetAddressBytes()[1];
            data[5] = info.MAC.GetAddressBytes()[2];
            data[6] = info.MAC.GetAddressBytes()[3];
            data[7] = info.MAC.GetAddressBytes()[4];
            data[8] = info.MAC.GetAddressBytes()[5];
            data[9] = info.IpAddress.GetAddressBytes()[0];
            data[10] = info.IpAddress.GetAddressBytes()[1];
            data[11] = info.IpAddress.GetAddressBytes()[2];
            data[12] = info.IpAddress.GetAddressBytes()[3];
            data[13] = info.IPMask.GetAddressBytes()[0];
            data[14] = info.IPMask.GetAddressBytes()[1];
            data[15] = info.IPMask.GetAddressBytes()[2];
            data[16] = info.IPMask.GetAddressBytes()[3];
            data[17] = info.IPGateway.GetAddressBytes()[0];
            data[18] = info.IPGateway.GetAddressBytes()[1];
            data[19] = info.IPGateway.GetAddressBytes()[2];
            data[20] = info.IPGateway.GetAddressBytes()[3];
            data = WrapAsimpMessage(0, 0x10, 0, 0x01, 0x88, data);
            byte[] received = SendAsimpWaitIp(data, info.IpAddress, info.IpAddress);    // set IP address packet
            if (received == null) Result = EthernetSettingsResult.Timeout;
            else
            {
                if (received.Length > 6)
                {
                    if (received[4] == 0) Result = EthernetSettingsResult.OK;
                    else if (received[4] == (byte)AsimpNAK.NoPermissions) Result = EthernetSettingsResult.NotSupported;
                    else Result = EthernetSettingsResult.Error;
                }
                else Result = EthernetSettingsResult.Error;
            }
            return Result;
        }
        /// <summary>
        /// Reads the status the same way as the inline checks above, but accepts replies of 5 bytes
        /// or more rather than more than 6.
        /// </summary>
        internal EthernetSettingsResult DSAsimpCheck(byte[] answer)
        {
            if (answer == null) return EthernetSettingsResult.Timeout;
            else if (answer.Length < 5) return EthernetSettingsResult.Error;
            else if (answer[4] > 0)
            {
                if (answer[4] == (byte)AsimpNAK.NoPermissions) return EthernetSettingsResult.NotSupported; else return EthernetSettingsResult.Error;
            }
            else return EthernetSettingsResult.OK;
        }
        /// <summary>
        /// Sends payload 17 01 as frame 0x80 to the station's IP and, on an OK status, reads the
        /// port word at reply offset 7, with header and checksum already removed. Returns 75 when
        /// there is no reply, the status is non-zero or the reply is under 9 bytes.
        /// SupportChangePort becomes true only when the word was read.
        /// </summary>
        public int GetStationPort(AsimpStationInfo info)
        {
            int port = 75;
            byte[] data = new byte[2];
            data[0] = 0x17;
            data[1] = 1;
            data = WrapAsimpMessage(0, 0x00, 0, 1, 0x80, data);
            byte[] received = SendAsimpWaitIp(data, info.IpAddress,IPAddress.Any);
            info.SupportChangePort = false;
            if (DSAsimpCheck(received) == EthernetSettingsResult.OK)
            {
                try
                {
                    port = GetDataWord(7, received);
                    info.SupportChangePort = true;
                }
                catch (Exception)
                {                    
                }
            }
            return port;
        }

        /// <summary>
        /// Sends payload 18 01 and then the port, low byte first. Only the low 16 bits are sent, so
        /// 1234 (0x04D2) goes out as D2 04.
        /// </summary>
        public void SetStationPort(AsimpStationInfo info, int port)
        {
            byte[] data = new byte[4];
            data[0] = 0x18;
            data[1] = 1;
            data[2] = (byte)(port&0xff);
            data[3] = (byte)((port&0xff00) >> 8);
            data = WrapAsimpMessage(0, 0x00, 0, 1, 0x80, data);
            byte[] received = SendAsimpWaitIp(data, info.IpAddress, IPAddress.Any);
            if (DSAsimpCheck(received) == EthernetSettingsResult.OK)
            {                
            }
        }

        /// <summary>
        /// Sends payload 01 00 as frame 0x99 to the station's current IP and waits up to a second
        /// for a reply.
        /// </summary>
        public int RestartStartion(AsimpStationInfo info)
        {
            byte[] data = new byte[2];
            data[0] = 0x1;
            data = WrapAsimpMessage(0, 0x00, 0, 1, 0x99, data);
            byte[] received = SendAsimpWaitIp(data, info.IpAddress, IPAddress.Any);
            int error = 0;
            if (DSAsimpCheck(received) == EthernetSettingsResult.OK)
            {
            }
            return error;
        }
#endregion
    }
}
