/*
 * Keeps a master password and sixteen clerk password entries in one bindable model, and every
 * property setter raises PropertyChanged after storing its value. The constructor builds each
 * ClerkPassword with a clerk number from 0 to 15 and a name made from Resources.CASHIER plus a
 * suffix. It stores each entry in its own named property and adds the same objects, in that order,
 * to ClerkPasswords. Because the list and the named properties hold the same instances, a change
 * to an entry's members made through either path shows through the other. Assigning a new object
 * to a named property does not change the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static Veltano.PluManager.CommunicationManager;

namespace Veltano.PluManager
{
    public class PasswordsData : INotifyPropertyChanged
    {
        /// <summary>
        /// The setter stores any int unchecked, so zero and negative values are kept as given.
        /// </summary>
        private int masterPassword;
        private ObservableCollection<ClerkPassword> clerkPasswords;

        /// <summary>
        /// The first four entries take letter suffixes A to D and the rest take numbers 5 to 16.
        /// ClerkNumber is zero-based, so Cashier5 has ClerkNumber 4.
        /// </summary>
        private ClerkPassword cashierA;
        private ClerkPassword cashierB;
        private ClerkPassword cashierC;
        private ClerkPassword cashierD;
        private ClerkPassword cashier5;
        private ClerkPassword cashier6;
        private ClerkPassword cashier7;
        private ClerkPassword cashier8;
        private ClerkPassword cashier9;
        private ClerkPassword cashier10;
        private ClerkPassword cashier11;
        private ClerkPassword cashier12;
        private ClerkPassword cashier13;
        private ClerkPassword cashier14;
        private ClerkPassword cashier15;
        private ClerkPassword cashier16;
        #region Properties

        public PasswordsData()
        {
            // The collection has to exist before the Add calls below. Setting it through the
            // property raises PropertyChanged, but nothing can be subscribed yet during
            // construction.
            ClerkPasswords = new ObservableCollection<ClerkPassword>();

            // Worked case: CashierA gets ClerkNumber 0 and the name Resources.CASHIER followed by
            // " A"; Cashier16 gets ClerkNumber 15 and the suffix " 16".
            CashierA = new ClerkPassword() { ClerkNumber = 0, Name = Resources.CASHIER + " A"};
            CashierB = new ClerkPassword() { ClerkNumber = 1, Name = Resources.CASHIER + " B"};
            CashierC = new ClerkPassword() { ClerkNumber = 2, Name = Resources.CASHIER + " C"};
            CashierD = new ClerkPassword() { ClerkNumber = 3, Name = Resources.CASHIER + " D"};
            Cashier5 = new ClerkPassword() { ClerkNumber = 4, Name = Resources.CASHIER + " 5"};
            Cashier6 = new ClerkPassword() { ClerkNumber = 5, Name = Resources.CASHIER + " 6"};
            Cashier7 = new ClerkPassword() { ClerkNumber = 6, Name = Resources.CASHIER + " 7"};
            Cashier8 = new ClerkPassword() { ClerkNumber = 7, Name = Resources.CASHIER + " 8"};
            Cashier9 = new ClerkPassword() { ClerkNumber = 8, Name = Resources.CASHIER + " 9"};
            Cashier10 = new ClerkPassword() { ClerkNumber = 9, Name = Resources.CASHIER + " 10"};
            Cashier11 = new ClerkPassword() { ClerkNumber = 10, Name = Resources.CASHIER + " 11"};
            Cashier12 = new ClerkPassword() { ClerkNumber = 11, Name = Resources.CASHIER + " 12"};
            Cashier13 = new ClerkPassword() { ClerkNumber = 12, Name = Resources.CASHIER + " 13"};
            Cashier14 = new ClerkPassword() { ClerkNumber = 13, Name = Resources.CASHIER + " 14"};
            Cashier15 = new ClerkPassword() { ClerkNumber = 14, Name = Resources.CASHIER + " 15"};
            Cashier16 = new ClerkPassword() { ClerkNumber = 15, Name = Resources.CASHIER + " 16"};
            
            // The order of these Add calls sets each list index, so index i holds ClerkNumber i.
            // For example, ClerkPasswords[9] is Cashier10 with ClerkNumber 9.
            ClerkPasswords.Add(CashierA);
            ClerkPasswords.Add(CashierB);
            ClerkPasswords.Add(CashierC);
            ClerkPasswords.Add(CashierD);
            ClerkPasswords.Add(Cashier5);
            ClerkPasswords.Add(Cashier6);
            ClerkPasswords.Add(Cashier7);
            ClerkPasswords.Add(Cashier8);
            ClerkPasswords.Add(Cashier9);
            ClerkPasswords.Add(Cashier10);
            ClerkPasswords.Add(Cashier11);
            ClerkPasswords.Add(Cashier12);
            ClerkPasswords.Add(Cashier13);
            ClerkPasswords.Add(Cashier14);
            ClerkPasswords.Add(Cashier15);
            ClerkPasswords.Add(Cashier16);
        }

        public int MasterPassword
        {
            get { return masterPassword; }
            // The name passed must match the property name exactly, or bindings listening for
            // MasterPassword will not refresh.
            set { masterPassword = value; NotifyPropertyChange("MasterPassword");}
        }

        public ObservableCollection<ClerkPassword> ClerkPasswords
        {
            get { return clerkPasswords; }
            // Assigning a new collection replaces the whole list and raises ClerkPasswords. The
            // sixteen named properties still hold the entries made in the constructor.
            set { clerkPasswords = value; NotifyPropertyChange("ClerkPasswords"); }
        }

        public ClerkPassword CashierA
        {
            get { return cashierA; }
            // Each named setter swaps only its own field and notifies under its own name. The
            // matching slot in ClerkPasswords keeps the earlier instance.
            set { cashierA = value; NotifyPropertyChange("CashierA"); }
        }
        public ClerkPassword CashierB
        {
            get { return cashierB; }
            set { cashierB = value; NotifyPropertyChange("CashierB"); }
        }
        public ClerkPassword CashierC
        {
            get { return cashierC; }
            set { cashierC = value; NotifyPropertyChange("CashierC"); }
        }
        public ClerkPassword CashierD
        {
            get { return cashierD; }
            set { cashierD = value; NotifyPropertyChange("CashierD"); }
        }
        public ClerkPassword Cashier5
        {
            get { return cashier5; }
            set { cashier5 = value; NotifyPropertyChange("Cashier5"); }
        }
        public ClerkPassword Cashier6
        {
            get { return cashier6; }
            set { cashier6 = value; NotifyPropertyChange("Cashier6"); }
        }
        public ClerkPassword Cashier7
        {
            get { return cashier7; }
            set { cashier7 = value; NotifyPropertyChange("Cashier7"); }
        }
        public ClerkPassword Cashier8
        {
            get { return cashier8; }
            set { cashier8 = value; NotifyPropertyChange("Cashier8"); }
        }
        public ClerkPassword Cashier9
        {
            get { return cashier9; }
            set { cashier9 = value; NotifyPropertyChange("Cashier9"); }
        }
        public ClerkPassword Cashier10
        {
            get { return cashier10; }
            set { cashier10 = value; NotifyPropertyChange("Cashier10"); }
        }
        public ClerkPassword Cashier11
        {
            get { return cashier11; }
            set { cashier11 = value; NotifyPropertyChange("Cashier11"); }
        }
        public ClerkPassword Cashier12
        {
            get { return cashier12; }
            set { cashier12 = value; NotifyPropertyChange("Cashier12"); }
        }
        public ClerkPassword Cashier13
        {
            get { return cashier13; }
            set { cashier13 = value; NotifyPropertyChange("Cashier13"); }
        }
        public ClerkPassword Cashier14
        {
            get { return cashier14; }
            set { cashier14 = value; NotifyPropertyChange("Cashier14"); }
        }
        public ClerkPassword Cashier15
        {
            get { return cashier15; }
            set { cashier15 = value; NotifyPropertyChange("Cashier15"); }
        }
        public ClerkPassword Cashier16
        {
            get { return cashier16; }
            set { cashier16 = value; NotifyPropertyChange("Cashier16"); }
        }

        
        #endregion
        
        /// <summary>
        /// Setters raise this only after the backing field is written, so a handler that reads the
        /// property sees the new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Skips raising when nothing is subscribed, so setters can run without listeners, as in
        /// the constructor. The sender is this instance, and the event args carry only the property
        /// name.
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
