using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// The register owner's fiscal data: tax identity number (10 bytes), user name (80), tax
    /// office code (10) and cash register number (2), ISO-8859-2, zero padded, 102 bytes.
    /// </summary>
    public class UserInfo
    {
        public string TaxIdentityNumber { get; set; }
        public string UserName { get; set; }
        public string HeadofTaxOffice { get; set; }
        public string CashNo { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[102];
            Encoding encoding = Encoding.GetEncoding("ISO-8859-2");
            DataConvertor.CopyText(TaxIdentityNumber, encoding, bytes, 0, 10);
            DataConvertor.CopyText(UserName, encoding, bytes, 10, 80);
            DataConvertor.CopyText(HeadofTaxOffice, encoding, bytes, 90, 10);
            DataConvertor.CopyText(CashNo, encoding, bytes, 100, 2);
            return bytes;
        }
    }
}
