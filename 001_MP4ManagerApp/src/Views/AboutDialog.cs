/*
 * Shows a draggable modal about box whose buttons close it, open a website in the default browser,
 * or open the license. For the license it prefers a LICENSE.txt beside the running assembly and
 * otherwise opens a web page. Every shell launch and every drag swallows its exceptions, so a
 * missing browser or file association leaves the dialog open without an error.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using MP4Manager.App.Services;

namespace MP4Manager.App.Views
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            // DragMove can throw when the left button is no longer pressed, so any failure here is
            // ignored instead of ending the dialog.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        public static void Show(Window? owner = null)
        {
            var dlg = new AboutDialog();
            // Falls back to the main window only when it is visible, because WPF refuses an owner
            // that has never been shown; with no such window the dialog opens unowned.
            dlg.Owner = owner
                ?? (Application.Current?.MainWindow is { IsVisible: true } mw ? mw : null);
            dlg.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) { Close(); }

        private void WebsiteHyperlink_Click(object sender, RoutedEventArgs e)
        {
            OpenWebsite();
            // Marking the click handled stops it from bubbling further up the element tree.
            e.Handled = true;
        }

        private void LicenseHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Try to open local LICENSE.txt from the application directory
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                var localLicense = Path.Combine(exeDir, "LICENSE.txt");

                if (File.Exists(localLicense))
                {
                    Process.Start(new ProcessStartInfo { FileName = localLicense, UseShellExecute = true });
                }
                else
                {
                    // Fallback to web
                    Process.Start(new ProcessStartInfo("https://www.gnu.org/licenses/gpl-3.0.html") { UseShellExecute = true });
                }
            }
            catch { }

            e.Handled = true;
        }

        private static void OpenWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
            }
            catch { }
        }
    }
}
