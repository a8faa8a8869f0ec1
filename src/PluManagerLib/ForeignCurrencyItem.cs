using System;

namespace Veltano.PluManager
{
    /// <summary>
    /// One foreign currency as the register keeps it. NameLength is the register's name length,
    /// its terminating zero included.
    /// </summary>
    public class ForeignCurrencyItem
    {
        public ForeignCurrencyItem(byte name_length)
        {
            NameLength = name_length;
        }

        public byte NameLength { get; }
        public UInt64 RawRate { get; set; }
        public string Name { get; set; }
        public Int16 Code { get; set; }
        public string Sign { get; set; }
        public byte SignDirection { get; set; }
        public char ThousandsSeparator { get; set; }
        public char CentSeparator { get; set; }
        public byte CentDigitNumber { get; set; }
    }
}
