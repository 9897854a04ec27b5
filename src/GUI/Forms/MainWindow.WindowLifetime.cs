/*
 * Saves the window's state when the program shuts down, and handles the window's startup, focus,
 * hit testing and disposal. RealClosing copies the server lists, the scheduled task order, the
 * DDNS credentials and the UI preferences into AppSetting.Current, then updates the per-user Run
 * registry entry and calls Program.StaticExit. WndProc catches a session-end query, blocks
 * shutdown with a localized reason, and runs RealClosing, ExitApplication and Close on a worker
 * thread. OnShown starts the status timer and either starts the startup servers or restarts one
 * server whose path was passed in through Program.restartServerPath. MarkServerRestart finds a
 * server by its directory in either list and opens or reuses its console through consoleDict.
 */
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Native;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorriVo.Common.Collections;
using LorriVo.Common.Helpers;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Localization;
using static LorriVo.Windows.GUI.Controls.ScheduledTaskList;
using static LorriVo.Windows.GUI.Controls.ServerList;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.DDNS;
using LorriVo.Windows.Native;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;
using ListBox = ConcreteUI.Controls.ListBox;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// If the settings page is open, LoadSettingFromUI runs before any value below is read.
        /// Program.StaticExit runs last, so every setting and the registry entry are written before
        /// the program exits.
        /// </summary>
        private void RealClosing()
        {
            if (CurrentPage == (int)MainPage.Settings)
            {
                LoadSettingFromUI();
            }
            AppSetting setting = AppSetting.Current;
            // This flag is built up across both server lists. Once one server's tag says it runs
            // on system startup, the later tag checks are skipped. The flag decides whether the
            // Run registry value is written or removed.
            bool hasServerRunningOnStartup = false;
            {
                ServerCollection collection = serverList.Servers;
                int count = collection.Count;
                JsonArray jsonArray = new JsonArray();
                for (int i = 0; i < count; i++)
                {
                    Server server = collection[i];
                    // Only the directories are stored, in the collection's order.
                    jsonArray.Add((string)server.ServerDirectory);
                    if (!hasServerRunningOnStartup)
                    {
                        if (server.Tag is ServerMetaTag metaTag && metaTag.IsRunningOnSystemStartup)
                        {
                            hasServerRunningOnStartup = true;
                        }
                    }
                }
                setting["servers"] = jsonArray;
            }
            {
                ServerCollection collection = modpackServerList.Servers;
                int count = collection.Count;
                JsonArray jsonArray = new JsonArray();
                for (int i = 0; i < count; i++)
                {
                    Server server = collection[i];
                    jsonArray.Add((string)server.ServerDirectory);
                    if (!hasServerRunningOnStartup)
                    {
                        if (server.Tag is ServerMetaTag metaTag && metaTag.IsRunningOnSystemStartup)
                        {
                            hasServerRunningOnStartup = true;
                        }
                    }
                }
                setting["modpackServers"] = jsonArray;
            }
            {
                ScheduledTaskCollection collection = scheduledTaskList.Tasks;
                int count = collection.Count;
                JsonArray jsonArray = new JsonArray();
                for (int i = 0; i < count; i++)
                {
                    ScheduledTask task = collection[i];
                    // Only task names are saved, in list order, so the saved array records how the
                    // tasks are arranged.
                    jsonArray.Add((string)task.Name);
                }
                setting["scheduledTaskArrangement"] = jsonArray;
            }
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                // When a server is flagged to start with the system, the writable Run key opened
                // above gets a command line. Otherwise its LorriVo.Windows value is removed.
                // Passing false to DeleteValue means an absent value raises no error.
                if (hasServerRunningOnStartup)
                {
                    string[]? args = Environment.GetCommandLineArgs();
                    int argc = args?.Length ?? 0;
                    string startupString;
                    // argc is 0 when GetCommandLineArgs gives null or an empty array. In that case
                    // the command line is built from Application.ExecutablePath plus the startup
                    // flag.
                    if (argc <= 0)
                    {
                        startupString = string.Format("\"{0}\" --startup-running", Application.ExecutablePath);
                    }
                    else
                    {
                        try
                        {
                            // The first argument is made absolute so the Run entry works whatever
                            // the working directory is. If GetFullPath throws, the original text
                            // is kept. It is then quoted so that spaces in the path survive.
                            args![0] = Path.GetFullPath(args![0]);
                        }
                        catch (Exception) { }
                        args![0] = "\"" + args![0] + "\"";
                        bool shouldPlaceStartupFlagToEnd = true;
                        // The scan starts at index 1 and looks for an existing --startup-running
                        // so the flag is never added twice. For example, ["app.exe", "-x"] becomes
                        // "\"C:\\dir\\app.exe\" -x --startup-running", while ["app.exe",
                        // "--startup-running"] is joined unchanged.
                        for (int i = 1; i < argc; i++)
                        {
                            if (string.Equals(args![i], "--startup-running"))
                            {
                                shouldPlaceStartupFlagToEnd = false;
                                break;
                            }
                        }
                        // Null and whitespace-only arguments are dropped, and the rest are joined
                        // with single spaces. Only the first argument is quoted.
                        startupString = StringHelper.FilteredJoin(' ', str => !string.IsNullOrWhiteSpace(str), args!);
                        if (shouldPlaceStartupFlagToEnd)
                        {
                            startupString += " --startup-running";
                        }
                    }
                    key!.SetValue("LorriVo.Windows", startupString);
                }
                else
                {
                    key!.DeleteValue("LorriVo.Windows", false);
                }
            }
            // The username is always saved. The password, auto-login flag and hosts are kept only
            // while noIPClient exists; otherwise all three are cleared to null. If auto-login is
            // on but no domain is selected, connectedHosts is stored as null.
            setting["noIP.username"] = noIPUsernameBox.Text;
            if (noIPClient != null)
            {
                setting["noIP.password"] = noIPPasswordBox.Text;
                if (noIPAutoLoginCheckBox.Checked)
                {
                    setting["noIP.autoLogin"] = true;
                    string[] items = noIPDomainListBox.SelectedItems;
                    if (items != null && items.Length > 0)
                    {
                        JsonArray array = new JsonArray();
                        for (int i = 0, count = items.Length; i < count; i++)
                        {
                            array.Add(items[i]);
                        }
                        setting["noIP.connectedHosts"] = array;
                    }
                    else
                    {
                        setting["noIP.connectedHosts"] = null;
                    }
                }
                else
                {
                    setting["noIP.autoLogin"] = null;
                }
            }
            else
            {
                setting["noIP.password"] = null;
                setting["noIP.autoLogin"] = null;
                setting["noIP.connectedHosts"] = null;
            }
            // Follows the same rules as the No-IP block: the username is always saved, and the API
            // key, auto-login flag and hosts are kept only while cloudflareClient exists.
            setting["cloudFlare.username"] = cloudFlareUsernameBox.Text;
            if (cloudflareClient != null)
            {
                setting["cloudFlare.apiKey"] = cloudFlareAPIKeyBox.Text;
                if (cloudFlareAutoLoginCheckBox.Checked)
                {
                    setting["cloudFlare.autoLogin"] = true;
                    string[] items = cloudFlareDomainListBox.SelectedItems;
                    if (items != null && items.Length > 0)
                    {
                        JsonArray array = new JsonArray();
                        for (int i = 0, count = items.Length; i < count; i++)
                        {
                            array.Add(items[i]);
                        }
                        setting["cloudFlare.connectedHosts"] = array;
                    }
                    else
                    {
                        setting["cloudFlare.connectedHosts"] = null;
                    }
                }
                else
                {
                    setting["cloudFlare.autoLogin"] = null;
                }
            }
            else
            {
                setting["cloudFlare.autoLogin"] = null;
                setting["cloudFlare.apiKey"] = null;
                setting["cloudFlare.connectedHosts"] = null;
            }
            // Stored as null when no interface has been chosen.
            setting["network-id"] = _currentInterface?.Id;
            setting["userProfile.mainTabIndex"] = CurrentPage;
            setting["userProfile.settingTabIndex"] = (int)_settingPage;
            // Each recycle-bin preference is written only while its firstTimeChoose flag is false;
            // otherwise the stored value is left as it is.
            if (!StaticResources.firstTimeChooseSendServerFileToRecycleBin)
            {
                setting["userProfile.sendServerFileToRecycleBin"] = sendServerFileToRecycleBinBox.Checked;
            }
            if (!StaticResources.firstTimeChooseSendTaskFileToRecycleBin)
            {
                setting["userProfile.sendTaskFileToRecycleBin"] = sendTaskFileToRecycleBinBox.Checked;
            }
            setting["userProfile.showVanillaUnstableVersionOnVersionList"] = StaticResources.showVanillaUnstableVersion;
            setting["userProfile.showOldForgeVersionOnVersionList"] = StaticResources.showOldForgeVersion;
            setting["userProfile.showOldNeoForgeVersionOnVersionList"] = StaticResources.showOldNeoForgeVersion;
            setting["userProfile.showFabricLoaderVersionsOnVersionList"] = StaticResources.showFabricLoaderVersions;
            setting["userProfile.showQuiltLoaderVersionsOnVersionList"] = StaticResources.showQuiltLoaderVersions;
            setting["userProfile.enableServerPropertiesGenerating"] = StaticResources.enableServerPropertiesGenerating;
            setting["userProfile.serverConsoleClearMessageWhenRestart"] = StaticResources.clearServerConsoleMessageWhenRestart;
            setting["userProfile.autoRestartWhenShutdownFromServer"] = StaticResources.autoRestartWhenShutdownFromServer;
            setting["userProfile.showPlayerListInServerConsole"] = StaticResources.showPlayerListInServerConsole;
            setting["userProfile.serverConsoleMaxHistoryCount"] = StaticResources.serverConsoleMaxHistoryCount;
            // Index 0, or -1 when nothing is selected, maps to "#default"; index 1 maps to
            // "#light" and 2 to "#dark". Any higher index stores the box's own text.
            setting["userProfile.UITheme"] = UIThemeBox.SelectedIndex switch
            {
                0 or -1 => "#default",
                1 => "#light",
                2 => "#dark",
                _ => UIThemeBox.Text,
            };
            {
                int selectedIndex = UIBlurBox.SelectedIndex;
                // Index 0 means "default". Index n maps to GetAvailableMaterials()[n - 1], so the
                // box's entries must follow that array's order. For example, index 2 saves the
                // name of the second available material.
                setting["userProfile.UIBlurState"] = selectedIndex == 0 ? "default" : SystemHelper.GetAvailableMaterials()[selectedIndex - 1] switch
                {
                    WindowMaterial.MicaAlt => "mica_alt",
                    WindowMaterial.Mica => "mica",
                    WindowMaterial.Acrylic => "acrylic",
                    WindowMaterial.Gaussian => "legacy_blur",
                    WindowMaterial.Integrated => "integrated",
                    WindowMaterial.None => "none",
                    _ => "default",
                };
            }
            {
                int selectedIndex = UILanguageBox.SelectedIndex;
                // Index 0 stores null; index n stores the name of LocalizationProviders.Cultures[n
                // - 1].
                setting["userProfile.UILanguage"] = selectedIndex == 0 ? null : LocalizationProviders.Cultures[selectedIndex - 1].Name;
            }
            {
                // On OS version 10.0.17134 or later the first four indices are fixed modes; on
                // older versions only indices 0 and 1 are. Any index at or past that count stores
                // the item's text instead. For example, on an older OS index 2 saves Items[2]
                // rather than "#default_minimum_power".
                int selectedIndex = graphicsAccelerationModeBox.SelectedIndex, maxModeCount = Environment.OSVersion.Version >= new Version(10, 0, 17134) ? 4 : 2;
                setting["userProfile.TargetGPU"] = selectedIndex >= maxModeCount ? graphicsAccelerationModeBox.Items[selectedIndex] : selectedIndex switch
                {
                    1 => "#default",
                    2 => "#default_minimum_power",
                    3 => "#default_high_performance",
                    _ => "#none",
                };
            }

            // Memory settings are saved only while the settings page is showing. The second call
            // passes true and covers the modpack Java defaults.
            if (CurrentPage == (int)MainPage.Settings)
            {
                MemoryCalculationUtils.SaveMemInfo(RuntimeEnvironment.JavaDefault, memMaxBox, memMinBox, javaPreArgList, false);
                MemoryCalculationUtils.SaveMemInfo(ModpackServer.JavaDefault, memMaxBox2, memMinBox2, javaPreArgList2, true);
            }
            Program.StaticExit();
        }
        /// <summary>
        /// On the DDNS settings page, a plain Tab toggles focus between each username box and its
        /// matching password or API key box, so Tab stays within one pair. Any other focused
        /// element gets the base handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (CurrentPage == (int)MainPage.Settings && CurrentSettingPage == SettingPage.DDNS && e.KeyCode == Keys.Tab && e.Modifiers == Keys.None)
            {
                UIElement focusedElement = FocusedElement;
                if (ReferenceEquals(focusedElement, noIPUsernameBox))
                {
                    ChangeFocusElement(noIPPasswordBox);
                }
                else if (ReferenceEquals(focusedElement, noIPPasswordBox))
                {
                    ChangeFocusElement(noIPUsernameBox);
                }
                else if (ReferenceEquals(focusedElement, cloudFlareUsernameBox))
                {
                    ChangeFocusElement(cloudFlareAPIKeyBox);
                }
                else if (ReferenceEquals(focusedElement, cloudFlareAPIKeyBox))
                {
                    ChangeFocusElement(cloudFlareUsernameBox);
                }
                else base.OnKeyDown(e);
                return;
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// The status timer fires at once and then every 1000 ms. Jump list generation is queued
        /// with BeginInvoke, so it runs after OnShown returns. Interlocked.Exchange reads
        /// restartServerPath and clears it in one step, so a pending restart is handled only once,
        /// and only when the program was not started in startup mode.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new SingletonAppMessageFilter(this).Register();
            StatusCheckingTimer?.Change(0, 1000);
            BeginInvoke((Action)(() => ShellHelper.GenerateJumpList(this)));
            if (Program.isStartupRunning)
            {
                StartServerWhenStartup();
            }
            else if (Interlocked.Exchange(ref Program.restartServerPath, null) is string serverPath && serverPath.Length > 0)
            {
                RestartServerWhenStartupAsync(serverPath);
            }
            UpdateJavaInfoAsync();
        }
        /// <summary>
        /// Waits 100 ms, then queues MarkServerRestart on the UI thread with setRestartFlag false,
        /// which opens the console or brings an existing one briefly to the top.
        /// </summary>
        private async void RestartServerWhenStartupAsync(string serverPath)
        {
            await Task.Delay(100);
            BeginInvoke((Action)(() => MarkServerRestart(serverPath, false)));
        }
        /// <summary>
        /// A point inside the about button's rectangle that the base reports as caption is returned
        /// as NoWhere, so it is not handled as caption.
        /// </summary>
        protected override HitTestValue CustomHitTest(in PointF point)
        {
            HitTestValue hitTest = base.CustomHitTest(point);
            if (hitTest == HitTestValue.Caption && aboutButtonRect.Contains(point))
            {
                return HitTestValue.NoWhere;
            }
            return hitTest;
        }
        /// <summary>
        /// Only message 0x11 is intercepted, and only when bit 0x40000000 of LParam is clear. Every
        /// other case falls through to base.WndProc.
        /// </summary>
        protected override unsafe void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case 0x11:
                    if ((((long)m.LParam) & 0x40000000) != 0x40000000)
                    {
                        IntPtr handle = Handle;
                        // The fixed statement pins the localized message string so it can be
                        // passed to ShutdownBlockReasonCreate as a native pointer.
                        fixed (char* shutdownReason = _localizationProvider["message.shutdown_delay_message"])
                        {
                            User32.ShutdownBlockReasonCreate(handle, shutdownReason);
                        }
                        // Unhooking MainWindow_FormClosing means the Close at the end of the
                        // worker task does not go through that handler again. The saving, exit and
                        // unblocking steps run in that order on a thread-pool thread, while the
                        // message returns zero at once without calling the base.
                        FormClosing -= MainWindow_FormClosing;
                        Task.Run(() =>
                        {
                            RealClosing();
                            ExitApplication();
                            User32.ShutdownBlockReasonDestroy(handle);
                            Close();
                        });
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// When called from another thread, WakeUp re-queues itself on the UI thread and stops. On
        /// the UI thread it restores a minimized window, switches to the desktop of the current
        /// thread, and activates the window.
        /// </summary>
        public void WakeUp()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)WakeUp);
                return;
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            User32.SwitchDesktop(User32.GetThreadDesktop(Kernel32.GetCurrentThreadId()));
            Activate();
        }
        public void StopAllServer()
        {
            // consoleDict values can be null or disposed; only live consoles are asked to stop
            // their server.
            foreach (ServerConsole? console in consoleDict.Values)
            {
                if (console is ServerConsole serverConsole && !serverConsole.IsDisposed)
                {
                    serverConsole.StopServer();
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void MarkServerRestart(string serverDir, bool setRestartFlag)
        {
            serverDir = Path.GetFullPath(serverDir);
            Server? server = serverList.Servers.Find(s => StringHelper.SafePathEquals(serverDir, s.ServerDirectory));
            if (server != null)
            {
                MarkServerRestart(server, setRestartFlag);
                return;
            }
            server = modpackServerList.Servers.Find(s => StringHelper.SafePathEquals(serverDir, s.ServerDirectory));
            if (server != null)
            {
                MarkServerRestart(server, setRestartFlag);
                return;
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MarkServerRestart(Server server, bool setRestartFlag)
        {
            StrongBox<bool> isNew = new(false);
            ServerConsole serverConsole = consoleDict.AddOrUpdate(server, CreateConsoleWindowFactory, UpdateConsoleWindowFactory, isNew);
            if (isNew.Value)
            {
                serverConsole.FormClosed += ServerConsole_FormClosed;
                if (InvokeRequired)
                {
                    BeginInvoke((Action<ServerConsole>)((val) => val.Show()), serverConsole);
                }
                else
                {
                    serverConsole.Show();
                }
                return;
            }
            if (setRestartFlag)
            {
                serverConsole.MarkRestart(true);
            }
            else
            {
                serverConsole.MarkRestart(false);
                serverConsole.ShortTopMostWindow();
            }
        }
        /// <summary>
        /// Builds a popup listing each network interface's description and centres it on the page.
        /// The interface that is currently used is checked by reference. Sizes are rounded up from
        /// the measured text. For example, a max height of 15.3 gives itemHeight 16, and five items
        /// give a height of (16 + 2) * 5 = 90. A max width of 200.2 gives 201 + 24 + 16 = 241. Each
        /// size is capped at half the page.
        /// </summary>
        private void ChooseNetworkInterface_Click(object sender, EventArgs e)
        {
            PopupPanel panel = new PopupPanel(this);
            panel.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Right) / 2 - panel.GetLayoutReference(LayoutProperty.Width) / 2);
            panel.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Bottom) / 2 - panel.GetLayoutReference(LayoutProperty.Height) / 2);
            ListBox listBox = new ListBox(this) { Mode = ListBoxMode.Any };
            listBox.SetLayoutVariable(LayoutProperty.Left, panel.GetLayoutReference(LayoutProperty.Left));
            listBox.SetLayoutVariable(LayoutProperty.Top, panel.GetLayoutReference(LayoutProperty.Top));
            listBox.SetLayoutVariable(LayoutProperty.Right, panel.GetLayoutReference(LayoutProperty.Right));
            listBox.SetLayoutVariable(LayoutProperty.Bottom, panel.GetLayoutReference(LayoutProperty.Bottom));
            panel.AddChild(listBox);
            NetworkInterface currentInterface = _currentInterface;
            NetworkInterface[] interfaceArray = _networkInterfaces;
            int count = interfaceArray.Length;
            IList<string> items = listBox.Items;
            float maxWidth = 0F, maxHeight = 0F;
            DWriteTextFormat textFormat = SharedResources.DWriteFactory.CreateTextFormat(CurrentTheme.FontName, listBox.FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            textFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            for (int i = 0; i < count; i++)
            {
                NetworkInterface networkInterface = interfaceArray[i];
                string text = networkInterface.Description;
                items.Add(text);
                SizeF textSize = GraphicsUtils.MeasureTextSizeF(text, textFormat);
                maxWidth = Math.Max(maxWidth, textSize.Width);
                maxHeight = Math.Max(maxHeight, textSize.Height);
                if (ReferenceEquals(currentInterface, networkInterface))
                {
                    listBox.SetChecked(i, true);
                }
            }
            // The text format is needed only for measuring, so it is disposed before the layout
            // sizes are set.
            textFormat.Dispose();
            int itemHeight = (int)maxHeight + (maxHeight > (int)maxHeight ? 1 : 0);
            int height = (itemHeight + 2) * count;
            int width = (int)maxWidth + (maxWidth > (int)maxWidth ? 1 : 0) + 24 + itemHeight;
            panel.SetLayoutVariable(LayoutProperty.Height, LayoutVariable.Min(height, LayoutVariable.PageReference(LayoutProperty.Bottom) / 2));
            panel.SetLayoutVariable(LayoutProperty.Width, LayoutVariable.Min(width, LayoutVariable.PageReference(LayoutProperty.Right) / 2));
            // interfaceArray is the array captured when the popup opened, so the selected index
            // matches the list shown. Only the first selected index is used. A selection change
            // sets _currentInterface and calls UpdateNetworkInformation(false); an empty selection
            // is ignored.
            listBox.SelectedIndicesChanged += (obj, args) =>
            {
                if (!(obj is ListBox thisListBox))
                {
                    return;
                }
                int[] indices = thisListBox.SelectedIndices;
                if (indices.Length < 1)
                {
                    return;
                }
                _currentInterface = interfaceArray[indices[0]];
                UpdateNetworkInformation(false);
            };
            ChangeOverlayElement(panel);
        }
        /// <summary>
        /// Runs the external address check with true on a thread-pool thread, so the click handler
        /// does not wait for it.
        /// </summary>
        private void UpdateIPInformation_Click(object sender, EventArgs e)
        {
            Task.Run(UpdateIPInformation);
        }
        private void UpdateIPInformation()
        {
            ExternalAddressCheck(true);
        }
        /// <summary>
        /// Releases ime, the taskbar manager and the page elements before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ime?.Dispose();
            _taskbarManager?.Dispose();
            DisposeElements(pageElements);
            base.Dispose(disposing);
        }
        /// <summary>
        /// Setting the same page does nothing. A change is made while the rendering controller is
        /// locked and sets isSettingPageChanged. If no controller exists, the fields are set
        /// without locking.
        /// </summary>
        private SettingPage CurrentSettingPage
        {
            get
            {
                return _settingPage;
            }
            set
            {
                if (_settingPage == value)
                {
                    return;
                }
                RenderingController controller = GetRenderingController();
                controller?.Lock();
                _settingPage = value;
                isSettingPageChanged = true;
                controller?.Unlock();
            }
        }
        /// <summary>
        /// Each page id is replaced in place by the localized text for "main_window.page." plus
        /// that id. The titles come back in the order status, servers, modpack servers, scheduled
        /// tasks, settings.
        /// </summary>
        private static string[] GetMenuTitles(ILocalizationProvider provider)
        {
            string[] resultArr = new string[] { "status", "servers", "modpack_servers", "scheduled_tasks", "settings" };
            for (int i = 0, count = resultArr.Length; i < count; i++)
            {
                resultArr[i] = provider["main_window.page." + resultArr[i]];
            }
            return resultArr;
        }
    }
}
