/*
 * Describes a fixed register model through IEcr: constant make, model, name, 32-wide receipt and
 * zero printer and EJ types, plus two settable strings, Version and Motto, with no default values.
 */
using System;
namespace Veltano.PluManager.EcrModels
{
    public class TelestarEcr : IEcr
    {
        #region Attributes

        /// <summary>
        /// Null until assigned through Version; no value is rejected.
        /// </summary>
        private string version;
        private string motto;

        #endregion

        #region References

        public string Make {
            get { return "Profilo"; }
        }

        public string Model {
            get { return "TLS8100"; }
        }

        public string FriendlyName
        {
            get { return "Telestar"; }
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
            // Zero for every instance, like EJType below.
            get { return 0; }
        }

        public int EJType
        {
            get { return 0; }
        }

        #endregion
    }
}
