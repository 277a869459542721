using System;
using System.Windows;
using System.Windows.Interop;

namespace MP4Manager.App.Services
{
    /// <summary>
    /// The system folder dialog (Windows Forms' FolderBrowserDialog), owned by a WPF window when
    /// that window has a handle.
    /// </summary>
    internal static class NativeFolderPicker
    {
        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string ShowDialog(Window owner, string description)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                // A window that has never been shown has no handle; the dialog then has no owner.
                IntPtr handle = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
                var result = handle != IntPtr.Zero
                    ? dialog.ShowDialog(new OwnerHandle(handle))
                    : dialog.ShowDialog();
                return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        private sealed class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
