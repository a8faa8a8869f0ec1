using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// The merchant's data: service provider (10 bytes), person's name and surname (40) and
    /// licence id (8), ISO-8859-2, zero padded, 58 bytes.
    /// </summary>
    public class MerchantInfo
    {
        public string ServiceProvider { get; set; }
        public string PersonelNameSurname { get; set; }
        public string PersonelLicenceId { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[58];
            Encoding encoding = Encoding.GetEncoding("ISO-8859-2");
            DataConvertor.CopyText(ServiceProvider, encoding, bytes, 0, 10);
            DataConvertor.CopyText(PersonelNameSurname, encoding, bytes, 10, 40);
            DataConvertor.CopyText(PersonelLicenceId, encoding, bytes, 50, 8);
            return bytes;
        }
    }
}
