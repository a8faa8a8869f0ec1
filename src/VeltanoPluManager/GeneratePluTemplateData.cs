/*
 * Stores six settings, some numeric and one text, each with a default value. Every setter stores
 * the new value and then raises PropertyChanged with that property's name, so any bound view or
 * listener sees each change. The setters do no range checks and no equality checks, so a negative
 * count is accepted and assigning an unchanged value still raises the event.
 */
namespace Veltano.PluManager
{
	using System.ComponentModel;

    public class GeneratePluTemplateData : INotifyPropertyChanged
    {
        /// <summary>
        /// Count and StartIndex start at 1, while StartBarcode and Stock start at 0.
        /// </summary>
        private int count = 1;
        public int Count
        {
            get { return count; }
            set 
            { 
                count = value;
                NotifyPropertyChange("Count");
            }
        }

        private int startIndex = 1;
        public int StartIndex
        {
            get { return startIndex; }
            set 
            {
                startIndex = value;
                NotifyPropertyChange("StartIndex");
            }
        }

        /// <summary>
        /// The default prefix ends in a space, so text appended after it stays separated.
        /// </summary>
        private string namePrefix = "PLU ";
        public string NamePrefix
        {
            get { return namePrefix; }
            set 
            {
                namePrefix = value;
                NotifyPropertyChange("NamePrefix");
            }
        }

        /// <summary>
        /// UnitPrice is a double, unlike the integer fields around it.
        /// </summary>
        private double unitPrice = 1;
        public double UnitPrice
        {
            get { return unitPrice; }
            set 
            {
                unitPrice = value;
                NotifyPropertyChange("UnitPrice");
            }
        }

        private int startBarcode = 0;
        public int StartBarcode
        {
            get { return startBarcode; }
            set 
            {
                startBarcode = value;
                NotifyPropertyChange("StartBarcode");
            }
        }

        private int stock = 0;
        public int Stock
        {
            get { return stock; }
            set
            {
                stock = value;
                NotifyPropertyChange("Stock");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when there are no subscribers. The string passed in must match the property
        /// name exactly, or bindings on that property will not refresh.
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }        
    }
}
