using System.Windows.Controls;
using System.Windows;

namespace Veltano.PluManager
{
    /// <summary>
    /// Window for displaying the help for off-line use
    /// </summary>
    public partial class Help_OFF : Window
    {
        
        public Help_OFF()
        {
            // DataContext is set before InitializeComponent so bindings created while the XAML
            // loads resolve against this window.
            this.DataContext = this;
            InitializeComponent();
        }
        #region Event Handlers
        /// <summary>
        /// Wired to the OK button's Click in the XAML.
        /// </summary>
        private void btnOK_click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
       
        #endregion
    }
}
