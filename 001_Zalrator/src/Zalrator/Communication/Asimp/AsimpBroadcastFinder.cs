/*
 * Discovers devices on the local networks by UDP broadcast to port 75 and changes a found device's
 * IPv4 settings, framing each request with WrapAsimpMessage and accepting replies through
 * CheckMessage. Find starts a background thread running BroadcastSend, which walks every
 * DetectionMode and every qualifying adapter, collects unique stations into a shared locked list
 * and raises FoundStation per new station and SearchComplete at the end, both on that worker
 * thread. SetEthernetSettings sends one configuration frame, by broadcast or unicast, and maps the
 * first reply to an EthernetSettingsResult. The static GetData helpers read little-endian values
 * out of received frames.
 */
namespace Zalrator.Communication.Asimp {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;

    public class AsimpBroadcastFinder {

        public AsimpBroadcastFinder() {
        }

        /// <summary>
        /// Volatile so a CancelDetect call from another thread is seen by the worker loop; Find
        /// resets it, so a cancel issued before Find has no effect.
        /// </summary>
        private volatile bool cancelDetect = false;

        /// <summary>
        /// Never cleared here, so stations found by an earlier Find stay in it and are not reported
        /// again by later searches; every access is under lock(list).
        /// </summary>
        private List<AsimpStationInfo> list = new List<AsimpStationInfo>();

        public event SearchCompleteEventHandler SearchComplete;
        public event FoundStationEventHandler FoundStation;

        /// <summary>
        /// Returns at once; results arrive only through the FoundStation and SearchComplete events.
        /// </summary>
        public void Find() {
            cancelDetect = false;
            Thread thread = new Thread(BroadcastSend);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Written only by BroadcastSend; SendAsimpWaitIp and SendAsimpWaitIpBroadcast use their
        /// own local sockets with the same name.
        /// </summary>
        private Socket sock;

        private void BroadcastSend() {
            Debug.WriteLine("Broadcast send");
            byte[] sendData = new byte[] { 0, 0 };//default data
            IPAddress local = null;

            IPEndPoint remote = new IPEndPoint(IPAddress.Broadcast, 75);

            // Enum.GetValues returns values in underlying order, so modes run Frame8Fbroadcast,
            // Frame8F, then Frame90obsolete, and each mode scans every adapter again.
            foreach (DetectionMode detectmode in Enum.GetValues(typeof(DetectionMode))) {
                //znajdeme lokální IP (odesílatele)
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;
                    // Only adapters that are up and are Ethernet or Wi-Fi, and whose name lacks
                    // "VirtualBox", are scanned.
                    if ((adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211))
                        continue;
                    if (adapter.Name.Contains("VirtualBox"))
                        continue;

                    local = null;
                    // If the adapter has several IPv4 addresses, the last one listed wins.
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses) {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork) {
                            local = ip.Address;
                        }
                    }
                    // An adapter without an IPv4 address is not searched.
                    if (local == null)
                        continue;
                    Debug.WriteLine("Scanning zalrator device on " + adapter.Name);


                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try {
                        // DontRoute sends without consulting the routing table, keeping the
                        // broadcast on the directly attached network.
                        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                        sock.EnableBroadcast = true;

                        IPEndPoint ep = new IPEndPoint(local, 75);
                        // Binding to the adapter's own address on port 75 ties the socket to that
                        // adapter; a bind failure is a SocketException, caught at the adapter
                        // level below.
                        sock.Bind(ep);

                        // Three rounds per adapter and mode, each a fresh send followed by about
                        // half a second of listening, so one adapter takes roughly 1.5 s per mode.
                        for (int broadcast = 0; broadcast < 3; broadcast++) {

                            switch (detectmode) {
                                case DetectionMode.Frame90obsolete: //obsolete
                                    sendData = WrapAsimpMessage(0, 0x10, 0, 0xFF, 0x90, new byte[2]);
                                    break;
                                case DetectionMode.Frame8F:
                                    sendData = WrapAsimpMessage(0, 0x10, 0, 0xFF, 0x8F, new byte[2]);
                                    break;
                                case DetectionMode.Frame8Fbroadcast:
                                    sendData = WrapAsimpMessage(0, 0x20, 0, 0xFF, 0x8F, new byte[2]);
                                    break;
                            }

                            sock.SendTo(sendData, remote);
                            Debug.WriteLine("Broadcast listening on " + local + " detection mode " + detectmode);

                            EndPoint Sender = new IPEndPoint(IPAddress.Any, 0);

                            DateTime dto = DateTime.Now.AddSeconds(0.5);
                            while (true) {
                                // On cancel this loop exits; the outer for still performs its
                                // remaining sends, but each wait then returns immediately.
                                if (cancelDetect)
                                    break;
                                Thread.Sleep(50);
                                if (sock.Available > 0) {//přišlo nějaké UDP
                                    byte[] receiveBytes = new byte[1024];
                                    int iLen = sock.ReceiveFrom(receiveBytes, ref Sender);//přišla odpověď
                                    // Datagrams whose source is this adapter's own address, such
                                    // as the host's own looped-back broadcast, are skipped.
                                    if (local.Equals(((IPEndPoint)Sender).Address))
                                        continue;
                                    if (CheckMessage(receiveBytes, iLen)) {

                                        Debug.WriteLine("Receive data from " + Sender + " data lenght:" + iLen);

                                        //zkusime zjistit, zda-li jsme ještě tuto stanici nedetekovali
                                        byte[] macBytes = new byte[6];
                                        // MAC is read from bytes 10..15, i.e. the 4-byte envelope
                                        // plus adr, frameId and two length bytes, then the data's
                                        // third to eighth bytes.
                                        Array.Copy(receiveBytes, 10, macBytes, 0, macBytes.Length);
                                        PhysicalAddress MAC = new PhysicalAddress(macBytes);
                                        // Deduplication is per MAC and adapter name, so the same
                                        // device seen through two adapters yields two entries,
                                        // while one seen again in a later mode keeps the mode that
                                        // first found it.
                                        AsimpStationInfo station = GetStationInfoByMAC(MAC, adapter.Name);
                                        if (station == null) {
                                            AsimpStationInfo info = new AsimpStationInfo();
                                            // CheckMessage guarantees iLen >= 22, so frame holds
                                            // at least 18 bytes: the packet without the envelope,
                                            // checksum included.
                                            byte[] frame = new byte[iLen - 4];
                                            Array.Copy(receiveBytes, 4, frame, 0, frame.Length);

                                            try {
                                                info.Parse(frame);
                                                info.DetectionMode = detectmode;
                                                info.Adapter = adapter;
                                                // The station is added before the event fires, so a
                                                // handler may already see it in GetStationList.
                                                lock (list)
                                                    list.Add(info);

                                                Debug.Write("Nalezena stanice:" + info.MAC);
                                                // Raised inside the try, so an exception thrown by a
                                                // FoundStation handler is caught and logged below,
                                                // though the station stays in the list.
                                                OnFoundStation(info);
                                            }
                                            catch (Exception ex) {
                                                Debug.WriteLine("Station not reported: " + ex.Message);
                                            }
                                        }//station
                                    }
                                }
                                if (DateTime.Now > dto) {
                                    break;
                                }
                            }//while
                        }//for
                    }
                    catch (SocketException ex) {
                        // For example port 75 already taken on this address: this adapter is skipped.
                        Debug.WriteLine("Scanning on " + adapter.Name + " failed: " + ex.Message);
                    }
                    finally {
                        // Closed per adapter, so each adapter gets a fresh socket and port 75 is
                        // released before the next bind.
                        sock.Close();
                    }
                    if (cancelDetect)
                        break;
                }
                if (cancelDetect) {
                    Debug.WriteLine("Končíme");
                    break;
                }

            }//foreach
            // Fires on the worker thread whether the search finished or was cancelled.
            OnSearchComplete();
            Debug.WriteLine("Complete");
        }

        public enum DetectionMode {
            Frame8Fbroadcast,
            Frame8F,
            Frame90obsolete
        }


        public enum EthernetSettingsResult {
            OK,
            NotSupported,
            Timeout,
            Error
        }

        /// <summary>
        /// Synchronous: blocks for up to about one second (broadcast) or 2.5 seconds (unicast)
        /// waiting for a reply; station.MAC, IpAddress and, in broadcast mode, Adapter must be set.
        /// </summary>
        public EthernetSettingsResult SetEthernetSettings(AsimpStationInfo station, IPAddress ip, IPAddress mask, IPAddress gateway, bool broadcast) {
            EthernetSettingsResult result = EthernetSettingsResult.OK;
            // 21 data bytes: three fixed leading bytes, 6 MAC bytes, then IPv4 address, mask and
            // gateway, 4 bytes each in network order.
            byte[] data = new byte[21];

            data[0] = 0xFF;

            data[1] = 28;
            data[2] = 0;

            // The target MAC travels in the payload, letting the device recognise the request even
            // when it is broadcast.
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

            // Broadcast mode goes out on the adapter the station was found on and waits for a
            // reply from any other address.
            if (broadcast) {
                data = WrapAsimpMessage(0, 0x20, 0, 0xFF, 0x88, data);
                //odesleme na broadcast
                byte[] b = SendAsimpWaitIpBroadcast(data, station.IpAddress, ip, station.Adapter.Name);
                if (b == null)
                    result = EthernetSettingsResult.Timeout;
                else
                    if (b.Length > 6) {
                    // b has the envelope removed, so b[4] is the first data byte; replies that
                    // passed CheckMessage always have 0 there, so NotSupported and Error arise
                    // only from unverified replies.
                    if (b[4] == 0)
                        result = EthernetSettingsResult.OK;
                    else
                        if (b[4] == 0xF7)
                            result = EthernetSettingsResult.NotSupported;
                        else
                            result = EthernetSettingsResult.Error;
                } else
                    result = EthernetSettingsResult.Error;
            } else {
                // Unicast mode uses type 0x00, address 0x01 and frame 0x97 instead of the
                // broadcast frame 0x88 with address 0xFF.
                data = WrapAsimpMessage(0, 0x00, 0, 0x01, 0x97, data);
                byte[] b = SendAsimpWaitIp(data, station.IpAddress/*old*/, ip/*new*/); //odesleme + naslouchame stare IP cekajici na novou IP
                if (b == null)
                    result = EthernetSettingsResult.Timeout;
                else
                    if (b.Length > 6) {
                    if (b[4] == 0)
                        result = EthernetSettingsResult.OK;
                    else
                        if (b[4] == 0xF7)
                            result = EthernetSettingsResult.NotSupported;
                        else
                            result = EthernetSettingsResult.Error;
                } else
                    result = EthernetSettingsResult.Error;
            }

            return result;
        }



        /// <summary>
        /// Only sets the flag; the worker notices it within about 50 ms and still raises
        /// SearchComplete.
        /// </summary>
        public void CancelDetect() {
            cancelDetect = true;
        }

        /// <summary>
        /// Passes a null new address, so the receive endpoint starts as the target itself.
        /// </summary>
        private byte[] SendAsimpWait(byte[] data, IPAddress ip) {
            return SendAsimpWaitIp(data, ip, null);
        }

        /// <summary>
        /// Sends to oldip port 75 from an ephemeral local port, then returns the first datagram
        /// received within the wait, with its 4-byte envelope removed, or null on timeout.
        /// </summary>
        private byte[] SendAsimpWaitIp(byte[] data, IPAddress oldip, IPAddress ip) {
            byte[] b = null;
            EndPoint Sender;

            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try {
                IPEndPoint remote = new IPEndPoint(oldip, 75);
                sock.SendTo(data, remote);

                // Waits 1.5 s before listening; a reply that arrived meanwhile is still queued and
                // is read on the first poll.
                Thread.Sleep(1500);//delay aby se prepsalo

                // ReceiveFrom overwrites Sender with the actual source, so this initial value only
                // fixes the address family; any datagram on the socket is accepted.
                if (ip != null)
                    Sender = new IPEndPoint(ip, 75);
                else
                    Sender = remote;

                // TickCount subtraction in int arithmetic stays correct across its wraparound;
                // polling every 50 ms gives up after just over 1000 ms.
                int timestart = Environment.TickCount;
                while (true) {
                    Thread.Sleep(50);
                    if (sock.Available > 0) {//přišlo nějaké UDP
                        byte[] receiveBytes = new byte[1024];
                        int iLen = sock.ReceiveFrom(receiveBytes, ref Sender);

                        if (CheckMessage(receiveBytes, iLen)) {
                            b = new byte[iLen - 4];
                            Array.Copy(receiveBytes, 4, b, 0, b.Length);
                        } else {
                            // An unverified reply is still returned; Math.Max keeps a datagram
                            // shorter than 4 bytes from producing a negative length, giving an
                            // empty array instead.
                            b = new byte[Math.Max(iLen - 4, 0)];
                            Array.Copy(receiveBytes, 4, b, 0, b.Length);
                            Debug.Write("Nepotvrzená odpověď!");//taková stanice mmožná existuje
                        }

                        break;
                    }
                    if (Environment.TickCount - timestart > 1000) {
                        Debug.WriteLine("Timeout");
                        break;
                    }
                }
            }
            finally {
                sock.Close();
            }
            return b;
        }

        /// <summary>
        /// Like SendAsimpWaitIp but broadcasts from the adapter named niname, bound to its IPv4
        /// address on port 75, with no delay before listening.
        /// </summary>
        private byte[] SendAsimpWaitIpBroadcast(byte[] data, IPAddress oldip, IPAddress ip, string niname) {
            byte[] b = null;
            IPAddress local = null;
            EndPoint Sender;

            //znajdeme lokální IP (odesílatele)
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                // Matches the adapter name exactly, case included, and takes its last IPv4
                // address; with no match local stays null and the IPEndPoint below cannot be
                // built.
                if (adapter.Name == niname)
                    foreach (UnicastIPAddressInformation ip2 in adapter.GetIPProperties().UnicastAddresses) {
                        if (ip2.Address.AddressFamily == AddressFamily.InterNetwork) {
                            local = ip2.Address;
                        }
                    }
            }


            IPEndPoint remote = new IPEndPoint(IPAddress.Broadcast, 75);

            IPEndPoint ep = new IPEndPoint(local, 75);
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try {
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);//povolime broadcast
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                sock.EnableBroadcast = true;
                sock.Bind(ep);

                sock.SendTo(data, remote);

                if (ip != null)
                    Sender = new IPEndPoint(ip, 75);
                else
                    Sender = remote;

                int timestart = Environment.TickCount;
                while (true) {
                    Thread.Sleep(50);
                    if (sock.Available > 0) {//přišlo nějaké UDP
                        byte[] receiveBytes = new byte[1024];
                        int iLen = sock.ReceiveFrom(receiveBytes, ref Sender);

                        // Skipping the host's own broadcast keeps it from being taken as the
                        // device's reply.
                        if (local.Equals(((IPEndPoint)Sender).Address))
                            continue;

                        if (CheckMessage(receiveBytes, iLen)) {
                            b = new byte[iLen - 4];
                            Array.Copy(receiveBytes, 4, b, 0, b.Length);
                        } else {
                            b = new byte[Math.Max(iLen - 4, 0)];
                            Array.Copy(receiveBytes, 4, b, 0, b.Length);
                            Debug.Write("Nepotvrzená odpověď!");//taková stanice mmožná existuje
                        }
                        break;
                    }
                    if (Environment.TickCount - timestart > 1000) {
                        Debug.WriteLine("Timeout");
                        break;
                    }
                }
            }
            finally {
                sock.Close();
            }
            return b;
        }

        /// <summary>
        /// Accepts a received datagram when it has at least 22 bytes, its 16-bit checksum balances,
        /// and the first data byte is 0.
        /// </summary>
        private bool CheckMessage(byte[] receiveBytes, int iLen)
        {

            if (iLen < 22 || iLen > receiveBytes.Length)
                return false;

            int len = iLen - 2;

            // The trailer is little-endian: the last byte is the high half; adding it to the byte
            // sum from offset 4 must give 0 modulo 65536, matching how WrapAsimpMessage computes
            // it.
            int sum = (receiveBytes[iLen - 1] << 8) + receiveBytes[iLen - 2];

            for (int i = 4; i < len; i++) {
                sum += receiveBytes[i];
            }
            sum = sum & 0xFFFF;
            if (sum != 0) return false;

            if (len >= 20) {
                // Byte 8 is the first data byte after the 4-byte envelope and the adr, frameId and
                // two length bytes; any nonzero value is rejected.
                if (receiveBytes[8] != 0) return false;
            } else return false;

            return true;
        }

        //Přidání asimp obálky
        public static byte[] WrapAsimpMessage(ushort idRelace, byte typKomunikace, byte odpoved, int adr, int frameId, byte[] msg) {
            // Result is msg.Length + 10 bytes: a 4-byte envelope (idRelace little-endian, type,
            // odpoved) then adr, frameId, length twice, msg and a 2-byte checksum.
            byte[] packetData = new byte[msg.Length + 6];
            byte[] fullpacketdata = new byte[packetData.Length + 4];

            packetData[0] = (byte)adr;
            packetData[1] = (byte)frameId;
            // The length is stored in both bytes and only its low 8 bits survive the cast.
            packetData[2] = (byte)msg.Length;
            packetData[3] = (byte)msg.Length;

            for (int i = 0; i < msg.Length; i++)
                packetData[4 + i] = msg[i];


            // sum is the negated byte total, so bytes plus checksum word sum to 0 modulo 65536;
            // e.g. adr 0xFF, frame 0x8F, msg {0,0}: 255+143+2+2 = 402, checksum 0xFE6E stored as
            // 6E FE, and 402 + 0xFE6E = 0x10000.
            short sum = 0;
            for (int i = 0; i < packetData.Length - 2; i++) sum -= packetData[i];

            packetData[4 + msg.Length] = (byte)sum;
            packetData[5 + msg.Length] = (byte)(sum >> 8);


            fullpacketdata[0] = (byte)idRelace;
            fullpacketdata[1] = (byte)(idRelace >> 8);
            fullpacketdata[2] = typKomunikace;
            fullpacketdata[3] = odpoved;
            int newIndex = 4;
            foreach (byte c in packetData) {
                fullpacketdata[newIndex++] = c;
            }

            return fullpacketdata;
        }



        /// <summary>
        /// Throws when index is past the end; indexes are relative to the array given, usually a
        /// frame with the envelope removed.
        /// </summary>
        public static byte GetDataByte(int index, byte[] data) {
            if (index >= data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            return data[index];
        }

        /// <summary>
        /// Overlapping fields reinterpret two bytes as a 16-bit value; b0 is the low byte only on a
        /// little-endian host.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct unionInt {
            [FieldOffset(0)]
            public byte b0;
            [FieldOffset(1)]
            public byte b1;
            [FieldOffset(0)]
            public short i;
            [FieldOffset(0)]
            public ushort ui;
        }


        /// <summary>
        /// Four bytes overlaid with float, uint, int and ushort, used to reassemble 32-bit values
        /// in host byte order.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct MyUnion {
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
        }





        /// <summary>
        /// On a little-endian host reads low byte first: {0x34, 0x12} gives 0x1234.
        /// </summary>
        public static ushort GetDataWord(int index, byte[] data) {
            if ((index + 2) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            unionInt u = new unionInt();
            u.b0 = data[index];
            u.b1 = data[index + 1];
            return u.ui;
        }

        /// <summary>
        /// Bytes are swapped relative to GetDataWord, so the first byte is the high half: {0xFF,
        /// 0xFE} gives 0xFFFE, returned as the signed short -2.
        /// </summary>
        public static int GetDataInt(int index, byte[] data) {
            if ((index + 2) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            unionInt u = new unionInt();
            u.b0 = data[index + 1];
            u.b1 = data[index];
            return u.i;
        }



        /// <summary>
        /// Little-endian on a little-endian host: {0x78, 0x56, 0x34, 0x12} gives 0x12345678.
        /// </summary>
        public static uint GetDataDWord(int index, byte[] data) {
            if ((index + 4) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            MyUnion u = new MyUnion();
            u.b0 = data[index];
            u.b1 = data[index + 1];
            u.b2 = data[index + 2];
            u.b3 = data[index + 3];
            return u.ul;
        }

        public static int GetDataLong(int index, byte[] data) {
            if ((index + 4) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            MyUnion u = new MyUnion();
            u.b0 = data[index];
            u.b1 = data[index + 1];
            u.b2 = data[index + 2];
            u.b3 = data[index + 3];
            return u.l;
        }

        /// <summary>
        /// Reinterprets the four bytes as an IEEE single-precision float without conversion.
        /// </summary>
        public static float GetDataFloat(int index, byte[] data) {
            if ((index + 4) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            MyUnion u = new MyUnion();
            u.b0 = data[index];
            u.b1 = data[index + 1];
            u.b2 = data[index + 2];
            u.b3 = data[index + 3];
            return u.f;
        }

        public static DateTime GetDataDateTime(int index, byte[] data) {
            if ((index + 4) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);
            DateTime dt0 = new DateTime(2000, 01, 01, 0, 0, 0);

            // The value counts whole seconds from the epoch built above; e.g. 90 gives that epoch
            // plus 1 min 30 s, with unspecified DateTimeKind.
            uint secs = GetDataDWord(index, data);
            //datum znamé s přesností na sekundy
            return dt0.AddSeconds(secs);
        }

        /// <summary>
        /// Reads a zero-terminated string up to the first 0 or the end of data; {0x41, 0x42, 0,
        /// 0x43} from index 0 gives "AB".
        /// </summary>
        public static string GetString(int index, byte[] data) {
            if ((index + 1) > data.Length)
                throw new Exception("Pro požadovaný index nejsou data.\nIndex=" + index);

            string s = "";
            for (int i = index; i < data.Length; i++) {
                if (data[i] == 0)
                    break;
                // Each byte becomes the char with the same code, so only values below 0x80 map to
                // ASCII.
                s += Convert.ToChar(data[i]);
            }
            return s;
        }



        public delegate void FoundStationEventHandler(object sender, AsimpStationInfoEventArgs e);
        public delegate void SearchCompleteEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Returns the first station with this MAC on any adapter, or null.
        /// </summary>
        public AsimpStationInfo GetStationInfoByMAC(PhysicalAddress mac) {
            lock (list)
                foreach (AsimpStationInfo info in list) {
                    if (info.MAC.Equals(mac))
                        return info;
                }
            return null;
        }

        /// <summary>
        /// Adapter names are compared case-insensitively through ToUpper; a station whose Adapter
        /// is null would throw here.
        /// </summary>
        public AsimpStationInfo GetStationInfoByMAC(PhysicalAddress mac, string adapter) {
            lock (list)
                foreach (AsimpStationInfo info in list) {
                    if (info.MAC.Equals(mac) && info.Adapter.Name.ToUpper() == adapter.ToUpper())
                        return info;
                }
            return null;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the search thread keeps adding.
        /// </summary>
        public AsimpStationInfo[] GetStationList() {
            lock (list)
                return list.ToArray();
        }

        public void OnSearchComplete() {
            if (SearchComplete != null)
                SearchComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Wraps the station in AsimpStationInfoEventArgs; called on the search thread, so handlers
        /// touching UI must marshal themselves.
        /// </summary>
        public void OnFoundStation(AsimpStationInfo info) {
            if (FoundStation != null)
                FoundStation(this, new AsimpStationInfoEventArgs(info));
        }

        /// <summary>
        /// Formats as upper-case hex pairs joined by dashes, e.g. bytes 0A 1B 2C give "0A-1B-2C";
        /// an empty address gives "".
        /// </summary>
        public static string MACtoString(PhysicalAddress mac) {
            string ret = "";
            byte[] b = mac.GetAddressBytes();
            foreach (byte c in b) {
                ret += String.Format("{0:X02}-", c);
            }
            return ret.TrimEnd('-');
        }
    }

    /// <summary>
    /// Carries the newly found station to FoundStation handlers through the public info field.
    /// </summary>
    public class AsimpStationInfoEventArgs : EventArgs {
        public AsimpStationInfo info = null;
        public AsimpStationInfoEventArgs(AsimpStationInfo info){
            this.info = info;
        }
    }
}
