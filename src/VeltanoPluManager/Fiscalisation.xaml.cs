using System.Windows;
using Veltano.PluManager.Language;

namespace Veltano.PluManager
{
    /// <summary>
    /// The user data the register holds for fiscalisation. Get reads it from the register, Set
    /// writes what the fields hold, and the tax office can be picked from USlist.
    /// </summary>
    public partial class Fiscalisation : Window
    {
        private readonly CommunicationManager CommManager;

        public Fiscalisation(CommunicationManager comm)
        {
            InitializeComponent();
            CommManager = comm;
            DataContext = CommManager.UserInfoItemsList ?? new UserInfo();
            CommManager.CommunicationManagerCompleted += CommManager_CommunicationManagerCompleted;
            Closed += (sender, e) => CommManager.CommunicationManagerCompleted -= CommManager_CommunicationManagerCompleted;
        }

        /// <summary>
        /// Called by USlist with the office picked: its code goes into the tax office field and its
        /// name is shown below it.
        /// </summary>
        public void SetUSValue(string USscode, string UScode, string USname)
        {
            txtTaxOffice.Text = UScode;
            txtTaxOfficeName.Text = USname;
        }

        private void CommManager_CommunicationManagerCompleted(object sender, CommunicationManager.CommunicationManagerCompletedEventArgs e)
        {
            if (e.Message != COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL)
            {
                statusEcrStatus.Text = TranslationManager.Instance.Translate("ERROR").ToString() + e.Exception.Message;
                return;
            }
            if (e.CompletedCommand == COMMUNICATION_COMMAND.GET_USER_INFO)
            {
                DataContext = CommManager.UserInfoItemsList;
                txtTaxOfficeName.Text = "";
            }
            statusEcrStatus.Text = TranslationManager.Instance.Translate("STATUS").ToString() + TranslationManager.Instance.Translate("READY");
        }

        private void btnGet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.StartCommunication(COMMUNICATION_COMMAND.GET_USER_INFO);
        }

        private void btnSet_Click(object sender, RoutedEventArgs e)
        {
            CommManager.UserInfoItemsList = (UserInfo)DataContext;
            CommManager.StartCommunication(COMMUNICATION_COMMAND.SET_USER_INFO);
        }

        private void btnFindUs_Click(object sender, RoutedEventArgs e)
        {
            new USlist(this) { Owner = this }.ShowDialog();
        }
    }
}
