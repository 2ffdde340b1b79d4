/*
 * Code-behind for the about dialog: it shows the app version and license status and lets the user
 * activate a license or check for updates. On load, and again after the activation dialog returns,
 * LoadLicense refreshes the version label and license text. SetUpdateButtonStatus changes the
 * update buttons' state through status strings, and each button's Tag holds a saved caption. A
 * found update replaces the check button with the release-notes and download buttons.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AutoUpdaterDotNET;
using WinSnapper.Helpers;

namespace WinSnapper.Dialogs
{
    public partial class AboutDialog
    {
        /// <summary>
        /// Filled through out parameters by LoadLicense and passed to ActivationDialog, so the
        /// Loaded handler must run LoadLicense before activation is clicked.
        /// </summary>
        private int daysRemaining;
        private string licenseType;
        /// <summary>
        /// Set only when an update is found; the release-notes button stays hidden until then.
        /// </summary>
        private string releaseNotesUrl;


        public AboutDialog()
        {
            InitializeComponent();
        }

        private void AboutDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Tag is still null here, so "reset" gives the check button its default caption; the
            // other two buttons stay hidden until an update is found.
            SetUpdateButtonStatus(ButtonCheckUpdate, "reset");
            SetUpdateButtonStatus(ButtonReleaseNotes, "hide");
            SetUpdateButtonStatus(ButtonUpdateNow, "hide");
            LoadLicense();
        }

        private void ButtonActivateLicense_OnClick(object sender, RoutedEventArgs e)
        {
            ControlHelpers.ShowOwnerDialog(new ActivationDialog(daysRemaining, licenseType), this);
            // Reloaded after the dialog call returns so the label shows any newly activated
            // license.
            LoadLicense();
        }

        private void LoadLicense()
        {
            LabelVersion.Content = "Version: " + ApplicationHelpers.GetCurrentVersion();

            if (!LicenseHelper.IsLicensed(out daysRemaining, out licenseType))
            {
                this.LicenseTypeTextBlock.Text = $"License not active";
                    return;
            }

            // daysRemaining 1 gives "1 day", 30 gives "30 days".
            this.LicenseTypeTextBlock.Text = $"{licenseType} Subscription with {daysRemaining} {(daysRemaining == 1 ? "day" : "days")} remaining.";
                
        }

        async void ButtonCheckUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // "processing" copies the current caption into Tag so that "show" in the catch
                // block can restore it.
                SetUpdateButtonStatus(this.ButtonCheckUpdate, "processing");
                ApplicationHelpers.CheckUpdate(args =>
                {
                    if (args.IsUpdateAvailable)
                    {
                        SetUpdateButtonStatus(this.ButtonCheckUpdate, "hide");
                        SetUpdateButtonStatus(this.ButtonReleaseNotes, "show");
                        // "show" copies Tag into Content, but this button's Tag is not set yet, so
                        // the next line writes the caption and Tag then takes the download URL
                        // that ButtonUpdateNow_OnClick reads.
                        SetUpdateButtonStatus(this.ButtonUpdateNow, "show");
                        this.ButtonUpdateNow.Content = $"Download WinSnapper {args.CurrentVersion}";
                        this.ButtonUpdateNow.Tag = args.DownloadURL; 
                        releaseNotesUrl = args.ChangelogURL;
                    }
                    else
                    {
                        this.LabelUptoDate.Visibility = Visibility.Visible;
                    }
                    
                    // Hidden in both outcomes, so a second check needs the dialog reopened.
                    this.ButtonCheckUpdate.Visibility = Visibility.Hidden; 
                });
            }
            catch (Exception exception)
            {
                 // Restores the caption saved by "processing" and re-enables the button.
                 SetUpdateButtonStatus(this.ButtonCheckUpdate, "show");
                 MessageBox.Show("The update check failed: " + exception.Message, "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ButtonUpdateNow_OnClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser((string)ButtonUpdateNow.Tag);
        }

        private void ButtonReleaseNotes_OnClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser(releaseNotesUrl);
        }

        private static void OpenInBrowser(string url)
        {
            // UseShellExecute lets the shell open the URL with its default handler rather than
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// "processing" and "updating" save the caption in Tag; "reset" and "show" read it back. An
        /// unrecognised status changes nothing.
        /// </summary>
        private void SetUpdateButtonStatus(Button button, string status)
        {
            switch (status)
            {
                case "processing":
                    button.Tag = button.Content;
                    button.Content = "Please wait...";
                    button.IsEnabled = false;
                    break;
                case "updating":
                    button.Tag = button.Content;
                    button.Content = "Updating...";
                    button.IsEnabled = false;
                    break;
                case "reset":
                    button.Content = button.Tag ?? "Check for Updates";
                    button.IsEnabled = true;
                    break;
                case "hide":
                    button.Visibility = Visibility.Hidden;
                    break;
                case "show":
                    button.Visibility = Visibility.Visible;
                    button.IsEnabled = true;
                    button.Content = button.Tag;
                    break;
            }
        }



        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void LabelVersion_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            Keyboard.IsKeyDown(Key.LeftCtrl);
        }
    }
}
