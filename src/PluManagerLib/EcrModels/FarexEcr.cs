/*
 * Describes one register model through IEcr: make, model, display name, receipt width and printer
 * and EJ types are fixed constants, and only Version and Motto hold per-instance state that
 * callers set after construction.
 */
using System;
namespace Veltano.PluManager.EcrModels
{
    public class FarexEcr : IEcr
    {
        #region Attributes

        /// <summary>
        /// Null until Version is set; the setter stores whatever it gets, null included.
        /// </summary>
        private string version;
        private string motto;

        #endregion

        #region References

        public string Make {
            get { return "Profilo"; }
        }

        public string Model {
            get { return "FR8300"; }
        }

        public string FriendlyName
        {
            get { return "Farex"; }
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

        #region Constructors

        public FarexEcr()
        {

        }

        #endregion
    }
}
