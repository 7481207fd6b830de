namespace Obnevio.StorageCenter.Core
{
    /// <summary>
    /// Standard CRC-32 (IEEE, reflected polynomial 0xEDB88320). Holds only its lookup table, so one
    /// instance can be shared by threads.
    /// </summary>
    public class Crc32
    {
        private readonly uint[] table = new uint[256];

        public Crc32()
        {
            for (uint i = 0; i < 256; i++)
            {
                var value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
                }
                table[i] = value;
            }
        }

        /// <summary>
        /// Computes the checksum of the whole buffer.
        /// </summary>
        public uint GetForBytes(byte[] buffer)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in buffer)
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
