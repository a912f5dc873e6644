/*
 * Runs the activation screen. On first load it asks the campus server for the caller's public IP
 * and whether that IP is on the school network, and caches both on MainWindow. Off-campus users
 * who have not logged in are sent to LoginPage; everyone else gets a KMS host name chosen by
 * network. The Activate button runs the Windows sequence and then the Office sequence. Each
 * sequence finds its script, sets the KMS host, activates, and judges success by searching the
 * script output for fixed phrases. All progress and advice is appended to txtOutput, which scrolls
 * to the end on every change.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace TALROTEC
{
    /// <summary>
    /// MainPage.xaml 的互動邏輯
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Resolved in Page_Loaded. It carries the IP, the network flag and the login id shared
        /// between pages, and btnActivate_Click reads its IP, so it must be set before any
        /// activation.
        /// </summary>
        private MainWindow mainWindow;

        /// <summary>
        /// Starts as the on-campus host. Page_Loaded switches it to the proxy host for logged-in
        /// off-campus users, and both activation methods pass this value to their scripts.
        /// </summary>
        private string kmsHost = ProjUtil.KMS_HOST;

        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The IP lookup runs only while MainWindow.IP is still empty, so returning to this page
        /// reuses the cached address and network flag without another request.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {



            mainWindow = Window.GetWindow(this) as MainWindow;
            if (string.IsNullOrEmpty(mainWindow.IP))
            {
                try
                {
                    // The mask covers the page during the request, and the finally block hides it
                    // again even if the request throws.
                    gdLoadingMask.Visibility = Visibility.Visible;
                    var jsonResp = await ProjUtil.GetPublicIPInfo();
                    gdLoadingMask.Visibility = Visibility.Hidden;
                    // success is a nullable bool, so a reply without a success field (null) is
                    // treated as a failure, the same as false. With no server message, the
                    // checkboxes and button are disabled because nothing can proceed. With a
                    // message they stay enabled. Both cases return before the network branch
                    // below.
                    if (jsonResp.success != true)
                    {
                        if (string.IsNullOrEmpty(jsonResp.message))
                        {
                            MessageBox.Show("取得使用者IP時發生錯誤！\nError occurred when getting user's IP!");
                            gdCBs.IsEnabled = false;
                            btnActivate.IsEnabled = false;
                        }
                        else
                        {
                            MessageBox.Show(jsonResp.message);
                        }
                        return;
                    }
                    else
                    {
                        // JavaScriptSerializer turns a JSON object into a string-keyed dictionary,
                        // so data is indexed dynamically by key. isSchoolNetwork must arrive as a
                        // JSON boolean for the assignment to the bool property to succeed at
                        // runtime.
                        mainWindow.IP = ((dynamic)jsonResp.data)["ip"];
                        mainWindow.IsSchoolNetwork = ((dynamic)jsonResp.data)["isSchoolNetwork"];
                    }
                }
                finally
                {
                    gdLoadingMask.Visibility = Visibility.Hidden;
                }
            }

            // On-campus users never need to log in. Off-campus users continue only once LoginUId
            // has been filled.
            if (mainWindow.IsSchoolNetwork == false && string.IsNullOrEmpty(mainWindow.LoginUId))
            {
                NavigationService.Navigate(new LoginPage());
            }
            else
            {
                txtOutput.Text += "您的IP位置 Your IP Address " + mainWindow.IP + "\n";
                if (mainWindow.IsSchoolNetwork)
                {
                    txtOutput.Text += "此IP在校內網路。The IP is in the school network.\n";
                }
                else
                {
                    // Off-campus clients reach KMS through the proxy host instead of the campus
                    // KMS host.
                    kmsHost = ProjUtil.PROXY_KMS_HOST;
                    txtOutput.Text += "您已登入，防火牆已開放，請在5分之內進行啟用流程。You are logged in, the firewall is open, please apply the activation process within 5 minutes.\n";
                }
                txtOutput.Text += "\n請先勾選要啟用的產品，再點選「啟用」按鈕即可。Please check the products to be activated, and then click the \"Activate\" button.\n\n";
            }
        }

        private void appendLine(string line)
        {
            // AppendText raises TextChanged, whose handler scrolls the box, so each added line
            // stays visible.
            txtOutput.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Stops at the first failing step and returns false; true means both the set-host and
        /// activate outputs carried a confirmation phrase. The file search and the script runs go
        /// through Task.Run so the UI thread stays responsive, and each await resumes on the UI
        /// thread, where appendLine can update txtOutput.
        /// </summary>
        private async Task<bool> activateWindows()
        {
            appendLine("Windows啟用中… / Windows Activating...");
            string slmgrPath = await Task.Run<string>(() => ProjUtil.FindSlmgr());
            if (string.IsNullOrEmpty(slmgrPath))
            {
                appendLine("找不到slmgr.vbs。Can't find slmgr.vbs.");
                return false;
            }

            string resultMsg = await Task.Run<string>(() => ProjUtil.SetWindowsKmsHost(slmgrPath, kmsHost));

            // Only the Chinese or English confirmation text counts as success. Any other output is
            // shown raw, without an advice lookup.
            if (resultMsg.IndexOf("服務電腦名稱已成功設定為") == -1 && resultMsg.IndexOf("Key Management Service machine name set to") == -1)
            {
                appendLine(resultMsg);
                return false;
            }

            resultMsg = await Task.Run<string>(() => ProjUtil.ActivateWindows(slmgrPath));
            // On failure the first known error keyword in the output, or the whole output if none
            // matches, is turned into advice text by GetErrorSolution.
            if (resultMsg.IndexOf("產品已成功啟用") == -1 && resultMsg.IndexOf("Product activated successfully") == -1)
            {
                appendLine("啟用Windows失敗！ / Activate Windows fail!");
                appendLine("處理建議： / HOWTO:");
                appendLine(ProjUtil.GetErrorSolution(ProjUtil.ExtractErrorKeyword(resultMsg)));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same three steps as activateWindows, but both checks match English confirmation text
        /// only.
        /// </summary>
        public async Task<bool> activateOffice()
        {
            appendLine("Office啟用中… / Office Activating...");
            string osppPath = await Task.Run<string>(() => ProjUtil.FindOspp());
            if (string.IsNullOrEmpty(osppPath))
            {
                appendLine("找不到ospp.vbs。Can't find ospp.vbs.");
                return false;
            }

            string resultMsg = await Task.Run<string>(() => ProjUtil.SetOfficeKmsHost(osppPath, kmsHost));

            if (resultMsg.IndexOf("Successfully applied setting.") == -1)
            {
                appendLine(resultMsg);
                return false;
            }

            resultMsg = await Task.Run<string>(() => ProjUtil.ActivateOffice(osppPath));
            if (resultMsg.IndexOf("Product activation successful") == -1)
            {
                appendLine("啟用Office失敗！ / Activate Office fail!");
                appendLine("處理建議： / HOWTO:");
                appendLine(ProjUtil.GetErrorSolution(ProjUtil.ExtractErrorKeyword(resultMsg)));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disables the checkboxes and button while running so a second click cannot start an
        /// overlapping run. Windows always runs before Office.
        /// </summary>
        private async void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            if (cbWindows.IsChecked == false && cbOffice.IsChecked == false)
            {
                MessageBox.Show("請先勾選要啟用的產品！\nPlease check the products to be activated first!");
                return;
            }

            gdCBs.IsEnabled = false;
            btnActivate.IsEnabled = false;

            // Both flags start true so an unchecked product never counts as a failure. For
            // example, with only Office checked and succeeding, windowsSuccess stays true and the
            // combined success message is shown.
            bool windowsSuccess = true;
            if (cbWindows.IsChecked == true)
            {
                windowsSuccess = await activateWindows();
                if (windowsSuccess)
                {
                    appendLine("恭喜！Windows 已認證成功！ / Congratulations! Windows activate succeeded!");
                }
                else
                {
                    appendLine("Windows 認證失敗！ / Error! Windows activate failed!");
                }
                appendLine("");
            }

            bool officeSuccess = true;
            if (cbOffice.IsChecked == true)
            {
                officeSuccess = await activateOffice();
                if (officeSuccess)
                {
                    appendLine("恭喜！Office 已認證成功！ / Congratulations! Office activate succeeded!");
                }
                else
                {
                    appendLine("Office 認證失敗！ / Error! Office activate failed!");
                }
                appendLine("");
            }

            // Controls are re-enabled only after every selected product has finished, whatever the
            // outcome.
            gdCBs.IsEnabled = true;
            btnActivate.IsEnabled = true;

            if (windowsSuccess && officeSuccess)
            {
                appendLine("恭喜！所有程式都成功執行完畢！若還有其它問題歡迎與我們聯絡。helpdesk@campus.example\r\nCongratulations, activate succeeded! If there is any question please contact us (or mail us). helpdesk@campus.example");
            }
            else
            {
                // Adds the IP and app version to the output so they are included when the user
                // copies it into a report.
                appendLine("IP: " + mainWindow.IP + ", App Version: " + ProjUtil.GetAppVersion());
                appendLine("認證程序執行完畢，不過中間有產生錯誤，請查網路是否正常，然後再執行一次，若還有問題，請在信中詳述您發生的情況，並copy所有文字資料然後寫信給我們：helpdesk@campus.example 您描述的愈詳細，愈能加速整個問題的排除，謝謝。\r\nProcess is done, but some errors occurred. You may mail us if there's any further question. (helpdesk@campus.example)");
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void txtOutput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fires on every change, including each appendLine and the += writes in Page_Loaded.
            txtOutput.ScrollToEnd();
        }
    }
}
