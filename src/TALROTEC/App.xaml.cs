/*
 * Publishes the app version as a resource at startup and turns unhandled UI-thread exceptions into
 * a message box.
 */
using System.Windows;
using System.Windows.Threading;

namespace TALROTEC
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The login page's label binds to ResAppVersion as a DynamicResource and shows this
            // value.
            App.Current.Resources["ResAppVersion"] = ProjUtil.GetAppVersion();
        }
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("發生未預期的錯誤：\nAn unexpected error occurred:\n" + e.Exception.Message);
            // Marking the exception handled keeps the application running after the message.
            e.Handled = true;
        }
    }
}
