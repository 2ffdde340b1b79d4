/*
 * Binds every CheckBox in the dialog to the boolean setting named by the box's Name minus its
 * "Setting" prefix: loading fills each box and hooks Click, and each click saves.
 */
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using WinSnapper.Helpers;

namespace WinSnapper
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog
    {
        public SettingsDialog()
        {
            InitializeComponent();
        }

        private void SettingCheckbox(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // Drops the first seven characters, so a box named SettingAutoSnap writes the
                // AutoSnap setting.
                Properties.Settings.Default[checkBox.Name.Substring("Setting".Length)] = checkBox.IsChecked;
                Properties.Settings.Default.Save();
            }
        }

        private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            foreach (var element in ControlHelpers.FindVisualChildren<CheckBox>(this))
            {
                element.IsChecked = (bool) Properties.Settings.Default[element.Name.Substring("Setting".Length)];
                // Click fires only on user action, so the assignment above saves nothing.
                element.Click += SettingCheckbox;
            }
        }
    }
}
