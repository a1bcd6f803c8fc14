/*
 * Runs bootloader firmware updates against the Bench line. FirmwareFile writes a 200-byte image
 * followed by a 16-byte signature. Update runs the async update inside Bench.Loop while
 * Bench.Dialogs answers dialogs, and a per-form callback presses OK by default or Cancel. Results
 * are read from each device's Flash and InLoader and from the frames recorded on the line.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Connect;
using Xunit;
using static Director.DirectorConnect;

namespace Director.Tests
{
    /// <summary>
    /// Bootloader firmware updates on the stand-in line, with the user pressing OK or Cancel.
    /// </summary>
    public class FirmwareTests
    {
        /// <summary>
        /// 200 bytes of firmware, then the signature: model, revision, loader flags (cap1) and
        /// serial settings (cap2).
        /// </summary>
        static string FirmwareFile(int model, int revision, byte cap1, byte cap2, out byte[] bytes)
        {
            // Byte i is i*7+1 truncated to a byte, so the image is not uniform. Model and revision
            // are stored low byte first, with cap1 at signature offset 7 and cap2 at offset 9.
            bytes = Enumerable.Range(0, 200).Select(i => (byte)(i * 7 + 1))
                .Concat(new byte[] { 0x55, 0x1A, (byte)model, (byte)(model >> 8), (byte)revision, (byte)(revision >> 8), 0, cap1, 0, cap2, 0, 0, 0, 0, 0, 0 }).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static void PressOK(Form f)
        {
            // OK is clicked only once the progress form enables it; other forms are ignored.
            frmProgress p = f as frmProgress;
            if (p != null && p.btnOK.Enabled)
                p.btnOK.PerformClick();
        }

        static bool Update(BriretixDMX dmx, string file, BriretixDmxDeviceInfo di, out System.Collections.Generic.List<string> shown, System.Action<Form> user = null)
        {
            bool ok = true;
            // ok starts true and is overwritten by the update's result; dialogs are answered OK.
            shown = Bench.Dialogs(() => Bench.Loop(async () => ok = await dmx.BootloaderV3Update(file, di)), DialogResult.OK, user ?? PressOK);
            return ok;
        }

        [Fact]
        public void TimedUpdateLeavesTheFileAtItsAddresses()
        {
            BriretixDMX dmx = Bench.Dmx();
            byte[] bytes;
            string file = FirmwareFile(218, 0x0101, 0x10, 0x00, out bytes);
            // With null info, the model-218 file reaches device 1 only. That device's flash is the
            // whole file plus 8 zero bytes, and byte 3 of the last frame is zero.
            Assert.True(Update(dmx, file, null, out _));

            Assert.True(Bench.Device(1).InLoader);
            Assert.Equal(bytes.Concat(new byte[8]), Bench.Device(1).Flash);
            Assert.Empty(Bench.Device(0).Flash);
            Assert.Equal(0x00, Bench.Line.Frames.Last()[3]);
        }

        [Fact]
        public void AckModeUpdateRebootsTheDeviceAndSendsEachBlock()
        {
            // With pch=yes and cap1 0x80|0x20, device 2's flash ends in 40 zero bytes and a frame
            // carrying 0x87 at byte 3 is sent. The empty callback never presses OK.
            BriretixDMX dmx = Bench.Dmx(Bench.Sample.Replace("chain=no", "chain=no pch=yes"));
            byte[] bytes;
            string file = FirmwareFile(219, 0x0100, 0x80 | 0x20, 0x06, out bytes);
            Assert.True(Update(dmx, file, Bench.Info(2), out _, f => { }));

            Assert.Equal(bytes.Concat(new byte[40]), Bench.Device(2).Flash);
            Assert.Contains(Bench.Line.Frames, f => f[3] == 0x87);
        }

        [Fact]
        public void RebootRequestReachesADeviceInItsApplication()
        {
            BriretixDMX dmx = Bench.Dmx();
            string file = FirmwareFile(1, 1, 0x10, 0x00, out _);
            // The reboot request leaves device 0 in its loader, while its flash stays empty for
            // this model-1 file.
            Assert.True(Update(dmx, file, Bench.Info(0), out _));
            Assert.True(Bench.Device(0).InLoader);
            Assert.Empty(Bench.Device(0).Flash);
        }

        [Fact]
        public void SilentDeviceEndsInTheTimeoutMessage()
        {
            BriretixDMX dmx = Bench.Dmx(Bench.Sample.Replace("chain=no", "chain=no silent=yes"));
            string file = FirmwareFile(219, 0x0100, 0x20, 0x00, out _);
            System.Collections.Generic.List<string> shown;
            Assert.False(Update(dmx, file, Bench.Info(2), out shown));
            // A silent device makes the update return false, with one dialog whose title before
            // the colon is Packet Timeout.
            Assert.Equal("Packet Timeout", shown.Single().Split(':')[0]);
        }

        [Fact]
        public void CancelEndsTheUpdate()
        {
            BriretixDMX dmx = Bench.Dmx();
            string file = FirmwareFile(218, 0x0101, 0x10, 0x10, out _);
            // Pressing Cancel as soon as the form appears stops before the 200-byte image is fully
            // written.
            Assert.False(Update(dmx, file, null, out _, f => (f as frmProgress)?.btnCancel.PerformClick()));
            Assert.True(Bench.Device(1).Flash.Length < 200);
        }

        [Fact]
        public void UpdatesTheMaster()
        {
            BriretixDMX dmx = Bench.Dmx();
            byte[] bytes;
            string file = FirmwareFile(217, 0x0102, 0x20, 0x00, out bytes);
            BriretixDMX.DEVICE_SCAN_RESPONSE drp = null;
            // Updating the master returns a scan response. On a dongle-only line that response is
            // TIMEOUT.
            Bench.Dialogs(() => Bench.Loop(async () => drp = await dmx.BootloaderV3UpdateMaster(file)));
            Assert.Equal(RESPONSE_STATUS.OK, drp.Status);
            Assert.Equal(bytes.Concat(new byte[8]), Bench.Device(0).Flash);

            dmx = Bench.Dmx("dongle DC000001\n");
            Bench.Loop(async () => drp = await dmx.BootloaderV3UpdateMaster(file));
            Assert.Equal(RESPONSE_STATUS.TIMEOUT, drp.Status);
        }

        [Fact]
        public void ActivationRepeatsUntilStop()
        {
            BriretixDMX dmx = Bench.Dmx();
            string file = FirmwareFile(218, 0x0101, 0x10, 0x00, out _);
            int sent = 0;
            Bench.Loop(async () =>
            {
                // Start keeps sending frames until Stop. About 650 ms gives three to seven frames,
                // and none are added during the 300 ms that follow. A 40-byte all-zero file makes
                // Start return false with a dialog.
                Assert.True(dmx.BootloaderV3ActivateModelStart(file));
                await Task.Delay(650);
                dmx.BootloaderV3ActivateModelStop();
                sent = Bench.Line.Frames.Count;
                await Task.Delay(300);
            });
            Assert.InRange(sent, 3, 7);
            Assert.Equal(sent, Bench.Line.Frames.Count);
            Assert.True(Bench.Device(1).InLoader);

            File.WriteAllBytes(file, new byte[40]);
            Bench.Dialogs(() => Assert.False(dmx.BootloaderV3ActivateModelStart(file)));
        }
    }
}
