/*
 * Shows the full text of any exception that reaches the UI dispatcher unhandled in a message box,
 * and swallows any exception thrown while showing it.
 */
using System;
using System.Windows;

namespace Dravonix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class Application : System.Windows.Application
    {

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                MessageBox.Show(e.Exception.ToString(), "Необработанное исключение");
            }
            catch
            {
            }
        }
    }
}
