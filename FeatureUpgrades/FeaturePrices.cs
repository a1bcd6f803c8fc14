/*
 * Holds the price list that FeaturePricing deserializes from the service's XML with XmlSerializer:
 * a format version, a discount, a downgrade flag and, per device model, up to three feature bytes,
 * each listing its selectable byte values with a label and a cost.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FeatureUpgrades
{
    public class FeaturePrices
    {
        /// <summary>
        /// XmlSerializer never writes const fields, so this value never appears in the XML;
        /// FeaturePricing rejects any price list whose Version differs from it.
        /// </summary>
        [XmlIgnore]public const int OurVersionNumber = 1;
        public int Discount;
        public int Version;
        public bool DowngradeRights;
        public List<Device> Devices;

        public FeaturePrices()
        {
            this.Discount = 0;
            this.Version = 0;
            this.DowngradeRights = false;
            this.Devices = new List<Device>();
        }

        public class Device
        {
            [XmlAttribute]
            public UInt32 Model;
            public string DeviceName;
            public FeatureByte Feature1;
            public FeatureByte Feature2;
            public FeatureByte Feature3;

            public Device()
            {
                this.Model = 0;
            }
        }

        public class FeatureByte
        {
            [XmlAttribute]
            public string Label;
            [XmlAttribute]
            public string Type;
            public List<Feature> Features;
            public FeatureByte()
            {
                this.Features = new List<Feature>();
            }
        }

        public class Feature
        {
            public string Label;
            [XmlAttribute]
            public byte ByteValue;
            public decimal Cost;
            public Feature()
            {
            }
        }
    }
}
