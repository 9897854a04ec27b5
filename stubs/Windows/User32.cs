// Stand-in for the Windows API (user32.dll) that the program calls: each function does the
// nearest thing that Mono's Windows Forms offers on Linux.
using System;
using System.Windows.Forms;

namespace LorriVo.Windows.Native
{
    [Flags]
    public enum MessageBoxFlags : uint
    {
        Ok = 0x0,
        OkCancel = 0x1,
        AbortRetryIgnore = 0x2,
        YesNoCancel = 0x3,
        YesNo = 0x4,
        RetryCancel = 0x5,
        IconHand = 0x10,
        IconError = IconHand,
        IconQuestion = 0x20,
        IconExclamation = 0x30,
        IconAsterisk = 0x40,
        DefaultButton2 = 0x100,
        DefaultButton3 = 0x200,
    }

    /// <summary>The button a message box was closed with (the Windows IDOK ... IDNO values).</summary>
    public enum DialogCommandId
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }

    public static unsafe class User32
    {
        /// <summary>Shows a Windows Forms message box with the buttons, icon and default button the
        /// flags name, and gives the button pressed.</summary>
        public static DialogCommandId MessageBox(IntPtr owner, string text, string caption, MessageBoxFlags flags)
        {
            MessageBoxButtons buttons = (MessageBoxButtons)((uint)flags & 0xF);
            MessageBoxIcon icon = ((uint)flags & 0xF0) switch
            {
                0x10 => MessageBoxIcon.Error,
                0x20 => MessageBoxIcon.Question,
                0x30 => MessageBoxIcon.Warning,
                0x40 => MessageBoxIcon.Information,
                _ => MessageBoxIcon.None,
            };
            MessageBoxDefaultButton defaultButton = ((uint)flags & 0xF00) switch
            {
                0x100 => MessageBoxDefaultButton.Button2,
                0x200 => MessageBoxDefaultButton.Button3,
                _ => MessageBoxDefaultButton.Button1,
            };
            IWin32Window? window = owner == IntPtr.Zero ? null : Control.FromHandle(owner);
            return (DialogCommandId)System.Windows.Forms.MessageBox.Show(window, text, caption, buttons, icon, defaultButton);
        }

        /// <summary>Gives every process the same number for the same name, in the range Windows
        /// uses (0xC000 to 0xFFFF); the process starts receiving messages that other processes post
        /// to it here.</summary>
        public static int RegisterWindowMessageW(string name)
        {
            WindowMessageQueue.Listen();
            uint hash = 2166136261;
            foreach (char c in name.ToUpperInvariant())
                hash = (hash ^ c) * 16777619;
            return 0xC000 + (int)(hash % 0x4000);
        }

        /// <summary>Queues a message for a window of this process, or hands it to the process a
        /// <see cref="MainWindowHelper.FindMainWindow"/> handle names.</summary>
        public static bool PostMessage(IntPtr window, int message, nint wParam, nint lParam)
            => WindowMessageQueue.Post(window, message, wParam, lParam);

        /// <summary>Linux has no desktops to switch between: nothing to do.</summary>
        public static bool SwitchDesktop(IntPtr desktop) => true;

        public static IntPtr GetThreadDesktop(uint threadId) => new IntPtr(1);

        /// <summary>Linux has no shutdown block reasons: nothing to do.</summary>
        public static bool ShutdownBlockReasonCreate(IntPtr window, char* reason) => true;

        public static bool ShutdownBlockReasonDestroy(IntPtr window) => true;
    }
}
