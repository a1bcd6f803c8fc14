/*
 * Checks the serial protocol helpers against fixed byte strings: reply checking and request
 * framing in BriretixDMX, Director frame search and its CRC, the device-info layouts and the
 * firmware-file signature. Each test feeds bytes onto the Bench line or into a temp file, runs one
 * call, and compares the exact bytes, values or dialog text that result. Replies must be queued on
 * Bench.Line.Rx before the call that reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Connect;
using Xunit;
using static Director.DirectorConnect;

namespace Director.Tests
{
    /// <summary>
    /// The framing, checksums and parsing that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Turns a string of two-digit hex tokens separated by single spaces into bytes, so test
        /// vectors can be written as they appear on the wire.
        /// </summary>
        static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        /// <summary>
        /// Each failing row differs from the passing last row in one place, so each status is tied
        /// to one part of the reply.
        /// </summary>
        [Theory]
        [InlineData("02 30 00 00 30 03", RESPONSE_STATUS.UNDERFLOW)]
        [InlineData("02 30 00 00 AA DA 03", RESPONSE_STATUS.UNDERFLOW)]
        [InlineData("02 30 05 00 AA DF 03", RESPONSE_STATUS.OVERFLOW)]
        [InlineData("05 30 01 00 AA DB 03", RESPONSE_STATUS.ERROR)]
        [InlineData("02 31 01 00 AA DC 03", RESPONSE_STATUS.ERROR)]
        [InlineData("02 30 01 00 AA 00 03", RESPONSE_STATUS.BAD_INTEGRITY)]
        [InlineData("02 30 01 00 AA DB 03", RESPONSE_STATUS.OK)]
        public void ReceivePacketChecksTheReply(string reply, RESPONSE_STATUS expected)
        {
            BriretixDMX dmx = Bench.Dmx();
            Bench.Line.Rx.Add(Hex(reply));
            // ReceivePacket is non-public, so it is called through reflection. The out slot starts
            // as null, and the 0x30 matches the second byte of the passing reply. The row whose
            // second byte is 0x31 expects ERROR.
            object[] args = { null, (byte)0x30 };
            var rs = typeof(BriretixDMX).GetMethod("ReceivePacket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dmx, args);
            Assert.Equal(expected, rs);
        }

        [Fact]
        public void RequestsCarryTheirLayoutAndChecksum()
        {
            BriretixDMX dmx = Bench.Dmx();
            BriretixDmxDeviceInfo di = new BriretixDmxDeviceInfo();
            // The request written by each call is read back from Bench.Line.Frames.
            dmx.GetDeviceInfoForDMXAddress(1, ref di);
            Assert.Equal(Hex("91 08 3A 30 01 00 00 00 31 03"), Bench.Line.Frames.Last());

            // The second request is built from the di that the first call filled through ref, so
            // the two calls must run in this order.
            dmx.GetDeviceInfoFromBriretixDevice(di, out di);
            Assert.Equal(Hex("91 08 3A 82 06 00 00 1A 2B 3C 4D 5E B4 03"), Bench.Line.Frames.Last());
        }

        [Fact]
        public void DirectorFramesAreFoundAfterNoiseAndABadCrc()
        {
            DirectorConnect dc = Bench.Open();
            dc.ConnectToDongle();
            List<byte> good = Hex("01 FC FB 07 01 0E 04 00 05 06 00 00").ToList();
            // The CRC covers the 11 bytes after the leading 01. It is then appended low byte
            // first, followed by the closing 0x03.
            ushort crc = CRC.CRC.CalculateCrc(ref good, 1, 11);
            good.AddRange(new byte[] { (byte)crc, (byte)(crc >> 8), 0x03 });
            List<byte> bad = good.ToList();
            // Index 8 is the first payload byte (05), so changing it breaks the copy's CRC. The
            // stream is then noise, the broken frame and the good frame, and only the good one may
            // be returned.
            bad[8] = 0x07;
            Bench.Line.Rx.Add(Hex("FF 00 03 55").Concat(bad).Concat(good).ToArray());

            byte cmd;
            List<byte> pkt;
            Assert.True(dc.ReceivePacket(out cmd, out pkt));
            Assert.Equal(0x0E, cmd);
            Assert.Equal(new byte[] { 5, 6, 0, 0 }, pkt);
            // Nothing valid is left after the good frame, so a second read must fail.
            Assert.False(dc.ReceivePacket(out cmd, out pkt));
        }

        [Fact]
        public void CrcIsCcittFalse()
        {
            List<byte> data = System.Text.Encoding.ASCII.GetBytes("x123456789").ToList();
            // Start 1 and count 9 skip the leading x, so the CRC covers "123456789". 0x29B1 is the
            // standard check value for that input.
            Assert.Equal(0x29B1, CRC.CRC.CalculateCrc(ref data, 1, 9));
        }

        [Fact]
        public void DeviceInfoReadsEachLayout()
        {
            byte[] sn = Hex("00 1A 2B 3C 4D 5E");
            byte[] head = Hex("17 01 02 01 10 03 05 01");
            // The first byte selects the layout. Layout 1 puts address and footprint before the
            // serial, layout 2 puts them after it, and layout 129 has only the head and serial.
            var v1 = new BriretixDmxDeviceInfo(new byte[] { 1 }.Concat(head).Concat(Hex("09 00 04")).Concat(sn).Concat(Hex("05 01 01 02 03")).ToArray());
            var v2 = new BriretixDmxDeviceInfo(new byte[] { 2 }.Concat(head).Concat(sn).Concat(Hex("09 00 04 0A 01")).ToArray());
            var loader = new BriretixDmxDeviceInfo(new byte[] { 129 }.Concat(head).Concat(sn).ToArray());

            foreach (var di in new[] { v1, v2, loader })
            {
                // Two-byte fields read low byte first: 17 01 gives 0x117 and 02 01 gives 0x0102.
                Assert.Equal(0x117, di.Model);
                Assert.Equal(0x0102, di.ModelRevision);
                Assert.Equal("3.10", di.LoaderVersionString);
                Assert.Equal("1.05", di.FirmwareVersionString);
                Assert.Equal("001A2B3C4D5E", di.BriretixSN);
            }
            Assert.Equal(new object[] { 9, 4, true, false, true, 1, 3 }, new object[] { v1.DMXAddress, v1.DMXFootprint, v1.InstallerLocked, v1.WriteProtected, v1.isMasterDevice, v1.DeviceInfoObject.Mode, v1.DeviceInfoObject.Features[2] });
            // Layout 2 carries no feature list, so every feature stays -1.
            Assert.Equal(new object[] { 9, 4, true, false, new[] { -1, -1, -1 } }, new object[] { v2.DMXAddress, v2.DMXFootprint, v2.isControllerOnInternalMemory, v2.InBootLoader, v2.DeviceInfoObject.Features });
            Assert.Equal(new object[] { -1, -1, false, true }, new object[] { loader.DMXAddress, loader.DMXFootprint, loader.isMasterDevice, loader.InBootLoader });

            // An unknown layout byte throws. The next line shows that the failed load leaves the
            // earlier layout and boot-loader state in place.
            Assert.Throws<Exception>(() => loader.LoadBytes(new byte[] { 3 }.Concat(head).ToArray()));
            Assert.True(loader.InBootLoader && loader.Layout == 129);
        }

        [Fact]
        public void FirmwareFileSignatureGivesItsFields()
        {
            string path = Path.GetTempFileName();
            // The signature block is found after 40 leading zero bytes. D9 00 and 02 01 give the
            // model and revision, low byte first.
            File.WriteAllBytes(path, new byte[40].Concat(Hex("55 1A D9 00 02 01 00 B0 00 0D 00 00 00 00 00 00")).ToArray());
            BriretixFirmwareFile part = new BriretixFirmwareFile();
            Assert.True(part.ReadFirmwareFile(path));
            Assert.Equal(new object[] { (ushort)0xD9, (ushort)0x0102, true, true, true, 250000, 128, 130 },
                new object[] { part.ModelNumber, part.ModelRevision, part.SupportsSerialUpdates, part.SupportsSerialTx, part.PlatformIsPCH, part.BaudRate, part.PacketSize, part.PacketDelayMs });

            File.WriteAllBytes(path, new byte[40]);
            bool read = true;
            // With no signature, the read returns false and shows exactly one dialog.
            Assert.Equal(new[] { ": Firmwares signature not found" }, Bench.Dialogs(() => read = part.ReadFirmwareFile(path)));
            Assert.False(read);
        }

        [Theory]
        [InlineData(RESPONSE_STATUS.OK, null)]
        [InlineData(RESPONSE_STATUS.NO_ACK, "The device did not acknowlege our request.")]
        [InlineData(RESPONSE_STATUS.TIMEOUT, "Our request timed out.  Are you sure you have the right address?")]
        [InlineData(RESPONSE_STATUS.BAD_INTEGRITY, "There was an error communicating.  Do you have more than one device on this channel?")]
        public void GenericErrorMessageNamesTheStatus(RESPONSE_STATUS rs, string text)
        {
            List<string> shown = Bench.Dialogs(() => BriretixDMX.ShowGenericErrorMessage(rs));
            // OK shows no dialog, and every other status shows exactly one.
            Assert.Equal(text == null ? new string[0] : new[] { ": " + text }, shown);
        }
    }
}
