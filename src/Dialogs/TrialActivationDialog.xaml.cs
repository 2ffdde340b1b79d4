/*
 * Dialog code-behind whose constructor loads the XAML layout and whose trial-activation button
 * disables itself once clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace WinSnapper.Dialogs;

/// <summary>
/// Interaction logic for TrialActivationDialog.xaml
/// </summary>
public partial class TrialActivationDialog
{
    public TrialActivationDialog()
    {
        InitializeComponent();
    }

    private void ButtonActivateTrial_OnClick(object sender, RoutedEventArgs e)
    {
        // The click handler never re-enables the button, so later clicks are ignored.
        ButtonActivateTrial.IsEnabled = false;
    }
}
