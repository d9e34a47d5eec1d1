using System;
using System.Net;
using System.Net.Sockets;

namespace Zalrator.Communication.Asimp
{
    /// <summary>Outcome of a request sent on a line.</summary>
    public enum AsimpResult
    {
        aresOK = 0,
        aresTimeout = 1,
        aresNAK = 3
    }

    /// <summary>Status byte of a refused request (byte 8 of the reply datagram).</summary>
    public enum AsimpNAK : byte
    {
        UnknownFrame = 0x81,
        Busy = 0x82,
        NoPermissions = 0xF7
    }

    /// <summary>
    /// UDP line to one station: SendPacketSync sends a request's frame and waits for its answer.
    /// </summary>
    public class AsimpUdpLine
    {
        private const int TimeOut = 1000;
        private readonly IPEndPoint remote;
        private Socket sock;

        public AsimpUdpLine(string host, int port)
        {
            remote = new IPEndPoint(IPAddress.Parse(host), port);
        }

        public void Start()
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        public void Stop()
        {
            if (sock != null) sock.Close();
            sock = null;
        }

        /// <summary>
        /// Sends the request and waits up to a second for an answer to the same frame id. No answer
        /// gives aresTimeout; a non-zero status gives aresNAK with that status as the NAK.
        /// </summary>
        public void SendPacketSync(AsimpRequest req)
        {
            byte[] packet = req.GetPacket();
            req.Result = AsimpResult.aresTimeout;
            sock.SendTo(packet, remote);
            byte[] bytes = new byte[2048];
            int tStart = Environment.TickCount;
            while (Environment.TickCount - tStart < TimeOut)
            {
                if (!sock.Poll(50000, SelectMode.SelectRead)) continue;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int read;
                try
                {
                    read = sock.ReceiveFrom(bytes, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                if (read < 10 || !AsimpBroadcastFinder.CheckMessage(bytes, read) || bytes[5] != packet[5]) continue;
                req.Answer = new byte[read - 4 - 2];
                Array.Copy(bytes, 4, req.Answer, 0, req.Answer.Length);
                if (bytes[8] == 0) req.Result = AsimpResult.aresOK;
                else
                {
                    req.Result = AsimpResult.aresNAK;
                    req.NAK = (AsimpNAK)bytes[8];
                }
                return;
            }
        }
    }

    /// <summary>A request frame and, once sent, its result and answer (frame without envelope and checksum).</summary>
    public class AsimpRequest
    {
        private readonly int adr;
        private readonly int frameId;
        private readonly byte[] message;

        protected AsimpRequest(int adr, int frameId, byte[] message)
        {
            this.adr = adr;
            this.frameId = frameId;
            this.message = message;
        }

        public AsimpResult Result { get; set; }
        public AsimpNAK NAK { get; set; }
        public byte[] Answer { get; set; }

        public byte[] GetPacket()
        {
            return AsimpBroadcastFinder.WrapAsimpMessage(0, 0x00, 0, adr, frameId, message);
        }
    }

    /// <summary>Reads the DIP setting (0x80, request 0x10D).</summary>
    public class NgsRequest10D : AsimpRequest
    {
        public NgsRequest10D(int adr) : base(adr, 0x80, new byte[] { 0x0D, 1 })
        {
        }

        /// <summary>The word after the status and the request number.</summary>
        public ushort GetDipValue()
        {
            return AsimpBroadcastFinder.GetDataWord(7, Answer);
        }
    }

    /// <summary>Writes the DIP setting (0x80, request 0x10E).</summary>
    public class NgsRequest10E : AsimpRequest
    {
        public NgsRequest10E(int adr, ushort dip) : base(adr, 0x80, new byte[] { 0x0E, 1, (byte)(dip & 0xff), (byte)(dip >> 8) })
        {
        }
    }

    /// <summary>Restarts the station (frame 0x99).</summary>
    public class ReqAsimp99 : AsimpRequest
    {
        public ReqAsimp99(int adr, int mode) : base(adr, 0x99, new byte[] { (byte)mode, 0 })
        {
        }
    }
}
