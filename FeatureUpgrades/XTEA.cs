/*
 * Encrypts and decrypts byte or word ranges in place with XTEA rounds chained from block to block,
 * in the manner of CBC. The byte overloads read 32-bit words from the span in machine order, run
 * the word overloads, and write the words back to the same offsets. Before encryption each 64-bit
 * block is XORed with the previous ciphertext block, starting with the first two IV words; Decode
 * decrypts and then XORs with the previous ciphertext block.
 */
using System;

namespace FeatureUpgrades
{  
    public class XTEA
    {
        const uint DELTA_CONST = 0x9E3779B9;

        private uint[] gKey;
        private byte gNumIterations;
        private uint[] gIV;
        /// <summary>
        /// Keeps references to the caller's arrays; the word routines need a four-word key and use
        /// the first two words of the IV.
        /// </summary>
        public XTEA(uint[] IV, byte Iterations, uint[] Key)
        {
            gIV = IV;
            gNumIterations = Iterations;
            gKey = Key;
        }
        /// <summary>
        /// numOfBytes must be a multiple of 4, and the word routine then takes the words two at a
        /// time, so the 40 bytes SecurePacket passes make five blocks.
        /// </summary>
        public void Encode(ref byte[] data, int offset, int numOfBytes)
        {
            if (numOfBytes % 4 > 0)
                throw new Exception("numOfBytes must be a multiple of 4");

            int numOfUInts = numOfBytes / 4;
            uint[] p = new uint[numOfUInts];
            
            for (int i = 0; i < numOfUInts; i++)
            {
                p[i] = BitConverter.ToUInt32(data, offset + (i * 4));
            }

            Encode(ref p, numOfUInts);

            for (int i = 0; i < numOfUInts; i++)
            {
                Array.Copy(BitConverter.GetBytes(p[i]), 0, data, offset + (i * 4), 4);
            }
        }
        public void Decode(ref byte[] data, int offset, int numOfBytes)
        {
            if (numOfBytes % 4 > 0)
                throw new Exception("numOfBytes must be a multiple of 4");

            int numOfUInts = numOfBytes / 4;
            uint[] p = new uint[numOfUInts];

            for (int i = 0; i < numOfUInts; i++)
            {
                p[i] = BitConverter.ToUInt32(data, offset + (i * 4));
            }

            Decode(ref p, numOfUInts);

            for (int i = 0; i < numOfUInts; i++)
            {
                Array.Copy(BitConverter.GetBytes(p[i]), 0, data, offset + (i * 4), 4);
            }
        }



        /// <summary>
        /// Returns without changing data when the key isn't four words. Each round mixes z into y
        /// using the key word picked by the low two bits of e, adds DELTA to e, then mixes y into z
        /// using the word picked by bits 11 and 12 of e.
        /// </summary>
        public void Encode(ref uint[] data, int numOfUInt32)
        {
            uint i = 0;
            uint y, z, e, DELTA;
            uint[] cipher = new uint[2];

            if (gKey.Length != 4)
                return;

            Buffer.BlockCopy(gIV, 0, cipher, 0, 8);

            while (i < numOfUInt32)
            {
                e = 0;
                DELTA = DELTA_CONST;
                y = data[i];
                z = data[i + 1];
                y ^= cipher[0];
                z ^= cipher[1];
                // An iteration count of 0 runs no rounds, so only the chaining XOR is applied.
                for (byte n = gNumIterations; n > 0; --n)
                {
                    y += ((z << 4 ^ z >> 5) + z) ^ (e + gKey[e & 3]);
                    e += DELTA;
                    z += ((y << 4 ^ y >> 5) + y) ^ (e + gKey[(e >> 11) & 3]);
                }
                cipher[0] = y;
                cipher[1] = z;
                data[i] = y; data[i + 1] = z;

                i += 2;
            }
        }
        /// <summary>
        /// e starts at DELTA times the iteration count, which wraps modulo 2^32 exactly as the
        /// repeated additions in Encode did, and steps down to zero, undoing the rounds in reverse
        /// order.
        /// </summary>
        public void Decode(ref uint[] data, int numOfUInt32)
        {
            uint i = 0;
            uint y, z, e, DELTA;
            uint[] cipher = new uint[2];

            if (gKey.Length != 4)
                return;

            Buffer.BlockCopy(gIV, 0, cipher, 0, 8);

            while (i < numOfUInt32)
            {
                DELTA = DELTA_CONST;
                e = DELTA * gNumIterations;
                y = data[i];
                z = data[i + 1];


                while (e != 0)
                {
                    z -= ((y << 4 ^ y >> 5) + y) ^ (e + gKey[(e >> 11) & 3]);
                    e -= DELTA;
                    y -= ((z << 4 ^ z >> 5) + z) ^ (e + gKey[e & 3]);
                }
                y ^= cipher[0];
                z ^= cipher[1];
                // Saves this block's ciphertext before data[i] is overwritten, because the next
                // block needs it for its XOR.
                cipher[0] = data[i];
                cipher[1] = data[i + 1];
                data[i] = y;
                data[i + 1] = z;

                i += 2;
            }
        }
    }

}
