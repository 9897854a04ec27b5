/*
 * Starts the desktop application, or hands the command line to an instance that is already running
 * and exits. Main looks for a process that holds the settings file under this executable's name.
 * If one is alive, CallInstanceExists posts it a window message, passing any server path through a
 * named shared-memory mapping. Otherwise Main installs exception handlers and SafeMain applies the
 * command-line switches and the saved settings (language, rendering, theme, recent paths) to
 * shared static state, then runs a splash screen. ShowRealWindow later replaces the splash with
 * the main window, and StaticExit writes the state back to the settings file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;

using ConcreteUI;
using ConcreteUI.Graphics;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;

using Microsoft.SRM;

using LorriVo.Common;
using LorriVo.Common.Buffers;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Extensions;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.GUI.Theme;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Language;
using LorriVo.Windows.Native;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Scheduling.Tasks;

using RuntimeEnvironment = LorriVo.Core.Runtime.RuntimeEnvironment;

namespace LorriVo.Windows
{
    internal static partial class Program
    {
        /// <summary>
        /// Name prefix shared by both ends of the mapping; the full name adds the sender's process
        /// id as fixed-width hex, so sender and reader derive the same name from the same id.
        /// </summary>
        private const String MemoryMappedFileNamePrefix = @"WT_TRANSFER_";
        /// <summary>
        /// Set by the --startup-running switch in SafeMain.
        /// </summary>
        public static Boolean isStartupRunning = false;
        /// <summary>
        /// Set only by --debug; while false, ordinary logged exceptions are dropped and only
        /// crashes reach a log file.
        /// </summary>
        internal static Boolean printNormalExceptions = false;
        /// <summary>
        /// Server folder taken from --restart-server (the directory the process was started in) or
        /// from the argument after --start-server; it stays null when neither switch is given.
        /// </summary>
        internal static String restartServerPath = null;
        [STAThread]
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private static void Main(String[] args)
        {
            NativeTempFileInfo.CreateNew();
            LorriVo.Common.Windows.Helpers.ThreadHelper.SetCurrentThreadName("Main Thread");
            ServicePointManager.MaxServicePoints = 64;
            DelayedCollectorThreadNamer.Instance.AddRef();
            String settingFilePath = Path.Combine(Application.StartupPath, @"./setting.json");
            Win32NativeProcess currentProcess = Win32NativeProcess.Current;
            // Replaces the handle for this process with whatever process the lookup reports as
            // holding the settings file under this executable's file name; CallInstanceExists
            // treats a null or dead result as "no other instance".
            DisposeHelper.SwapDispose(ref currentProcess, FileUsingHandler.GetProcessUsingSpecificFile(settingFilePath, Path.GetFileName(currentProcess.ImageName)));
            // The finally block releases the process handle whether or not the command line was
            // forwarded.
            try
            {
                if (CallInstanceExists(currentProcess, args))
                {
                    // Another instance received the command, so this process ends without creating
                    // any UI.
                    return;
                }
            }
            finally
            {
                currentProcess?.Dispose();
            }
            // The handlers are installed before SafeMain creates any window, because the exception
            // mode has to be set before controls exist and the handlers must cover the whole
            // message loop.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Asks the garbage collector to avoid blocking full collections where it can, which
            // keeps pauses in the UI short.
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            SafeMain(settingFilePath, args);
        }
        /// <summary>
        /// Returns false when there is no live instance. Otherwise it posts one message and returns
        /// true. The default message asks the instance to show itself; a stop, restart or start
        /// switch replaces it. Example: args "--start-server", "srv" store "srv" in a mapping named
        /// after this process's id and post WT_STARTSERVER with that id as wParam.
        /// </summary>
        private static Boolean CallInstanceExists(Win32NativeProcess process, String[] args)
        {
            if (process == null || !process.IsAlive)
            {
                return false;
            }
            int message = StaticResources.WT_SHOW;
            nuint wParam = default;
            nint lParam = default;
            MemoryMappedFile memoryMappedFile = null;
            // The loop stops at the first switch that changes the message, so only the first
            // recognized command is sent.
            for (int i = 0, count = args.Length; i < count && message == StaticResources.WT_SHOW; i++)
            {
                switch (args[i])
                {
                    case "--stop-all-servers":
                        message = StaticResources.WT_STOPALLSERVER;
                        break;
                    case "--restart-server":
                        memoryMappedFile = CreateSharedMemoryMappedFileAndStoreString(Environment.CurrentDirectory, out wParam);
                        message = StaticResources.WT_RESTARTSERVER;
                        break;
                    case "--start-server":
                        // A --start-server with no following argument leaves the message as
                        // WT_SHOW and nothing is stored.
                        if ((++i) < count)
                        {
                            memoryMappedFile = CreateSharedMemoryMappedFileAndStoreString(args[i], out wParam);
                            message = StaticResources.WT_STARTSERVER;
                        }
                        break;
                }
            }
            // PostMessage returns without waiting for the target to handle the message, which is
            // why any mapping has to outlive this call.
            User32.PostMessage(MainWindowHelper.FindMainWindow(process.Id), message, (nint)wParam, lParam);
            // A stop request may wait before this process exits; for example "--close-delay=500"
            // sleeps 500 ms. An unparsable or non-positive delay is ignored, and only the first
            // valid one counts.
            if (message == StaticResources.WT_STOPALLSERVER)
            {
                const String prefix = @"--close-delay=";
                Int32 length = prefix.Length;
                for (int i = 0, count = args.Length; i < count; i++)
                {
                    String current = args[i];
                    if (current.StartsWith(prefix) && Int32.TryParse(current.Substring(length), out int delay) && delay > 0)
                    {
                        Thread.Sleep(delay);
                        break;
                    }
                }
            }
            // Keeps the mapping open for one second so the other instance can open it by name.
            // Once every handle is closed, the named mapping no longer exists.
            if (memoryMappedFile != null)
            {
                Thread.Sleep(1000);
                try
                {
                    memoryMappedFile.Dispose();
                }
                catch (Exception ex)
                {
                    const String SourceName = nameof(CallInstanceExists) + "_DisposeMappedFile";
                    // A failed dispose is logged only in debug mode; either way the command counts
                    // as delivered and the method returns true.
                    if (!printNormalExceptions)
                    {
                        return true;
                    }
                    LogExceptionToFile(Path.GetFullPath(@"./unhandled_exceptions.log"), SourceName, ex);
                }
            }
            return true;
        }
        /// <summary>
        /// Opens the mapping named after the sender's process id read-only. The layout is an Int32
        /// character count at offset 0, followed by that many UTF-16 characters from offset 4. A
        /// view size of 0 maps the whole object.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static String OpenSharedMemoryMappedFileAndReadString(nuint id)
        {
            using MemoryMappedFile memoryMappedFile = MemoryMappedFile.OpenExisting(MemoryMappedFileNamePrefix + ToFixedWidthHexString(id), MemoryMappedFileRights.Read, HandleInheritability.None);
            using MemoryMappedViewAccessor viewAccessor = memoryMappedFile.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read);
            int length = viewAccessor.ReadInt32(0);
            // A zero or negative count yields an empty string, so an empty stored value
            // round-trips as empty.
            if (length <= 0)
            {
                return String.Empty;
            }
            ArrayPool<Char> pool = ArrayPool<Char>.Shared;
            // The pooled array may be longer than requested, so only the first length characters
            // are copied and turned into the string.
            Char[] buf = pool.Rent(length);
            try
            {
                viewAccessor.ReadArray<Char>(sizeof(int), buf, 0, length);
                return new String(buf, 0, length);
            }
            finally
            {
                pool.Return(buf);
            }
        }
        /// <summary>
        /// Hex digits indexed by nibble value, used by ToFixedWidthHexString.
        /// </summary>
        private static readonly Char[] NibbleCharacters = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Writes <paramref name="value"/> in the layout OpenSharedMemoryMappedFileAndReadString
        /// reads, in a mapping named after this process's id, which <paramref name="id"/> gives
        /// back. The mapping lives until the returned file is disposed.
        /// </summary>
        private static MemoryMappedFile CreateSharedMemoryMappedFileAndStoreString(String value, out nuint id)
        {
            // The mapping is named after this process's id, and the id is handed back so it can
            // travel as wParam.
            id = (nuint)Process.GetCurrentProcess().Id;
            // The capacity is exactly the 4-byte count plus two bytes per character. For example,
            // "abc" needs 10 bytes.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateNew(MemoryMappedFileNamePrefix + ToFixedWidthHexString(id), sizeof(int) + value.Length * sizeof(Char), MemoryMappedFileAccess.ReadWrite);
            using MemoryMappedViewAccessor viewAccessor = memoryMappedFile.CreateViewAccessor();
            viewAccessor.Write(0, value.Length);
            viewAccessor.WriteArray(sizeof(int), value.ToCharArray(), 0, value.Length);
            return memoryMappedFile;
        }

        /// <summary>All the hex digits of <paramref name="value"/>, two a byte, most significant first.</summary>
        private static String ToFixedWidthHexString(nuint value)
        {
            // Pointer size sets the width: 16 digits in a 64-bit process and 8 in a 32-bit one.
            // Process id 1234 becomes "00000000000004D2" in a 64-bit process.
            Char[] digits = new Char[IntPtr.Size * 2];
            // Fills from the right, one nibble per step, so unused high digits stay '0' and every
            // name has the same length.
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                digits[i] = NibbleCharacters[(int)(value & 0xF)];
                value >>= 4;
            }
            return new String(digits);
        }
        /// <summary>
        /// Applies command-line switches first, then settings. The setting-driven order matters:
        /// the material is resolved before the theme, because a custom theme may override only the
        /// default material.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SafeMain(String settingPath, String[] args)
        {
            for (int i = 0, count = args.Length; i < count; i++)
            {
                switch (args[i])
                {
                    case "--debug":
                        printNormalExceptions = true;
                        ConcreteSettings.UseDebugMode = true;
                        break;
                    case "--startup-running":
                        isStartupRunning = true;
                        // Moving the current directory to the application folder makes relative
                        // paths such as the exception logs resolve there, whatever directory the
                        // launcher used.
                        Environment.CurrentDirectory = Application.StartupPath;
                        break;
                    case "--restart-server":
                        // The starting directory is captured as the server path before the current
                        // directory is moved to the application folder; swapping these two lines
                        // would record the application folder instead.
                        restartServerPath = Environment.CurrentDirectory;
                        Environment.CurrentDirectory = Application.StartupPath;
                        break;
                    case "--start-server":
                        if ((++i) < count)
                        {
                            restartServerPath = args[i];
                        }
                        break;
                    case "--enable-profile-optimization":
                        // The profile folder is created under local application data if missing,
                        // and the JIT profile recorded there speeds up later startups.
                        ProfileOptimization.SetProfileRoot(Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), @"./LorriVo.Windows/")));
                        ProfileOptimization.StartProfile("startup_cache.profile");
                        break;
                }
            }
            // Checked before AppSetting.Initialize runs, so it reflects whether the settings file
            // existed on disk beforehand. A missing file triggers import from the legacy text
            // files; otherwise the version-based upgrade runs.
            Boolean isFirstTime = !File.Exists(settingPath);
            AppSetting setting = AppSetting.Initialize(settingPath);
            if (isFirstTime)
            {
                CheckVersionChange_V1_7(setting);
            }
            else
            {
                CheckVersionChange_V1_8(setting);
            }
            String languagePath = Path.Combine(Application.StartupPath, @"./Languages/");
            if (!Directory.Exists(languagePath))
            {
                // Failing to create the folder is ignored; registration then proceeds with
                // whatever the path holds.
                try
                {
                    Directory.CreateDirectory(languagePath);
                }
                catch (Exception)
                {

                }
            }
            LocalizationProviders.RegisterProviders(languagePath);
            // Each culture is initialized from its embedded resource only when RegisterProvider
            // accepts the provider.
            foreach (ResourcesData currentResource in LorriVo.Windows.Language.Resources.GetLanguageResources())
            {
                FileLocalizationProvider provider = new FileLocalizationProvider(currentResource.Culture);
                if (LocalizationProviders.RegisterProvider(provider, false))
                {
                    provider.Initialize(currentResource.OpenResourceStream);
                }
            }

            // An unknown culture name makes GetCultureInfo throw; that is caught and the current
            // culture is left unchanged.
            String cultureName = setting["userProfile.UILanguage"]?.ToString();
            if (cultureName != null)
            {
                CultureInfo culture;
                try
                {
                    culture = CultureInfo.GetCultureInfo(cultureName);
                }
                catch (Exception)
                {
                    culture = null;
                }
                if (culture != null)
                {
                    LocalizationProviders.CurrentCulture = culture;
                }
            }
            // Each boolean setting is copied only when present and convertible; otherwise the
            // static default stays.
            if (setting["enableClearType"]?.ToBoolean() is Boolean enableClearType)
            {
                StaticResources.enableClearType = enableClearType;
            }
            if (setting["terminateAllActiveServersWhenCrash"]?.ToBoolean() is Boolean terminateFlag)
            {
                StaticResources.terminateAllActiveServersWhenCrash = terminateFlag;
            }
            if (setting["enableServerConsoleStringCompress"]?.ToBoolean() is Boolean enableServerConsoleStringCompress)
            {
                WTCommon.AllowLatin1StringCompression = enableServerConsoleStringCompress;
                StaticResources.enableServerConsoleStringCompress = enableServerConsoleStringCompress;
            }
            if (setting["userProfile.recentChoosedPath"]?.GetValue<String>() is String recentChoosedPath)
            {
                StaticResources.recentChoosedPath = recentChoosedPath;
            }
            // Copies only non-blank paths that exist as directories, packing them to the front of
            // the fixed array and stopping once it is full. With a capacity of 2 and entries a
            // (exists), blank, b (missing), c (exists), the array becomes a, c. StaticExit relies
            // on this packing, since it stops at the first null.
            if (setting["userProfile.javaRecentPaths"] is JsonArray jsonArray)
            {
                String[] recentJavaPaths = StaticResources.recentJavaPaths;
                for (int currentSour = 0, currentDest = 0, count = jsonArray.Count, recentPathsLength = recentJavaPaths.Length; currentSour < count && currentDest < recentPathsLength; currentSour++)
                {
                    if (jsonArray[currentSour].GetValue<String>() is String path && !String.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    {
                        recentJavaPaths[currentDest++] = path;
                    }
                }
            }
            if (setting["userProfile.serverConsoleScrollingBehavior"] is JsonValue scrollingBehaviorValue)
            {
                // Any text other than the two known values falls back to KeepItem.
                LogView.ScrollBehaviors behavior = LogView.ScrollBehaviors.KeepItem;
                if (scrollingBehaviorValue.GetValue<String>() is String behaviorText)
                {
                    switch (behaviorText.ToLower())
                    {
                        case "keep_item":
                            behavior = LogView.ScrollBehaviors.KeepItem;
                            break;
                        case "keep_scrollbar":
                            behavior = LogView.ScrollBehaviors.KeepScrollBar;
                            break;
                    }
                }
                StaticResources.serverConsoleScrollingBehavior = behavior;
            }
            String themesFolder = Path.Combine(Application.StartupPath, @"./Themes/");
            if (!Directory.Exists(themesFolder))
            {
                try
                {
                    Directory.CreateDirectory(themesFolder);
                }
                catch (Exception)
                {

                }
            }
            // With no stored GPU choice, "#none" is used.
            if (setting["userProfile.TargetGPU"]?.GetValue<String>() is String targetGpuName)
            {
                ConcreteSettings.TargetGpuName = targetGpuName;
            }
            else
            {
                ConcreteSettings.TargetGpuName = "#none";
            }
            if (setting["userProfile.UIBlurState"]?.GetValue<String>() is String uiMaterial)
            {
                uiMaterial = uiMaterial.ToLowerAscii();
                // Unrecognized names map to Default. "gaussian" and "legacy_blur" both select
                // Gaussian.
                WindowMaterial param = uiMaterial.ToLowerAscii() switch
                {
                    "default" => WindowMaterial.Default,
                    "mica_alt" => WindowMaterial.MicaAlt,
                    "mica" => WindowMaterial.Mica,
                    "acrylic" => WindowMaterial.Acrylic,
                    "gaussian" or "legacy_blur" => WindowMaterial.Gaussian,
                    "integrated" => WindowMaterial.Integrated,
                    "none" => WindowMaterial.None,
                    _ => WindowMaterial.Default,
                };
                // A material this system does not offer is replaced by Default. isDefaultMaterial
                // then lets a custom theme's preferred material take over further down.
                param = SystemHelper.GetAvailableMaterials().Contains(param) ? param : WindowMaterial.Default;
                ConcreteSettings.WindowMaterial = param;
                StaticResources.isDefaultMaterial = param == WindowMaterial.Default;
            }
            ThemeManager.RegisterThemeProvider(CustomThemeProvider.Instance);
            // The built-in light and dark contexts are initialized before the saved theme is
            // chosen, so either can be selected below.
            if (ThemeManager.TryGetThemeContext("#light", out IThemeContext themeContext))
            {
                ThemingSystem.InitLightTheme(themeContext);
            }
            if (ThemeManager.TryGetThemeContext("#dark", out themeContext))
            {
                ThemingSystem.InitDarkTheme(themeContext);
            }
            if (setting["userProfile.UITheme"]?.GetValue<String>() is String uiTheme)
            {
                // Names starting with "#" are built-in choices: "#light" and "#dark" are fixed,
                // and any other "#" name (such as "#default") means follow the system. Other names
                // are looked up as custom themes.
                if (uiTheme.StartsWith("#"))
                {
                    switch (uiTheme.Substring(1).ToLowerAscii())
                    {
                        case "light":
                            StaticResources.isDefaultTheme = false;
                            ThemeManager.CurrentTheme = DefaultThemeProvider.Instance.LightTheme;
                            break;
                        case "dark":
                            StaticResources.isDefaultTheme = false;
                            ThemeManager.CurrentTheme = DefaultThemeProvider.Instance.DarkTheme;
                            break;
                        default:
                            StaticResources.isDefaultTheme = true;
                            break;
                    }
                }
                else if (ThemeManager.TryGetThemeContext(uiTheme, out IThemeContext nextThemeContext))
                {
                    StaticResources.isDefaultTheme = false;
                    ThemeManager.CurrentTheme = nextThemeContext;
                    if (StaticResources.isDefaultMaterial &&
                        nextThemeContext is CustomThemeContext customThemeContext)
                    {
                        ConcreteSettings.WindowMaterial = customThemeContext.PreferredMaterial;
                    }
                }
                else
                {
                    // An unknown custom theme id falls back to following the system theme.
                    StaticResources.isDefaultTheme = true;
                }
            }
            else
            {
                StaticResources.isDefaultTheme = true;
            }
            // On Windows 10 or later, following the system means reading the apps light/dark
            // preference now; ShowRealWindow adds a filter to track later changes.
            if (StaticResources.isDefaultTheme && SystemHelper.IsWindows10OrHigher())
            {
                ThemeManager.CurrentTheme = FluentHandler.CheckAppsUseLightTheme() ? DefaultThemeProvider.Instance.LightTheme : DefaultThemeProvider.Instance.DarkTheme;
            }
            // Raises the outbound protocol to TLS 1.2 when the configured value is numerically
            // lower.
            if (ServicePointManager.SecurityProtocol < SecurityProtocolType.Tls12)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            // Performs the one-time interop setup for every method of Regex before the UI starts.
            Marshal.PrelinkAll(typeof(Regex));
            ApplicationContext context = new ApplicationContext();
            SplashScreen splashScreen = new SplashScreen(context, LocalizationProviders.GetCurrentProvider());
            // The splash screen is the main form at first. ShowRealWindow swaps in the main
            // window, and because ApplicationContext follows its current MainForm, closing the
            // splash does not end the message loop.
            context.MainForm = splashScreen;
            splashScreen.Show();
            Application.Run(context);
        }
        /// <summary>
        /// Switches the application from the splash screen to the main window, using the server and
        /// scheduled-task lists passed in.
        /// </summary>
        internal static unsafe void ShowRealWindow(ApplicationContext context,
            ILocalizationProvider provider,
            UnwrappableList<Server> initialServerList,
            UnwrappableList<Server> initialModpackServerList,
            UnwrappableList<ScheduledTask> initialScheduledTaskList)
        {
            if (StaticResources.isDefaultTheme && SystemHelper.IsWindows10OrHigher())
            {
                Application.AddMessageFilter(new SystemThemeChangeMessageFilter());
            }
            if (SystemHelper.IsWindows7OrHigher())
            {
                // Registers with Windows so the process is restarted after a crash or hang, but
                // not when it is closed for a patch install or a reboot.
                Kernel32.RegisterApplicationRestart(null, RestartFlags.RestartNoPatch | RestartFlags.RestartNoReboot);
            }
            GC.Collect();
            // The job handle is stored in StaticResources.jobHandle and never closed here, so it
            // closes only when this process ends.
            nint jobHandle = Kernel32.CreateJobObjectW(null, null);
            // With kill-on-job-close set, ending this process, even by crashing, terminates every
            // process that was placed in the job. The current limits are read first so only that
            // one flag is added.
            if (StaticResources.terminateAllActiveServersWhenCrash)
            {
                const Int32 JobObjectLimitKillOnJobClose = 0x2000;
                JobObjectExtendedLimitInformation limitInformation;
                int size = sizeof(JobObjectExtendedLimitInformation);
                if (Kernel32.QueryInformationJobObject(jobHandle, JobObjectInfoClass.ExtendedLimitInformation, &limitInformation, size, null))
                {
                    limitInformation.BasicLimitInformation.LimitFlags |= JobObjectLimitKillOnJobClose;
                    Kernel32.SetInformationJobObject(jobHandle, JobObjectInfoClass.ExtendedLimitInformation, &limitInformation, size);
                }
            }
            StaticResources.jobHandle = jobHandle;
            MainWindow window = MainWindow.Initialize(context, provider, initialServerList, initialModpackServerList, initialScheduledTaskList);
            // Making the main window the context's main form means the message loop now ends when
            // this window closes.
            context.MainForm = window;
            window.Show();
        }

        /// <summary>
        /// Writes the in-memory state back to the settings and saves it. The current version is
        /// written so that CheckVersionChange_V1_8 skips upgrades already applied on the next
        /// start.
        /// </summary>
        public static void StaticExit()
        {
            AppSetting setting = AppSetting.Current;
            setting["appVersion"] = Constants.AppNumericVersionString;
            JavaRuntimeEnvironment javaRuntimeEnvironment = RuntimeEnvironment.JavaDefault;
            // The Java keys are left unchanged when no default runtime is set.
            if (javaRuntimeEnvironment != null)
            {
                setting["java.path"] = javaRuntimeEnvironment.JavaPath;
                setting["java.preArgs"] = javaRuntimeEnvironment.JavaPreArguments;
                setting["java.postArgs"] = javaRuntimeEnvironment.JavaPostArguments;
            }
            javaRuntimeEnvironment = ModpackServer.JavaDefault;
            if (javaRuntimeEnvironment != null)
            {
                setting["modpack.java.path"] = javaRuntimeEnvironment.JavaPath;
                setting["modpack.java.preArgs"] = javaRuntimeEnvironment.JavaPreArguments;
                setting["modpack.java.postArgs"] = javaRuntimeEnvironment.JavaPostArguments;
            }
            try
            {
                setting["userProfile.recentChoosedPath"] = StaticResources.recentChoosedPath;
                JsonArray paths = new JsonArray();
                String[] recentJavaPaths = StaticResources.recentJavaPaths;
                for (int i = 0, pathsLength = recentJavaPaths.Length; i < pathsLength; i++)
                {
                    String path = recentJavaPaths[i];
                    // The array is packed from the front, so the first null marks the end of the
                    // list.
                    if (path == null)
                    {
                        break;
                    }
                    paths.Add(path);
                }
                setting["userProfile.javaRecentPaths"] = paths;
            }
            catch (Exception) { }
            String behaviorValue = null;
            switch (StaticResources.serverConsoleScrollingBehavior)
            {
                case LogView.ScrollBehaviors.KeepItem:
                    behaviorValue = "keep_item";
                    break;
                case LogView.ScrollBehaviors.KeepScrollBar:
                    behaviorValue = "keep_scrollbar";
                    break;
            }
            // Stores null when the behavior is neither known value.
            setting["userProfile.serverConsoleScrollingBehavior"] = behaviorValue;
            setting.SaveSetting();
        }
        private static void CurrentDomain_UnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            // A terminating exception is written to crashes.log, and then FailFast ends the
            // process at once, without running further handlers or finally blocks.
            if (e.IsTerminating)
            {
                LogCrashException(e.ExceptionObject);
                Environment.FailFast(@"LorriVo 發生了災難性的錯誤: " + e.ExceptionObject.GetType().FullName, e.ExceptionObject as Exception);
            }
            else
            {
                // A non-terminating exception is logged only in debug mode.
                LogUnhandledException(e.ExceptionObject);
            }
        }
        /// <summary>
        /// Because of CatchException mode, exceptions on the UI thread arrive here and the
        /// application keeps running after they are logged.
        /// </summary>
        private static void Application_ThreadException(Object sender, ThreadExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception);
        }
        /// <summary>
        /// NoInlining keeps this method's own stack frame, so StackFrame(1) is its real caller. The
        /// caller is recorded as "Type.Method", for example "Program.Application_ThreadException".
        /// Unless force is true, nothing is written outside debug mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogUnhandledException(Object exceptionObject, Boolean force = false)
        {
            if (!force && !printNormalExceptions)
            {
                return;
            }
            MethodBase callerMethodInfo = new StackFrame(1).GetMethod();
            String callerName = callerMethodInfo.DeclaringType.Name + '.' + callerMethodInfo.Name;
            // The relative log path resolves against the current directory, which
            // --startup-running and --restart-server move to the application folder.
            LogExceptionToFile(Path.GetFullPath(@"./unhandled_exceptions.log"), callerName, exceptionObject);
        }
        /// <summary>
        /// Same caller lookup as LogUnhandledException, but it always writes, to crashes.log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogCrashException(Object exceptionObject)
        {
            MethodBase callerMethodInfo = new StackFrame(1).GetMethod();
            String callerName = callerMethodInfo.DeclaringType.Name + '.' + callerMethodInfo.Name;
            LogExceptionToFile(Path.GetFullPath(@"./crashes.log"), callerName, exceptionObject);
        }
        /// <summary>
        /// Builds one entry framed by "-==-" lines: a timestamp, then either the exception's type,
        /// message, stack trace and source, or, for a non-Exception object, its type name, hash
        /// code and ToString text. The text starts in a 2048-character stack buffer. A failed file
        /// write is ignored, so logging never throws from here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static unsafe void LogExceptionToFile(String path, String type, Object exceptionObject)
        {
            StringBuilderTiny builder = new StringBuilderTiny();
            Char* buffer = stackalloc Char[2048];
            builder.SetStartPointer(buffer, 2048);
            builder.Append(@"-==-");
            builder.Append('\n');
            builder.Append($"{DateTime.Now}");
            builder.Append('\n');
            switch (exceptionObject)
            {
                case Exception ex:
                    builder.Append($"|| [{type}] {ex.GetType().FullName} ||");
                    builder.Append('\n');
                    builder.Append($"Message: {ex.Message}");
                    builder.Append('\n');
                    builder.Append($"StackTrace:");
                    builder.Append('\n');
                    builder.Append($"{ex.StackTrace}");
                    builder.Append('\n');
                    builder.Append($"Source:");
                    builder.Append('\n');
                    builder.Append($"{ex.Source}");
                    builder.Append('\n');
                    break;
                default:
                    builder.Append($"||[{type}] Object_{exceptionObject.GetType().FullName}${exceptionObject.GetHashCode()} ||");
                    builder.Append('\n');
                    builder.Append($"ToString: ");
                    builder.Append('\n');
                    builder.Append($"{exceptionObject}");
                    builder.Append('\n');
                    break;
            }
            builder.Append(@"-==-");
            builder.Append('\n');
            try
            {
                File.AppendAllText(path, builder.ToString());
            }
            catch(Exception) { }
            builder.Dispose();
        }
        /// <summary>
        /// Imports settings from the legacy text files into the new settings and saves them. It
        /// runs only when the settings file did not exist before startup.
        /// </summary>
        private static void CheckVersionChange_V1_7(AppSetting setting)
        {
            String startupPath = Application.StartupPath;
            String legacySettingPath = Path.Combine(startupPath, @"manager-setting.txt");
            String legacyServerConfigPath = Path.Combine(startupPath, @"servers.txt");
            if (File.Exists(legacySettingPath))
            {
                using (StreamReader streamReader = new StreamReader(legacySettingPath))
                {
                    String line;
                    Int32 index;
                    // Every "key=value" line is imported; a line with no "=" is passed over.
                    while ((line = streamReader.ReadLine()) != null)
                    if ((index = line.IndexOf('=')) != -1)
                    {
                        String key = line.Substring(0, index);
                        String value = line.Substring(index + 1);
                        switch (key)
                        {
                            // The number is only validated, and the original text is kept.
                            // Example: memory-min=512 followed by memory-max=2048 gives
                            // java.preArgs "-Xms512M -Xmx2048M", with a space added only when
                            // arguments already exist.
                            case @"memory-min":
                                if (!Int32.TryParse(value, out Int32 memoryMin))
                                {
                                    break;
                                }
                                String currentArgumentsMin = setting["java.preArgs"]?.ToString();
                                if (currentArgumentsMin != null)
                                {
                                    currentArgumentsMin += @" ";
                                }
                                currentArgumentsMin += @"-Xms" + value + @"M";
                                setting["java.preArgs"] = currentArgumentsMin;
                                break;
                            case @"memory-max":
                                if (!Int32.TryParse(value, out Int32 memoryMax))
                                {
                                    break;
                                }
                                String currentArgumentsMax = setting["java.preArgs"]?.ToString();
                                if (currentArgumentsMax != null)
                                {
                                    currentArgumentsMax += @" ";
                                }
                                currentArgumentsMax += @"-Xmx" + value + @"M";
                                setting["java.preArgs"] = currentArgumentsMax;
                                break;
                            case @"java-arguments":
                                String currentArguments = setting["java.preArgs"]?.ToString();
                                if (currentArguments != null)
                                {
                                    currentArguments += @" ";
                                }
                                currentArguments += value;
                                setting["java.preArgs"] = currentArguments;
                                break;
                            case @"java-path":
                                setting["java.path"] = value;
                                break;
                            case @"noip-hosts":
                                // The value is parsed as JSON; a result that is not an array is
                                // stored as null.
                                setting["noIP.connectedHosts"] = JsonNode.Parse(value) as JsonArray;
                                break;
                            case @"noip-username":
                                setting["noIP.username"] = value;
                                break;
                            case @"noip-password":
                                setting["noIP.password"] = value;
                                break;
                            // Boolean switches are imported only when the text parses as a
                            // boolean; other values are skipped.
                            case @"show-vanilla-snaps":
                                if (!Boolean.TryParse(value, out Boolean showVanillaUnstableVersion))
                                {
                                    break;
                                }
                                setting["userProfile.showVanillaUnstableVersionOnVersionList"] = JsonValue.Create(showVanillaUnstableVersion);
                                break;
                            case @"custom-forge-ver":
                                if (Boolean.TryParse(value, out Boolean showOldForgeVersion))
                                {
                                    setting["userProfile.showOldForgeVersionOnVersionList"] = JsonValue.Create(showOldForgeVersion);
                                }
                                break;
                        }
                    }
                    streamReader.Close();
                }
            }
            if (File.Exists(legacyServerConfigPath))
            {
                using (StreamReader streamReader = new StreamReader(legacyServerConfigPath))
                {
                    try
                    {
                        // The whole file is parsed as a JSON array of servers. A parse failure is
                        // swallowed and leaves the servers key unset.
                        setting["servers"] = JsonNode.Parse(streamReader.ReadToEnd()) as JsonArray;
                    }
                    catch (Exception)
                    {

                    }
                    streamReader.Close();
                }
            }
            setting.SaveSetting();
        }
        private static void CheckVersionChange_V1_8(AppSetting setting)
        {
            Version currentVersion;
            if (Version.TryParse(setting["appVersion"]?.GetValue<String>() ?? String.Empty, out Version version))
            {
                currentVersion = version;
            }
            else
            {
                currentVersion = new Version(0, 0, 0, 0);
            }
            if (currentVersion >= Constants.AppNumericVersion)
            {
                return;
            }
            if (currentVersion < new Version(1, 8, 3, 418))
            {
                try
                {
                    // Deletes the whole cache folder recursively; a failure is logged only in
                    // debug mode.
                    Directory.Delete(WTCore.CachePath, true);
                }
                catch (Exception ex)
                {
                    const String SourceName = nameof(CheckVersionChange_V1_8) + "_b418";
                    if (printNormalExceptions)
                    {
                        LogExceptionToFile(Path.GetFullPath(@"./unhandled_exceptions.log"), SourceName, ex);
                    }
                }
            }
            if (currentVersion < new Version(1, 8, 4, 466))
            {
                JsonNode uiThemeStateNode = setting["userProfile.UIThemeState"];
                JsonNode uiThemeIDNode = setting["userProfile.UIThemeID"];
                setting["userProfile.UIThemeState"] = null;
                setting["userProfile.UIThemeID"] = null;
                // Merges the old state and id keys into one UITheme value. "Dark" becomes "#dark",
                // and "custom" with id x becomes x. A missing state, a missing custom id or an
                // unknown state gives "#default", which SafeMain treats as following the system
                // theme.
                setting["userProfile.UITheme"] = uiThemeStateNode == null ? @"#default" : (uiThemeStateNode.GetValue<String>().ToLowerAscii() switch
                {
                    "dark" => "#dark",
                    "light" => "#light",
                    "custom" => uiThemeIDNode?.GetValue<String>() ?? @"#default",
                    _ => @"#default",
                });
            }
            // These two conversions are not gated on a version, so they run on every upgrade where
            // the old keys are still present.
            if (setting["userProfile.sendFileToRecycleBin"]?.ToBoolean() is Boolean sendServerFileToRecycleBin)
            {
                setting["userProfile.sendServerFileToRecycleBin"] = sendServerFileToRecycleBin;
                setting["userProfile.sendFileToRecycleBin"] = null;
            }
            if (setting["enableWarpRenderMode"]?.ToBoolean() is Boolean warpFlag)
            {
                // A true flag maps to "#none" and a false one to "#default_minimum_power".
                setting["userProfile.TargetGPU"] = warpFlag ? "#none" : "#default_minimum_power";
            }
            setting.SaveSetting();
        }
        /// <summary>
        /// Installed only when the theme follows the system (ShowRealWindow). It watches the
        /// message that carries the "ImmersiveColorSet" string and reapplies the light or dark
        /// default theme.
        /// </summary>
        private sealed class SystemThemeChangeMessageFilter : IMessageFilter
        {
            public unsafe Boolean PreFilterMessage(ref Message m)
            {
                const Int32 expectedMessage = 0x001A;
                const Int32 reflectedMessageBase = 0x2000;
                const Int32 applicationMessageBase = 0x8000;
                Int32 message = m.Msg;
                // A message number between the reflected base and the application base has the
                // base subtracted, so a reflected copy of the watched message is handled the same
                // way.
                if (message > reflectedMessageBase && message < applicationMessageBase)
                {
                    message -= reflectedMessageBase;
                }
                if (message != expectedMessage)
                {
                    return false;
                }
                nint lParam = m.LParam;
                // lParam is read as a null-terminated UTF-16 string; a zero lParam or any other
                // string is passed on untouched.
                if (lParam == default ||
                    !"ImmersiveColorSet".Equals(new String((Char*)lParam)))
                {
                    return false;
                }
                try
                {
                    ThemeManager.CurrentTheme = FluentHandler.CheckAppsUseLightTheme() ? DefaultThemeProvider.Instance.LightTheme : DefaultThemeProvider.Instance.DarkTheme;
                }
                catch (Exception ex)
                {
                    LogUnhandledException(ex);
                }
                // Returns true even if switching the theme failed, so the message is marked
                // handled and not dispatched further.
                return true;
            }
        }
    }
}
