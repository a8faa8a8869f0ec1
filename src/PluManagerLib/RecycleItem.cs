using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// One recycle fee: a 21-byte ISO-8859-2 name, zero padded, then the unit price in hundredths
    /// as 4 little-endian bytes, 25 bytes in all.
    /// </summary>
    public class RecycleItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public double UnitPrice { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[25];
            DataConvertor.CopyText(Name, Encoding.GetEncoding("ISO-8859-2"), bytes, 0, 21);
            Array.Copy(DataConvertor.ConvertData2ByteArray((long)Math.Round(UnitPrice * 100), 4), 0, bytes, 21, 4);
            return bytes;
        }
    }
}
