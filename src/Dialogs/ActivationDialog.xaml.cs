/*
 * Code-behind for the activation window, which lets the user pick order number, redemption code
 * or, for unlicensed users only, trial. Radio choices drive the help text, the label and which
 * input fields are visible. The activate button checks the email and, where needed, the code field
 * before disabling itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinSnapper.Dialogs
{
    /// <summary>
    /// Interaction logic for ActivationDialog.xaml
    /// </summary>
    public partial class ActivationDialog : Window
    {
        public ActivationDialog(int daysRemaining, string licenseType)
        {
            InitializeComponent();
            // The trial option is shown only when the license type is "None"; otherwise order
            // number is preselected.
            if (licenseType == "None")
                RadioTrial.Visibility = Visibility.Visible;
            else
                RadioOrderNumber.IsChecked = true;
        }

        /// <summary>
        /// Rewrites help and label text for whichever radio is checked; the trial case keeps the
        /// previous label text because that label is collapsed anyway.
        /// </summary>
        private void RadioChange(object sender, RoutedEventArgs e)
        {
            if (RadioOrderNumber.IsChecked == true)
            {
                EmailHelp.Text = "The email used for placing the order";
                LabelType.Content = "Order Number";
                LabelTypeHelp.Text = "The order number received on the purchase email";
            }
            if (RadioRedemptionCode.IsChecked == true)
            {
                EmailHelp.Text = "The email where renewal code will be sent";
                LabelType.Content = "Redeem Code";
                LabelTypeHelp.Text = "The redemption code received on your email";
            }
            if (RadioTrial.IsChecked == true)
            {
                EmailHelp.Text = "The email where renewal code will be sent";
            }
            ChangeControlVisibility();
        }

        /// <summary>
        /// Order number and redemption code both show the code field and its labels; only trial
        /// hides them.
        /// </summary>
        private void ChangeControlVisibility()
        {
            if (RadioOrderNumber.IsChecked == true)
            {
                OrderTextBox.Visibility = Visibility.Visible;
                LabelType.Visibility = Visibility.Visible;
                LabelTypeHelp.Visibility = Visibility.Visible;
            }
            if (RadioRedemptionCode.IsChecked == true)
            {
                OrderTextBox.Visibility = Visibility.Visible;
                LabelType.Visibility = Visibility.Visible;
                LabelTypeHelp.Visibility = Visibility.Visible;
            }
            if (RadioTrial.IsChecked == true)
            {
                OrderTextBox.Visibility = Visibility.Collapsed;
                LabelType.Visibility = Visibility.Collapsed;
                LabelTypeHelp.Visibility = Visibility.Collapsed;
            }
        }

        private void ButtonActivateSubscription_Click(object sender, RoutedEventArgs e)
        {

            var email = EmailTextBox.Text;
            var orderNumber = OrderTextBox.Text;

            var emailMatch = System.Text.RegularExpressions.Regex.IsMatch(email, @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)*\.[a-zA-Z0-9]+$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
            if (!emailMatch)
            {
                EmailTextBox.Focus();
                return;
            }
            if (RadioOrderNumber.IsChecked == true)
            {
                // The order number must parse as a long, so "12345" passes but "12-345" or a value
                // beyond the long range fails.
                if (string.IsNullOrEmpty(orderNumber) || !long.TryParse(orderNumber, out long num))
                {
                    OrderTextBox.Focus();
                    return;
                }
            }

            if (RadioRedemptionCode.IsChecked == true)
            {
                // Redemption codes are only checked for being non-empty, with no format rule.
                if (string.IsNullOrEmpty(orderNumber))
                {
                    OrderTextBox.Focus();
                    return;
                }
            }
            
            // Reached only when every check passes; the button stays disabled afterward.
            ButtonActivateSubscription.IsEnabled = false;
        }

        private void BuySubscription_OnClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handlers are attached here, then RadioChange runs once so text and visibility match the
        /// radio state set in the constructor.
        /// </summary>
        private void ActivationDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            RadioOrderNumber.Checked += RadioChange;
            RadioRedemptionCode.Checked += RadioChange;
            RadioTrial.Checked += RadioChange;
            RadioChange(sender, e);
        }
    }
}
