using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// Reads the register's PLU replies:
    /// - PLU CSV (ParseCsv): ISO-8859-2 text, one used PLU a line, lines ending in CR LF, fields
    ///   split by ';': Index;Name;Tax;ProductGroup;RecyclePackage;Barcode;UnitPrice;Stock, the
    ///   price and stock with '.' as the decimal point. A name may hold ';', so the name is what
    ///   stands between the first field and the last six.
    /// - PLU range (Parse): 73-byte records as PluItem documents them, one after the other.
    /// - PLU info (ParsePluItemInfo): 17-byte records: PLU number (4 bytes), its slot in the
    ///   register from 0 (4), barcode (8), all little-endian, then 1 when the PLU has sales.
    /// </summary>
    public static class PluParser
    {
        private const int PLU_INFO_SIZE = 17;

        public static List<PluItem> ParseCsv(List<byte> reply)
        {
            List<PluItem> items = new List<PluItem>();
            string text = Encoding.GetEncoding("ISO-8859-2").GetString(reply.ToArray()).Replace("\0", "");
            foreach (string line in text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split(';');
                int n = fields.Length;
                if (n < 8)
                    throw new FormatException("PLU CSV line has " + n + " fields: " + line);
                items.Add(new PluItem()
                {
                    Index = int.Parse(fields[0], CultureInfo.InvariantCulture),
                    Name = string.Join(";", fields, 1, n - 7),
                    Tax = int.Parse(fields[n - 6], CultureInfo.InvariantCulture),
                    ProductGroup = int.Parse(fields[n - 5], CultureInfo.InvariantCulture),
                    RecyclePackage = int.Parse(fields[n - 4], CultureInfo.InvariantCulture),
                    Barcode = long.Parse(fields[n - 3], CultureInfo.InvariantCulture),
                    UnitPrice = double.Parse(fields[n - 2], CultureInfo.InvariantCulture),
                    Stock = double.Parse(fields[n - 1], CultureInfo.InvariantCulture),
                    IsUsed = true
                });
            }
            return items;
        }

        public static List<PluItem> Parse(List<byte> reply)
        {
            if (reply.Count % PluItem.RECORD_SIZE != 0)
                throw new FormatException("PLU reply of " + reply.Count + " bytes is not a whole number of records");
            byte[] bytes = reply.ToArray();
            List<PluItem> items = new List<PluItem>();
            for (int p = 0; p < bytes.Length; p += PluItem.RECORD_SIZE)
            {
                items.Add(new PluItem()
                {
                    Index = DataConvertor.ConvertByteArray2Data(bytes, p, 4),
                    Name = Encoding.GetEncoding("ISO-8859-2").GetString(bytes, p + 4, 41).TrimEnd('\0'),
                    Tax = bytes[p + 45],
                    ProductGroup = bytes[p + 46],
                    RecyclePackage = bytes[p + 47],
                    IsUsed = bytes[p + 48] != 0,
                    Barcode = BitConverter.ToInt64(bytes, p + 49),
                    UnitPrice = BitConverter.ToInt64(bytes, p + 57) / 100.0,
                    Stock = BitConverter.ToInt64(bytes, p + 65) / 1000.0
                });
            }
            return items;
        }

        public static List<PluItemInfo> ParsePluItemInfo(List<byte> reply)
        {
            if (reply.Count % PLU_INFO_SIZE != 0)
                throw new FormatException("PLU info reply of " + reply.Count + " bytes is not a whole number of records");
            byte[] bytes = reply.ToArray();
            List<PluItemInfo> items = new List<PluItemInfo>();
            for (int p = 0; p < bytes.Length; p += PLU_INFO_SIZE)
            {
                items.Add(new PluItemInfo()
                {
                    ItemNumber = DataConvertor.ConvertByteArray2Data(bytes, p, 4),
                    Index = DataConvertor.ConvertByteArray2Data(bytes, p + 4, 4),
                    Barcode = BitConverter.ToInt64(bytes, p + 8),
                    IsSold = bytes[p + 16] != 0
                });
            }
            return items;
        }
    }
}
