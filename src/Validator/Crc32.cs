/*
 * Computes the reflected CRC-32, polynomial 0xEDB88320, as a HashAlgorithm: HashCore folds each
 * byte into crc from the all-ones start that Initialize sets, and HashFinal inverts it into
 * CrcValue.
 */
using System;
using System.Security.Cryptography;

namespace ReleaseValidator.classes
{
    public class Crc32 : HashAlgorithm
    {
        private uint crc;

        public uint CrcValue { get; private set; }

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                crc ^= array[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Per bit: shift right, XORing in the polynomial when the bit shifted out was
                    // 1.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            CrcValue = crc ^ 0xFFFFFFFF;
            // Most significant byte first, so a CRC of 0x12345678 gives 12 34 56 78.
            return new byte[] { (byte)(CrcValue >> 24), (byte)(CrcValue >> 16), (byte)(CrcValue >> 8), (byte)CrcValue };
        }
    }
}
