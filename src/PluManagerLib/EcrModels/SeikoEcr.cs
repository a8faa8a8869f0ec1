/*
 * Describes a fixed register model through IEcr whose receipt width is 42, while the sibling
 * models report 32; Version and Motto are the only settable values.
 */
using System;


namespace Veltano.PluManager.EcrModels
{
    public class SeikoEcr : IEcr
    {
        #region Attributes

        private string version;
        private string motto;

        #endregion

        #region References

        public string Make {
            get { return "Profilo"; }
        }

        public string Model {
            get { return "BCF"; }
        }

        /// <summary>
        /// FriendlyName differs from Make, which stays the same constant the other models return.
        /// </summary>
        public string FriendlyName
        {
            get { return "Seiko"; }
        }
        

        public string Version { 
            get { return this.version; }
            set { this.version = value; }
        }

        public string Motto { 
            get { return this.motto; }
            set { this.motto = value; }
        }

        public int ReceiptWidth
        {
            // Constant 42, the only width here that is not 32.
            get { return 42; }
        }

        public int PrinterType
        {
            get { return 0; }
        }

        public int EJType
        {
            get { return 0; }
        }

        #endregion

        
    }
}
