/*
 * Hosts the page navigation and serves as the shared store for it. MainPage fills IP and
 * IsSchoolNetwork on first load and reads LoginUId to decide whether an off-campus user must log
 * in. Both strings start empty, which MainPage treats as not fetched yet and not logged in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TALROTEC
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : NavigationWindow
    {
        public bool IsSchoolNetwork { get; set; }
        public string IP { get; set; } = "";
        public string LoginUId { get; set; } = "";

        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
