/*
 * Wraps a native file-open dialog that is set up to pick file-system folders, and exposes a title,
 * a starting folder and the chosen path. The constructor creates the COM dialog and sets its
 * options once. The setters pass their values to the dialog right away. On success, ShowDialog
 * copies the selected item's file-system path into FileName. Dispose or the finalizer releases the
 * dialog, and a flag makes any later call do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LorriVo.Windows.Native;
using FileDialog = LorriVo.Windows.Native.ObjectModels.FileDialog;

namespace LorriVo.Windows.NativeHelpers
{
    internal sealed class FolderSelectDialog : IDisposable
    {
        private readonly FileDialog _dialog;
        private bool _disposed;
        private string? _title;
        private string? _filename;
        private string? _initialDirectory;

        public FolderSelectDialog()
        {
            FileDialog dialog = ComObject.CoCreateInstance<FileDialog>(in FileDialog.CLSID_FileOpenDialog, in FileDialog.IID_FileOpenDialog, true);
            // The current options are read and OR-ed, so the defaults stay while the dialog is
            // limited to folders backed by the file system.
            dialog.SetOptions(dialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.PickFolders);
            _dialog = dialog;
        }

        public string? Title
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _title;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // The reference check skips the native call only when the same string instance is
                // assigned again; equal but distinct strings are still forwarded.
                if (ReferenceEquals(_title, value))
                    return;
                _title = value;
                _dialog.SetTitle(value!);
            }
        }

        public string? FileName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _filename;
        }

        public string? InitialDirectory
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _initialDirectory;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // When Create returns null, the value is ignored and the earlier initial directory
                // is kept.
                ShellItem? item = ShellItem.Create(value);
                if (item is null)
                    return;
                _initialDirectory = value;
                _dialog.SetFolder(item);
                item.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DialogResult ShowDialog(IWin32Window owner)
        {
            FileDialog dialog = _dialog;
            if (dialog.Show(owner.Handle))
            {
                ShellItem item = dialog.GetResult();
                // FileName changes only on OK; after a cancel it keeps the previous selection, or
                // null if there was none.
                _filename = item.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
                item.Dispose();
                return DialogResult.OK;
            }
            return DialogResult.Cancel;
        }

        private void DisposeCore()
        {
            // A second call, such as Dispose followed by the finalizer, returns here without
            // releasing the dialog again.
            if (_disposed)
                return;
            _disposed = true;
            _dialog.Dispose();
        }

        ~FolderSelectDialog() => DisposeCore();

        public void Dispose()
        {
            DisposeCore();
            GC.SuppressFinalize(this);
        }
    }
}
