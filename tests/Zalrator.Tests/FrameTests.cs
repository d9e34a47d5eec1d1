/*
 * Tests the finder's low-level pieces one at a time: building a framed datagram, accepting or
 * rejecting a received one, parsing a reply into AsimpStationInfo, reading stored values, and
 * formatting a MAC. Reply8F builds the replies that CheckMessage and Parse are given.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Xunit;
using Zalrator.Communication.Asimp;

namespace Zalrator.Tests
{
    /// <summary>The framing, parsing and data rules that the search and the settings rest on.</summary>
    public class FrameTests
    {
        private static bool CheckMessage(byte[] datagram)
        {
            MethodInfo check = typeof(AsimpBroadcastFinder).GetMethod("CheckMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            // CheckMessage is private, so it is called by reflection on a fresh finder, passing
            // the datagram and its full length.
            return (bool)check.Invoke(new AsimpBroadcastFinder(), new object[] { datagram, datagram.Length });
        }

        /// <summary>A search reply in the 0x8F layout, as a datagram: envelope, frame, checksum.</summary>
        private static byte[] Reply8F(byte status, string serial)
        {
            // The Parse test shows which offsets of this 132-byte body become which fields. Bytes
            // 2 to 7 give the MAC, the 7 at offset 8 the HwId, offset 16 the serial, offset 24 the
            // hardware string, and offset 120 the IP, mask and gateway.
            byte[] msg = new byte[132];
            msg[0] = status;
            msg[1] = 1;
            new byte[] { 2, 0, 0x5E, 0, 0, 9 }.CopyTo(msg, 2);
            BitConverter.GetBytes(7u).CopyTo(msg, 8);
            System.Text.Encoding.ASCII.GetBytes(serial.PadRight(8)).CopyTo(msg, 16);
            System.Text.Encoding.ASCII.GetBytes("HW").CopyTo(msg, 24);
            new byte[] { 10, 0, 0, 9, 255, 255, 0, 0, 10, 0, 0, 1 }.CopyTo(msg, 120);
            return AsimpBroadcastFinder.WrapAsimpMessage(0, 0x20, 1, 0xFF, 0x8F, msg);
        }

        [Fact]
        public void WrapAsimpMessage_EndsWithTheNegatedSum()
        {
            byte[] d = AsimpBroadcastFinder.WrapAsimpMessage(0x0102, 0x20, 0, 0xFF, 0x8F, new byte[2]);
            // The expected bytes fix the whole encoding, so any change to the header or the
            // closing bytes fails here.
            Assert.Equal(new byte[] { 2, 1, 0x20, 0, 0xFF, 0x8F, 2, 2, 0, 0, 0x6E, 0xFE }, d);
        }

        [Fact]
        public void CheckMessage_RejectsBadChecksumNonZeroStatusAndShortFrames()
        {
            Assert.True(CheckMessage(Reply8F(0, "S1")));
            byte[] bad = Reply8F(0, "S1");
            // Flipping the lowest bit of the last byte is enough for the frame to be refused.
            bad[bad.Length - 1] ^= 1;
            Assert.False(CheckMessage(bad));
            // A non-zero first body byte is refused, and so is a well-formed frame whose body is
            // only 4 bytes.
            Assert.False(CheckMessage(Reply8F(0xF7, "S1")));
            Assert.False(CheckMessage(AsimpBroadcastFinder.WrapAsimpMessage(0, 0x20, 1, 0xFF, 0x8F, new byte[4])));
        }

        [Fact]
        public void Parse_ShortFrameLeavesTheStationAsItWas()
        {
            AsimpStationInfo info = new AsimpStationInfo();
            // Skip(4) drops the first four datagram bytes before the frame goes to Parse.
            info.Parse(Reply8F(0, "S1").Skip(4).ToArray());
            Assert.Equal(new object[] { "S1", "HW", 7u, true, "10.0.0.9", "255.255.0.0", "10.0.0.1", "02-00-5E-00-00-09" },
                new object[] { info.SerialNumber, info.HwStrg, info.HwId, info.DHCP, info.IpAddress.ToString(), info.IPMask.ToString(), info.IPGateway.ToString(), AsimpBroadcastFinder.MACtoString(info.MAC) });

            byte[] other = Reply8F(0, "S2").Skip(4).ToArray();
            // The wrapped reply is 142 bytes, 10 more than its body as in the wrap test, so after
            // Skip(4) it is 138 and Take(135) cuts 3. Next, index 1 is set to 0x90 and the frame
            // cut to 131, and last comes a single byte. None of these may overwrite the S1 values.
            info.Parse(other.Take(135).ToArray());
            other[1] = 0x90;
            info.Parse(other.Take(131).ToArray());
            info.Parse(new byte[] { 0xFF });
            Assert.Equal("S1", info.SerialNumber);
            Assert.Equal("10.0.0.9", info.IpAddress.ToString());
        }

        [Fact]
        public void GetData_ReadsEachValueInItsByteOrder()
        {
            byte[] d = { 0x34, 0x12, 0xFF, 0xFE, 0x80, 0x51, 0x01, 0x00, 0x41, 0x42, 0 };
            Assert.Equal(0x1234, AsimpBroadcastFinder.GetDataWord(0, d));
            // Word and DWord read the low byte first, so 0x34,0x12 is 0x1234 and bytes 0 to 3 give
            // 0xFEFF1234. Int reads the high byte first, so 0xFF,0xFE is 0xFFFE, which is -2.
            Assert.Equal(-2, AsimpBroadcastFinder.GetDataInt(2, d));
            Assert.Equal(0xFEFF1234u, AsimpBroadcastFinder.GetDataDWord(0, d));
            Assert.Equal(new DateTime(2000, 1, 2), AsimpBroadcastFinder.GetDataDateTime(4, d));
            // The string stops at the zero byte.
            Assert.Equal("AB", AsimpBroadcastFinder.GetString(8, d));
            // Reading past the end must throw Exception itself, since Assert.Throws requires the
            // exact type.
            Assert.Throws<Exception>(() => AsimpBroadcastFinder.GetDataWord(d.Length, d));
        }

        [Fact]
        public void MACtoString_GivesUpperCaseHexPairs()
        {
            // Each byte becomes upper-case two-digit hex joined by dashes, keeping leading zeros
            // as in 0A and 00.
            Assert.Equal("0A-FF-00-1B-C2-3D", AsimpBroadcastFinder.MACtoString(new PhysicalAddress(new byte[] { 0x0A, 0xFF, 0, 0x1B, 0xC2, 0x3D })));
        }
    }
}
