/*
 * Parses a device-info byte block reported by a DMX device into typed fields. The first byte
 * selects one of three parser classes: two application layouts and one boot-loader layout. Each
 * parser keeps the raw array and decodes fields from fixed offsets on every property read.
 * BriretixDmxDeviceInfo wraps the chosen parser and adds formatted strings, flag bits and public
 * fields that are not derived from the bytes. Fields a layout lacks fall back to base-class
 * defaults of -1, 0 or an all -1 feature array.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Connect
{
	public class BriretixDmxDeviceInfo
	{
		/// <summary>
		/// Leaves the parser null, so every delegating property throws NullReferenceException until
		/// LoadBytes succeeds.
		/// </summary>
		public BriretixDmxDeviceInfo()
		{
		}

		public BriretixDmxDeviceInfo(byte[] fromBytes)
		{
			LoadBytes(fromBytes);
		}

		/// <summary>
		/// Layout byte 1 or 2 means application firmware, 129 means the boot loader; any other
		/// value throws and leaves the previous parser and its loader flag in place.
		/// </summary>
		public void LoadBytes(byte[] bytes)
		{
			// Cleared first so that a successful application layout reports false even when the
			// previous parse was a boot-loader block.
			InBootLoader = false;

			// The parser stores this array itself, not a copy, so later changes to it show up in
			// every property and in RawBytes.
			if (bytes[0] == 1) ourDevInfo = new DeviceInfoAppV1(bytes);
			else if (bytes[0] == 2) ourDevInfo = new DeviceInfoAppV2(bytes);
			else if (bytes[0] == 129)
			{
				ourDevInfo = new DeviceInfoLoaderV1(bytes);
				InBootLoader = true;
			}
			else
			{
				InBootLoader = ourDevInfo is DeviceInfoLoaderV1;
				throw new Exception("Invalid DeviceInfo Layout Byte");
			}
			
		}

		public byte[] RawBytes { get { return ourDevInfo.rb; } }
		public bool InBootLoader { get; private set; }

		public DeviceInfoBase DeviceInfoObject { get { return ourDevInfo; } }

		public int Layout { get { return ourDevInfo.Layout; } }
		public int Model { get { return ourDevInfo.Model; } }
		public ushort ModelRevision { get { return ourDevInfo.ModelRevision; } }

		public byte ModelRevisionMSB { get { return (byte)(ourDevInfo.ModelRevision >> 8); } }

		public ushort LoaderVersion { get { return ourDevInfo.LoaderVersion; } }
		public string LoaderVersionString
		{
			get
			{
				// BitConverter uses machine byte order. On a little-endian host l[1] is the high
				// byte, so 0x0105 reads as 1.05.
				var l = BitConverter.GetBytes(ourDevInfo.LoaderVersion);
				return string.Format("{0:X}.{1:X2}", l[1], l[0]);
			}
		}

		public ushort FirmwareVersion { get { return ourDevInfo.FirmwareVersion; } }
		public string FirmwareVersionString
		{
			get
			{
				// Zero is treated as no application firmware. Otherwise rb[7]=0x10 and rb[8]=0x02
				// give 0x0210, which reads as 2.10 on a little-endian host.
				if (FirmwareVersion > 0)
				{
					var l = BitConverter.GetBytes(ourDevInfo.FirmwareVersion);
					return string.Format("{0:X}.{1:X2}", l[1], l[0]);
				}
				return "NONE";
			}
		}

		public byte[] BriretixSN_Bytes { get { return ourDevInfo.BriretixSN_Bytes; } }
		/// <summary>
		/// The six serial bytes as uppercase hex without separators, so 01-AB-... becomes 01AB...;
		/// fewer than six bytes makes BitConverter.ToString throw.
		/// </summary>
		public string BriretixSN { get { return BitConverter.ToString(ourDevInfo.BriretixSN_Bytes, 0, 6).Replace("-", ""); } }

		public int DMXAddress { get { return ourDevInfo.DMXAddress; } }
		public int DMXFootprint { get { return ourDevInfo.DMXFootprint; } }

		/// <summary>
		/// Bits 0 to 3 of the flags byte. The boot-loader layout keeps the base default of 0, so
		/// all four read false there.
		/// </summary>
		public bool InstallerLocked { get { return (ourDevInfo.Flags & 0x1) > 0; } }
		public bool WriteProtected { get { return (ourDevInfo.Flags & 0x2) > 0; } }
		public bool isMasterDevice { get { return (ourDevInfo.Flags & 0x4) > 0; } }
		public bool isControllerOnInternalMemory { get { return (ourDevInfo.Flags & 0x8) > 0; } }

        public string FeatureByte0ValueString
        {
            get
            {
                // -1 is the field default, meaning no value has been assigned.
                if (this.ProvisionedOutputs == -1) return "Unknown";
                else if (this.ProvisionedOutputs == 0) return "Not Provisioned";
                return this.ProvisionedOutputs.ToString();
            }
        }

        public string FeatureByte1ValueString
        {
            get
            {
                // Unlike the outputs string, zero is shown here as the number 0.
                if (this.ProvisionedDmxChannels == -1) return "Unknown";
                return this.ProvisionedDmxChannels.ToString();
            }
        }

        public override string ToString()
		{
			return this.BriretixSN;
		}

		public string PositionString
		{
			get
			{
				// Position defaults to -1, so an unplaced device yields an empty string.
				if (Position >= 0) return Position.ToString();
				return "";
			}
		}

		DeviceInfoBase ourDevInfo;

		/// <summary>
		/// LoadBytes neither reads nor writes these fields, so they keep their values when the
		/// bytes are reloaded.
		/// </summary>
		public object DeviceBase;
		public int Position = -1;
		public bool FirmwareOld = false;
		public int ProvisionedOutputs = -1;
		public int ProvisionedDmxChannels = -1;

	}

	public abstract class DeviceInfoBase
	{
		public abstract int Layout { get; }
		public abstract int Model { get; }
		public abstract ushort ModelRevision { get; }
		public abstract ushort LoaderVersion { get; }
		public abstract ushort FirmwareVersion { get; }
		public abstract byte[] BriretixSN_Bytes { get; }

		/// <summary>
		/// Defaults for fields the boot-loader layout lacks; -1 marks an absent value.
		/// </summary>
		public virtual int DMXAddress { get { return -1; } }
		public virtual int DMXFootprint { get { return -1; } }
		public virtual byte Flags { get { return 0; } }
		public virtual int Mode { get { return -1; } }
		public virtual int[] Features { get { return new int[] {-1,-1,-1}; } }

		protected DeviceInfoBase() { }

		public byte[] rb;
	}

	public class DeviceInfoLoaderV1 : DeviceInfoBase
	{
		public DeviceInfoLoaderV1(byte[] fromBytes)
		{
			rb = fromBytes;
		}

		public override int Layout { get { return rb[0]; } }
		/// <summary>
		/// BitConverter reads in machine byte order, while FirmwareVersion explicitly takes rb[7]
		/// as the low byte and rb[8] as the high byte.
		/// </summary>
		public override int Model { get { return BitConverter.ToUInt16(rb, 1); } }
		public override ushort ModelRevision { get { return BitConverter.ToUInt16(rb, 3); } }
		public override ushort LoaderVersion { get { return BitConverter.ToUInt16(rb, 5); } }
		public override ushort FirmwareVersion { get { return (ushort)(rb[8] * 256 + rb[7]); } }
		/// <summary>
		/// The serial sits at bytes 9-14, and a new array is built on each read.
		/// </summary>
		public override byte[] BriretixSN_Bytes { get { return rb.Skip(9).Take(6).ToArray(); } }
	}

	public class DeviceInfoAppV1 : DeviceInfoBase
	{
		public DeviceInfoAppV1(byte[] fromBytes)
		{
			rb = fromBytes;
		}

		public override int Layout { get { return rb[0]; } }
		public override int Model { get { return BitConverter.ToUInt16(rb, 1); } }
		public override ushort ModelRevision { get { return BitConverter.ToUInt16(rb, 3); } }
		public override ushort LoaderVersion { get { return BitConverter.ToUInt16(rb, 5); } }
		public override ushort FirmwareVersion { get { return (ushort)(rb[8] * 256 + rb[7]); } }
		/// <summary>
		/// Address at bytes 9-10 and serial at 12-17, the reverse of V2, which puts the serial at
		/// 9-14 and the address at 15-16.
		/// </summary>
		public override int DMXAddress { get { return BitConverter.ToUInt16(rb, 9); } }
		public override int DMXFootprint { get { return rb[11]; } }
		public override byte[] BriretixSN_Bytes { get { return rb.Skip(12).Take(6).ToArray(); } }
		public override byte Flags { get { return rb[18]; } }
		public override int Mode { get { return rb[19]; } }
		/// <summary>
		/// Bytes 20-22 as ints. A block shorter than 23 bytes yields three -1 values instead.
		/// </summary>
		public override int[] Features { get { return (rb.Length >= 23) ? rb.Skip(20).Take(3).ToArray().Select(x => (int)x).ToArray() : new int[] { -1, -1, -1 }; } }
	}
	
	public class DeviceInfoAppV2 : DeviceInfoBase
	{
		public DeviceInfoAppV2(byte[] fromBytes)
		{
			rb = fromBytes;
		}

		public override int Layout { get { return rb[0]; } }
		public override int Model { get { return BitConverter.ToUInt16(rb, 1); } }
		public override ushort ModelRevision { get { return BitConverter.ToUInt16(rb, 3); } }
		public override ushort LoaderVersion { get { return BitConverter.ToUInt16(rb, 5); } }
		public override ushort FirmwareVersion{ get { return (ushort)(rb[8] * 256 + rb[7]); } }
		public override byte[] BriretixSN_Bytes { get { return rb.Skip(9).Take(6).ToArray(); } }
		/// <summary>
		/// Here the DMX fields follow the serial, at bytes 15-17, ahead of the shared flags and
		/// mode.
		/// </summary>
		public override int DMXAddress { get { return BitConverter.ToUInt16(rb, 15); } }
		public override int DMXFootprint { get { return rb[17]; } }
		public override byte Flags { get { return rb[18]; } }
		public override int Mode { get { return rb[19]; } }
		public override int[] Features { get { return (rb.Length >= 23) ? rb.Skip(20).Take(3).ToArray().Select(x => (int)x).ToArray() : new int[] {-1,-1,-1}; } }
	}
}
