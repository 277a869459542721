/*
 * Guards access with a numeric PIN when PinCodeService reports that one is enabled, and grants
 * access at once when none is. A wrong entry is counted and reported with the number of tries
 * left. The third wrong entry closes the dialog unauthenticated. Cancel and closing the window
 * also leave Authenticated false.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using MP4Manager.App.Services;

namespace MP4Manager.App.Views
{
    public partial class PinEntryDialog : Window
    {
        public bool Authenticated { get; private set; }
        /// <summary>
        /// Counts failures for this dialog instance only; each new dialog starts again at zero.
        /// </summary>
        private int _attempts = 0;
        private static readonly Regex DigitsOnly = new(@"^[0-9]+$", RegexOptions.Compiled);

        public PinEntryDialog()
        {
            InitializeComponent();
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            // Focus the PIN box when the dialog opens
            Loaded += (s, e) => PinInput.Focus();
        }

        /// <summary>
        /// Show dialog only if PIN is enabled. Returns true if access granted.
        /// </summary>
        public static bool ShowPinCheck(Window? owner = null)
        {
            if (!PinCodeService.IsPinEnabled())
                return true;

            var dlg = new PinEntryDialog();
            dlg.Owner = owner
                ?? (Application.Current?.MainWindow is { IsVisible: true } mw ? mw : null);
            dlg.ShowDialog();

            return dlg.Authenticated;
        }

        private void PinInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handling the event drops typed text unless it is one or more digits, so letters
            // never reach the PIN box.
            e.Handled = !DigitsOnly.IsMatch(e.Text);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (PinCodeService.VerifyPin(PinInput.Password))
            {
                Authenticated = true;
                DialogResult = true;
            }
            else
            {
                _attempts++;
                // With a limit of three, the first failure reports 2 attempts remaining, the
                // second 1, and the third closes the dialog.
                if (_attempts >= 3)
                {
                    CustomDialog.Show("Too many failed attempts. Application will close.",
                        "TALDETEC MP4 Manager", MessageBoxButton.OK, MessageBoxImage.Error);
                    Authenticated = false;
                    // Closing with false makes ShowPinCheck return false; any further action is up
                    // to its caller.
                    DialogResult = false;
                }
                else
                {
                    CustomDialog.Show($"Incorrect PIN. {3 - _attempts} attempts remaining.",
                        "TALDETEC MP4 Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
                    PinInput.Password = "";
                    PinInput.Focus();
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Authenticated = false;
            DialogResult = false;
        }
    }
}
