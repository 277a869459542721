/*
 * A modal window that collects a date, a time, a recurrence choice and an existing output folder
 * for a scheduled export. ScheduleButton_Click validates each input in order and, at the first
 * failure, shows a warning and keeps the window open. Only when all pass does it store the trimmed
 * text values and confirm, so callers get strings and must parse them again. Show copies the
 * properties into a ScheduleDialogResult whether or not the user confirmed.
 */
namespace MP4Manager.App.Views;

using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MP4Manager.App.Services;

/// <summary>
/// After a cancel, Date, Time and Recurrence are null, but OutputFolder can still hold the default
/// or a browsed folder, so callers should check Confirmed first.
/// </summary>
public sealed class ScheduleDialogResult
{
    public bool Confirmed { get; set; }
    public string? Date { get; set; }
    public string? Time { get; set; }
    public string? Recurrence { get; set; }
    public string? OutputFolder { get; set; }
}

public partial class ScheduleDialog : Window
{
    public string? ScheduleDate { get; private set; }
    public string? ScheduleTime { get; private set; }
    public string? Recurrence { get; private set; }
    public string? OutputFolder { get; private set; }

    public ScheduleDialog()
    {
        this.InitializeComponent();
        this.MouseLeftButtonDown += (s, e) => { try { this.DragMove(); } catch { } };
        // Sensible defaults: tomorrow at 02:00, saved to the Videos folder.
        this.DateInput.Text = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        this.TimeInput.Text = "02:00";
        var videosFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // GetFolderPath gives an empty string when the Videos folder is unavailable, so the box
        // then starts empty and scheduling asks for a folder.
        this.FolderInput.Text = string.IsNullOrEmpty(videosFolder) ? string.Empty : videosFolder;
        // Filled before any confirmation, which is why a cancelled result can still carry a
        // folder.
        this.OutputFolder = this.FolderInput.Text;
    }

    public static ScheduleDialogResult Show(Window? owner = null)
    {
        var dialog = new ScheduleDialog();
        dialog.Owner = owner ?? (Application.Current?.MainWindow is Window w && w.IsVisible ? w : null);
        var confirmed = dialog.ShowDialog() == true;
        return new ScheduleDialogResult
        {
            Confirmed = confirmed,
            Date = dialog.ScheduleDate,
            Time = dialog.ScheduleTime,
            Recurrence = dialog.Recurrence,
            OutputFolder = dialog.OutputFolder
        };
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = NativeFolderPicker.ShowDialog(
            Application.Current?.MainWindow,
            "Select output folder for scheduled export");
        // A null or empty result from the picker keeps the previous folder.
        if (!string.IsNullOrEmpty(selected))
        {
            this.FolderInput.Text = selected;
            this.OutputFolder = selected;
        }
    }

    private void ScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        var dateText = this.DateInput.Text.Trim();
        // The parsed value is discarded; only the text is kept, and it is stored only after the
        // time and folder checks also pass.
        if (!DateTime.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            CustomDialog.Show(
                "Enter a valid date (yyyy-MM-dd).",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var timeText = this.TimeInput.Text.Trim();
        if (!TryParseScheduleTime(timeText, out _))
        {
            CustomDialog.Show(
                "Enter a valid time (HH:mm).",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var folderText = this.FolderInput.Text.Trim();
        // The folder must already exist; it is not created here.
        if (string.IsNullOrWhiteSpace(folderText) || !Directory.Exists(folderText))
        {
            CustomDialog.Show(
                "Select an output folder.",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The trimmed text is stored as entered, so "9:05" stays "9:05" and is not normalised to
        // "09:05".
        this.ScheduleDate = this.DateInput.Text.Trim();
        this.ScheduleTime = this.TimeInput.Text.Trim();
        this.OutputFolder = folderText;
        
        // The recurrence is the selected item's content text; with no selection, or a selected
        // item that is not a ComboBoxItem, it falls back to "Once".
        if (this.RecurrenceCombo.SelectedItem is ComboBoxItem item && item.Content != null)
        {
            this.Recurrence = item.Content.ToString();
        }
        else
        {
            this.Recurrence = "Once";
        }

        this.DialogResult = true;
    }

    private static bool TryParseScheduleTime(string text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Formats are tried in order and the first match wins; besides the hours-and-minutes forms
        // hinted at in the warning, a value with seconds such as "09:05:30" is also accepted.
        string[] formats = { @"hh\:mm", @"h\:mm", @"HH\:mm", @"H\:mm", @"hh\:mm\:ss", @"H\:mm\:ss" };
        foreach (var format in formats)
        {
            if (TimeSpan.TryParseExact(text, format, CultureInfo.InvariantCulture, out time))
            {
                return true;
            }
        }

        return false;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;
}
