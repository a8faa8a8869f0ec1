/*
 * Describes a fixed register model through IEcr; it declares no constructor, so the implicit
 * parameterless one leaves Version and Motto null until they are set.
 */
using System;

namespace Veltano.PluManager.EcrModels
{
    public class ProfiloMicroEcr : IEcr
    {
        #region Attributes

        private string version;
        /// <summary>
        /// Backs Motto; any string, null included, is stored as given.
        /// </summary>
        private string motto;

        #endregion

        #region References

        /// <summary>
        /// Make and FriendlyName are the same text here, both constants.
        /// </summary>
        public string Make {
            get { return "Profilo"; }
        }

        public string Model {
            get { return "YK7200M"; }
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
