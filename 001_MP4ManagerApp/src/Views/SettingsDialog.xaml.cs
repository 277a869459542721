/*
 * Shows a modal WPF settings window that reads the stored settings through PinCodeService, puts
 * the PIN and overlay options (watermark and timecode) into controls, and writes them back on
 * Save. When the window loads, it records whether a PIN was already enabled in _wasPinEnabled.
 * That one flag decides which PIN fields are shown and which save branch runs. The overlay
 * positions are kept in fields and drawn as bars of clickable segments, and the bars are rebuilt
 * after each pick. On Save the overlay values are collected, the PIN input is checked for the
 * current case, and the stored settings are reloaded, changed and saved. DialogResult is set only
 * when the save succeeds.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MP4Manager.App.Models;
using MP4Manager.App.Services;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace MP4Manager.App.Views
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// PIN state as stored when the window loaded. Toggling the checkbox never changes it, so
        /// it tells disabling, first-time enabling and changing an existing PIN apart.
        /// </summary>
        private bool _wasPinEnabled;
        /// <summary>
        /// Current pick for the watermark bar. LoadOverlaySettings replaces this default, and
        /// segment clicks change it.
        /// </summary>
        private OverlayPosition _watermarkPosition = OverlayPosition.BottomRight;
        /// <summary>
        /// Current pick for the timecode bar. It is set the same way as the watermark position, but
        /// separately.
        /// </summary>
        private OverlayPosition _timecodePosition = OverlayPosition.BottomRight;
        /// <summary>
        /// Active watermark tab. CollectOverlaySettings uses it to choose which opacity slider is
        /// saved.
        /// </summary>
        private WatermarkType _wmMode = WatermarkType.Text;

        /// <summary>
        /// Used by the PIN boxes' text-input filter. "+" needs at least one digit, so the input
        /// passes only if every character is 0–9.
        /// </summary>
        private static readonly Regex DigitsOnly = new Regex("^[0-9]+$", RegexOptions.Compiled);

        public SettingsDialog()
        {
            InitializeComponent();
            // Settings are not read here. They are read once the window has loaded, and each open
            // reads the stored state again.
            Loaded += SettingsDialog_Loaded;
        }

        /// <summary>
        /// DragMove throws InvalidOperationException if the left button is no longer down when it
        /// runs. The exception is swallowed so a quick click on the title bar does nothing.
        /// </summary>
        private void SettingsTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { try { DragMove(); } catch { } }

        /// <summary>
        /// An explicit owner wins. Otherwise the main window is used only if it exists and is
        /// visible, and if not the dialog has no owner. The result is true only after a successful
        /// save. Cancel gives false.
        /// </summary>
        public static bool? ShowForOwner(Window owner = null)
        {
            var dlg = new SettingsDialog
            {
                Owner = owner ?? (Application.Current?.MainWindow != null
                    && Application.Current.MainWindow.IsVisible
                    ? Application.Current.MainWindow : null)
            };
            return dlg.ShowDialog();
        }

        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // One load feeds both the PIN state and the overlay controls. Save loads the settings
            // again instead of keeping this instance.
            var settings = PinCodeService.LoadSettings();
            // Captured once. UpdateFieldVisibility and SaveButton_Click both branch on it later.
            _wasPinEnabled       = settings.PinEnabled;
            EnablePinCheckBox.IsChecked    = settings.PinEnabled;
            KeepArtifactsCheckBox.IsChecked = settings.KeepExportArtifacts;
            // A missing Overlay section is replaced by a default OverlaySettings, so
            // LoadOverlaySettings never sees null.
            LoadOverlaySettings(settings.Overlay ?? new OverlaySettings());
            UpdateFieldVisibility();
            // The handlers are attached only after the sliders are set, so setting the initial
            // values does not run them. The explicit RefreshOpacityLabels call below then fills
            // the labels once.
            WmOpacitySlider.ValueChanged += (_, __) => RefreshOpacityLabels();
            WmImageOpacitySlider.ValueChanged += (_, __) => RefreshOpacityLabels();
            RefreshOpacityLabels();
        }

        private void RefreshOpacityLabels()
        {
            // The int cast truncates rather than rounds. For example, a slider value of 57.8 shows
            // as "57%".
            WmOpacityLabel.Text      = ((int)WmOpacitySlider.Value).ToString(CultureInfo.InvariantCulture)      + "%";
            WmImageOpacityLabel.Text = ((int)WmImageOpacitySlider.Value).ToString(CultureInfo.InvariantCulture) + "%";
        }

        private void LoadOverlaySettings(OverlaySettings ov)
        {
            WatermarkEnabledCheck.IsChecked = ov.WatermarkEnabled;
            WatermarkTextBox.Text           = ov.WatermarkText ?? "";
            WmFontSizeBox.Text              = ov.WatermarkFontSize.ToString(CultureInfo.InvariantCulture);
            // The value is clamped to 10–100 before it reaches the slider. For example, a stored 5
            // becomes 10 and a stored 140 becomes 100.
            WmOpacitySlider.Value           = Math.Max(10, Math.Min(100, ov.WatermarkOpacity));
            WmImagePathBox.Text             = ov.WatermarkImagePath ?? "";
            // Only one opacity value is stored, so both sliders start from the same
            // WatermarkOpacity whichever mode was saved.
            WmImageOpacitySlider.Value      = Math.Max(10, Math.Min(100, ov.WatermarkOpacity));

            TimecodeEnabledCheck.IsChecked    = ov.TimecodeEnabled;
            // A null or empty stored format is replaced by this default. CollectOverlaySettings
            // uses the same default for a blank box.
            TcFormatBox.Text                  = string.IsNullOrEmpty(ov.TimecodeFormat)
                                                    ? "yyyy-MM-dd HH\\:mm\\:ss" : ov.TimecodeFormat;
            TcShowNvrCameraCheck.IsChecked    = ov.TimecodeShowNvrCamera;
            TcFollowClipClockCheck.IsChecked  = ov.TimecodeFollowClipClock;

            // The shared Position value is the fallback for each overlay whose own position is
            // null.
            var legacy = ov.Position;
            _watermarkPosition  = ov.WatermarkImagePosition ?? legacy;
            _timecodePosition   = ov.TimecodePosition       ?? legacy;

            _wmMode = ov.WatermarkMode;
            // The enum is read as a combo index, and anything outside 0–2 falls back to the first
            // entry. For example, an out-of-range value of 5 selects index 0.
            int sizeIdx = (int)ov.WatermarkImageSize;
            if (sizeIdx < 0 || sizeIdx > 2) sizeIdx = 0;
            WmImageSizeCombo.SelectedIndex = sizeIdx;

            // This also checks the matching tab. That can raise the tab's Checked handler, which
            // calls UpdateWatermarkMode again with the same mode. The second call finds the tab
            // already checked and stops.
            UpdateWatermarkMode(_wmMode);
            UpdateWatermarkPanelVisibility();
            UpdateTimecodePanelVisibility();
            // The bars are built only after both position fields are set, so the right segment is
            // highlighted from the start.
            RebuildOverlayPositionBars();
        }

        private OverlaySettings CollectOverlaySettings()
        {
            // Only the slider for the active tab is saved. The other slider's value is dropped.
            int opacity = _wmMode == WatermarkType.Text
                ? (int)WmOpacitySlider.Value : (int)WmImageOpacitySlider.Value;

            // The font size is clamped to 8–72, and unparsable text gives 16. For example, "100"
            // gives 72, "4" gives 8 and "abc" gives 16. Position mirrors the watermark position,
            // so the shared field follows the watermark choice.
            return new OverlaySettings
            {
                WatermarkEnabled    = WatermarkEnabledCheck.IsChecked == true,
                WatermarkMode       = _wmMode,
                WatermarkText       = WatermarkTextBox.Text ?? "",
                WatermarkImagePath  = WmImagePathBox.Text   ?? "",
                WatermarkFontSize   = int.TryParse(WmFontSizeBox.Text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int fs) ? Math.Max(8, Math.Min(72, fs)) : 16,
                WatermarkOpacity    = opacity,
                TimecodeEnabled     = TimecodeEnabledCheck.IsChecked == true,
                TimecodeFormat      = string.IsNullOrWhiteSpace(TcFormatBox.Text)
                                          ? "yyyy-MM-dd HH\\:mm\\:ss"
                                          : TcFormatBox.Text.Trim(),
                TimecodeShowNvrCamera   = TcShowNvrCameraCheck.IsChecked == true,
                TimecodeFollowClipClock = TcFollowClipClockCheck.IsChecked == true,
                Position            = _watermarkPosition,
                WatermarkImagePosition = _watermarkPosition,
                TimecodePosition    = _timecodePosition,
                WatermarkImageSize  = (WatermarkImageSizePreset)Math.Max(0, Math.Min(2, WmImageSizeCombo.SelectedIndex)),
            };
        }

        /// <summary>
        /// Both bars are rebuilt from scratch. The selection highlight comes from recreating the
        /// segments, not from changing existing ones.
        /// </summary>
        private void RebuildOverlayPositionBars()
        {
            BuildWatermarkPositionBar();
            BuildTimecodePositionBar();
        }

        /// <summary>
        /// The order of this array is the left-to-right order of the segments in both bars.
        /// </summary>
        private static readonly (OverlayPosition pos, string label)[] Positions =
        {
            (OverlayPosition.TopLeft,     "TL"),
            (OverlayPosition.TopRight,    "TR"),
            (OverlayPosition.BottomLeft,  "BL"),
            (OverlayPosition.BottomRight, "BR"),
            (OverlayPosition.Center,      "C"),
        };

        private void BuildWatermarkPositionBar()
        {
            // Clearing first stops each rebuild from appending a second set of segments.
            PositionBarWatermark.Children.Clear();
            foreach (var (pos, label) in Positions)
            {
                // The lambda writes only _watermarkPosition, so picks on this bar never affect the
                // timecode position.
                PositionBarWatermark.Children.Add(CreatePositionSegment(pos, label,
                    pos == _watermarkPosition, p => _watermarkPosition = p));
            }
        }

        private void BuildTimecodePositionBar()
        {
            PositionBarTimecode.Children.Clear();
            foreach (var (pos, label) in Positions)
            {
                PositionBarTimecode.Children.Add(CreatePositionSegment(pos, label,
                    pos == _timecodePosition, p => _timecodePosition = p));
            }
        }

        /// <summary>
        /// Builds one clickable segment: a small frame with a short bar at the spot given by pos,
        /// and a label under it. Every inner element has hit testing turned off, so every click
        /// lands on the outer segment and reaches its handler.
        /// </summary>
        private Border CreatePositionSegment(OverlayPosition pos, string label, bool selected,
            Action<OverlayPosition> applyPick)
        {
            // The theme's PrimaryBrush is used if it can be found. Otherwise a fixed colour is
            // used, so the bar still draws without that resource.
            Brush accent = TryFindBrush("PrimaryBrush")
                           ?? new SolidColorBrush(Color.FromRgb(41, 128, 185));
            var muted   = new SolidColorBrush(Color.FromRgb(85, 102, 119));

            var indicatorBorder = new Border
            {
                Width               = 36,
                Height              = 22,
                BorderBrush         = selected ? accent : muted,
                BorderThickness     = new Thickness(selected ? 1.5 : 1),
                CornerRadius        = new CornerRadius(2),
                Background          = selected
                    ? new SolidColorBrush(Color.FromArgb(16, 41, 128, 185))
                    : (TryFindBrush("BgInputBrush") ?? new SolidColorBrush(Color.FromRgb(52, 73, 94))),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 0, 0, 3),
                IsHitTestVisible    = false
            };

            var innerBar = new Border
            {
                Width               = 14,
                Height              = 3,
                Background          = selected ? accent : muted,
                CornerRadius        = new CornerRadius(1),
                Margin              = new Thickness(2),
                IsHitTestVisible    = false
            };
            // The inner bar's alignment inside the 36×22 frame shows the position. For example,
            // TopLeft pushes it into the upper-left corner.
            ApplyPositionIndicatorAlignment(innerBar, pos);
            indicatorBorder.Child = innerBar;

            var labelText = new TextBlock
            {
                Text                = label,
                FontSize            = 9,
                Foreground          = selected ? accent : muted,
                FontWeight          = selected ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible    = false
            };

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible    = false
            };
            content.Children.Add(indicatorBorder);
            content.Children.Add(labelText);

            // The whole segment gets a slightly stronger tint (alpha 24) when selected. Unselected
            // segments are transparent but still hit-testable.
            var segment = new Border
            {
                Background        = selected
                    ? new SolidColorBrush(Color.FromArgb(24, 41, 128, 185))
                    : Brushes.Transparent,
                IsHitTestVisible  = true,
                Padding           = new Thickness(4, 6, 4, 6),
                Cursor            = Cursors.Hand,
                Child             = content
            };

            // Marking the event handled keeps it from bubbling to the window. The pick is stored
            // before the rebuild, so the new bars highlight it. The rebuild discards this segment,
            // but only after its handler has done its work.
            segment.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                applyPick(pos);
                RebuildOverlayPositionBars();
            };

            return segment;
        }

        /// <summary>
        /// Places the indicator bar inside its frame for each position. Any unlisted enum value
        /// falls into the default and is drawn bottom-right, the same as the field defaults.
        /// </summary>
        private static void ApplyPositionIndicatorAlignment(Border bar, OverlayPosition pos)
        {
            switch (pos)
            {
                case OverlayPosition.TopLeft:
                    bar.HorizontalAlignment = HorizontalAlignment.Left;
                    bar.VerticalAlignment   = VerticalAlignment.Top;
                    break;
                case OverlayPosition.TopRight:
                    bar.HorizontalAlignment = HorizontalAlignment.Right;
                    bar.VerticalAlignment   = VerticalAlignment.Top;
                    break;
                case OverlayPosition.BottomLeft:
                    bar.HorizontalAlignment = HorizontalAlignment.Left;
                    bar.VerticalAlignment   = VerticalAlignment.Bottom;
                    break;
                case OverlayPosition.BottomRight:
                    bar.HorizontalAlignment = HorizontalAlignment.Right;
                    bar.VerticalAlignment   = VerticalAlignment.Bottom;
                    break;
                case OverlayPosition.Center:
                    bar.HorizontalAlignment = HorizontalAlignment.Center;
                    bar.VerticalAlignment   = VerticalAlignment.Center;
                    break;
                default:
                    bar.HorizontalAlignment = HorizontalAlignment.Right;
                    bar.VerticalAlignment   = VerticalAlignment.Bottom;
                    break;
            }
        }

        private Brush TryFindBrush(string key)
        {
            // "as Brush" gives null for a missing key or a resource that is not a brush, and
            // callers then use their fixed fallback colour.
            return TryFindResource(key) as Brush;
        }

        private void WmTextTab_Checked(object sender, RoutedEventArgs e)
        {
            UpdateWatermarkMode(WatermarkType.Text);
        }

        private void WmImageTab_Checked(object sender, RoutedEventArgs e)
        {
            UpdateWatermarkMode(WatermarkType.Image);
        }

        /// <summary>
        /// This is the single place that sets _wmMode. Only the panel for the chosen mode stays
        /// visible, and the matching tab is checked so the tabs and panels agree.
        /// </summary>
        private void UpdateWatermarkMode(WatermarkType mode)
        {
            _wmMode = mode;
            WmTextPanel.Visibility  = mode == WatermarkType.Text  ? Visibility.Visible : Visibility.Collapsed;
            WmImagePanel.Visibility = mode == WatermarkType.Image ? Visibility.Visible : Visibility.Collapsed;
            if (mode == WatermarkType.Text  && WmTextTab.IsChecked  != true)  WmTextTab.IsChecked  = true;
            if (mode == WatermarkType.Image && WmImageTab.IsChecked != true)   WmImageTab.IsChecked = true;
        }

        private void WmImageBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
                Title  = "Select watermark image"
            };
            // The path box changes only when the user confirms a file. Cancelling keeps the
            // previous text.
            if (dlg.ShowDialog() == true)
                WmImagePathBox.Text = dlg.FileName;
        }

        private void WatermarkEnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateWatermarkPanelVisibility();
        }

        private void UpdateWatermarkPanelVisibility()
        {
            // The guard lets the Checked/Unchecked handlers run safely before the panel field is
            // assigned, as can happen during InitializeComponent.
            if (WatermarkConfigPanel != null)
            {
                WatermarkConfigPanel.Visibility =
                    WatermarkEnabledCheck.IsChecked == true
                        ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void TimecodeEnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateTimecodePanelVisibility();
        }

        private void UpdateTimecodePanelVisibility()
        {
            // This uses the same null guard as the watermark panel, for the same reason.
            if (TimecodeConfigPanel != null)
            {
                TimecodeConfigPanel.Visibility =
                    TimecodeEnabledCheck.IsChecked == true
                        ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void EnablePinCheckBox_Changed(object sender, RoutedEventArgs e)
            => UpdateFieldVisibility();

        /// <summary>
        /// Three cases. Unchecked: only the current-PIN field shows, and only if a PIN existed,
        /// because disabling it needs verification. Checked with no previous PIN: new and confirm
        /// fields. Checked with a previous PIN: all three, and the new PIN is optional.
        /// </summary>
        private void UpdateFieldVisibility()
        {
            bool checking = EnablePinCheckBox.IsChecked == true;
            if (!checking)
            {
                CurrentPinLabel.Visibility  = _wasPinEnabled ? Visibility.Visible : Visibility.Collapsed;
                CurrentPinBox.Visibility    = _wasPinEnabled ? Visibility.Visible : Visibility.Collapsed;
                NewPinLabel.Visibility      = Visibility.Collapsed;
                NewPinBox.Visibility        = Visibility.Collapsed;
                ConfirmPinLabel.Visibility  = Visibility.Collapsed;
                ConfirmPinBox.Visibility    = Visibility.Collapsed;
            }
            else if (!_wasPinEnabled)
            {
                CurrentPinLabel.Visibility  = Visibility.Collapsed;
                CurrentPinBox.Visibility    = Visibility.Collapsed;
                NewPinLabel.Visibility      = Visibility.Visible;
                NewPinBox.Visibility        = Visibility.Visible;
                ConfirmPinLabel.Visibility  = Visibility.Visible;
                ConfirmPinBox.Visibility    = Visibility.Visible;
                NewPinLabel.Text            = "New PIN";
                ConfirmPinLabel.Text        = "Confirm PIN";
            }
            else
            {
                CurrentPinLabel.Visibility  = Visibility.Visible;
                CurrentPinBox.Visibility    = Visibility.Visible;
                NewPinLabel.Visibility      = Visibility.Visible;
                NewPinBox.Visibility        = Visibility.Visible;
                ConfirmPinLabel.Visibility  = Visibility.Visible;
                ConfirmPinBox.Visibility    = Visibility.Visible;
                NewPinLabel.Text            = "New PIN (leave empty to keep current)";
                ConfirmPinLabel.Text        = "Confirm new PIN";
            }
        }

        private void PinBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled discards any composed text that is not made only of digits, so
            // letters never reach the PIN boxes.
            e.Handled = !DigitsOnly.IsMatch(e.Text);
        }

        /// <summary>
        /// The branches mirror UpdateFieldVisibility. Each branch reloads the stored settings so
        /// that fields this dialog does not edit are kept. A failed check or save returns with
        /// DialogResult unset, so the window stays open for another try.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool? selected = EnablePinCheckBox.IsChecked;
            bool keepArtifacts = KeepArtifactsCheckBox.IsChecked == true;
            var overlay = CollectOverlaySettings();

            if (selected != true)
            {
                // The current PIN is needed only when one was stored. Disabling a PIN that never
                // existed just saves.
                if (_wasPinEnabled && !PinCodeService.VerifyPin(CurrentPinBox.Password))
                {
                    CustomDialog.Show("Current PIN is incorrect.", "TALDETEC MP4 Manager",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    CurrentPinBox.Password = ""; CurrentPinBox.Focus(); return;
                }
                var settings = PinCodeService.LoadSettings();
                // Turning the PIN off also clears the stored encrypted PIN.
                settings.PinEnabled = false; settings.EncryptedPin = "";
                settings.KeepExportArtifacts = keepArtifacts; settings.Overlay = overlay;
                if (!PinCodeService.SaveSettings(settings))
                { CustomDialog.Show("Could not save settings.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Error); return; }
                DialogResult = true;
            }
            else if (!_wasPinEnabled)
            {
                string newPin = NewPinBox.Password; string confirm = ConfirmPinBox.Password;
                // An empty new PIN is refused when enabling for the first time, because there
                // would be nothing to verify against later.
                if (string.IsNullOrEmpty(newPin))
                { CustomDialog.Show("Please enter a PIN.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning); NewPinBox.Focus(); return; }
                // On a mismatch only the confirm box is cleared, and the first entry is kept.
                if (newPin != confirm)
                { CustomDialog.Show("PINs do not match.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    ConfirmPinBox.Password = ""; ConfirmPinBox.Focus(); return; }
                var settings = PinCodeService.LoadSettings();
                settings.PinEnabled = true; settings.EncryptedPin = PinCodeService.EncryptPin(newPin);
                settings.KeepExportArtifacts = keepArtifacts; settings.Overlay = overlay;
                if (!PinCodeService.SaveSettings(settings))
                { CustomDialog.Show("Could not save settings.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Error); return; }
                DialogResult = true;
            }
            else
            {
                string newPin = NewPinBox.Password;
                // An empty new PIN keeps the stored PIN. Only the artifacts flag and overlay are
                // saved, and the current PIN is not asked for.
                if (string.IsNullOrEmpty(newPin))
                {
                    var keptPinSettings = PinCodeService.LoadSettings();
                    keptPinSettings.KeepExportArtifacts = keepArtifacts; keptPinSettings.Overlay = overlay;
                    if (!PinCodeService.SaveSettings(keptPinSettings))
                    { CustomDialog.Show("Could not save settings.", "TALDETEC MP4 Manager",
                        MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    DialogResult = true;
                    return;
                }
                // The current PIN is checked before the new entries are compared, so a wrong
                // current PIN is reported first.
                if (!PinCodeService.VerifyPin(CurrentPinBox.Password))
                { CustomDialog.Show("Current PIN is incorrect.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    CurrentPinBox.Password = ""; CurrentPinBox.Focus(); return; }
                if (newPin != ConfirmPinBox.Password)
                { CustomDialog.Show("New PINs do not match.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    ConfirmPinBox.Password = ""; ConfirmPinBox.Focus(); return; }
                // The new PIN replaces the old one only after both checks pass.
                var settings = PinCodeService.LoadSettings();
                settings.PinEnabled = true; settings.EncryptedPin = PinCodeService.EncryptPin(newPin);
                settings.KeepExportArtifacts = keepArtifacts; settings.Overlay = overlay;
                if (!PinCodeService.SaveSettings(settings))
                { CustomDialog.Show("Could not save settings.", "TALDETEC MP4 Manager",
                    MessageBoxButton.OK, MessageBoxImage.Error); return; }
                DialogResult = true;
            }
        }

        /// <summary>
        /// Cancel closes the dialog without saving, and ShowForOwner returns false.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
