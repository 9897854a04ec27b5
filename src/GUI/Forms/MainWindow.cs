/*
 * Implements the application's main tabbed window: a status page, three list pages for servers,
 * modpack servers and scheduled tasks, and a settings page. One window is created through
 * Initialize and read back through Instance. Page switches and window-state changes start and stop
 * a one-second status timer. They also copy values between the settings controls and the two
 * shared Java defaults, `RuntimeEnvironment.JavaDefault` and `ModpackServer.JavaDefault`. The Java
 * buttons pick or reset a runtime, and UpdateJavaInfoAsync probes it and may repoint both defaults
 * to that runtime's own binary. The import button chooses how to import a server from the file
 * type picked in the dialog.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Window;
using LorriVo.Common;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Structures;
using LorriVo.Common.Windows;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.DDNS;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Servers;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

using JavaUtils = LorriVo.Windows.GUI.Utils.JavaUtils;
using MemoryCalculationUtils = LorriVo.Windows.GUI.Utils.MemoryCalculationUtils;
using Rectangle = System.Drawing.Rectangle;
using UIElement = ConcreteUI.Controls.UIElement;
using User32 = LorriVo.Windows.Native.User32;
using Timer = System.Threading.Timer;
using TextBox = ConcreteUI.Controls.TextBox;
using Button = ConcreteUI.Controls.Button;
using CheckBox = ConcreteUI.Controls.CheckBox;
using ListBox = ConcreteUI.Controls.ListBox;
using ComboBox = ConcreteUI.Controls.ComboBox;
using GroupBox = LorriVo.Windows.GUI.Controls.GroupBox;
using FileDialog = LorriVo.Windows.Native.ObjectModels.FileDialog;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// Backing field for the single window; Initialize sets it and nothing here clears it.
        /// </summary>
        private static MainWindow? _instance;

        /// <summary>
        /// Callers must run Initialize first; before that this getter returns null despite its
        /// non-nullable type.
        /// </summary>
        public static MainWindow Instance
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _instance!;
        }

        private const int AboutButtonMenuIndex = 5;

        /// <summary>
        /// The `??=` means a second call returns the first window and ignores its own arguments;
        /// MemberNotNull lets the compiler treat _instance as set after the call.
        /// </summary>
        [MemberNotNull(nameof(_instance))]
        public static MainWindow Initialize(ApplicationContext context, ILocalizationProvider localizationProvider,
            UnwrappableList<Core.Server> initialServerList, UnwrappableList<Core.Server> initialModpackServerList,
            UnwrappableList<Scheduling.Tasks.ScheduledTask> initialScheduledTaskList) => _instance
            ??= new MainWindow(context, localizationProvider, initialServerList, initialModpackServerList, initialScheduledTaskList);

        private readonly ILocalizationProvider _localizationProvider;
        private readonly ApplicationContext context;

        /// <summary>
        /// Lists handed to Initialize; the constructor stores them unchanged.
        /// </summary>
        private readonly UnwrappableList<Core.Server> _initialServerList;
        private readonly UnwrappableList<Core.Server> _initialModpackServerList;
        private readonly UnwrappableList<Scheduling.Tasks.ScheduledTask> _initialScheduledTaskList;
        private NoIPClient? noIPClient;
        private CloudflareClient? cloudflareClient;
        private Dictionary<string, (string?, string)>? cloudflareHostDict;

        private readonly Dictionary<InstallTask, int> installProgressDict = new Dictionary<InstallTask, int>();
        /// <summary>
        /// Used with memMaxBox, memMinBox and `RuntimeEnvironment.JavaDefault` in every
        /// ReadMemInfo/SaveMemInfo call here; javaPreArgList2 is used with the second pair of boxes
        /// and `ModpackServer.JavaDefault`.
        /// </summary>
        private readonly UnwrappableList<string> javaPreArgList = new UnwrappableList<string>(4);
        private readonly UnwrappableList<string> javaPreArgList2 = new UnwrappableList<string>(4);
        private readonly ConcurrentDictionary<Core.Server, ServerConsole> consoleDict = new ConcurrentDictionary<Core.Server, ServerConsole>();
        private readonly ConcurrentDictionary<Core.Server, SettingWindow> settingWindowDict = new ConcurrentDictionary<Core.Server, SettingWindow>();

        private NetworkInterface[]? _networkInterfaces;
        /// <summary>
        /// StatusCheckingTimer is created stopped in OnLoad. `Change(0, 1000)` fires it at once and
        /// then every second, and a due time of -1 stops it.
        /// </summary>
        private Timer? StatusCheckingTimer, DDNSUpdateTimer;
        private SysBool isSettingPageChanged;
        private int DDNSUpdateCooldown = -1;
        private int lastSuccessUpdateCount = -1;
        private int lastFailureUpdateCount = -1;
        private TaskbarManager? _taskbarManager;
        private DateTime refreshRequestTime = DateTime.Now;
        private ServerListController? serverListController, modpackServerListController;
        private ScheduledTaskListController? scheduledTaskListController;

        private NetworkInterface? _currentInterface;
        private IPAddress? _externalIPAddress;
        private int totalTaskCount;

        private D2D1ColorF _serverListBackColor;
        private D2D1ColorF _settingPageBackColor;
        private readonly UIElement[][] pageElements = new UIElement[4][];
        private readonly UIElement[][] settingPageElements = new UIElement[5][];

        private SettingPage _settingPage = SettingPage.None;

        private InputMethod ime;

        #region Page0 Status

        private TextBox searchBox;
        private TextBox modpackSearchBox;
        private TextBox scheduledTaskSearchBox;

        #endregion

        #region Page2 Server Setting
        private BitVector64 _recalcStateForSetting;
        private BitVector64 SettingTabButtonStatus;
        /// <summary>
        /// Starts with all 64 bits set, so every flag reads as changed before anything clears it.
        /// </summary>
        private BitVector64 SettingTabButtonChangedStatus = (BitVector64)ulong.MaxValue;

        private PointF UIThemeLabelLocation, UIBlurLabelLocation, UILanguageLabelLocation, UILookDescriptionLabelLocation;
        private PointF serverConsoleMaxHistoryCountLabelLocation, serverConsoleScrollingBehaviorLabelLocation;
        private PointF javaMemMinForNormalServerLabelLocation, javaMemMaxForNormalServerLabelLocation;
        private PointF javaMemMinForModpackServerLabelLocation, javaMemMaxForModpackServerLabelLocation;
        private PointF noIPUsernameLabelLocation, noIPPasswordLabelLocation, noIPDomainLabelLocation;
        private PointF cloudFlareUsernameLabelLocation, cloudFlareAPIKeyLabelLocation, cloudFlareDomainLabelLocation;
        private PointF displaySettingDescriptionLabelLocation, graphicsAccelerationModeLabelLocation;
        private PointF experimentalSettingDescriptionLabelLocation;

        private Rect innerPageRect;
        private RectF aboutButtonRect;
        private TextBox serverConsoleMaxHistoryCountBox;
        private TextBox memMinBox, memMaxBox, memMinBox2, memMaxBox2;
        private TextBox noIPUsernameBox, noIPPasswordBox;
        private TextBox cloudFlareUsernameBox, cloudFlareAPIKeyBox;
        private GroupBox systemBox, networkBox;
        private GroupBox UILookBox, serverConsoleSettingBox;
        private GroupBox javaVersionBox, javaSettingBox, javaSettingBox2;
        private GroupBox ddnsStatusBox, noIPSettingBox, cloudFlareSettingBox;
        private GroupBox displaySettingBox, experimentalSettingBox;
        private FontIconButton serverCreatingButton, serverImportButton;
        private FontIconButton modpackServerCreatingButton, modpackServerImportButton;
        private FontIconButton scheduledTaskCreatingButton, scheduledTaskImportButton;
        private Button javaSelectButton, javaResetButton;
        private Button javaArgsEditButton, javaArgsCheckButton;
        private Button javaArgsEditButton2, javaArgsCheckButton2;
        private Button noIPLoginButton, cloudFlareLoginButton;
        private CheckBox sendServerFileToRecycleBinBox, sendTaskFileToRecycleBinBox;
        private CheckBox showVanillaUnstableVersionBox;
        private CheckBox showOldForgeVersionBox, showOldNeoForgeVersionBox, showFabricLoaderVersionBox, showQuiltLoaderVersionBox;
        private CheckBox clearServerConsoleMessageWhenRestartBox;
        private CheckBox autoRestartWhenShutdownFromServerBox;
        private CheckBox showPlayerListInServerConsoleBox;
        private CheckBox noIPAutoLoginCheckBox;
        private CheckBox cloudFlareAutoLoginCheckBox;
        private CheckBox enableServerPropertiesGeneratingBox;
        private CheckBox enableTerminateAllActiveServersWhenCrashBox;
        private CheckBox enableServerConsoleStringCompressBox;
        private ListBox noIPDomainListBox, cloudFlareDomainListBox;
        private ComboBox UIThemeBox, UIBlurBox, UILanguageBox;
        private ComboBox serverConsoleScrollingBehaviorBox, graphicsAccelerationModeBox;
        private RectF[] settingMenuButtonRects;
        private DWriteTextLayout[] settingMenuButtonLayouts;
        private DWriteTextLayout UIThemeLabelLayout, UIBlurLabelLayout, UILanguageLabelLayout, UILookDescriptionLabelLayout;
        private DWriteTextLayout serverConsoleMaxHistoryCountLabelLayout, ServerConsoleScrollingBehaviorLabelLayout;
        private DWriteTextLayout javaMemMinLabelLayout, javaMemMaxLabelLayout;
        private DWriteTextLayout noIPUsernameLabelLayout, noIPPasswordLabelLayout, noIPDomainLabelLayout;
        private DWriteTextLayout cloudFlareUsernameLabelLayout, cloudFlareAPIKeyLabelLayout, cloudFlareDomainLabelLayout;
        private DWriteTextLayout displaySettingDescriptionLabelLayout, graphicsAccelerationModeLabelLayout;
        private DWriteTextLayout experimentalSettingDescriptionLabelLayout;
        #endregion

        /// <summary>The main menu's pages, in menu order.</summary>
        private enum MainPage
        {
            Status,
            ServerList,
            ModpackServerList,
            ScheduledTaskList,
            Settings
        }

        private ServerList serverList, modpackServerList;
        private ScheduledTaskList scheduledTaskList;

        private D2D1Brush _textBrush, _descriptionBrush, _naviBarBrush;
        private D2D1Brush _menuSelectBrush2, _menuHoverBrush2;

        // Localization Strings
        private readonly string[] localizedStrings = new string[] {
            "indentation",
            "format.minute_and_second",
            "format.minute",
            "format.second",
            "main_window.system_box_inner.cpu_usage",
            "main_window.system_box_inner.ram_usage",
            "main_window.system_box_inner.pagefile_usage",
            "main_window.system_box_inner.pagefile_usage.unlimited",
            "main_window.system_box_inner.pagefile_usage.none",
            "main_window.network_box.network_available",
            "main_window.network_box.network_not_available",
            "main_window.network_box.physical_address",
            "main_window.network_box.physical_address.none",
            "main_window.network_box.physical_address.check",
            "main_window.network_box.current_network_interface",
            "main_window.network_box.current_network_interface.none",
            "main_window.network_box.address.ipv4",
            "main_window.network_box.address.ipv6",
            "main_window.network_box.address.ip",
            "main_window.network_box.address.ip.none",
            "main_window.network_box.gateway",
            "main_window.ddns_status_box.status",
            "main_window.ddns_status_box.status.has_history",
            "main_window.ddns_status_box.status.sync",
            "main_window.ddns_status_box.sync_task_text",
            "server_list.context_menu.bring_to_top",
            "server_list.context_menu.bring_to_bottom",
            "server_list.context_menu.bring_upper",
            "server_list.context_menu.bring_lower",
            "server_list.context_menu.change_server_software",
            "server_list.context_menu.stop_updating",
            "server_list.context_menu.mark_as_auto_start",
            "server_list.context_menu.unmark_as_auto_start",
            "main_window.server_import",
            "main_window.server_import.modpack",
            "main_window.server_import.filter_name",
            "main_window.server_import.filter_name.old",
            "main_window.scheduled_task_import",
            "main_window.scheduled_task_import.filter_name",
            "scheduled_task_list.context_menu.bring_to_top",
            "scheduled_task_list.context_menu.bring_to_bottom",
            "scheduled_task_list.context_menu.bring_upper",
            "scheduled_task_list.context_menu.bring_lower",
        };

        /// <summary>
        /// The base constructor gets the menu titles from the localization provider before any
        /// field here is assigned.
        /// </summary>
        private MainWindow(ApplicationContext context, ILocalizationProvider localizationProvider,
            UnwrappableList<Core.Server> initialServerList, UnwrappableList<Core.Server> initialModpackServerList,
            UnwrappableList<Scheduling.Tasks.ScheduledTask> initialScheduledTaskList) : base(null, GetMenuTitles(localizationProvider))
        {
            this.context = context;
            _localizationProvider = localizationProvider;
            _initialServerList = initialServerList;
            _initialModpackServerList = initialModpackServerList;
            _initialScheduledTaskList = initialScheduledTaskList;
            // Window size, title, icon and the closing handler are set up before the strings are
            // localized.
            InitializeBaseInformation();
            // With ResizeRedraw off, WinForms does not invalidate the whole client area on every
            // resize.
            ResizeRedraw = false;
            // NetworkChange is static, so the subscription keeps this window referenced until it
            // is removed.
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            InitializeStrings();
        }

        private void InitializeBaseInformation()
        {
            // The window opens at 950×700 and cannot be shrunk below 640×560.
            ClientSize = new Size(950, 700);
            MinimumSize = new Size(640, 560);
            Text = "LorriVo";
            FormClosing += MainWindow_FormClosing;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = StaticResources.appIcon;
        }

        #region Process UI Logic
        /// <summary>
        /// Works with OnCurrentPageChanged. This one saves the settings and stops the status timer
        /// for the page held in CurrentPage, and that one reads the settings back in and starts the
        /// timer.
        /// </summary>
        protected override void OnCurrentPageChanging()
        {
            base.OnCurrentPageChanging();
            switch ((Page)CurrentPage)
            {
                case Page.Setting:
                    LoadSettingFromUI();
                    break;
                case Page.Status:
                    // A due time of -1 (Timeout.Infinite) stops further ticks; the period is
                    // ignored while stopped.
                    StatusCheckingTimer?.Change(-1, 1000);
                    break;
                case Page.ServerList:
                    break;
                case Page.ModpackServerList:
                    break;
                case Page.ScheduledTaskList:
                    break;
            }
        }

        /// <summary>
        /// Writes the settings controls into shared state: both Java memory rows into their default
        /// runtimes, and the console history box into
        /// `StaticResources.serverConsoleMaxHistoryCount`.
        /// </summary>
        private void LoadSettingFromUI()
        {
            // The last argument is true only for the modpack runtime, as in
            // JavaArgsEditButton_Click.
            MemoryCalculationUtils.SaveMemInfo(RuntimeEnvironment.JavaDefault, memMaxBox, memMinBox, javaPreArgList, false);
            MemoryCalculationUtils.SaveMemInfo(ModpackServer.JavaDefault, memMaxBox2, memMinBox2, javaPreArgList2, true);
            // Rules for the history box: empty sets 0, zero or a negative number sets 0, and a
            // number above `Limits.MaxArrayLength` is clamped to it. Text that does not parse
            // keeps the previous value.
            string text = serverConsoleMaxHistoryCountBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                StaticResources.serverConsoleMaxHistoryCount = 0;
            }
            else if (int.TryParse(text, out int count))
            {
                if (count > 0)
                {
                    if (count > Limits.MaxArrayLength)
                    {
                        StaticResources.serverConsoleMaxHistoryCount = Limits.MaxArrayLength;
                    }
                    else
                    {
                        StaticResources.serverConsoleMaxHistoryCount = count;
                    }
                }
                else
                {
                    StaticResources.serverConsoleMaxHistoryCount = 0;
                }
            }
            // Rewrites the box with the normalized value. For example, "-5" becomes "0", and "abc"
            // is replaced by whatever count was stored before.
            serverConsoleMaxHistoryCountBox.Text = StaticResources.serverConsoleMaxHistoryCount.ToString();
        }

        /// <summary>
        /// On entering Settings, fills in missing Java defaults and then loads both Java rows into
        /// their boxes; entering Status restarts the timer.
        /// </summary>
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            switch ((Page)CurrentPage)
            {
                case Page.Setting:
                    // A null JavaPreArguments means no arguments were ever set for that runtime,
                    // so a default is generated.
                    bool useDefaultForNormalServer = (RuntimeEnvironment.JavaDefault.JavaPreArguments == null);
                    bool useDefaultForModpackServer = (ModpackServer.JavaDefault.JavaPreArguments == null);
                    if (useDefaultForNormalServer || useDefaultForModpackServer)
                    {
                        // Normal servers get the first value of the pair for both -Xmx and -Xms,
                        // and modpack servers the second. With (1024, 4096), the results are
                        // "-Xmx1024M -Xms1024M" and "-Xmx4096M -Xms4096M".
                        var (minMemorySize, maxMemorySize) = MemoryCalculationUtils.GetDefaultMemorySize();
                        if (useDefaultForNormalServer)
                        {
                            // The "D" format writes plain digits with no group separators, which
                            // the JVM option needs.
                            string javaPreArgument = $"-Xmx{minMemorySize.ToString("D")}M -Xms{minMemorySize.ToString("D")}M";
                            RuntimeEnvironment.JavaDefault.JavaPreArguments = javaPreArgument;
                        }
                        if (useDefaultForModpackServer)
                        {
                            string javaPreArgument = $"-Xmx{maxMemorySize.ToString("D")}M -Xms{maxMemorySize.ToString("D")}M";
                            ModpackServer.JavaDefault.JavaPreArguments = javaPreArgument;
                        }
                    }
                    // Runs on every entry to Settings, so the boxes reflect changes made
                    // elsewhere, for example through the argument editor.
                    MemoryCalculationUtils.ReadMemInfo(RuntimeEnvironment.JavaDefault, memMaxBox, memMinBox, javaPreArgList);
                    MemoryCalculationUtils.ReadMemInfo(ModpackServer.JavaDefault, memMaxBox2, memMinBox2, javaPreArgList2);
                    break;
                case Page.Status:
                    // A due time of 0 ticks at once, so the status page updates without waiting a
                    // second.
                    StatusCheckingTimer?.Change(0, 1000);
                    break;
                case Page.ServerList:
                    break;
                case Page.ModpackServerList:
                    break;
                case Page.ScheduledTaskList:
                    break;
            }
        }
        #endregion

        #region CS.Forms.Form
        /// <summary>
        /// Replaces each key in place with its text, keeping positions, because code reads entries
        /// by index (for example 33–36 in ServerImportButton_Click). It must run only once, since
        /// afterwards the slots hold texts rather than keys.
        /// </summary>
        private void InitializeStrings()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            for (int i = 0; i < localizedStrings.Length; i++)
            {
                // A missing translation becomes an empty string rather than null, so later reads
                // by index never get null.
                localizedStrings[i] = localizationProvider[localizedStrings[i]] ?? string.Empty;
            }
        }

        /// <summary>
        /// BeginInvoke queues the jump-list rebuild on the window's UI thread and returns without
        /// waiting.
        /// </summary>
        private void ServerList_ServerListChanged(object? sender, EventArgs e)
            => BeginInvoke(new Action<MainWindow>(ShellHelper.GenerateJumpList), this);

        private void ScheduledTaskList_TaskListChanged(object? sender, EventArgs e)
            => ScheduledTaskHelper.RefreshTaskArraySnapshot();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Created after the base load with a due time of -1, so it stays idle until the Status
            // page or a window-state change starts it. Its callbacks run on thread-pool threads.
            StatusCheckingTimer = new Timer(_ => StatusCheckingTimer_Tick(), null, -1, 1000);
        }

        /// <summary>
        /// Minimizing stops the timer completely, while restoring or maximizing restarts it only if
        /// Status is the current page. Otherwise the timer is left as it was.
        /// </summary>
        protected override void OnWindowStateChanging(FormWindowState windowState)
        {
            if (windowState == FormWindowState.Minimized)
            {
                StatusCheckingTimer?.Change(-1, -1);
            }
            else if (CurrentPage == (int)Page.Status)
            {
                StatusCheckingTimer?.Change(0, 1000);
            }
            base.OnWindowStateChanging(windowState);
        }
        #endregion

        #region Page2 Server Setting

        #region UpdateJavaInfo

        /// <summary>
        /// Lets the user pick a java.exe, records its folder as a recent place, and hands the path
        /// to UpdateJavaInfoAsync for probing.
        /// </summary>
        private void JavaSelectButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            FileDialog fileDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
            FileDialogHelper.SetDialogFilters(fileDialog, localizationProvider["main_window.java_select_button.filter_name"], "java.exe");
            // The dialog accepts only existing file-system files and does not add the choice to
            // the system's recent list.
            fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists | FileOpenDialogOptions.DontAddToRecent);
            fileDialog.SetTitle(localizationProvider["main_window.java_select_button.title"]);
            string? defaultFolder;
            // GetDirectoryName can throw on a malformed path; a failure, a null path or a folder
            // that no longer exists all fall back to the Desktop.
            try
            {
                defaultFolder = Path.GetDirectoryName(RuntimeEnvironment.JavaDefault.JavaPath);
            }
            catch (Exception)
            {
                defaultFolder = null;
            }
            if (!Directory.Exists(defaultFolder))
            {
                defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            // The shell item is disposed and nulled right after SetFolder, because the same
            // variable later receives the dialog result.
            ShellItem? shellItem = ShellItem.Create(defaultFolder, false);
            if (shellItem != null)
            {
                fileDialog.SetFolder(shellItem);
                shellItem.Dispose();
                shellItem = null;
            }
            string[] recentJavaPaths = StaticResources.recentJavaPaths;
            // Recent Java folders that still exist are pinned at the top of the dialog's places
            // list; stale ones are skipped silently.
            foreach (string tempPath in recentJavaPaths)
            {
                if (!Directory.Exists(tempPath))
                    continue;
                ShellItem? item = ShellItem.Create(tempPath, false);
                if (item == null)
                    continue;
                fileDialog.AddPlace(item, FolderDirectionOfAddPlace.Top);
                item.Dispose();
            }
            // Cancel or an empty result disposes the dialog and leaves all settings untouched.
            // Show gets no owner handle here.
            if (!fileDialog.Show(IntPtr.Zero) || (shellItem = fileDialog.GetResult()) == null)
            {
                fileDialog.Dispose();
                return;
            }
            string selectedAbsolutePath = shellItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            shellItem.Dispose();
            fileDialog.Dispose();
            javaVersionBox.Text = localizationProvider["main_window.java_version_box.default"];
            // grandParentFolder holds the folder of the chosen file and parentFolder the one above
            // it. For C:\jdk\bin\java.exe they are C:\jdk\bin and C:\jdk, and C:\jdk is what is
            // recorded.
            string? grandParentFolder = Path.GetDirectoryName(selectedAbsolutePath);
            string? parentFolder;
            if (string.IsNullOrEmpty(grandParentFolder))
            {
                parentFolder = null;
            }
            else
            {
                char separator = Path.DirectorySeparatorChar;
                char altSeparator = Path.AltDirectorySeparatorChar;
                // A trailing separator is trimmed only when the length is over 3, so a drive root
                // such as "C:\" is not cut to "C:".
                if (grandParentFolder.Length > 3 && (grandParentFolder.EndsWith(separator) || grandParentFolder.EndsWith(altSeparator)))
                {
                    grandParentFolder = grandParentFolder.TrimEnd(separator, altSeparator);
                }
                parentFolder = Path.GetDirectoryName(grandParentFolder);
            }
            StaticResources.AddPathToRecentJavaPaths(parentFolder);
            // Fire-and-forget: this handler returns while the probe is still running.
            UpdateJavaInfoAsync(selectedAbsolutePath);
        }

        private void JavaResetButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            javaVersionBox.Text = _localizationProvider["main_window.java_version_box.default"];
            // Resets by probing the bare name "java"; if that fails, UpdateJavaInfoAsync shows the
            // not-found message box.
            UpdateJavaInfoAsync("java");
        }

        /// <summary>
        /// Falls back to "java.exe" when the default runtime has a null or empty JavaPath.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateJavaInfoAsync()
        {
            string selectedAbsolutePath = RuntimeEnvironment.JavaDefault.JavaPath;
            selectedAbsolutePath = ((selectedAbsolutePath == null || !(selectedAbsolutePath.Length > 0)) ? "java.exe" : selectedAbsolutePath);
            UpdateJavaInfoAsync(selectedAbsolutePath);
        }

        /// <summary>
        /// Probes javaPath, shows the result in javaVersionBox, and on success may repoint both
        /// default runtimes. ConfigureAwait(true) resumes on the UI thread, so controls are touched
        /// directly after the await.
        /// </summary>
        private async void UpdateJavaInfoAsync(string javaPath)
        {
            Dictionary<string, string>? info = await JavaUtils.GetJavaInfoAsync(javaPath).ConfigureAwait(true);
            // Both null and an empty dictionary count as an invalid runtime. Only the bare names
            // "java.exe" and "java" (any case) also raise the message box, posted with BeginInvoke
            // so it opens after the current message.
            if (info == null || info.Count <= 0)
            {
                javaVersionBox.Text = string.Format(_localizationProvider["main_window.java_version_box.invalid"], javaPath);
                if (SequenceHelper.Equals(javaPath, "java.exe", StringComparison.OrdinalIgnoreCase)
                    || SequenceHelper.Equals(javaPath, "java", StringComparison.OrdinalIgnoreCase))
                {
                    BeginInvoke(new Func<DialogCommandId>(() => User32.MessageBox(Handle, _localizationProvider["message.java_not_found"], "LorriVo", MessageBoxFlags.IconExclamation)));
                }
            }
            else
            {
                // Each missing property reads as an empty string, and an empty vendor version
                // falls back to java.runtime.name.
                string javaLibraryPath = info.GetOrDefault("java.library.path", string.Empty);
                string javaRuntimePath = info.GetOrDefault("java.home", string.Empty);
                string javaVenderVersion = info.GetOrDefault("java.vender.version", string.Empty);
                if (string.IsNullOrEmpty(javaVenderVersion))
                {
                    javaVenderVersion = info.GetOrDefault("java.runtime.name", string.Empty);
                }
                string javaVersion = info.GetOrDefault("java.version", string.Empty);
                string javaArchitecture = info.GetOrDefault("sun.arch.data.model", string.Empty);
                javaVersionBox.Text = string.Format(_localizationProvider["main_window.java_version_box.valid"], javaVenderVersion, javaVersion, javaArchitecture, javaRuntimePath);
                // The library path is tried first and java.home only if that folder does not
                // exist. If the library folder exists but has no java.exe, neither runtime is
                // changed. Both defaults change together, to one path.
                if (Directory.Exists(javaLibraryPath))
                {
                    // Try to use default runtime binary
                    string newJavaPath = Path.GetFullPath(Path.Combine(javaLibraryPath, "./java.exe"));
                    if (File.Exists(newJavaPath))
                    {
                        // Default runtime binary file exists, change it
                        RuntimeEnvironment.JavaDefault.JavaPath = newJavaPath;
                        ModpackServer.JavaDefault.JavaPath = newJavaPath;
                    }
                }
                else if (Directory.Exists(javaRuntimePath))
                {
                    // Try to use default runtime binary
                    string newJavaPath = Path.GetFullPath(Path.Combine(javaRuntimePath, "./bin/java.exe"));
                    if (File.Exists(newJavaPath))
                    {
                        // Default runtime binary file exists, change it
                        RuntimeEnvironment.JavaDefault.JavaPath = newJavaPath;
                        ModpackServer.JavaDefault.JavaPath = newJavaPath;
                    }
                }
                info.Clear();
            }
        }

        #endregion

        #region Server Import

        private void ServerImportButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            string[] strings = localizedStrings;
            // Opens a file dialog and turns the chosen file into an imported or newly created
            // custom server in that file's folder.
            FileDialog dialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
            // The order of these five filters fixes the 1-based type index used by the switch
            // below: 1 server_info.json, 2 server.info, 3 .jar, 4 .exe, 5 .bat.
            FileDialogHelper.SetDialogFilters(dialog,
                strings[35], "server_info.json",
                strings[36], "server.info",
                CustomJarServer.Software.GetFileExtensionTypeName(), "*.jar",
                CustomExeServer.Software.GetFileExtensionTypeName(), "*.exe",
                CustomBatServer.Software.GetFileExtensionTypeName(), "*.bat");
            dialog.SetTitle(strings[33]);
            dialog.SetOptions(dialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
            // Starts in the last folder chosen, or on the Desktop when that is blank or gone.
            string defaultDirectory = StaticResources.recentChoosedPath;
            if (string.IsNullOrWhiteSpace(defaultDirectory) || !Directory.Exists(defaultDirectory))
            {
                defaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            ShellItem? shellItem = ShellItem.Create(defaultDirectory, false);
            if (shellItem != null)
            {
                dialog.SetFolder(shellItem);
                shellItem.Dispose();
            }
            // Show gets this window's handle, so the dialog is modal to it.
            if (!dialog.Show(Handle) || (shellItem = dialog.GetResult()) == null)
            {
                dialog.Dispose();
                return;
            }
            string selectedAbsolutePath = shellItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            uint selectedIndex = dialog.GetFileTypeIndex();
            shellItem.Dispose();
            dialog.Dispose();
            string folderPath;
            try
            {
                // For a root path GetDirectoryName returns null, so GetFullPath throws; that
                // failure and any malformed path end in the invalid-import message.
                folderPath = Path.GetFullPath(Path.GetDirectoryName(selectedAbsolutePath)!);
            }
            catch (Exception)
            {
                User32.MessageBox(Handle, localizationProvider["message.import_server_invalid"], "LorriVo", MessageBoxFlags.IconHand);
                return;
            }
            // The folder is remembered before the duplicate check, so the next dialog opens there
            // even when this import is refused.
            StaticResources.recentChoosedPath = folderPath;
            // A folder that already holds a known server is refused.
            if (IsServerExists(folderPath))
            {
                User32.MessageBox(Handle, localizationProvider["message.import_server_exists"], "LorriVo", MessageBoxFlags.IconHand);
                return;
            }
            switch (selectedIndex)
            {
                case 1:
                    ImportServer(folderPath);
                    break;
                case 2:
                    // The old-format info file is upgraded first, then imported like case 1; an
                    // index outside 1–5 does nothing.
                    StaticResources.UpgradeOldServerInfo(selectedAbsolutePath);
                    ImportServer(folderPath);
                    break;
                case 3:
                    CreateCustomServer<CustomJarServer>(selectedAbsolutePath, folderPath);
                    break;
                case 4:
                    CreateCustomServer<CustomExeServer>(selectedAbsolutePath, folderPath);
                    break;
                case 5:
                    CreateCustomServer<CustomBatServer>(selectedAbsolutePath, folderPath);
                    break;
            }
        }

        #endregion

        #endregion

        private void ServerCreatingButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            // The using declaration disposes the wizard when the method ends; only OK adds its
            // result, with true passed as the second argument.
            using var wizard = new ServerCreatingWizard(this, _localizationProvider);
            if (wizard.ShowDialog() == DialogResult.OK)
                AddServer(wizard.Result, true);
        }

        private void ModpackServerCreatingButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            // Same flow as ServerCreatingButton_Click, but the result is added through
            // AddModpackServer.
            using var wizard = new ModpackServerCreatingWizard(this, _localizationProvider);
            if (wizard.ShowDialog() == DialogResult.OK)
                AddModpackServer(wizard.Result, true);
        }

        private void ScheduledTaskCreatingButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            // Same flow again; the result is added through AddScheduledTask.
            using var wizard = new ScheduledTaskCreatingWizard(this, _localizationProvider);
            if (wizard.ShowDialog() == DialogResult.OK)
                AddScheduledTask(wizard.Result, true);
        }

        /// <summary>Writes the memory boxes and the other arguments of the setting box the button
        /// sits in into its runtime (the modpack servers' for the second box).</summary>
        private void JavaArgsCheckButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            // The sender is compared by reference to tell the two setting boxes apart.
            if (ReferenceEquals(sender, javaArgsCheckButton2))
                MemoryCalculationUtils.SaveMemInfo(ModpackServer.JavaDefault, memMaxBox2, memMinBox2, javaPreArgList2, true);
            else
                MemoryCalculationUtils.SaveMemInfo(RuntimeEnvironment.JavaDefault, memMaxBox, memMinBox, javaPreArgList, false);
        }

        /// <summary>Applies the boxes, lets the user edit the whole argument lines, then reads the
        /// memory sizes back into the boxes.</summary>
        private void JavaArgsEditButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            bool isModpack = ReferenceEquals(sender, javaArgsEditButton2);
            JavaRuntimeEnvironment environment = isModpack ? ModpackServer.JavaDefault : RuntimeEnvironment.JavaDefault;
            TextBox maxBox = isModpack ? memMaxBox2 : memMaxBox, minBox = isModpack ? memMinBox2 : memMinBox;
            UnwrappableList<string> preArgList = isModpack ? javaPreArgList2 : javaPreArgList;
            // Saves first so the editor starts from the current box values; on cancel those saved
            // values stay, and on OK the edited lines are read back into the boxes.
            MemoryCalculationUtils.SaveMemInfo(environment, maxBox, minBox, preArgList, isModpack);
            using var window = new JavaArgumentWindow(this, environment, _localizationProvider, false);
            if (window.ShowDialog() == DialogResult.OK)
                MemoryCalculationUtils.ReadMemInfo(environment, maxBox, minBox, preArgList);
        }

        /// <summary>Opens the console of every server marked to run at system startup in
        /// <paramref name="list"/>; a console starts its server.</summary>
        private void StartServerWhenStartupCore(ServerList list)
        {
            // Iterates over a copy, so changes the launch makes to the list do not affect the
            // loop.
            foreach (Server server in list.Servers.ToArray())
            {
                // Servers without a ServerMetaTag are never launched at startup.
                if (server.Tag is ServerMetaTag metaTag && metaTag.IsRunningOnSystemStartup)
                    ServerList_RequestServerLaunch(list, server);
            }
        }

        /// <summary>Ends the program's message loop; Main returns after it.</summary>
        private void ExitApplication() => context.ExitThread();
    }
}
