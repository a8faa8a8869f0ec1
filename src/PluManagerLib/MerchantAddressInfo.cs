/*
 * Packs the merchant's six address strings into one fixed 155-byte block for the register, each at
 * its own offset.
 */
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// The merchant's address: street (40 bytes), building number (15), apartment number (15),
    /// postal code (5), place (40) and post office (40), ISO-8859-2, zero padded, 155 bytes.
    /// </summary>
    public class MerchantAddressInfo
    {
        public string StreetName { get; set; }
        public string BuildingNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string PlaceName { get; set; }
        public string PostOffice { get; set; }

        public byte[] GetBytes()
        {
            // Each offset is the running sum of the sizes before it (40, 55, 70, 75, 115), so
            // PostOffice ends exactly at byte 155. A null field stays all zeros because CopyText
            // encodes null as empty text.
            byte[] bytes = new byte[155];
            Encoding encoding = Encoding.GetEncoding("ISO-8859-2");
            // A street of exactly 40 characters fills its field with no zero after it. Longer text
            // is cut at 40 bytes.
            DataConvertor.CopyText(StreetName, encoding, bytes, 0, 40);
            DataConvertor.CopyText(BuildingNumber, encoding, bytes, 40, 15);
            DataConvertor.CopyText(ApartmentNumber, encoding, bytes, 55, 15);
            DataConvertor.CopyText(PostalCode, encoding, bytes, 70, 5);
            DataConvertor.CopyText(PlaceName, encoding, bytes, 75, 40);
            DataConvertor.CopyText(PostOffice, encoding, bytes, 115, 40);
            return bytes;
        }
    }
}
