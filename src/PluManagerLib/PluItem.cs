using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// One PLU article. The register keeps it as a 73-byte record, integers little-endian:
    ///   0-3   Index (PLU number, from 1)
    ///   4-44  Name, ISO-8859-2, zero padded (up to 40 characters and a terminating zero)
    ///   45    Tax (index of the tax rate)
    ///   46    ProductGroup (department)
    ///   47    RecyclePackage (recycle fee)
    ///   48    IsUsed (1 used, 0 free)
    ///   49-56 Barcode
    ///   57-64 UnitPrice in hundredths
    ///   65-72 Stock in thousandths
    /// PluParser.Parse reads the same layout back.
    /// </summary>
    public class PluItem
    {
        public const int RECORD_SIZE = 73;

        public int Index { get; set; }
        public string Name { get; set; }
        public int Tax { get; set; }
        public int ProductGroup { get; set; }
        public int RecyclePackage { get; set; }
        public long Barcode { get; set; }
        public bool IsUsed { get; set; }
        public double UnitPrice { get; set; }
        public double Stock { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[RECORD_SIZE];
            Array.Copy(DataConvertor.ConvertData2ByteArray(Index, 4), 0, bytes, 0, 4);
            DataConvertor.CopyText(Name, Encoding.GetEncoding("ISO-8859-2"), bytes, 4, 40);
            bytes[45] = (byte)Tax;
            bytes[46] = (byte)ProductGroup;
            bytes[47] = (byte)RecyclePackage;
            bytes[48] = (byte)(IsUsed ? 1 : 0);
            Array.Copy(DataConvertor.ConvertData2ByteArray(Barcode, 8), 0, bytes, 49, 8);
            Array.Copy(DataConvertor.ConvertData2ByteArray((long)Math.Round(UnitPrice * 100), 8), 0, bytes, 57, 8);
            Array.Copy(DataConvertor.ConvertData2ByteArray((long)Math.Round(Stock * 1000), 8), 0, bytes, 65, 8);
            return bytes;
        }
    }
}
