/*
 * Mirrors a window's taskbar progress indicator. The maximum, current value and state flags are
 * cached, and each change is pushed to the taskbar COM object for the window's handle. The current
 * value is kept no greater than the maximum, and a zero maximum means no progress is shown.
 * Setters return early when nothing changes and update the cache even without a COM object. Errors
 * from the taskbar calls are logged rather than thrown.
 */
using System;
using System.Runtime.CompilerServices;
using ConcreteUI.Window;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;

namespace LorriVo.Windows.NativeHelpers
{
    internal sealed partial class TaskbarManager : IDisposable
    {
        private readonly CoreWindow _window;
        private bool _disposed;
        /// <summary>
        /// Cached state flags, kept in step with what was last sent by
        /// SetMaximumAndCurrentValueCore, SetCurrentValueCore and ProgressStates.
        /// </summary>
        private TaskBarProgressFlags _flags;
        private ulong _maximum;
        private ulong _current;
        /// <summary>
        /// Null when the taskbar object could not be created; the setters then only update the
        /// cache, and NativeObject returns null.
        /// </summary>
        private TaskbarList3? _taskbarList;

        public TaskbarManager(CoreWindow window)
        {
            _window = window;
            _taskbarList = ComObject.CoCreateInstance<TaskbarList3>(in TaskbarList.CLSID_TaskbarList, in TaskbarList3.IID_ITaskbarList3, false);
        }

        public TaskbarList3 NativeObject => _taskbarList;

        public bool IsDisposed => _disposed;

        public ulong Maximum
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _maximum;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (_maximum == value)
                {
                    return;
                }
                _maximum = value;
                ulong current = _current;
                // Branch-free min: the mask is all ones only when value - current is negative as a
                // signed number. Example: current 80 with a new maximum of 50 gives a negative
                // difference, so current becomes 50; a maximum of 120 leaves 80.
                current += (value - current) & (ulong)((long)(value - current) >> 63);
                _current = current;
                TaskbarList3 taskbarList = _taskbarList;
                if (taskbarList is null)
                {
                    return;
                }
                IntPtr handle = _window.Handle;
                try
                {
                    SetMaximumAndCurrentValueCore(current, value, taskbarList, handle);
                }
                catch (Exception ex)
                {
                    Program.LogUnhandledException(ex, false);
                }
            }
        }

        public ulong Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _current;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                ulong current = _current;
                if (current == value)
                {
                    return;
                }
                ulong maximum = _maximum;
                // Clamps the new value to the maximum the same way: with maximum 100, 150 becomes
                // 100 and 40 stays 40.
                value = maximum + ((value - maximum) & (ulong)((long)(value - maximum) >> 63));
                // The clamped value can equal the old one. For example, 170 after 150 against
                // maximum 100 gives 100 both times, so no call is made.
                if (current == value)
                {
                    return;
                }
                _current = value;
                TaskbarList3 taskbarList = _taskbarList;
                if (taskbarList is null)
                {
                    return;
                }
                IntPtr handle = _window.Handle;
                try
                {
                    SetCurrentValueCore(value, maximum, taskbarList, handle);
                }
                catch (Exception ex)
                {
                    Program.LogUnhandledException(ex, false);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetMaximumAndCurrentValueCore(ulong current, ulong maximum, TaskbarList3 taskbarList, IntPtr handle)
        {
            // A zero maximum clears the value and hides the bar by switching to NoProgress, which
            // is also cached.
            if (maximum == 0)
            {
                taskbarList.SetProgressValue(handle, 0, 0);
                _flags = TaskBarProgressFlags.NoProgress;
                taskbarList.SetProgressState(handle, TaskBarProgressFlags.NoProgress);
                return;
            }
            SetCurrentValueCore(current, maximum, taskbarList, handle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetCurrentValueCore(ulong current, ulong maximum, TaskbarList3 taskbarList, IntPtr handle)
        {
            taskbarList.SetProgressValue(handle, current, maximum);
            // Setting a value takes the taskbar out of the indeterminate state into the normal
            // state, so the cached flags drop Indeterminate and become Normal when nothing remains.
            if ((_flags & TaskBarProgressFlags.Indeterminate) == TaskBarProgressFlags.Indeterminate)
            {
                _flags &= ~TaskBarProgressFlags.Indeterminate;
                if (_flags == TaskBarProgressFlags.NoProgress)
                {
                    _flags = TaskBarProgressFlags.Normal;
                }
            }
        }

        public TaskBarProgressFlags ProgressStates
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _flags;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                TaskBarProgressFlags flags = _flags;
                if (flags == value)
                {
                    return;
                }
                // With no maximum only NoProgress is allowed, so any requested state is replaced
                // by it.
                if (_maximum == 0)
                {
                    value = TaskBarProgressFlags.NoProgress;
                }
                // Checked again because the replacement may equal the cached flags.
                if (flags == value)
                {
                    return;
                }
                _flags = value;
                TaskbarList3 taskbarList = _taskbarList;
                if (taskbarList is null)
                {
                    return;
                }
                IntPtr handle = _window.Handle;
                try
                {
                    taskbarList.SetProgressState(handle, value);
                }
                catch (Exception ex)
                {
                    Program.LogUnhandledException(ex, false);
                }
            }
        }

        private void DisposeCore(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Only an explicit Dispose resets the cached values; both paths release the taskbar
            // object.
            if (disposing)
            {
                _maximum = 0;
                _current = 0;
                _flags = TaskBarProgressFlags.NoProgress;
            }
            _taskbarList?.Dispose();
        }

        ~TaskbarManager()
        {
            DisposeCore(false);
        }

        public void Dispose()
        {
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }
    }
}
