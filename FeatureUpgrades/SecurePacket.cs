/*
 * Holds one fixed 60-byte device message and converts it between named fields, a binary or hex
 * form, and an XTEA-encrypted form. Every property reads or writes a fixed offset of the single
 * raw_data buffer, so the field setters, Encrypt and the load methods all act on the same bytes.
 * InitCrypto must run before Encrypt, and before loading if the packet is to be decrypted. Each
 * load method copies bytes in and then runs ValidatePacket, which decrypts in place and checks the
 * checksum and marker bytes. Bytes 4 to 43 are encrypted, while the header, footer and the
 * read-only Info block at 48 to 59 stay in plain form.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace FeatureUpgrades
{
    public class SecurePacket
    {
        public enum MessageTypeEnum : byte { GET_INFO=0x01, UPGRADE=0x02 };
        /// <summary>
        /// The getter returns a fresh 4-byte copy of bytes 16 to 19, so changing the result leaves
        /// the packet alone; the setter copies the whole given array from offset 16, so bytes past
        /// its fourth overwrite the fields that follow.
        /// </summary>
        public byte[] MessageDataArray
        {
            get
            {
                byte[] output = new byte[4];
                Array.Copy(raw_data, 16, output, 0, output.Length);
                return output;
            }
            set
            {
                Array.Copy(value, 0, raw_data, 16, value.Length);
            }

        }
        /// <summary>
        /// ValidatePacket reports the not-supported header before any decryption, and only the
        /// plain header together with the plain footer is accepted as OK.
        /// </summary>
        public const ushort SECURE_MSG_HEADER = 0x5EC5;
        public const ushort SECURE_MSG_HEADER_NOT_SUPPORTED = 0x5E11;
        public const ushort SECURE_MSG_FOOTER = 0x5ECE;

        /// <summary>
        /// Framing bytes expected at offsets 48 and 59 around the unencrypted Info block.
        /// </summary>
        public const byte SECURE_MSG_INFO_HEADER = 0xAA;
        public const byte SECURE_MSG_INFO_FOOTER = 0x55;

        /// <summary>
        /// ENCRYPTION_OFFSET with RAW_DATA_SIZE - 20 gives the encrypted span: 40 bytes from offset
        /// 4, that is bytes 4 to 43, ten 32-bit words or five cipher blocks.
        /// </summary>
        private const int RAW_DATA_SIZE = 60;
        private const int ENCRYPTION_OFFSET = 4;

        /// <summary>
        /// Three feature bytes kept apart from any packet; LoadFromByteArray copies only the first
        /// three bytes of its argument, and RawArray returns the internal array itself, so writes
        /// through it change the features.
        /// </summary>
        public class SecureMessageGetInfo
        {
            private byte[] raw_data;

            public byte Feature1
            {
                get { return raw_data[0]; }
                set { raw_data[0] = value; }
            }
            public byte Feature2
            {
                get { return raw_data[1]; }
                set { raw_data[1] = value; }
            }
            public byte Feature3
            {
                get { return raw_data[2]; }
                set { raw_data[2] = value; }
            }

            public SecureMessageGetInfo()
            {
                raw_data = new byte[3];
            }
            public void LoadFromByteArray(byte[] array)
            {
                Array.Copy(array, raw_data, raw_data.Length);
            }
            public byte[] RawArray
            {
                get
                {
                    return raw_data;
                }
            }
        }

        /// <summary>
        /// Multi-byte fields are read and written in the machine's byte order through BitConverter,
        /// so both directions agree; Header takes bytes 0 and 1, and Version reads byte 1, the
        /// second byte of Header.
        /// </summary>
        private ushort Header
        {
            get { return BitConverter.ToUInt16(raw_data, 0); }
            set { PutUInt16IntoByteArray(value, raw_data, 0); }
        }
        private byte Version
        {
            get { return raw_data[1]; }
            set { raw_data[1] = value; }
        }
        /// <summary>
        /// Bytes 4 to 7, the first word of the encrypted span; Encrypt overwrites it with a fresh
        /// random value.
        /// </summary>
        public uint RandomNumber
        {
            get
            {
                return BitConverter.ToUInt32(raw_data, 4);
            }
            set
            {
                PutUInt32IntoByteArray(value, raw_data, 4);
            }
        }
        public byte MessageType
        {
            get { return raw_data[8]; }
            set { raw_data[8] = value; }
        }
        public ushort DeviceModel
        {
            get { return BitConverter.ToUInt16(raw_data, 9); }
            set { PutUInt16IntoByteArray(value, raw_data, 9); }
        }
        public byte DeviceRevision
        {
            get { return raw_data[11]; }
            set { raw_data[11] = value; }
        }
        public ushort FirmwareVersion
        {
            get { return BitConverter.ToUInt16(raw_data, 12); }
            set { PutUInt16IntoByteArray(value, raw_data, 12); }
        }
        /// <summary>
        /// Builds "high.low" in hex from bytes 13 and 12; on a little-endian machine a
        /// FirmwareVersion of 0x0105 gives "1.5".
        /// </summary>
        public string FirmwareVersionString
        {
            get { return String.Format("{0:X}.{1:X}", raw_data[13], raw_data[12]); }
        }
        public ushort SerialNumber
        {
            get { return BitConverter.ToUInt16(raw_data, 14); }
            set { PutUInt16IntoByteArray(value, raw_data, 14); }
        }
        /// <summary>
        /// Bytes 42 and 43 lie inside the encrypted span but outside the 38 bytes that CalculateSum
        /// adds up.
        /// </summary>
        private ushort MessageSum
        {
            get {return BitConverter.ToUInt16(raw_data, 42);}
            set { PutUInt16IntoByteArray(value, raw_data, 42); }
        }
        /// <summary>
        /// Bytes 46 and 47 lie past the encrypted span, so the footer reads the same before and
        /// after decryption.
        /// </summary>
        private ushort Footer
        {
            get { return BitConverter.ToUInt16(raw_data, 46); }
            set { PutUInt16IntoByteArray(value, raw_data, 46); }
        }
  
        /// <summary>
        /// The Info_ properties are read-only views of bytes 48 to 59, which Encode and Decode
        /// never touch, so they can be read without a key.
        /// </summary>
        private byte Info_Header
        {
            get { return raw_data[48]; }
        }
        public ushort Info_DeviceModel
        {
            get { return BitConverter.ToUInt16(raw_data, 49); }
        }
        public byte Info_DeviceRevision
        {
            get { return raw_data[51]; }
        }
        public ushort Info_FirmwareVersion
        {
            get { return BitConverter.ToUInt16(raw_data, 52); }
        }
        public string Info_FirmwareVersionString
        {
            get { return String.Format("{0:X}.{1:X}", raw_data[53], raw_data[52]); }
        }
        public ushort Info_SerialNumber
        {
            get { return BitConverter.ToUInt16(raw_data, 54); }
        }
        public byte Info_Feature1
        {
            get { return raw_data[56]; }
        }
        public byte Info_Feature2
        {
            get { return raw_data[57]; }
        }
        public byte Info_Feature3
        {
            get { return raw_data[58]; }
        }
        private byte Info_Footer
        {
            get { return raw_data[59]; }
        }

        /// <summary>
        /// The buffer starts all zero, so a new packet's Header is 0.
        /// </summary>
        public SecurePacket()
        {
            raw_data = new byte[RAW_DATA_SIZE];
        }
        public enum ValidateResult { OK = 0, BLANK, NOT_SUPPORTED, CORRUPT }
        private XTEA gXT;
        private byte[] raw_data;
        /// <summary>
        /// True while raw_data holds ciphertext; the save methods test it so they encrypt at most
        /// once.
        /// </summary>
        private bool gEncrypted;

        /// <summary>
        /// Stores the cipher used by Encrypt and ValidatePacket; without it ValidatePacket skips
        /// decryption and checks the markers on the bytes as loaded.
        /// </summary>
        public void InitCrypto(uint[] IV, byte Iterations, uint[] Keys)
        {
            gXT = new XTEA(IV, Iterations, Keys);
        }

        /// <summary>
        /// The buffer is zeroed first so a file shorter than 60 bytes leaves the rest zero; bytes
        /// past the sixtieth are ignored. The result is whatever ValidatePacket reports.
        /// </summary>
        public ValidateResult LoadEncryptedFile(string filename)
        {
            FileStream f = new FileStream(filename, FileMode.Open, FileAccess.Read);

            Array.Clear(raw_data, 0, raw_data.Length);
            f.Read(raw_data, 0, raw_data.Length);
            f.Close();

            return ValidatePacket();
        }
        /// <summary>
        /// Needs exactly 120 hex digits. A non-hex pair, or an odd-length string whose last single
        /// character makes Substring throw, returns false. On success the decoded array replaces
        /// raw_data rather than being copied into it.
        /// </summary>
        public bool LoadEncryptedHexString(string hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            try
            {
                for (int i = 0; i < numChars; i += 2)
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            catch (Exception)
            {
                return false;
            }

            if (bytes.Length != RAW_DATA_SIZE)
                return false;

            raw_data = bytes;
            if (ValidatePacket() != ValidateResult.OK)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Accepts only a non-null 60-byte array and copies it into the existing buffer, so the
        /// in-place decryption leaves the caller's array untouched.
        /// </summary>
        public bool LoadEncryptedByteArray(byte[] pkt)
        {
            if (pkt == null)
                return false;

            if (pkt.Length == RAW_DATA_SIZE)
            {
                Array.Copy(pkt, raw_data, RAW_DATA_SIZE);

                if (ValidatePacket() != ValidateResult.OK)
                    return false;
                else
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Writes the buffer in its current state, encrypted or not, and always returns true.
        /// </summary>
        public bool SaveToBinaryFile(string filename)
        {
            FileStream f = new FileStream(filename, FileMode.Create, FileAccess.Write);

            f.Write(raw_data, 0, RAW_DATA_SIZE);
            f.Close();

            return true;
        }

        /// <summary>
        /// Hands out a copy, so the caller can't change the packet through it; always returns true.
        /// </summary>
        public bool GetRawByteArray(out byte[] pkt)
        {
            pkt = new byte[RAW_DATA_SIZE];

            Array.Copy(raw_data, pkt, RAW_DATA_SIZE);

            return true;
        }


        /// <summary>
        /// Order matters: the random number is placed first so the checksum covers it, the sum is
        /// taken over the plain bytes, and only then is the span encrypted, MessageSum included.
        /// </summary>
        public void Encrypt()
        {
            byte[] rnd = new byte[8];
            using (var r = RandomNumberGenerator.Create())
            {
                r.GetBytes(rnd);
            }
            // Joins 30 random bits shifted left by two with 2 more random bits into a full 32-bit
            // value; for example A 0x3FFFFFFF and B 3 give 0xFFFFFFFF.
            uint A = BitConverter.ToUInt32(rnd, 0) & 0x3FFFFFFF;
            uint B = BitConverter.ToUInt32(rnd, 4) & 3;
            uint result = (A << 2) | B;

            RandomNumber = result;

            MessageSum = CalculateSum();
            gXT.Encode(ref raw_data, ENCRYPTION_OFFSET, RAW_DATA_SIZE - 20);
            gEncrypted = true;
        }
        /// <summary>
        /// Encrypts only if the buffer isn't already ciphertext, so saving twice writes the same
        /// bytes instead of encrypting again.
        /// </summary>
        public void SaveToEncryptedBinFile(string filename)
        {
            if (!gEncrypted)
                Encrypt();

            FileStream f = new FileStream(filename, FileMode.Create, FileAccess.Write);

            f.Write(raw_data, 0, raw_data.Length);
            f.Close();
        }
        public void SaveToEncryptedHexFile(string filename)
        {
            if (!gEncrypted)
                Encrypt();

            var hex = GetRawDataAsHexString();
            File.WriteAllText(filename, hex);
        }

        /// <summary>
        /// A zero header gives BLANK and the not-supported header returns before decryption, both
        /// leaving gEncrypted true because the bytes were not touched. If a cipher is set, the span
        /// is decrypted in place and the checksum compared, and gEncrypted becomes false only when
        /// it matches; on a mismatch the decrypted bytes stay in raw_data with gEncrypted still
        /// true.
        /// </summary>
        ValidateResult ValidatePacket()
        {
            gEncrypted = true;
            if (Header == 0)
            {
                return ValidateResult.BLANK;
            }
            if (Header == SECURE_MSG_HEADER_NOT_SUPPORTED)
            {
                return ValidateResult.NOT_SUPPORTED;
            }
            if (gXT != null)
            {
                gXT.Decode(ref raw_data, ENCRYPTION_OFFSET, RAW_DATA_SIZE - 20);
                ushort sum_calc = CalculateSum();
                if (MessageSum != sum_calc)
                {
                    return ValidateResult.CORRUPT;
                }
                gEncrypted = false;
            }
            // These marker checks run after any decryption, so CORRUPT here means the plain bytes
            // lack the expected framing.
            if (Header != SECURE_MSG_HEADER)
            {
                return ValidateResult.CORRUPT;
            }
            if (Footer != SECURE_MSG_FOOTER)
            {
                return ValidateResult.CORRUPT;
            }
            if (Info_Header != SECURE_MSG_INFO_HEADER)
            {
                return ValidateResult.CORRUPT;
            }
            if (Info_Footer != SECURE_MSG_INFO_FOOTER)
            {
                return ValidateResult.CORRUPT;
            }


            return ValidateResult.OK;
        }

        /// <summary>
        /// Adds nineteen 16-bit words from offset 4, covering bytes 4 to 41; the ushort total wraps
        /// past 65535, so the result is the sum modulo 65536.
        /// </summary>
        private ushort CalculateSum()
        {
            ushort sum = 0;

            int i, index = ENCRYPTION_OFFSET;
            for (i = 0; i < 19; i++)
            {
                sum += BitConverter.ToUInt16(raw_data, index);
                index += 2;
            }
            return sum;

        }

        /// <summary>
        /// Writes the value's bytes in the machine's order so BitConverter reads it back unchanged.
        /// </summary>
        private static void PutUInt16IntoByteArray(ushort i, byte[] arr, int offset)
        {
            arr[offset + 0] = BitConverter.GetBytes(i)[0];
            arr[offset + 1] = BitConverter.GetBytes(i)[1];
        }
        private static void PutUInt32IntoByteArray(uint i, byte[] arr, int offset)
        {

            arr[offset + 0] = BitConverter.GetBytes(i)[0];
            arr[offset + 1] = BitConverter.GetBytes(i)[1];
            arr[offset + 2] = BitConverter.GetBytes(i)[2];
            arr[offset + 3] = BitConverter.GetBytes(i)[3];

        }

        /// <summary>
        /// Two lowercase hex digits per byte, 120 characters for a full packet, the form
        /// LoadEncryptedHexString reads back.
        /// </summary>
        public string GetRawDataAsHexString()
        {
            StringBuilder sb = new StringBuilder(raw_data.Length * 2);
            foreach (byte b in raw_data)
                sb.AppendFormat("{0:x2}", b);

            return sb.ToString();
        }
    }

}
