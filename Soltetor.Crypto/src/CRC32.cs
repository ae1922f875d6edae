namespace Soltetor.Crypto
{
    /// <summary>
    /// Standard CRC-32 (zlib: reflected polynomial 0xEDB88320, init and final xor 0xFFFFFFFF).
    /// AddData may be called repeatedly; Crc32Value is the checksum of all data added so far.
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] table = CreateTable();
        private uint crc = 0xFFFFFFFF;

        public uint Crc32Value
        {
            get { return crc ^ 0xFFFFFFFF; }
        }

        public void AddData(byte[] data)
        {
            foreach (byte b in data)
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
        }

        private static uint[] CreateTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }
    }
}
