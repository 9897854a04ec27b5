/*
 * Creates a uniquely named temporary file held open through a native handle, and lets callers open
 * further streams on it by name. The handle is created with delete-on-close, so closing it in
 * Dispose or the finalizer lets the system remove the file once no other handles remain.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using LorriVo.Core.Runtime;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.NativeHelpers
{
    internal sealed class NativeTempFileInfo : ITempFileInfo, IDisposable
    {
        public static NativeTempFileInfo CreateNew()
        {
            // Each generated name is tried in turn and the first that opens is used. Running out
            // of names throws InvalidOperationException.
            foreach (var filename in TempFileInfo.CreateTempFilenameGenerator())
            {
                var handle = Kernel32.CreateFile(
                    filename,
                    FileAccess.Read | FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete,
                    FileMode.Create,
                    CreateFileFlags.DeleteOnClose | CreateFileFlags.RandomAccess | CreateFileFlags.Overlapped,
                    FileAttributeFlag.Normal,
                    false);
                // -1 is the invalid handle value CreateFile returns on failure.
                if (handle != (IntPtr)(-1))
                {
                    return new NativeTempFileInfo(filename, handle);
                }
            }
            throw new InvalidOperationException();
        }

        private readonly IntPtr _handle;
        private readonly string _name;
        private readonly string _fullName;
        private bool _disposed;

        private NativeTempFileInfo(string filename, IntPtr handle)
        {
            _handle = handle;
            _name = Path.GetFileName(filename);
            _fullName = Path.GetFullPath(filename);
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _name;
        }

        public string FullName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _fullName;
        }

        /// <summary>
        /// Delete sharing is required to open a file that already has a delete-on-close handle on
        /// it.
        /// </summary>
        public Stream Open(FileAccess access, int bufferSize, bool useAsync)
            => new FileStream(_fullName, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete, bufferSize, useAsync);

        ~NativeTempFileInfo()
        {
            DisposeCore();
        }

        public void Dispose()
        {
            DisposeCore();
            GC.SuppressFinalize(this);
        }

        private void DisposeCore()
        {
            // Keeps the handle from being closed twice when Dispose is called more than once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Kernel32.CloseHandle(_handle);
        }
    }
}
