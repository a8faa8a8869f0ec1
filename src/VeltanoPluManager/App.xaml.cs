/*
 * Sets up the WPF application by installing a resx-based translation provider at startup and
 * catching unhandled UI-thread exceptions, so that the user sees the error message and the app
 * keeps running.
 */
using System;
using System.Windows;
using Veltano.PluManager.Language;
using System.Reflection;
using System.Windows.Threading;

namespace Veltano.PluManager
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e) {
            // Assigned before base.OnStartup so that any Startup event handlers already see the
            // provider.
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider("Veltano.PluManager.Resources", Assembly.GetExecutingAssembly());             
            base.OnStartup(e);                                                                                                                                       
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Coś poszło nie tak...\n" + e.Exception.Message);
            // Marking the exception handled stops WPF from shutting down the application.
            e.Handled = true;
        }
    }
}
