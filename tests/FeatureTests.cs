/*
 * Drives feature upgrades from end to end. Each test starts a Server on a free loopback port
 * serving prices.xml, with a FeaturePricing client bound to it under a paid account name. A
 * ucFeatureControls created through Bench.Ui holds the chosen features and the status label.
 * Current features are read either from the controller or from a GETINFO.BIN file in a temporary
 * SD folder. Tests then select new features, request, fetch or copy an upgrade packet, and check
 * the BooBox features and the dialog texts collected by Bench.Dialogs. SecurePacket, XTEA and the
 * upgrade-code check are also tested directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using FeatureUpgrades;
using UpgradeServer;
using Xunit;

namespace Director.Tests
{
    /// <summary>
    /// Feature upgrades against the upgrade server stand-in, on the BooBox of the stand-in line
    /// (model 210, features 8, 0, 0) and on SD card folders.
    /// </summary>
    public class FeatureTests : IDisposable
    {
        /// <summary>
        /// The same account name is used to build FeaturePricing and to mark payments on the
        /// server.
        /// </summary>
        const string Paid = "PAID-ACCOUNT";
        readonly Server server;
        readonly FeaturePricing fp;
        readonly ucFeatureControls fc = Bench.Ui(() => new ucFeatureControls());

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server and client;
        /// Dispose stops that server.
        /// </summary>
        public FeatureTests()
        {
            server = Start("prices.xml");
            fp = new FeaturePricing(server.Url, Paid);
        }

        public void Dispose()
        {
            server.Stop();
        }

        static Server Start(string prices)
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped straight
            // away so Server can bind that port itself.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server s = new Server(prices, port);
            s.Start();
            return s;
        }

        static FeaturePrices Prices()
        {
            // Reads the same prices.xml the server serves, so SetupForDevice sees identical
            // prices.
            using (TextReader r = new StreamReader("prices.xml"))
                return (FeaturePrices)new XmlSerializer(typeof(FeaturePrices)).Deserialize(r);
        }

        /// <summary>
        /// Controls.Find with true also searches nested children; indexing [0] throws if no control
        /// has that name.
        /// </summary>
        Label Status { get { return (Label)fc.Controls.Find("lblStatus", true)[0]; } }

        /// <summary>
        /// Combo boxes come in depth-first order, so index 0 is the first feature's dropdown.
        /// </summary>
        List<ComboBox> Dropdowns { get { return All(fc).OfType<ComboBox>().ToList(); } }

        static IEnumerable<Control> All(Control c)
        {
            // Yields each child and then its descendants, recursing through the whole control
            // tree.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        static DirectorConnect Controller()
        {
            DirectorConnect dc = Bench.Open();
            dc.ConnectToDongle();
            return dc;
        }

        /// <summary>
        /// A folder standing for the SD card, holding GETINFO.BIN when given.
        /// </summary>
        static string Sd(byte[] getInfo)
        {
            // A fresh GUID folder keeps tests apart. The trailing slash is there because callers
            // append file names directly.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(dir);
            if (getInfo != null)
                File.WriteAllBytes(dir + "GETINFO.BIN", getInfo);
            return dir;
        }

        [Fact]
        public void FetchesThePriceListOfOurVersionOnly()
        {
            Assert.True(fp.FetchFeaturePricing(Paid));

            string v2 = Path.GetTempFileName();
            // Bumping the Version element makes an otherwise identical list unacceptable. The
            // fetch then returns false and shows the format-changed error, and the second server
            // is stopped before the asserts run.
            File.WriteAllText(v2, File.ReadAllText("prices.xml").Replace("<Version>1</Version>", "<Version>2</Version>"));
            Server other = Start(v2);
            bool ok = true;
            var shown = Bench.Dialogs(() => ok = new FeaturePricing(other.Url, Paid).FetchFeaturePricing(Paid));
            other.Stop();
            Assert.False(ok);
            Assert.StartsWith("Error: The pricing format has changed.", shown.Single());
        }

        [Fact]
        public void ReadsTheFeaturesFromTheController()
        {
            Bench.Ui(() =>
            {
                DirectorConnect dc = Controller();
                // A successful read fills the model label and the current features 8, 0, 0, and
                // turns the status green.
                Assert.True(fp.ReadFeaturesFromControllerUsingDC(dc, fc));
                Assert.Equal("Device: BooBox", fc.Controls.Find("lblModel", true)[0].Text);
                Assert.Equal(new byte[] { 8, 0, 0 }, fc.FromByteArray);
                Assert.Equal(Color.Green, Status.ForeColor);

                // An unsupported model makes the read fail with exactly one dialog.
                Bench.Line.BooBox.Model = 99;
                var shown = Bench.Dialogs(() => Assert.False(fp.ReadFeaturesFromControllerUsingDC(dc, fc)));
                Assert.Equal("Device not Supported: This model does not support feature upgrades.", shown.Single());

                // Without a BooBox nothing answers, so the failure is shown in red on the status
                // label.
                Bench.Line.BooBox = null;
                Assert.False(fp.ReadFeaturesFromControllerUsingDC(dc, fc));
                Assert.Equal(Color.Red, Status.ForeColor);
                Assert.Equal("No response from the controller.", Status.Text);
            });
        }

        [Fact]
        public void ReadsTheFeaturesFromTheSdCardInfoFile()
        {
            Bench.Ui(() =>
            {
                Controller();
                // SecureInfo supplies the same bytes the controller would report; here they are
                // written as GETINFO.BIN.
                byte[] info = Bench.Line.BooBox.SecureInfo();
                Assert.True(fp.ReadFeaturesFromGetInfoFileOnSD(Sd(info), fc));
                Assert.Equal(new byte[] { 8, 0, 0 }, fc.FromByteArray);

                // Each bad case starts from a copy, so info stays intact. The cases are no file,
                // 60 zero bytes, a changed first byte and a zeroed byte 47, each matched against
                // the start of its single dialog.
                byte[] notSupported = info.ToArray();
                notSupported[0] = 0x11;
                byte[] corrupt = info.ToArray();
                corrupt[47] = 0;
                var expected = new[]
                {
                    Tuple.Create((byte[])null, "File Not Found"), Tuple.Create(new byte[60], "Read Error: The info file is blank."),
                    Tuple.Create(notSupported, "Not Supported"), Tuple.Create(corrupt, "Read Error: Strange."),
                };
                foreach (var e in expected)
                {
                    var shown = Bench.Dialogs(() => Assert.False(fp.ReadFeaturesFromGetInfoFileOnSD(Sd(e.Item1), fc)));
                    Assert.StartsWith(e.Item2, shown.Single());
                }
            });
        }

        [Fact]
        public void QuotesADropdownOrCheckboxChangeAfterTheDiscount()
        {
            Bench.Ui(() =>
            {
                // Model 217 starting at 1, 0, 0 is not yet valid because nothing has been picked.
                // Choosing index 1 in the first dropdown quotes 36, describes 16 outputs and sets
                // Feature1Byte to 2.
                Assert.True(fc.SetupForDevice(Prices(), 217, 1, 0, 0));
                Assert.False(fc.AreFeaturesValid());
                Dropdowns[0].SelectedIndex = 1;
                Assert.Equal(36m, fc.QuotedCost);
                Assert.StartsWith("- 16 Outputs", fc.FeatureText);
                Assert.Equal(2, fc.Feature1Byte);
                Assert.Equal("Upgrade Cost: $36.00", Status.Text);

                // For model 218 starting at 1, the first checkbox is disabled. Checking the second
                // one lifts Feature1Byte from 1 to 5, quotes 27 and lists both options as true.
                Assert.True(fc.SetupForDevice(Prices(), 218, 1, 0, 0));
                CheckBox[] boxes = All(fc).OfType<CheckBox>().ToArray();
                Assert.False(boxes[0].Enabled);
                boxes[1].Checked = true;
                Assert.Equal(27m, fc.QuotedCost);
                Assert.Equal(5, fc.Feature1Byte);
                Assert.StartsWith("- Timecode=True,MIDI=True", fc.FeatureText);
            });
        }

        [Fact]
        public void SetFeaturesToSelectsTheBytes()
        {
            Bench.Ui(() =>
            {
                fc.SetupForDevice(Prices(), 210, 8, 0, 0);
                // The bytes 8, 2, 0 are accepted and reflected in ToByteArray, while 8, 0, 1 is
                // rejected for model 210.
                Assert.True(fc.SetFeaturesTo(8, 2, 0));
                Assert.Equal(new byte[] { 8, 2, 0 }, fc.ToByteArray);
                Assert.True(fc.AreFeaturesValid());
                Assert.False(fc.SetFeaturesTo(8, 0, 1));
            });
        }

        [Fact]
        public void Model210SecondDropdownNeedsTheFirstAt8()
        {
            Bench.Ui(() =>
            {
                // Current features of 8, 5, 0 cannot be shown for model 210, so setup fails with
                // an error dialog.
                var shown = Bench.Dialogs(() => Assert.False(fc.SetupForDevice(Prices(), 210, 8, 5, 0)));
                Assert.Equal("Error: Can't set the current feature.", shown.Single());
                fc.SetupForDevice(Prices(), 210, 8, 0, 0);
                // The second dropdown sits below the first and stays enabled only while the first
                // holds 8. Moving the first to index 1 disables the second and drops its pick,
                // giving 16, 0, 0.
                Assert.True(Dropdowns[1].Parent.Top > Dropdowns[0].Parent.Top);
                Assert.True(Dropdowns[1].Enabled);
                Dropdowns[1].SelectedIndex = 2;
                Dropdowns[0].SelectedIndex = 1;
                Assert.False(Dropdowns[1].Enabled);
                Assert.Equal(new byte[] { 16, 0, 0 }, fc.ToByteArray);
            });
        }

        [Fact]
        public void InstantUpgradeOfTheController()
        {
            Bench.Ui(() =>
            {
                // Once the account is marked paid, the server issues the packet and
                // RequestInstantUpgrade sends it through dc, leaving the BooBox at 8, 2, 0.
                server.MarkPaid(Paid);
                DirectorConnect dc = Controller();
                fp.ReadFeaturesFromControllerUsingDC(dc, fc);
                fc.SetFeaturesTo(8, 2, 0);
                Assert.True(fp.RequestInstantUpgrade(dc, fc));
                Assert.Equal("Features updated successfully.", Status.Text);
                Assert.Equal(new byte[] { 8, 2, 0 }, Bench.Line.BooBox.Features);
            });
        }

        [Fact]
        public void InstantUpgradeToTheSdCard()
        {
            Bench.Ui(() =>
            {
                server.MarkPaid(Paid);
                Controller();
                string sd = Sd(Bench.Line.BooBox.SecureInfo());
                fp.ReadFeaturesFromGetInfoFileOnSD(sd, fc);
                fc.SetFeaturesTo(16, 0, 0);
                // With a null controller the packet is kept for CopyUpgradePacketToSDCard. That
                // call writes UPGRADE.BIN and deletes GETINFO.BIN, and applying the file gives 16,
                // 0, 0.
                Assert.True(fp.RequestInstantUpgrade(null, fc));
                var shown = Bench.Dialogs(() => Assert.True(fp.CopyUpgradePacketToSDCard(sd)));
                Assert.StartsWith("Success: The upgrade file has been downloaded", shown.Single());
                Assert.False(File.Exists(sd + "GETINFO.BIN"));
                Assert.True(Bench.Line.BooBox.ApplyUpgrade(File.ReadAllBytes(sd + "UPGRADE.BIN")));
                Assert.Equal(new byte[] { 16, 0, 0 }, Bench.Line.BooBox.Features);
            });
        }

        [Fact]
        public void InstantUpgradeIsRefusedUnpaid()
        {
            Bench.Ui(() =>
            {
                // Without MarkPaid the server refuses: one error dialog is shown, the status
                // reports the error and the BooBox keeps 8, 0, 0.
                DirectorConnect dc = Controller();
                fp.ReadFeaturesFromControllerUsingDC(dc, fc);
                fc.SetFeaturesTo(8, 1, 0);
                var shown = Bench.Dialogs(() => Assert.False(fp.RequestInstantUpgrade(dc, fc)));
                Assert.StartsWith("Error: Error:\r\nMessage: No payment", shown.Single());
                Assert.Equal("Features update error.", Status.Text);
                Assert.Equal(new byte[] { 8, 0, 0 }, Bench.Line.BooBox.Features);
            });
        }

        [Fact]
        public void InstantUpgradeByUpgradeCodeSpendsItsCredit()
        {
            Bench.Ui(() =>
            {
                // The code holds 60 of credit. The 8, 1, 0 upgrade leaves 6.00, which is too
                // little for the next step to 8, 2, 0.
                server.GiveCredit("AB12C-3DE4F-5GH6J", 60);
                DirectorConnect dc = Controller();
                fp.ReadFeaturesFromControllerUsingDC(dc, fc);
                fc.SetFeaturesTo(8, 1, 0);
                var shown = Bench.Dialogs(() => Assert.True(fp.RequestInstantUpgrade(dc, fc, "AB12C-3DE4F-5GH6J")));
                Assert.Contains("still $6.00 of upgrade credit remaining", shown.Single());
                Assert.Equal(new byte[] { 8, 1, 0 }, Bench.Line.BooBox.Features);

                fc.SetFeaturesTo(8, 2, 0);
                shown = Bench.Dialogs(() => Assert.False(fp.RequestInstantUpgrade(dc, fc, "AB12C-3DE4F-5GH6J")));
                Assert.Equal("Error: That upgrade code does not have enough credit for the upgrade you are requesting.", shown.Single());
            });
        }

        [Fact]
        public void InstantUpgradeChecksBeforeAsking()
        {
            Bench.Ui(() =>
            {
                // These checks fail before any server call: an empty code, a code without dashes,
                // and no prior Get Info. After Get Info the selection is back at the current
                // bytes, so nothing counts as selected.
                fc.SetupForDevice(Prices(), 210, 8, 0, 0);
                fc.SetFeaturesTo(8, 1, 0);
                Assert.Equal(": Please enter the upgrade code that was emailed to you.", Bench.Dialogs(() => fp.RequestInstantUpgrade(null, fc, "")).Single());
                Assert.Equal(": That's not a valid upgrade code.", Bench.Dialogs(() => fp.RequestInstantUpgrade(null, fc, "AB12C3DE4F5GH6J")).Single());
                Assert.Equal(": You must run Get Info first.", Bench.Dialogs(() => fp.RequestInstantUpgrade(null, fc)).Single());

                fp.ReadFeaturesFromControllerUsingDC(Controller(), fc);
                Assert.StartsWith("Option Error: You haven't selected any upgrades.", Bench.Dialogs(() => fp.RequestInstantUpgrade(null, fc)).Single());
            });
        }

        [Fact]
        public void FetchesAnUpgradeByItsCodeAndAppliesIt()
        {
            Bench.Ui(() =>
            {
                server.MarkPaid(Paid);
                DirectorConnect dc = Controller();
                string sd = Sd(Bench.Line.BooBox.SecureInfo());
                fp.ReadFeaturesFromGetInfoFileOnSD(sd, fc);
                fc.SetFeaturesTo(8, 2, 0);
                fp.RequestInstantUpgrade(null, fc);
                Bench.Dialogs(() => fp.CopyUpgradePacketToSDCard(sd));
                // The packet is read back as upper-case hex with the dashes removed.
                string packet = BitConverter.ToString(File.ReadAllBytes(sd + "UPGRADE.BIN")).Replace("-", "");

                // A fresh client with no prior state accepts both the packet hex and fp's
                // RetryCode, then sends the upgrade to the controller.
                FeaturePricing other = new FeaturePricing(server.Url, Paid);
                Assert.True(other.FetchUpgradeCodeFromServer(packet));
                Assert.True(other.FetchUpgradeCodeFromServer(fp.RetryCode));
                Assert.True(other.SendUpgradePacketToController(dc, fc));
                Assert.Equal(new byte[] { 8, 2, 0 }, Bench.Line.BooBox.Features);

                // Five digits fail the format check locally. A well-formed ten-character code that
                // the server does not know gives a different message.
                Assert.Equal("Error: Invalid Upgrade Code", Bench.Dialogs(() => Assert.False(other.FetchUpgradeCodeFromServer("12345"))).Single());
                Assert.Equal("Error: That code is invalid or your order has not been processed yet.", Bench.Dialogs(() => Assert.False(other.FetchUpgradeCodeFromServer("00D2010000"))).Single());
            });
        }

        [Fact]
        public void RequestsAQuoteByEmail()
        {
            Bench.Ui(() =>
            {
                fp.ReadFeaturesFromControllerUsingDC(Controller(), fc);
                fc.SetFeaturesTo(8, 1, 0);
                // A valid address submits the quote, and one without an at sign is rejected. A
                // client that never ran Get Info refuses before sending anything.
                Assert.StartsWith("Success: Your quote submission was successful.", Bench.Dialogs(() => fp.RequestUpgradeByEmail(fc, "show@example.com")).Single());
                Assert.Equal(": That's not a valid email address.", Bench.Dialogs(() => fp.RequestUpgradeByEmail(fc, "show.example.com")).Single());
                Assert.Equal(": You must run Get Info first.", Bench.Dialogs(() => new FeaturePricing(server.Url, Paid).RequestUpgradeByEmail(fc, "show@example.com")).Single());
            });
        }

        [Fact]
        public void PurchaseOpensTheShopWithTheQuote()
        {
            Bench.Ui(() =>
            {
                // Going from 0 to 2 on model 217 quotes 81.00, which must appear in the URL the
                // purchase opens. That is why the script's path under dir spells out that URL.
                fc.SetupForDevice(Prices(), 217, 0, 0, 0);
                fc.SetFeaturesTo(2, 0, 0);

                // Mono runs a URL as a command found on PATH; this stand-in browser notes that it ran.
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                string browser = dir + "/https:/www.shop.example/feature-upgrade-code.html?fua=81.00";
                Directory.CreateDirectory(Path.GetDirectoryName(browser));
                File.WriteAllText(browser, "#!/bin/sh\ntouch \"$0.opened\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
                try
                {
                    // Answering Yes to the confirmation lets PurchaseUpgradeCode launch the URL.
                    // PATH is restored in finally even if the assert fails.
                    var shown = Bench.Dialogs(() => fp.PurchaseUpgradeCode(fc), DialogResult.Yes);
                    Assert.StartsWith("Confirmation: You'll now be taken to our website", shown.Single());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
                // The launched script runs asynchronously, so the test polls for its marker up to
                // 50 times 100 ms, five seconds in all.
                for (int i = 0; i < 50 && !File.Exists(browser + ".opened"); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(browser + ".opened"));
            });
        }

        [Fact]
        public void InitDeviceFeaturesFileReadsBack()
        {
            string path = Path.GetTempFileName();
            // The default file deserializes to one device whose first feature list holds only a
            // no-outputs entry.
            FeaturePricing.InitDeviceFeaturesFile(path);
            using (TextReader r = new StreamReader(path))
            {
                FeaturePrices read = (FeaturePrices)new XmlSerializer(typeof(FeaturePrices)).Deserialize(r);
                Assert.Equal("No Outputs", read.Devices.Single().Feature1.Features.Single().Label);
            }
        }

        /// <summary>
        /// IV, round count and keys are shared by both crypto tests, so encryption and decryption
        /// agree.
        /// </summary>
        static readonly uint[] IV = { 0x01234567, 0x89ABCDEF };
        static readonly uint[] Keys = { 1, 2, 3, 4 };

        [Fact]
        public void SecurePacketRoundTripsEncrypted()
        {
            Controller();
            SecurePacket sp = new SecurePacket();
            // The info is loaded, then re-encrypted under these keys and saved both as binary and
            // as hex; each copy must load back with the same keys.
            Assert.True(sp.LoadEncryptedByteArray(Bench.Line.BooBox.SecureInfo()));
            sp.InitCrypto(IV, 32, Keys);
            sp.Encrypt();
            string bin = Path.GetTempFileName(), hex = Path.GetTempFileName();
            sp.SaveToEncryptedBinFile(bin);
            sp.SaveToEncryptedHexFile(hex);

            SecurePacket back = new SecurePacket();
            back.InitCrypto(IV, 32, Keys);
            Assert.Equal(SecurePacket.ValidateResult.OK, back.LoadEncryptedFile(bin));
            // Decoded header fields must equal the BooBox's model 210 and its revision, firmware
            // version and serial.
            Assert.Equal(new object[] { (ushort)210, (byte)1, (ushort)0x0203, (ushort)0xEFBE }, new object[] { back.DeviceModel, back.DeviceRevision, back.FirmwareVersion, back.SerialNumber });
            back = new SecurePacket();
            back.InitCrypto(IV, 32, Keys);
            Assert.True(back.LoadEncryptedHexString(File.ReadAllText(hex)));

            // A different last key, or a single flipped bit at byte 20, both make validation
            // report CORRUPT.
            back.InitCrypto(IV, 32, new uint[] { 1, 2, 3, 5 });
            Assert.Equal(SecurePacket.ValidateResult.CORRUPT, back.LoadEncryptedFile(bin));
            byte[] changed = File.ReadAllBytes(bin);
            changed[20] ^= 1;
            File.WriteAllBytes(bin, changed);
            back.InitCrypto(IV, 32, Keys);
            Assert.Equal(SecurePacket.ValidateResult.CORRUPT, back.LoadEncryptedFile(bin));
        }

        [Fact]
        public void XteaChainsItsBlocks()
        {
            // Two inputs that differ only in their first byte must differ in all four 8-byte
            // cipher blocks, so the change carries forward through the chain. Decoding must
            // restore the input exactly.
            XTEA x = new XTEA(IV, 32, Keys);
            byte[] a = new byte[32], b = new byte[32];
            b[0] = 1;
            x.Encode(ref a, 0, 32);
            x.Encode(ref b, 0, 32);
            for (int block = 0; block < 4; block++)
                Assert.NotEqual(a.Skip(block * 8).Take(8), b.Skip(block * 8).Take(8));
            x.Decode(ref b, 0, 32);
            Assert.Equal(new byte[] { 1 }.Concat(new byte[31]), b);
        }

        [Theory]
        [InlineData("AB12C-3DE4F-5GH6J", true)]
        [InlineData("ab12c-3de4f-5gh6j", true)]
        [InlineData("AB12C-3DE4F-5GH6", false)]
        [InlineData("AB12C_3DE4F_5GH6J", false)]
        [InlineData("AB12C-3DE4F-5GH6J-", false)]
        public void UpgradeCodesAreThreeGroupsOfFive(string code, bool valid)
        {
            // The private static check is reached by reflection. The cases show upper or lower
            // case is accepted, but only three groups of five joined by single dashes with nothing
            // after them.
            Assert.Equal(valid, typeof(FeaturePricing).GetMethod("IsValidUpgradeCode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { code }));
        }
    }
}
