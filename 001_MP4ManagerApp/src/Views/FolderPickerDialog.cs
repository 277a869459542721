/*
 * Lets the user pick a folder from a lazily built tree. On load it lists Desktop, Documents and
 * Videos, then a disabled separator, then each ready drive, and each node reads its subfolders
 * only the first time it is expanded. Selecting a node whose Tag holds a path stores it in
 * SelectedPath and enables OK. The static ShowDialog returns that path only when OK closed the
 * dialog, and null otherwise.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MP4Manager.App.Views
{
    [Obsolete("Use NativeFolderPicker.ShowDialog instead. Kept only for historical reference and will be removed in a future version.")]
    public partial class FolderPickerDialog : Window
    {
        /// <summary>Get the selected folder path.</summary>
        public string? SelectedPath { get; private set; }

        public FolderPickerDialog()
        {
            InitializeComponent();
            Loaded += FolderPickerDialog_Loaded;
        }

        /// <summary>Show the dialog and return the selected folder path, or null if cancelled.</summary>
        public static string? ShowDialog(Window? owner = null, string description = "Select output folder")
        {
            var dlg = new FolderPickerDialog();
            if (!string.IsNullOrEmpty(description))
            {
                // An empty or null description keeps the title text defined in the layout.
                dlg.TitleText.Text = description;
            }

            dlg.Owner = owner
                ?? (Application.Current?.MainWindow is { IsVisible: true } mw ? mw : null);

            // The cast makes the call bind to Window.ShowDialog, not to the static ShowDialog of
            // the same name declared in this class.
            if (((Window)dlg).ShowDialog() == true)
            {
                // SelectedPath is non-empty here, because OK sets DialogResult only when a path is
                // selected.
                return dlg.SelectedPath;
            }
            return null;
        }

        private void FolderPickerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The outer catch keeps a failure from escaping the load handler, but an exception
            // inside the drive loop leaves the remaining drives unlisted.
            try
            {
                // Try to add shell quick-access folders first (Desktop/Documents/Videos)
                AddSpecialFolder(Environment.SpecialFolder.Desktop, "Desktop");
                AddSpecialFolder(Environment.SpecialFolder.Personal, "Documents");
                AddSpecialFolder(Environment.SpecialFolder.MyVideos, "Videos");

                // Separator
                var sep = new TreeViewItem { Header = "---", IsEnabled = false, Foreground = Brushes.Gray };
                // The separator is disabled and has no Tag, so it never supplies a path.
                FolderTree.Items.Add(sep);

                // Add drives with friendly name
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drives that are not ready, such as empty optical drives, are skipped before
                    // their label or root is read.
                    if (drive.IsReady)
                    {
                        var driveLabel = drive.Name;
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(drive.VolumeLabel))
                            {
                                // For example, a drive named C:\ with the label Data is shown as
                                // Data (C:); if reading the label throws, the bare drive name is
                                // kept.
                                driveLabel = $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
                            }
                        }
                        catch
                        {
                            driveLabel = drive.Name;
                        }

                        var driveItem = CreateFolderItem(drive.RootDirectory.FullName, driveLabel);
                        FolderTree.Items.Add(driveItem);
                    }
                }
            }
            catch
            {
                // Ignore errors during tree population
            }
        }

        private void AddSpecialFolder(Environment.SpecialFolder folder, string label)
        {
            try
            {
                // Folders that resolve to an empty path or to a directory that does not exist are
                // left out, so the tree may start with fewer than three shortcuts.
                var path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    var item = CreateFolderItem(path, label);
                    FolderTree.Items.Add(item);
                }
            }
            catch
            {
                // ignore
            }
        }

        private TreeViewItem CreateFolderItem(string path, string displayName)
        {
            var item = new TreeViewItem
            {
                Header = displayName,
                Tag = path
            };

            // Add dummy item for lazy loading
            item.Items.Add(new TreeViewItem { Header = "Loading..." });
            // The placeholder child gives the node an expander arrow before any subfolders are
            // read; the Expanded handler recognises it by its header text and replaces it.
            item.Expanded += FolderItem_Expanded;

            return item;
        }

        private void FolderItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up the tree, so this handler also runs for ancestors when a child
            // expands; the checks below fill only a node whose sole child is the placeholder and
            // leave loaded nodes alone.
            if (sender is not TreeViewItem item) return;

            // Load subfolders on expand (avoid loading the same children N times)
            if (item.Items.Count == 1)
            {
                var dummyItem = item.Items[0] as TreeViewItem;
                if (dummyItem != null && (string)dummyItem.Header! == "Loading...")
                {
                    // The placeholder is removed before the folder is read, so a node that cannot
                    // be read or has no subfolders ends up empty and is never read again.
                    item.Items.Clear();

                    var folderPath = item.Tag as string;
                    if (string.IsNullOrEmpty(folderPath)) return;

                    try
                    {
                        var dirs = Directory.GetDirectories(folderPath);
                        foreach (var dir in dirs)
                        {
                            try
                            {
                                var name = Path.GetFileName(dir);
                                // Only names beginning with a dot are skipped; the file system
                                // hidden attribute is not checked.
                                if (name.StartsWith(".", StringComparison.Ordinal)) continue; // skip hidden folders

                                // Each subfolder node gets its own placeholder, so deeper levels
                                // are likewise read only on expansion.
                                var subItem = CreateFolderItem(dir, name);
                                item.Items.Add(subItem);
                            }
                            catch
                            {
                                // Skip inaccessible folders
                            }
                        }
                    }
                    catch
                    {
                        // Skip folders we don't have access to
                    }
                }
            }
        }

        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            var selected = FolderTree.SelectedItem as TreeViewItem;
            if (selected?.Tag is string path)
            {
                SelectedPath = path;
                SelectedPathText.Text = path;
                // Brushes come from the application resources when present, with fixed fallbacks
                // so the text stays visible without the theme.
                SelectedPathText.Foreground = FindBrush("TextPrimaryBrush") ?? Brushes.White;
                OkBtn.IsEnabled = true;
            }
            else
            {
                SelectedPath = null;
                SelectedPathText.Text = "No folder selected";
                SelectedPathText.Foreground = FindBrush("TextSecondaryBrush") ?? Brushes.Gray;
                OkBtn.IsEnabled = false;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Pressing OK with no path does nothing and leaves the dialog open.
            if (!string.IsNullOrEmpty(SelectedPath))
            {
                DialogResult = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, and false makes the static ShowDialog
            // return null.
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {
                // Ignore errors when attempting to drag the window
            }
        }

        private static Brush? FindBrush(string key)
        {
            // Contains is checked before the lookup; a resource under this key that is not a Brush
            // yields null, so the caller's fallback applies.
            if (Application.Current != null && Application.Current.Resources.Contains(key))
                return Application.Current.Resources[key] as Brush;
            return null;
        }
    }
}
