/*
 * Describes a fixed register model through IEcr; it shares its FriendlyName with TelestarEcr and
 * differs from it only in the Model constant.
 */
using System;


namespace Veltano.PluManager.EcrModels
{
    public class TelestarMicroEcr : IEcr
    {
        #region Attributes

        /// <summary>
        /// Backs Version; stays null until set, and the setter stores any value unchecked.
        /// </summary>
        private string version;
        private string motto;

        #endregion

        #region References

        public string Make { 
            get { return "Profilo"; }
        }

        public string Model {
            get { return "TLS7100"; }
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
            // Constant 32, so receipt width never depends on Version or Motto.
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
