using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// One department (product group). On the register it is a 21-byte ISO-8859-2 name, zero
    /// padded; index 0 of the manager's list is the NO_GROUP placeholder.
    /// </summary>
    public class DepartmentItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool InUse { get; set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[21];
            DataConvertor.CopyText(Name, Encoding.GetEncoding("ISO-8859-2"), bytes, 0, 21);
            return bytes;
        }
    }
}
