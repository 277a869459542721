using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MP4Manager.App.ViewModels;

namespace MP4Manager.App.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            // A PasswordBox cannot be bound, so the device password is copied both ways here.
            _viewModel.PasswordChangedFromViewModel += password =>
            {
                if (DevicePasswordBox.Password != password)
                    DevicePasswordBox.Password = password;
            };
        }

        /// <summary>
        /// Closing only hides the window; the app stays in the tray, whose Exit ends it, and
        /// App's auto-exit check then sees the window as not visible.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void DevicePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.Password = DevicePasswordBox.Password;
        }

        /// <summary>
        /// Files are taken in the tunnelling events, because the text boxes would otherwise refuse
        /// a file dropped on them.
        /// </summary>
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files) || files.Length == 0)
                return;
            e.Handled = true;
            // The save dialog opens after the drop has returned, so the drag source is not held
            // while it is shown.
            var path = files[0];
            Dispatcher.BeginInvoke(new Action(() => _viewModel.UnwrapDroppedFile(path)));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsDialog.ShowForOwner(this);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog.Show(this);
        }

        private void PickFromButton_Click(object sender, RoutedEventArgs e)
        {
            var picked = DateTimePickerDialog.Show(this, ParseDateTime(_viewModel.FromDateText, _viewModel.FromTimeOfDay));
            if (picked.HasValue)
            {
                _viewModel.FromDateText = picked.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _viewModel.FromTimeOfDay = picked.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        private void PickToButton_Click(object sender, RoutedEventArgs e)
        {
            var picked = DateTimePickerDialog.Show(this, ParseDateTime(_viewModel.ToDateText, _viewModel.ToTimeOfDay));
            if (picked.HasValue)
            {
                _viewModel.ToDateText = picked.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _viewModel.ToTimeOfDay = picked.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        private void LogTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }

        /// <summary>
        /// The picker starts at the fields' date and time, or today when they do not parse.
        /// </summary>
        private static DateTime ParseDateTime(string dateText, string timeOfDay)
        {
            if (!DateTime.TryParseExact(dateText?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                date = DateTime.Today;
            if (TimeSpan.TryParse(timeOfDay, out var time))
                date = date.Date + time;
            return date;
        }
    }
}
