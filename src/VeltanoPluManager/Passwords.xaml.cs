/*
 * Reads and writes a master password and sixteen clerk passwords through a CommunicationManager
 * handed in by the caller. Each button copies a value from PwData into the manager's ClerkPass or
 * MasterPassword and then starts a command. The manager later raises a completion event, and its
 * handler copies fetched values back into PwData and sets the status line. A separate change event
 * updates the status text while the command runs. Both handlers are attached in the constructor
 * and detached when the window closes, and the manager's ClerkPass and MasterPassword act as the
 * exchange slot between the window and the manager.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Veltano.PluManager.Language;
using System.Windows.Threading;

namespace Veltano.PluManager
{
    /// <summary>
    /// Interaction logic for Passwords.xaml
    /// </summary>
    public partial class Passwords : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The manager is supplied by the caller and is never created here, so other windows may
        /// share it and its ClerkPass and MasterPassword values.
        /// </summary>
        CommunicationManager CommManager = null;

        private PasswordsData pwData;
        /// <summary>
        /// DataContext is set only once, to the first PasswordsData in the constructor, so
        /// assigning a new object here does not rebind the window's controls.
        /// </summary>
        public PasswordsData PwData
        {
            get { return pwData; }
            set
            {
                pwData = value;
                NotifyPropertyChange("PwData");
            }
        }

        /// <summary>
        /// comm must not be null, because the constructor subscribes to its events straight away.
        /// </summary>
        public Passwords(CommunicationManager comm)
        {
            InitializeComponent();
            
            PwData = new PasswordsData();
            // Bindings resolve against PwData's members rather than against the window itself.
            this.DataContext = PwData;
            CommManager = comm;
            CommManager.CommunicationManagerChanged += new EventHandler<CommunicationManager.CommunicationManagerEventArgs>(CommManager_CommunicationManagerChanged);
            CommManager.CommunicationManagerCompleted += new EventHandler<CommunicationManager.CommunicationManagerCompletedEventArgs>(CommManager_CommunicationManagerCompleted);
            // These removals stop the closed window's handlers from running on later events from a
            // manager that may still be in use elsewhere.
            Closed += (sender, e) => CommManager.CommunicationManagerChanged -= CommManager_CommunicationManagerChanged;
            Closed += (sender, e) => CommManager.CommunicationManagerCompleted -= CommManager_CommunicationManagerCompleted;
        }

        /// <summary>
        /// Runs once per finished command. Only COMMUNCATION_SUCCESSFUL and EXCEPTION get their own
        /// branches; any other message only re-enables the buttons.
        /// </summary>
        void CommManager_CommunicationManagerCompleted(object sender, CommunicationManager.CommunicationManagerCompletedEventArgs e)
        {
            switch (e.Message)
            {
                case COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL:
                    switch (e.CompletedCommand)
                    {
                        case COMMUNICATION_COMMAND.GET_CLERK_PASSWORD:
                            // ClerkNumber counts from zero, so A to D map to 0 to 3, and 4 maps to
                            // Cashier5 (for example, ClerkNumber 9 fills Cashier10). A number
                            // outside 0 to 15 leaves PwData unchanged, though the status text is
                            // still set.
                            switch (CommManager.ClerkPass.ClerkNumber)
                            {
                                case 0: PwData.CashierA = CommManager.ClerkPass; break;
                                case 1: PwData.CashierB = CommManager.ClerkPass; break;
                                case 2: PwData.CashierC = CommManager.ClerkPass; break;
                                case 3: PwData.CashierD = CommManager.ClerkPass; break;
                                case 4: PwData.Cashier5 = CommManager.ClerkPass; break;
                                case 5: PwData.Cashier6 = CommManager.ClerkPass; break;
                                case 6: PwData.Cashier7 = CommManager.ClerkPass; break;
                                case 7: PwData.Cashier8 = CommManager.ClerkPass; break;
                                case 8: PwData.Cashier9 = CommManager.ClerkPass; break;
                                case 9: PwData.Cashier10 = CommManager.ClerkPass; break;
                                case 10: PwData.Cashier11 = CommManager.ClerkPass; break;
                                case 11: PwData.Cashier12 = CommManager.ClerkPass; break;
                                case 12: PwData.Cashier13 = CommManager.ClerkPass; break;
                                case 13: PwData.Cashier14 = CommManager.ClerkPass; break;
                                case 14: PwData.Cashier15 = CommManager.ClerkPass; break;
                                case 15: PwData.Cashier16 = CommManager.ClerkPass; break;
                            }
                            // The translated "STATUS" label is joined directly to the translated
                            // "READY" text, with no separator added here.
                            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
                            break;
                        case COMMUNICATION_COMMAND.GET_MASTER_PASSWORD:
                            // The fetched master password only reaches the view through PwData's
                            // own change notification.
                            PwData.MasterPassword = CommManager.MasterPassword;
                            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
                            break;
                        // After a SET command only the status line changes; the value on the other
                        // side is not read back.
                        case COMMUNICATION_COMMAND.SET_MASTER_PASSWORD:
                            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
                            break;
                        case COMMUNICATION_COMMAND.SET_CLERK_PASSWORD:
                            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
                            break;
                    }
                    // This applies after every completed command, including ones not listed above.
                    // Colour and weight are left unchanged, so after an error the text stays red
                    // and bold until an UPDATE_STATUS message arrives.
                    statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
                    break;
                case COMMUNICATION_MESSAGE.EXCEPTION:
                    // This style persists past later completions; only the UPDATE_STATUS
                    // branch resets it to black and normal.
                    statusEcrStatus.Foreground = Brushes.Red;
                    statusEcrStatus.FontWeight = FontWeights.Bold;
                    // Relies on e.Exception being set whenever the message is EXCEPTION.
                    statusEcrStatus.Text = TranslationManager.Instance.Translate("ERROR").ToString() + e.Exception.Message;
                    break;
            }
            
            // Runs after every completion, successful or not. EnableButtons is a plain
            // auto-property, so this assignment raises no PropertyChanged notification.
            EnableButtons = true;
        }

        void CommManager_CommunicationManagerChanged(object sender, CommunicationManager.CommunicationManagerEventArgs e)
        {
            // Null arguments change nothing; only UPDATE_STATUS updates the status line, and it
            // also restores the normal style.
            if (e != null)
            {
                switch (e.Message)
                {
                    case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                        // e.Status is appended to the label without translation.
                        statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + e.Status;
                        statusEcrStatus.Foreground = Brushes.Black;
                        statusEcrStatus.FontWeight = FontWeights.Normal;
                        break;
                }
            }
        }

        /// <summary>
        /// Set to false when a command starts in SendCommand and back to true in the completion
        /// handler.
        /// </summary>
        public bool EnableButtons { get; set; }

        #region Send Command
        /// <summary>
        /// The caller must load the manager's ClerkPass or MasterPassword before calling this. The
        /// reply arrives later through CommunicationManagerCompleted, not as a return value.
        /// </summary>
        private void SendCommand(COMMUNICATION_COMMAND cmd)
        {
            EnableButtons = false;
            CommManager.StartCommunication(cmd);
        }
        #endregion

        private void capPassword_GetClick(object sender, RoutedEventArgs e)
        {
        }

        private void capPassword_SetClick(object sender, RoutedEventArgs e)
        {
        }

        #region Commands
        /// <summary>
        /// The explicit cast narrows to ushort, so in the default unchecked context an out-of-range
        /// integer wraps (for example, 70000 becomes 4464).
        /// </summary>
        private void btnMasterSet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.MasterPassword = (ushort)PwData.MasterPassword;
            SendCommand(COMMUNICATION_COMMAND.SET_MASTER_PASSWORD);
        }

        /// <summary>
        /// Nothing is loaded beforehand; the result is written into PwData.MasterPassword by the
        /// completion handler.
        /// </summary>
        private void btnMasterGet_Click(object sender, RoutedEventArgs e)
        {
            SendCommand(COMMUNICATION_COMMAND.GET_MASTER_PASSWORD);
        }

        private void btnCashierASet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierA;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        /// <summary>
        /// ClerkPass is loaded even for a read, because the completion handler picks the PwData
        /// slot from CommManager.ClerkPass.ClerkNumber.
        /// </summary>
        private void btnCashierAGet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierA;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        /// <summary>
        /// Each Set and Get pair below follows the same pattern: copy that cashier's entry into
        /// ClerkPass, then send the command.
        /// </summary>
        private void btnCashierBSet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierB;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashierBGet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierB;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashierCSet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierC;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashierCGet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierC;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashierDSet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierD;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashierDGet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.CashierD;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        /// <summary>
        /// From here on the cashiers are numbered rather than lettered; Cashier5 corresponds to
        /// ClerkNumber 4 in the completion handler.
        /// </summary>
        private void btnCashier5Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier5;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier5Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier5;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier6Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier6;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier6Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier6;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier7Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier7;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier7Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier7;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier8Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier8;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier8Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier8;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier9Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier9;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier9Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier9;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        /// <summary>
        /// Cashier10 is filled back from ClerkNumber 9.
        /// </summary>
        private void btnCashier10Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier10;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier10Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier10;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier11Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier11;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier11Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier11;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier12Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier12;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier12Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier12;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier13Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier13;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier13Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier13;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier14Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier14;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier14Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier14;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        /// <summary>
        /// Cashier15 is filled back from ClerkNumber 14.
        /// </summary>
        private void btnCashier15Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier15;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        private void btnCashier15Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier15;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }

        private void btnCashier16Set_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier16;
            SendCommand(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
        }

        /// <summary>
        /// Cashier16 is the last slot and corresponds to ClerkNumber 15, the highest number the
        /// completion handler accepts.
        /// </summary>
        private void btnCashier16Get_Click(object sender, RoutedEventArgs e)
        {
            CommManager.ClerkPass = PwData.Cashier16;
            SendCommand(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
        }
        #endregion

        #region Property Changed
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Within this window only the PwData setter calls this, using the name "PwData".
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
