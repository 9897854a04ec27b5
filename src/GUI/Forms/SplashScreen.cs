/*
 * Startup splash window that, once shown, runs the application's loading sequence and then hands
 * the loaded data to the main window. Run sets global core options, reads Java paths and arguments
 * from the settings, and registers server software contexts concurrently. It then registers
 * scheduled task types and executors, loads normal and modpack servers from the settings' path
 * arrays, and loads task files from the Tasks folder in the saved arrangement order. Each step
 * reports progress through UpdateStatus, which leaves the text in _status for RenderPage to pick
 * up and draw in the bottom hint strip. A cancellation check follows every step so that pressing
 * Escape, which cancels the token and exits the application, stops loading early.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Native;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorriVo.Common;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Windows;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Servers.Utils;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed class SplashScreen : CoreWindow
    {
        /// <summary>
        /// Passed on to the main window in DoClose.
        /// </summary>
        private readonly ApplicationContext _context;
        private readonly ILocalizationProvider _localizationProvider;
        /// <summary>
        /// Cancelled and disposed by OnKeyDown on Escape; its token is handed to Run and every
        /// loader.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Read once here because it never changes, then drawn on every hint redraw.
        /// </summary>
        private readonly string _escapeHint;

        /// <summary>
        /// _status holds text waiting to be drawn and is reset to null by RenderPage when taken;
        /// _previousStatus keeps the last drawn text so a forced redraw with no new status can
        /// repeat it.
        /// </summary>
        private string _status, _previousStatus;
        private D2D1ColorF _backColor;
        private D2D1Brush? _textBrush;
        private DWriteTextFormat? _titleFormat, _leftHintFormat, _rightHintFormat;
        private RectangleF _pageRect;

        public SplashScreen(ApplicationContext context, ILocalizationProvider localizationProvider) : base(null)
        {
            this.InitializeBaseInformation();
            // The layout is fixed in size, so a resize does not need a full redraw.
            this.ResizeRedraw = false;
            this._context = context;
            this._localizationProvider = localizationProvider;
            this._tokenSource = new CancellationTokenSource();
            this._escapeHint = localizationProvider["splash_screen.escape_hint"];
        }

        private void InitializeBaseInformation()
        {
            // ClientSize and MaximumSize are set to the same 580 by 330, so the window cannot grow
            // past its design size, and the renderer's hint-strip offsets are laid out for that
            // height.
            this.ClientSize = new(580, 330);
            this.Text = string.Empty;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ControlBox = false;
            this.MaximumSize = new(580, 330);
            this.ShowInTaskbar = true;
            this.Icon = StaticResources.appIcon;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Loading starts only after the window is visible, so the status text can be seen from
            // the first step.
            this.Run(this._localizationProvider, this._tokenSource.Token);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateStatus(string status)
        {
            // The exchange publishes the new text for RenderPage, which may run on another thread;
            // a later call before the next paint overwrites an earlier one, so only the newest
            // status is drawn.
            Interlocked.Exchange(ref this._status, status);
            this.Update();
        }

        private async void Run(ILocalizationProvider provider, CancellationToken cancellationToken)
        {
            WTCore.CheckFileHashIfExist = true;
            WTCore.CDCDownloadTimeout = new(0, 0, 5);

            // Global options and factories are set before anything is loaded, so every server
            // created later uses them.
            WTServer.LocalProcessFactory = () => new LocalWin32ProcessWrapper();
            WTServer.TempFileFactory = NativeTempFileInfo.CreateNew;

            WTCommonPrivate.CutExtraStringInMessageEngine = true;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            this.UpdateStatus(provider["splash_screen.loading_settings"]);
            // Settings are read once here, and the same snapshot feeds the Java options and all
            // three loaders below.
            AppSetting appSetting = AppSetting.Current;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // read java setting
            RuntimeEnvironment.JavaDefault.JavaPath = GetFromNodeOrDefault(appSetting["java.path"], "java.exe");
            RuntimeEnvironment.JavaDefault.JavaPostArguments = GetFromNodeOrDefault(appSetting["java.postArgs"], "nogui");
            // The modpack defaults fall back to the values just resolved for normal Java, so these
            // two lines must stay after the two above.
            ModpackServer.JavaDefault.JavaPath = GetFromNodeOrDefault(appSetting["modpack.java.path"], RuntimeEnvironment.JavaDefault.JavaPath);
            ModpackServer.JavaDefault.JavaPostArguments = GetFromNodeOrDefault(appSetting["modpack.java.postArgs"], RuntimeEnvironment.JavaDefault.JavaPostArguments);

            // preArgs is reused for the modpack lookup; each flag records whether its own setting
            // existed.
            bool hasJavaPreArg = TryGetFromNode(appSetting["java.preArgs"], out string? preArgs);
            if (hasJavaPreArg)
            {
                RuntimeEnvironment.JavaDefault.JavaPreArguments = preArgs!;
            }
            bool hasModpackJavaPreArg = TryGetFromNode(appSetting["modpack.java.preArgs"], out preArgs);
            if (hasModpackJavaPreArg)
            {
                ModpackServer.JavaDefault.JavaPreArguments = preArgs!;
            }
            if (!hasJavaPreArg || !hasModpackJavaPreArg) // No Java/Modpack Java PreArgs Specified
            {
                // The default memory sizes are only computed when at least one pre-argument
                // setting is missing.
                var (defaultNormalSize, defaultModpackSize) = MemoryCalculationUtils.GetDefaultMemorySize();
                if (!hasJavaPreArg)
                {
                    // With a default size of 2048, for example, this gives "-Xmx2048M -Xms2048M",
                    // so the initial and maximum heap match.
                    string javaPreArgs = string.Format("-Xmx{0}M -Xms{0}M", defaultNormalSize.ToString("D"));
                    RuntimeEnvironment.JavaDefault.JavaPreArguments = javaPreArgs;
                }
                if (!hasModpackJavaPreArg)
                {
                    string modpackJavaPreArgs = string.Format("-Xmx{0}M -Xms{0}M", defaultModpackSize.ToString("D"));
                    ModpackServer.JavaDefault.JavaPreArguments = modpackJavaPreArgs;
                }
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // Software registration is the only awaited step; the loaders after it run one after
            // another.
            await this.LoadServerSoftwares(provider, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            this.LoadScheduledTaskTypes(provider, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            this.LoadTaskExecutorTypes(provider, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // A settings node that is missing or is not a JSON array is passed as null, and the
            // loader then returns null instead of a list.
            UnwrappableList<Server>? initialServerList = LoadNormalServers(provider, appSetting["servers"] as System.Text.Json.Nodes.JsonArray, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            UnwrappableList<Server>? initialModpackServerList = LoadModpackServers(provider, appSetting["modpackServers"] as System.Text.Json.Nodes.JsonArray, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            UnwrappableList<ScheduledTask>? initialScheduledTaskList = LoadScheduledTask(provider, appSetting["scheduledTaskArrangement"] as System.Text.Json.Nodes.JsonArray, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // BeginInvoke moves DoClose onto the window's thread, because this method may have
            // resumed elsewhere after the await; the returned result is not needed.
            _ = this.BeginInvoke(new Action<UnwrappableList<Server>?, UnwrappableList<Server>?, UnwrappableList<ScheduledTask>?>(DoClose),
                initialServerList, initialModpackServerList, initialScheduledTaskList) ;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task LoadServerSoftwares(ILocalizationProvider provider, CancellationToken cancellationToken)
        {
            ISoftwareContext[] contextArray = new ISoftwareContext[]
            {
                JavaDedicated.Software,
                CraftBukkit.Software,
                Spigot.Software,
                Paper.Software,
                Forge.Software,
                NeoForge.Software,
                Fabric.Software,
                Quilt.Software,
                BedrockDedicated.Software,
                PowerNukkit.Software,
                ModpackServer.Software,
                CustomJarServer.Software,
                CustomExeServer.Software,
                CustomBatServer.Software
            };
            // All contexts are registered at once, and progress counts completions rather than
            // order.
            int registeringSoftwareCount = contextArray.Length;
            // The total shown is one more than the number of contexts. With 14 contexts the status
            // starts at 0 of 15, and the first completion shows 2.
            string countString = (registeringSoftwareCount + 1).ToString();
            string formatString = provider["splash_screen.loading_server_softwares"];
            this.UpdateStatus(string.Format(formatString, "0", countString));
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            int counter = 0;
            Task[] registerTasks = new Task[registeringSoftwareCount];
            for (int i = 0; i < registeringSoftwareCount; i++)
            {
                // Each continuation runs when its registration ends, whatever the outcome, and
                // raises the shared counter atomically because several may finish at the same
                // moment.
                registerTasks[i] = SoftwareRegister.TryRegisterServerSoftwareAsync(contextArray[i]).ContinueWith(task =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    this.UpdateStatus(string.Format(formatString, (Interlocked.Increment(ref counter) + 1).ToString(), countString));
                }, cancellationToken);
            }
            // ConfigureAwait(false) lets the rest of this method resume on any thread; the
            // caller's own await is separate.
            await Task.WhenAll(registerTasks).ConfigureAwait(false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LoadScheduledTaskTypes(ILocalizationProvider provider, CancellationToken cancellationToken)
        {
            string formatString = provider["splash_screen.loading_scheduled_task_types"];
            Type[] typeArray = new Type[]
            {
                typeof(ServerStartedScheduledTask),
                typeof(ServerStoppedScheduledTask),
                typeof(AfterStartedScheduledTask),
                typeof(SystemTimeScheduledTask),
                typeof(MessageFilterScheduledTask)
            };
            int typeCount = typeArray.Length;
            string countString = typeCount.ToString();
            this.UpdateStatus(string.Format(formatString, "0", countString));
            // Progress is shown before each registration, so the status reads i + 1 while type i
            // is being registered.
            for (int i = 0; i < typeCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                this.UpdateStatus(string.Format(formatString, (i + 1).ToString(), countString));
                Type type = typeArray[i];
                try
                {
                    // A failing type is skipped silently so the remaining types still register.
                    ScheduledTaskTypeRegister.RegisterScheduledTaskType(type);
                }
                catch (Exception)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LoadTaskExecutorTypes(ILocalizationProvider provider, CancellationToken cancellationToken)
        {
            string formatString = provider["splash_screen.loading_scheduled_task_executors"];
            Type[] typeArray = new Type[]
            {
                typeof(StopServerTaskExecutor),
                typeof(RestartServerTaskExecutor),
                typeof(ConsoleCommandTaskExecutor),
                typeof(BatchScriptTaskExecutor),
            };
            int typeCount = typeArray.Length;
            string countString = typeCount.ToString();
            this.UpdateStatus(string.Format(formatString, "0", countString));
            for (int i = 0; i < typeCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                this.UpdateStatus(string.Format(formatString, (i + 1).ToString(), countString));
                Type type = typeArray[i];
                try
                {
                    // As with task types, one failing executor type does not stop the rest.
                    TaskExecutorTypeRegister.RegisterTaskExecutorType(type);
                }
                catch (Exception)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private UnwrappableList<Server>? LoadNormalServers(ILocalizationProvider provider, System.Text.Json.Nodes.JsonArray? array, CancellationToken cancellationToken)
        {
            // No server list in the settings gives null rather than an empty list.
            if (array is null)
            {
                return null;
            }
            int arrayLength = array.Count;
            string countString = arrayLength.ToString();
            // Capacity matches the number of entries, but skipped or failed entries leave the list
            // shorter.
            UnwrappableList<Server> resultList = new(arrayLength);
            string formatString = provider["splash_screen.loading_servers"];
            for (int i = 0; i < arrayLength; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation throws away any servers already loaded.
                    return null;
                }
                if (array[i] is not System.Text.Json.Nodes.JsonNode token)
                {
                    continue;
                }
                // The status is raised before the value check, so entries that are objects or
                // arrays still move the counter even though they are skipped.
                this.UpdateStatus(string.Format(formatString, (i + 1).ToString(), countString));
                if (token is not System.Text.Json.Nodes.JsonValue jValue)
                {
                    continue;
                }
                // For a JSON string value this gives the text itself, which is taken as the
                // server's folder path.
                string? item = jValue.ToString();
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                // Trailing separators are removed, so "servers/a/" becomes "servers/a" before
                // paths are combined.
                item = item.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                try
                {
                    // A folder that still has only the older server.info file is converted first,
                    // so LoadServer finds the newer info file.
                    if (!System.IO.File.Exists(System.IO.Path.Combine(item, "./server_info.json")))
                    {
                        string oldInfoFile = System.IO.Path.Combine(item, "./server.info");
                        if (System.IO.File.Exists(oldInfoFile))
                        {
                            StaticResources.UpgradeOldServerInfo(oldInfoFile);
                        }
                    }
                    Server? server = Server.LoadServer(item);
                    if (server is null)
                    {
                        continue;
                    }
                    resultList.Add(server);
                }
                catch (Exception)
                {

                }
            }
            return resultList;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private UnwrappableList<Server>? LoadModpackServers(ILocalizationProvider provider, System.Text.Json.Nodes.JsonArray? array, CancellationToken cancellationToken)
        {
            if (array is null)
            {
                return null;
            }
            int arrayLength = array.Count;
            string countString = arrayLength.ToString();
            UnwrappableList<Server> resultList = new(arrayLength);
            string formatString = provider["splash_screen.loading_servers.modpack"];
            for (int i = 0; i < arrayLength; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
                if (array[i] is not System.Text.Json.Nodes.JsonNode token)
                {
                    continue;
                }
                this.UpdateStatus(string.Format(formatString, (i + 1).ToString(), countString));
                if (token is not System.Text.Json.Nodes.JsonValue jValue)
                {
                    continue;
                }
                string? item = jValue.ToString();
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                item = item.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                try
                {
                    // Modpack entries follow the same rules as normal servers but load as
                    // ModpackServer and skip the old info-file conversion.
                    Server? server = Server.LoadServer<ModpackServer>(item);
                    if (server is null)
                    {
                        continue;
                    }
                    resultList.Add(server);
                }
                catch (Exception)
                {

                }
            }
            return resultList;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private UnwrappableList<ScheduledTask>? LoadScheduledTask(ILocalizationProvider provider, System.Text.Json.Nodes.JsonArray? array, CancellationToken cancellationToken)
        {
            // Task files are read from a Tasks folder under the current directory, not from the
            // settings.
            System.IO.DirectoryInfo tasksRootDir = new(System.IO.Path.Combine(Environment.CurrentDirectory, "./Tasks/"));
            if (!tasksRootDir.Exists)
            {
                // A missing folder is created and the method returns null, since a new folder has
                // no task files; a creation failure is logged and also returns null.
                try
                {
                    tasksRootDir.Create();
                }
                catch (Exception ex)
                {
                    Program.LogUnhandledException(ex, false);
                }
                return null;
            }

            // Names in the saved arrangement, used only for ordering; a missing arrangement gives
            // an empty array.
            string[] taskArrangementString = ToStringArray(array);

            string formatString = provider["splash_screen.loading_scheduled_task"];

            UnwrappableList<string> taskPathList = new(taskArrangementString.Length);
            // Only .wttask files directly in the folder are loaded; subfolders are not searched.
            taskPathList.AddRange(tasksRootDir.EnumerateFiles("*.wttask", System.IO.SearchOption.TopDirectoryOnly)
                .Select(item => item.FullName));
            int taskCount = taskPathList.Count;
            // No task files, or cancellation, gives null rather than an empty list.
            if (taskCount <= 0 || cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            string countString = taskCount.ToString();
            string[] taskPaths = taskPathList.Unwrap();
            UnwrappableList<ScheduledTask> resultList = new(taskCount);
            for (int i = 0; i < taskCount; i++)
            {
                string item = taskPaths[i];
                if (item is null)
                {
                    continue;
                }
                this.UpdateStatus(string.Format(formatString, (i + 1).ToString(), countString));
                // Files that fail to load as tasks are skipped, and the count shown still includes
                // them.
                ScheduledTask? task = ScheduledTask.Load(item);
                if (task is null)
                {
                    continue;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
                resultList.Add(task);
            }
            // Without an arrangement the tasks keep the order in which the files were listed.
            if (taskArrangementString.Length != 0)
            {
                resultList.Sort(new TaskArrangementComparator(taskArrangementString));
            }

            return resultList;
        }

        private void DoClose(UnwrappableList<Server>? initialServerList, UnwrappableList<Server>? initialModpackServerList, UnwrappableList<ScheduledTask>? initialScheduledTaskList)
        {
            // The main window is opened with the loaded lists before the splash window closes.
            Program.ShowRealWindow(this._context, this._localizationProvider, initialServerList, initialModpackServerList, initialScheduledTaskList);
            this.Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Cancelling makes Run and the loaders return at their next check; the source is
                // then disposed and the whole application exits instead of opening the main
                // window.
                this._tokenSource.Cancel(throwOnFirstException: true);
                this._tokenSource.Dispose();
                Application.Exit();
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Orders tasks by their position in the saved arrangement, matching names without regard
        /// to case. Names found there come first in arrangement order, and the rest follow sorted
        /// by name. With arrangement ["B", "A"] and tasks A, B and C the result is B, A, C.
        /// </summary>
        private sealed class TaskArrangementComparator : IComparer<ScheduledTask>
        {
            private readonly string[] _array;
            public TaskArrangementComparator(string[] array) => this._array = array;

            public int Compare(ScheduledTask? a, ScheduledTask? b)
            {
                string[] array = this._array;
                string? aName = a.Name, bName = b.Name;
                int aIndex = array.IndexOf(aName, StringComparison.OrdinalIgnoreCase), bIndex = array.IndexOf(bName, StringComparison.OrdinalIgnoreCase);
                if (aIndex < 0)
                {
                    // When neither name is in the arrangement, the names decide the order; a
                    // listed name always sorts ahead of an unlisted one.
                    return (bIndex < 0) ? string.Compare(aName, bName, StringComparison.OrdinalIgnoreCase) : 1;
                }
                else
                {
                    return (bIndex < 0) ? -1 : aIndex.CompareTo(bIndex);
                }
            }
        }

        /// <summary>
        /// A null node gives false; any other node gives its text form.
        /// </summary>
        private static bool TryGetFromNode(System.Text.Json.Nodes.JsonNode? token, out string? result)
        {
            if (token is null)
            {
                result = null;
                return false;
            }
            result = token.ToString();
            return result is not null;
        }

        private static string GetFromNodeOrDefault(System.Text.Json.Nodes.JsonNode? token, string defaultValue = "")
        {
            // A missing setting falls back to defaultValue, which is an empty string unless given.
            return TryGetFromNode(token, out string? result) ? result! : defaultValue;
        }

        private static string[] ToStringArray(System.Text.Json.Nodes.JsonArray? array)
        {
            if (array is null)
            {
                // Null and empty arrays both give the shared empty array, which LoadScheduledTask
                // treats as no arrangement.
                return Array.Empty<string>();
            }
            int length = array.Count;
            if (length <= 0)
            {
                return Array.Empty<string>();
            }
            string[] result = new string[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = array[i].ToString();
            }
            return result;
        }


        #region Window Information & Renderer

        protected override HitTestValue CustomHitTest(in PointF point)
        {
            // Every point reports as caption, so the borderless window can be dragged from
            // anywhere on it.
            return HitTestValue.Caption;
        }

        protected override void Dispose(bool disposing)
        {
            // The text formats and brush built in ApplyThemeCore are released before the base
            // window is disposed.
            this._titleFormat?.Dispose();
            this._leftHintFormat?.Dispose();
            this._rightHintFormat?.Dispose();
            this._textBrush?.Dispose();
            base.Dispose(disposing);
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            // Without a theme color the background falls back to _clearDCColor, and the text brush
            // falls back to black.
            this._backColor = provider.TryGetColor("app.splash_screen_back_color", out D2D1ColorF color) ? color : _clearDCColor;
            DisposeHelper.SwapDisposeInterlocked(ref this._textBrush, GetDeviceContext().CreateSolidColorBrush(provider.TryGetColor("app.splash_screen_fore_color", out color) ? color : (D2D1ColorF)Color.Black));

            SizeF clientSize = this.ClientSize;
            string defaultFontName = provider.FontName;
            var dwrite = SharedResources.DWriteFactory;
            // The title size follows the smaller client side: 330 × 0.24 gives 79.2 for the fixed
            // 580 by 330 window.
            var newTitleFormat = dwrite.CreateTextFormat(defaultFontName, Math.Min(clientSize.Width, clientSize.Height) * 0.24F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            var newLeftHintFormat = dwrite.CreateTextFormat(defaultFontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            var newRightHintFormat = dwrite.CreateTextFormat(defaultFontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);

            newTitleFormat.TextAlignment = DWriteTextAlignment.Center;
            newTitleFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            // Both hint formats are drawn into the same rectangle, and alignment alone puts the
            // status at the left and the Escape hint at the right, both on its bottom edge.
            newLeftHintFormat.TextAlignment = DWriteTextAlignment.Leading;
            newLeftHintFormat.ParagraphAlignment = DWriteParagraphAlignment.Far;
            newRightHintFormat.TextAlignment = DWriteTextAlignment.Trailing;
            newRightHintFormat.ParagraphAlignment = DWriteParagraphAlignment.Far;

            // The new formats are fully set up before they are swapped in, so a render never sees
            // a half-configured format.
            DisposeHelper.SwapDisposeInterlocked(ref this._titleFormat, newTitleFormat);
            DisposeHelper.SwapDisposeInterlocked(ref this._leftHintFormat, newLeftHintFormat);
            DisposeHelper.SwapDisposeInterlocked(ref this._rightHintFormat, newRightHintFormat);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<UIElement>? GetRenderingElements()
        {
            // The window has no child elements; everything is drawn directly in the render
            // overrides.
            return Enumerable.Empty<UIElement>();
        }

        protected override void RecalculateLayout(in SizeF windowSize, bool callRecalculatePageLayout)
        {
            SizeF clientSize = this.ClientSize;
            // The page covers the whole client area because the window has no title bar or border.
            this._pageRect = new RectangleF(0, 0, clientSize.Width, clientSize.Height);
        }

        protected override void RecalculatePageLayout(in Rect pageRect)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RenderPageBackground(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            // Fills the whole render target, not only the page, with the theme background.
            deviceContext.Clear(this._backColor);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RenderOnceContent(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            // The title is drawn only on forced renders, since later renders repaint only the hint
            // strip.
            deviceContext.DrawText("LorriVo", this._titleFormat, pageRect, this._textBrush);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RenderPage(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect, bool force)
        {
            // The outer clip keeps all drawing inside the page and is popped at the end.
            deviceContext.PushAxisAlignedClip(pageRect, D2D1AntialiasMode.Aliased);
            D2D1ColorF backColor = this._backColor;
            if (force)
            {
                // A forced render repaints and presents everything: background, title, then the
                // hint strip below.
                collector.UsePresentAllModeOnce();
                RenderPageBackground(deviceContext, collector, pageRect);
                RenderOnceContent(deviceContext, collector, pageRect);
            }
            string? localizedTextToDraw;
            // Taking the pending status and leaving null means each new text is drawn once. Later
            // unforced renders skip the strip until UpdateStatus stores new text.
            string? previousStatusTemp = Interlocked.Exchange(ref this._status, null);
            bool needRerenderHints;
            if (previousStatusTemp is not null)
            {
                this._previousStatus = previousStatusTemp;
                localizedTextToDraw = previousStatusTemp;
                needRerenderHints = true;
            }
            else
            {
                localizedTextToDraw = this._previousStatus;
                needRerenderHints = force;
            }
            if (needRerenderHints)
            {
                // The strip is the bottom 34 pixels, and the text box sits 7 pixels inside it on
                // each side; at 580 by 330 that gives a strip from y 296 to 330 and text from x 7
                // to 573, y 303 to 323.
                RectangleF hintRect = new(0, pageRect.Height - 34, pageRect.Width, 34);
                RectangleF textRect = new(7, pageRect.Height - 27, pageRect.Width - 14, 20);
                if (!force)
                {
                    // On an unforced render only the strip is marked dirty, so only that area is
                    // presented.
                    collector.MarkAsDirty(hintRect.AdjustRectangle());
                }
                deviceContext.PushAxisAlignedClip(hintRect, D2D1AntialiasMode.Aliased);
                // Clearing inside the strip's clip wipes just the old hint text before the new
                // text is drawn.
                deviceContext.Clear(backColor);
                if (localizedTextToDraw is not null)
                {
                    deviceContext.DrawText(localizedTextToDraw, this._leftHintFormat, textRect, this._textBrush);
                }
                deviceContext.DrawText(this._escapeHint, this._rightHintFormat, textRect, this._textBrush);
                deviceContext.PopAxisAlignedClip();
            }
            deviceContext.PopAxisAlignedClip();
        }

        protected override void InitializeElements()
        {
        }
        #endregion
    }
}
