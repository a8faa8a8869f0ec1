/*
 * Packs the service company's five strings into one fixed 70-byte block, each in its own 14-byte
 * slot.
 */
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// The service company's data: five 14-byte ISO-8859-2 fields, zero padded, 70 bytes.
    /// </summary>
    public class ServiceData
    {
        public string FirmwareName { get; set; }
        public string PersonelName { get; set; }
        public string Surname { get; set; }
        public string TelNo { get; set; }
        public string TelNo2 { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[70];
            Encoding encoding = Encoding.GetEncoding("ISO-8859-2");
            // Field k starts at 14 * k, so TelNo2 takes bytes 56 to 69. Text longer than 14 bytes
            // is cut, and a null field stays all zeros.
            DataConvertor.CopyText(FirmwareName, encoding, bytes, 0, 14);
            DataConvertor.CopyText(PersonelName, encoding, bytes, 14, 14);
            DataConvertor.CopyText(Surname, encoding, bytes, 14 * 2, 14);
            DataConvertor.CopyText(TelNo, encoding, bytes, 14 * 3, 14);
            DataConvertor.CopyText(TelNo2, encoding, bytes, 14 * 4, 14);
            return bytes;
        }
    }
}
