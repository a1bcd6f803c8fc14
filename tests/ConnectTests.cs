/*
 * Exercises the dongle and DMX wrappers against the line that Bench sets up. Each test opens a
 * connection through Bench, drives one operation, then checks the state Bench records for its
 * devices and BooBox. Bench.UseLine replaces the line description mid-test, and Bench.Dialogs
 * collects any message boxes shown. Bench.Info(n) and Bench.Device(n) address the nth device of
 * the default sample line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Connect;
using FeatureUpgrades;
using Xunit;
using static Director.DirectorConnect;

namespace Director.Tests
{
    /// <summary>
    /// The jobs of DirectorConnect and BriretixDMX, on the stand-in line.
    /// </summary>
    public class ConnectTests
    {
        [Fact]
        public void FindsAndOpensTheDongle()
        {
            // Bench.Open hands back an instance that is not yet connected; Connected turns true
            // only after ConnectToDongle succeeds.
            DirectorConnect dc = Bench.Open();
            Assert.False(dc.Connected);
            Assert.True(dc.ConnectToDongle());
            Assert.True(dc.Connected);

            bool gone = false;
            // The handler records whether losing the dongle during Scan is reported through
            // ConnectDisconnected.
            dc.ConnectDisconnected += sender => gone = true;
            // A line holding only a comment has no dongle. For a connected instance, the failing
            // Scan must both raise the event and clear Connected.
            Bench.UseLine("# the dongle was unplugged\n");
            Assert.False(dc.Scan());
            Assert.True(gone && !dc.Connected);

            dc = Bench.Open();
            dc.ConnectToDongle();
            // After an explicit disconnect the same unplugging stays quiet: Scan still returns
            // false, but no dialog is shown and the event does not fire.
            Assert.True(dc.DisconnectFromConnect());
            Assert.False(dc.Connected);
            gone = false;
            dc.ConnectDisconnected += sender => gone = true;
            Bench.UseLine("# the dongle was unplugged\n");
            Assert.Empty(Bench.Dialogs(() => Assert.False(dc.Scan())));
            Assert.False(gone);
        }

        [Fact]
        public void ScanFindsNothingWithoutTheDongleOrTheDriver()
        {
            Bench.UseLine("# no dongle on this PC\n");
            Assert.False(new DirectorConnect().Scan());

            Bench.UseLine(Bench.Sample);
            // With the driver library renamed, Scan fails even though the sample line has a
            // dongle. The finally block puts the file back so later tests can still find it.
            File.Move("FTD2XX.DLL", "FTD2XX.DLL.off");
            try
            {
                Assert.False(new DirectorConnect().Scan());
            }
            finally
            {
                File.Move("FTD2XX.DLL.off", "FTD2XX.DLL");
            }
        }

        [Fact]
        public void ConnectsToTheBooBox()
        {
            DirectorConnect dc = Bench.Open();
            dc.ConnectToDongle();
            // Once the BooBox answers, these two flags show up as RealTimeEnabled and
            // DMX_SlaveMode.
            Assert.True(dc.ConnectToBooBox(true, true));
            Assert.True(dc.BooBoxConnected && dc.RealTimeEnabled && dc.DMX_SlaveMode);

            // A line with only the dongle has no BooBox, so the connect fails and leaves both
            // BooBoxConnected and RealTimeEnabled false.
            dc = Bench.Open("dongle DC000001\n");
            dc.ConnectToDongle();
            Assert.False(dc.ConnectToBooBox(false, true));
            Assert.False(dc.BooBoxConnected || dc.RealTimeEnabled);
        }

        [Fact]
        public void SendsDmxCommandAndAllOff()
        {
            DirectorConnect dc = Bench.Open();
            dc.ConnectToDongle();
            // The single command value lands in the first of device 0's eight levels.
            // SendDMXAllOff then zeroes all eight of them.
            Assert.True(dc.SendDMXCommand(0x80));
            Assert.Equal(new byte[] { 0x80, 0, 0, 0, 0, 0, 0, 0 }, Bench.Device(0).Levels);
            dc.SendDMXAllOff();
            Assert.All(Bench.Device(0).Levels, b => Assert.Equal(0, b));
        }

        [Fact]
        public async Task DetectsTheSelectChainThenTheDelayedDevices()
        {
            BriretixDMX dmx = Bench.Dmx();
            List<string> found = new List<string>();
            // The callback collects serials in the order they are reported, so the expected list
            // also checks that the chained devices come first.
            var resp = await dmx.DetectBriretixDmxDevices(di => found.Add(di.BriretixSN));

            Assert.Equal(RESPONSE_STATUS.OK, resp.Status);
            Assert.Equal(new[] { "001A2B3C4D5E", "001A2B3C4D60", "001A2B3C4D70" }, found);
            // Positions 1 and 2 come from the select chain, while the device found afterwards gets
            // -1; detection leaves that device muted.
            Assert.Equal(new[] { 1, 2, -1 }, resp.Devices.Select(d => d.Position));
            Assert.Equal(new[] { 1, 9, 20 }, resp.Devices.Select(d => d.DMXAddress));
            Assert.True(Bench.Device(2).Muted);

            // Turning off the mute acknowledgement and appending a fourth device at address 30
            // must still give all four devices.
            string late = Bench.Sample.Replace("chain=no", "chain=no muteack=no") + "device model=220 serial=001A2B3C4D80 address=30\n";
            resp = await Bench.Dmx(late).DetectBriretixDmxDevices();
            Assert.Equal(4, resp.Devices.Count);
        }

        [Fact]
        public async Task DetectsTheMasterOnly()
        {
            // Passing true looks for the master only, and Single() asserts that exactly one device
            // came back. A dongle-only line gives TIMEOUT.
            var resp = await Bench.Dmx().DetectBriretixDmxDevices(null, true);
            Assert.Equal(RESPONSE_STATUS.OK, resp.Status);
            Assert.True(resp.Devices.Single().isMasterDevice);

            resp = await Bench.Dmx("dongle DC000001\n").DetectBriretixDmxDevices(null, true);
            Assert.Equal(RESPONSE_STATUS.TIMEOUT, resp.Status);
        }

        [Fact]
        public async Task DetectsNothingOnAnEmptyLine()
        {
            // An empty line yields TIMEOUT with an empty device list rather than a null one.
            var resp = await Bench.Dmx("dongle DC000001\n").DetectBriretixDmxDevices();
            Assert.Equal(RESPONSE_STATUS.TIMEOUT, resp.Status);
            Assert.Empty(resp.Devices);
        }

        [Fact]
        public void ReadsInfoByAddressAndBySerial()
        {
            BriretixDMX dmx = Bench.Dmx();
            BriretixDmxDeviceInfo di = new BriretixDmxDeviceInfo();
            // Address 9 belongs to the second sample device. An address nobody answers, such as
            // 100, gives TIMEOUT.
            Assert.Equal(RESPONSE_STATUS.OK, dmx.GetDeviceInfoForDMXAddress(9, ref di));
            Assert.Equal("001A2B3C4D60", di.BriretixSN);
            Assert.Equal(RESPONSE_STATUS.TIMEOUT, dmx.GetDeviceInfoForDMXAddress(100, ref di));

            // Lookup by serial fills a fresh info through out, whereas lookup by address updates
            // the caller's info through ref.
            Assert.Equal(RESPONSE_STATUS.OK, dmx.GetDeviceInfoFromBriretixDevice(Bench.Info(2), out di));
            Assert.Equal(219, di.Model);
            Assert.Equal("1.00", di.FirmwareVersionString);
        }

        [Fact]
        public async Task IdentifiesADevice()
        {
            BriretixDMX dmx = Bench.Dmx();
            BriretixDmxDeviceInfo di = Bench.Info(1);
            Assert.Equal(RESPONSE_STATUS.OK, await dmx.IdentifyBriretixDevice(di));
            Bench.Line.Devices.RemoveAt(1);
            // With the device removed from the line, the same identify request ends in NO_ACK
            // instead of OK.
            Assert.Equal(RESPONSE_STATUS.NO_ACK, await dmx.IdentifyBriretixDevice(di));
        }

        [Fact]
        public void SetsTheAddressBySerialAndByModel()
        {
            BriretixDMX dmx = Bench.Dmx();
            Assert.Equal(RESPONSE_STATUS.OK, dmx.SetDMXAddressForBriretixDevice(Bench.Info(0), 300));
            Assert.Equal(300, Bench.Device(0).Address);

            // Setting the address by model renumbers the model-218 device, so a lookup at 400 then
            // finds it.
            dmx.SetDMXAddressForModel(218, 400);
            BriretixDmxDeviceInfo di = new BriretixDmxDeviceInfo();
            Assert.Equal(RESPONSE_STATUS.OK, dmx.GetDeviceInfoForDMXAddress(400, ref di));
            Assert.Equal(218, di.Model);
        }

        [Fact]
        public void ReadsTheInputState()
        {
            byte inputs;
            Assert.Equal(RESPONSE_STATUS.OK, Bench.Dmx().GetInputStateFromDMXAddress(20, out inputs));
            Assert.Equal(3, inputs);
        }

        [Fact]
        public void WritesAndReadsBlocks()
        {
            BriretixDMX dmx = Bench.Dmx();
            byte[] block = { 1, 2, 3, 4, 5 };
            // Block 7 written by serial must read back byte for byte into the buffer passed by
            // ref.
            Assert.Equal(RESPONSE_STATUS.OK, dmx.SendBlockToBriretixDevice(Bench.Info(0), 7, ref block));
            byte[] back = null;
            Assert.Equal(RESPONSE_STATUS.OK, dmx.GetBlockFromBriretixDevice(Bench.Info(0), 7, ref back));
            Assert.Equal(block, back);
        }

        [Fact]
        public void UpgradesADmxDeviceWithItsSecurePacket()
        {
            BriretixDMX dmx = Bench.Dmx();
            byte[] pkt = null;
            // The packet read from device 1 decrypts with a default SecurePacket and carries model
            // 218.
            Assert.Equal(RESPONSE_STATUS.OK, dmx.GetSecureUpgradeInfoFromBriretixDevice(Bench.Info(1), ref pkt));
            SecurePacket sp = new SecurePacket();
            Assert.True(sp.LoadEncryptedByteArray(pkt));
            Assert.Equal(218, sp.Info_DeviceModel);

            // With 4 written at offset 57, the device's features become 0, 4, 0. The same packet
            // sent to device 0 is refused with NO_ACK.
            pkt[57] = 4;
            Assert.Equal(RESPONSE_STATUS.OK, dmx.SendSecureUpgradePacketToBriretixDevice(Bench.Info(1), ref pkt));
            Assert.Equal(new byte[] { 0, 4, 0 }, Bench.Device(1).Features);

            Assert.Equal(RESPONSE_STATUS.NO_ACK, dmx.SendSecureUpgradePacketToBriretixDevice(Bench.Info(0), ref pkt));
        }

        [Fact]
        public void UpgradesTheControllerWithItsSecurePacket()
        {
            DirectorConnect dc = Bench.Open();
            dc.ConnectToDongle();
            List<string> said = new List<string>();
            // Every progress detail is recorded, so the last failure message can be checked.
            progressUpdate progress = (percent, detail) => said.Add(detail);
            byte[] pkt = null;
            Assert.True(dc.GetSecureUpgradeInfo(progress, ref pkt));
            SecurePacket sp = new SecurePacket();
            Assert.True(sp.LoadEncryptedByteArray(pkt));
            Assert.Equal(new byte[] { 8, 0, 0 }, new[] { sp.Info_Feature1, sp.Info_Feature2, sp.Info_Feature3 });

            // Offset 56 set to 9 becomes the BooBox's first feature. Changing offset 54 afterwards
            // makes the controller refuse the packet, and the refusal arrives as the last progress
            // detail.
            pkt[56] = 9;
            Assert.True(dc.SendUpgradePacket(progress, ref pkt));
            Assert.Equal(9, Bench.Line.BooBox.Features[0]);

            pkt[54]++;
            Assert.False(dc.SendUpgradePacket(progress, ref pkt));
            Assert.Equal("The controller refused the upgrade.", said.Last());

            // With no BooBox on the line, reading upgrade info fails, and progress reports that
            // nothing answered.
            Bench.Line.BooBox = null;
            Assert.False(dc.GetSecureUpgradeInfo(progress, ref pkt));
            Assert.Equal("No response from the controller.", said.Last());
        }
    }
}
