// Stand-in for posting window messages (user32 PostMessage and FindWindow). Linux has no shared
// window messages: within the process a message goes to the window's WndProc on its UI thread;
// to another process it is written to that process's queue folder under the temporary folder,
// which each process watches from its first RegisterWindowMessageW call on.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LorriVo.Windows.Native
{
    public static class MainWindowHelper
    {
        /// <summary>The main window of this process (its first visible top-level form), or a handle
        /// that stands for the main window of another process.</summary>
        public static IntPtr FindMainWindow(uint processId)
        {
            if (processId == (uint)Process.GetCurrentProcess().Id)
                return WindowMessageQueue.FindOwnMainWindow()?.Handle ?? IntPtr.Zero;
            return new IntPtr(-(long)processId);
        }
    }

    internal static class WindowMessageQueue
    {
        private static readonly MethodInfo _wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
        private static Thread? _listener;

        private static string QueueFolder(uint processId)
            => Path.Combine(Path.GetTempPath(), "lorrivo-window-messages", processId.ToString(CultureInfo.InvariantCulture));

        internal static Form? FindOwnMainWindow()
        {
            FormCollection forms = Application.OpenForms;
            for (int i = 0; i < forms.Count; i++)
            {
                Form form = forms[i];
                if (form.Visible && form.Owner is null && form.ShowInTaskbar)
                    return form;
            }
            return null;
        }

        public static bool Post(IntPtr window, int message, nint wParam, nint lParam)
        {
            long value = window.ToInt64();
            if (value < 0)
            {
                string folder = QueueFolder((uint)(-value));
                if (!Directory.Exists(folder))
                    return false;
                string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(temp, FormattableString.Invariant($"{message} {(long)wParam} {(long)lParam}"));
                File.Move(temp, Path.ChangeExtension(temp, ".msg"));
                return true;
            }
            Control? control = Control.FromHandle(window);
            if (control is null)
                return false;
            Deliver(control, message, wParam, lParam);
            return true;
        }

        /// <summary>Mono's list of the message filters Application.AddMessageFilter added.</summary>
        private static readonly FieldInfo? _messageFilters = typeof(Application).GetField("message_filters", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Hands the message on as a posted one is: first to the application's message
        /// filters, then, unless one of them took it, to the window.</summary>
        private static void Deliver(Control control, int message, nint wParam, nint lParam)
        {
            control.BeginInvoke((Action)(() =>
            {
                Message m = Message.Create(control.Handle, message, wParam, lParam);
                if (_messageFilters?.GetValue(null) is System.Collections.IList filters)
                {
                    foreach (IMessageFilter filter in new System.Collections.ArrayList(filters))
                    {
                        if (filter.PreFilterMessage(ref m))
                            return;
                    }
                }
                _wndProc.Invoke(control, new object[] { m });
            }));
        }

        /// <summary>Starts watching this process's queue folder, once.</summary>
        public static void Listen()
        {
            if (_listener is not null)
                return;
            lock (typeof(WindowMessageQueue))
            {
                if (_listener is not null)
                    return;
                string folder = QueueFolder((uint)Process.GetCurrentProcess().Id);
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception)
                {
                    return;
                }
                _listener = new Thread(() => ListenLoop(folder)) { IsBackground = true, Name = "Window Message Queue" };
                _listener.Start();
            }
        }

        private static void ListenLoop(string folder)
        {
            while (true)
            {
                Thread.Sleep(200);
                Form? mainWindow;
                try
                {
                    mainWindow = FindOwnMainWindow();
                }
                catch (Exception)
                {
                    continue;
                }
                if (mainWindow is null || !mainWindow.IsHandleCreated)
                    continue;
                foreach (string file in Directory.GetFiles(folder, "*.msg"))
                {
                    try
                    {
                        string[] parts = File.ReadAllText(file).Split(' ');
                        File.Delete(file);
                        Deliver(mainWindow, int.Parse(parts[0], CultureInfo.InvariantCulture),
                            (nint)long.Parse(parts[1], CultureInfo.InvariantCulture), (nint)long.Parse(parts[2], CultureInfo.InvariantCulture));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
