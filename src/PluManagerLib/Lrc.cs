namespace Veltano.PluManager
{
    /// <summary>
    /// The frame checksum: every covered byte XORed into the running value.
    /// </summary>
    public static class Lrc
    {
        public static void Calculate(byte data, ref byte lrc)
        {
            lrc ^= data;
        }

        public static void Calculate(byte[] data, ref byte lrc)
        {
            foreach (byte b in data)
                lrc ^= b;
        }
    }
}
