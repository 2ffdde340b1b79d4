using System.Windows;
using Forms = System.Windows.Forms;
using AutoUpdaterDotNET;
using H.NotifyIcon;
using WinSnapper.Helpers;
using WinSnapper.Windows;

using Application = System.Windows.Application;

namespace WinSnapper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static MainWindow MainWindow { get; set; }
        public static ScreenCaptureWindows ScreenCaptureWindows { get; set; }
        /// <summary>
        /// Maximizes the capture overlay before showing it, so it covers the screen.
        /// ScreenCaptureWindows must be assigned before this is called.
        /// </summary>
        public static void ShowScreenCaptureWindows()
        {
            ScreenCaptureWindows.WindowState = WindowState.Maximized;
            ScreenCaptureWindows.Show();
        }
    }
}
