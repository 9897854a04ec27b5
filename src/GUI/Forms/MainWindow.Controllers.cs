/*
 * Handles three jobs for the main window: opening the application's folder in the shell, driving
 * the context menus that reorder scheduled tasks and servers, and reacting to custom window
 * messages posted to the process. Each list controller builds a fixed array of menu items once.
 * Its Set method then tags every item with the clicked entry and enables or disables items by the
 * entry's position, and the click handlers read that tag back. Handlers return without doing
 * anything when the sender or its tag is not what they expect. The message filter turns incoming
 * messages into calls on the window.
 */
using ConcreteUI.Controls;
using ConcreteUI.Controls.ContextMenu;
using ConcreteUI.Window;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LorriVo.Common.Helpers;
using LorriVo.Core;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        void cb_openAppDir(UIElement obj, in MouseInteractEventArgs args)
        {
            string path = Assembly.GetEntryAssembly().CodeBase;
            // The URI conversion runs only for file URIs, so a CodeBase that is already a plain
            // path is used as it is.
            if (StringHelper.StartsWith(path, "file:///"))
            {
                path = new Uri(path).LocalPath;
            }
            path = Path.GetDirectoryName(path);
            if (Directory.Exists(path))
            {
                IntPtr result = Shell32.ShellExecute(IntPtr.Zero, "explore", path, null, null, ShowCommands.SW_SHOW);
                // A return value of 32 or more counts as success here, and anything lower falls
                // through to the error box.
                if (result.ToInt64() >= 32)
                {
                    return;
                }
            }
            // Reached when the directory does not exist or the shell call reports failure.
            User32.MessageBox(Handle, _localizationProvider["message.cannot_open_app_directory"], "LorriVo", MessageBoxFlags.IconHand);
        }

        private sealed partial class ScheduledTaskListController
        {
            private readonly MainWindow _window;
            private readonly ScheduledTaskList _list;
            /// <summary>
            /// The positions in this array matter, because SetScheduledTask enables items by index:
            /// 0 is top, 1 is bottom, 2 is up and 3 is down.
            /// </summary>
            private readonly ContextMenuItem[] _items;

            public ContextMenuItem[] ContextMenuItems
            {
                get => _items;
            }

            public ScheduledTaskListController(MainWindow window, ScheduledTaskList list)
            {
                this._window = window;
                this._list = list;
                string[] localizedStrings = window.localizedStrings;
                // Each item is created, stored and subscribed in a single expression, so slot
                // order and handler pairing stay fixed.
                ContextMenuItem[] items = new ContextMenuItem[4];
                (items[0] = new ContextMenuItem(localizedStrings[39])).Click += BringTaskToTop;
                (items[1] = new ContextMenuItem(localizedStrings[40])).Click += BringTaskToBottom;
                (items[2] = new ContextMenuItem(localizedStrings[41])).Click += MoveTaskUp;
                (items[3] = new ContextMenuItem(localizedStrings[42])).Click += MoveTaskDown;
                _items = items;
            }

            /// <summary>
            /// Must run before a click can do anything, since the handlers take the task from each
            /// item's Tag. With three tasks, the task at index 0 disables items 0 and 2 and enables
            /// items 1 and 3, and the task at index 2 does the reverse. A task not in the
            /// collection gives index -1, and the handlers then return early.
            /// </summary>
            public void SetScheduledTask(ScheduledTask task)
            {
                ScheduledTaskList.ScheduledTaskCollection collection = _list.Tasks;
                int index = collection.IndexOf(task);
                int length = collection.Count;
                ContextMenuItem[] items = _items;
                foreach (ContextMenuItem item in items)
                {
                    item.Tag = task;
                }
                bool hasPreviousElement = index > 0;
                bool hasNextElement = index < length - 1;
                items[0].Enabled = hasPreviousElement;
                items[1].Enabled = hasNextElement;
                items[2].Enabled = hasPreviousElement;
                items[3].Enabled = hasNextElement;
            }

            /// <summary>
            /// The task is removed and then reinserted at position 0. If Remove fails because the
            /// task is not in the collection, nothing is inserted.
            /// </summary>
            public void BringTaskToTop(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is ScheduledTask task))
                {
                    return;
                }
                ScheduledTaskList.ScheduledTaskCollection collection = _list.Tasks;
                if (!collection.Remove(task))
                {
                    return;
                }
                collection.Insert(0, task);
            }

            /// <summary>
            /// Same pattern as moving to the top, but the task is appended at the end after
            /// removal.
            /// </summary>
            public void BringTaskToBottom(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is ScheduledTask task))
                {
                    return;
                }
                ScheduledTaskList.ScheduledTaskCollection collection = _list.Tasks;
                if (!collection.Remove(task))
                {
                    return;
                }
                collection.Add(task);
            }

            public void MoveTaskUp(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is ScheduledTask task))
                {
                    return;
                }
                ScheduledTaskList.ScheduledTaskCollection collection = _list.Tasks;
                // The index is read before removal, because after Remove it could no longer be
                // found.
                int index = collection.IndexOf(task);
                if (index == -1 || !collection.Remove(task))
                {
                    return;
                }
                // Inserting at the old index minus one after removal puts the task one slot
                // earlier. For example, with [A,B,C], moving B gives index 1, removal leaves
                // [A,C], and Insert(0) gives [B,A,C].
                collection.Insert(index - 1, task);
            }

            public void MoveTaskDown(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is ScheduledTask task))
                {
                    return;
                }
                ScheduledTaskList.ScheduledTaskCollection collection = _list.Tasks;
                int index = collection.IndexOf(task);
                if (index == -1 || !collection.Remove(task))
                {
                    return;
                }
                // After removal, the former next element sits at the old index, so the task goes
                // one past it. For example, with [A,B,C], moving A removes it to leave [B,C], and
                // Insert(1) gives [B,A,C].
                index++;
                // When the task was last or next to last, the new index equals Count after
                // removal, so Add is used instead of Insert.
                if (index >= collection.Count)
                {
                    collection.Add(task);
                }
                else
                {
                    collection.Insert(index, task);
                }
            }
        }
        private sealed partial class ServerListController
        {
            private readonly MainWindow _window;
            private readonly ServerList _list;
            private readonly ContextMenuItem[] _items;
            /// <summary>
            /// Kept as a field because SetServer swaps item texts on every call, not just at
            /// construction.
            /// </summary>
            private readonly string[] localizedStrings;

            public ContextMenuItem[] ContextMenuItems
            {
                get => _items;
            }

            public ServerListController(MainWindow window, ServerList list)
            {
                this._window = window;
                this._list = list;
                string[] localizedStrings = window.localizedStrings;
                this.localizedStrings = localizedStrings;
                // Slots 0 to 3 mirror the task menu. Slot 4 switches between change-software and
                // stop-update, and slot 5 toggles running on system startup. The Click wiring on
                // slot 4 set here is only the starting state.
                ContextMenuItem[] items = new ContextMenuItem[6];
                (items[0] = new ContextMenuItem(localizedStrings[25])).Click += BringServerToTop;
                (items[1] = new ContextMenuItem(localizedStrings[26])).Click += BringServerToBottom;
                (items[2] = new ContextMenuItem(localizedStrings[27])).Click += MoveServerUp;
                (items[3] = new ContextMenuItem(localizedStrings[28])).Click += MoveServerDown;
                (items[4] = new ContextMenuItem(localizedStrings[29])).Click += ChangeServerSoftware;
                (items[5] = new ContextMenuItem(localizedStrings[31])).Click += FlipServerStartupRunningState;
                _items = items;
            }

            /// <summary>
            /// Tags all six items with the server and applies the same position rules as the task
            /// list to slots 0 to 3, then sets the text, enabled state and handler of slots 4 and 5
            /// for this server.
            /// </summary>
            public void SetServer(Server server)
            {
                ServerList list = _list;
                ServerList.ServerCollection collection = list.Servers;
                int index = collection.IndexOf(server);
                int length = collection.Count;
                ContextMenuItem[] items = _items;
                foreach (ContextMenuItem item in items)
                {
                    item.Tag = server;
                }
                bool hasPreviousElement = index > 0;
                bool hasNextElement = index < length - 1;
                items[0].Enabled = hasPreviousElement;
                items[1].Enabled = hasNextElement;
                items[2].Enabled = hasPreviousElement;
                items[3].Enabled = hasNextElement;

                ContextMenuItem item3 = items[4];
                string[] localizedStrings = this.localizedStrings;
                // Modpack servers get the change-software text with the item disabled, and their
                // handler wiring is left as it was.
                if (server is ModpackServer)
                {
                    item3.Text = localizedStrings[29];
                    item3.Enabled = false;
                }
                else
                {
                    item3.Enabled = true;
                    // Both handlers are unsubscribed before one is added, so repeated calls never
                    // stack handlers. Removing a handler that is not subscribed has no effect on a
                    // .NET event.
                    item3.Click -= StopUpdateServer;
                    item3.Click -= ChangeServerSoftware;
                    // While the list reports an update in progress for this server, slot 4 becomes
                    // a stop-update action. Otherwise it opens the software wizard.
                    if (list.IsServerUpdating(server))
                    {
                        item3.Text = localizedStrings[30];
                        item3.Click += StopUpdateServer;
                    }
                    else
                    {
                        item3.Text = localizedStrings[29];
                        item3.Click += ChangeServerSoftware;
                    }
                }

                ContextMenuItem item6 = items[5];
                // The startup toggle works only for servers whose Tag is a ServerMetaTag. Its text
                // reflects the current flag, and without such a tag the item is disabled and shows
                // the default text.
                if (server.Tag is ServerMetaTag serverMetaTag)
                {
                    item6.Enabled = true;
                    if (serverMetaTag.IsRunningOnSystemStartup)
                    {
                        item6.Text = localizedStrings[32];
                    }
                    else
                    {
                        item6.Text = localizedStrings[31];
                    }
                }
                else
                {
                    item6.Enabled = false;
                    item6.Text = localizedStrings[31];
                }
            }

            public void BringServerToTop(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                ServerList.ServerCollection collection = _list.Servers;
                if (!collection.Remove(server))
                {
                    return;
                }
                collection.Insert(0, server);
            }

            public void BringServerToBottom(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                ServerList.ServerCollection collection = _list.Servers;
                if (!collection.Remove(server))
                {
                    return;
                }
                collection.Add(server);
            }

            public void MoveServerUp(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                ServerList.ServerCollection collection = _list.Servers;
                int index = collection.IndexOf(server);
                if (index == -1 || !collection.Remove(server))
                {
                    return;
                }
                collection.Insert(index - 1, server);
            }

            public void MoveServerDown(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                ServerList.ServerCollection collection = _list.Servers;
                int index = collection.IndexOf(server);
                if (index == -1 || !collection.Remove(server))
                {
                    return;
                }
                index++;
                if (index >= collection.Count)
                {
                    collection.Add(server);
                }
                else
                {
                    collection.Insert(index, server);
                }
            }

            /// <summary>
            /// Opens the wizard as a modal dialog preloaded with this server and disposes it when
            /// the method exits. A result other than OK leaves the list unchanged.
            /// </summary>
            public void ChangeServerSoftware(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                using ServerCreatingWizard dialog = new ServerCreatingWizard(_window, server, _window._localizationProvider);
                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    Server newServer = dialog.Result;
                    // Receiving the same instance back means it was changed in place, so a refresh
                    // is enough. A different instance takes the old one's spot through Replace.
                    if (ReferenceEquals(server, newServer))
                    {
                        _list.Refresh();
                    }
                    else
                    {
                        _list.Servers.Replace(server, newServer);
                    }
                }
            }

            public void StopUpdateServer(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server))
                {
                    return;
                }
                _list.StopServerUpdate(server);
            }

            /// <summary>
            /// Needs a ServerMetaTag on the server to know the current state, and passes its
            /// negation to the list.
            /// </summary>
            public void FlipServerStartupRunningState(object obj, EventArgs e)
            {
                if (!(obj is ContextMenuItem item) ||
                    !(item.Tag is Server server) ||
                    !(server.Tag is ServerMetaTag tag))
                {
                    return;
                }
                _list.SetServerStartupRunningState(server, !tag.IsRunningOnSystemStartup);
            }
        }

        /// <summary>
        /// Once Register adds it to the application's message loop, it sees messages before they
        /// are dispatched. It intercepts the message numbers defined in StaticResources and lets
        /// all others through by returning false.
        /// </summary>
        private class SingletonAppMessageFilter : IMessageFilter
        {
            private readonly MainWindow _window;

            public SingletonAppMessageFilter(MainWindow window)
            {
                this._window = window;
            }

            public void Register()
            {
                Application.AddMessageFilter(this);
            }

            public bool PreFilterMessage(ref Message m)
            {
                int msg = m.Msg;
                if (msg == StaticResources.WT_SHOW)
                {
                    _window.WakeUp();
                    // Returning true consumes the message, so it is not dispatched to any window.
                    return true;
                }
                else if (msg == StaticResources.WT_STOPALLSERVER)
                {
                    _window.StopAllServer();
                    return true;
                }
                else if (msg == StaticResources.WT_RESTARTSERVER)
                {
                    try
                    {
                        // WParam carries the value passed to
                        // OpenSharedMemoryMappedFileAndReadString, and the resulting string goes
                        // to MarkServerRestart. The second argument is true here and false in the
                        // start-server branch, which is the only difference between the two.
                        _window.MarkServerRestart(Program.OpenSharedMemoryMappedFileAndReadString((nuint)(nint)m.WParam), true);
                    }
                    catch (Exception e)
                    {
                        string process = "SingletonAppMessageFilter_RestartServer";
                        if (Program.printNormalExceptions)
                        {
                            // The relative log path resolves against the current working
                            // directory, which is not necessarily the application folder.
                            string fullpath = Path.GetFullPath("./unhandled_exceptions.log");
                            Program.LogExceptionToFile(fullpath, process, e);
                        }
                    }
                    // The message counts as handled even when the read or the restart threw.
                    return true;
                }
                else if (msg == StaticResources.WT_STARTSERVER)
                {
                    try
                    {
                        _window.MarkServerRestart(Program.OpenSharedMemoryMappedFileAndReadString((nuint)(nint)m.WParam), false);
                    }
                    catch (Exception e)
                    {
                        string process = "SingletonAppMessageFilter_StartServer";
                        if (Program.printNormalExceptions)
                        {
                            string fullpath = Path.GetFullPath("./unhandled_exceptions.log");
                            Program.LogExceptionToFile(fullpath, process, e);
                        }
                    }
                    return true;
                }
                return false;
            }
        }
    }
}
