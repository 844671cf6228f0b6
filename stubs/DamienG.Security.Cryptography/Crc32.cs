// Stand-in for the DamienG CRC-32 helper that FlexMLMessage calls; it hands the work on to the
// System.IO.Hashing package.
namespace DamienG.Security.Cryptography
{
    public static class Crc32
    {
        /// <summary>
        /// The standard CRC-32 (IEEE 802.3) of the buffer as an unsigned number.
        /// </summary>
        public static uint Compute(byte[] buffer)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(buffer);
        }
    }
}
