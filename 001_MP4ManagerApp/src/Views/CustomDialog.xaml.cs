using System.Windows;
using System.Windows.Controls;

namespace MP4Manager.App.Views
{
    /// <summary>
    /// The app's own message box, in the dark style of its other dialogs.
    /// </summary>
    public partial class CustomDialog : Window
    {
        private MessageBoxResult _result;

        public CustomDialog()
        {
            InitializeComponent();
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Shows the message and returns the button pressed, OK or Yes/No. Closing the dialog
        /// another way gives the answer a message box would: No for Yes/No, otherwise OK.
        /// </summary>
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            var dlg = new CustomDialog();
            dlg.Title = title;
            dlg.TitleText.Text = title;
            dlg.MessageText.Text = message;
            switch (image)
            {
                case MessageBoxImage.Error: dlg.IconText.Text = "✕"; break;
                case MessageBoxImage.Warning: dlg.IconText.Text = "⚠"; break;
                case MessageBoxImage.Question: dlg.IconText.Text = "?"; break;
                case MessageBoxImage.Information: dlg.IconText.Text = "ℹ"; break;
            }

            switch (buttons)
            {
                case MessageBoxButton.YesNo:
                    dlg._result = MessageBoxResult.No;
                    dlg.AddButton("Yes", MessageBoxResult.Yes, true, false);
                    dlg.AddButton("No", MessageBoxResult.No, false, true);
                    break;
                default:
                    dlg._result = MessageBoxResult.OK;
                    dlg.AddButton("OK", MessageBoxResult.OK, true, true);
                    break;
            }

            // Only a visible main window becomes owner, as in the other dialogs.
            dlg.Owner = Application.Current?.MainWindow is { IsVisible: true } mw && mw != dlg ? mw : null;
            dlg.ShowDialog();
            return dlg._result;
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault, bool isCancel)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 80,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel
            };
            button.Click += (s, e) =>
            {
                _result = result;
                Close();
            };
            ButtonPanel.Children.Add(button);
        }
    }
}
