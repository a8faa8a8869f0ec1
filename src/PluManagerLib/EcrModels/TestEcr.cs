/*
 * Describes a register model named Test through IEcr, with the same constant make, widths and
 * types as most models shown, and only Version and Motto as mutable state.
 */
using System;


namespace Veltano.PluManager.EcrModels
{
    public class TestEcr : IEcr
    {
        #region Attributes

        private string version;
        /// <summary>
        /// Null until Motto is set; no value is rejected.
        /// </summary>
        private string motto;

        #endregion

        #region References

        public string Make { 
            get { return "Profilo"; }
        }

        public string Model {
            // Constant model code, distinct from every other model's code.
            get { return "TEST"; }
        }

        public string FriendlyName
        {
            get { return "Test"; }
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
            get { return 32; }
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
