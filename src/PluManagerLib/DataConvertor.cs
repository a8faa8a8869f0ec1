using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// Conversions between values and the register's byte layouts. Integers are little-endian, BCD
    /// holds two decimal digits a byte with the most significant digits first, and a frame's
    /// length fields use the tag-length form: a length below 0x80 is one byte, a longer one is
    /// 0x81 or 0x82 followed by one or two length bytes, high byte first.
    /// </summary>
    public static class DataConvertor
    {
        public static void SetLength(out byte[] length_array, uint length)
        {
            if (length < 0x80)
                length_array = new byte[] { (byte)length };
            else if (length <= 0xFF)
                length_array = new byte[] { 0x81, (byte)length };
            else
                length_array = new byte[] { 0x82, (byte)(length >> 8), (byte)length };
        }

        /// <summary>
        /// Reads the length field that starts offset bytes after pos and returns the length it
        /// holds. pos is moved to the first byte after the field, unless keep_pos is set.
        /// </summary>
        public static uint GetFieldLenSizeAndNextPos(byte[] array, uint offset, ref uint pos, bool keep_pos)
        {
            uint field_pos = pos + offset;
            uint length = array[field_pos];
            uint next_pos = field_pos + 1;
            if (length >= 0x80)
            {
                int length_bytes = (int)(length & 0x7F);
                length = 0;
                for (int i = 0; i < length_bytes; i++, next_pos++)
                    length = (length << 8) | array[next_pos];
            }
            if (!keep_pos)
                pos = next_pos;
            return length;
        }

        public static byte[] ConvertData2ByteArray(long data, int size)
        {
            byte[] array = new byte[size];
            for (int i = 0; i < size; i++)
                array[i] = (byte)(data >> (8 * i));
            return array;
        }

        public static int ConvertByteArray2Data(byte[] array, int offset, int size)
        {
            int data = 0;
            for (int i = 0; i < size; i++)
                data |= array[offset + i] << (8 * i);
            return data;
        }

        public static void InsertUInt16IntoByteArray(byte[] array, int offset, ushort value)
        {
            array[offset] = (byte)value;
            array[offset + 1] = (byte)(value >> 8);
        }

        public static int BCDToDecimal(byte[] bcd)
        {
            return (int)BCDToLong(bcd);
        }

        public static long BCDToLong(byte[] bcd)
        {
            long value = 0;
            foreach (byte b in bcd)
                value = value * 100 + (b >> 4) * 10 + (b & 0x0F);
            return value;
        }

        /// <summary>
        /// Fills the whole array, so a value with fewer digits gets leading zeros.
        /// </summary>
        public static void DecimalToBCD(int value, ref byte[] bcd)
        {
            for (int i = bcd.Length - 1; i >= 0; i--)
            {
                bcd[i] = (byte)(((value / 10 % 10) << 4) | (value % 10));
                value /= 100;
            }
        }

        /// <summary>
        /// Writes text into a fixed field of the item records, zero padded and cut to size.
        /// </summary>
        internal static void CopyText(string text, Encoding encoding, byte[] array, int offset, int size)
        {
            byte[] bytes = encoding.GetBytes(text ?? "");
            Array.Copy(bytes, 0, array, offset, Math.Min(size, bytes.Length));
        }
    }
}
