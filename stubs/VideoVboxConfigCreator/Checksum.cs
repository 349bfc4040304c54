// Replacement written for this project: the outside library cannot be had.
namespace VideoVboxConfigCreator
{
    public static class Checksum
    {
        /// <summary>
        /// CRC over the first <paramref name="length"/> bytes, MSB first, without final XOR
        /// (with the defaults, CRC-16 polynomial 0x1021 starting at 0).
        /// </summary>
        public static uint Calculate(List<byte> data, uint length, uint poly = 4129u, int init = 0)
        {
            uint crc = (uint)init & 0xFFFF;
            for (int i = 0; i < length && i < data.Count; i++)
            {
                crc ^= (uint)data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ poly : crc << 1;
                    crc &= 0xFFFF;
                }
            }
            return crc;
        }
    }
}
