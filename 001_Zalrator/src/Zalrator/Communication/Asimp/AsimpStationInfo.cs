/*
 * Decodes a station's reply frame into fields that are exposed through read-only properties. Parse
 * picks one of two fixed byte layouts by the frame's second byte. Each layout parser overwrites
 * the MAC, IDs, serial number, strings and IP settings in place, so one instance holds whatever
 * the last accepted frame carried. A frame that is too short for its layout, or that has another
 * type byte, leaves every field as it was. Adapter and DetectionMode are never filled from a frame
 * and must be set by the caller.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Zalrator.Communication.Asimp
{
    public class AsimpStationInfo
    {
        /// <summary>
        /// Dispatches on data[1]: 0x90 selects the layout with the IP address before the strings,
        /// and 0x8F selects the layout with a DHCP flag and IP settings after the strings. Any
        /// other value does nothing.
        /// </summary>
        public void Parse(byte[] data)
        {
            if (data == null || data.Length < 2)
                return;

            if (data[1] == 0x90)
                ParseFrame90(data);
            else if (data[1] == 0x8F)
                ParseFrame8F(data);
        }

        public void ParseFrame90(byte[] data)
        {
            // The length check comes before any field is written, so a frame shorter than 132
            // bytes keeps all previous values.
            if (data == null || data.Length < 132)
                return;

            // This layout carries no DHCP flag, so DHCP is reported as off.
            dhcp = false;

            byte[] ba = new byte[6];
            // Bytes 6 to 11 hold the MAC address in both layouts.
            Array.Copy(data, 6, ba, 0, ba.Length);
            mac = new PhysicalAddress(ba);

            hwId = AsimpBroadcastFinder.GetDataDWord(12, data);
            cfgId = AsimpBroadcastFinder.GetDataDWord(16, data);

            serialNumber = "";
            // Bytes 20 through 27 give eight characters, one per byte, and surrounding blanks are
            // trimmed afterwards.
            for (int i = 20; i <= 27; i++)
                serialNumber += Convert.ToChar(data[i]);
            serialNumber = serialNumber.Trim();

            // The three strings start 32 bytes apart, at offsets 36, 68 and 100.
            hw = AsimpBroadcastFinder.GetString(36, data);
            cfg = AsimpBroadcastFinder.GetString(68, data);
            user = AsimpBroadcastFinder.GetString(100, data);

            ba = new byte[4];
            // The IP address comes from bytes 28 to 31, in the order they appear in the frame.
            Array.Copy(data, 28, ba, 0, ba.Length);
            ip = new IPAddress(ba);

            if (data.Length >= 148)
            {
                ba = new byte[4];
                Array.Copy(data, 140, ba, 0, ba.Length);
                ipmask = new IPAddress(ba);

                ba = new byte[4];
                Array.Copy(data, 144, ba, 0, ba.Length);
                ipgateway = new IPAddress(ba);
            }
            else
            {
                ba = new byte[4];
                // ba is a fresh zero-filled array, so both addresses become 0.0.0.0.
                ipmask = new IPAddress(ba);
                ipgateway = new IPAddress(ba);
            }
        }

        public void ParseFrame8F(byte[] data)
        {
            // 136 bytes reaches the end of the gateway at 132 to 135, which is the last field
            // read.
            if (data == null || data.Length < 136)
                return;

            // Only the lowest bit of byte 5 counts, so for example 0x03 gives true and 0x02 gives
            // false.
            dhcp = (AsimpBroadcastFinder.GetDataByte(5, data) & 1) > 0;

            byte[] ba = new byte[6];
            Array.Copy(data, 6, ba, 0, ba.Length);
            mac = new PhysicalAddress(ba);

            hwId = AsimpBroadcastFinder.GetDataDWord(12, data);
            cfgId = AsimpBroadcastFinder.GetDataDWord(16, data);

            serialNumber = "";
            for (int i = 20; i <= 27; i++)
                serialNumber += Convert.ToChar(data[i]);
            serialNumber = serialNumber.Trim();

            // The fields match the 0x90 layout, but the strings sit at 28, 60 and 92, and the IP,
            // mask and gateway follow them at 124, 128 and 132.
            hw = AsimpBroadcastFinder.GetString(28, data);
            cfg = AsimpBroadcastFinder.GetString(60, data);
            user = AsimpBroadcastFinder.GetString(92, data);

            ba = new byte[4];
            Array.Copy(data, 124, ba, 0, ba.Length);
            ip = new IPAddress(ba);

            ba = new byte[4];
            Array.Copy(data, 128, ba, 0, ba.Length);
            ipmask = new IPAddress(ba);

            Array.Copy(data, 132, ba, 0, ba.Length);
            ipgateway = new IPAddress(ba);
        }

        /// <summary>Contains the ID of IO-part</summary>
        public uint HwId
        {
            get
            {
                return hwId;
            }
        }

        /// <summary>The configuration number of the module</summary>
        public uint CfgId
        {
            get
            {
                return cfgId;
            }
        }

        /// <summary>Rreturns a string describing the hardware</summary>
        public string HwStrg
        {
            get
            {
                return hw;
            }
        }

        /// <summary>Contains a string describing the configuration</summary>
        public string CfgStrg
        {
            get
            {
                return cfg;
            }
        }

        /// <summary>Contains a string with its indivdual description and identification (fully user-defined text)</summary>
        public string UserStrg
        {
            get
            {
                return user;
            }
        }

        /// <summary>Contains the serial number</summary>
        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        /// <summary>Network adapter to which the asimp device is connected</summary>
        public NetworkInterface Adapter
        {
            get
            {
                return adapter;
            }
            // Parsing never sets this, so it stays null until a caller assigns it.
            set
            {
                adapter = value;
            }
        }

        /// <summary>DHCP is active</summary>
        public bool DHCP
        {
            get
            {
                return dhcp;
            }
            // A value set here is overwritten by the next successful ParseFrame8F or ParseFrame90.
            set
            {
                dhcp = value;
            }
        }

        /// <summary>Contains the physical address of network card</summary>
        public PhysicalAddress MAC
        {
            get
            {
                return mac;
            }
        }

        /// <summary>Contains the IP Address</summary>
        public IPAddress IpAddress
        {
            get
            {
                return ip;
            }
        }

        /// <summary>Contains the subnet mask</summary>
        public IPAddress IPMask
        {
            get
            {
                return ipmask;
            }
        }

        /// <summary>Contains the standard gateway</summary>
        public IPAddress IPGateway
        {
            get
            {
                return ipgateway;
            }
        }

        /// <summary>Mode of Detection Hardware</summary>
        public AsimpBroadcastFinder.DetectionMode DetectionMode
        {
            get
            {
                return detectionMode;
            }
            set
            {
                detectionMode = value;
            }
        }

        private uint hwId = 0;
        private uint cfgId = 0;
        private string hw = string.Empty;
        private string cfg = string.Empty;
        private string user = string.Empty;
        private string serialNumber = string.Empty;
        private NetworkInterface adapter = null;
        private bool dhcp = false;
        private PhysicalAddress mac = null;
        private IPAddress ip = null;
        private IPAddress ipmask = null;
        private IPAddress ipgateway = null;
        /// <summary>
        /// Defaults to Frame8Fbroadcast, and parsing never changes it, even for a 0x90 frame.
        /// </summary>
        private AsimpBroadcastFinder.DetectionMode detectionMode = AsimpBroadcastFinder.DetectionMode.Frame8Fbroadcast;
    }
}
