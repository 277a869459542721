/*
 * A modal window where the user picks a date on a month grid and a time with three hour, minute
 * and second boxes, and gets the combined value back. The selected date and the displayed year and
 * month are shared state: every change (clicking a day, the month arrows, or a date typed and
 * applied) updates them and then rebuilds the whole grid with BuildCalendarGrid. The date text box
 * is kept in step with the selection, but OK parses that text box rather than the selected date,
 * and it reads the three time boxes as typed. Show creates the window, runs it modally and returns
 * the chosen value, or null unless OK succeeded.
 */
namespace MP4Manager.App.Views;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MP4Manager.App.Services;

public partial class DateTimePickerDialog : Window
{
    /// <summary>
    /// Year and month shown by the grid; the arrows can move these away from the selected date's
    /// month.
    /// </summary>
    private int _displayYear;
    private int _displayMonth;
    /// <summary>
    /// Date-only value highlighted in the grid; OK does not read it, it re-parses the text box.
    /// </summary>
    private DateTime _selectedDate;
    /// <summary>
    /// Starts true, matching the date panel being the one shown on open, so the constructor's
    /// UpdateTabStyles call styles the date tab as active.
    /// </summary>
    private bool _isDateTabActive = true;

    /// <summary>
    /// Assigned only by OkButton_Click after the date and time both pass validation, so it stays
    /// null after a cancel or a failed OK.
    /// </summary>
    public DateTime? SelectedDateTime { get; private set; }

    // Static brushes — created once, never mutated.
    private static readonly Brush DimmedDayBrush    = new SolidColorBrush(Color.FromRgb(58, 74, 90));    // #FF3A4A5A
    private static readonly Brush NormalDayBrush    = new SolidColorBrush(Color.FromRgb(176, 192, 208)); // #FFB0C0D0
    private static readonly Brush TodayRingBrush    = new SolidColorBrush(Color.FromRgb(0, 156, 166));   // teal ring

    public DateTimePickerDialog(DateTime initial)
    {
        this.InitializeComponent();
        // Any exception from DragMove is discarded, so a press that cannot start a drag does
        // nothing instead of failing.
        this.MouseLeftButtonDown += (s, e) => { try { this.DragMove(); } catch { } };
        // The calendar works on the date part only; the time of day goes to the three spinner
        // boxes below.
        var date = initial.Date;
        this._selectedDate = date;
        this._displayYear = date.Year;
        this._displayMonth = date.Month;

        // Written in the same invariant yyyy-MM-dd pattern that TryApplyDateFromTextBox and
        // OkButton_Click parse back.
        this.DateTextBox.Text   = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        this.HourBox.Text       = initial.Hour.ToString("D2", CultureInfo.InvariantCulture);
        this.MinuteBox.Text     = initial.Minute.ToString("D2", CultureInfo.InvariantCulture);
        this.SecondBox.Text     = initial.Second.ToString("D2", CultureInfo.InvariantCulture);

        this.BuildCalendarGrid();
        this.UpdateTabStyles();
    }

    public static DateTime? Show(Window? owner, DateTime initial)
    {
        var dialog = new DateTimePickerDialog(initial);
        // Without an explicit owner, the main window is used only while it is visible; otherwise
        // the dialog opens with no owner.
        dialog.Owner = owner ?? (Application.Current?.MainWindow is Window w && w.IsVisible ? w : null);
        // ShowDialog returns a nullable bool, and only true counts as confirmed, so closing the
        // window any other way yields null.
        var result = dialog.ShowDialog() == true;
        return result ? dialog.SelectedDateTime : null;
    }

    private void DateTab_Click(object sender, RoutedEventArgs e)
    {
        this._isDateTabActive = true;
        this.DatePanel.Visibility = Visibility.Visible;
        this.TimePanel.Visibility = Visibility.Collapsed;
        this.UpdateTabStyles();
    }

    private void TimeTab_Click(object sender, RoutedEventArgs e)
    {
        this._isDateTabActive = false;
        this.DatePanel.Visibility = Visibility.Collapsed;
        this.TimePanel.Visibility = Visibility.Visible;
        this.UpdateTabStyles();
    }

    private void UpdateTabStyles()
    {
        if (this._isDateTabActive)
        {
            this.DateTab.Style = (Style)this.FindResource("TabDateActiveStyle");
            this.TimeTab.Style = (Style)this.FindResource("TabTimeInactiveStyle");
        }
        else
        {
            this.DateTab.Style = (Style)this.FindResource("TabDateInactiveStyle");
            this.TimeTab.Style = (Style)this.FindResource("TabTimeActiveStyle");
        }
    }

    // ── Calendar ───────────────────────────────────────────────────────────

    private void BuildCalendarGrid()
    {
        this.DayGrid.Children.Clear();

        var first = new DateTime(this._displayYear, this._displayMonth, 1);
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 makes Monday 0 and Sunday 6; if the
        // 1st is a Wednesday (3), the offset is 2 and the grid starts on the Monday two days
        // earlier.
        int offsetBeforeMonday = ((int)first.DayOfWeek + 6) % 7;  // Mon = 0
        var gridStart = first.AddDays(-offsetBeforeMonday);

        // The month name follows the current culture, while the day numbers and text box use the
        // invariant culture.
        this.MonthLabel.Text = first.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

        // 42 cells give six full weeks, enough for the longest case: a 31-day month starting on a
        // Sunday needs offset 6 plus 31 days, which is 37 cells.
        for (int i = 0; i < 42; i++)
        {
            var cellDate = gridStart.AddDays(i);
            // Leading and trailing days of the neighbouring months are drawn dimmed but stay
            // clickable.
            bool isDimmed   = cellDate.Month != this._displayMonth;
            bool isSelected = cellDate.Date == this._selectedDate.Date;
            bool isToday    = cellDate.Date == DateTime.Today.Date;

            this.AddDayCell(cellDate, isDimmed, isSelected, isToday);
        }
    }

    private void AddDayCell(DateTime cellDate, bool dimmed, bool selected, bool isToday)
    {
        var btn = new Button
        {
            Content               = cellDate.Day.ToString(CultureInfo.InvariantCulture),
            Width                 = 36,
            Height                = 30,
            FontSize              = 12,
            Cursor                = Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment   = System.Windows.VerticalAlignment.Center,
            Tag                   = cellDate
        };

        // Looked up in application resources under two keys in turn, with plain teal as the last
        // fallback.
        var taldetecGreenBrush = (FindBrush("TaldetecGreenBrush") ?? FindBrush("PrimaryBrush")) ?? Brushes.Teal;

        // Selection is styled before dimming is considered, so a selected day shown in a
        // neighbouring month's overflow still gets the selected look.
        if (selected)
        {
            btn.Style      = (Style)this.FindResource("CalendarDaySelStyle");
            btn.Background = taldetecGreenBrush;
            btn.Foreground = Brushes.White;
            btn.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            btn.Style      = (Style)this.FindResource("CalendarDayNormStyle");
            btn.Background = Brushes.Transparent;
            btn.Foreground = dimmed ? DimmedDayBrush : NormalDayBrush;
            btn.FontWeight = FontWeights.Normal;
        }

        // The lambda captures this call's own cellDate parameter, so each button reports its own
        // date.
        btn.Click += (s, e) => this.DayCell_Click(cellDate);

        // The ring is 40 by 34 around the 36 by 30 button, so it frames the cell without changing
        // the button's own style.
        if (isToday && !selected)
        {
            // Wrap today with a teal border ring to distinguish it without overriding selection.
            var ring = new Border
            {
                CornerRadius        = new CornerRadius(6),
                BorderBrush         = TodayRingBrush,
                BorderThickness     = new Thickness(1.5),
                Width               = 40,
                Height              = 34,
                Margin              = new Thickness(0, 1, 0, 1),
                Child               = btn,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
            this.DayGrid.Children.Add(ring);
        }
        else
        {
            this.DayGrid.Children.Add(btn);
        }
    }

    private void DayCell_Click(DateTime d)
    {
        // Clicking a dimmed day also moves the display to that day's month, so the selected day is
        // never left in the overflow after a click.
        this._selectedDate  = d.Date;
        this._displayYear   = d.Year;
        this._displayMonth  = d.Month;
        this.DateTextBox.Text = this._selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        this.BuildCalendarGrid();
    }

    private void PrevMonth_Click(object sender, RoutedEventArgs e)
    {
        // Month 1 wraps to month 12 of the previous year; NextMonth_Click mirrors this from 12 to
        // 1.
        if (this._displayMonth <= 1) { this._displayMonth = 12; this._displayYear--; }
        else this._displayMonth--;
        this.BuildCalendarGrid();
    }

    private void NextMonth_Click(object sender, RoutedEventArgs e)
    {
        if (this._displayMonth >= 12) { this._displayMonth = 1; this._displayYear++; }
        else this._displayMonth++;
        this.BuildCalendarGrid();
    }

    // ── Text-box edit ──────────────────────────────────────────────────────

    private void DateTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies a valid date; invalid text is simply left in the box with no message, and
        // the key is marked handled either way.
        if (e.Key == Key.Return)
        {
            this.TryApplyDateFromTextBox(silentOnFail: true);
            e.Handled = true;
        }
    }

    private void EditDate_Click(object sender, RoutedEventArgs e)
    {
        // On failure the warning is shown here; the selection and grid keep their previous state.
        if (!this.TryApplyDateFromTextBox(silentOnFail: false))
        {
            CustomDialog.Show(
                "Invalid date format. Use yyyy-MM-dd.",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private bool TryApplyDateFromTextBox(bool silentOnFail)
    {
        // Trimmed text must match the exact pattern; on success the selection and display move to
        // that date and the grid is redrawn, while the text is left as typed.
        if (DateTime.TryParseExact(this.DateTextBox.Text.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            this._selectedDate  = d.Date;
            this._displayYear   = d.Year;
            this._displayMonth  = d.Month;
            this.BuildCalendarGrid();
            return true;
        }
        return false;
    }

    // ── Time spinners ──────────────────────────────────────────────────────

    private void HourUp_Click(object sender, RoutedEventArgs e)   => AdjustSpinner(this.HourBox,   23, +1);
    private void HourDown_Click(object sender, RoutedEventArgs e) => AdjustSpinner(this.HourBox,   23, -1);
    private void MinuteUp_Click(object sender, RoutedEventArgs e)   => AdjustSpinner(this.MinuteBox, 59, +1);
    private void MinuteDown_Click(object sender, RoutedEventArgs e) => AdjustSpinner(this.MinuteBox, 59, -1);
    private void SecondUp_Click(object sender, RoutedEventArgs e)   => AdjustSpinner(this.SecondBox, 59, +1);
    private void SecondDown_Click(object sender, RoutedEventArgs e) => AdjustSpinner(this.SecondBox, 59, -1);

    /// <summary>
    /// Wraps instead of clamping: for hours n is 24, so 23 + 1 gives 24 % 24 = 0, and 0 - 1 gives
    /// -1 (C# remainder keeps the sign), which the correction turns into 23. Text that is not a
    /// number counts as 0, so Up shows 01, and a typed 75 in minutes becomes (75 + 1) % 60 = 16.
    /// </summary>
    private static void AdjustSpinner(TextBox box, int maxInclusive, int delta)
    {
        int val = ParseInt(box.Text, 0);
        int n   = maxInclusive + 1;
        // Cycle (wrap at 0 and at max) rather than clamp — spinners loop.
        val = (val + delta) % n;
        if (val < 0) val += n;
        box.Text = val.ToString("D2", CultureInfo.InvariantCulture);
    }

    private void TimeBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selecting all on focus lets typing replace the two digits instead of appending to them.
        if (sender is TextBox tb) tb.SelectAll();
    }

    private void HourBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Tab is redirected to the next box; Shift+Tab is left to the default focus
        // navigation.
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            this.MinuteBox.Focus();
            this.MinuteBox.SelectAll();
        }
    }

    private void MinuteBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            this.SecondBox.Focus();
            this.SecondBox.SelectAll();
        }
    }

    private void SecondBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            // Tab out of seconds — move to OK button.
            e.Handled = true;
            this.OkButton.Focus();
        }
    }

    // ── OK / Cancel ────────────────────────────────────────────────────────

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // A date typed but never applied with Enter or the edit button is still used here, because
        // only the text box is read.
        if (!DateTime.TryParseExact(this.DateTextBox.Text.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            CustomDialog.Show(
                "Invalid date. Use yyyy-MM-dd.",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Empty or non-numeric boxes count as 0, so a blank time means midnight.
        int h = ParseInt(this.HourBox.Text,   0);
        int m = ParseInt(this.MinuteBox.Text, 0);
        int s = ParseInt(this.SecondBox.Text, 0);

        // The spinners always wrap into range, but typed values can be anything, including
        // negatives, so OK checks every field again.
        if (h < 0 || h > 23 || m < 0 || m > 59 || s < 0 || s > 59)
        {
            CustomDialog.Show(
                "Invalid time.",
                "TALDETEC MP4 Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // For example, hours 7, minutes 5 and seconds 9 give the parsed date at 07:05:09, with no
        // fractional seconds.
        this.SelectedDateTime = d.Date.AddHours(h).AddMinutes(m).AddSeconds(s);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        this.DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;

    // ── Helpers ────────────────────────────────────────────────────────────

    private static int ParseInt(string? text, int fallback)
    {
        // Integer style accepts surrounding whitespace and a leading sign, so " 07 " parses as 7
        // and "-3" as -3.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return v;
        return fallback;
    }

    /// <summary>
    /// Searches only application-level resources and returns null when there is no application, the
    /// key is absent or the resource is not a Brush.
    /// </summary>
    private static Brush? FindBrush(string key)
        => Application.Current?.Resources.Contains(key) == true
            ? Application.Current.Resources[key] as Brush
            : null;
}
