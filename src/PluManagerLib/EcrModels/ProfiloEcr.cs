/*
 * Reports a fixed register model through IEcr: every property except Version and Motto returns a
 * constant, so all instances describe the same make, model and widths.
 */
using System;
namespace Veltano.PluManager.EcrModels
{
    public class ProfiloEcr : IEcr
    {
        #region Attributes

        /// <summary>
        /// Holds the Version value; it starts null and the setter keeps any value unchecked.
        /// </summary>
        private string version;
        private string motto;

        #endregion

        #region References

        public string Make {
            get { return "Profilo"; }
        }

        public string Model {
            get { return "YK8200"; }
        }

        public string FriendlyName
        {
            get { return "Profilo"; }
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
            // Returns 32 for every instance, regardless of Version or Motto.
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

        #region Constructors

        public ProfiloEcr()
        {

        }

        #endregion
    }
}
