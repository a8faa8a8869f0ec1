using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltano.PluManager
{
    public class TaxItem
    {
        public string Number
        {
            get { return "PTU " + ((char) ('A' + Index)); }
        }
        public int Index { get; set; }  //Index of tax within list from 0 - 9
        public bool InUse { get; set; }
        public int Rate { get; set; }
        public byte SpZw { get; set; }
        /// <summary>
        /// Value (%, SP.ZW., --) for display on screen
        /// </summary>
        public string showRate
        {
            get
            {
                string s = Rate.ToString();
                // An unused rate shows "--" whatever its Rate or SpZw.
                if (!InUse) { s = "--"; } else
                {
                    if (SpZw == 1) { s = "SP.ZW."; }
                    if (SpZw == 0) { s += "%"; }
                }
                // Remove(0, 3) drops the "PTU" prefix and keeps the space, so index 2 shows " C:
                // 5%".
                return (Number.Remove(0, 3) + ": " + s);
            }
        }

        //format for TAX.csv
        public string showRate_TAX
        {
            get
            {
                string s = Rate.ToString();
                s += "%";
                return (s);
            }
            set
            {
                // A trailing "%", as the getter returns, is dropped before converting.
                int r = Convert.ToInt32(value.TrimEnd('%'));
                Rate = r;
            }
        }

        //Index;InUse;Rate;SpZw;Name
        public string ToCsvString()
        {
            // Rate is written in hundredths here, so a rate of 8 appears as 800.
            return string.Format("{0};{1};{2};{3};{4}", Index, InUse, Rate * 100, SpZw, Number);
        }

        /// <summary>
        /// Get first 4 bytes of Tax structure
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] assembleArray = new byte[4];
            assembleArray[0] = (byte)(InUse ? 1 : 0);
            assembleArray[1] = SpZw;
            // The device stores the rate in hundredths, little-endian over two bytes; for example,
            // a rate of 23 becomes 2300, giving bytes 0xFC then 0x08.
            assembleArray[2] = (byte)(Rate * 100);         //Rate has to be multiplied by 100 (NOT 10000)
            assembleArray[3] = (byte)((Rate * 100) >> 8);  //Save to next byte
            return assembleArray;
        }
    }
}
