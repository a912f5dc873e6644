/*
 * Checks that both fields are filled and sends them to ProjUtil.OuterLogin while a
 * semi-transparent mask covers the page. On success it stores the returned user id on the hosting
 * MainWindow and navigates to MainPage. It also opens the page's hyperlink in the default browser
 * and shuts the app down on exit.
 */
using MyLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TALROTEC
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            lbIP.Content = (Window.GetWindow(this) as MainWindow).IP;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Handled stops the hosting frame from navigating to the link itself.
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtUId.Text) || string.IsNullOrEmpty(pwdPassword.Password))
            {
                MessageBox.Show("帳號密碼為必填！\nEmail account and password are required!");
                return;
            }
            try
            {
                // The mask is shown before the await so that it blocks input while the request
                // runs.
                gdLoadingMask.Visibility = Visibility.Visible;
                var json = await ProjUtil.OuterLogin(txtUId.Text, pwdPassword.Password);
                gdLoadingMask.Visibility = Visibility.Hidden;
                // Any value other than true shows the service's message and leaves the user on
                // this page.
                if (json.success != true)
                {
                    MessageBox.Show(json.message);
                    return;
                }
                (Window.GetWindow(this) as MainWindow).LoginUId = ((dynamic)json.data)["u_id"];

                NavigationService.Navigate(new MainPage());
            }
            finally
            {
                // The mask is hidden even if the call throws; the exception then reaches the
                // app-wide handler.
                gdLoadingMask.Visibility = Visibility.Hidden;
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
