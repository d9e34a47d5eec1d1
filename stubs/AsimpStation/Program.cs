// Stand-in stations: a plain replacement for the Ethernet stations (embedded I/O controllers) that
// the finder looks for. It is not their firmware: it plays the stations given on its command line,
// one socket per station bound to the station's IP, and answers the frames that the finder and the
// dialog send (search 0x8F/0x90, set IP 0x88/0x97, numbered requests 0x80, restart 0x99). It builds
// its own frames and calls none of the project's code.
//
// Each argument is one station: key=value pairs joined by commas, e.g.
//   name=A,frame=8F,ip=198.51.100.130,mask=255.255.255.0,gw=198.51.100.1,mac=02-00-5E-10-01-30,
//   serial=A0000130,hw=EIO-216,hwid=216,cfg=Basic,cfgid=1,user=Station A,port=75,dip=0x0024,dip2=0
// frame=90 makes an obsolete station (it answers 0x90 and 0x97 only; other requests get a NAK);
// dip2=1 means its DIP switch 2 is on, so a DIP write is refused with NoPermissions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace AsimpStation
{
    class Station
    {
        public string Name;
        public bool Obsolete;
        public byte[] Mac;
        public IPAddress Ip, Mask, Gateway;
        public bool Dhcp;
        public int Port = 75, NewPort = 75;
        public ushort Dip;
        public bool Dip2On;
        public uint HwId, CfgId;
        public string Serial = "", Hw = "", Cfg = "", User = "";
        public List<Socket> Sockets = new List<Socket>();
    }

    static class Program
    {
        const byte NakNoPermissions = 0xF7, NakUnknownFrame = 0x81;

        static readonly List<Station> stations = new List<Station>();
        static readonly Dictionary<int, Socket> broadcast = new Dictionary<int, Socket>();

        static int Main(string[] args)
        {
            foreach (string arg in args)
                stations.Add(ParseStation(arg));
            if (stations.Count == 0)
            {
                Console.Error.WriteLine("usage: AsimpStation.exe name=A,frame=8F,ip=...,mac=... [more stations]");
                return 2;
            }
            foreach (Station st in stations)
                Bind(st);
            Console.WriteLine("ready");

            byte[] buf = new byte[2048];
            while (true)
            {
                List<Socket> read = broadcast.Values.Concat(stations.SelectMany(s => s.Sockets)).ToList();
                Socket.Select(read, null, null, 1000000);
                foreach (Socket sock in read)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n;
                    try { n = sock.ReceiveFrom(buf, ref from); }
                    catch (SocketException) { continue; }
                    if (!ValidFrame(buf, n))
                        continue;
                    byte[] packet = buf.Take(n).ToArray();
                    if (broadcast.ContainsValue(sock))
                    {
                        int port = ((IPEndPoint)sock.LocalEndPoint).Port;
                        foreach (Station st in stations.Where(s => s.Port == port || port == 75).ToList())
                            Handle(st, null, packet, (IPEndPoint)from);
                    }
                    else
                    {
                        Station st = stations.First(s => s.Sockets.Contains(sock));
                        Handle(st, sock, packet, (IPEndPoint)from);
                    }
                }
            }
        }

        static Station ParseStation(string arg)
        {
            Dictionary<string, string> v = arg.Split(',').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p.Length > 1 ? p[1] : "");
            Func<string, string, string> get = (k, d) => v.ContainsKey(k) ? v[k] : d;
            Station st = new Station();
            st.Name = get("name", "?");
            st.Obsolete = get("frame", "8F") == "90";
            st.Ip = IPAddress.Parse(get("ip", "198.51.100.130"));
            st.Mask = IPAddress.Parse(get("mask", "255.255.255.0"));
            st.Gateway = IPAddress.Parse(get("gw", "0.0.0.0"));
            st.Mac = PhysicalAddress.Parse(get("mac", "02-00-00-00-00-01").ToUpperInvariant()).GetAddressBytes();
            st.Dhcp = get("dhcp", "0") == "1";
            st.Port = st.NewPort = int.Parse(get("port", "75"));
            st.Dip = (ushort)ParseNumber(get("dip", "0"));
            st.Dip2On = get("dip2", "0") == "1";
            st.HwId = ParseNumber(get("hwid", "0"));
            st.CfgId = ParseNumber(get("cfgid", "0"));
            st.Serial = get("serial", "");
            st.Hw = get("hw", "");
            st.Cfg = get("cfg", "");
            st.User = get("user", "");
            return st;
        }

        static uint ParseNumber(string s)
        {
            return s.StartsWith("0x") ? uint.Parse(s.Substring(2), NumberStyles.HexNumber) : uint.Parse(s);
        }

        /// <summary>Binds the station's sockets: its system port first (it answers searches from
        /// there), then port 75 when that differs; and a broadcast socket for each port in use.</summary>
        static void Bind(Station st)
        {
            foreach (Socket s in st.Sockets)
                s.Close();
            st.Sockets.Clear();
            try
            {
                st.Sockets.Add(Open(new IPEndPoint(st.Ip, st.Port)));
                if (st.Port != 75)
                    st.Sockets.Add(Open(new IPEndPoint(st.Ip, 75)));
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("station {0}: cannot bind {1}: {2}", st.Name, st.Ip, e.Message);
            }
            foreach (int port in stations.Select(s => s.Port).Concat(new[] { 75 }).Distinct())
                if (!broadcast.ContainsKey(port))
                    broadcast[port] = Open(new IPEndPoint(IPAddress.Broadcast, port));
            Console.WriteLine("station {0}: {1}:{2} mask {3} gateway {4} dhcp {5}", st.Name, st.Ip, st.Port, st.Mask, st.Gateway, st.Dhcp);
        }

        static Socket Open(IPEndPoint ep)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.EnableBroadcast = true;
            s.Bind(ep);
            return s;
        }

        /// <summary>Envelope of 4 bytes, then adr, id, len, len, message, and a checksum that
        /// brings the 16-bit sum of the frame to zero.</summary>
        static bool ValidFrame(byte[] b, int n)
        {
            if (n < 10 || b[6] != n - 10)
                return false;
            int sum = 0;
            for (int i = 4; i < n - 2; i++)
                sum += b[i];
            return ((sum + b[n - 2] + (b[n - 1] << 8)) & 0xFFFF) == 0;
        }

        static byte[] Frame(byte[] request, byte[] message)
        {
            byte[] f = new byte[message.Length + 10];
            f[0] = request[0];
            f[1] = request[1];
            f[2] = request[2];
            f[3] = 1;
            f[4] = request[4];
            f[5] = request[5];
            f[6] = f[7] = (byte)message.Length;
            message.CopyTo(f, 8);
            int sum = 0;
            for (int i = 4; i < f.Length - 2; i++)
                sum -= f[i];
            f[f.Length - 2] = (byte)sum;
            f[f.Length - 1] = (byte)(sum >> 8);
            return f;
        }

        static void Handle(Station st, Socket via, byte[] request, IPEndPoint from)
        {
            byte id = request[5];
            byte[] msg = request.Skip(8).Take(request.Length - 10).ToArray();
            if (st.Sockets.Count == 0)
                return;
            Socket answer = via ?? st.Sockets[0];
            if (id == 0x8F && !st.Obsolete)
                Reply(st.Sockets[0], from, Frame(request, Search8F(st)));
            else if (id == 0x90 && st.Obsolete)
                Reply(st.Sockets[0], from, Frame(request, Search90(st)));
            else if ((id == 0x97 || (id == 0x88 && !st.Obsolete)) && msg.Length >= 21)
            {
                if (!msg.Skip(3).Take(6).SequenceEqual(st.Mac))
                    return;
                Reply(answer, from, Frame(request, Status(0, msg)));
                byte flags = msg[1];
                IPAddress ip = new IPAddress(msg.Skip(9).Take(4).ToArray());
                if (!ip.Equals(IPAddress.Any))
                    st.Ip = ip;
                st.Mask = new IPAddress(msg.Skip(13).Take(4).ToArray());
                st.Gateway = new IPAddress(msg.Skip(17).Take(4).ToArray());
                st.Dhcp = (flags & 32) != 0;
                Bind(st);
            }
            else if (via == null)
                return; // other frames are not taken from a broadcast
            else if (st.Obsolete || (id != 0x80 && id != 0x99) || (id == 0x80 && msg.Length < 2))
                Reply(answer, from, Frame(request, Status(NakUnknownFrame, msg)));
            else if (id == 0x99)
            {
                Reply(answer, from, Frame(request, Status(0, msg)));
                Console.WriteLine("station {0}: restart", st.Name);
                if (st.NewPort != st.Port)
                {
                    st.Port = st.NewPort;
                    Bind(st);
                }
            }
            else
                Reply(answer, from, Frame(request, Numbered(st, msg)));
        }

        /// <summary>0x80: a request number, low byte first, then its data.</summary>
        static byte[] Numbered(Station st, byte[] msg)
        {
            int number = msg[0] | (msg[1] << 8);
            int value = msg.Length >= 4 ? msg[2] | (msg[3] << 8) : -1;
            switch (number)
            {
                case 0x117:
                    return Status(0, msg.Take(2).Concat(Word(st.Port)).ToArray());
                case 0x118:
                    if (value <= 0)
                        break;
                    st.NewPort = value;
                    Console.WriteLine("station {0}: port {1} after restart", st.Name, value);
                    return Status(0, msg);
                case 0x10D:
                    return Status(0, msg.Take(2).Concat(Word(st.Dip)).ToArray());
                case 0x10E:
                    if (value < 0)
                        break;
                    if (st.Dip2On)
                        return Status(NakNoPermissions, msg);
                    st.Dip = (ushort)value;
                    Console.WriteLine("station {0}: DIP {1:X4}", st.Name, st.Dip);
                    return Status(0, msg);
            }
            return Status(NakUnknownFrame, msg);
        }

        static byte[] Status(byte status, byte[] msg)
        {
            return new[] { status }.Concat(msg).ToArray();
        }

        static byte[] Word(int v)
        {
            return new[] { (byte)v, (byte)(v >> 8) };
        }

        static byte[] DWord(uint v)
        {
            return BitConverter.GetBytes(v); // little-endian, as the finder reads it
        }

        static byte[] Text(string s, int size, byte pad)
        {
            byte[] b = Enumerable.Repeat(pad, size).ToArray();
            byte[] t = Encoding.ASCII.GetBytes(s);
            Array.Copy(t, b, Math.Min(t.Length, pad == 0 ? size - 1 : size));
            return b;
        }

        /// <summary>132 bytes: status, flags, MAC, HwId, CfgId, serial, HW, configuration and user
        /// texts, IP, mask, gateway.</summary>
        static byte[] Search8F(Station st)
        {
            return new byte[] { 0, (byte)(st.Dhcp ? 1 : 0) }.Concat(st.Mac).Concat(DWord(st.HwId)).Concat(DWord(st.CfgId))
                .Concat(Text(st.Serial, 8, 32)).Concat(Text(st.Hw, 32, 0)).Concat(Text(st.Cfg, 32, 0)).Concat(Text(st.User, 32, 0))
                .Concat(st.Ip.GetAddressBytes()).Concat(st.Mask.GetAddressBytes()).Concat(st.Gateway.GetAddressBytes()).ToArray();
        }

        /// <summary>144 bytes: status, 0, MAC, HwId, CfgId, serial, IP, 4 unused, the three texts,
        /// 8 unused, mask, gateway.</summary>
        static byte[] Search90(Station st)
        {
            return new byte[] { 0, 0 }.Concat(st.Mac).Concat(DWord(st.HwId)).Concat(DWord(st.CfgId))
                .Concat(Text(st.Serial, 8, 32)).Concat(st.Ip.GetAddressBytes()).Concat(new byte[4])
                .Concat(Text(st.Hw, 32, 0)).Concat(Text(st.Cfg, 32, 0)).Concat(Text(st.User, 32, 0))
                .Concat(new byte[8]).Concat(st.Mask.GetAddressBytes()).Concat(st.Gateway.GetAddressBytes()).ToArray();
        }

        static void Reply(Socket sock, IPEndPoint to, byte[] frame)
        {
            try { sock.SendTo(frame, to); }
            catch (SocketException e) { Console.Error.WriteLine("reply to {0}: {1}", to, e.Message); }
        }
    }
}
