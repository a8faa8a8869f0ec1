/*
 * WPF dialog that binds its controls to a supplied GeneratePluTemplateData object and returns a
 * true dialog result when OK is clicked; that object stays reachable through TemplateData
 * afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace Veltano.PluManager
{
    /// <summary>
    /// Interaction logic for GeneratePluTemplate.xaml
    /// </summary>
    public partial class GeneratePluTemplate : Window
    {
        public GeneratePluTemplateData TemplateData;
        public GeneratePluTemplate(GeneratePluTemplateData data)
        {
            this.InitializeComponent();

            this.TemplateData = data;
            // Bindings in the XAML resolve against this object.
            this.DataContext = this.TemplateData;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // A true result makes ShowDialog return true, telling a modal caller that OK was
            // chosen.
            this.DialogResult = true;
            this.Close();
        }
    }
}
