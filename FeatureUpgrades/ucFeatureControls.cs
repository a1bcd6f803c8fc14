/*
 * Shows a device's three feature bytes as editable choices and turns the user's picks into new
 * feature bytes and a price. SetupForDevice looks up the model in FeaturePrices and builds one row
 * per supported byte: a dropdown for a list of values or checkboxes for bit flags. Every change
 * calls FeatureOptionChanged, which applies the model rule, recomputes the target byte and cost
 * difference of each byte through CalcCostAndToByte, and applies the discount. Callers read the
 * result through the properties and can force selections with SetFeaturesTo, while Clear resets
 * all state between devices.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FeatureUpgrades
{
    public partial class ucFeatureControls : UserControl
    {
        /// <summary>
        /// Suffix appended to the dropdown text of the device's present value.
        /// </summary>
        const string CurrentFeature = " <- Current";
        /// <summary>
        /// Checkbox for one bit flag: Value is its mask, Cost its price, and CurrentlyOn records
        /// whether the device already had the bit set.
        /// </summary>
        private class FeatureCheckBox : CheckBox
        {
            public byte Value;
            public decimal Cost;
            public bool CurrentlyOn;
            public FeatureCheckBox(byte value, decimal cost)
            {
                Value = value;
                Cost = cost;
            }
        }
        /// <summary>
        /// Dropdown entry for one whole byte value; the ComboBox displays ToString, so the entry
        /// marked Current shows the suffix.
        /// </summary>
        private class FeatureItem
        {
            public string Name;
            public byte Value;
            public decimal Cost;
            public bool Current;
            public FeatureItem(string name, byte value, decimal cost)
            {
                Name = name;
                Value = value;
                Cost = cost;
                Current = false;
            }

            public string Description
            {
                get { return this.Name; }
            }
            public override string ToString()
            {
                if (Current)
                    return Name + CurrentFeature;
                else
                    return Name;
            }
        }
        private string gFromText;
        private ushort gModel;
        /// <summary>
        /// gFromBytes holds the bytes the device has now and gToBytes the bytes selected;
        /// AreFeaturesValid compares them.
        /// </summary>
        byte[] gFromBytes, gToBytes;
        private string[] gFeatureTexts;
        private decimal[] gCosts;
        /// <summary>
        /// For each feature index at most one of these is filled, a ComboBox for a Dropdown byte or
        /// a checkbox array for a Checkbox byte; both stay null for a byte the device lacks.
        /// </summary>
        private ComboBox[] gFtrCmbs;
        private FeatureCheckBox[][] gFtrCbs;
        private FeaturePrices gFP;
        private decimal gQuotedCost;
        private FeaturePrices.Device gDev;
        private string gAllFeatureText;

        /// <summary>
        /// Screen DPI over 96; at 144 DPI this is 1.5, and a dropdown becomes 225 pixels wide.
        /// </summary>
        private float gScalingFactor;
        public ucFeatureControls()
        {
            InitializeComponent();

            using (var graph = CreateGraphics())
            {
                gScalingFactor = graph.DpiX / 96;
            }

            lblStatus.Text = "";
            // Clear allocates the arrays, so the properties can be read before any device is set
            // up.
            Clear();
        }
        /// <summary>
        /// These read gToBytes, which hold the selected values once FeatureOptionChanged has run.
        /// </summary>
        public byte Feature1Byte{get{return gToBytes[0];}}
        public byte Feature2Byte { get { return gToBytes[1]; } }
        public byte Feature3Byte { get { return gToBytes[2]; } }
        public string FeatureText { get { return gAllFeatureText; } }
        public decimal QuotedCost { get { return gQuotedCost; } }
        public string CurrentFeatureText { get { return gFromText; } }
        public byte[] FromByteArray { get { return gFromBytes; } }
        public byte[] ToByteArray { get { return gToBytes; } }
        public UInt16 ControllerModel { get { return gModel; } }

        public void SetStatus(string text, Color clr)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = clr;
            lblStatus.Refresh();
        }
        public void SetStatusColor(Color clr)
        {
            lblStatus.ForeColor = clr;
            lblStatus.Refresh();
        }

        /// <summary>
        /// Controls are disposed from the end backward before the collection is cleared. Fresh
        /// arrays keep a previous device's selections from carrying over, while lblStatus keeps its
        /// text.
        /// </summary>
        public void Clear()
        {
            gModel = 0;
            gDev = null;
            gFromText = "NOT READ";
            tlp.RowStyles.Clear();
            tlp.RowCount = 0;
            for (int i = tlp.Controls.Count - 1; i >= 0; i--)
                tlp.Controls[i].Dispose();
            tlp.Controls.Clear();
            lblModel.Text = "";
            lblModel.Refresh();
            lblStatus.Refresh();

            //don't clear lblstatus
            
            gFtrCmbs = new ComboBox[3];
            gFtrCbs = new FeatureCheckBox[3][];
            gFromBytes = new byte[3];
            gToBytes = new byte[3];
            gCosts = new decimal[3];
            gFeatureTexts = new string[3];
            gAllFeatureText = "";
        }

        //If one feature changes other controls, this is where
        private void CustomDeviceControlLogic()
        {
            // Only for model 210: its second dropdown is usable only while the first has value
            // 0x08, and otherwise it is reset to its first item and locked. The reset fires
            // SelectedIndexChanged and re-enters FeatureOptionChanged, which stops because the
            // index is then already 0. Both of that model's first two features must be dropdowns.
            switch (gModel)
            {
                case 210:
                    {
                        if (((FeatureItem)gFtrCmbs[0].SelectedItem).Value == 0x08)
                        {
                            gFtrCmbs[1].Enabled = true;
                        }
                        else
                        {
                            gFtrCmbs[1].SelectedIndex = 0;
                            gFtrCmbs[1].Enabled = false;

                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// The model rule runs first so any forced reset counts in the totals. Example: differences
        /// of 50, 20 and 0 with a Discount of 10 give 70 × 0.9 = 63.00. If a byte fails, the status
        /// shows "Invalid Selections" and gQuotedCost keeps its earlier value.
        /// </summary>
        private void FeatureOptionChanged(bool bShowCost)
        {
            CustomDeviceControlLogic();
            decimal retail = 0;
            gAllFeatureText = "";
            for (int i = 0; i < 3; i++)
            {
                if (CalcCostAndToByte(i))
                {
                    retail += gCosts[i];
                    // Unsupported bytes leave their text null and are skipped; checkbox bytes
                    // always give a string.
                    if (gFeatureTexts[i] != null)
                        gAllFeatureText += "- " + gFeatureTexts[i] + "\r\n";
                }
                else
                {
                    lblStatus.Text = "Invalid Selections";
                    return;
                }
            }
            decimal discount = (100 - (decimal)gFP.Discount) / 100;
            retail *= discount;
            gQuotedCost = retail;
            if (bShowCost)
            {
                lblStatus.ForeColor = Color.Black;
                lblStatus.Text = String.Format("Upgrade Cost: ${0:0.00}", retail);
            }
        }

        /// <summary>
        /// Returns true without adding a row when the byte isn't supported, and false only when a
        /// dropdown can't show the present value. Handlers are attached after the initial selection
        /// or check, so building rows never triggers FeatureOptionChanged.
        /// </summary>
        private bool CreateControlsForFeatureByte(FeaturePrices.FeatureByte fb, byte currentValue, int FtrIdx)
        {
            if (fb == null)
                return true;    //not supported

            FlowLayoutPanel flp = new FlowLayoutPanel();
            flp.Dock = DockStyle.Fill;
            flp.WrapContents = true;
            flp.AutoSize = true;
     
            Label label = new Label();
            label.Text = fb.Label + ":";
            label.Anchor = AnchorStyles.Left;
            label.AutoSize = true;
            label.MinimumSize = new Size(100, 0);
            label.TextAlign = ContentAlignment.TopRight;
            flp.Controls.Add(label);
    
            //First figure out if the current byte is valid.
            //Then we can make the list of items and disallow the non-upgrades
            switch(fb.Type)
            {
                case "Dropdown":
                    {
                        ComboBox cmb = new ComboBox();
                        cmb.DropDownStyle = ComboBoxStyle.DropDownList;
                        cmb.Width = (int)(150 * gScalingFactor);

                        foreach(var f in fb.Features)
                        {
                            // Without downgrade rights only values at or above the present one are
                            // listed; the present value must be among the features, or no item
                            // gets selected.
                            if((gFP.DowngradeRights == true) || (f.ByteValue >= currentValue))
                            {
                                var item = new FeatureItem(f.Label, f.ByteValue, f.Cost);
                                if(f.ByteValue == currentValue)
                                    item.Current = true;
                                cmb.Items.Add(item);
                                if (item.Current)
                                    cmb.SelectedItem = item;
                            }
                        }
                        
                        if(cmb.SelectedIndex == -1)
                        {
                            MessageBox.Show("Can't set the current feature.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                            return false;
                        }

                        flp.Controls.Add(cmb);
                        gFtrCmbs[FtrIdx] = cmb;


                        cmb.SelectedIndexChanged += (object o, EventArgs e) => { FeatureOptionChanged(true); };
                        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    }
                    break;
                case "Checkbox":
                    {
                        gFtrCbs[FtrIdx] = new FeatureCheckBox[fb.Features.Count];
                        int i_cb = 0;

                        foreach(var f in fb.Features)
                        {
                            var cb = new FeatureCheckBox(f.ByteValue, f.Cost);
                            cb.AutoSize = true;
                            
                            cb.Text = f.Label;
                            // A box starts checked when any of its bits is set in the present
                            // byte; without downgrade rights that box is disabled so it can't be
                            // removed.
                            if ((currentValue & f.ByteValue) > 0)
                            {
                                cb.Checked = true;
                                cb.CurrentlyOn = true;
                                if (gFP.DowngradeRights == false)
                                    cb.Enabled = false;
                            }
                            cb.CheckedChanged += (object o, EventArgs e) => { FeatureOptionChanged(true); };
                            flp.Controls.Add(cb);
                            gFtrCbs[FtrIdx][i_cb++] = cb;
                        }

                        tlp.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
                    }
                    break;
            }
            // Keeps RowCount equal to the styles added so far, so the panel goes into the new last
            // row.
            tlp.RowCount = tlp.RowStyles.Count;
            tlp.Controls.Add(flp, 0, tlp.RowCount -1);
            return true;
        }
        /// <summary>
        /// Clear runs first, so a failed lookup or build leaves an empty control, and the first
        /// device with a matching model wins. gFP is set before the rows are built because
        /// CreateControlsForFeatureByte reads its DowngradeRights. FeatureOptionChanged(false) then
        /// fills gToBytes and the texts without showing a price, and since the selections still
        /// equal the device's bytes, that text becomes the current-feature text.
        /// </summary>
        public bool SetupForDevice(FeaturePrices fp, UInt16 model, byte f1, byte f2, byte f3)
        {
            Clear();
            //First find the FeaturePrices.Device based on the model
            foreach (FeaturePrices.Device d in fp.Devices)
            {
                if (d.Model == model)
                {
                    gDev = d;
                    break;
                }
            }
            //None found, thus device doesn't support features
            if (gDev == null)
            {
                MessageBox.Show("This model does not support feature upgrades.", "Device not Supported", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            gFP = fp;
            gFromBytes[0] = f1;
            gFromBytes[1] = f2;
            gFromBytes[2] = f3;
            gModel = model;
            lblModel.Text = "Device: " + gDev.DeviceName;

            tlp.SuspendLayout();
            if (CreateControlsForFeatureByte(gDev.Feature1, f1, 0) == false ||
                CreateControlsForFeatureByte(gDev.Feature2, f2, 1) == false ||
                CreateControlsForFeatureByte(gDev.Feature3, f3, 2) == false)
            {
                Clear();
                tlp.ResumeLayout(true);
                return false;
            }

            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowCount = tlp.RowStyles.Count;
            tlp.ResumeLayout(true);

            CustomDeviceControlLogic();

            FeatureOptionChanged(false);

            gFromText = gAllFeatureText;


            return true;
        }

        /// <summary>
        /// An unsupported byte accepts only 0. A dropdown value missing from the list, such as a
        /// downgrade hidden for lack of downgrade rights, falls through to return false. For
        /// checkboxes each box is set by whether its mask overlaps the value, disabled boxes
        /// included, and the result is always true. Setting SelectedIndex or Checked raises the
        /// change handlers, so the price updates too.
        /// </summary>
        private bool SetFeatureTo(FeaturePrices.FeatureByte fb, byte to, int ftrIdx)
        {
            if (fb == null)
            {
                if (to > 0) return false;
                //if no feature, nothing to set
                else return true;
            }

            if (fb.Type == "Dropdown")
            {
                ComboBox cmb = gFtrCmbs[ftrIdx];
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (((FeatureItem)cmb.Items[i]).Value == to)
                    {
                        cmb.SelectedIndex = i;
                        return true;
                    }
                }
            }
            if (fb.Type == "Checkbox")
            {
                for (int i = 0; i < gFtrCbs[ftrIdx].Length; i++)
                {
                    FeatureCheckBox cb = gFtrCbs[ftrIdx][i];
                    if ((to & cb.Value) > 0)
                    {
                        cb.Checked = true;
                    }
                    else
                    {
                        cb.Checked = false;
                    }
                }
                return true;
            }

            return false;
        }
        /// <summary>
        /// Needs a prior successful SetupForDevice for gDev. It stops at the first byte that fails,
        /// and bytes before it stay changed.
        /// </summary>
        public bool SetFeaturesTo(byte b1, byte b2, byte b3)
        {

            if (SetFeatureTo(gDev.Feature1, b1, 0) == false ||
                SetFeatureTo(gDev.Feature2, b2, 1) == false ||
                SetFeatureTo(gDev.Feature3, b3, 2) == false)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// True only when at least one selected byte differs from the device's present byte.
        /// </summary>
        public bool AreFeaturesValid()
        {
            if (gToBytes[0] == gFromBytes[0] &&
                gToBytes[1] == gFromBytes[1] &&
                gToBytes[2] == gFromBytes[2])
                return false;
            return true;
        }

        /// <summary>
        /// For a dropdown the byte is the selected value and the cost is the selected cost minus
        /// the present one, negative for a downgrade; for example a present cost of 100 and a
        /// selected cost of 250 give 150. It fails only when no present or selected item is found.
        /// </summary>
        private bool CalcCostAndToByte(int ftrIdx)
        {
            if (gFtrCmbs[ftrIdx] != null)
            {
                FeatureItem iFrom = null;
                FeatureItem iTo = null;
                
                ComboBox cmb = gFtrCmbs[ftrIdx];
                foreach (FeatureItem item in cmb.Items)
                {
                    if (item.Current)
                    {
                        iFrom = item;
                        break;
                    }
                }
                iTo = (FeatureItem)cmb.SelectedItem;
                if (iFrom == null || iTo == null)
                {
                    MessageBox.Show("Error calculating the price.", "Calculation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                gToBytes[ftrIdx] = iTo.Value;
                gCosts[ftrIdx] = iTo.Cost - iFrom.Cost;
                gFeatureTexts[ftrIdx] = iTo.Name;
                return true;

            }
            // For checkboxes the byte is the OR of the checked masks; newly checked boxes add
            // their cost and unchecked ones that were on subtract it. For example, boxes 0x01 (on,
            // cost 30) and 0x04 (off, cost 20), both checked, give 0x05 and 20. The text lists
            // Label=True/False pairs with the trailing comma trimmed.
            if (gFtrCbs[ftrIdx] != null)
            {
                decimal total = 0;
                byte ftrByteCalc = 0;
                gFeatureTexts[ftrIdx] = "";
                foreach (FeatureCheckBox cb in gFtrCbs[ftrIdx])
                {
                    if (cb.Checked == true)
                    {
                        ftrByteCalc |= cb.Value;
                    }
                    if (cb.CurrentlyOn == true && cb.Checked == false)
                    {
                        total -= cb.Cost;
                    }
                    else if (cb.CurrentlyOn == false && cb.Checked == true)
                    {
                        total += cb.Cost;
                    }
                    gFeatureTexts[ftrIdx] += cb.Text + "=" + cb.Checked.ToString() + ",";
                }
                gToBytes[ftrIdx] = ftrByteCalc;
                gCosts[ftrIdx] = total;
                this.gFeatureTexts[ftrIdx] = this.gFeatureTexts[ftrIdx].Trim(',');
            }
            // A byte with neither control keeps the zero byte and zero cost set by Clear.
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, before the base class
            // cleans up.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
