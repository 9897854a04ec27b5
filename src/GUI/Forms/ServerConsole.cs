/*
 * Runs one server process inside a tabbed window with three pages: status, settings, and a message
 * list with a command box. Output from the process goes through PushNormalMessage or
 * PushErrorMessage, which style the line with MessageProcessEngine, pick its level and add it to
 * the log view, then pass the text to any enabled message-filter tasks. Process start and end
 * events drive the rest: they switch the 1-second status timers and the player-query client on and
 * off, load or clear the timed task runners, and decide whether to close, restart or stay stopped.
 * The enabled tasks are held in two parallel arrays, _tasks and scheduledTaskEnableFlags, which
 * the task list box and the snapshot refresh keep in step. Timed tasks run on one background
 * thread per runner type, and each pass of that thread calls a loop delegate about once per
 * second.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using LorriVo.Common;
using LorriVo.Common.Buffers;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Native;
using LorriVo.Common.Structures;
using LorriVo.Common.Text;
using LorriVo.Common.Threading;
using LorriVo.Common.Windows.Helpers;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Localization;
using LorriVo.PrivateComLib.Message;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.GameSpy4;
using LorriVo.Windows.Native;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Servers.Utils;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Native;
using ConcreteUI.Theme;
using ConcreteUI.Window;
using ConcreteUI.Utils;
using CheckBox = ConcreteUI.Controls.CheckBox;
using ComboBox = ConcreteUI.Controls.ComboBox;
using GroupBox = LorriVo.Windows.GUI.Controls.GroupBox;
using Label = LorriVo.Windows.GUI.Controls.Label;
using ListBox = ConcreteUI.Controls.ListBox;
using TextBox = ConcreteUI.Controls.TextBox;
using Timer = System.Threading.Timer;
using Stopwatch = System.Diagnostics.Stopwatch;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Kernel32 = LorriVo.Windows.Native.Kernel32;
using User32 = LorriVo.Windows.Native.User32;
using MessageBoxFlags = LorriVo.Windows.Native.MessageBoxFlags;
using DialogCommandId = LorriVo.Windows.Native.DialogCommandId;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class ServerConsole : TabbedWindow
    {
        /// <summary>
        /// Level markers that PushNormalMessage looks for in a processed line's Extra text. They
        /// are set once, in the static constructor at the end of the class, and are checked in the
        /// order Info, Warning, Error, so an Extra text holding both INFO and ERROR gives the Info
        /// level.
        /// </summary>
        private static readonly StringBase InfoString;
        private static readonly StringBase WarningString;
        private static readonly StringBase ErrorString;
        /// <summary>
        /// Bit positions in MenuBarButtonStatus and MenuBarButtonChangedStatus for the two extra
        /// title-bar buttons. The status bit marks hover and the changed bit asks RenderTitle to
        /// repaint that button.
        /// </summary>
        private const int RestartButtonMenuIndex = 3;
        private const int StopButtonMenuIndex = 4;

        /// <summary>
        /// Holds localization keys until the constructor swaps each one in place for its text.
        /// After that, index 0 to 2 are the process status format, default and none texts, 3 to 5
        /// the same three for the server, 6 and 7 the started and stopped announcements, and 8 the
        /// player list title format. Other code reads these texts by index only, so changing the
        /// order here means changing every index that reads them.
        /// </summary>
        private readonly string[] _localizedStrings = new string[]
        {
            "process_status", "process_status.default", "process_status.none",
            "server_status", "server_status.default", "server_status.none",
            "announce.server_started", "announce.server_stopped",
            "player_list_box"
        };
        private readonly ILocalizationProvider _localizationProvider;
        private readonly Server _server;
        private readonly IProcess _process;
        private readonly DelayedGCCaller _gcCaller;
        /// <summary>
        /// One element array per page, in the same order as GetMenuNames: 0 status, 1 operate, 2
        /// message list. Slot 1 of page 0 holds the player list box while it is shown, and null
        /// otherwise.
        /// </summary>
        private readonly UIElement[][] _pageElements = new UIElement[3][];
        private LogView logView;
        /// <summary>The level of the last line that had one, for the lines after it that have none.</summary>
        private LogView.MessageType _previousMessageType;
        /// <summary>
        /// These timers are created stopped, with the process as their state object. They tick
        /// every 1000 ms, but only while the status page is showing and the process is running.
        /// </summary>
        private readonly Timer serverInformationUpdater;
        private readonly Timer processInformationUpdater;
        private readonly ServerRuntimeObject _baseRuntimeObject;
        /// <summary>
        /// Maps a timed task class, such as AfterStartedScheduledTask, to the runner that owns
        /// tasks of that class. Lookups use task.GetType(), so the task's type must match the key
        /// exactly.
        /// </summary>
        private readonly Dictionary<Type, ITimedTaskRunner> _timedTaskRunnerDict;
        /// <summary>
        /// Keeps per-task JSON data, such as last_trigger_time. It is reloaded when the process
        /// starts and saved when it ends, so system-time tasks remember when they last fired across
        /// restarts.
        /// </summary>
        private readonly ScheduledTaskDataStorage _dataStorage;
        /// <summary>
        /// Places to try, in order, for the command history file, relative to the server directory.
        /// CreateOrReopenHistory uses the first one that opens.
        /// </summary>
        private readonly string[] possibleHistoryPaths = new string[]
        {
            "./.console_history",
            "./alt.console_history"
        };
        /// <summary>
        /// Set for custom and Bedrock servers in InitializeElements. It makes every pushed line
        /// skip MessageProcessEngine styling and level detection.
        /// </summary>
        private bool _disableMessageProcessEngine;
        /// <summary>
        /// Set by Process_ProcessStarted and cleared by Process_ProcessEnded. It decides whether
        /// the stop button stops the server or starts it, and which icon and tooltip that button
        /// shows.
        /// </summary>
        private bool isServerRunning;
        /// <summary>
        /// These three start from StaticResources and then follow the checkboxes on the operate
        /// page. They take effect at the next start, stop or restart of the process.
        /// </summary>
        private bool clearMessageListWhenRestart;
        private bool autoRestartWhenShutdownFromServer;
        private bool showPlayerList;

        /// <summary>
        /// isRestart asks Process_ProcessEnded to start the server again, and it also stops a
        /// second restart click from sending a second stop. isPreparingToClose marks a close that
        /// is waiting for the process to end. isStopPressed marks a stop asked for from this
        /// window, which blocks the automatic restart.
        /// </summary>
        private bool isRestart;
        private bool isPreparingToClose;
        private bool isStopPressed;

        /// <summary>
        /// Runs in parallel with _tasks: entry i tells whether task i is checked in the list box.
        /// The two arrays are replaced as a pair, and ExecuteTasks checks that their lengths match
        /// before it uses them.
        /// </summary>
        private bool[] scheduledTaskEnableFlags;

        private TaskbarManager taskbarManager;

        /// <summary>
        /// Null when no history file could be opened. Every use goes through ?. so the console
        /// still works without history.
        /// </summary>
        private AbstractCommandHistory _history;

        private ScheduledTask[] _tasks;

        /// <summary>
        /// Sends player queries to the server. It is replaced and disposed through
        /// DisposeHelper.SwapDisposeInterlocked, because timer callbacks and task threads read it
        /// while the UI thread swaps it.
        /// </summary>
        private GameSpyClient gameSpyClient;
        /// <summary>
        /// A single cached runtime object that is shared between task runs through
        /// RentTaskRuntimeObject and ReturnTaskRuntimeObject.
        /// </summary>
        private ServerRuntimeObject _currentTaskRuntimeObject;

        /// <summary>
        /// The player list box is built on first use only, by CreatePlayerListOuterBox. That method
        /// reads serverStatusBox, so it must not run before InitializeStatusPageElements.
        /// </summary>
        private readonly LazyTiny<GroupBox> _playerListOuterBoxLazy;

        #region Controls
        private GroupBox serverStatusBox;
        private GroupBox processStatusBox;

        private ListBox serverTaskListBox;

        private InputMethod ime;
        #endregion

        public Server Server => _server;

        #region Rectangle Definitions
        private RectF restartButtonRect;
        private RectF stopButtonRect;
        #endregion

        /// <summary>
        /// Hooks the window to the server and its process, loads the localized texts, and registers
        /// one timed runner for each timed task class. The UI elements are built later, in
        /// InitializeElements.
        /// </summary>
        public ServerConsole(CoreWindow parent, Server server, ILocalizationProvider localizationProvider)
            : base(parent, GetMenuNames(localizationProvider))
        {
            InitializeBaseInformation();
            _playerListOuterBoxLazy = new LazyTiny<GroupBox>(CreatePlayerListOuterBox);
            this.Text = string.Format(localizationProvider["server_console"], server.ServerName);
            string[] strings = _localizedStrings;
            for (int i = 0, length = strings.Length; i < length; i++)
            {
                strings[i] = localizationProvider["server_console." + strings[i]];
            }
            _localizationProvider = localizationProvider;
            DelayedGCCaller gcCaller = new DelayedGCCaller();
            // This reference stays held for the window's lifetime and is released in
            // CloseInternal.
            gcCaller.AddRef();
            _gcCaller = gcCaller;
            clearMessageListWhenRestart = StaticResources.clearServerConsoleMessageWhenRestart;
            autoRestartWhenShutdownFromServer = StaticResources.autoRestartWhenShutdownFromServer;
            showPlayerList = StaticResources.showPlayerListInServerConsole;
            server.BeforeRunServer += Server_BeforeRunServer;
            server.ServerNameChanged += Server_ServerNameChanged;
            IProcess process = server.GetProcess();
            process.ProcessStarted += Process_ProcessStarted;
            process.ProcessEnded += Process_ProcessEnded;
            // A LocalWin32ProcessWrapper delivers its output as StringBase through
            // MessageReceived2. Any other process delivers it as string through MessageReceived.
            // Only one of the two handlers is attached.
            if (process is LocalWin32ProcessWrapper localWin32Process)
            {
                localWin32Process.MessageReceived2 += Process_MessageReceived2;
            }
            else
            {
                process.MessageReceived += Process_MessageReceived;
            }
            this._server = server;
            this._process = process;
            // Timeout.Infinite for both due time and period creates each timer stopped. They start
            // in OnCurrentPageChanged or Process_ProcessStarted.
            serverInformationUpdater = new Timer(ServerInformationUpdater_Tick, process, Timeout.Infinite, Timeout.Infinite);
            processInformationUpdater = new Timer(ProcessInformationUpdater_Tick, process, Timeout.Infinite, Timeout.Infinite);
            _dataStorage = new ScheduledTaskDataStorage(server);
            _baseRuntimeObject = new ServerRuntimeObject(server);
            _timedTaskRunnerDict = new Dictionary<Type, ITimedTaskRunner>();
            Server serverRef = Server;
            // After-start tasks use a runner that paces by elapsed time. System-time tasks use one
            // that also reads and writes the task data storage.
            InitTimedTaskRunner(new TimedTaskRunner<AfterStartedScheduledTask>(serverRef, AfterStartedScheduledTaskRunner_LoopWork));
            InitTimedTaskRunner(new SystemTimedTaskRunner<SystemTimeScheduledTask>(serverRef, _dataStorage, SystemTimeScheduledTaskRunner_LoopWork));
        }

        protected override void OnCurrentPageChanging()
        {
            base.OnCurrentPageChanging();
            // CurrentPage still holds the page being left here, so this stops the status timers
            // when the user leaves the status page.
            if (CurrentPage == 0)
            {
                serverInformationUpdater.Change(-1, -1);
                processInformationUpdater.Change(-1, -1);
            }
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            if (CurrentPage == 0)
            {
                // Puts the default texts back before the first tick, which comes at once because
                // the due time is 0.
                string[] strings = _localizedStrings;
                serverStatusBox.Text = strings[4];
                processStatusBox.Text = strings[1];
                // Start updating
                serverInformationUpdater.Change(0, 1000);
                processInformationUpdater.Change(0, 1000);
            }
        }

        private void Server_ServerNameChanged(object sender, EventArgs e)
        {
            // Only a Server sender is handled, so the title always shows that server's current
            // name.
            if (!(sender is Server server))
            {
                return;
            }
            this.Text = string.Format(_localizationProvider["server_console"], server.ServerName);
        }

        private static string[] GetMenuNames(ILocalizationProvider provider)
        {
            // The order here fixes the page indices that _pageElements, CurrentPage and the page
            // checks use: 0 status, 1 operate, 2 message list.
            string[] result = new string[] { "status", "operate", "message_list" };
            for (int i = 0, length = result.Length; i < length; i++)
            {
                result[i] = provider["server_console.page." + result[i]];
            }
            return result;
        }
        #region InitializeComponent
        private void InitializeBaseInformation()
        {
            this.ClientSize = new Size(820, 520);
            this.MinimumSize = new Size(500, 480);
            this.ControlBox = true;
            this.Name = "ServerConsole";
            this.FormClosing += ServerConsole_FormClosing;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = StaticResources.appIcon;
            this.ResizeRedraw = false;
        }

        private void ComboBox_RequestDropdownListOpening(object sender, DropdownListEventArgs e)
        {
            ChangeOverlayElement<ComboBoxDropdownList>(e.DropdownList);
        }
        
        private void ServerTaskListBox_SelectedIndicesChanged(object sender, EventArgs e)
        {
            // Finds which checkboxes changed and brings the timed runners in line.
            // Array.BinarySearch requires SelectedIndices in ascending order. Each flag is updated
            // even while the process is down, but runners are changed only while it is alive.
            // Otherwise Process_ProcessStarted loads every checked task when the process next
            // starts.
            int[] selectedIndices = serverTaskListBox.SelectedIndices;
            ScheduledTask[] tasks = _tasks;
            bool[] enableFlags = scheduledTaskEnableFlags;
            Dictionary<Type, ITimedTaskRunner> timedTaskRunnerDict = _timedTaskRunnerDict;
            // No set is made when there are no runners, and the loop then only updates the flags.
            HashSet<ITimedTaskRunner> updateSet = timedTaskRunnerDict.Count > 0 ? new HashSet<ITimedTaskRunner>() : null;
            bool isProcessAlive = _process.IsAlive;
            for (int i = 0, length = enableFlags.Length; i < length; i++)
            {
                // Example: flags [F,T] with selection [0] gives changes at index 0 (F to T, added
                // to its runner) and index 1 (T to F, removed). Unchanged indices are skipped.
                bool originCheck = enableFlags[i];
                bool newCheck = Array.BinarySearch(selectedIndices, i) >= 0;
                if (originCheck == newCheck)
                {
                    continue;
                }
                enableFlags[i] = newCheck;
                if (!isProcessAlive || updateSet is null)
                {
                    continue;
                }
                ScheduledTask task = tasks[i];
                if (!timedTaskRunnerDict.TryGetValue(task.GetType(), out ITimedTaskRunner runner))
                {
                    continue;
                }
                if (newCheck)
                {
                    // A runner is collected once in the set however many of its tasks are added,
                    // so Activate runs once for each runner. Removals need no Activate.
                    updateSet.Add(runner);
                    runner.AddTask(task);
                }
                else
                {
                    runner.RemoveTask(task);
                }
            }
            foreach (ITimedTaskRunner runner in updateSet)
            {
                runner.Activate();
            }
        }

        /// <summary>
        /// Hands out a ServerRuntimeObject for one task run. A cached instance is reused only while
        /// it reports no modification. Otherwise a new clone of the base object is made, so a
        /// change made by one task never leaks into the next task's view. The cached instance is
        /// taken out of the field, so no two runs hold it at once, and a modified one is dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ServerRuntimeObject RentTaskRuntimeObject()
        {
            ServerRuntimeObject runtimeObject = Interlocked.Exchange(ref _currentTaskRuntimeObject, null);
            if (runtimeObject is null || runtimeObject.IsModified)
            {
                runtimeObject = _baseRuntimeObject.Clone();
            }
            return runtimeObject;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ReturnTaskRuntimeObject(ServerRuntimeObject runtimeObject)
        {
            if (runtimeObject is null || runtimeObject.IsModified)
            {
                return;
            }
            _currentTaskRuntimeObject = runtimeObject;
        }

        /// <summary>
        /// Reloads the task list from ScheduledTaskHelper and rebuilds the list box. It is called
        /// once from InitializeElements and again on each TaskSnapshotRefreshed event. Tasks are
        /// matched between the old and new lists by Array.IndexOf, so a task that is in both keeps
        /// its checked state and its place in its runner.
        /// </summary>
        private void ScheduledTaskHelper_TaskSnapshotRefreshed()
        {
            ScheduledTask[] oldTasks = _tasks;
            ScheduledTask[] newTasks = ScheduledTaskHelper.GetTaskArraySnapshot() ?? Array.Empty<ScheduledTask>();
            int newTasksLength = newTasks.Length;
            var serverTaskListBoxItems = serverTaskListBox.Items;
            if (serverTaskListBoxItems.Count > 0)
            {
                Dictionary<Type, ITimedTaskRunner> timedTaskRunnerDict = _timedTaskRunnerDict;
                // In this branch newTaskEnableFlags still holds the flags of the old task list,
                // indexed like oldTasks, and oldTaskEnableFlags is built for the new list.
                bool[] newTaskEnableFlags = scheduledTaskEnableFlags;
                bool[] oldTaskEnableFlags;
                // An empty new list unloads everything. The list and arrays are cleared, and each
                // task that was checked is removed from its runner.
                if (newTasksLength <= 0)
                {
                    // Unload all tasks
                    serverTaskListBoxItems.Clear();
                    _tasks = Array.Empty<ScheduledTask>();
                    scheduledTaskEnableFlags = Array.Empty<bool>();
                    for (int i = 0, length = oldTasks.Length; i < length; i++)
                    {
                        if (!newTaskEnableFlags[i])
                        {
                            continue;
                        }
                        ScheduledTask task = oldTasks[i];
                        if (timedTaskRunnerDict.TryGetValue(task.GetType(), out ITimedTaskRunner runner))
                        {
                            runner.RemoveTask(task);
                        }
                    }
                    return;
                }
                // Example: old tasks [A,B,C] with flags [F,T,T] and new tasks [C,D] give flags
                // [T,F]. C stays checked and stays in its runner. D starts unchecked. B was
                // checked and is gone, so the loop below removes it from its runner.
                oldTaskEnableFlags = new bool[newTasksLength];
                for (int i = 0; i < newTasksLength; i++)
                {
                    int index = Array.IndexOf(oldTasks, newTasks[i]);
                    if (index >= 0)
                    {
                        oldTaskEnableFlags[i] = newTaskEnableFlags[index];
                    }
                }
                serverTaskListBoxItems.Clear();
                for (int i = 0; i < newTasksLength; i++)
                {
                    serverTaskListBoxItems.Add(newTasks[i].Name);
                }
                for (int i = 0; i < newTasksLength; i++)
                {
                    if (oldTaskEnableFlags[i])
                    {
                        serverTaskListBox.SetChecked(i, true);
                    }
                }
                // The two arrays are swapped in together, one after the other. ExecuteTasks
                // handles the brief gap by checking that their lengths match.
                _tasks = newTasks;
                scheduledTaskEnableFlags = oldTaskEnableFlags;
                for (int i = 0, length = oldTasks.Length; i < length; i++)
                {
                    if (!newTaskEnableFlags[i])
                    {
                        continue;
                    }
                    ScheduledTask task = oldTasks[i];
                    // A task that is still present keeps its runner entry, so a system-time task
                    // keeps its last trigger time and an after-start task keeps its timing.
                    if (Array.IndexOf(newTasks, task) >= 0)
                    {
                        continue;
                    }
                    if (timedTaskRunnerDict.TryGetValue(task.GetType(), out ITimedTaskRunner runner))
                    {
                        runner.RemoveTask(task);
                    }
                }
                return;
            }
            // When the list box was empty, nothing had been checked, so every new task starts
            // unchecked.
            serverTaskListBoxItems.Clear();
            for (int i = 0, length = newTasks.Length; i < length; i++)
            {
                serverTaskListBoxItems.Add(newTasks[i].Name);
            }
            _tasks = newTasks;
            scheduledTaskEnableFlags = newTasksLength > 0 ? new bool[newTasksLength] : Array.Empty<bool>();
        }

        private void CommandBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
            {
                return;
            }
            // While Scroll Lock is on, Up and Down scroll the log instead of walking the history.
            // Ctrl jumps to the start or end, Shift moves by one log-view height, and no modifier
            // moves one step. Other keys fall through to the normal handling below.
            if (Control.IsKeyLocked(Keys.Scroll))
            {
                bool directionUp;
                switch (e.KeyCode)
                {
                    case Keys.Up:
                        directionUp = true;
                        goto CapsLockScroll;
                    case Keys.Down:
                        directionUp = false;
                        goto CapsLockScroll;
                    default:
                        goto CapsLockScrollSkip;
                }
                CapsLockScroll:
                Keys modifiers = e.Modifiers;
                if (modifiers.HasFlag(Keys.Control))
                {
                    if (directionUp)
                    {
                        logView.ScrollToStart();
                    }
                    else
                    {
                        logView.ScrollToEnd();
                    }
                    return;
                }
                else if (modifiers.HasFlag(Keys.Shift))
                {
                    int height = logView.Height;
                    logView.Scrolling(directionUp ? -height : height);
                    return;
                }
                else
                {
                    if (directionUp)
                    {
                        logView.ScrollUpMessageListOnce();
                    }
                    else
                    {
                        logView.ScrollDownMessageListOnce();
                    }
                    return;
                }
            }
            CapsLockScrollSkip:
            switch (e.KeyCode)
            {
                // Enter
                case Keys.Enter:
                    // The box is cleared before anything else, so even a command that ends up
                    // empty leaves the box blank.
                    string commandText = textBox.Text;
                    textBox.Text = string.Empty;
                    // Remove leading '/' char.
                    if (commandText?.Length > 0 && commandText[0] == '/')
                    {
                        commandText = commandText.Substring(1);
                    }
                    if (string.IsNullOrEmpty(commandText))
                    {
                        break;
                    }
                    // A command made only of whitespace is still sent to the process. The scan
                    // below keeps such a command out of the history.
                    _process.InputCommand(commandText);
                    bool isNoEmptyString = false;
                    unsafe
                    {
                        fixed (char* commandPtr = commandText)
                        {
                            for (char* currentCommandPtr = commandPtr, commandEnd = commandPtr + commandText.Length; currentCommandPtr < commandEnd; currentCommandPtr++)
                            {
                                if (!Char.IsWhiteSpace(*currentCommandPtr))
                                {
                                    isNoEmptyString = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!isNoEmptyString)
                    {
                        break;
                    }
                    _history?.Record(commandText);
                    break;
                case Keys.Up:
                    // Up shows the previous history entry and moves the caret to its end. A null
                    // from the history, at its start or with no history, leaves the box as it is.
                    commandText = _history?.Up();
                    if (commandText is null)
                    {
                        break;
                    }
                    textBox.Text = commandText;
                    textBox.CaretIndex = commandText.Length;
                    break;
                case Keys.Down:
                    // Down does nothing unless the history is at an entry. When Down returns null,
                    // past the newest entry, the box is cleared.
                    if (_history?.Current() is null)
                    {
                        break;
                    }
                    commandText = _history.Down();
                    if (commandText is null)
                    {
                        textBox.Text = string.Empty;
                        return;
                    }
                    textBox.Text = commandText;
                    textBox.CaretIndex = commandText.Length;
                    break;
            }
        }

        private void ForceCloseButton_Click(in MouseInteractEventArgs args)
        {
            // True asks for a forced stop, unlike the false used by the normal stop paths.
            Server.StopServer(true);
        }

        /// <summary>
        /// While the server runs, a restart marks isRestart and asks for a normal stop, and
        /// Process_ProcessEnded then starts the server again. While it is stopped, the server
        /// starts at once. isRestart blocks a second click until RestartServer clears it. Nothing
        /// happens during a pending close.
        /// </summary>
        private void RestartButton_Click(in MouseInteractEventArgs args)
        {
            if (_process is null || isPreparingToClose)
            {
                return;
            }
            if (isServerRunning)
            {
                if (!isRestart)
                {
                    isRestart = true;
                    Server.StopServer(false);
                }
            }
            else if (!isRestart)
            {
                isRestart = true;
                RestartServer();
            }
        }

        /// <summary>
        /// Acts as a toggle: it stops a running server and starts a stopped one.
        /// OnMouseUpForElements sets isStopPressed before calling this.
        /// </summary>
        private void StopButton_Click(in MouseInteractEventArgs args)
        {
            if (isServerRunning)
            {
                Server.StopServer(false);
                return;
            }
            RestartServer();
        }
        #endregion
        #region Public Callback
        /// <summary>
        /// Adds a line at Error level. A blank line is kept as an empty entry. A line the engine
        /// can parse keeps its styling, and any other line is added without styles. The same
        /// processed text then goes to the message-filter tasks.
        /// </summary>
        public void PushErrorMessage(string rawMessage)
        {
            StringBase processedMessage;
            if (StringHelper.IsNullOrWhiteSpace(rawMessage))
            {
                logView.AddMessage(LogView.MessageType.Error, processedMessage = StringBase.Empty);
            }
            else
            {
                MessageProcessEngine messageProcessEngine = MessageProcessEngine.Default;
                if (!_disableMessageProcessEngine)
                {
                    MessageProcessEngine.ProcessedMessage processedResult = messageProcessEngine.TryProcessMessage(rawMessage);
                    if (!processedResult.IsEmpty)
                    {
                        processedMessage = processedResult.Message;
                        logView.AddMessage(LogView.MessageType.Error, processedResult);
                        goto InvokeScheduledTasks;
                    }
                }
                processedMessage = messageProcessEngine.GetNoStyledMessage(rawMessage);
                logView.AddMessage(LogView.MessageType.Error, processedMessage);
            }
            InvokeScheduledTasks:
            ExecuteTasks(BuiltinScheduledTaskType.MessageFilter, processedMessage);
        }

        /// <summary>
        /// Does the same as the string overload for StringBase output. When
        /// StaticResources.enableServerConsoleStringCompress is set, it also tries to compact the
        /// text before storing it. When the styled result is compacted, the result is rebuilt with
        /// the new text and the original Time and Extra.
        /// </summary>
        public void PushErrorMessage(StringBase message)
        {
            if (StringBase.IsNullOrWhiteSpace(message))
            {
                message = StringBase.Empty;
            }
            else
            {
                MessageProcessEngine processingEngine = MessageProcessEngine.Default;
                if (!_disableMessageProcessEngine)
                {
                    MessageProcessEngine.ProcessedMessage processedResult = processingEngine.TryProcessMessage(message);
                    if (!processedResult.IsEmpty)
                    {
                        message = processedResult.Message;
                        if (StaticResources.enableServerConsoleStringCompress
                            && StringBaseUtils.TryCompressUtf8StringForLogView(message, out message))
                        {
                            processedResult = new MessageProcessEngine.ProcessedMessage(processedResult.Time, message, processedResult.Extra);
                        }
                        logView.AddMessage(LogView.MessageType.Error, processedResult);
                        goto InvokeScheduledTasks;
                    }
                }
                message = processingEngine.GetNoStyledMessage(message);
                if (StaticResources.enableServerConsoleStringCompress)
                {
                    StringBaseUtils.TryCompressUtf8StringForLogView(message, out message);
                }
            }
            logView.AddMessage(LogView.MessageType.Error, message);
            InvokeScheduledTasks:
            ExecuteTasks(BuiltinScheduledTaskType.MessageFilter, message);
        }

        /// <summary>
        /// Adds a non-error line at a level taken from the engine's Extra text. Without a match it
        /// keeps the previous line's level. For example, after a line whose Extra holds WARN, a
        /// following unparsed line is also shown as Warning. A non-empty Extra with no marker in it
        /// keeps the earlier level.
        /// </summary>
        public void PushNormalMessage(string rawMessage)
        {
            StringBase processedMessage;
            LogView.MessageType messageType = _previousMessageType;
            if (StringHelper.IsNullOrWhiteSpace(rawMessage))
            {
                logView.AddMessage(messageType, processedMessage = StringBase.Empty);
            }
            else
            {
                MessageProcessEngine messageProcessEngine = MessageProcessEngine.Default;
                if (!_disableMessageProcessEngine)
                {
                    MessageProcessEngine.ProcessedMessage processedResult = messageProcessEngine.TryProcessMessage(rawMessage);
                    if (!processedResult.IsEmpty)
                    {
                        StringBase specialText = processedResult.Extra;
                        if (!StringBase.IsNullOrEmpty(specialText))
                        {
                            if (specialText.Contains(InfoString))
                            {
                                messageType = LogView.MessageType.Info;
                            }
                            else if (specialText.Contains(WarningString))
                            {
                                messageType = LogView.MessageType.Warning;
                            }
                            else if (specialText.Contains(ErrorString))
                            {
                                messageType = LogView.MessageType.Error;
                            }
                            _previousMessageType = messageType;
                        }
                        processedMessage = processedResult.Message;
                        logView.AddMessage(messageType, processedResult);
                        goto InvokeScheduledTasks;
                    }
                }
                processedMessage = messageProcessEngine.GetNoStyledMessage(rawMessage);
                logView.AddMessage(messageType, processedMessage);
            }
            InvokeScheduledTasks:
            ExecuteTasks(BuiltinScheduledTaskType.MessageFilter, processedMessage);
        }

        /// <summary>
        /// Does the same as the string overload for StringBase output, with the optional compacting
        /// step before the text is stored. Level detection and the hand-off to message-filter tasks
        /// work the same way.
        /// </summary>
        public void PushNormalMessage(StringBase message)
        {
            LogView.MessageType messageType = _previousMessageType;
            if (StringBase.IsNullOrWhiteSpace(message))
            {
                message = StringBase.Empty;
            }
            else
            {
                MessageProcessEngine processingEngine = MessageProcessEngine.Default;
                if (!_disableMessageProcessEngine)
                {
                    MessageProcessEngine.ProcessedMessage processedResult = processingEngine.TryProcessMessage(message);
                    if (!processedResult.IsEmpty)
                    {
                        StringBase specialText = processedResult.Extra;
                        if (!StringBase.IsNullOrEmpty(specialText))
                        {
                            if (specialText.Contains(InfoString))
                            {
                                messageType = LogView.MessageType.Info;
                            }
                            else if (specialText.Contains(WarningString))
                            {
                                messageType = LogView.MessageType.Warning;
                            }
                            else if (specialText.Contains(ErrorString))
                            {
                                messageType = LogView.MessageType.Error;
                            }
                            _previousMessageType = messageType;
                        }
                        message = processedResult.Message;
                        if (StaticResources.enableServerConsoleStringCompress
                            && StringBaseUtils.TryCompressUtf8StringForLogView(message, out message))
                        {
                            processedResult = new MessageProcessEngine.ProcessedMessage(processedResult.Time, message, processedResult.Extra);
                        }
                        logView.AddMessage(messageType, processedResult);
                        goto InvokeScheduledTasks;
                    }
                }
                message = processingEngine.GetNoStyledMessage(message);
                if (StaticResources.enableServerConsoleStringCompress)
                {
                    StringBaseUtils.TryCompressUtf8StringForLogView(message, out message);
                }
            }
            logView.AddMessage(messageType, message);
            InvokeScheduledTasks:
            ExecuteTasks(BuiltinScheduledTaskType.MessageFilter, message);
        }

        /// <summary>
        /// The PushMessageDirectly overloads skip both the engine and the message-filter tasks.
        /// They stamp the line with the given time, or the current time, and give it an empty
        /// Extra.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void PushMessageDirectly(LogView.MessageType messageType, string message)
        {
            PushMessageDirectly(messageType, DateTime.Now, StringBase.CreateUtf16String(message));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void PushMessageDirectly(LogView.MessageType messageType, in DateTime time, string message)
        {
            PushMessageDirectly(messageType, time, StringBase.CreateUtf16String(message));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void PushMessageDirectly(LogView.MessageType messageType, StringBase message)
        {
            PushMessageDirectly(messageType, DateTime.Now, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void PushMessageDirectly(LogView.MessageType messageType, in DateTime time, StringBase message)
        {
            logView.AddMessage(messageType, new MessageProcessEngine.ProcessedMessage(new MessageProcessEngine.ProcessedMessage.MessageTime(time), message, StringBase.Empty));
        }
        #endregion
        #region Private Callback
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The player list box is added to page 0 here if it is enabled, and gets the current
            // theme because it was built after the theme was applied.
            if (showPlayerList)
            {
                GroupBox playerListOuterBox = _playerListOuterBoxLazy.Value;
                playerListOuterBox.ApplyTheme(this.GetThemeResourceProvider());
                _pageElements[0][1] = playerListOuterBox;
            }
            Server server = Server;
            RuntimeEnvironment env = server.GetRuntimeEnvironment();
            if (env is null)
            {
                if (server is ModpackServer)
                {
                    env = ModpackServer.JavaDefault;
                }
                else
                {
                    env = RuntimeEnvironment.JavaDefault;
                }
            }
            // The server starts about 100 ms after the window is shown, on the UI thread through
            // BeginInvoke. When no runtime is set, the Java default is used, and modpack servers
            // use their own default.
            Task.Delay(100).ContinueWith(_ => this.BeginInvoke(new Action(() => server.RunServer(env))));
        }

        /// <summary>
        /// If the server is stopped, it starts at once, and RestartServer clears the flag. If it is
        /// running, the flag stays set until Process_ProcessEnded reads it. A pending close ignores
        /// the call.
        /// </summary>
        public void MarkRestart(bool setRestartFlag)
        {
            if (isPreparingToClose)
            {
                return;
            }
            isRestart = setRestartFlag;
            if (!isServerRunning)
            {
                RestartServer();
            }
        }

        internal void StopServer()
        {
            if (!isServerRunning)
            {
                return;
            }
            // Marks the stop as user-asked, so automatic restart on shutdown does not start the
            // server again.
            isStopPressed = true;
            Server.StopServer(false);
        }

        private void ServerInformationUpdater_Tick(object processObj)
        {
            // Runs on a timer thread. While the process lives, it starts a background query
            // refresh and shows the uptime from StartTime. Otherwise it shows the none text.
            if (processObj is ILocalProcess localProcess && localProcess.IsAlive)
            {
                GameSpyClient gameSpyClient = this.gameSpyClient;
                if (gameSpyClient is not null)
                {
                    Task.Run(new Action(gameSpyClient.Refresh));
                }
                serverStatusBox.Text = string.Format(_localizedStrings[3], (DateTime.Now - localProcess.StartTime).ToStatusString());
            }
            else
            {
                serverStatusBox.Text = _localizedStrings[5];
            }
        }

        /// <summary>
        /// Runs on a timer thread and shows PID, CPU and private memory. When the process has died,
        /// it shows the none text and stops its own timer.
        /// </summary>
        private void ProcessInformationUpdater_Tick(object processObj)
        {
            if (processObj is ILocalProcess process)
            {
                string[] result = _localizedStrings;
                if (!process.IsAlive)
                {
                    processStatusBox.Text = result[2];
                    processInformationUpdater.Change(-1, -1);
                    return;
                }
                nuint totalMemoryUsage = 0;
                uint processId;
                uint cpuUsage;
                // For a process tree, the PID shown is the first process's. CPU is computed over
                // all processes, and memory is the sum of each one's PrivateUsage. Each native
                // process is disposed after it is read, so none stays open between ticks.
                if (process is LocalWin32ProcessTree tree)
                {
                    Win32NativeProcess[] processes = tree.GetProcesses();
                    int processLength = processes.Length;
                    if (processLength <= 0)
                    {
                        processId = 0;
                        cpuUsage = 0U;
                    }
                    else
                    {
                        processId = processes[0].Id;
                        cpuUsage = ProcessUtils.GetPercentProcessesTime(processes);
                        for (int i = 0; i < processLength; i++)
                        {
                            Win32NativeProcess nativeProcess = processes[i];
                            if (nativeProcess is null)
                            {
                                continue;
                            }
                            if (nativeProcess.TryQueryMemoryCounterEx(out ProcessMemoryCounterEx counterEx))
                            {
                                totalMemoryUsage += (nuint)counterEx.PrivateUsage;
                            }
                            nativeProcess.Dispose();
                        }
                    }
                }
                else
                {
                    Win32NativeProcess nativeProcess;
                    if (process is LocalWin32ProcessWrapper nativeProcessWrapper)
                    {
                        nativeProcess = nativeProcessWrapper.AsWin32NativeProcess();
                    }
                    else
                    {
                        // Any other local process is opened from its CLR handle. A null CLR
                        // process gives IntPtr.Zero, and a null result gives 0 for PID, CPU and
                        // memory.
                        nativeProcess = Win32NativeProcess.OpenExists(process.AsCLRProcess()?.Handle ?? IntPtr.Zero, true);
                    }
                    processId = nativeProcess?.Id ?? 0U;
                    cpuUsage = nativeProcess is null ? 0U : ProcessUtils.GetPercentProcessTime(nativeProcess);
                    totalMemoryUsage = nativeProcess is not null && nativeProcess.TryQueryMemoryCounterEx(out ProcessMemoryCounterEx counterEx) ? (nuint)counterEx.PrivateUsage : 0;
                }
                processStatusBox.Text = string.Format(result[0], processId.ToString(), cpuUsage.ToString("0.#"), MemoryCalculationUtils.GetMemoryCount(totalMemoryUsage, 0));
                Task.Run(() => gameSpyClient?.Refresh());
            }
            else
            {
                processStatusBox.Text = _localizedStrings[1];
            }
        }
        
        /// <summary>
        /// Runs before every start. It reopens the command history, points the Spigot or Paper
        /// restart script back at this program, and for Java edition servers sets up or undoes the
        /// query settings that the player list needs.
        /// </summary>
        private void Server_BeforeRunServer(object sender, EventArgs e)
        {
            if (!(sender is Server server))
            {
                return;
            }
            _history = CreateOrReopenHistory(_history, server.ServerDirectory, possibleHistoryPaths);
            YamlPropertyFile yamlPropertyFile;
            if (server is Spigot spigot)
            {
                yamlPropertyFile = spigot.SpigotYMLFile;
            }
            else if (server is Paper paper)
            {
                yamlPropertyFile = paper.SpigotYMLFile;
            }
            else
            {
                yamlPropertyFile = null;
            }
            if (yamlPropertyFile is not null)
            {
                // Sets the server's restart script to this executable with --restart-server, and
                // saves the file.
                yamlPropertyFile["settings.restart-script"] = JsonValue.Create(Application.ExecutablePath + " --restart-server");
                yamlPropertyFile.Save(true);
            }
            // Only the first property file is handled, and only when it is a JavaPropertyFile.
            if (server is Core.Servers.JavaEditionServerBase && (server.GetServerPropertyFiles()[0] is JavaPropertyFile javaPropertyFile))
            {
                if (showPlayerList)
                {
                    bool update = false;
                    string oldValue = javaPropertyFile["enable-query"];
                    // enable-query is forced to true. Its old value is kept in enable-query.old
                    // only if there was one and no backup exists yet, so repeated starts never
                    // overwrite the original.
                    if (!string.Equals(oldValue, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        javaPropertyFile["enable-query"] = "true";
                        if (oldValue is not null && javaPropertyFile["enable-query.old"] is null)
                        {
                            javaPropertyFile["enable-query.old"] = oldValue;
                        }
                        update = true;
                    }
                    oldValue = javaPropertyFile["query.port"];
                    // A query.port outside 1 to 49151, or one that does not parse, is replaced by
                    // 25565, with the old text backed up once. For example, "60000" and "abc" both
                    // become 25565, while "25570" is kept as it is.
                    if (!Int32.TryParse(oldValue, out int queryPort) || queryPort >= 49152 || queryPort <= 0)
                    {
                        queryPort = 25565;
                        javaPropertyFile["query.port"] = "25565";
                        if (oldValue is not null && javaPropertyFile["query.port.old"] is null)
                        {
                            javaPropertyFile["query.port.old"] = oldValue;
                        }
                        update = true;
                    }
                    if (update)
                    {
                        javaPropertyFile.Save(true);
                    }
                    string serverIp = javaPropertyFile["server-ip"];
                    GameSpyClient gameSpyClient;
                    if (String.IsNullOrEmpty(serverIp) || serverIp.Equals("0.0.0.0"))
                    {
                        gameSpyClient = new GameSpyClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, queryPort));
                    }
                    else
                    {
                        gameSpyClient = GameSpyClient.TryCreate(serverIp, queryPort);
                    }
                    if (gameSpyClient is not null)
                    {
                        gameSpyClient.DataUpdated += GameSpyClient_DataUpdated;
                    }
                    // The new client, or null, replaces the field, and the old client is disposed.
                    DisposeHelper.SwapDisposeInterlocked(ref this.gameSpyClient, gameSpyClient);
                }
                else
                {
                    // With the player list off, the client is dropped and each backed-up value is
                    // written back, then its backup key is removed. A value that had no backup
                    // stays as this window set it.
                    DisposeHelper.SwapDisposeInterlocked(ref gameSpyClient, null);
                    bool update = false;
                    string oldValue = javaPropertyFile["enable-query.old"];
                    if (oldValue is not null)
                    {
                        javaPropertyFile["enable-query"] = oldValue;
                        javaPropertyFile["enable-query.old"] = null;
                        update = true;
                    }
                    oldValue = javaPropertyFile["query.port.old"];
                    if (oldValue is not null)
                    {
                        javaPropertyFile["query.port"] = oldValue;
                        javaPropertyFile["query.port.old"] = null;
                        update = true;
                    }
                    if (update)
                    {
                        javaPropertyFile.Save(true);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores the event unless the process is alive. It resets the run flags, optionally
        /// clears the log, and reloads task data. It then tracks the process in the job object,
        /// shows the started line with the PID, and loads every checked timed task into its runner.
        /// Finally it runs the ServerStarted tasks and starts the query connection in the
        /// background.
        /// </summary>
        private void Process_ProcessStarted(object sender, EventArgs e)
        {
            if (!(sender is IProcess process) || !process.IsAlive)
            {
                return;
            }
            isServerRunning = true;
            isStopPressed = false;
            if (clearMessageListWhenRestart)
            {
                logView.Clear();
            }
            _dataStorage.Reload();
            string[] strings = _localizedStrings;
            string message = strings[6];
            if (process is ILocalProcess lProcess)
            {
                IntPtr processHandle = GetProcessHandle(lProcess);
                if (processHandle != IntPtr.Zero)
                {
                    Kernel32.AssignProcessToJobObject(StaticResources.jobHandle, processHandle);
                }
                serverStatusBox.Text = strings[4];
                processStatusBox.Text = strings[1];
                // The status timers run only while the status page is showing. Otherwise they stay
                // stopped until OnCurrentPageChanged.
                if (CurrentPage == 0)
                {
                    serverInformationUpdater.Change(0, 1000);
                    processInformationUpdater.Change(0, 1000);
                }
                else
                {
                    serverInformationUpdater.Change(-1, -1);
                    processInformationUpdater.Change(-1, -1);
                }
            }
            message = string.Format(message, process.Id.ToString());
            PushMessageDirectly(LogView.MessageType.Info, message);
            // Marking the stop button as changed makes RenderTitle repaint it as a stop icon now
            // that isServerRunning is true.
            MenuBarButtonChangedStatus[StopButtonMenuIndex] = true;
            this.Refresh();
            ScheduledTask[] tasks = _tasks;
            bool[] taskEnableFlags = scheduledTaskEnableFlags;
            Dictionary<Type, ITimedTaskRunner> timedTaskRunnerDict = _timedTaskRunnerDict;
            if (timedTaskRunnerDict.Count > 0)
            {
                HashSet<ITimedTaskRunner> updateSet = new HashSet<ITimedTaskRunner>();
                for (int i = 0, length = tasks.Length; i < length; i++)
                {
                    if (!taskEnableFlags[i])
                    {
                        continue;
                    }
                    ScheduledTask task = tasks[i];
                    if (!timedTaskRunnerDict.TryGetValue(task.GetType(), out ITimedTaskRunner runner))
                    {
                        continue;
                    }
                    updateSet.Add(runner);
                    runner.AddTask(task);
                }
                foreach (ITimedTaskRunner runner in updateSet)
                {
                    runner.Activate();
                }
            }
            ExecuteTasks(BuiltinScheduledTaskType.ServerStarted, null);
            // A compare-exchange of null with null reads the field atomically without changing it.
            GameSpyClient gameSpyClient = Interlocked.CompareExchange(ref this.gameSpyClient, null, null);
            if (gameSpyClient is not null)
            {
                Task.Run(gameSpyClient.Connect);
            }
        }

        /// <summary>
        /// Empties every runner (the system-time runner stores its trigger times first) and saves
        /// task data. It stops the query client and timers, and shows the stopped state and
        /// message. It then runs the ServerStopped tasks. A pending close closes the window.
        /// Otherwise the server starts again if a restart was asked for, or if automatic restart is
        /// on and the stop did not come from this window.
        /// </summary>
        private void Process_ProcessEnded(object sender, EventArgs e)
        {
            foreach (ITimedTaskRunner runner in _timedTaskRunnerDict.Values)
            {
                runner.ClearTask();
            }
            _dataStorage.Save(false);
            isServerRunning = false;
            DisposeHelper.SwapDisposeInterlocked(ref this.gameSpyClient, null);
            serverInformationUpdater.Change(-1, -1);
            processInformationUpdater.Change(-1, -1);
            serverStatusBox.Text = _localizedStrings[5];
            processStatusBox.Text = _localizedStrings[2];
            if (_process is ILocalProcess localProcess)
            {
                IntPtr processHandle = GetProcessHandle(localProcess);
                if (processHandle != IntPtr.Zero)
                {
                    IntPtr lastJobHandle = StaticResources.jobHandle;
                    if (lastJobHandle != IntPtr.Zero)
                    {
                        Kernel32.AssignProcessToJobObject(lastJobHandle, processHandle);
                    }
                }
            }
            PushMessageDirectly(LogView.MessageType.Info, _localizedStrings[7]);
            MenuBarButtonChangedStatus[StopButtonMenuIndex] = true;
            this.Refresh();
            ExecuteTasks(BuiltinScheduledTaskType.ServerStopped, null);
            if (isPreparingToClose)
            {
                // The history is closed on each path that ends the session, but not on restart,
                // because Server_BeforeRunServer reopens it.
                _history?.Close();
                // This event may arrive off the UI thread, so Close is marshalled with BeginInvoke
                // when needed.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(this.Close));
                }
                else
                {
                    this.Close();
                }
                return;
            }
            if (isRestart || (autoRestartWhenShutdownFromServer && !isStopPressed))
            {
                isRestart = false;
                RestartServer();
                return;
            }
            _history?.Close();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static IntPtr GetProcessHandle(ILocalProcess localProcess)
        {
            // The two Win32 wrapper types give their handle directly. Any other local process goes
            // through its CLR process in GetProcessHandleSlow, where any exception becomes
            // IntPtr.Zero, so callers only need to check for zero.
            return localProcess switch
            {
                LocalWin32ProcessWrapper nativeProcessWrapper =>
                    nativeProcessWrapper.AsWin32NativeProcess()?.Handle ?? IntPtr.Zero,
                LocalWin32ProcessTree nativeProcessTree =>
                    nativeProcessTree.AsWin32NativeProcess()?.Handle ?? IntPtr.Zero,
                _ =>
                    GetProcessHandleSlow(localProcess),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IntPtr GetProcessHandleSlow(ILocalProcess localProcess)
        {
            try
            {
                return localProcess.AsCLRProcess()?.Handle ?? IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        private void Process_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Null lines are dropped. The IsError flag decides between the error path and the
            // normal path, and both end in the message-filter tasks.
            string message = e.Message;
            if (message is null)
            {
                return;
            }
            if (e.IsError)
            {
                PushErrorMessage(message);
            }
            else
            {
                PushNormalMessage(message);
            }
        }

        private void Process_MessageReceived2(object sender, LocalWin32ProcessWrapper.MessageReceived2EventArgs e)
        {
            StringBase message = e.Message;
            if (message is null)
            {
                return;
            }
            if (e.IsError)
            {
                PushErrorMessage(message);
            }
            else
            {
                PushNormalMessage(message);
            }
        }

        /// <summary>
        /// With no history object yet, it tries each path in turn and keeps the first
        /// FileCommandHistory that opens. When every path fails it returns null. An existing
        /// history is reopened, and if that throws, a new one is built as though none existed.
        /// </summary>
        private static AbstractCommandHistory CreateOrReopenHistory(AbstractCommandHistory oldHistory, string basePath, string[] possiblePaths)
        {
            AbstractCommandHistory history = oldHistory;
            if (history is null)
            {
                for (int i = 0, length = possiblePaths.Length; i < length; i++)
                {
                    try
                    {
                        string path = possiblePaths[i];
                        if (!string.IsNullOrWhiteSpace(basePath))
                        {
                            path = Path.Combine(basePath, path);
                        }
                        history = new FileCommandHistory(path);
                    }
                    catch (Exception)
                    {
                        history = null;
                        continue;
                    }
                    break;
                }
            }
            else
            {
                try
                {
                    history.Reopen();
                }
                catch (Exception)
                {
                    history = CreateOrReopenHistory(null, basePath, possiblePaths);
                }
            }
            return history;
        }

        private void GameSpyClient_DataUpdated(object sender, EventArgs e)
        {
            if (!(sender is GameSpyClient gameSpyClient))
            {
                return;
            }
            // A missing numplayers or maxplayers value shows as "0" in the title, for example
            // "0/20" style texts through the format at index 8.
            string numPlayersString = gameSpyClient.Data["numplayers"] ?? "0";
            string maxPlayersString = gameSpyClient.Data["maxplayers"] ?? "0";
            GroupBox playerListOuterBox = _playerListOuterBoxLazy.Value;
            playerListOuterBox.Title = string.Format(_localizedStrings[8], numPlayersString, maxPlayersString);
            if (!(playerListOuterBox.FirstChild is ListBox listBox))
            {
                return;
            }
            var listBoxItems = listBox.Items;
            List<string> players = gameSpyClient.Players;
            int newPlayersCount = players.Count;
            int oldPlayersCount = listBoxItems.Count;
            bool isSameCount = true;
            ArrayPool<int> arrayPool = ArrayPool<int>.Shared;
            // map[i] is the new index of old list item i, or -1 when that player left. The rented
            // array can be longer than needed, so the checks below only look at its first
            // oldPlayersCount entries.
            int[] map = arrayPool.Rent(oldPlayersCount);
            for (int i = 0; i < oldPlayersCount; i++)
            {
                int index = players.IndexOf(listBoxItems[i]);
                map[i] = index;
                if (index < 0)
                {
                    isSameCount = false;
                }
            }
            // When no old player has left, new players are appended only if the count grew.
            // Example: old [A], new [A,B] gives map [0], and B at index 1 is added.
            if (isSameCount)
            {
                if (newPlayersCount > oldPlayersCount)
                {
                    for (int i = 0; i < newPlayersCount; i++)
                    {
                        if (!map.Contains(i, 0, oldPlayersCount))
                        {
                            listBoxItems.Add(players[i]);
                        }
                    }
                }
            }
            else
            {
                // Leavers are removed from the end backward, so the indices of items not yet
                // visited stay valid. Example: old [A,B], new [B,C] gives map [-1,0]. A is
                // removed, B is kept because index 0 is in the map, and C is added, leaving [B,C].
                for (int i = oldPlayersCount - 1; i >= 0; i--)
                {
                    if (map[i] < 0)
                    {
                        listBoxItems.RemoveAt(i);
                    }
                }
                for (int i = 0; i < newPlayersCount; i++)
                {
                    if (!map.Contains(i, 0, oldPlayersCount))
                    {
                        listBoxItems.Add(players[i]);
                    }
                }
            }
            arrayPool.Return(map);
        }
        #endregion
        #region Private Method
        /// <summary>
        /// Clears isRestart first, so any later restart request starts fresh. It then starts the
        /// server with its runtime, or the Java default when none is set (modpack servers use their
        /// own default).
        /// </summary>
        private void RestartServer()
        {
            isRestart = false;
            Server server = Server;
            RuntimeEnvironment env = server.GetRuntimeEnvironment();
            if (env is null)
            {
                if (server is ModpackServer)
                {
                    env = ModpackServer.JavaDefault;
                }
                else
                {
                    env = RuntimeEnvironment.JavaDefault;
                }
            }
            server.RunServer(env);
        }

        /// <summary>
        /// Runs the enabled tasks of the class that matches an event. arg is the processed message
        /// for MessageFilter and null otherwise.
        /// </summary>
        private void ExecuteTasks(BuiltinScheduledTaskType type, object arg)
        {
            ScheduledTask[] tasks = _tasks;
            int tasksLength = tasks.Length;
            if (tasksLength <= 0)
            {
                return;
            }
            bool[] taskEnableFlags = scheduledTaskEnableFlags;
            // A length mismatch means the task snapshot is being swapped. The method yields once
            // and reads both arrays again, and skips the event if they still do not match.
            if (tasksLength != taskEnableFlags.Length)
            {
                Thread.Yield();
                Thread.MemoryBarrier();
                taskEnableFlags = scheduledTaskEnableFlags;
                tasks = _tasks;
                tasksLength = tasks.Length;
                if (tasksLength <= 0 || tasksLength != taskEnableFlags.Length)
                {
                    return;
                }
            }
            // Nothing to do when no task is checked.
            if (!SequenceHelper.Contains(taskEnableFlags, true))
            {
                return;
            }
            Type targetType;
            switch (type)
            {
                case BuiltinScheduledTaskType.ServerStarted:
                    targetType = typeof(ServerStartedScheduledTask);
                    break;
                case BuiltinScheduledTaskType.ServerStopped:
                    targetType = typeof(ServerStoppedScheduledTask);
                    break;
                case BuiltinScheduledTaskType.MessageFilter:
                    targetType = typeof(MessageFilterScheduledTask);
                    break;
                // Timed task types are driven by their runners, never by events, so they return
                // here.
                case BuiltinScheduledTaskType.AfterStarted:
                case BuiltinScheduledTaskType.SystemTime:
                default:
                    return;
            }
            PooledList<int> actableTaskIndexList = new PooledList<int>(tasksLength);
            for (int i = 0; i < tasksLength; i++)
            {
                if (!taskEnableFlags[i])
                {
                    continue;
                }
                ScheduledTask task = tasks[i];
                // The class check is exact, so a subclass of the target task class does not match.
                if (task is null || task.GetType() != targetType)
                {
                    continue;
                }
                actableTaskIndexList.Add(i);
            }
            tasksLength = actableTaskIndexList.Count;
            if (tasksLength <= 0)
            {
                return;
            }
            for (int i = 0; i < tasksLength; i++)
            {
                ScheduledTask task = tasks[actableTaskIndexList[i]];
                if (task is null)
                {
                    continue;
                }
                // Each task gets its own rented runtime object.
                ServerRuntimeObject runtimeObject = RentTaskRuntimeObject();
                // A message filter runs only for a message its DoMessageCheck matches.
                // arg is the processed message for MessageFilter events and null for start and
                // stop events. Only MessageFilter tasks reach the ToString call here, because the
                // target type is chosen by the event.
                if (task is MessageFilterScheduledTask messageFilter && !messageFilter.DoMessageCheck(runtimeObject, arg.ToString()))
                {
                    continue;
                }
                StartTaskExecutor(task, runtimeObject);
            }
        }

        /// <summary>
        /// Queues the task's executor with <paramref name="runtimeObject"/> and hands the object
        /// back once the executor has run. Built-in executors receive the object they act on:
        /// this console for console and server-control executors, and the server process for
        /// console commands. Other executors receive null.
        /// </summary>
        private void StartTaskExecutor(ScheduledTask task, ServerRuntimeObject runtimeObject)
        {
            // The handled object is chosen on the calling thread, before the task is queued.
            object handledObject = task.Executor is IBuiltinTaskExecutor builtinTaskExecutor ? GetCurrentExecutorHandledObject(builtinTaskExecutor.GetBuiltinExecutorType()) : null;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    task.Executor.Run(runtimeObject, handledObject);
                }
                catch (Exception e)
                {
                    // A failing executor is logged without being treated as fatal, and the runtime
                    // object is still returned afterwards.
                    Program.LogUnhandledException(e, false);
                }
                ReturnTaskRuntimeObject(runtimeObject);
            }, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private object GetCurrentExecutorHandledObject(BuiltinTaskExecutorType executorType)
        {
            // Console and server-control executors act on this window. Console-command executors
            // act on the server's process.
            switch (executorType)
            {
                case BuiltinTaskExecutorType.ServerConsole:
                case BuiltinTaskExecutorType.ServerControl:
                    return this;
                case BuiltinTaskExecutorType.ConsoleCommand:
                    return Server.GetProcess();
                default:
                    return null;
            }
        }

        /// <summary>
        /// FormClosing asks BeforeClosing whether to go on. When it may, CloseInternal detaches
        /// everything before the form closes. Otherwise the close is cancelled and the window stays
        /// open.
        /// </summary>
        private void ServerConsole_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (BeforeClosing())
            {
                CloseInternal();
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// A first close while the process lives sets isPreparingToClose, asks for a normal stop,
        /// shows the closing title and cancels. Process_ProcessEnded then calls Close again, and
        /// that call passes because the process is dead. A second close before the process ends
        /// asks Yes or No with No as the default. A local process gets the ".force" text. Any
        /// answer other than No lets the close go on.
        /// </summary>
        private bool BeforeClosing()
        {
            if (_process is null || !_process.IsAlive)
            {
                return true;
            }
            ILocalizationProvider provider = _localizationProvider;
            if (isPreparingToClose)
            {
                string doubleCheckMessageKey = "message.should_close_console";
                if (_process is ILocalProcess)
                {
                    doubleCheckMessageKey += ".force";
                }
                // This dialog is modal, so it blocks this window until the user answers.
                return User32.MessageBox(this.Handle, provider[doubleCheckMessageKey], "LorriVo", MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2) != DialogCommandId.No;
            }
            isPreparingToClose = true;
            Server server = Server;
            server.StopServer(false);
            this.Text = string.Format(provider["server_console.closing"], server.ServerName);
            return false;
        }

        /// <summary>
        /// Detaches this window from the process, server and task list events, stops the timers
        /// and the query client, force-stops the server, and releases this window's reference on
        /// the delayed GC caller. That reference was taken in the constructor.
        /// </summary>
        private void CloseInternal()
        {
            this.FormClosing -= ServerConsole_FormClosing;
            _process.ProcessStarted -= Process_ProcessStarted;
            _process.ProcessEnded -= Process_ProcessEnded;
            // Removing a handler that was never attached has no effect, so both message events can
            // be detached whichever one was used.
            _process.MessageReceived -= Process_MessageReceived;
            if (_process is LocalWin32ProcessWrapper localWin32Process)
            {
                localWin32Process.MessageReceived2 -= Process_MessageReceived2;
            }
            Server.BeforeRunServer -= Server_BeforeRunServer;
            Server.ServerNameChanged -= Server_ServerNameChanged;
            ScheduledTaskHelper.TaskSnapshotRefreshed -= ScheduledTaskHelper_TaskSnapshotRefreshed;
            serverInformationUpdater.Dispose();
            processInformationUpdater.Dispose();
            gameSpyClient?.Dispose();
            Server.StopServer(true);
            _gcCaller.RemoveRef();
        }

        /// <summary>
        /// The two title-bar buttons are handled before the base class sees the mouse-up.
        /// Shift-clicking stop while running forces the stop. isStopPressed is set on any click of
        /// the stop button, including one that starts the server.
        /// </summary>
        protected override void OnMouseUpForElements(in MouseInteractEventArgs args)
        {
            PointF location = args.Location;
            if (restartButtonRect.Contains(location))
            {
                RestartButton_Click(args);
            }
            else if (stopButtonRect.Contains(location))
            {
                isStopPressed = true;
                if (isServerRunning && ModifierKeys.HasFlag(Keys.Shift))
                {
                    ForceCloseButton_Click(args);
                }
                else
                {
                    StopButton_Click(args);
                }
            }
            base.OnMouseUpForElements(in args);
        }

        /// <summary>
        /// Tracks hover over the two buttons, sets their changed bits for RenderTitle, and sets a
        /// tooltip on entering one. The stop tooltip reads start or stop from isServerRunning. It
        /// returns true while the pointer is over either button, or when the base asks for that.
        /// </summary>
        protected override bool MousePositionChangedForMenuBar(in PointF point, bool requireUpdate)
        {
            string currentTooltip = null;
            bool isTooltipChanged = false;
            BitVector64 buttonStatus = MenuBarButtonStatus;
            bool isHit = restartButtonRect.Contains(point);
            bool overButton = isHit;
            if (buttonStatus[RestartButtonMenuIndex] != isHit)
            {
                MenuBarButtonStatus[RestartButtonMenuIndex] = isHit;
                MenuBarButtonChangedStatus[RestartButtonMenuIndex] = true;
                requireUpdate = true;
                isTooltipChanged = true;
                if (isHit)
                {
                    currentTooltip = _localizationProvider["server_console.restart_button.tooltip"];
                }
            }
            isHit = stopButtonRect.Contains(point);
            overButton |= isHit;
            if (buttonStatus[StopButtonMenuIndex] != isHit)
            {
                MenuBarButtonStatus[StopButtonMenuIndex] = isHit;
                MenuBarButtonChangedStatus[StopButtonMenuIndex] = true;
                requireUpdate = true;
                isTooltipChanged = true;
                if (isHit)
                {
                    currentTooltip = _localizationProvider[isServerRunning ? "server_console.stop_button.tooltip" : "server_console.start_button.tooltip"];
                }
            }
            // Leaving a button sets the tooltip to null, which clears it.
            if (isTooltipChanged)
            {
                ToolTip.SetToolTip(currentTooltip);
            }
            return base.MousePositionChangedForMenuBar(in point, requireUpdate) | overButton;
        }

        /// <summary>
        /// Button areas inside the caption are reported as client area, so Windows sends the clicks
        /// to the window instead of starting a title-bar drag. Every other case clears the tooltip.
        /// </summary>
        protected override HitTestValue CustomHitTest(in PointF point)
        {
            HitTestValue result = base.CustomHitTest(in point);
            if (result == HitTestValue.Caption && (restartButtonRect.Contains(point) || stopButtonRect.Contains(point)))
            {
                return HitTestValue.Client;
            }
            this.ToolTip.SetToolTip(null);
            return result;
        }

        /// <summary>
        /// Disposing the runners stops their background threads. Dispose sets the running state to
        /// 0 and wakes any thread that is waiting.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ime?.Dispose();
            (_history as IDisposable)?.Dispose();
            DisposeElements(_pageElements);
            foreach (ITimedTaskRunner runner in _timedTaskRunnerDict.Values)
            {
                runner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Puts the two 36-wide buttons at the right end of the title bar, with the same top and
        /// height as the first menu bar button, restart outermost and stop just to its left.
        /// Example: with a client width of 820 and an offset d, restart starts at x = 783 - d and
        /// stop at x = 747 - d.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RecalculateLayout(in SizeF windowSize, bool callRecalculatePageLayout)
        {
            base.RecalculateLayout(in windowSize, callRecalculatePageLayout);

            var menuBarButtonBounds = MenuBarButtonBounds;
            RectF firstButtonBounds = menuBarButtonBounds.Length > 0 ? menuBarButtonBounds[0] : default;
            float height = firstButtonBounds.Height;
            float top = firstButtonBounds.Top;
            float buttonDrawingOffsetX = this.ClientSize.Width - 1 - _drawingOffsetX;
            buttonDrawingOffsetX -= 36;
            restartButtonRect = RectF.FromXYWH(buttonDrawingOffsetX, top, 36, height);
            buttonDrawingOffsetX -= 36;
            stopButtonRect = RectF.FromXYWH(buttonDrawingOffsetX, top, 36, height);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex)
        {
            return _pageElements[pageIndex];
        }

        /// <summary>
        /// Themes every page's elements, then sizes the status area again, because the font may
        /// have changed.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            foreach (UIElement[] elements in _pageElements)
            {
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }
            ResizeStatusPlaceholder(provider.FontName);
        }

        /// <summary>
        /// Sets the height of the status placeholder from the taller of the two status texts as
        /// measured with the 14-size font. The height is rounded up to a whole number and 12 is
        /// added. For example, heights of 37.2 and 30 give 38 + 12 = 50 below the server box's text
        /// top.
        /// </summary>
        private void ResizeStatusPlaceholder(string fontName)
        {
            if (!(serverStatusBox.Parent is UIElement parentElement))
            {
                return;
            }
            using (DWriteTextFormat textFormat = SharedResources.DWriteFactory.CreateTextFormat(fontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                textFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                textFormat.TextAlignment = DWriteTextAlignment.Center;
                textFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
                textFormat.SetLineSpacing(DWriteLineSpacingMethod.Uniform, 20, 16);
                float textHeight1 = GraphicsUtils.MeasureTextHeight(serverStatusBox.Text, textFormat);
                float textHeight2 = GraphicsUtils.MeasureTextHeight(processStatusBox.Text, textFormat);
                float finalTextHeight = Math.Max(textHeight1, textHeight2);
                parentElement.SetLayoutVariable(LayoutProperty.Bottom, serverStatusBox.TextTopReference + LayoutVariable.Fixed((int)finalTextHeight + (((int)finalTextHeight) < finalTextHeight ? 1 : 0) + 12));
            }
        }

        protected override void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
            // The status bits are read before the base render, and those copies decide what is
            // drawn below.
            BitVector64 adjustedButtonStatus = MenuBarButtonStatus;
            BitVector64 buttonChangedStatus = MenuBarButtonChangedStatus;
            base.RenderTitle(deviceContext, collector, force);
            // A button is redrawn only when its changed bit is set or a full redraw is forced. It
            // is clipped, cleared and painted with the bright brush while hovered, or the dim
            // brush otherwise, and then marked dirty.
            if (buttonChangedStatus[RestartButtonMenuIndex] || force)
            {
                RectF rectangle = restartButtonRect;
                deviceContext.PushAxisAlignedClip(in rectangle, D2D1AntialiasMode.Aliased);
                GraphicsUtils.ClearAndFill(deviceContext, GetBrush(Brush.TitleBackBrush), in _clearDCColor);
                FontIconResources.Instance.RenderRestartIcon(deviceContext, in rectangle, adjustedButtonStatus[RestartButtonMenuIndex] ? GetBrush(Brush.TitleForeBrush) : GetBrush(Brush.TitleForeDeactiveBrush));
                deviceContext.PopAxisAlignedClip();
                collector.MarkAsDirty(GraphicsUtils.AdjustRectangle(in rectangle));
            }
            if (buttonChangedStatus[StopButtonMenuIndex] || force)
            {
                RectF rectangle = stopButtonRect;
                deviceContext.PushAxisAlignedClip(in rectangle, D2D1AntialiasMode.Aliased);
                GraphicsUtils.ClearAndFill(deviceContext, GetBrush(Brush.TitleBackBrush), in _clearDCColor);
                // The stop slot shows a stop icon while the server runs and a play icon while it
                // is stopped, to match what StopButton_Click will do.
                if (isServerRunning)
                {
                    FontIconResources.Instance.RenderStopIcon(deviceContext, in rectangle, adjustedButtonStatus[StopButtonMenuIndex] ? GetBrush(Brush.TitleForeBrush) : GetBrush(Brush.TitleForeDeactiveBrush));
                }
                else
                {
                    FontIconResources.Instance.RenderPlayIcon(deviceContext, in rectangle, adjustedButtonStatus[StopButtonMenuIndex] ? GetBrush(Brush.TitleForeBrush) : GetBrush(Brush.TitleForeDeactiveBrush));
                }
                deviceContext.PopAxisAlignedClip();
                collector.MarkAsDirty(GraphicsUtils.AdjustRectangle(in rectangle));
            }
        }

        /// <summary>
        /// Builds the three pages and opens the message list. It then loads the task list and
        /// checks the tasks named in the server's meta tag, ignoring case. The message list page is
        /// built before the operate page, because the operate page reads logView.ScrollBehavior.
        /// </summary>
        protected override void InitializeElements()
        {
            taskbarManager = new TaskbarManager(this);
            ime = new InputMethod(this);

            Server server = Server;
            if (server is CustomServerBase || server is BedrockDedicated)
            {
                // These servers skip MessageProcessEngine styling. The log view is then built with
                // styled text off, in InitializeMessageListPageElements.
                _disableMessageProcessEngine = true;
            }

            InitializeStatusPageElements();
            InitializeMessageListPageElements();
            InitializeOperatePageElements();

            this.CurrentPage = 2;
            // The first call builds the list with every task unchecked, because the list box is
            // still empty.
            ScheduledTaskHelper_TaskSnapshotRefreshed();
            if (server.Tag is ServerMetaTag metaTag)
            {
                string[] activeTaskNames = metaTag.ActiveScheduledTasks;
                ScheduledTask[] scheduledTasks = _tasks;
                bool[] scheduledTaskEnableFlags = this.scheduledTaskEnableFlags;
                for (int i = 0, length = scheduledTasks.Length; i < length; i++)
                {
                    string taskName = scheduledTasks[i].Name;
                    for (int j = 0, taskLength = activeTaskNames.Length; j < taskLength; j++)
                    {
                        if (string.Equals(taskName, activeTaskNames[j], StringComparison.OrdinalIgnoreCase))
                        {
                            serverTaskListBox.SetChecked(i, true);
                            scheduledTaskEnableFlags[i] = true;
                            break;
                        }
                    }
                }
            }
            // The handlers are attached only after the checks above, so those checks do not reach
            // ServerTaskListBox_SelectedIndicesChanged. The process has not started yet, and
            // Process_ProcessStarted loads the checked tasks.
            ScheduledTaskHelper.TaskSnapshotRefreshed += ScheduledTaskHelper_TaskSnapshotRefreshed;
            serverTaskListBox.SelectedIndicesChanged += ServerTaskListBox_SelectedIndicesChanged;
        }

        private void InitializeStatusPageElements()
        {
            ILocalizationProvider provider = _localizationProvider;
            string[] strings = _localizedStrings;

            // The placeholder spans the page with a 6 margin. Its bottom is set later by
            // ResizeStatusPlaceholder, from the height of the status text.
            Placeholder statusPlaceholder = new Placeholder(this);
            statusPlaceholder.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            statusPlaceholder.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            statusPlaceholder.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            GroupBox serverStatusBox = new GroupBox(this)
            {
                Title = provider["server_console.server_status_box"],
                Text = strings[5]
            };
            serverStatusBox.SetLayoutVariable(LayoutProperty.Left, statusPlaceholder.GetLayoutReference(LayoutProperty.Left));
            serverStatusBox.SetLayoutVariable(LayoutProperty.Top, statusPlaceholder.GetLayoutReference(LayoutProperty.Top));
            serverStatusBox.SetLayoutVariable(LayoutProperty.Bottom, statusPlaceholder.GetLayoutReference(LayoutProperty.Bottom));
            // Each box takes half the width minus 3, and there is a 6 gap between them, so the two
            // boxes fill the placeholder exactly.
            serverStatusBox.SetLayoutVariable(LayoutProperty.Width, statusPlaceholder.GetLayoutReference(LayoutProperty.Width) / 2 - 3);
            this.serverStatusBox = serverStatusBox;

            GroupBox processStatusBox = new GroupBox(this)
            {
                Title = provider["server_console.process_status_box"],
                Text = strings[2]
            };
            processStatusBox.SetLayoutVariable(LayoutProperty.Left, serverStatusBox.GetLayoutReference(LayoutProperty.Right) + 6);
            processStatusBox.SetLayoutVariable(LayoutProperty.Top, statusPlaceholder.GetLayoutReference(LayoutProperty.Top));
            processStatusBox.SetLayoutVariable(LayoutProperty.Right, statusPlaceholder.GetLayoutReference(LayoutProperty.Right));
            processStatusBox.SetLayoutVariable(LayoutProperty.Bottom, statusPlaceholder.GetLayoutReference(LayoutProperty.Bottom));
            this.processStatusBox = processStatusBox;
            statusPlaceholder.AddChildren(serverStatusBox, processStatusBox);

            // Slot 1 stays null until the player list box is shown.
            _pageElements[0] = new UIElement[] { statusPlaceholder, null };
        }

        private void InitializeOperatePageElements()
        {
            ILocalizationProvider provider = _localizationProvider;

            GroupBox consoleSettingGroupBox = new GroupBox(this)
            {
                Title = provider["server_console.console_behavior_box"]
            };
            consoleSettingGroupBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            consoleSettingGroupBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            consoleSettingGroupBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            CheckBox clearMsgWhenRestartCheckBox = new CheckBox(this)
            {
                Checked = clearMessageListWhenRestart,
                Text = provider["server_console.clear_message_list_when_restart"]
            };
            clearMsgWhenRestartCheckBox.SetLayoutVariable(LayoutProperty.Left, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Left));
            clearMsgWhenRestartCheckBox.SetLayoutVariable(LayoutProperty.Top, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Top));
            clearMsgWhenRestartCheckBox.SetLayoutVariable(LayoutProperty.Right, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Right));
            // Each checkbox sits 6 below the one above it, with its height taken from its text
            // through WithAutoHeight.
            CheckBox clearMsgWhenRestartCheckBoxRef = clearMsgWhenRestartCheckBox.WithAutoHeight();

            CheckBox autoResetWhenCloseFromServerCheckBox = new CheckBox(this)
            {
                Checked = autoRestartWhenShutdownFromServer,
                Text = provider["server_console.auto_restart_when_shutdown_from_server"]
            };
            autoResetWhenCloseFromServerCheckBox.SetLayoutVariable(LayoutProperty.Left, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Left));
            autoResetWhenCloseFromServerCheckBox.SetLayoutVariable(LayoutProperty.Top, clearMsgWhenRestartCheckBoxRef.GetLayoutReference(LayoutProperty.Bottom) + 6);
            autoResetWhenCloseFromServerCheckBox.SetLayoutVariable(LayoutProperty.Right, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Right));
            CheckBox autoRestartWhenShutdownFromServerCheckBoxRef = autoResetWhenCloseFromServerCheckBox.WithAutoHeight();

            CheckBox showPlayerListCheckbox = new CheckBox(this)
            {
                Checked = showPlayerList,
                Text = provider["main_window.server_console_enable_player_list"]
            };
            showPlayerListCheckbox.SetLayoutVariable(LayoutProperty.Left, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Left));
            showPlayerListCheckbox.SetLayoutVariable(LayoutProperty.Top, autoRestartWhenShutdownFromServerCheckBoxRef.GetLayoutReference(LayoutProperty.Bottom) + 6);
            showPlayerListCheckbox.SetLayoutVariable(LayoutProperty.Right, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Right));
            CheckBox showPlayerListCheckboxRef = showPlayerListCheckbox.WithAutoHeight();

            Label scrollBehaviorTipLabel = new Label(this)
            {
                Text = provider["server_console.scroll_behavior.label"]
            };
            scrollBehaviorTipLabel.SetLayoutVariable(LayoutProperty.Left, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Left));
            scrollBehaviorTipLabel.SetLayoutVariable(LayoutProperty.Top, showPlayerListCheckboxRef.GetLayoutReference(LayoutProperty.Bottom) + 6);
            Label scrollBehaviorTipLabelRef = scrollBehaviorTipLabel.WithAutoWidth();
            ComboBox scrollBehaviourComboBox = new ComboBox(this)
            {
                FontSize = 13
            };
            scrollBehaviourComboBox.SetLayoutVariable(LayoutProperty.Left, scrollBehaviorTipLabelRef.GetLayoutReference(LayoutProperty.Right) + 6);
            scrollBehaviourComboBox.SetLayoutVariable(LayoutProperty.Top, showPlayerListCheckboxRef.GetLayoutReference(LayoutProperty.Bottom) + 6);
            scrollBehaviourComboBox.SetLayoutVariable(LayoutProperty.Right, consoleSettingGroupBox.GetContentLayoutReference(LayoutProperty.Right));
            ComboBox scrollBehaviourComboBoxRef = scrollBehaviourComboBox.WithAutoHeight();
            // The label takes the combo box's height, so the two line up in one row. The group box
            // ends 12 below that row.
            scrollBehaviorTipLabelRef.SetLayoutVariable(LayoutProperty.Height, scrollBehaviourComboBoxRef.GetLayoutReference(LayoutProperty.Height));

            consoleSettingGroupBox.SetLayoutVariable(LayoutProperty.Bottom, scrollBehaviourComboBoxRef.GetLayoutReference(LayoutProperty.Bottom) + 12);

            consoleSettingGroupBox.AddChildren(clearMsgWhenRestartCheckBoxRef, autoRestartWhenShutdownFromServerCheckBoxRef, showPlayerListCheckboxRef, scrollBehaviorTipLabelRef, scrollBehaviourComboBoxRef);

            GroupBox serverTaskOuterBox = new GroupBox(this)
            {
                Title = provider["server_console.task_selection_box"]
            };
            serverTaskOuterBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            serverTaskOuterBox.SetLayoutVariable(LayoutProperty.Top, consoleSettingGroupBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            serverTaskOuterBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            // The task box ends at two thirds of the page height.
            serverTaskOuterBox.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Top) + LayoutVariable.PageReference(LayoutProperty.Height) * 2 / 3);
            // Mode Some allows several tasks to be checked at once. The checked indices feed
            // ServerTaskListBox_SelectedIndicesChanged.
            ListBox serverTaskListBox = new ListBox(this)
            {
                Mode = ListBoxMode.Some
            };
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Left, serverTaskOuterBox.GetContentLayoutReference(LayoutProperty.Left));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Top, serverTaskOuterBox.GetContentLayoutReference(LayoutProperty.Top));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Right, serverTaskOuterBox.GetContentLayoutReference(LayoutProperty.Right));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Bottom, serverTaskOuterBox.GetContentLayoutReference(LayoutProperty.Bottom));
            this.serverTaskListBox = serverTaskListBox;
            serverTaskOuterBox.AddChild(serverTaskListBox);

            string[] scrollTypeStrings = new string[] { "keep_item", "keep_scrollbar" };
            for (int i = 0, length = scrollTypeStrings.Length; i < length; i++)
            {
                scrollTypeStrings[i] = provider["server_console.scroll_behavior." + scrollTypeStrings[i]];
            }
            scrollBehaviourComboBoxRef.Items.AddRange(scrollTypeStrings);
            // The combo box index maps one-to-one to LogView.ScrollBehaviors, so the item order
            // above must follow that enum.
            scrollBehaviourComboBoxRef.SelectedIndex = (int)logView.ScrollBehavior;
            scrollBehaviourComboBoxRef.ItemClicked += (sender, args) =>
            {
                if (sender is ComboBox comboBox)
                {
                    logView.ScrollBehavior = (LogView.ScrollBehaviors)comboBox.SelectedIndex;
                }
            };
            scrollBehaviourComboBoxRef.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;

            clearMsgWhenRestartCheckBox.CheckedChanged += (sender, args) =>
            {
                if (!(sender is CheckBox checkBox))
                {
                    return;
                }
                clearMessageListWhenRestart = checkBox.Checked;
            };

            autoResetWhenCloseFromServerCheckBox.CheckedChanged += (sender, args) =>
            {
                if (!(sender is CheckBox checkBox))
                {
                    return;
                }
                autoRestartWhenShutdownFromServer = checkBox.Checked;
            };

            // Turning the player list on builds or reuses the box, themes it and puts it in page
            // 0. Turning it off puts null there. The query settings change only at the next start,
            // in Server_BeforeRunServer.
            showPlayerListCheckbox.CheckedChanged += (sender, args) =>
            {
                if (!(sender is CheckBox checkBox))
                {
                    return;
                }
                bool playerList = checkBox.Checked;
                showPlayerList = playerList;
                GroupBox playerListOuterBox = playerList ? _playerListOuterBoxLazy.Value : null;
                if (playerList && playerListOuterBox is not null)
                {
                    playerListOuterBox.ApplyTheme(this.GetThemeResourceProvider());
                }
                _pageElements[0][1] = playerListOuterBox;
                TriggerResize(0);
            };

            _pageElements[1] = new UIElement[] { consoleSettingGroupBox, serverTaskOuterBox };
        }

        private void InitializeMessageListPageElements()
        {
            ILocalizationProvider provider = _localizationProvider;

            TextBox commandBox = new TextBox(this, ime)
            {
                FontSize = 13,
                Watermark = provider["server_console.command_box.watermark"],
                Alignment = TextAlignment.MiddleLeft
            };
            commandBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            commandBox.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6);
            commandBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            TextBox commandBoxRef = commandBox.WithAutoHeight();

            // The log view keeps at most the configured number of lines, and shows styled text
            // only while the message engine is enabled.
            logView = new LogView(this, StaticResources.serverConsoleMaxHistoryCount, !_disableMessageProcessEngine);
            logView.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            logView.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            logView.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            // The log view fills the page above the command box, which is pinned 6 above the page
            // bottom.
            logView.SetLayoutVariable(LayoutProperty.Bottom, commandBoxRef.GetLayoutReference(LayoutProperty.Top) - 6);
            logView.ScrollBehavior = StaticResources.serverConsoleScrollingBehavior;

            commandBoxRef.KeyDown += CommandBox_KeyDown;
            commandBoxRef.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            logView.RequestContextMenu += LogViewUtils.LogView_RequestContextMenu;

            _pageElements[2] = new UIElement[] { commandBoxRef, logView };
        }

        /// <summary>
        /// Builds the player list box below the server status box, with the same right edge,
        /// reaching to the page bottom. Its inner ListBox uses Mode None and is the FirstChild that
        /// GameSpyClient_DataUpdated updates.
        /// </summary>
        private GroupBox CreatePlayerListOuterBox()
        {
            ILocalizationProvider provider = _localizationProvider;
            GroupBox outerBox = new GroupBox(this)
            {
                Title = string.Format(provider["server_console.player_list_box"], "0", "0")
            };
            outerBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            outerBox.SetLayoutVariable(LayoutProperty.Top, serverStatusBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            outerBox.SetLayoutVariable(LayoutProperty.Right, serverStatusBox.GetLayoutReference(LayoutProperty.Right));
            outerBox.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6);
            ListBox playerList = new ListBox(this)
            {
                Mode = ListBoxMode.None
            };
            playerList.SetLayoutVariable(LayoutProperty.Left, outerBox.GetContentLayoutReference(LayoutProperty.Left));
            playerList.SetLayoutVariable(LayoutProperty.Top, outerBox.GetContentLayoutReference(LayoutProperty.Top));
            playerList.SetLayoutVariable(LayoutProperty.Right, outerBox.GetContentLayoutReference(LayoutProperty.Right));
            playerList.SetLayoutVariable(LayoutProperty.Bottom, outerBox.GetContentLayoutReference(LayoutProperty.Bottom));
            outerBox.AddChild(playerList);
            return outerBox;
        }
        #endregion
        #region Task Runner
        /// <summary>
        /// Registers a runner under its task type. Dictionary.Add throws on a duplicate key, so
        /// each type can have only one runner.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InitTimedTaskRunner<T>(AbstractTimedTaskRunner<T> runner)
            where T : ScheduledTask<T>
        {
            _timedTaskRunnerDict.Add(typeof(T), runner);
        }

        /// <summary>
        /// Runs under the runner's lock about once a second. A task first fires once DelayTime has
        /// passed since the process started, and after that every PeriodTime. Elapsed times are
        /// whole units rounded down. Example: a delay of 5 minutes fires when 5:00 has passed, not
        /// at 4:59. A period of 10 minutes then fires when at least 10 whole minutes have passed
        /// since the last firing.
        /// </summary>
        private void AfterStartedScheduledTaskRunner_LoopWork(IProcess process, Dictionary<AfterStartedScheduledTask, TimedTaskRunner<AfterStartedScheduledTask>.RunnerData> taskDict)
        {
            int taskCount = taskDict.Count;
            if (taskCount <= 0)
            {
                return;
            }
            DateTime now = DateTime.Now;
            // Each whole unit is truncated from the one below it, so 3599 seconds count as 59
            // minutes and 0 hours.
            long elapsedSeconds = (now - process.StartTime).Ticks / TimeSpan.TicksPerSecond;
            long elapsedMinutes = elapsedSeconds / 60;
            long elapsedHours = elapsedMinutes / 60;
            long elapsedDays = elapsedHours / 24;
            var arrayPool = ArrayPool<AfterStartedScheduledTask>.Shared;
            FixedArrayList<AfterStartedScheduledTask> removingTasks = null;
            foreach (var pair in taskDict)
            {
                AfterStartedScheduledTask task = pair.Key;
                TimedTaskRunner<AfterStartedScheduledTask>.RunnerData data = pair.Value;
                DateTime lastTriggerTime = data.lastTriggerTime;
                int period = task.PeriodTime;
                // A default lastTriggerTime means the task has not fired yet, so the delay is
                // checked instead of the period.
                if (lastTriggerTime == default)
                {
                    switch (task.DelayTimeUnit)
                    {
                        case ScheduledTaskTimeUnit.Second:
                            if (elapsedSeconds < task.DelayTime)
                            {
                                continue;
                            }
                            goto TriggerCurrentTask;
                        case ScheduledTaskTimeUnit.Minute:
                            if (elapsedMinutes < task.DelayTime)
                            {
                                continue;
                            }
                            goto TriggerCurrentTask;
                        case ScheduledTaskTimeUnit.Hour:
                            if (elapsedHours < task.DelayTime)
                            {
                                continue;
                            }
                            goto TriggerCurrentTask;
                        case ScheduledTaskTimeUnit.Day:
                            if (elapsedDays < task.DelayTime)
                            {
                                continue;
                            }
                            goto TriggerCurrentTask;
                        // A task with an unknown unit is queued for removal without firing.
                        default:
                            if (removingTasks is null)
                            {
                                if (arrayPool is null)
                                {
                                    arrayPool = ArrayPool<AfterStartedScheduledTask>.Shared;
                                }
                                removingTasks ??= new FixedArrayList<AfterStartedScheduledTask>(arrayPool.Rent(taskCount), 0);
                            }
                            removingTasks.Add(task);
                            continue;
                    }
                }
                long triggerTimeticks = (now - lastTriggerTime).Ticks;
                switch (task.PeriodTimeUnit)
                {
                    case ScheduledTaskTimeUnit.Second:
                        if (triggerTimeticks / TimeSpan.TicksPerSecond < period)
                        {
                            continue;
                        }
                        break;
                    case ScheduledTaskTimeUnit.Minute:
                        if (triggerTimeticks / TimeSpan.TicksPerMinute < period)
                        {
                            continue;
                        }
                        break;
                    case ScheduledTaskTimeUnit.Hour:
                        if (triggerTimeticks / TimeSpan.TicksPerHour < period)
                        {
                            continue;
                        }
                        break;
                    case ScheduledTaskTimeUnit.Day:
                        if (triggerTimeticks / TimeSpan.TicksPerDay < period)
                        {
                            continue;
                        }
                        break;
                    default:
                        if (removingTasks is null)
                        {
                            if (arrayPool is null)
                            {
                                arrayPool = ArrayPool<AfterStartedScheduledTask>.Shared;
                            }
                            removingTasks ??= new FixedArrayList<AfterStartedScheduledTask>(arrayPool.Rent(taskCount), 0);
                        }
                        removingTasks.Add(task);
                        continue;
                }
                TriggerCurrentTask:
                if (period <= 0)
                {
                    if (removingTasks is null)
                    {
                        if (arrayPool is null)
                        {
                            arrayPool = ArrayPool<AfterStartedScheduledTask>.Shared;
                        }
                        removingTasks ??= new FixedArrayList<AfterStartedScheduledTask>(arrayPool.Rent(taskCount), 0);
                    }
                    removingTasks.Add(task);
                }
                else
                {
                    data.lastTriggerTime = now;
                }
                // The runtime object is rented once per firing and returned once the task has
                // run. ReturnTaskRuntimeObject keeps it for reuse only while
                // IsModified is false, so an executor that changes it causes a fresh clone on the
                // next rent.
                ServerRuntimeObject runtimeObject = RentTaskRuntimeObject();
                StartTaskExecutor(task, runtimeObject);
            }
            // Removal waits until after the foreach, because a Dictionary cannot change while it
            // is being enumerated.
            if (removingTasks is null)
            {
                return;
            }
            AfterStartedScheduledTask[] array = removingTasks.ToArray();
            taskCount = removingTasks.Count;
            if (taskCount <= 0)
            {
                arrayPool?.Return(removingTasks.AsArray());
                return;
            }
            for (int i = 0; i < taskCount; i++)
            {
                AfterStartedScheduledTask task = array[i];
                // Entries are cleared while they are read, and the array is returned with clearing
                // on, so the pool keeps no task references.
                array[i] = null;
                if (task is null)
                {
                    continue;
                }
                taskDict.Remove(task);
            }
            arrayPool?.Return(removingTasks.AsArray(), true);
        }

        /// <summary>
        /// Fires each system-time task whose set fields all match the clock, once per schedule
        /// window: its finest set field becomes the window (see
        /// SystemTimeScheduledTaskRunner_CanTriggerAgain). The trigger time is kept in the task
        /// data storage, so a restart inside the same window does not fire the task again.
        /// </summary>
        private unsafe void SystemTimeScheduledTaskRunner_LoopWork(IProcess process, Dictionary<SystemTimeScheduledTask, SystemTimedTaskRunner<SystemTimeScheduledTask>.RunnerData> taskDict, ScheduledTaskDataStorage storage)
        {
            if (taskDict.Count <= 0)
            {
                return;
            }
            DateTime now = DateTime.Now;
            // Holds the clock's fields, filled only when first needed. Index 0 to 6 are year,
            // month, day, day of week, hour, minute and second, as in GetDateTimeField, and -1
            // means not yet read. It is shared by every task in this pass.
            int* nowDateTimeFields = stackalloc int[7];
            for (int i = 0; i < 7; i++)
            {
                nowDateTimeFields[i] = -1;
            }
            foreach (var pair in taskDict)
            {
                SystemTimeScheduledTask task = pair.Key;
                SystemTimedTaskRunner<SystemTimeScheduledTask>.RunnerData data = pair.Value;
                int finestField = -1;
                bool matches = true;
                // A field below 0 in the task is a wildcard. Every field that is set must equal
                // the clock. The last field that is set, the finest one, becomes the task's
                // window. Example: hour 3 and minute 0 give finest field 5, so the task matches
                // through the whole minute 03:00.
                for (int field = 0; field < 7 && matches; field++)
                {
                    int wanted = task.GetField((SystemTimeScheduledTask.DateTimeField)field);
                    if (wanted < 0)
                    {
                        continue;
                    }
                    finestField = field;
                    if (nowDateTimeFields[field] < 0)
                    {
                        nowDateTimeFields[field] = GetDateTimeField(now, field);
                    }
                    matches = nowDateTimeFields[field] == wanted;
                }
                // A task with every field a wildcard is invalid and never fires.
                if (!matches || finestField < 0)
                {
                    continue;
                }
                data.firstValidDateTimeField = finestField;
                // A task that has fired before fires again only in a new window. Example: after
                // firing at 03:00:00, a pass at 03:00:01 still matches but finds the same minute,
                // hour, day and year, so it is skipped. The next day's 03:00 differs in day, so it
                // fires.
                if (data.lastTriggerTime != default && !SystemTimeScheduledTaskRunner_CanTriggerAgain(now, nowDateTimeFields, data))
                {
                    continue;
                }
                data.lastTriggerTime = now;
                JsonObject jsonData = storage[task] ?? new JsonObject();
                // The trigger time is saved right away, so a restart within the same window does
                // not fire the task again.
                jsonData["last_trigger_time"] = JsonValue.Create(now.Ticks);
                storage[task] = jsonData;
                storage.Save(false);
                ServerRuntimeObject runtimeObject = RentTaskRuntimeObject();
                StartTaskExecutor(task, runtimeObject);
            }
        }

        /// <summary>
        /// Returns true when the finest set field, or any coarser one down to the year, differs
        /// between now and the last trigger. Fields are compared from the finest toward index 0. A
        /// field index outside 0 to 6 returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe bool SystemTimeScheduledTaskRunner_CanTriggerAgain(DateTime now, int* nowDateTimeFields, SystemTimedTaskRunner<SystemTimeScheduledTask>.RunnerData data)
        {
            int firstField = data.firstValidDateTimeField;
            if (firstField < 0 || firstField >= 7)
            {
                return false;
            }
            int currentSameField = nowDateTimeFields[firstField];
            if (currentSameField < 0)
            {
                currentSameField = GetDateTimeField(now, firstField);
                if (currentSameField < 0)
                {
                    return false;
                }
                nowDateTimeFields[firstField] = currentSameField;
            }
            DateTime lastTime = data.lastTriggerTime;
            if (currentSameField != GetDateTimeField(lastTime, firstField))
            {
                return true;
            }
            // Coarser fields matter as well. For example, minute 0 at 03:00 one day and 04:00 the
            // next day are both minute 0, but they differ in day.
            for (int i = firstField - 1; i >= 0; i--)
            {
                currentSameField = nowDateTimeFields[i];
                if (currentSameField < 0)
                {
                    currentSameField = GetDateTimeField(now, i);
                    if (currentSameField < 0)
                    {
                        continue;
                    }
                    nowDateTimeFields[i] = currentSameField;
                }
                if (currentSameField != GetDateTimeField(lastTime, i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps field indices 0 to 6 to year, month, day, day of week (0 for Sunday), hour, minute
        /// and second. Any other index returns -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetDateTimeField(DateTime now, int field)
        {
            switch (field)
            {
                case 0:
                    return now.Year;
                case 1:
                    return now.Month;
                case 2:
                    return now.Day;
                case 3:
                    return (int)now.DayOfWeek;
                case 4:
                    return now.Hour;
                case 5:
                    return now.Minute;
                case 6:
                    return now.Second;
                default:
                    return -1;
            }
        }

        #region Task Runner Interface
        /// <summary>
        /// The common surface that the console uses to load, unload, wake and stop a runner without
        /// knowing its task type.
        /// </summary>
        private interface ITimedTaskRunner : IDisposable
        {
            void Activate();
            void AddTask(ScheduledTask task);
            void RemoveTask(ScheduledTask task);
            void ClearTask();
        }
        #endregion
        #region Task Runner Abstract Class
        private abstract class AbstractTimedTaskRunner<T> : ITimedTaskRunner
            where T : ScheduledTask<T>
        {
            /// <summary>
            /// Numbers the runner threads for their names. It is shared by all runners of one task
            /// type, because static fields are per generic instantiation.
            /// </summary>
            private static long flowNumber = 0;
            /// <summary>
            /// 1 while running and 0 after Dispose. It is read and written atomically by the loop
            /// thread and the disposing thread.
            /// </summary>
            private long _runningState = 1;

            protected readonly IProcess _process;
            protected readonly AutoResetEvent _trigger = new AutoResetEvent(false);
            protected readonly LazyTiny<Thread> _threadLazy;

            public AbstractTimedTaskRunner(Server server)
            {
                _process = server.GetProcess();
                // The thread is made and started the first time Value is read, which happens in
                // Activate. ExecutionAndPublication makes sure only one thread is ever started.
                _threadLazy = new LazyTiny<Thread>(() =>
                {
                    Thread thread = new Thread(DoLoop)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.Highest
                    };
                    thread.Start();
                    return thread;
                }, LazyThreadSafetyMode.ExecutionAndPublication);
            }

            public void Activate()
            {
                // A runner whose thread has stopped, after Dispose, is not woken again.
                if (((int)_threadLazy.Value.ThreadState & (int)ThreadState.Stopped) > 0)
                {
                    return;
                }
                _trigger.Set();
            }

            public void AddTask(ScheduledTask task)
            {
                // Tasks of another type are ignored, so a task handed to the wrong runner does
                // nothing.
                if (!(task is T t))
                {
                    return;
                }
                AddTaskInternal(t);
            }

            public void RemoveTask(ScheduledTask task)
            {
                if (!(task is T t))
                {
                    return;
                }
                RemoveTaskInternal(t);
            }

            protected abstract void AddTaskInternal(T task);

            protected abstract void RemoveTaskInternal(T task);

            public abstract void ClearTask();

            private void DoLoop()
            {
                ThreadHelper.SetCurrentThreadName($"{typeof(T).Name} Runner Thread #{Interlocked.Increment(ref flowNumber):D}");
                // The thread sleeps until its first Activate, then loops until Dispose sets the
                // running state to 0.
                _trigger.WaitOne();
                while (Interlocked.Read(ref _runningState) != 0)
                {
                    DoLoopInternal();
                }
            }

            protected abstract void DoLoopInternal();

            public void Dispose()
            {
                Interlocked.Exchange(ref _runningState, 0);
                // Setting the trigger wakes a thread waiting in WaitOne. It then sees the running
                // state at 0 and leaves the loop.
                _trigger.Set();
            }
        }
        #endregion
        #region TimedTaskRunner<T>
        /// <summary>
        /// Loop bodies for the two runner kinds. They are called with the task dictionary locked,
        /// and may add or remove entries only after enumerating it.
        /// </summary>
        private delegate void TimedTaskRunnerLoopDelegate<T>(IProcess process, Dictionary<T, TimedTaskRunner<T>.RunnerData> taskDict) where T : ScheduledTask<T>;
        private delegate void SystemTimedTaskRunnerLoopDelegate<T>(IProcess process, Dictionary<T, SystemTimedTaskRunner<T>.RunnerData> taskDict, ScheduledTaskDataStorage storage) where T : ScheduledTask<T>;
        private sealed class TimedTaskRunner<T> : AbstractTimedTaskRunner<T>
            where T : ScheduledTask<T>
        {
            /// <summary>
            /// Per-task timing state. A default lastTriggerTime means the task has not fired since
            /// it was added.
            /// </summary>
            public sealed class RunnerData
            {
                public DateTime lastTriggerTime = new DateTime();
            }

            private readonly TimedTaskRunnerLoopDelegate<T> _loopWork;
            private readonly Stopwatch _stopwatch;
            private readonly Dictionary<T, RunnerData> _taskDict = new Dictionary<T, RunnerData>();

            public TimedTaskRunner(Server server, TimedTaskRunnerLoopDelegate<T> loopWork)
                : base(server)
            {
                _loopWork = loopWork;
                _stopwatch = new Stopwatch();
            }

            protected override void AddTaskInternal(T task)
            {
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                // Adding a task again replaces its data, so its delay counts again from process
                // start.
                taskDict[task] = new RunnerData();
                Monitor.Exit(taskDict);
            }

            protected override void RemoveTaskInternal(T task)
            {
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                taskDict.Remove(task);
                Monitor.Exit(taskDict);
            }

            public override void ClearTask()
            {
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                taskDict.Clear();
                Monitor.Exit(taskDict);
            }

            /// <summary>
            /// A single pass of the runner thread. A dead process or an empty task set parks the
            /// thread on the trigger until Activate. If the lock is not taken within 1000 ms, the
            /// pass is skipped and retried. Otherwise the loop work runs under the lock, and the
            /// thread sleeps for the rest of a 1-second step. Example: a pass taking 250 ms sleeps
            /// 750 ms, a 0 ms pass sleeps 1000 ms, and a pass of 1000 ms or more only yields.
            /// </summary>
            protected override void DoLoopInternal()
            {
                IProcess process = _process;
                AutoResetEvent trigger = _trigger;
                Dictionary<T, RunnerData> taskDict = _taskDict;
                TimedTaskRunnerLoopDelegate<T> loopWork = _loopWork;
                Stopwatch stopwatch = _stopwatch;
                if (!process.IsAlive)
                {
                    trigger.WaitOne();
                    return;
                }
                stopwatch.Restart();
                if (!Monitor.TryEnter(taskDict, 1000))
                {
                    return;
                }
                bool isTaskEmpty;
                if (taskDict.Count <= 0)
                {
                    // The reset and the emptiness check happen under the lock. An Activate that
                    // follows a later AddTask then stays pending, and the WaitOne below returns.
                    trigger.Reset();
                    isTaskEmpty = true;
                }
                else
                {
                    isTaskEmpty = false;
                }
                if (isTaskEmpty)
                {
                    Monitor.Exit(taskDict);
                    trigger.WaitOne();
                    return;
                }
                loopWork(process, taskDict);
                Monitor.Exit(taskDict);

                stopwatch.Stop();
                long elapsedMs = stopwatch.ElapsedMilliseconds;
                if (elapsedMs <= 0)
                {
                    Thread.Sleep(1000);
                }
                else if (elapsedMs < 1000)
                {
                    Thread.Sleep((int)(1000 - elapsedMs));
                }
                else
                {
                    Thread.Yield();
                }
            }
        }
        #endregion
        #region SystemTimedTaskRunner<T>
        private sealed class SystemTimedTaskRunner<T> : AbstractTimedTaskRunner<T>
            where T : ScheduledTask<T>
        {
            /// <summary>
            /// firstValidDateTimeField is the finest set field found by the loop, and -1 until the
            /// task first matches. lastTriggerTime is loaded from and written back to storage.
            /// </summary>
            public sealed class RunnerData
            {
                public int firstValidDateTimeField = -1;
                public DateTime lastTriggerTime = new DateTime();
            }

            private readonly SystemTimedTaskRunnerLoopDelegate<T> _loopWork;
            private readonly Stopwatch _stopwatch;
            private readonly ScheduledTaskDataStorage _storage;
            private readonly Dictionary<T, RunnerData> _taskDict = new Dictionary<T, RunnerData>();

            public SystemTimedTaskRunner(Server server, ScheduledTaskDataStorage storage, SystemTimedTaskRunnerLoopDelegate<T> loopWork)
                : base(server)
            {
                _storage = storage;
                _loopWork = loopWork;
                _stopwatch = new Stopwatch();
            }

            /// <summary>
            /// A task that is already present keeps its data. A new one takes last_trigger_time
            /// from storage if it is there. A value that cannot be read is ignored, which leaves
            /// the task as never fired.
            /// </summary>
            protected override void AddTaskInternal(T task)
            {
                ScheduledTaskDataStorage storage = _storage;
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                if (!taskDict.ContainsKey(task))
                {
                    RunnerData data = new RunnerData()
                    {
                        firstValidDateTimeField = -1
                    };
                    JsonObject jsonData = storage[task];
                    if (jsonData is not null)
                    {
                        if (jsonData["last_trigger_time"] is JsonValue node)
                        {
                            try
                            {
                                data.lastTriggerTime = new DateTime((long)node);
                            }
                            catch (Exception) { }
                        }
                    }
                    taskDict.Add(task, data);
                }
                storage.Save(false);
                Monitor.Exit(taskDict);
            }

            /// <summary>
            /// The task's last trigger time is written back before it leaves, so adding it again
            /// later keeps its window.
            /// </summary>
            protected override void RemoveTaskInternal(T task)
            {
                ScheduledTaskDataStorage storage = _storage;
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                if (taskDict.TryGetValue(task, out RunnerData data))
                {
                    taskDict.Remove(task);
                    JsonObject jsonData = storage[task];
                    if (jsonData is null)
                    {
                        jsonData = new JsonObject();
                    }
                    jsonData["last_trigger_time"] = JsonValue.Create(data.lastTriggerTime.Ticks);
                    storage[task] = jsonData;
                }
                storage.Save(false);
                Monitor.Exit(taskDict);
            }

            /// <summary>
            /// Writes back every task's last trigger time before clearing, so the next start
            /// resumes the windows. Process_ProcessEnded calls this on every runner.
            /// </summary>
            public override void ClearTask()
            {
                ScheduledTaskDataStorage storage = _storage;
                Dictionary<T, RunnerData> taskDict = _taskDict;
                Monitor.Enter(taskDict);
                foreach (var pair in taskDict)
                {
                    ScheduledTask task = pair.Key;
                    RunnerData data = pair.Value;
                    JsonObject jsonData = storage[task];
                    if (jsonData is null)
                    {
                        jsonData = new JsonObject();
                    }
                    jsonData["last_trigger_time"] = JsonValue.Create(data.lastTriggerTime.Ticks);
                    storage[task] = jsonData;
                }
                taskDict.Clear();
                storage.Save(false);
                Monitor.Exit(taskDict);
            }

            /// <summary>
            /// Follows the same pass and pacing as TimedTaskRunner, and also passes the storage, so
            /// the loop work can write trigger times as tasks fire.
            /// </summary>
            protected override void DoLoopInternal()
            {
                IProcess process = _process;
                AutoResetEvent trigger = _trigger;
                ScheduledTaskDataStorage storage = _storage;
                Dictionary<T, RunnerData> taskDict = _taskDict;
                var loopWork = _loopWork;
                Stopwatch stopwatch = _stopwatch;
                if (!process.IsAlive)
                {
                    trigger.WaitOne();
                    return;
                }
                stopwatch.Restart();
                if (!Monitor.TryEnter(taskDict, 1000))
                {
                    return;
                }
                bool isTaskEmpty;
                if (taskDict.Count <= 0)
                {
                    trigger.Reset();
                    isTaskEmpty = true;
                }
                else
                {
                    isTaskEmpty = false;
                }
                if (isTaskEmpty)
                {
                    Monitor.Exit(taskDict);
                    trigger.WaitOne();
                    return;
                }
                loopWork(process, taskDict, storage);
                Monitor.Exit(taskDict);

                stopwatch.Stop();
                long elapsedMs = stopwatch.ElapsedMilliseconds;
                if (elapsedMs <= 0)
                {
                    Thread.Sleep(1000);
                }
                else if (elapsedMs < 1000)
                {
                    Thread.Sleep((int)(1000 - elapsedMs));
                }
                else
                {
                    Thread.Yield();
                }
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Creates the three level markers as ASCII strings from UTF-8 literals, once for all
        /// windows.
        /// </summary>
        static ServerConsole()
        {
            InfoString = StringBaseExtensions.CreateAsciiString("INFO"u8);
            WarningString = StringBaseExtensions.CreateAsciiString("WARN"u8);
            ErrorString = StringBaseExtensions.CreateAsciiString("ERROR"u8);
        }
    }
}
