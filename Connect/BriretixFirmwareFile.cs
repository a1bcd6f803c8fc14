/*
 * Reads the 16-byte trailer of a firmware file and decodes model, revision and bootloader
 * capability fields from it. The properties read gSig as it stands, so they describe a file only
 * after ReadFirmwareFile has loaded it. A file is valid only when its first two trailer bytes,
 * read in machine byte order, equal 0x1a55. Bytes 2-3 hold the model number, 4-5 the revision,
 * byte 7 the capability flags, and byte 9 the baud, packet-length and delay codes.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace Connect
{
    public class BriretixFirmwareFile
    {
        private const int LOADER_CAP1_SD = 8;
        private const int LOADER_CAP1_SERIAL_RX = 16;
        private const int LOADER_CAP1_SERIAL_RXTX = 32;
        private const int LOADER_CAP2_SERIAL_BAUD_9600 = 0;
        private const int LOADER_CAP2_SERIAL_BAUD_250000 = 1;
        private const int LOADER_CAP2_SERIAL_PACKET_LENGTH_32 = 0;
        private const int LOADER_CAP2_SERIAL_PACKET_LENGTH_64 = 2;
        private const int LOADER_CAP2_SERIAL_PACKET_LENGTH_128 = 4;
        private const int LOADER_CAP2_SERIAL_PACKET_LENGTH_256 = 6;
        private const int LOADER_CAP2_SERIAL_PACKET_DELAY_SHORT = 0;
        private const int LOADER_CAP2_SERIAL_PACKET_DELAY_MEDIUM = 8;
        private const int LOADER_CAP2_SERIAL_PACKET_DELAY_LONG = 16;

        byte[] gSig = new byte[16];

        public ushort ModelNumber
        {
            get
            {
                return BitConverter.ToUInt16(gSig, 2);
            }
        }

        public ushort ModelRevision
        {
            get
            {
                return BitConverter.ToUInt16(gSig, 4);
            }
        }

        public bool SupportsSerialUpdates
        {
            get
            {
                // Bit 0x10 of byte 7. SupportsSerialTx tests bit 0x20 of the same byte, and
                // BootloaderV3UpdateTask uses that bit to choose ACK mode.
                if ((gSig[7] & LOADER_CAP1_SERIAL_RX) > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public bool SupportsSerialTx
        {
            get
            {
                if ((gSig[7] & LOADER_CAP1_SERIAL_RXTX) > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public bool PlatformIsPCH
        {
            get
            {
                // Bit 0x80 of byte 7. PlatformIsPCM is just its inverse, so any file without this
                // bit counts as PCM and gets halved block addresses during upload.
                if ((gSig[7] & 128) > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public bool PlatformIsPCM
        {
            get
            {
                return !PlatformIsPCH;
            }
        }

        public int BaudRate
        {
            get
            {
                // Bit 0 of byte 9 picks 9600 or 250000; a one-bit mask cannot reach the default
                // case.
                switch (gSig[9] & 1)
                {
                    case LOADER_CAP2_SERIAL_BAUD_9600:
                        return 9600;

                    case LOADER_CAP2_SERIAL_BAUD_250000:
                        return 250000;

                    default:
                        return 0;
                }
            }
        }

        public int PacketSize
        {
            get
            {
                // Bits 1-2 of byte 9, and every masked value has a case; for byte 9 = 0x0C, 0x0C &
                // 6 = 4 gives 128-byte blocks.
                switch (gSig[9] & 6)
                {
                    case LOADER_CAP2_SERIAL_PACKET_LENGTH_32:
                        return 32;

                    case LOADER_CAP2_SERIAL_PACKET_LENGTH_64:
                        return 64;

                    case LOADER_CAP2_SERIAL_PACKET_LENGTH_128:
                        return 128;

                    case LOADER_CAP2_SERIAL_PACKET_LENGTH_256:
                        return 256;

                    default:
                        return 0;
                }
            }
        }

        public int PacketDelayMs
        {
            get
            {
                // Bits 3-4 of byte 9. With byte 9 = 0x0C, 0x0C & 0x18 = 8 gives 130 ms, while both
                // bits set (0x18) falls to the default case and returns 0.
                switch (gSig[9] & 0x18)
                {
                    case LOADER_CAP2_SERIAL_PACKET_DELAY_SHORT:
                        return 25;

                    case LOADER_CAP2_SERIAL_PACKET_DELAY_MEDIUM:
                        return 130;

                    case LOADER_CAP2_SERIAL_PACKET_DELAY_LONG:
                        return 200;

                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Returns false silently when the file does not exist, shows a message and returns false
        /// when the signature is wrong, and returns true otherwise. gSig is overwritten before the
        /// check, so a failed signature still leaves the new trailer bytes in place.
        /// </summary>
        public bool ReadFirmwareFile(string firmfile)
        {
            if (File.Exists(firmfile))
            {
                gSig = new byte[16];

                using (FileStream fs = new FileStream(firmfile, FileMode.Open, FileAccess.Read))
                {
                    // Seeks 16 bytes back from the end, so on a file shorter than that Seek
                    // throws.
                    fs.Seek(-16, SeekOrigin.End);
                    fs.Read(gSig, 0, 16);
                }

                if (BitConverter.ToUInt16(gSig, 0) != 0x1a55)
                {
                    MessageBox.Show("Firmwares signature not found");
                    return false;
                }

                return true;
            }

            return false;
        }

    }
}
