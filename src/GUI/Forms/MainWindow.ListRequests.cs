/*
 * Handles the main window's list requests: importing servers and scheduled tasks through a
 * file-open dialog, creating and removing servers and tasks, and opening one settings or console
 * window per server. consoleDict and settingWindowDict hold the open windows; update and remove
 * requests check them first and refuse while a window for that server is still open.
 * installProgressDict keeps the last whole-number percentage reported by each running install
 * task, so the taskbar progress can be moved by differences only. StaticResources keeps the last
 * folder chosen in a dialog and the first-time flags that decide whether the user is asked about
 * the recycle bin.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using ConcreteUI.Controls;
using ConcreteUI.Window;

using LorriVo.Common.Extensions;
using LorriVo.Core;
using LorriVo.Core.Utils;
using LorriVo.PrivateComLib.Helpers;
using LorriVo.Common.Helpers;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;

using FileDialog = LorriVo.Windows.Native.ObjectModels.FileDialog;

namespace LorriVo.Windows.GUI.Forms;

internal sealed partial class MainWindow : TabbedWindow
{
    #region Events

    /// <summary>
    /// Imports a modpack server by having the user pick its server_info.json. The file's folder
    /// becomes the server directory. Import stops if either list already holds that folder, or if
    /// the folder does not load as a ModpackServer. On success the server goes to the top of the
    /// modpack list.
    /// </summary>
    private void ModpackServerImportButton_Click(UIElement sender, in MouseInteractEventArgs e)
    {
        var localizationProvider = _localizationProvider;
        var localizedStrings = this.localizedStrings;
        using var fileDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
        FileDialogHelper.SetDialogFilters(fileDialog, localizedStrings[35], "server_info.json");
        fileDialog.SetTitle(localizedStrings[34]);
        fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
        // The dialog opens in the last folder chosen, or on the desktop if none is stored or that
        // folder no longer exists. ShellItem.Create may return null, and then the dialog keeps its
        // own default folder.
        var lastPath = StaticResources.recentChoosedPath;
        if (string.IsNullOrWhiteSpace(lastPath) || !Directory.Exists(lastPath))
        {
            lastPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
        using var defaultItem = ShellItem.Create(lastPath, false);
        if (defaultItem is not null)
        {
            fileDialog.SetFolder(defaultItem);
        }
        // A cancelled dialog, or a result that is not a ShellItem, ends the import with no
        // message.
        if (!fileDialog.Show(Handle) || fileDialog.GetResult() is not ShellItem shellItem)
        {
            return;
        }
        string serverInfoFilePath = shellItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
        shellItem.Dispose();
        string serverDir;
        // Any exception from the two path calls, including GetFullPath receiving a null directory
        // name, is reported as an invalid server and ends the import.
        try
        {
            serverDir = Path.GetFullPath(Path.GetDirectoryName(serverInfoFilePath));
        }
        catch (Exception)
        {
            User32.MessageBox(Handle, localizationProvider["message.import_server_invalid"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        // The folder is remembered before the duplicate and load checks, so the next dialog opens
        // there even when this import fails.
        StaticResources.recentChoosedPath = serverDir;
        if (IsServerExists(serverDir))
        {
            User32.MessageBox(Handle, localizationProvider["message.import_server_exists"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        ModpackServer server = Server.LoadServer<ModpackServer>(serverDir);
        if (server is null)
        {
            User32.MessageBox(Handle, localizationProvider["message.unsupported_server_software"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        modpackServerList.Servers.Insert(0, server);
    }

    /// <summary>
    /// Imports a scheduled task from a .wttask file. If no file exists yet for the task's name, the
    /// task is saved and listed. If one does exist, the user can open the creating wizard to change
    /// it, or give up. Each path that gives up disposes the loaded task before returning.
    /// </summary>
    private void ScheduledTaskImportButton_Click(UIElement sender, in MouseInteractEventArgs args)
    {
        var localizationProvider = _localizationProvider;
        var localizedStrings = this.localizedStrings;
        using var fileDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
        FileDialogHelper.SetDialogFilters(fileDialog, localizedStrings[38], "*.wttask");
        fileDialog.SetTitle(localizedStrings[37]);
        fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
        var lastPath = StaticResources.recentChoosedPath;
        if (string.IsNullOrWhiteSpace(lastPath) || !Directory.Exists(lastPath))
        {
            lastPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
        using var defaultItem = ShellItem.Create(lastPath, false);
        if (defaultItem is not null)
        {
            fileDialog.SetFolder(defaultItem);
        }
        if (!fileDialog.Show(Handle) || fileDialog.GetResult() is not ShellItem shellItem)
        {
            return;
        }
        string taskFilePath = shellItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
        shellItem.Dispose();
        fileDialog.Dispose();
        var task = ScheduledTask.Load(taskFilePath);
        if (task is null)
        {
            User32.MessageBox(Handle, localizationProvider["message.import_scheduled_task_error"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        // The clash is found by the name's task file path on disk, not by searching the list.
        if (File.Exists(task.Name.GetTaskFilePath()))
        {
            if (User32.MessageBox(Handle, localizationProvider["message.import_scheduled_task_exists"], "LorriVo", MessageBoxFlags.IconQuestion | MessageBoxFlags.YesNo) == DialogCommandId.Yes)
            {
                // The true argument is the flag that differs from the modify path, which passes
                // false. The wizard's Result replaces the loaded task, and only that result is
                // listed.
                var creatingWizard = new ScheduledTaskCreatingWizard(this, localizationProvider, task, true);
                if (creatingWizard.ShowDialog() != DialogResult.OK)
                {
                    (task as IDisposable)?.Dispose();
                    return;
                }
                task = creatingWizard.Result;
                creatingWizard.Dispose();
            }
            else
            {
                (task as IDisposable)?.Dispose();
                return;
            }
        }
        else
        {
            // The wizard path does not call Save here, so saving on that path is left to the
            // wizard.
            task.Save(true);
        }
        scheduledTaskList.Tasks.Insert(0, task);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Loads a server of any registered software from a folder. An unregistered software type and a
    /// null result each get their own message. Modpack servers go to the modpack list and
    /// CurrentPage is set to 2. All other servers go to the plain server list and the page is left
    /// as it is.
    /// </summary>
    private void ImportServer(string serverDir)
    {
        var localizationProvider = _localizationProvider;
        Server server;
        try
        {
            server = Server.LoadServer(serverDir);
        }
        catch (ServerSoftwareIsNotRegisteredException)
        {
            User32.MessageBox(Handle, localizationProvider["message.unsupported_server_software"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        if (server is null)
        {
            User32.MessageBox(Handle, localizationProvider["message.import_server_error"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        if (server is ModpackServer)
        {
            modpackServerList.Servers.Insert(0, server);
            CurrentPage = 2;
        }
        else
        {
            serverList.Servers.Insert(0, server);
        }
    }

    /// <summary>
    /// Creates a new server of type T in serverDir and gives it the chosen filename. SetFilename
    /// runs before SaveServer, so the saved data already holds the filename. The server is listed
    /// only after it has been saved.
    /// </summary>
    private void CreateCustomServer<T>(string filename, string serverDir) where T : CustomServerBase
    {
        var localizationProvider = _localizationProvider;
        T server;
        try
        {
            server = Server.CreateServer<T>(serverDir);
        }
        catch (ServerSoftwareIsNotRegisteredException)
        {
            User32.MessageBox(Handle, localizationProvider["message.unsupported_server_software"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        if (server is null)
        {
            User32.MessageBox(Handle, localizationProvider["message.import_server_error"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        server.SetFilename(filename);
        server.SaveServer();
        serverList.Servers.Insert(0, server);
    }

    /// <summary>
    /// Returns true when serverDir names the same folder as any server in either list. A relative
    /// path of "." means both paths point to the same directory, so spellings such as a trailing
    /// separator do not matter.
    /// </summary>
    private bool IsServerExists(string serverDir)
    {
        var servers = serverList.Servers;
        int count = servers.Count;
        for (int i = 0; i < count; ++i)
        {
            if (PathHelper.GetRelativePath(serverDir, servers[i].ServerDirectory) == ".")
            {
                return true;
            }
        }
        servers = modpackServerList.Servers;
        count = servers.Count;
        for (int i = 0; i < count; ++i)
        {
            if (PathHelper.GetRelativePath(serverDir, servers[i].ServerDirectory) == ".")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Searches only on a plain Enter. Enter with Ctrl, Shift or Alt held is ignored. The two
    /// handlers below follow the same rule for their own lists.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Modifiers == Keys.None && e.KeyCode == Keys.Enter)
        {
            serverList.Search(searchBox.Text);
        }
    }

    private void ModpackSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Modifiers == Keys.None && e.KeyCode == Keys.Enter)
        {
            modpackServerList.Search(modpackSearchBox.Text);
        }
    }

    private void ScheduledTaskSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Modifiers == Keys.None && e.KeyCode == Keys.Enter)
        {
            scheduledTaskList.Search(scheduledTaskSearchBox.Text);
        }
    }

    /// <summary>
    /// Keeps at most one settings window per server in settingWindowDict. The StrongBox is passed
    /// through AddOrUpdate to the factories, and a factory sets it to true whenever it builds a new
    /// window.
    /// </summary>
    private void ServerList_RequestServerSetting(ServerList sender, Server server)
    {
        var strongBox = new StrongBox<bool>(false);
        var settingWindow = settingWindowDict.AddOrUpdate(server, CreateSettingWindowFactory, UpdateSettingWindowFactory, strongBox);
        // Only a new window gets the FormClosed handler and is shown, so an existing window never
        // has the handler attached twice. An existing open window is just brought to the front.
        if (strongBox.Value)
        {
            settingWindow.FormClosed += SettingWindow_FormClosed;
            if (InvokeRequired)
            {
                // Show is posted with BeginInvoke when the call arrives off the UI thread, because
                // the form must be shown from the thread that owns it.
                BeginInvoke(new Action<SettingWindow>(val => val.Show()), settingWindow);
            }
            else
            {
                settingWindow.Show();
            }
        }
        else
        {
            settingWindow.ShortTopMostWindow();
        }
    }

    /// <summary>
    /// Same one-per-server scheme as the settings window, using consoleDict and ServerConsole.
    /// </summary>
    private void ServerList_RequestServerLaunch(ServerList sender, Server server)
    {
        var strongBox = new StrongBox<bool>(false);
        var consoleWindow = consoleDict.AddOrUpdate(server, CreateConsoleWindowFactory, UpdateConsoleWindowFactory, strongBox);
        if (strongBox.Value)
        {
            consoleWindow.FormClosed += ServerConsole_FormClosed;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ServerConsole>(val => val.Show()), consoleWindow);
            }
            else
            {
                consoleWindow.Show();
            }
        }
        else
        {
            consoleWindow.ShortTopMostWindow();
        }
    }

    /// <summary>
    /// Removes a scheduled task after a confirmation whose default button is the second one, No.
    /// The file path is read before the task is disposed.
    /// </summary>
    private void ScheduledTaskList_RequestTaskRemove(ScheduledTaskList sender, ScheduledTask task)
    {
        var localizationProvider = _localizationProvider;
        nint handle = Handle;
        string taskFilePath = task.Name.GetTaskFilePath();
        if (User32.MessageBox(handle, localizationProvider["message.should_remove_scheduled_task"], "LorriVo", MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2) == DialogCommandId.No)
        {
            return;
        }
        // The task is taken off the list and disposed before the recycle-bin question. If that
        // question is closed with neither Yes nor No, only the file deletion is skipped.
        scheduledTaskList.Tasks.Remove(task);
        (task as IDisposable)?.Dispose();
        bool sendFileToRecycleBin;
        // The first time this runs, the answer sets the recycle-bin checkbox and clears the flag.
        // From then on the checkbox alone decides.
        if (StaticResources.firstTimeChooseSendTaskFileToRecycleBin)
        {
            switch (User32.MessageBox(handle, localizationProvider["message.move_to_recycle_bin_in_first_time"], "LorriVo", MessageBoxFlags.IconQuestion | MessageBoxFlags.YesNo))
            {
                case DialogCommandId.Yes:
                    sendFileToRecycleBin = true;
                    sendTaskFileToRecycleBinBox.Checked = true;
                    StaticResources.firstTimeChooseSendTaskFileToRecycleBin = false;
                    break;

                case DialogCommandId.No:
                    sendFileToRecycleBin = false;
                    sendTaskFileToRecycleBinBox.Checked = false;
                    StaticResources.firstTimeChooseSendTaskFileToRecycleBin = false;
                    break;

                default:
                    return;
            }
        }
        else
        {
            sendFileToRecycleBin = sendTaskFileToRecycleBinBox.Checked;
        }
        if (!File.Exists(taskFilePath))
        {
            return;
        }
        // Deletion runs on a long-running background task, so a slow delete or recycle does not
        // block the UI thread.
        Task.Factory.StartNew(() => ShellHelper.DeletePath(taskFilePath, sendFileToRecycleBin), TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Opens the wizard on an existing task with false as its flag. If the wizard returns the same
    /// instance, the list is only redrawn. A different instance takes the old task's place in the
    /// list. The wizard is disposed on both outcomes.
    /// </summary>
    private void ScheduledTaskList_RequestTaskModify(ScheduledTaskList sender, ScheduledTask task)
    {
        var creatingWizard = new ScheduledTaskCreatingWizard(this, _localizationProvider, task, false);
        if (creatingWizard.ShowDialog() == DialogResult.OK)
        {
            var newTask = creatingWizard.Result;
            if (newTask == task)
            {
                scheduledTaskList.Refresh();
            }
            else
            {
                scheduledTaskList.Tasks.Replace(task, newTask);
            }
        }
        creatingWizard.Dispose();
    }

    /// <summary>
    /// Reloads a task from its source. TryReload may return the same instance, updated in place,
    /// which only needs a redraw, or a new object that must replace the old one in the list.
    /// </summary>
    private void ScheduledTaskList_RequestTaskReload(ScheduledTaskList sender, ScheduledTask task)
    {
        if (!task.TryReload(out var newTask))
        {
            User32.MessageBox(Handle, _localizationProvider["message.failed_to_reload_scheduled_task"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        if (newTask == task)
        {
            sender.Refresh();
        }
        else
        {
            sender.Tasks.Replace(task, newTask);
        }
        User32.MessageBox(Handle, _localizationProvider["message.successed_to_reload_scheduled_task"], "LorriVo", MessageBoxFlags.IconAsterisk);
    }

    /// <summary>
    /// The context-menu controller is created once, on first use, and reused afterwards. Each
    /// request points it at the clicked task before the menu opens at the cursor's client position.
    /// </summary>
    private void ScheduledTaskList_RequestTaskContextMenu(ScheduledTaskList sender, ScheduledTask task)
    {
        if (this.scheduledTaskListController is null)
        {
            this.scheduledTaskListController = new ScheduledTaskListController(this, sender);
        }
        var scheduledTaskListController = this.scheduledTaskListController;
        scheduledTaskListController.SetScheduledTask(task);
        var mousePos = PointToClient(MousePosition);
        OpenContextMenu(scheduledTaskListController.ContextMenuItems, new((int)Math.Floor((double)mousePos.X), (int)Math.Floor((double)mousePos.Y)));
    }

    /// <summary>
    /// Add factory for AddOrUpdate: there is no window yet for this server, so it always builds one
    /// and marks it as new.
    /// </summary>
    private SettingWindow CreateSettingWindowFactory(Server server, StrongBox<bool> isCreatingNew)
    {
        isCreatingNew.Value = true;
        return new(this, server, _localizationProvider);
    }

    /// <summary>
    /// Update factory: a window that is still alive is returned unchanged and the box stays false.
    /// A disposed window, for example one already closed, is replaced and the box is marked true.
    /// </summary>
    private SettingWindow UpdateSettingWindowFactory(Server server, SettingWindow oldWindow, StrongBox<bool> isCreatingNew)
    {
        if (oldWindow.IsDisposed)
        {
            isCreatingNew.Value = true;
            return new(this, server, _localizationProvider);
        }
        return oldWindow;
    }

    /// <summary>
    /// Console counterpart of CreateSettingWindowFactory.
    /// </summary>
    private ServerConsole CreateConsoleWindowFactory(Server server, StrongBox<bool> isCreatingNew)
    {
        isCreatingNew.Value = true;
        return new(this, server, _localizationProvider);
    }

    /// <summary>
    /// Console counterpart of UpdateSettingWindowFactory: only a disposed console is replaced.
    /// </summary>
    private ServerConsole UpdateConsoleWindowFactory(Server server, ServerConsole oldWindow, StrongBox<bool> isCreatingNew)
    {
        if (oldWindow.IsDisposed)
        {
            isCreatingNew.Value = true;
            return new(this, server, _localizationProvider);
        }
        return oldWindow;
    }

    /// <summary>
    /// Opens the server folder in Explorer. The error message appears when the folder is missing or
    /// ShellExecute returns a value below 32, which Win32 uses for failure codes.
    /// </summary>
    private void ServerList_RequestOpenServerFolder(ServerList sender, Server server)
    {
        string serverDir = server.ServerDirectory;
        if (Directory.Exists(serverDir) && Shell32.ShellExecute(IntPtr.Zero, "explore", serverDir, null, null, ShowWindowCommand.Show).ToInt64() >= 32)
        {
            return;
        }
        User32.MessageBox(Handle, _localizationProvider["message.cannot_open_server_directory"], "LorriVo", MessageBoxFlags.IconHand);
    }

    /// <summary>
    /// Starts an update for a server and adds it to the taskbar progress. The whole method runs on
    /// the UI thread, so calls from other threads are re-sent with Invoke.
    /// </summary>
    private void ServerList_RequestServerUpdate(ServerList sender, Server server)
    {
        if (InvokeRequired)
        {
            Invoke(new Action<ServerList, Server>(ServerList_RequestServerUpdate), sender, server);
            return;
        }
        // A console that is missing or disposed falls back to checking the settings window. If
        // either one is still open, the update is refused.
        CoreWindow window = consoleDict.GetOrDefault(server);
        if (window is null || window.IsDisposed)
        {
            window = settingWindowDict.GetOrDefault(server);
        }
        if (window is not null && !window.IsDisposed)
        {
            User32.MessageBox(Handle, _localizationProvider["message.need_to_close_window_to_update"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        var installTask = sender.DoServerUpdate(server);
        // A null install task means DoServerUpdate did not start an update, so nothing is tracked.
        if (installTask is null)
        {
            return;
        }
        // The entry starts at 0 so the first percentage change can be applied as a difference.
        // Stop, failure and completion all go to the same cleanup handler.
        installProgressDict.Add(installTask, 0);
        installTask.PercentageChanged += Task_PercentageChanged;
        installTask.StopRequested += Task_InstallFinished;
        installTask.InstallFailed += Task_InstallFinished;
        installTask.InstallFinished += Task_InstallFinished;
        if (InvokeRequired)
        {
            Invoke(new Action<TaskbarManager>(delegate (TaskbarManager taskbarManager) { taskbarManager.Maximum += 100; }), _taskbarManager);
        }
        else
        {
            // Each task adds up to 100 to the maximum, one unit per percent. The addition
            // saturates: with Maximum at ulong.MaxValue - 40, only 40 is added, so it cannot wrap
            // around.
            var taskbarManager = _taskbarManager;
            ulong maximum = taskbarManager.Maximum;
            taskbarManager.Maximum = maximum + Math.Min(100ul, ulong.MaxValue - maximum);
        }
    }

    /// <summary>
    /// Cleanup for a stopped, failed or finished install. It unsubscribes every handler, then
    /// removes the task's entry and subtracts that task's last recorded progress from the taskbar's
    /// current value. A task with no entry is only unsubscribed.
    /// </summary>
    private void Task_InstallFinished(object sender, EventArgs e)
    {
        if (sender is not InstallTask installTask)
        {
            return;
        }
        installTask.PercentageChanged -= Task_PercentageChanged;
        installTask.StopRequested -= Task_InstallFinished;
        installTask.InstallFailed -= Task_InstallFinished;
        installTask.InstallFinished -= Task_InstallFinished;
        if (!installProgressDict.TryGetValue(installTask, out int progress))
        {
            return;
        }
        installProgressDict.Remove(installTask);
        BeginInvoke(new Action<TaskbarManager>(delegate (TaskbarManager taskbarManager) { taskbarManager.Current -= (ulong)progress; }), _taskbarManager);
    }

    /// <summary>
    /// Moves the taskbar by the change since the last report. Example: stored 30, InstallPercentage
    /// 45.7, floor gives 45, the entry becomes 45 and Current grows by 15. Tasks without an entry
    /// are ignored.
    /// </summary>
    private void Task_PercentageChanged(object sender, EventArgs e)
    {
        if (sender is not InstallTask installTask)
        {
            return;
        }
        if (!installProgressDict.TryGetValue(installTask, out int progress))
        {
            return;
        }
        int newProgress = (int)Math.Floor(installTask.InstallPercentage);
        installProgressDict[installTask] = newProgress;
        Invoke(new Action<TaskbarManager>(delegate (TaskbarManager taskbarManager) { taskbarManager.Current += (ulong)(newProgress - progress); }), _taskbarManager);
    }

    /// <summary>
    /// Removes a server, and can also delete its folder. Removal is refused while a console or
    /// settings window for the server is open.
    /// </summary>
    private void ServerList_RequestServerRemove(ServerList sender, Server server)
    {
        var localizationProvider = _localizationProvider;
        nint handle = Handle;
        CoreWindow window = consoleDict.GetOrDefault(server);
        if (window is null || window.IsDisposed)
        {
            window = settingWindowDict.GetOrDefault(server);
        }
        if (window is not null && !window.IsDisposed)
        {
            User32.MessageBox(handle, localizationProvider["message.need_to_close_window_to_remove"], "LorriVo", MessageBoxFlags.IconHand);
            return;
        }
        string serverDir = server.ServerDirectory;
        bool isSpecial = false;
        DialogCommandId commandId;
        // When the folder exists, Yes removes the server and deletes the folder, and Cancel
        // aborts. Any other answer removes the server only. A special folder asks a second time
        // and, if the answer is Yes, its contents are emptied instead of deleting the folder
        // itself.
        if (Directory.Exists(serverDir))
        {
            commandId = User32.MessageBox(handle, localizationProvider["message.should_remove_server_and_whole_folder"], "LorriVo", MessageBoxFlags.IconQuestion | MessageBoxFlags.OkCancel | MessageBoxFlags.AbortRetryIgnore | MessageBoxFlags.DefaultButton3);
            if (commandId == DialogCommandId.Yes && FileSystemUtils.IsSpecialFolder(serverDir))
            {
                commandId = User32.MessageBox(handle, localizationProvider["message.clear_system_folder_warning"], "LorriVo", MessageBoxFlags.AbortRetryIgnore | MessageBoxFlags.OkCancel | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton3);
                isSpecial = true;
            }
        }
        else
        {
            commandId = User32.MessageBox(handle, localizationProvider["message.should_remove_server"], "LorriVo", MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2);
            // With no folder there is nothing to delete. So Yes is mapped to No, meaning remove
            // without deleting, and No is mapped to Cancel, meaning abort.
            switch (commandId)
            {
                case DialogCommandId.Yes:
                    commandId = DialogCommandId.No;
                    break;

                case DialogCommandId.No:
                    commandId = DialogCommandId.Cancel;
                    break;

                default:
                    break;
            }
        }
        if (commandId == DialogCommandId.Cancel)
        {
            return;
        }
        // The server is removed from the list, and its windows and the server itself are disposed,
        // before any question about files.
        sender.Servers.Remove(server);
        consoleDict.TryRemoveAndDispose(server);
        settingWindowDict.TryRemoveAndDispose(server);
        (server as IDisposable)?.Dispose();
        if (commandId != DialogCommandId.Yes)
        {
            return; // 不需要刪除伺服器目錄
        }
        bool sendFileToRecycleBin;
        // The first folder deletion asks about the recycle bin and stores the answer in the
        // checkbox. Closing that question without Yes or No skips the deletion, but the server has
        // already been removed.
        if (StaticResources.firstTimeChooseSendServerFileToRecycleBin)
        {
            // 第一次需要刪除伺服器目錄
            switch (User32.MessageBox(handle, localizationProvider["message.move_to_recycle_bin_in_first_time"], "LorriVo", MessageBoxFlags.IconQuestion | MessageBoxFlags.YesNo))
            {
                case DialogCommandId.Yes:
                    sendFileToRecycleBin = true;
                    sendServerFileToRecycleBinBox.Checked = true;
                    StaticResources.firstTimeChooseSendServerFileToRecycleBin = false;
                    break;

                case DialogCommandId.No:
                    sendFileToRecycleBin = false;
                    sendServerFileToRecycleBinBox.Checked = false;
                    StaticResources.firstTimeChooseSendServerFileToRecycleBin = false;
                    break;

                default:
                    return;
            }
        }
        else
        {
            sendFileToRecycleBin = sendServerFileToRecycleBinBox.Checked;
        }
        // The folder is checked again right before deleting, because the user may have removed it
        // while the questions were open.
        if (!Directory.Exists(serverDir))
        {
            return;
        }
        // Deletion runs on a long-running background task so the UI stays responsive. isSpecial
        // selects TruncateDirectory over DeletePath.
        Task.Factory.StartNew(() =>
        {
            if (isSpecial)
            {
                ShellHelper.TruncateDirectory(serverDir, sendFileToRecycleBin);
            }
            else
            {
                ShellHelper.DeletePath(serverDir, sendFileToRecycleBin);
            }
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Reports a failed file check during an update. The message lists the server name, the file
    /// name, and the expected and actual hashes as hex. It is built on the calling thread, then
    /// handed to ServerUpdateVerifyFailedCallback on the UI thread with Invoke, which waits for the
    /// callback to finish.
    /// </summary>
    private void ServerList_ServerUpdateVerifyFailed(object sender, ValidateFailedCallbackEventArgs e)
    {
        if (sender is not InstallTask task)
        {
            return;
        }
        string message = string.Format(_localizationProvider["message.failed_to_validate_update_file"],
            task.Owner.ServerName,
            e.Filename,
            HashHelper.ByteToHexString(e.ExceptedFileHash),
            HashHelper.ByteToHexString(e.ActualFileHash));
        Invoke(new Action<string, ValidateFailedCallbackEventArgs>(ServerUpdateVerifyFailedCallback), message, e);
    }

    #endregion
}
