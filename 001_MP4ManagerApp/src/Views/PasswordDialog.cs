/*
 * Collects a new password, typed twice, or a request to remove protection, and returns the choice
 * as a PasswordDialogResult. Set and Remove both close the dialog with a true result. Closing it
 * any other way leaves Password null, Removed false and Confirmed false, so callers check
 * Confirmed before reading the other two.
 */
using System.Windows;
using MP4Manager.App.Services;

namespace MP4Manager.App.Views
{
    public partial class PasswordDialog : Window
    {
        /// <summary>
        /// The password to protect with. Null if user chose to remove protection.
        /// </summary>
        public string? Password { get; private set; }

        /// <summary>
        /// True if user selected "Remove Protection" (clear existing password).
        /// </summary>
        public bool PasswordRemoved { get; private set; }

        public PasswordDialog()
        {
            InitializeComponent();
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            // Focus goes to the password box once the window has loaded, so typing can start at
            // once.
            Loaded += (s, e) => PasswordInput.Focus();
        }

        /// <summary>
        /// Show dialog. Returns result with password or null if removed.
        /// </summary>
        public static PasswordDialogResult Show(Window? owner = null)
        {
            var dlg = new PasswordDialog();
            dlg.Owner = owner
                ?? (Application.Current?.MainWindow is { IsVisible: true } mw ? mw : null);
            var result = dlg.ShowDialog();

            // The properties are read after ShowDialog returns, when the dialog has already
            // closed.
            return new PasswordDialogResult
            {
                Password = dlg.Password,
                Removed = dlg.PasswordRemoved,
                Confirmed = result == true
            };
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            var password = PasswordInput.Password;
            var confirm = ConfirmInput.Password;

            // Only the first box is tested for emptiness; an empty confirmation then fails the
            // match test below.
            if (string.IsNullOrEmpty(password))
            {
                CustomDialog.Show("Please enter a password.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (password != confirm)
            {
                CustomDialog.Show("Passwords do not match.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // On a mismatch only the confirmation box is cleared, so the first entry is kept
                // for the retry.
                ConfirmInput.Password = "";
                ConfirmInput.Focus();
                return;
            }

            Password = password;
            PasswordRemoved = false;
            DialogResult = true;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Removal sets Password to null explicitly, so callers see null together with Removed
            // true.
            Password = null;
            PasswordRemoved = true;
            DialogResult = true;
        }
    }

    public sealed class PasswordDialogResult
    {
        public string? Password { get; set; }
        public bool Removed { get; set; }
        public bool Confirmed { get; set; }
    }
}
