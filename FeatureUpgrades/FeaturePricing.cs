/*
 * Drives the feature upgrade flow for a controller: it keeps a cached price list from the web
 * service, reads the device's current features over a live connection or from GETINFO.BIN on an SD
 * card, and sends XML requests to the service to quote, buy or redeem upgrades. Each read replaces
 * gPkt with a fresh SecurePacket holding the device info, and that packet's raw hex goes into the
 * later upgrade requests, so a read must come first. A successful server reply swaps gPkt for the
 * encrypted upgrade packet. That packet is then either sent to the controller and read back for
 * comparison, or saved to the SD card. All HTTP goes through postXMLData, which already reports
 * status codes of 100 and above, so callers only branch on lower codes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text.RegularExpressions;
using System.Drawing;
using Connect;

namespace FeatureUpgrades
{
    public class FeaturePricing
    {
        /// <summary>
        /// Null until the first successful FetchFeaturePricing. It is set back to null when a
        /// downloaded list fails to parse or has the wrong version, which makes the next pricing
        /// check download again.
        /// </summary>
        private FeaturePrices gFP;              // Latest device pricings
        /// <summary>
        /// Holds either the device info packet from the last read or the upgrade packet from the
        /// last server reply. RequestInstantUpgrade sets it to null after a failed attempt, which
        /// blocks another attempt until the device is read again.
        /// </summary>
        private SecurePacket gPkt;              // This is the security form for all data exchanges in this class
        /// <summary>
        /// Starts as DateTime.MinValue, so the first age check exceeds six hours. It is updated
        /// only after a successful download.
        /// </summary>
        private DateTime gPriceTime;            // When did we last check for new price list
        private string gAccountKey;             // Account our our web server for tracking
        private string gUrl;                    // URL to Service
        /// <summary>
        /// Set only in RequestInstantUpgrade, before its request is posted, so that the failure
        /// messages from that call and from CopyUpgradePacketToSDCard can show it.
        /// </summary>
        private string gRetryCode;              // If we hit an error after charge, save the retry code so we can retry
        /// <summary>
        /// PurchaseUpgradeCode appends the quoted cost to this query string.
        /// </summary>
        private const string gPurchaseCodeUrl = "https://www.shop.example/feature-upgrade-code.html?fua=";
        /// <summary>
        /// Sent as APIVersion in every request body built here.
        /// </summary>
        private const int gApiVersion = 1;      // Version of the API we're using to talk to our web server

        /// <summary>
        /// Only stores the settings; no pricing or device info is loaded until a read method runs.
        /// </summary>
        public FeaturePricing(string serverUrl, string accountKey)
        {
            gUrl = serverUrl;
            gAccountKey = accountKey;
        }

        /// <summary>
        /// Later requests use the new key, but cached pricing is not fetched again for it until the
        /// six-hour check triggers a download.
        /// </summary>
        public void UpdateKey(string accountKey)
        {
            gAccountKey = accountKey;
        }

        public string RetryCode { get { return gRetryCode; } }
        /// <summary>
        /// Both properties read from whatever packet gPkt holds now, so gPkt must already have been
        /// set by a read.
        /// </summary>
        public UInt16 SerialNumber { get { return gPkt.Info_SerialNumber; } }
        public byte DeviceRevision { get { return gPkt.Info_DeviceRevision; } }

        /*************************************************************************
         * Makes sure the price list is loaded and no older than 6 hours
         * Output: True means we have the pricing
         * 
         ************************************************************************/
        private bool DoWeHaveCurrentFeaturePricing()
        {
            // Either condition triggers a download. With pricing fetched at 09:00, a call at 15:01
            // gives a span of 6 h 1 min and downloads again, while a call at 14:59 reuses gFP.
            bool download = false;
            DateTime timeNow = DateTime.Now;

            // Did we download the price listing yet?
            if (gFP == null)
                download = true;

            // Check if we have the latest pricing in the last 6 hours
            TimeSpan span = timeNow - gPriceTime;
            if (span > (new TimeSpan(0,6,0,0)))
                download = true;
            
            // Download if needed
            if (download)
            {
                // On failure gPriceTime is not advanced, so the next call tries the download
                // again.
                if (FetchFeaturePricing(gAccountKey) == false)
                    return false;
                // Stamped after the download rather than with timeNow, so the six hours count from
                // when the fetch finished.
                gPriceTime = DateTime.Now;
            }
            return true;
        }

        /*************************************************************************
         * Read the current features from the controller over the interface
         * Output: True means the features were read and shown
         * 
         ************************************************************************/
        public bool ReadFeaturesFromControllerUsingDC(Director.DirectorConnect dc, ucFeatureControls fc)
        {
            // Starts as an empty array because a ref argument must be assigned.
            // GetSecureUpgradeInfo fills it with the encrypted info bytes.
            byte[] encryptedString = new byte[0];

            // The controls are cleared and gPkt is replaced before anything else, so a failed read
            // does not leave the previous device's packet in gPkt.
            fc.Clear();
            gPkt = new SecurePacket();

            // SetupForDevice below needs the price list, so the read stops here if the list cannot
            // be loaded.
            if (DoWeHaveCurrentFeaturePricing() == false)
            {
                fc.SetStatus("Error connecting to server.  Connected to the internet?", Color.Red);
                return false;
            }

            // Forwards only the detail text of each progress report to the status line; the
            // percent is ignored.
            Director.DirectorConnect.progressUpdate mp = delegate(int percent, string detail) { fc.SetStatus(detail, SystemColors.InactiveCaptionText); };
            if (dc.GetSecureUpgradeInfo(mp, ref encryptedString))
            {
                if (gPkt.LoadEncryptedByteArray(encryptedString))
                {
                    // The controls are built from the cached price list plus the model and the
                    // three feature bytes decoded from the packet. If this returns false, the
                    // method returns false without changing the status.
                    if (fc.SetupForDevice(gFP, gPkt.Info_DeviceModel, gPkt.Info_Feature1, gPkt.Info_Feature2, gPkt.Info_Feature3))
                    {
                        fc.SetStatus("The current features this device has are shown below.", Color.Green);
                        return true;
                    }
                }
                else
                {
                    fc.SetStatus("Response received, but error loading packet.", Color.Red);
                }
            }
            else
            {
                // Only the colour changes here; the status text is left as it was.
                fc.SetStatusColor(Color.Red);
            }
            return false;
        }

        /*************************************************************************
         * Read the current features from the info file on the SD card
         * Input: SD Card drive path
         * Output: True means the features were read and shown
         * 
         ************************************************************************/
        public bool ReadFeaturesFromGetInfoFileOnSD(string drivePath, ucFeatureControls fc)
        {
            // drivePath is joined directly, so it must end in a separator: E:\ gives
            // E:\GETINFO.BIN.
            string pathToFile = drivePath + "GETINFO.BIN";
            gPkt = new SecurePacket();

            fc.Clear();

            // Unlike the read over a connection, problems here are shown in message boxes rather
            // than on the status line.
            if (DoWeHaveCurrentFeaturePricing() == false)
            {
                MessageBox.Show("Internet connection required for up to date upgrade pricing.");
                return false;
            }

            // Make sure file exists
            if (File.Exists(pathToFile) == false)
            {
                MessageBox.Show("The info file does not exist on this SD card.  Are you sure you selected the correct SD card drive letter?", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Check its validity
            switch (gPkt.LoadEncryptedFile(pathToFile))
            {
                case SecurePacket.ValidateResult.OK:
                    if (fc.SetupForDevice(gFP, gPkt.Info_DeviceModel, gPkt.Info_Feature1, gPkt.Info_Feature2, gPkt.Info_Feature3))
                    {
                        fc.SetStatus("The current features this device has are shown below.", Color.Green);
                        return true;
                    }
                    break;
                case SecurePacket.ValidateResult.BLANK:
                    MessageBox.Show("The info file is blank.  Please put it back in the controller.  Be sure to let the PLAY light finish blinking before you remove the SD card.", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case SecurePacket.ValidateResult.NOT_SUPPORTED:
                    MessageBox.Show("The info file was read successfully.  This device does NOT support feature upgrades.", "Not Supported", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    break;
                case SecurePacket.ValidateResult.CORRUPT:
                    MessageBox.Show("Strange.  The info file is corrupt.  Please re-copy the file and try again.  Be sure to let the PLAY light finish blinking before you remove the SD card.", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
            return false;
        }

        /*************************************************************************
         * We can take the 120 character code (which is really hex representation
         * of the encrypted package with the new features) or 10 digit upgrade code.
         ************************************************************************/
        public bool FetchUpgradeCodeFromServer(string codeString)
        {
            // gPkt is replaced first, so device info loaded earlier is dropped even if the code is
            // then rejected.
            gPkt = new SecurePacket();

            // A 120-character string is first parsed locally as a hex packet (120 hex characters
            // are 60 bytes) and is then still posted to the server, just like a 10-character code.
            // Any other length is rejected without a request.
            if (codeString.Length == 120)
            {
                if (gPkt.LoadEncryptedHexString(codeString) == false)
                {
                    MessageBox.Show("Invalid Upgrade Packet", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else if (codeString.Length != 10)
            {
                MessageBox.Show("Invalid Upgrade Code", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            string requestXml = "";
            requestXml += "<?xml version='1.0'?>\r\n";
            requestXml += "<Document>\r\n";
            requestXml += "  <RequestCode>\r\n";
            requestXml += "    <APIVersion>" + gApiVersion.ToString() + "</APIVersion>";
            requestXml += "    <Code>" + codeString + "</Code>\r\n";
            requestXml += "  </RequestCode>\r\n";
            requestXml += "</Document>\r\n";

            XmlDocument xmlDoc;
            // postXMLData has already shown and rejected codes of 100 and above, so only lower
            // codes reach these branches.
            if(postXMLData(gUrl, requestXml, out xmlDoc))
            {
                int resultCode = Int32.Parse(xmlDoc.SelectSingleNode("Response/Status/Code").InnerText);
                string resultMessage = xmlDoc.SelectSingleNode("Response/Status/Message").InnerText;

                if (resultCode == 0)
                {
                    // On code 0 the reply's UpgradeHex replaces any locally parsed packet. If it
                    // fails to load, false is returned with no message.
                    if(gPkt.LoadEncryptedHexString(xmlDoc.SelectSingleNode("Response/UpgradeHex").InnerText))
                    {
                        return true;
                    }
                }
                else if(resultCode == 2)
                {
                    MessageBox.Show("That code is invalid or your order has not been processed yet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Any other code below 100, negative ones included, is shown with the server's
                    // message.
                    MessageBox.Show("Unknown error:\r\nMessage: " + resultMessage + "\r\nCode: " + resultCode.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return false;
        }

        public bool SendUpgradePacketToController(Director.DirectorConnect dc, ucFeatureControls fc)
        {
            byte[] rawData;
            // gPkt must hold the upgrade packet here. If its raw bytes cannot be produced, the
            // method returns false without touching the status.
            if (gPkt.GetRawByteArray(out rawData))
            {
                Director.DirectorConnect.progressUpdate mp = delegate(int percent, string detail) { fc.SetStatus(detail, SystemColors.InactiveCaptionText); };
                if (dc.SendUpgradePacket(mp, ref rawData) == true)
                {
                    // This read-back replaces gPkt with the device's current info packet, so after
                    // a successful send the upgrade packet is no longer held.
                    if (ReadFeaturesFromControllerUsingDC(dc, fc) == true)
                    {
                        fc.SetStatus("Features updated.", SystemColors.InactiveCaptionText);
                        return true;
                    }
                    else
                    {
                        fc.SetStatus("Features update error, current features below.", Color.Red);
                    }
                }
                else
                {
                    fc.SetStatus("Error applying the upgrade.", Color.Red);
                }
            }
            return false;
        }

        /// <summary>
        /// Passing null sends a RequestInstantUpgrade. Passing a code first checks it, then sends
        /// RequestInstantUpgradeByUpgradeCode and reads the remaining Balance from the reply.
        /// </summary>
        public bool RequestInstantUpgrade(Director.DirectorConnect dc, ucFeatureControls cuo, string upgradeCode = null)
        {
            if (upgradeCode != null)
            {
                // An empty string is caught before the pattern check, so the user gets the prompt
                // to enter a code rather than the invalid-code message.
                if (upgradeCode.Length == 0)
                {
                    MessageBox.Show("Please enter the upgrade code that was emailed to you.");
                    return false;
                }
                // IsValidUpgradeCode requires the three-groups-of-five hyphenated form.
                if (IsValidUpgradeCode(upgradeCode) == false)
                {
                    MessageBox.Show("That's not a valid upgrade code.");
                    return false;
                }
            }

            // All checks run before any connection attempt, so a rejected request never touches
            // the controller.
            if (cuo.AreFeaturesValid() == false)
            {
                MessageBox.Show("You haven't selected any upgrades.  Those features are what the controller has now.", "Option Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // gPkt is null after an earlier failed attempt, and a model of 0 is treated as no
            // device info having been read.
            if (gPkt == null || gPkt.Info_DeviceModel == 0)
            {
                MessageBox.Show("You must run Get Info first.");
                return false;
            }

            cuo.SetStatus("Starting Upgrade ...", SystemColors.InactiveCaptionText);
            // A null dc selects the SD card path; otherwise the controller is connected here if it
            // is not already.
            if (dc != null && !dc.BooBoxConnected)
            {
                if (!dc.ConnectToBooBox(false, false))
                {
                    MessageBox.Show("Controller not detected.  Upgrade Cancelled.");
                    // Clearing on a failed connection removes the selections, so the user has to
                    // read the device again before retrying.
                    cuo.Clear();
                    return false;
                }
            }

            //
            // We add the account so we can track it and the quote which was displayed so we make sure
            // that is what we actually charge for (can't have someone mod the pricing file without us
            // knowing about orders that don't match the website pricing
            //
            string requestXml = "";
            requestXml += "<?xml version='1.0'?>\r\n";
            requestXml += "<Document>\r\n";
            if (upgradeCode != null)
            {
                requestXml += "  <RequestInstantUpgradeByUpgradeCode>\r\n";
                requestXml += "    <APIVersion>" + gApiVersion.ToString() + "</APIVersion>";
                requestXml += "    <Account>" + gAccountKey + "</Account>";
                requestXml += "    <UpgradeCode>" + upgradeCode + "</UpgradeCode>";
            }
            else
            {
                requestXml += "  <RequestInstantUpgrade>\r\n";
                requestXml += "    <APIVersion>" + gApiVersion.ToString() + "</APIVersion>";
                requestXml += "    <Account>" + gAccountKey + "</Account>";
            }
            requestXml += "    <Quote>" + cuo.QuotedCost.ToString() + "</Quote>";
            // GetInfoFile carries the raw device info packet as hex, which is why a prior read is
            // required.
            requestXml += "    <GetInfoFile>" + gPkt.GetRawDataAsHexString() + "</GetInfoFile>\r\n";
            requestXml += "    <UpgradeTo>\r\n";
            requestXml += "      <Text>" + cuo.FeatureText + "</Text>\r\n";
            requestXml += "      <Feature1>" + cuo.Feature1Byte.ToString() + "</Feature1>\r\n";
            requestXml += "      <Feature2>" + cuo.Feature2Byte.ToString() + "</Feature2>\r\n";
            requestXml += "      <Feature3>" + cuo.Feature3Byte.ToString() + "</Feature3>\r\n";
            requestXml += "    </UpgradeTo>\r\n";
            if (upgradeCode != null)
            {
                requestXml += "  </RequestInstantUpgradeByUpgradeCode>\r\n";
            }
            else
            {
                requestXml += "  </RequestInstantUpgrade>\r\n";
            }
            requestXml += "</Document>\r\n";

            //
            // In case the retry (due to failure) needs to know which upgrade was being attempted
            //
            byte feature1 = cuo.Feature1Byte;
            // These copies are compared later with the bytes read back from the controller after
            // the upgrade is sent.
            byte feature2 = cuo.Feature2Byte;
            byte feature3 = cuo.Feature3Byte;

            //
            // Clear out the UI in case it errors out years from now
            //
            cuo.Clear();

            //
            // This is the retry code we throw up if we hit an error (retry is free)
            //
            gRetryCode = string.Format("{0:X4}{1:X2}{2:X4}", gPkt.Info_DeviceModel, gPkt.Info_DeviceRevision, gPkt.Info_SerialNumber);

            // gRetryCode, set just above before posting, is the model, revision and serial in hex
            // with 4, 2 and 4 digits. Model 217, revision 3 and serial 4660 give 00D9031234, ten
            // characters while each value fits its width.
            XmlDocument xmlDoc;
            if (postXMLData(gUrl, requestXml, out xmlDoc))
            {
                int resultCode = Int32.Parse(xmlDoc.SelectSingleNode("Response/Status/Code").InnerText);
                string resultMessage = xmlDoc.SelectSingleNode("Response/Status/Message").InnerText;

                if (resultCode == 0)
                {
                    // The info packet is dropped here and replaced by the upgrade packet from the
                    // reply.
                    gPkt = new SecurePacket();
                    if (gPkt.LoadEncryptedHexString(xmlDoc.SelectSingleNode("Response/UpgradeHex").InnerText))
                    {
                        // If this was for a gift card we may not have used all of the gift funds
                        decimal remainder = 0;
                        // Balance is read only for upgrade-code requests. Paid requests keep a
                        // remainder of 0, so the leftover-credit warning is never shown for them.
                        if (upgradeCode != null)
                        {
                            remainder = decimal.Parse(xmlDoc.SelectSingleNode("Response/Balance").InnerText);
                        }

                        //
                        // If our dc is null we didn't connect to a controller when running this
                        // GUI so we just apply the package to the SD card for the user.
                        //
                        if (dc == null)
                        {
                            // Returning here leaves gPkt holding the upgrade packet, which
                            // CopyUpgradePacketToSDCard then writes. A positive remainder only
                            // adds a warning; the call still succeeds.
                            if (upgradeCode != null && remainder > 0)
                            {
                                MessageBox.Show(
                                    "The upgrade was completed successfully but there is still $" + remainder.ToString("0.00") + " of upgrade credit remaining.  It's possible you selected less features than you did when you purchased the upgrade.\r\n\r\n"
                                    + "If so, select the remaining features and hit Apply again using the same upgrade code to complete the upgrade.",
                                    "Possible Partial Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            return true;
                        }

                        // Send and confirm
                        if (SendUpgradePacketToController(dc, cuo))
                        {
                            // Read Back features
                            if (ReadFeaturesFromControllerUsingDC(dc, cuo) == true)
                            {
                                // SendUpgradePacketToController has already read the features back
                                // once, and this second read refreshes cuo again. The upgrade
                                // counts only if all three bytes match those saved before Clear;
                                // for example, requesting 3 for Feature2 but reading back 1 is
                                // reported as an error.
                                if (feature1 == cuo.Feature1Byte && feature2 == cuo.Feature2Byte && feature3 == cuo.Feature3Byte)
                                {
                                    cuo.SetStatus("Features updated successfully.", Color.Green);

                                    if (upgradeCode != null && remainder > 0)
                                    {
                                        MessageBox.Show(
                                            "The upgrade was completed successfully but there is still $" + remainder.ToString("0.00") + " of upgrade credit remaining.  It's possible you selected less features than you did when you purchased the upgrade.\r\n\r\n"
                                            + "If so, select the remaining features and hit Apply again using the same upgrade code to complete the upgrade.",
                                            "Possible Partial Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    }
                                    return true;  // SUCCESS
                                }
                                else
                                {
                                    cuo.SetStatus("Features update error, current features below.", Color.Red);
                                }
                            }
                        }
                        else
                        {
                            // Only a failed send shows the retry code; a failed read-back or a
                            // byte mismatch only sets the status.
                            MessageBox.Show("There was an error applying the upgrade to the controller.  Please use the 10 digit retry code below to retry the upgrade.  Please WRITE THIS DOWN before hitting ok so you can retry the upgrade without being charged again.\r\n\r\nRetry Code: " + gRetryCode, "Upgrade Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error loading the encrypted upgrade packet");
                    }
                    // Reached by every failure after a code-0 reply. With gPkt null, the next
                    // attempt stops at the Get Info check until the device is read again.
                    gPkt = null;  // Don't allow it to be retried
                }
                else
                {
                    // Nonzero codes below 100 show the server's message and keep gPkt, so the same
                    // request can be made again.
                    MessageBox.Show(resultMessage, "Error");
                }
            }
            else
            {
                // postXMLData has already shown its own message; this branch only adds a status
                // line and blocks a repeat.
                cuo.SetStatus("Features update error.", Color.Red);
                gPkt = null;  // Don't allow it to be retried
            }
            return false;
        }

        /*************************************************************************
         * This parses the XML string and returns the instance of features
         * Input: XML string
         * Output: True on success, else false.
         * 
         ************************************************************************/
        static private bool ReadFeaturePricesFromXmlString(out FeaturePrices df, string xml)
        {
            // df is set to null first because an out parameter must be assigned on every path,
            // including the catch.
            df = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(FeaturePrices));
                using (TextReader textReader = new StringReader(xml))
                {
                    // The XML's root element must match FeaturePrices. Any failure, whatever its
                    // exception type, becomes a message box and a false result.
                    df = (FeaturePrices)deserializer.Deserialize(textReader);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error parsing the xml of the Device Features.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /*************************************************************************
         * This parses the XML file and returns the instance of features
         * Input: Full path to file
         * Output: True on success or missing file, false on a parse error.
         * 
         ************************************************************************/
        static private bool ReadFeaturePricesFromXmlFile(out FeaturePrices fp, string filePath)
        {
            // A missing file is not an error: the method returns true with fp still null, so
            // callers must check fp as well as the result.
            fp = null;

            // Validate
            if (File.Exists(filePath))
            {
                try
                {
                    // Open existing file for reading
                    XmlSerializer deserializer = new XmlSerializer(typeof(FeaturePrices));
                    using (TextReader textReader = new StreamReader(filePath))
                    {
                        fp = (FeaturePrices)deserializer.Deserialize(textReader);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Error parsing the xml of the Device Features.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /*************************************************************************
         * Create a default feature prices file
         * Input: Path to output file
         * 
         * 
         ************************************************************************/
        static public void InitDeviceFeaturesFile(string path)
        {
            //
            // Example device with one feature byte
            //
            FeaturePrices fp = new FeaturePrices();

            // Builds a sample with one device, model 217, whose first feature byte offers a single
            // zero-cost choice with byte value 0; Feature2 and Feature3 stay null.
            FeaturePrices.Device device = new FeaturePrices.Device();
            device.Model = 217;
            device.Feature1 = new FeaturePrices.FeatureByte();
            device.Feature1.Label = "Outputs";
            device.Feature1.Type = "Dropdown";

            FeaturePrices.Feature f = new FeaturePrices.Feature();
            f.Label = "No Outputs";
            f.ByteValue = 0;
            f.Cost = 0;
            device.Feature1.Features.Add(f);

            fp.Devices.Add(device);

            XmlSerializer serializer = new XmlSerializer(typeof(FeaturePrices));
            // StreamWriter given a path creates the file or truncates an existing one, so any
            // earlier file at that path is overwritten.
            TextWriter textWriter = new StreamWriter(path);
            serializer.Serialize(textWriter, fp);
            textWriter.Close();
        }

        /*************************************************************************
         * Fetch the feature pricing from our online server.
         * Output: False if the request fails or the pricing format is not ours
         * 
         * 
         ************************************************************************/
        public bool FetchFeaturePricing(string account)
        {
            // The account is passed in rather than read from gAccountKey;
            // DoWeHaveCurrentFeaturePricing passes gAccountKey.
            string requestXml = "";
            requestXml += "<?xml version='1.0'?>\r\n";
            requestXml += "<Document>\r\n";
            requestXml += "  <RequestPriceList>\r\n";
            requestXml += "    <APIVersion>" + gApiVersion.ToString() + "</APIVersion>";
            requestXml += "    <Account>" + account + "</Account>\r\n";
            requestXml += "  </RequestPriceList>\r\n";
            requestXml += "</Document>\r\n";

            XmlDocument xmlDoc;
            if(postXMLData(gUrl, requestXml, out xmlDoc))
            {
                int resultCode = Int32.Parse(xmlDoc.SelectSingleNode("Response/Status/Code").InnerText);
                string resultMessage = xmlDoc.SelectSingleNode("Response/Status/Message").InnerText;

                if (resultCode == 0)
                {
                    // InnerXml takes the markup inside Pricing, so the service must nest a
                    // complete FeaturePrices element there.
                    string pricing = xmlDoc.SelectSingleNode("Response/Pricing").InnerXml;
                    // The out argument writes straight into gFP, so a failed parse replaces any
                    // earlier pricing with null. The null check also covers a deserializer that
                    // returns null.
                    if (ReadFeaturePricesFromXmlString(out gFP, pricing) == false || gFP == null)
                    {
                        gFP = null;
                        return false;
                    }
                    // Any Version other than OurVersionNumber is rejected; for example, a list
                    // marked 2 fails against 1. gFP is cleared so the unrecognised list is not
                    // used.
                    if(gFP.Version != FeaturePrices.OurVersionNumber)
                    {
                        MessageBox.Show("The pricing format has changed.  Please update this application so it can understand the latest format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        gFP = null;
                        return false;
                    }
                    return true;
                }
                else
                {
                    MessageBox.Show("Unknown error:\r\nMessage: " + resultMessage + "\r\nCode: " + resultCode.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return false;
        }

        /*************************************************************************
         * Perform an HTTP Post of XML data to a destination URL.
         * Inputs: 
         *	string destinationUrl - where to call
         *	string requestXml - the request XML
         * Output:
         *	XmlDocument xmlDoc - Result of the service operation
         * Returns:
         *	bool - Success of the call and loading the string
         * 
         ************************************************************************/
        private bool postXMLData(string destinationUrl, string requestXml, out XmlDocument xmlDoc)
        {
            xmlDoc = null;

            // Allow TLS
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Create Request
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(destinationUrl);
            // ASCII encoding yields one byte per character, so ContentLength below equals the
            // request's character count.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(requestXml);
            request.ContentType = "text/xml; encoding='utf-8'";
            request.ContentLength = bytes.Length;
            request.Method = "POST";

            // Get the response.
            HttpWebResponse response;
            try
            {
                // Stream input
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                // Connection failures, and the error statuses that HttpWebRequest raises as
                // exceptions, land in the catch below, which shows the exception text.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error communicating with server ...\r\n\r\n" + ex.Message, "Upgrade Request Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Only a status of exactly OK is read. Any other status that did not throw closes the
            // response and returns false without a message.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Transform the stream to a string
                Stream receiveStream = response.GetResponseStream();
                StreamReader readStream = new StreamReader(receiveStream);
                string resultString = readStream.ReadToEnd();
                response.Close();

                // Load it up in an XML doc
                xmlDoc = new XmlDocument();
                // A null XmlResolver stops LoadXml from fetching external DTDs or entities named
                // in the reply.
                xmlDoc.XmlResolver = null;
                try
                {
                    // Extract the result into a string
                    xmlDoc.LoadXml(resultString);
                }
                catch (Exception)
                {
                    // The raw reply text is shown when it does not parse as XML.
                    MessageBox.Show(resultString, "XML Parse Error");
                    return false;
                }

                // Codes of 100 and above are handled here once for all callers, so their own
                // checks see only codes below 100. Code 211 gets its own message about upgrade
                // code credit.
                int resultCode = Int32.Parse(xmlDoc.SelectSingleNode("Response/Status/Code").InnerText);
                string resultMessage = xmlDoc.SelectSingleNode("Response/Status/Message").InnerText;

                // 100 and above mean unrecoverable error
                if (resultCode >= 100)
                {
                    if (resultCode == 211)
                        MessageBox.Show("That upgrade code does not have enough credit for the upgrade you are requesting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBox.Show("Error:\r\nMessage: " + resultMessage + "\r\nCode: " + resultCode.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // xmlDoc is set on this path, and callers read it only after a true result.
                return true;
            }
            response.Close();
            return false;
        }

        public void PurchaseUpgradeCode(ucFeatureControls cuo)
        {
            // The purchase page is opened only when the controls hold a selection that differs
            // from the device's current features.
            if (ValidateFields(cuo) == false)
                return;

            if (MessageBox.Show("You'll now be taken to our website to purchase the upgrade.  Once payment has been received you will be emailed an upgrade code you can enter below.\r\n\r\n"
                + "Would you like to proceed?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The quoted cost is appended with two decimals; for example, 49.5 becomes 49.50
                // at the end of the query string.
                string url = gPurchaseCodeUrl + cuo.QuotedCost.ToString("0.00");
                // Major versions above 5 open the URL with the shell's default handler; version 5
                // and below start IEXPLORE with the URL as its argument.
                if (Environment.OSVersion.Version.Major > 5)
                {
                    System.Diagnostics.Process.Start(url);
                }
                else
                {
                    System.Diagnostics.Process.Start("IEXPLORE", url);
                }
            }
        }

        public void RequestUpgradeByEmail(ucFeatureControls cuo, string email)
        {
            //
            // Validations
            //
            if (ValidateFields(cuo) == false)
                return;

            // IsValidEmail anchors on the whole string, so surrounding spaces or extra text fail
            // the check.
            if (IsValidEmail(email) == false)
            {
                MessageBox.Show("That's not a valid email address.");
                return;
            }

            if (gPkt == null || gPkt.Info_DeviceModel == 0)
            {
                MessageBox.Show("You must run Get Info first.");
                return;
            }

            //
            // We add the quote which was displayed so we make sure
            // that is what we actually charge for (can't have someone mod the pricing file without us
            // knowing about orders that don't match the website pricing
            //
            string requestXml = "";
            requestXml += "<?xml version='1.0'?>\r\n";
            requestXml += "<Document>\r\n";
            requestXml += "  <RequestUpgrade>\r\n";
            requestXml += "    <APIVersion>" + gApiVersion.ToString() + "</APIVersion>";
            requestXml += "    <From>\r\n";
            requestXml += "      <Email>" + email + "</Email>\r\n";
            requestXml += "    </From>\r\n";
            requestXml += "    <Quote>" + cuo.QuotedCost.ToString() + "</Quote>";
            requestXml += "    <GetInfoFile>" + gPkt.GetRawDataAsHexString() + "</GetInfoFile>\r\n";
            requestXml += "    <UpgradeTo>\r\n";
            requestXml += "      <Text>" + cuo.FeatureText + "</Text>\r\n";
            requestXml += "      <Feature1>" + cuo.Feature1Byte.ToString() + "</Feature1>\r\n";
            requestXml += "      <Feature2>" + cuo.Feature2Byte.ToString() + "</Feature2>\r\n";
            requestXml += "      <Feature3>" + cuo.Feature3Byte.ToString() + "</Feature3>\r\n";
            requestXml += "    </UpgradeTo>\r\n";
            requestXml += "  </RequestUpgrade>\r\n";
            requestXml += "</Document>\r\n";
            
            XmlDocument xmlDoc;
            if(postXMLData(gUrl, requestXml, out xmlDoc))
            {
                int resultCode = Int32.Parse(xmlDoc.SelectSingleNode("Response/Status/Code").InnerText);
                string resultMessage = xmlDoc.SelectSingleNode("Response/Status/Message").InnerText;

                // Here success is code 1, not 0. Code 0 and other codes below 100 end silently,
                // while codes of 100 and above were already shown by postXMLData.
                if (resultCode == 1)
                {
                    MessageBox.Show("Your quote submission was successful. You should receive an email from us within one business day.", "Success", MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Shared guard for the purchase and email requests; RequestInstantUpgrade repeats the same
        /// check inline.
        /// </summary>
        private bool ValidateFields(ucFeatureControls fc)
        {
            if (fc.AreFeaturesValid() == false)
            {
                MessageBox.Show("You haven't selected any upgrades.  Those features are what the controller has now.", "Option Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool CopyUpgradePacketToSDCard(string gDrivePath)
        {
            try
            {
                // GETINFO.BIN is deleted before UPGRADE.BIN is written, so a failed save after the
                // delete leaves neither file on the card.
                if (File.Exists(gDrivePath + "GETINFO.BIN"))
                {
                    File.Delete(gDrivePath + "GETINFO.BIN");
                }

                // A false save is reported like an exception, with the retry code.
                if (gPkt.SaveToBinaryFile(gDrivePath + "UPGRADE.BIN"))
                {
                    MessageBox.Show("The upgrade file has been downloaded and copied to the SD card.  Eject the SD card and insert it into the controller to apply the upgrade.  After a few seconds the controller will have the new features and the SD card can be removed.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    throw new IOException("UPGRADE.BIN was not saved.");
                }
            }
            catch (Exception)
            {
                // gRetryCode is set only by RequestInstantUpgrade; a null value adds nothing to
                // the message text.
                MessageBox.Show("There was an error copying the upgrade file to the SD card.  Please use the 10 digit retry code below to retry the upgrade.  Please WRITE THIS DOWN before hitting ok so you can retry the upgrade without being charged again.\r\n\r\nRetry Code: " + gRetryCode, "Upgrade Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /*************************************************************************
         * Combo box items for each additional item/packages for a device
         ************************************************************************/
        public class ComboBoxNameUpgradeItem
        {
            /// <summary>
            /// Pairs a display name with output and feature byte values. ToString returns Name
            /// because a ComboBox shows each item's ToString text.
            /// </summary>
            public string Name;
            public byte Outputs;
            public byte Features;
            public ComboBoxNameUpgradeItem(string name, byte outputs, byte features)
            {
                Name = name;
                Outputs = outputs;
                Features = features;
            }
            public override string ToString()
            {
                return Name;
            }
        }

        /*************************************************************************
         * Utilities
         * 
         ************************************************************************/

        static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
        }

        static bool IsValidUpgradeCode(string code)
        {
            // Matches three groups of five letters or digits joined by hyphens, 17 characters in
            // all, such as AB12C-3D4E5-F6G7H. IgnoreCase lets lower case through as well.
            return Regex.IsMatch(code, @"^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$", RegexOptions.IgnoreCase);
        }

    }
}
