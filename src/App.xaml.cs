using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using AutoUpdaterDotNET;
using H.NotifyIcon;
using WinSnapper.Dialogs;
using WinSnapper.Helpers;

using Application = System.Windows.Application;

namespace WinSnapper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static MainWindow MainWin { get; set; }
        public static ScreenCaptureWindow ScreenCaptureWindows { get; set; }

        /// <summary>
        /// Held while this instance runs, so a second start finds it taken.
        /// </summary>
        private static Mutex _instanceMutex;

        /// <summary>
        /// Maximizes the capture overlay before showing it, so it covers the screen.
        /// ScreenCaptureWindows must be assigned before this is called.
        /// </summary>
        public static void ShowScreenCaptureWindows()
        {
            ScreenCaptureWindows.WindowState = WindowState.Maximized;
            ScreenCaptureWindows.Show();
        }

        /// <summary>
        /// A closed window can't be shown again, so the overlay is replaced for the next capture.
        /// </summary>
        public static void CloseAllScreenCaptureWindows()
        {
            ScreenCaptureWindows.Close();
            ScreenCaptureWindows = NewScreenCaptureWindow();
        }

        /// <summary>
        /// The primary screen's top-left corner is the origin, so the overlay maximizes there.
        /// </summary>
        private static ScreenCaptureWindow NewScreenCaptureWindow()
        {
            return new ScreenCaptureWindow(Forms.Screen.PrimaryScreen) { Left = 0, Top = 0 };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _instanceMutex = new Mutex(true, "WinSnapper-{07BF4118-802F-4350-A7F9-D8CDE65E46C9}", out var createdNew);
            if (!createdNew)
            {
                ApplicationHelpers.SwitchToActiveInstance();
                Shutdown();
                return;
            }

            MainWin = new MainWindow();
            HwndSource.FromHwnd(new WindowInteropHelper(MainWin).EnsureHandle()).AddHook(WndProc);
            MainWin.Show();

            ScreenCaptureWindows = NewScreenCaptureWindow();

            // The icon stays in the application's resources, and disposes itself when the program exits.
            ((TaskbarIcon)FindResource("TrayIcon")).ForceCreate(false);

            if (!LicenseHelper.IsLicensed(out _, out _))
            {
                new TrialActivationDialog().Show();
            }
        }

        /// <summary>
        /// A second start broadcasts WM_SHOWME before it ends; this instance answers by showing its
        /// editor.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ApplicationHelpers.NativeMethods.WM_SHOWME)
            {
                ShowEditor();
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The editor hides instead of closing, so this brings it back.
        /// </summary>
        private static void ShowEditor()
        {
            MainWin.Show();
            if (MainWin.WindowState == WindowState.Minimized)
            {
                MainWin.WindowState = WindowState.Normal;
            }

            MainWin.Activate();
        }

        private void TrayIcon_OnTrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            ShowEditor();
        }

        private void MenuSettings_OnClick(object sender, RoutedEventArgs e)
        {
            new SettingsDialog().ShowDialog();
        }

        private void MenuAbout_OnClick(object sender, RoutedEventArgs e)
        {
            new AboutDialog().ShowDialog();
        }
    }
}
