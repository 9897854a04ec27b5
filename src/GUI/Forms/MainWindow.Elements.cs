/*
 * Builds and wires the main window's controls at startup in one long method of a partial class. It
 * creates the window handle, runs each settings and list page builder, attaches button handlers,
 * and moves any pending server, modpack server and scheduled task lists into their list controls.
 * It then reads stored settings into checkboxes, text boxes and combo boxes, mirroring most of
 * them into StaticResources, and only afterwards attaches the change handlers that write new
 * values back. Saved No-IP and Cloudflare logins are refilled and may start an auto login that is
 * not awaited. It ends by hooking list, search, combo box and domain list events and calling the
 * network availability routine once.
 */
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LorriVo.Common;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Extensions;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;

#pragma warning disable IDE1006 // 命名樣式

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        protected sealed override void InitializeElements()
        {
            // The handle is created before anything else; the tooltip, input method and taskbar
            // objects set up next are all handed this window.
            this.CreateHandle();
            this.ToolTip.ParentWindow = this;
            this.ToolTip.ControlWindow = this;
            // Local alias of the provider, used for every localized string looked up further down.
            var localizationProvider = _localizationProvider;
            ime = new InputMethod(this);
            _taskbarManager = new TaskbarManager(this);

            // The page builders run before any wiring below, which reaches the page controls
            // through their fields.
            InitializeStatusPageElements();
            InitializeServerListPageElements();
            InitializeModpackServerListPageElements();
            InitializeScheduledTaskListPageElements();
            InitializeGenericsSettingPageElements();
            InitializeWindowSettingPageElements();
            InitializeJavaEnvSettingPageElements();
            InitializeDDNSSettingPageElements();
            InitializeAdvancedSettingPageElements();

            // The history count box only accepts digits or an empty text, so the value read back
            // from it is a non-negative number or nothing.
            serverConsoleMaxHistoryCountBox.TextChanging += GlobalEventHandlers.TextChangingEventHandler_JustNumericsOrEmpty;
            javaSelectButton.Click += JavaSelectButton_Click;
            javaResetButton.Click += JavaResetButton_Click;
            serverCreatingButton.Click += ServerCreatingButton_Click;
            modpackServerCreatingButton.Click += ModpackServerCreatingButton_Click;
            scheduledTaskCreatingButton.Click += ScheduledTaskCreatingButton_Click;
            serverImportButton.Click += ServerImportButton_Click;
            modpackServerImportButton.Click += ModpackServerImportButton_Click;
            scheduledTaskImportButton.Click += ScheduledTaskImportButton_Click;
            javaArgsCheckButton.Click += JavaArgsCheckButton_Click;
            javaArgsEditButton.Click += JavaArgsEditButton_Click;
            // The second pair of Java argument buttons shares the same handlers as the first pair.
            javaArgsCheckButton2.Click += JavaArgsCheckButton_Click;
            javaArgsEditButton2.Click += JavaArgsEditButton_Click;
            noIPLoginButton.Click += NoIPLoginButton_Click;
            cloudFlareLoginButton.Click += CloudFlareLoginButton_Click;
            // The pattern test fails for null, so a missing pending list is skipped just like an
            // empty one.
            if (_initialServerList is UnwrappableList<LorriVo.Core.Server> initialServerList)
            {
                if (initialServerList.Count > 0)
                {
                    serverList.Servers.AddRange(initialServerList);
                    // The pending list is emptied once its items are in the control, so the
                    // servers are held by the list control alone from here on.
                    initialServerList.Clear();
                }
            }
            if (_initialModpackServerList is UnwrappableList<LorriVo.Core.Server> initialModpackServerList)
            {
                if (initialModpackServerList.Count > 0)
                {
                    modpackServerList.Servers.AddRange(initialModpackServerList);
                    initialModpackServerList.Clear();
                }
            }
            // Scheduled tasks follow the same move-then-clear rule as the two server lists above.
            if (_initialScheduledTaskList is UnwrappableList<ScheduledTask> initialScheduledTaskList)
            {
                if (initialScheduledTaskList.Count > 0)
                {
                    scheduledTaskList.Tasks.AddRange(initialScheduledTaskList);
                    initialScheduledTaskList.Clear();
                }
            }
            // This instance is captured by the show/enable handlers further down; the two handlers
            // just below instead read AppSetting.Current again each time they fire.
            AppSetting appSetting = AppSetting.Current;
            enableTerminateAllActiveServersWhenCrashBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                // Any sender that is not a ConcreteUI checkbox is ignored, so nothing is written.
                if (!(sender is ConcreteUI.Controls.CheckBox cb))
                {
                    return;
                }
                AppSetting.Current["terminateAllActiveServersWhenCrash"] = cb.Checked;
            };
            enableServerConsoleStringCompressBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                if (!(sender is ConcreteUI.Controls.CheckBox cb))
                {
                    return;
                }
                AppSetting.Current["enableServerConsoleStringCompress"] = cb.Checked;
            };

            // Saved logins are restored only when both the name and the secret are present. Auto
            // login runs immediately with a null sender, after the boxes are filled.
            string noIPUsername = appSetting["noIP.username"]?.GetValue<string>();
            // The password is read only when a user name was stored; if either value is missing
            // the boxes stay as they are.
            if (noIPUsername != null)
            {
                string noIPPassword = appSetting["noIP.password"]?.GetValue<string>();
                if (noIPPassword != null && noIPUsername != null && noIPPassword != null)
                {
                    noIPUsernameBox.Text = noIPUsername;
                    noIPPasswordBox.Text = noIPPassword;
                    // A missing or false autoLogin entry both skip the automatic login, because
                    // only an exact true passes.
                    if (appSetting["noIP.autoLogin"]?.ToBoolean() == true)
                    {
                        noIPAutoLoginCheckBox.Checked = true;
                        // The login context signs in with a null sender, so the saved hosts are
                        // checked again; it leaves one Click handler on the button, as a click does.
                        noIPLoginButton.Click -= NoIPLoginButton_Click;
                        // The returned task is discarded and not awaited, so initialization
                        // carries on without waiting for the login.
                        _ = new NoIPLoginContext { _this = this, username = noIPUsername, password = noIPPassword }.LoginAsync();
                    }
                }
            }
            // Cloudflare uses the same rules as No-IP: both the name and the API key must be
            // stored, and autoLogin must be true.
            string cloudFlareUsername = appSetting["cloudFlare.username"]?.GetValue<string>();
            if (cloudFlareUsername != null)
            {
                string cloudFlareAPIKey = appSetting["cloudFlare.apiKey"]?.GetValue<string>();
                if (cloudFlareAPIKey != null && cloudFlareUsername != null && cloudFlareAPIKey != null)
                {
                    cloudFlareUsernameBox.Text = cloudFlareUsername;
                    cloudFlareAPIKeyBox.Text = cloudFlareAPIKey;
                    if (appSetting["cloudFlare.autoLogin"]?.ToBoolean() == true)
                    {
                        cloudFlareAutoLoginCheckBox.Checked = true;
                        // Removed here for the same reason given for the No-IP button above.
                        cloudFlareLoginButton.Click -= CloudFlareLoginButton_Click;
                        _ = new CloudflareLoginContext { _this = this, username = cloudFlareUsername, apiKey = cloudFlareAPIKey }.LoginAsync();
                    }
                }
            }
            // Only a stored main tab index from 0 to 4 is used; a missing, non-integer or
            // out-of-range value opens page 0, so a stored 7 falls back to 0.
            if (appSetting["userProfile.mainTabIndex"]?.ToInteger() is int mainTabIndex &&
                mainTabIndex >= 0 && mainTabIndex <= 4)
            {
                CurrentPage = mainTabIndex;
            }
            else
            {
                CurrentPage = 0;
            }
            // A setting page index from 0 to 4 is cast to SettingPage; anything else opens the
            // Java environment page.
            if (appSetting["userProfile.settingTabIndex"]?.ToInteger() is int settingTabIndex &&
                settingTabIndex >= 0 && settingTabIndex <= 4)
            {
                CurrentSettingPage = (SettingPage)settingTabIndex;
            }
            else
            {
                CurrentSettingPage = SettingPage.JavaEnv;
            }
            // With no stored choice the box starts unchecked and the first-time flag is raised,
            // marking that the user has not decided yet.
            if (appSetting["userProfile.sendServerFileToRecycleBin"]?.ToBoolean() is bool sendServerFileToRecycleBin)
            {
                sendServerFileToRecycleBinBox.Checked = sendServerFileToRecycleBin;
            }
            else
            {
                sendServerFileToRecycleBinBox.Checked = false;
                StaticResources.firstTimeChooseSendServerFileToRecycleBin = true;
            }
            // The handler is attached only after the box has its initial value, so that assignment
            // cannot clear the first-time flag; any later change clears it.
            sendServerFileToRecycleBinBox.CheckedChanged += static delegate (object sender, EventArgs e)
            {
                StaticResources.firstTimeChooseSendServerFileToRecycleBin = false;
            };
            // The task file option follows the same first-time rule as the server file option
            // above.
            if (appSetting["userProfile.sendTaskFileToRecycleBin"]?.ToBoolean() is bool sendTaskFileToRecycleBin)
            {
                sendTaskFileToRecycleBinBox.Checked = sendTaskFileToRecycleBin;
            }
            else
            {
                sendTaskFileToRecycleBinBox.Checked = false;
                StaticResources.firstTimeChooseSendTaskFileToRecycleBin = true;
            }
            sendTaskFileToRecycleBinBox.CheckedChanged += static delegate (object sender, EventArgs e)
            {
                StaticResources.firstTimeChooseSendTaskFileToRecycleBin = false;
            };
            // Each version list option is copied both into StaticResources and into its checkbox;
            // a missing value means off.
            if (appSetting["userProfile.showVanillaUnstableVersionOnVersionList"]?.ToBoolean() is bool showVanillaUnstableVersion)
            {
                StaticResources.showVanillaUnstableVersion = showVanillaUnstableVersion;
                showVanillaUnstableVersionBox.Checked = showVanillaUnstableVersion;
            }
            else
            {
                StaticResources.showVanillaUnstableVersion = false;
                showVanillaUnstableVersionBox.Checked = false;
            }
            if (appSetting["userProfile.showOldForgeVersionOnVersionList"]?.ToBoolean() is bool showOldForgeVersion)
            {
                StaticResources.showOldForgeVersion = showOldForgeVersion;
                showOldForgeVersionBox.Checked = showOldForgeVersion;
            }
            else
            {
                StaticResources.showOldForgeVersion = false;
                showOldForgeVersionBox.Checked = false;
            }
            if (appSetting["userProfile.showOldNeoForgeVersionOnVersionList"]?.ToBoolean() is bool showOldNeoForgeVersion)
            {
                StaticResources.showOldNeoForgeVersion = showOldNeoForgeVersion;
                showOldNeoForgeVersionBox.Checked = showOldNeoForgeVersion;
            }
            else
            {
                StaticResources.showOldNeoForgeVersion = false;
                showOldNeoForgeVersionBox.Checked = false;
            }
            if (appSetting["userProfile.showFabricLoaderVersionsOnVersionList"]?.ToBoolean() is bool showFabricLoaderVersions)
            {
                StaticResources.showFabricLoaderVersions = showFabricLoaderVersions;
                showFabricLoaderVersionBox.Checked = showFabricLoaderVersions;
            }
            else
            {
                StaticResources.showFabricLoaderVersions = false;
                showFabricLoaderVersionBox.Checked = false;
            }
            if (appSetting["userProfile.showQuiltLoaderVersionsOnVersionList"]?.ToBoolean() is bool showQuiltLoaderVersions)
            {
                StaticResources.showQuiltLoaderVersions = showQuiltLoaderVersions;
                showQuiltLoaderVersionBox.Checked = showQuiltLoaderVersions;
            }
            else
            {
                StaticResources.showQuiltLoaderVersions = false;
                showQuiltLoaderVersionBox.Checked = false;
            }
            // Unlike the other options, generating server properties defaults to on when nothing
            // is stored.
            if (appSetting["userProfile.enableServerPropertiesGenerating"]?.ToBoolean() is bool enableServerPropertiesGenerating)
            {
                StaticResources.enableServerPropertiesGenerating = enableServerPropertiesGenerating;
                enableServerPropertiesGeneratingBox.Checked = enableServerPropertiesGenerating;
            }
            else
            {
                StaticResources.enableServerPropertiesGenerating = true;
                enableServerPropertiesGeneratingBox.Checked = true;
            }
            if (appSetting["userProfile.serverConsoleClearMessageWhenRestart"]?.ToBoolean() is bool clearServerConsoleMessageWhenRestart)
            {
                StaticResources.clearServerConsoleMessageWhenRestart = clearServerConsoleMessageWhenRestart;
                clearServerConsoleMessageWhenRestartBox.Checked = clearServerConsoleMessageWhenRestart;
            }
            else
            {
                StaticResources.clearServerConsoleMessageWhenRestart = false;
                clearServerConsoleMessageWhenRestartBox.Checked = false;
            }
            if (appSetting["userProfile.autoRestartWhenShutdownFromServer"]?.ToBoolean() is bool autoRestartWhenShutdownFromServer)
            {
                StaticResources.autoRestartWhenShutdownFromServer = autoRestartWhenShutdownFromServer;
                autoRestartWhenShutdownFromServerBox.Checked = autoRestartWhenShutdownFromServer;
            }
            else
            {
                StaticResources.autoRestartWhenShutdownFromServer = false;
                autoRestartWhenShutdownFromServerBox.Checked = false;
            }
            if (appSetting["userProfile.showPlayerListInServerConsole"]?.ToBoolean() is bool showPlayerListInServerConsole)
            {
                StaticResources.showPlayerListInServerConsole = showPlayerListInServerConsole;
                showPlayerListInServerConsoleBox.Checked = showPlayerListInServerConsole;
            }
            else
            {
                StaticResources.showPlayerListInServerConsole = false;
                showPlayerListInServerConsoleBox.Checked = false;
            }
            // These handlers are attached only after every box above has its stored value. Each
            // one compares the box with the StaticResources copy and returns when they match, so a
            // change that leaves the value the same writes nothing to the settings.
            showVanillaUnstableVersionBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showVanillaUnstableVersion = showVanillaUnstableVersionBox.Checked;
                if (showVanillaUnstableVersion == StaticResources.showVanillaUnstableVersion)
                {
                    return;
                }
                StaticResources.showVanillaUnstableVersion = showVanillaUnstableVersion;
                // The key written back is the same key read at startup, so the choice is restored
                // on the next run.
                appSetting["userProfile.showVanillaUnstableVersionOnVersionList"] = showVanillaUnstableVersion;
            };
            // Same compare-then-store pattern as the vanilla unstable version handler.
            showOldForgeVersionBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showOldForgeVersion = showOldForgeVersionBox.Checked;
                if (showOldForgeVersion == StaticResources.showOldForgeVersion)
                {
                    return;
                }
                StaticResources.showOldForgeVersion = showOldForgeVersion;
                appSetting["userProfile.showOldForgeVersionOnVersionList"] = showOldForgeVersion;
            };
            showOldNeoForgeVersionBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showOldNeoForgeVersion = showOldNeoForgeVersionBox.Checked;
                if (showOldNeoForgeVersion == StaticResources.showOldNeoForgeVersion)
                {
                    return;
                }
                StaticResources.showOldNeoForgeVersion = showOldNeoForgeVersion;
                appSetting["userProfile.showOldNeoForgeVersionOnVersionList"] = showOldNeoForgeVersion;
            };
            showFabricLoaderVersionBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showFabricLoaderVersions = showFabricLoaderVersionBox.Checked;
                if (showFabricLoaderVersions == StaticResources.showFabricLoaderVersions)
                {
                    return;
                }
                StaticResources.showFabricLoaderVersions = showFabricLoaderVersions;
                appSetting["userProfile.showFabricLoaderVersionsOnVersionList"] = showFabricLoaderVersions;
            };
            showQuiltLoaderVersionBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showQuiltLoaderVersions = showQuiltLoaderVersionBox.Checked;
                if (showQuiltLoaderVersions == StaticResources.showQuiltLoaderVersions)
                {
                    return;
                }
                StaticResources.showQuiltLoaderVersions = showQuiltLoaderVersions;
                appSetting["userProfile.showQuiltLoaderVersionsOnVersionList"] = showQuiltLoaderVersions;
            };
            // Same pattern, kept separate because each option has its own StaticResources field
            // and settings key.
            enableServerPropertiesGeneratingBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool enableServerPropertiesGenerating = enableServerPropertiesGeneratingBox.Checked;
                if (enableServerPropertiesGenerating == StaticResources.enableServerPropertiesGenerating)
                {
                    return;
                }
                StaticResources.enableServerPropertiesGenerating = enableServerPropertiesGenerating;
                appSetting["userProfile.enableServerPropertiesGenerating"] = enableServerPropertiesGenerating;
            };
            clearServerConsoleMessageWhenRestartBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool clearServerConsoleMessageWhenRestart = clearServerConsoleMessageWhenRestartBox.Checked;
                if (clearServerConsoleMessageWhenRestart == StaticResources.clearServerConsoleMessageWhenRestart)
                {
                    return;
                }
                StaticResources.clearServerConsoleMessageWhenRestart = clearServerConsoleMessageWhenRestart;
                appSetting["userProfile.serverConsoleClearMessageWhenRestart"] = clearServerConsoleMessageWhenRestart;
            };
            // Same compare-then-store pattern for the auto restart option.
            autoRestartWhenShutdownFromServerBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool autoRestartWhenShutdownFromServer = autoRestartWhenShutdownFromServerBox.Checked;
                if (autoRestartWhenShutdownFromServer == StaticResources.autoRestartWhenShutdownFromServer)
                {
                    return;
                }
                StaticResources.autoRestartWhenShutdownFromServer = autoRestartWhenShutdownFromServer;
                appSetting["userProfile.autoRestartWhenShutdownFromServer"] = autoRestartWhenShutdownFromServer;
            };
            // Same compare-then-store pattern for the player list option.
            showPlayerListInServerConsoleBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                bool showPlayerListInServerConsole = showPlayerListInServerConsoleBox.Checked;
                if (showPlayerListInServerConsole == StaticResources.showPlayerListInServerConsole)
                {
                    return;
                }
                StaticResources.showPlayerListInServerConsole = showPlayerListInServerConsole;
                appSetting["userProfile.showPlayerListInServerConsole"] = showPlayerListInServerConsole;
            };
            // A stored count must be a non-negative integer; values above Limits.MaxArrayLength
            // are clamped to that limit, and a missing or negative value falls back to 65536. For
            // example, a stored -5 gives 65536, and a stored 100 stays 100.
            if (appSetting["userProfile.serverConsoleMaxHistoryCount"]?.ToInteger() is int serverConsoleMaxHistoryCount && serverConsoleMaxHistoryCount >= 0)
            {
                if (serverConsoleMaxHistoryCount > Limits.MaxArrayLength)
                {
                    StaticResources.serverConsoleMaxHistoryCount = Limits.MaxArrayLength;
                    // The text box shows the clamped value rather than the stored one, so it
                    // always matches what StaticResources holds.
                    serverConsoleMaxHistoryCountBox.Text = Limits.MaxArrayLength.ToString();
                }
                else
                {
                    StaticResources.serverConsoleMaxHistoryCount = serverConsoleMaxHistoryCount;
                    serverConsoleMaxHistoryCountBox.Text = serverConsoleMaxHistoryCount.ToString();
                }
            }
            else
            {
                StaticResources.serverConsoleMaxHistoryCount = 65536;
                serverConsoleMaxHistoryCountBox.Text = "65536";
            }
            // The first three theme entries are fixed: system, light and dark, in that order; the
            // indexes 1 and 2 are relied on just below.
            string[] uiThemes = new string[]
            {
                "system",
                "light",
                "dark"
            };
            bool autoSwitchSupported = SystemHelper.IsWindows10OrHigher();
            if (autoSwitchSupported)
            {
                // On Windows 10 or later the system entry uses the key theme.system.auto_switch
                // instead of theme.system.
                uiThemes[0] += ".auto_switch";
            }
            // Keys become localized names here, so the Format calls below get the localized light
            // and dark names as their argument.
            for (int i = 0, length = uiThemes.Length; i < length; i++)
            {
                uiThemes[i] = localizationProvider["theme." + uiThemes[i]];
            }
            if (autoSwitchSupported)
            {
                // The system entry is formatted with the light or dark name, picked by what
                // FluentHandler reports for the apps theme.
                uiThemes[0] = string.Format(uiThemes[0], FluentHandler.CheckAppsUseLightTheme() ? uiThemes[1] : uiThemes[2]);
            }
            else
            {
                // Without auto switch support, the system entry is always formatted with the light
                // name.
                uiThemes[0] = string.Format(uiThemes[0], uiThemes[1]);
            }
            UIThemeBox.Items.AddRange(uiThemes);
            // The relative path is resolved against the process's current directory; each
            // top-level .json file there becomes an extra theme named after its file name without
            // extension, placed after the three built-in entries.
            DirectoryInfo themeFolder = new DirectoryInfo("./Themes/");
            if (themeFolder.Exists)
            {
                UIThemeBox.Items.AddRange(themeFolder.EnumerateFiles("*.json", SearchOption.TopDirectoryOnly).Select(static info => Path.GetFileNameWithoutExtension(info.FullName)));
            }
            // The first entry is selected only when the default theme is in use; otherwise this
            // method sets no selection.
            if (StaticResources.isDefaultTheme)
            {
                UIThemeBox.SelectedIndex = 0;
            }

            // Item 0 is a default entry naming the current material, and each supported material
            // follows it, shifted by one.
            WindowMaterial[] supportedMaterials = SystemHelper.GetAvailableMaterials();
            string[] materialNames = GetMaterialNames(supportedMaterials);
            IList<string> materials = UIBlurBox.Items;
            materials.Add(string.Format(localizationProvider["material.default"], materialNames[Array.IndexOf(supportedMaterials, WindowMaterial)]));
            materials.AddRange(materialNames);
            // Example: with supported materials [A, B, C] and a current material B, item 0 reads
            // the default text with B's name, items 1 to 3 are A, B and C, and a non-default
            // setting selects index 1 + 1 = 2, which is B.
            UIBlurBox.SelectedIndex = StaticResources.isDefaultMaterial ? 0 : (Array.IndexOf(supportedMaterials, WindowMaterial) + 1);
            CultureInfo[] supportedCultures = LocalizationProviders.Cultures;
            CultureInfo systemCulture;
            int languageIndex;
            // When the language is forced, the selection is the matching culture's position plus
            // one, because item 0 is the system entry; the match is by reference, and with no
            // match the index stays 0.
            if (LocalizationProviders.IsForced)
            {
                CultureInfo currentCulture = localizationProvider.Culture;
                languageIndex = 0;
                for (int i = 0, length = supportedCultures.Length; i < length; i++)
                {
                    if (ReferenceEquals(supportedCultures[i], currentCulture))
                    {
                        languageIndex = i + 1;
                    }
                }
                // In the forced case the system entry shows the culture found for the OS culture,
                // not the forced one.
                systemCulture = LocalizationProviders.FindCultureInfo(CultureInfo.CurrentCulture);
            }
            else
            {
                // When the language is not forced, the provider's culture is the system culture,
                // and the system entry is selected.
                systemCulture = localizationProvider.Culture;
                languageIndex = 0;
            }
            // Item 0 names the system language; the supported cultures follow in the order of
            // LocalizationProviders.Cultures.
            UILanguageBox.Items.Add(string.Format(localizationProvider["language.system"], systemCulture.DisplayName));
            UILanguageBox.Items.AddRange(supportedCultures.Select(static culture => culture.DisplayName));
            UILanguageBox.SelectedIndex = languageIndex;

            // The order of these entries matters: the selected index is cast straight to
            // LogView.ScrollBehaviors both when showing and when storing the choice.
            string[] logViewScrollingBehaviors = new string[]
            {
                "keep_item",
                "keep_scrollbar"
            };
            for (int i = 0, length = logViewScrollingBehaviors.Length; i < length; i++)
            {
                logViewScrollingBehaviors[i] = localizationProvider["main_window.server_console_scroll_behavior." + logViewScrollingBehaviors[i]];
            }
            serverConsoleScrollingBehaviorBox.Items.AddRange(logViewScrollingBehaviors);
            serverConsoleScrollingBehaviorBox.SelectedIndex = (int)StaticResources.serverConsoleScrollingBehavior;
            // The choice updates StaticResources only; this method does not write it to the
            // settings store.
            serverConsoleScrollingBehaviorBox.ItemClicked += static delegate (object sender, EventArgs args)
            {
                if (sender is ConcreteUI.Controls.ComboBox comboBox)
                {
                    StaticResources.serverConsoleScrollingBehavior = (LogView.ScrollBehaviors)comboBox.SelectedIndex;
                }
            };
            IList<string> graphicsAccelerationModeBoxItems = graphicsAccelerationModeBox.Items;
            // Items are cleared first so the list is built from scratch: none, one or three
            // default modes, then the adapters.
            graphicsAccelerationModeBoxItems.Clear();
            graphicsAccelerationModeBoxItems.Add(localizationProvider["main_window.display.graphics_acceleration_card.none"]);
            int extraAdapterIndex;
            // Before Windows 10 build 17134 there is one default entry and adapters start at index
            // 2; from that build on there are three default modes and adapters start at index 4.
            if (Environment.OSVersion.Version < new Version(10, 0, 17134))
            {
                graphicsAccelerationModeBoxItems.Add(localizationProvider["main_window.display.graphics_acceleration_card.default"]);
                extraAdapterIndex = 2;
            }
            else
            {
                graphicsAccelerationModeBoxItems.Add(localizationProvider["main_window.display.graphics_acceleration_card.default.system"]);
                graphicsAccelerationModeBoxItems.Add(localizationProvider["main_window.display.graphics_acceleration_card.default.minimum_power"]);
                graphicsAccelerationModeBoxItems.Add(localizationProvider["main_window.display.graphics_acceleration_card.default.high_performance"]);
                extraAdapterIndex = 4;
            }
            // The adapter names come from the graphics device provider; when none are found only
            // the fixed entries remain.
            string[] adapter2Names = GraphicsHostHelper.EnumAdapters(GetGraphicsDeviceProvider());
            if (adapter2Names.Length > 0)
            {
                graphicsAccelerationModeBoxItems.AddRange(adapter2Names);
            }
            string targetAdapter = ConcreteSettings.TargetGpuName;
            int adapterIndex;
            // An empty or missing target GPU name selects the none entry.
            if (string.IsNullOrEmpty(targetAdapter))
            {
                adapterIndex = 0;
            }
            else if (targetAdapter is { Length: > 0 } && targetAdapter[0] == '#')
            {
                // Names starting with '#' select a preset; an unknown preset falls back to 0.
                adapterIndex = targetAdapter switch
                {
                    "#default" => 1,
                    "#default_minimum_power" => 2,
                    "#default_high_performance" => 3,
                    _ => 0
                };
                // On older systems only index 1 exists among the defaults, so the minimum power
                // (2) and high performance (3) presets both map to 1 when extraAdapterIndex is 2.
                if (adapterIndex >= extraAdapterIndex)
                {
                    adapterIndex = 1;
                }
            }
            else
            {
                // Adapter names are matched ignoring case; a match at position 0 becomes index 4
                // on newer systems or 2 on older ones, and no match selects none.
                adapterIndex = adapter2Names.IndexOf(targetAdapter, StringComparison.OrdinalIgnoreCase);
                adapterIndex = adapterIndex < 0 ? 0 : (adapterIndex + extraAdapterIndex);
            }
            graphicsAccelerationModeBox.SelectedIndex = adapterIndex;

            // The regular server list gets every request handler, including update and update
            // verification failure.
            serverList.Servers.ServerListChanged += ServerList_ServerListChanged;
            serverList.RequestServerLaunch += ServerList_RequestServerLaunch;
            serverList.RequestServerRemove += ServerList_RequestServerRemove;
            serverList.RequestServerSetting += ServerList_RequestServerSetting;
            serverList.RequestOpenServerFolder += ServerList_RequestOpenServerFolder;
            serverList.RequestServerUpdate += ServerList_RequestServerUpdate;
            serverList.RequestServerContextMenu += ServerList_RequestServerContextMenu;
            serverList.ServerUpdateVerifyFailed += ServerList_ServerUpdateVerifyFailed;

            // The modpack list shares the regular list's handlers, but update and update
            // verification events are not hooked for it.
            modpackServerList.RequestServerLaunch += ServerList_RequestServerLaunch;
            modpackServerList.RequestServerRemove += ServerList_RequestServerRemove;
            modpackServerList.RequestServerSetting += ServerList_RequestServerSetting;
            modpackServerList.RequestOpenServerFolder += ServerList_RequestOpenServerFolder;
            modpackServerList.RequestServerContextMenu += ServerList_RequestServerContextMenu;
            modpackServerList.Servers.ServerListChanged += ServerList_ServerListChanged;

            scheduledTaskList.RequestTaskRemove += ScheduledTaskList_RequestTaskRemove;
            scheduledTaskList.RequestTaskModify += ScheduledTaskList_RequestTaskModify;
            scheduledTaskList.RequestTaskReload += ScheduledTaskList_RequestTaskReload;
            scheduledTaskList.RequestTaskContextMenu += ScheduledTaskList_RequestTaskContextMenu;
            // The helper receives a getter rather than a copy, so each call reads the task list's
            // snapshot at that moment.
            ScheduledTaskHelper.SetTaskArraySnapshotGetter(() => scheduledTaskList.Tasks.Snapshot);
            scheduledTaskList.Tasks.TaskListChanged += ScheduledTaskList_TaskListChanged;

            // Each search box gets its own key handler but shares the common text box context
            // menu.
            searchBox.KeyDown += SearchBox_KeyDown;
            searchBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            modpackSearchBox.KeyDown += ModpackSearchBox_KeyDown;
            modpackSearchBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            scheduledTaskSearchBox.KeyDown += ScheduledTaskSearchBox_KeyDown;
            scheduledTaskSearchBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;

            // All five combo boxes share one handler for opening their dropdown list.
            UIThemeBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            UIBlurBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            UILanguageBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            serverConsoleScrollingBehaviorBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            graphicsAccelerationModeBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            // The memory, login and key boxes all use the shared text box context menu.
            memMaxBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            memMinBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            memMaxBox2.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            memMinBox2.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            noIPUsernameBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            noIPPasswordBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            cloudFlareUsernameBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            cloudFlareAPIKeyBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            // Both domain lists share one selection handler.
            noIPDomainListBox.SelectedIndicesChanged += DomainListBox_SelectedIndicesChanged;
            cloudFlareDomainListBox.SelectedIndicesChanged += DomainListBox_SelectedIndicesChanged;

            // Called last, after every control and handler above has been set up.
            NetworkChange_NetworkAvailabilityChanged();
        }
    }
}
