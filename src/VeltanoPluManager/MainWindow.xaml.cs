/*
 * Runs the start screen. A connect click builds a CommunicationManager for the typed port,
 * subscribes to its events and starts the connection command. The completion handler reports the
 * outcome in the status bar and, after a successful connection, enables the buttons that open the
 * other windows. Those windows and the PLU generator all reuse the same manager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Veltano.PluManager.Language;

namespace Veltano.PluManager
{
    /// <summary>
    /// The start window: connects to the register on the port typed in and opens the other windows
    /// with that connection.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced on each connect click. In this file the passwords, fiscalisation and PLU
        /// buttons are only enabled after a connection succeeds.
        /// </summary>
        private CommunicationManager commManager;

        public MainWindow()
        {
            InitializeComponent();
            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the constructor throws, its message is shown and the method returns before
                // subscribing or disabling the button.
                commManager = new CommunicationManager(txtPort.Text);
            }
            catch (Exception ex)
            {
                statusEcrStatus.Text = TranslationManager.Instance.Translate("ERROR").ToString() + ex.Message;
                return;
            }
            commManager.CommunicationManagerChanged += CommManager_CommunicationManagerChanged;
            commManager.CommunicationManagerCompleted += CommManager_CommunicationManagerCompleted;
            // Connect stays disabled until the completion handler runs, which enables it again on
            // success and failure alike.
            btnConnect.IsEnabled = false;
            commManager.StartCommunication(COMMUNICATION_COMMAND.CASH_CONNECTION);
        }

        private void CommManager_CommunicationManagerChanged(object sender, CommunicationManager.CommunicationManagerEventArgs e)
        {
            if (e.Message == COMMUNICATION_MESSAGE.UPDATE_STATUS)
                statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + e.Status;
        }

        private void CommManager_CommunicationManagerCompleted(object sender, CommunicationManager.CommunicationManagerCompletedEventArgs e)
        {
            btnConnect.IsEnabled = true;
            if (e.Message != COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL)
            {
                statusEcrStatus.Text = TranslationManager.Instance.Translate("ERROR").ToString() + e.Exception.Message;
                return;
            }
            // Only the connection command shows the register name and version and enables the
            // other buttons. Any other finished command, such as the PLU upload, just reports
            // ready.
            if (e.CompletedCommand == COMMUNICATION_COMMAND.CASH_CONNECTION)
            {
                statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + commManager.CashRegisterName + " " + commManager.CashRegisterVersion;
                btnPasswords.IsEnabled = btnFiscalisation.IsEnabled = btnGeneratePlu.IsEnabled = true;
            }
            else
                statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
        }

        private void btnPasswords_Click(object sender, RoutedEventArgs e)
        {
            new Passwords(commManager) { Owner = this }.ShowDialog();
        }

        private void btnFiscalisation_Click(object sender, RoutedEventArgs e)
        {
            new Fiscalisation(commManager) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Makes the PLUs the dialog describes and sends them; a cancelled dialog sends nothing.
        /// </summary>
        private void btnGeneratePlu_Click(object sender, RoutedEventArgs e)
        {
            GeneratePluTemplateData data = new GeneratePluTemplateData();
            // ShowDialog returns bool?, so both null and false return here.
            if (new GeneratePluTemplate(data) { Owner = this }.ShowDialog() != true)
                return;
            List<PluItem> plus = new List<PluItem>();
            // Example: StartIndex 10, Count 3, NamePrefix "PLU" and StartBarcode 5900 give PLUs
            // 10, 11 and 12, named PLU10, PLU11 and PLU12, with barcodes 5900 to 5902. Tax, group
            // and recycle fee stay 0.
            for (int i = 0; i < data.Count; i++)
            {
                plus.Add(new PluItem()
                {
                    Index = data.StartIndex + i,
                    Name = data.NamePrefix + (data.StartIndex + i),
                    UnitPrice = data.UnitPrice,
                    Barcode = data.StartBarcode + i,
                    Stock = data.Stock,
                    IsUsed = true
                });
            }
            // The upload gets its PLUs through this property, so the list must be set before the
            // command starts.
            commManager.PluItemsList = plus;
            commManager.StartCommunication(COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS);
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            new Help_OFF() { Owner = this }.ShowDialog();
        }
    }
}
