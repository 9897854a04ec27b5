/*
 * Runs a five-page wizard that creates a modpack server: choose a server directory, pick a modpack
 * source, category and pack, pick a pack file, review the choices, then install. Each page's
 * elements sit in _pageElements, and the Previous and Next buttons move CurrentPage, skipping the
 * file page when the last "custom" category is chosen. Choices go into a ModpackServerBuilder as
 * the user moves forward, and the install page builds the server and runs its install task. Task
 * events arrive on any thread and are filtered against _activeTask; they update the progress
 * label, progress bar, taskbar and an optional log view. On success the server is saved, an
 * eula.txt is written for Java edition servers, Result is set and the window closes with OK.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Common;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Threading;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Utils;
using LorriVo.PrivateComLib.Helpers;
using LorriVo.PrivateComLib.Localization;
using LorriVo.PrivateComLib.PropertyDescriptors;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Servers.Modpacks;
using static ConcreteUI.Layout.LayoutVariable;
using static LorriVo.Windows.GUI.Utils.ServerUtils;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class ModpackServerCreatingWizard : ConcreteUI.Window.WizardWindow
    {
        /// <summary>
        /// Page order matches CurrentPage indices, so a page can move forward or back by
        /// incrementing or decrementing the enum; _Last gives the page count of 5 used to size
        /// _pageElements, and None marks stepping back past the first page.
        /// </summary>
        private enum Page
        {
            None = -1,
            DirectoryChoose,
            ModpackChoose,
            ModpackVersionChoose,
            ReviewInformation,
            ServerInstall,

            _Last
        }

        /// <summary>
        /// Stays true only until the modpack page is first shown, so that first visit leaves the
        /// Next button alone and later visits recompute it.
        /// </summary>
        private bool isFirstInModpackBrowser = true;
        private readonly IModpackProvider[] _modpackProviders;
        /// <summary>
        /// Holds locale key suffixes until the constructor replaces each entry in place with its
        /// localized title; indices follow the Page enum.
        /// </summary>
        private readonly string[] PageTitles = new string[] { "directory_choose", "select_modpack", "select_modpack_version", "review_information", "install" };
        private readonly string[] PageDescriptions = new string[5];
        /// <summary>
        /// Holds key suffixes that the constructor swaps for localized text; the rest of the class
        /// reads them by index: 0 none, 1 loading, 2 default category, 3 custom category, 4 to 11
        /// review page pieces.
        /// </summary>
        private readonly string[] localizedStrings = new string[]
        {
            "modpack_category.none",
            "modpack_category.loading",
            "modpack_category.default",
            "modpack_category.custom",
            "review_information.header",
            "review_information.format",
            "review_information.clear_directory_state",
            "review_information.custom_modpack",
            "review_information.modpack_name",
            "review_information.modpack_version",
            "review_information.footer",
            "review_information.footer.eula"
        };
        /// <summary>
        /// One element array per page, returned as-is for rendering; the install page's second slot
        /// starts null and holds the installer log view only while a process status is active.
        /// </summary>
        private readonly UIElement[][] _pageElements = new UIElement[(int)Page._Last][];
        private readonly ILocalizationProvider _localizationProvider;
        private readonly ModpackServerBuilder _builder;
        private readonly string installStatusFormat;
        private IServerInformationGetter serverInformationGetter;
        private IModpackCategory[] modpackCategories;
        /// <summary>
        /// The task currently installing, written by the UI and read by task callbacks on other
        /// threads, so it is swapped with Interlocked; finish and failure handlers act only if they
        /// clear it for their own task.
        /// </summary>
        private ModpackInstallTask _activeTask;
        /// <summary>
        /// Last status object seen, kept so its Updated and message handlers can be detached when
        /// the task moves to a new status.
        /// </summary>
        private AbstractInstallStatus _status;
        private ModpackServer _result;
        /// <summary>
        /// Guards the category load started by a source selection; each new selection cancels and
        /// replaces it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private InputMethod ime;
        private TaskbarManager _taskbarManager;
        private Label installProgressLabel;
        private Label reviewInformationLabel;
        private CheckBox serverDirectoryEraseCheckBox;
        private ComboBox modpackSourceBox;
        private ComboBox modpackCategoryBox;
        private Button serverDirectoryChooseButton;
        private Button previousPageButton;
        private Button nextPageButton;
        private Button eulaCheckButton;
        private TextBox serverDirectoryTextBox;
        private TextBox searchBox;
        private ProgressBar installProgressBar;
        private OnlineModpackBrowser modpackBrowser;
        private OnlineModpackFileBrowser modpackFileBrowser;
        /// <summary>
        /// Created on first use of Value, when a process status first appears during install.
        /// </summary>
        private readonly LazyTiny<LogView> _installerLogViewLazy;

        public ModpackServer Result
        {
            get => _result;
        }

        /// <summary>
        /// Builds the two modpack providers in the order their names later fill the source box,
        /// then localizes page titles, descriptions and the fixed strings in place.
        /// </summary>
        public ModpackServerCreatingWizard(ConcreteUI.Window.CoreWindow window, ILocalizationProvider provider) : base(window)
        {
            _localizationProvider = provider;
            _builder = new ModpackServerBuilder();
            // CreateInstallerLogView reads the install page's placeholder, so Value must not be
            // used before that page's elements exist.
            _installerLogViewLazy = new LazyTiny<LogView>(CreateInstallerLogView, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            _modpackProviders = new IModpackProvider[]
            {
                ModpackProviders.CreateCurseForgeProvider(provider),
                ModpackProviders.CreateModrinthProvider(provider)
            };
            InitializeBaseInformation();
            string[] pageTitles = PageTitles, pageDescriptions = PageDescriptions, localizedStrings = this.localizedStrings;
            // Each title key base gives two lookups; for example the base for "install" yields the
            // title, and the same base plus ".description" yields the description.
            for (int i = 0, length = PageTitles.Length; i < length; i++)
            {
                string localeKeyBase = "modpack_server_creating_wizard.page." + pageTitles[i];
                pageTitles[i] = provider[localeKeyBase];
                pageDescriptions[i] = provider[localeKeyBase + ".description"];
            }
            for (int i = 0, length = localizedStrings.Length; i < length; i++)
            {
                localizedStrings[i] = provider["modpack_server_creating_wizard." + localizedStrings[i]];
            }
            installStatusFormat = provider["modpack_server_creating_wizard.install_status"];
        }

        /// <summary>
        /// Fixes the window at 730 by 400 client pixels and hooks FormClosing, which guards closes
        /// while an install runs.
        /// </summary>
        private void InitializeBaseInformation()
        {
            this.ClientSize = new Size(730, 400);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = nameof(ModpackServerCreatingWizard);
            this.Text = _localizationProvider["modpack_server_creating_wizard"];
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Icon = StaticResources.appIcon;
            this.FormClosing += ModpackServerCreatingWizard_FormClosing;
            this.ResizeRedraw = true;
        }

        /// <summary>
        /// Runs while CurrentPage still names the page being left, so it detaches browser click
        /// handlers; a click on a hidden page then cannot advance the wizard.
        /// </summary>
        protected override void OnCurrentPageChanging()
        {
            base.OnCurrentPageChanging();
            switch ((Page)this.CurrentPage)
            {
                case Page.ModpackChoose:
                    // The modpack page may have disabled Next while browsing, and the pages after
                    // it need the button usable.
                    nextPageButton.Enabled = true;
                    modpackBrowser.ItemClicked -= Browser_ItemClicked;
                    break;
                case Page.ModpackVersionChoose:
                    modpackFileBrowser.ItemClicked -= ModpackFileBrowser_ItemClicked;
                    break;
            }
        }

        /// <summary>
        /// Reattaches the click handler for the page just entered; the handlers are attached only
        /// while their page is shown.
        /// </summary>
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            Page page = (Page)this.CurrentPage;
            switch (page)
            {
                case Page.ModpackChoose:
                    modpackBrowser.ItemClicked += Browser_ItemClicked;
                    if (isFirstInModpackBrowser)
                    {
                        isFirstInModpackBrowser = false;
                    }
                    else
                    {
                        ComboBox box = modpackCategoryBox;
                        // With N items the last item, "custom", has index N-1, so this test
                        // enables Next only when custom is selected; for 5 items, index 4 passes
                        // and 3 or less fails.
                        nextPageButton.Enabled = box.SelectedIndex > box.Items.Count - 2;
                    }
                    break;
                case Page.ModpackVersionChoose:
                    modpackFileBrowser.ItemClicked += ModpackFileBrowser_ItemClicked;
                    break;
            }
            UpdateNextPageButton(page);
        }

        /// <summary>
        /// Switches the Next text between "next" and "install"; the install page and later keep
        /// whatever text they have.
        /// </summary>
        private void UpdateNextPageButton(Page currentPage)
        {
            if (currentPage > Page.ReviewInformation)
            {
                return;
            }
            ILocalizationProvider provider = _localizationProvider;
            Button button = nextPageButton;
            if (currentPage < Page.ReviewInformation)
            {
                string targetText = provider["modpack_server_creating_wizard.next_page"];
                // Leaves early when the text is already right, so the relayout below runs only
                // when the auto-width button actually changes size.
                if (button.Text == targetText)
                {
                    return;
                }
                button.Text = targetText;
            }
            else
            {
                string targetText = provider["modpack_server_creating_wizard.next_page.install"];
                if (button.Text == targetText)
                {
                    return;
                }
                button.Text = targetText;
            }
            this.TriggerResize((int)currentPage);
            this.Refresh();
        }

        /// <summary>
        /// Passes the chosen pack and its provider to the file browser, then advances as if Next
        /// were pressed; on the modpack page that also stores the provider in the builder.
        /// </summary>
        private void Browser_ItemClicked(object sender, OnlineModpackBrowser.ModpackEventArgs e)
        {
            modpackFileBrowser.Provider = modpackBrowser.Provider;
            modpackFileBrowser.Modpack = e.Modpack;
            NextPageButton_Click(nextPageButton, default);
        }

        /// <summary>
        /// Stores the chosen file in the builder and advances; from the file page that lands on
        /// review, which then builds its summary.
        /// </summary>
        private void ModpackFileBrowser_ItemClicked(object sender, OnlineModpackFileBrowser.ModpackFileEventArgs e)
        {
            _builder.WithModpackFileInfo(e.ModpackFile);
            NextPageButton_Click(nextPageButton, default);
        }

        private void EulaCheckButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            Shell32.ShellExecute(IntPtr.Zero, "open", "https://account.mojang.com/documents/minecraft_eula", null, null, ShowWindowCommands.Show);
        }

        /// <summary>
        /// Opens a folder-only picker, starting at the typed directory when it exists and at the
        /// Desktop otherwise, and writes the picked file-system path into the text box; cancelling
        /// leaves the text unchanged.
        /// </summary>
        private void ServerDirectoryChooseButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            ILocalizationProvider provider = _localizationProvider;
            using (FileDialog fileOpenDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true))
            {
                fileOpenDialog.SetOptions(fileOpenDialog.GetOptions() | FileOpenDialogOptions.PickFolders | FileOpenDialogOptions.ForceFileSystem);
                fileOpenDialog.SetTitle(provider["modpack_server_creating_wizard.choose_directory"]);
                string currentDirectory = serverDirectoryTextBox.Text;
                if (!Directory.Exists(currentDirectory))
                {
                    currentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                using (ShellItem tempItem = ShellItem.Create(currentDirectory, false))
                {
                    if (tempItem != null)
                    {
                        fileOpenDialog.SetFolder(tempItem);
                        tempItem.Dispose();
                    }
                    if (!fileOpenDialog.Show(this.Handle))
                    {
                        return;
                    }
                    using (ShellItem shellItemResult = fileOpenDialog.GetResult())
                    {
                        if (shellItemResult == null)
                        {
                            return;
                        }
                        this.serverDirectoryTextBox.Text = shellItemResult.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
                    }
                }
            }
        }

        /// <summary>
        /// Steps back one page, skipping the file page when custom is selected, because that page
        /// was skipped on the way forward.
        /// </summary>
        private void PreviousPageButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            Page page = (Page)this.CurrentPage;
            page--;
            if (page == Page.ModpackVersionChoose && modpackCategoryBox.SelectedIndex == modpackCategoryBox.Items.Count - 1)
            {
                page = Page.ModpackChoose;
            }
            // From the first page the decrement gives None, and the wizard stays where it is.
            if (page > Page.None)
            {
                int pageIndex = (int)page;
                this.Title = PageTitles[pageIndex];
                this.TitleDescription = PageDescriptions[pageIndex];
                this.CurrentPage = pageIndex;
            }
        }

        /// <summary>
        /// Checks the current page's input, records it in the builder, then moves forward and runs
        /// the entry work for review or install. A non-null message stops the move; an empty one
        /// stops it without a dialog.
        /// </summary>
        private void NextPageButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            ILocalizationProvider provider = _localizationProvider;
            Page page = (Page)this.CurrentPage;
            string message = null;
            switch (page)
            {
                case Page.DirectoryChoose:
                    string targetDirectory = serverDirectoryTextBox.Text;
                    if (string.IsNullOrWhiteSpace(targetDirectory))
                    {
                        message = "message.server_directory_cannot_be_empty.modpack";
                        break;
                    }
                    // Normalizing to a full path lets relative input be compared with the stored
                    // server directories.
                    targetDirectory = Path.GetFullPath(targetDirectory);
                    foreach (Server server in MainWindow.Instance.GetServers())
                    {
                        // A relative path of "." means both name the same directory; for example
                        // "C:\srv" against an existing server at "C:\srv" is rejected as occupied.
                        if (PathHelper.GetRelativePath(targetDirectory, server.ServerDirectory) == ".")
                        {
                            message = "message.server_directory_is_occupied.modpack";
                            break;
                        }
                    }
                    // The inner break leaves only the foreach, so this second check is what stops
                    // the outer switch.
                    if (message != null)
                    {
                        break;
                    }
                    if (FileSystemUtils.IsSpecialFolder(targetDirectory))
                    {
                        ILocalizationProvider tmp = _localizationProvider;
                        if (User32.MessageBox(this.Handle, tmp["message.server_directory_is_special.modpack"], "LorriVo",
                                         MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2) == DialogCommandId.No)
                        {
                            // The user declined a special folder; an empty message blocks the move
                            // without showing another box.
                            message = string.Empty;
                            break;
                        }
                    }
                    _builder.WithServerDirectory(targetDirectory);
                    break;
                case Page.ModpackChoose:
                    _builder.WithModpackProvider(modpackBrowser.Provider);
                    break;
            }
            if (message != null)
            {
                if (message.Length > 0)
                {
                    User32.MessageBox(this.Handle, provider[message], "LorriVo", MessageBoxFlags.IconHand);
                }
                return;
            }
            page++;
            // With custom selected there is no pack file to choose, so the wizard jumps straight
            // to review and clears any file chosen earlier.
            if (page == Page.ModpackVersionChoose && modpackCategoryBox.SelectedIndex == modpackCategoryBox.Items.Count - 1)
            {
                page = Page.ReviewInformation;
                _builder.WithModpackFileInfo(null);
            }
            // Moving forward from the install page gives _Last, which is not a page, so
            // CurrentPage stays put.
            if (page < Page._Last)
            {
                int pageIndex = (int)page;
                this.Title = PageTitles[pageIndex];
                this.TitleDescription = PageDescriptions[pageIndex];
                this.CurrentPage = pageIndex;
            }
            // Runs after CurrentPage has changed, so the review text is set on the visible page
            // and the install starts with the install page already current.
            switch (page)
            {
                case Page.ReviewInformation:
                    GenerateReviewInformationPageContent();
                    break;
                case Page.ServerInstall:
                    DoServerInstall();
                    break;
            }
        }

        /// <summary>
        /// Builds the review page text in a 2048-char stack buffer; NoInlining keeps that buffer in
        /// this method's own frame.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private unsafe void GenerateReviewInformationPageContent()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            string[] localizedStrings = this.localizedStrings;
            // Each detail line passes a label and a value through this localized format string.
            string baseFormatter = localizedStrings[5];
            StringBuilderTiny informationBuilder = default;
            IProvidedModpackFileInfo fileInfo;
            string text;
            char* local = stackalloc char[2048];
            informationBuilder.SetStartPointer(local, 2048);
            string header = localizedStrings[4];
            informationBuilder.Append(header);
            informationBuilder.Append('\n');
            informationBuilder.AppendFormat(baseFormatter,
                localizationProvider["modpack_server_creating_wizard.server_directory.label"], serverDirectoryTextBox.Text);
            informationBuilder.Append('\n');
            informationBuilder.AppendFormat(baseFormatter, localizedStrings[6], serverDirectoryEraseCheckBox.Checked
                ? localizationProvider["yes"] : localizationProvider["no"]);
            informationBuilder.Append('\n');
            informationBuilder.Append('\n');
            informationBuilder.AppendFormat(baseFormatter,
                localizationProvider["modpack_server_creating_wizard.modpack_source.label"], modpackSourceBox.Text);
            informationBuilder.Append('\n');
            // A null file means custom was selected, so one fixed line replaces the pack name and
            // version lines.
            fileInfo = _builder.GetModpackFileInfo();
            if (fileInfo == null)
            {
                informationBuilder.Append(localizedStrings[7]);
            }
            else
            {
                // The pack name comes from the file browser, which Browser_ItemClicked set when
                // the pack was clicked.
                informationBuilder.AppendFormat(baseFormatter, localizedStrings[8], modpackFileBrowser.Modpack.Data.Name);
                informationBuilder.Append('\n');
                informationBuilder.AppendFormat(baseFormatter, localizedStrings[9], fileInfo.Name);
            }
            informationBuilder.Append('\n');
            informationBuilder.Append('\n');
            informationBuilder.Append(localizedStrings[11]);
            text = informationBuilder.ToString();
            informationBuilder.Dispose();
            reviewInformationLabel.Text = text;
        }

        /// <summary>
        /// Stops quietly if the builder lacks any choice or Build gives null; a null task is
        /// treated as a failed install.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void DoServerInstall()
        {
            ModpackServerBuilder builder = _builder;
            if (!builder.IsCompleted())
            {
                return;
            }
            ModpackServer server = builder.Build();
            if (server == null)
            {
                return;
            }
            ModpackInstallTask task = server.GenerateInstallServerTask(builder.GetModpackProvider(), builder.GetModpackFileInfo());
            if (task == null)
            {
                try
                {
                    OnInstallFailed();
                }
                catch (Exception) { }
                return;
            }
            // Percentages from the task run 0 to 100, so the taskbar range is set to match before
            // the install starts.
            _taskbarManager.Maximum = 100;
            DoServerInstallAsync(task);
        }

        /// <summary>
        /// Prepares the server directory, publishes the task as active, wires its events and awaits
        /// it; the handlers are removed again once StartAsync completes.
        /// </summary>
        private async void DoServerInstallAsync(ModpackInstallTask task)
        {
            string serverDirectory = task.Owner.ServerDirectory;
            if (serverDirectoryEraseCheckBox.Checked)
            {
                // Returns control to the caller first, so the Next click handler finishes before
                // the directory is cleared; the rest continues later through the captured context.
                await Task.Yield();
                installProgressLabel.Text = string.Format(installStatusFormat,
                    _localizationProvider["modpack_server_creating_wizard.clear_directory.status"]);
                if (Directory.Exists(serverDirectory))
                {
                    // With erase checked, an existing directory is emptied and a missing one
                    // created; unchecked, only a missing directory is created.
                    ShellHelper.TruncateDirectory(serverDirectory, false);
                }
                else
                {
                    Kernel32.CreateDirectory(serverDirectory, false);
                }
            }
            else if (!Directory.Exists(serverDirectory))
            {
                Kernel32.CreateDirectory(serverDirectory, false);
            }
            // Must come before the first status call and the subscriptions, because every handler
            // ignores tasks other than _activeTask.
            Interlocked.Exchange(ref _activeTask, task);
            // Shows the task's current status at once instead of waiting for its first change
            // event.
            Task_StatusChanged(task, EventArgs.Empty);
            task.PercentageChanged += Task_PercentageChanged;
            task.StatusChanged += Task_StatusChanged;
            task.InstallFinished += Task_InstallFinished;
            task.InstallFailed += Task_InstallFailed;
            task.ValidateFailed += Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose += ExtraTask_FileChoose;
            }
            await task.StartAsync(false);
            Interlocked.Exchange(ref _activeTask, null);
            // The finish and failure handlers may already have removed these; removing a delegate
            // that is not attached has no effect.
            task.PercentageChanged -= Task_PercentageChanged;
            task.StatusChanged -= Task_StatusChanged;
            task.InstallFinished -= Task_InstallFinished;
            task.InstallFailed -= Task_InstallFailed;
            task.ValidateFailed -= Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask2)
            {
                extraTask2.FileChoose -= ExtraTask_FileChoose;
            }
        }

        /// <summary>
        /// Invoke runs the dialog on the window's thread and returns only after it finishes, so the
        /// task sees the chosen file name when this handler returns.
        /// </summary>
        private void ExtraTask_FileChoose(object sender, ExtraFeaturedInstallTask.FileChooseCallbackEventArgs e)
        {
            this.Invoke(new Action<ExtraFeaturedInstallTask.FileChooseCallbackEventArgs>(ChooseFileCallback), e);
        }

        /// <summary>
        /// Asks for an existing file of the requested type, starting in the suggested folder;
        /// SetFilename is called only when a file was picked, so cancelling leaves the task without
        /// a name.
        /// </summary>
        private void ChooseFileCallback(ExtraFeaturedInstallTask.FileChooseCallbackEventArgs callbackEventArgs)
        {
            FileDialog fileOpenDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
            fileOpenDialog.SetOptions(fileOpenDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
            FileDialogHelper.SetDialogFilters(fileOpenDialog, callbackEventArgs.FileTypeName, callbackEventArgs.FileTypeFilter);
            ShellItem shellItem = ShellItem.Create(callbackEventArgs.InitialDirectory, false);
            if (shellItem != null)
            {
                fileOpenDialog.SetFolder(shellItem);
                shellItem.Dispose();
            }
            // The same variable is reused for the picked item once the start folder item has been
            // disposed.
            if (!fileOpenDialog.Show(this.Handle) || (shellItem = fileOpenDialog.GetResult()) == null)
            {
                fileOpenDialog.Dispose();
                return;
            }
            string fileName = shellItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            shellItem.Dispose();
            fileOpenDialog.Dispose();
            callbackEventArgs.SetFilename(fileName);
        }

        /// <summary>
        /// Formats the failure message with the server name, file name, and the expected and actual
        /// hashes as hex, then asks the user on the window's thread and waits for the answer.
        /// </summary>
        private void Task_ValidateFailed(object sender, ValidateFailedCallbackEventArgs e)
        {
            if (!(sender is InstallTask task))
            {
                return;
            }
            string message = string.Format(_localizationProvider["message.failed_to_validate_install_file"],
                task.Owner.ServerName, e.Filename, HashHelper.ByteToHexString(e.ExceptedFileHash), HashHelper.ByteToHexString(e.ActualFileHash));
            this.Invoke(new Action<string, ValidateFailedCallbackEventArgs>(ValidateFailedCallback), message, e);
        }

        /// <summary>
        /// Marks the taskbar progress as paused while the Abort/Retry/Ignore box is open, with
        /// Ignore as the default button, then clears the pause and passes the answer back to the
        /// task.
        /// </summary>
        private void ValidateFailedCallback(string message, ValidateFailedCallbackEventArgs callbackEventArgs)
        {
            _taskbarManager.ProgressStates |= TaskBarProgressFlags.Paused;
            DialogCommandId command = User32.MessageBox(this.Handle, message, "LorriVo",
                                                   MessageBoxFlags.AbortRetryIgnore | MessageBoxFlags.IconHand
                                                   | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton3);
            _taskbarManager.ProgressStates &= ~TaskBarProgressFlags.Paused;
            switch (command)
            {
                case DialogCommandId.Abort:
                case DialogCommandId.Cancel:
                    callbackEventArgs.Cancel();
                    break;
                case DialogCommandId.Retry:
                    callbackEventArgs.Retry();
                    break;
                // Every answer other than abort, cancel or retry, such as closing the box, counts as
                // ignore.
                default:
                    callbackEventArgs.Ignore();
                    break;
            }
        }

        /// <summary>
        /// The CompareExchange lets only the task that is still active proceed, and only once; a
        /// task already stopped by closing the window is ignored here.
        /// </summary>
        private void Task_InstallFinished(object sender, EventArgs e)
        {
            if (!(sender is ModpackInstallTask task) || Interlocked.CompareExchange(ref _activeTask, null, task) != task)
            {
                return;
            }
            ModpackServer server = task.Owner;
            bool needInvoke = this.InvokeRequired;
            if (needInvoke)
            {
                this.Invoke(new Action(() => _taskbarManager.Current = 100));
            }
            else
            {
                _taskbarManager.Current = 100;
            }
            task.PercentageChanged -= Task_PercentageChanged;
            task.StatusChanged -= Task_StatusChanged;
            task.InstallFinished -= Task_InstallFinished;
            task.InstallFailed -= Task_InstallFailed;
            task.ValidateFailed -= Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose -= ExtraTask_FileChoose;
            }
            // The server is saved and exposed as Result before any Java-specific files are
            // written.
            server.SaveServer();
            _result = server;
            Server core = server.InnerServer;
            if (core is JavaEditionServerBase)
            {
                // Property generation depends on a global setting and on the server's first
                // property file being a Java property file.
                if (StaticResources.enableServerPropertiesGenerating && core.GetServerPropertyFiles()[0] is JavaPropertyFile properties)
                {
                    properties.Descriptor = new ServerPropertiesFileDescriptor(core);
                    properties.Save(true);
                }
                // Prefixes every line of the localized header with "#", so each becomes a comment
                // line; for example "a\nb" becomes "#a\n#b", followed by a line that accepts the
                // EULA.
                string eulaHeader = "#" + string.Format(_localizationProvider["auto_eula.header"], @"https://account.mojang.com/documents/minecraft_eula").Replace("\n", "\n#");
                File.WriteAllText(Path.Combine(core.ServerDirectory, @".\eula.txt"), eulaHeader + "\neula = true", Encoding.UTF8);
            }
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            if (needInvoke)
            {
                // Off the window's thread the close is queued with BeginInvoke rather than run
                // directly.
                this.BeginInvoke(new Action(() => this.Close()));
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Handles failure only for the still-active task, removes its handlers, then shows the
        /// failure and closes; any exception from that step is swallowed.
        /// </summary>
        private void Task_InstallFailed(object sender, EventArgs e)
        {
            if (!(sender is ModpackInstallTask task) || Interlocked.CompareExchange(ref _activeTask, null, task) != task)
            {
                return;
            }
            task.PercentageChanged -= Task_PercentageChanged;
            task.StatusChanged -= Task_StatusChanged;
            task.InstallFinished -= Task_InstallFinished;
            task.InstallFailed -= Task_InstallFailed;
            task.ValidateFailed -= Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose -= ExtraTask_FileChoose;
            }
            try
            {
                OnInstallFailed();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Flags the taskbar progress as an error, shows the failure message, and closes the window
        /// with a Cancel result.
        /// </summary>
        private void OnInstallFailed()
        {
            bool needInvoke = this.InvokeRequired;
            if (needInvoke)
            {
                this.Invoke(new Action(() => _taskbarManager.ProgressStates |= TaskBarProgressFlags.Error));
            }
            else
            {
                _taskbarManager.ProgressStates |= TaskBarProgressFlags.Error;
            }
            User32.MessageBox(this.Handle, _localizationProvider["message.failed_to_install_server.modpack"], "LorriVo", MessageBoxFlags.IconHand);
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            if (needInvoke)
            {
                this.BeginInvoke(new Action(() => this.Close()));
            }
            else
            {
                this.Close();
            }
            return;
        }

        /// <summary>
        /// Reacts to the task switching or refreshing its status. A new status object is adopted
        /// and its handlers attached; an unchanged one only refreshes the label. The install page
        /// layout switches between a log view for process statuses and a plain label and bar
        /// otherwise.
        /// </summary>
        private void Task_StatusChanged(object sender, EventArgs e)
        {
            if (!(sender is InstallTask task) || task != _activeTask)
            {
                return;
            }
            AbstractInstallStatus status = task.Status;
            AbstractInstallStatus oldStatus = _status;
            // Set to true only when the status object was replaced; false means the same object
            // fired again.
            bool equal = false;
            if (!ReferenceEquals(oldStatus, status))
            {
                if (oldStatus != null)
                {
                    if (oldStatus is ProcessStatus oldProcessStatus)
                    {
                        oldProcessStatus.ProcessMessageReceived -= Status_ProcessMessageReceived;
                    }
                    oldStatus.Updated -= InstallStatus_Updated;
                }
                _status = status;
                equal = true;
            }
            if (status is null)
            {
                return;
            }
            if (!equal)
            {
                // Same status object: its Updated handler is already attached, so only the text is
                // refreshed.
                InstallStatus_Updated(status, EventArgs.Empty);
                return;
            }
            if (status is ProcessStatus processStatus)
            {
                LogView installerLogView = _installerLogViewLazy.Value;
                UIElement[] pageElements = _pageElements[(int)Page.ServerInstall];
                // Adds the log view to the page only if it is not already there, so theming and
                // relayout happen once per switch to a process status.
                if (!ReferenceEquals(pageElements[1], installerLogView))
                {
                    pageElements[1] = installerLogView;
                    if (this.GetThemeResourceProvider() is IThemeResourceProvider themeProvider)
                    {
                        installerLogView.ApplyTheme(themeProvider);
                    }
                    if (pageElements[0] is Placeholder placeholder)
                    {
                        if (placeholder.FirstChild is Label installerProgressLabel)
                        {
                            installerProgressLabel.WithAutoHeight();
                        }
                        // Shrinks the placeholder to the label plus progress bar plus 6 pixels,
                        // which frees the space below for the log view.
                        pageElements[0].SetLayoutVariable(LayoutProperty.Bottom,
                            pageElements[0].GetLayoutReference(LayoutProperty.Top) + placeholder.FirstChild.GetLayoutReference(LayoutProperty.Height)
                            + placeholder.LastChild.GetLayoutReference(LayoutProperty.Height) + 6);
                    }
                    this.TriggerResize();
                }
                processStatus.ProcessMessageReceived += Status_ProcessMessageReceived;
                if (this.InvokeRequired)
                {
                    // Process output has no percentage, so the taskbar shows indeterminate
                    // progress.
                    this.Invoke(new Action(() => _taskbarManager.ProgressStates |= TaskBarProgressFlags.Indeterminate));
                }
                else
                {
                    _taskbarManager.ProgressStates |= TaskBarProgressFlags.Indeterminate;
                }
            }
            else if (_installerLogViewLazy.GetValueDirectly() != null)
            {
                UIElement[] pageElements = _pageElements[(int)Page.ServerInstall];
                if (pageElements[1] != null)
                {
                    pageElements[1] = null;
                    if (pageElements[0] is Placeholder placeholder)
                    {
                        Label progressLabel = placeholder.FirstChild as Label;
                        progressLabel?.SetLayoutVariable(LayoutProperty.Height, null);
                        placeholder.SetLayoutVariable(LayoutProperty.Bottom, this.Height / 2);
                    }
                    this.TriggerResize();
                }
            }
            InstallStatus_Updated(status, EventArgs.Empty);
            // Attached after the immediate refresh; an earlier status had its handler removed
            // above, so each status has one subscription.
            status.Updated += InstallStatus_Updated;
        }

        /// <summary>
        /// Turns the status into text through ServerUtils and shows it in the install format; a
        /// status that yields no string leaves the label unchanged.
        /// </summary>
        private void InstallStatus_Updated(object sender, EventArgs e)
        {
            if (!(sender is AbstractInstallStatus status)) return;
            if (serverInformationGetter == null)
            {
                // Created once; the lambdas read _activeTask on each call, so later tasks report
                // their own software name and version, and empty values once no task is active.
                serverInformationGetter = new ServerInformationGetter(() => ServerUtils.GetServerSoftwareName(_activeTask?.InnerServer),
                                                                      () => _activeTask?.Version ?? string.Empty);
            }
            if (ServerUtils.StatusToString(_localizationProvider, status, serverInformationGetter) is not string message) return;
            installProgressLabel.Text = string.Format(installStatusFormat, message);
        }

        private void Status_ProcessMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            string message = e.Message;
            if (message is null) return;
            // Messages are dropped when GetValueDirectly yields null.
            _installerLogViewLazy.GetValueDirectly()?.AddMessage(LogView.MessageType.Info, message);
        }

        /// <summary>
        /// Sends the raw percentage to the progress bar and a floored value clamped at zero to the
        /// taskbar; for example 42.7 gives 42, and -0.5 floors to -1 and becomes 0.
        /// </summary>
        private void Task_PercentageChanged(object sender, EventArgs e)
        {
            if (!(sender is InstallTask installTask) || installTask != _activeTask) return;
            double percentage = installTask.InstallPercentage;
            installProgressBar.Value = (float)percentage;
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => { _taskbarManager.Current = (uint)Math.Max((int)Math.Floor(percentage), 0); }));
            }
            else
            {
                _taskbarManager.Current = (uint)Math.Max((int)Math.Floor(percentage), 0);
            }
        }

        /// <summary>
        /// Only a plain Enter starts a search; Enter held with a modifier key is ignored.
        /// </summary>
        private void SearchBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter && e.Modifiers == System.Windows.Forms.Keys.None)
            {
                modpackBrowser.DoSearch(searchBox.Text);
            }
        }

        /// <summary>
        /// Shows the combo box's dropdown list as the window's overlay element.
        /// </summary>
        private void ComboBox_RequestDropdownListOpening(object sender, DropdownListEventArgs e)
        {
            ChangeOverlayElement<ComboBoxDropdownList>(e.DropdownList, null);
        }

        /// <summary>
        /// Resets the category box for the newly chosen source. Categories are fetched in the
        /// background on the first pick of a provider and reused from modpackCategories when the
        /// same provider is picked again. The category list always has "default" first and "custom"
        /// last, around the provider's categories.
        /// </summary>
        private void ModpackSourceBox_ItemClicked(object sender, EventArgs e)
        {
            if (!(sender is ComboBox box)) return;
            string[] localizedStrings = this.localizedStrings;
            // This cancels any earlier request. The categories load below checks its token, so an
            // older load does not fill the list.
            cancellationTokenSource?.Cancel(true);
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            ComboBox modpackCategoryBox = this.modpackCategoryBox;
            modpackCategoryBox.Enabled = false;
            nextPageButton.Enabled = false;
            // Detached here and attached again once the list is rebuilt, so the handler never
            // fires on a half-built list and is never added twice.
            modpackCategoryBox.ItemClicked -= ModpackCategoryBox_ItemClicked;
            IModpackProvider provider = null;
            int selectedIndex = box.SelectedIndex;
            if (selectedIndex >= 0)
            {
                // Source box items were added in _modpackProviders order, so the selected index
                // picks the matching provider.
                provider = _modpackProviders[selectedIndex];
            }
            if (!ReferenceEquals(modpackBrowser.Provider, provider))
            {
                modpackBrowser.Enabled = false;
                searchBox.Enabled = false;
                modpackBrowser.Provider = provider;
                // Clearing the cache for a new provider forces its categories to be loaded.
                this.modpackCategories = null;
            }
            if (provider == null)
            {
                modpackCategoryBox.Text = localizedStrings[0];
                return;
            }
            if (modpackCategories is null)
            {
                modpackCategoryBox.Text = localizedStrings[1];
                CancellationToken token = cancellationTokenSource.Token;
                _ = Task.Run(async () =>
                {
                    IModpackCategory[] categories;
                    try
                    {
                        categories = await provider.GetModpackCategoriesAsync();
                    }
                    catch (Exception)
                    {
                        // A failed load shows the "none" text unless a newer selection has already
                        // taken over.
                        if (!token.IsCancellationRequested)
                        {
                            modpackCategoryBox.Text = localizedStrings[0];
                        }
                        return;
                    }
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    IList<string> itemList = modpackCategoryBox.Items;
                    itemList.Clear();
                    itemList.Add(localizedStrings[2]);
                    for (int i = 0, length = categories.Length; i < length; i++)
                    {
                        itemList.Add(categories[i].Name);
                    }
                    itemList.Add(localizedStrings[3]);
                    modpackCategoryBox.Enabled = true;
                    modpackCategoryBox.SelectedIndex = -1;
                    modpackCategoryBox.Text = string.Empty;
                    modpackCategoryBox.ItemClicked += ModpackCategoryBox_ItemClicked;
                    // Cached only after the list is filled; reselecting the same provider before
                    // the load finishes still sees null and starts a fresh load.
                    modpackCategories = categories;
                });
                return;
            }
            IList<string> list = modpackCategoryBox.Items;
            list.Clear();
            list.Add(localizedStrings[2]);
            for (int i = 0, length = modpackCategories.Length; i < length; i++)
            {
                list.Add(modpackCategories[i].Name);
            }
            list.Add(localizedStrings[3]);
            modpackCategoryBox.Enabled = true;
            modpackCategoryBox.SelectedIndex = -1;
            modpackCategoryBox.Text = string.Empty;
            modpackCategoryBox.ItemClicked += ModpackCategoryBox_ItemClicked;
        }

        /// <summary>
        /// Index 0 of the box is "default" and maps to no category; items 1 to N map to categories
        /// 0 to N-1. Anything else, meaning custom or no selection, disables browsing and enables
        /// Next; for example, with 3 categories, custom is item 4, giving index 3, which falls
        /// outside the range.
        /// </summary>
        private void ModpackCategoryBox_ItemClicked(object sender, EventArgs e)
        {
            IModpackCategory[] categories = this.modpackCategories;
            int index = modpackCategoryBox.SelectedIndex - 1;
            if (index > -2 && index < categories.Length)
            {
                nextPageButton.Enabled = false;
                modpackBrowser.Enabled = true;
                searchBox.Enabled = true;
                modpackBrowser.Category = index == -1 ? null : categories[index];
            }
            else
            {
                nextPageButton.Enabled = true;
                modpackBrowser.Enabled = false;
                searchBox.Enabled = false;
            }
        }

        /// <summary>
        /// With no active task, closing goes ahead and the handler detaches itself. A user close
        /// during an install asks first; declining keeps the window open. Otherwise the task is
        /// stopped and cleared, so its later finish or failure events are ignored.
        /// </summary>
        private void ModpackServerCreatingWizard_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            ModpackInstallTask activeTask = InterlockedHelper.Read(in _activeTask);
            if (activeTask == null)
            {
                this.FormClosing -= ModpackServerCreatingWizard_FormClosing;
                return;
            }
            // Only user closes ask for confirmation; closes for other reasons stop the install
            // without asking.
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing &&
                User32.MessageBox(this.Handle, _localizationProvider["message.should_cancel_server_install.modpack"], "LorriVo",
                                 MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2) == DialogCommandId.No)
            {
                e.Cancel = true;
                return;
            }
            this.FormClosing -= ModpackServerCreatingWizard_FormClosing;
            activeTask.Stop();
            // Clears the field only if it still holds this task, in case a finish or failure
            // handler cleared it first.
            Interlocked.CompareExchange(ref _activeTask, null, activeTask);
            return;
        }

        /// <summary>
        /// Disposes the input method, taskbar manager, every page's elements and the providers
        /// before the base window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ime?.Dispose();
            _taskbarManager?.Dispose();
            ConcreteUI.Window.CoreWindow.DisposeElements(_pageElements);
            DisposeHelper.DisposeAllWeak(_modpackProviders);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Themes the elements of every page, not only the current one, so hidden pages match when
        /// they are shown.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            foreach (UIElement[] elements in _pageElements)
            {
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }
        }

        /// <summary>
        /// The install page's array may contain a null second slot while no log view is shown.
        /// </summary>
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex)
        {
            return _pageElements[pageIndex];
        }

        /// <summary>
        /// Order matters: the control bar buttons come first because later pages reference them in
        /// layouts and element arrays, and the input method must exist before the text boxes that
        /// take it. The wizard then starts on the directory page.
        /// </summary>
        protected override void InitializeElements()
        {
            ime = new InputMethod(this);
            _taskbarManager = new TaskbarManager(this);
            InitializePageControlBar();
            InitializeDirectoryChoosePageElements();
            InitializeModpackChoosePageElements();
            InitializeModpackVersionChoosePageElements();
            InitializeEULACheckPageElements();
            InitializeServerInstallPageElements();
            int currentPage = 0;
            this.Title = PageTitles[currentPage];
            this.TitleDescription = PageDescriptions[currentPage];
            CurrentPage = currentPage;
        }

        private void InitializePageControlBar()
        {
            ILocalizationProvider provider = _localizationProvider;
            nextPageButton = new Button(this)
            {
                Text = provider["modpack_server_creating_wizard.next_page"]
            };
            // Next sits at the page's bottom-right corner, 6 pixels in; Previous is placed 6
            // pixels to its left.
            nextPageButton.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            nextPageButton.SetLayoutVariable(LayoutProperty.Bottom, PageReference(LayoutProperty.Bottom) - 6);
            nextPageButton = nextPageButton.WithAutoWidth().WithAutoHeight();
            previousPageButton = new Button(this)
            {
                Text = provider["modpack_server_creating_wizard.previous_page"]
            };
            previousPageButton.SetLayoutVariable(LayoutProperty.Right, nextPageButton.GetLayoutReference(LayoutProperty.Left) - 6);
            previousPageButton.SetLayoutVariable(LayoutProperty.Bottom, PageReference(LayoutProperty.Bottom) - 6);
            previousPageButton = previousPageButton.WithAutoWidth().WithAutoHeight();
            nextPageButton.Click += NextPageButton_Click;
            previousPageButton.Click += PreviousPageButton_Click;
        }

        /// <summary>
        /// Builds a stack that grows upward from half the window height: erase checkbox at the
        /// bottom, path text box and browse button above it, label on top. The placeholder's top is
        /// tied to the label so it wraps the whole group.
        /// </summary>
        private void InitializeDirectoryChoosePageElements()
        {
            ILocalizationProvider provider = _localizationProvider;
            Placeholder serverDirectoryPlaceholder = new Placeholder(this);
            serverDirectoryPlaceholder.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            serverDirectoryPlaceholder.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            serverDirectoryPlaceholder.SetLayoutVariable(LayoutProperty.Bottom, this.Height / 2);
            Placeholder placeholder = serverDirectoryPlaceholder;
            serverDirectoryEraseCheckBox = new CheckBox(this)
            {
                Text = provider["modpack_server_creating_wizard.clear_directory"]
            };
            serverDirectoryEraseCheckBox.SetLayoutVariable(LayoutProperty.Left, placeholder.GetLayoutReference(LayoutProperty.Left));
            serverDirectoryEraseCheckBox.SetLayoutVariable(LayoutProperty.Bottom, placeholder.GetLayoutReference(LayoutProperty.Bottom));
            serverDirectoryEraseCheckBox = serverDirectoryEraseCheckBox.WithAutoWidth().WithAutoHeight();
            serverDirectoryTextBox = new TextBox(this, ime)
            {
                FontSize = 13,
                Watermark = provider["modpack_server_creating_wizard.server_directory.watermark"],
                Alignment = TextAlignment.MiddleLeft
            };
            serverDirectoryTextBox.SetLayoutVariable(LayoutProperty.Left, placeholder.GetLayoutReference(LayoutProperty.Left));
            serverDirectoryTextBox.SetLayoutVariable(LayoutProperty.Bottom,
                serverDirectoryEraseCheckBox.GetLayoutReference(LayoutProperty.Top) - 6);
            serverDirectoryTextBox = serverDirectoryTextBox.WithAutoHeight();
            serverDirectoryChooseButton = new Button(this)
            {
                Text = provider["modpack_server_creating_wizard.choose_directory_button"]
            };
            serverDirectoryChooseButton.SetLayoutVariable(LayoutProperty.Top, serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Top));
            serverDirectoryChooseButton.SetLayoutVariable(LayoutProperty.Right, placeholder.GetLayoutReference(LayoutProperty.Right));
            serverDirectoryChooseButton.SetLayoutVariable(LayoutProperty.Height, serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Height));
            serverDirectoryChooseButton = serverDirectoryChooseButton.WithAutoWidth();
            // Set after the button exists so the text box stretches up to 6 pixels short of the
            // auto-width button.
            serverDirectoryTextBox.SetLayoutVariable(LayoutProperty.Right,
                serverDirectoryChooseButton.GetLayoutReference(LayoutProperty.Left) - 6);
            Label serverDirectoryLabel = new Label(this)
            {
                Text = provider["modpack_server_creating_wizard.server_directory.label"]
            };
            serverDirectoryLabel.SetLayoutVariable(LayoutProperty.Left, placeholder.GetLayoutReference(LayoutProperty.Left));
            serverDirectoryLabel.SetLayoutVariable(LayoutProperty.Right, placeholder.GetLayoutReference(LayoutProperty.Right));
            serverDirectoryLabel.SetLayoutVariable(LayoutProperty.Bottom,
                serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Top) - 6);
            serverDirectoryLabel = serverDirectoryLabel.WithAutoHeight();
            placeholder.SetLayoutVariable(LayoutProperty.Top, serverDirectoryLabel.GetLayoutReference(LayoutProperty.Top));
            placeholder.AddChildren(serverDirectoryEraseCheckBox, serverDirectoryTextBox, serverDirectoryChooseButton, serverDirectoryLabel);
            serverDirectoryChooseButton.Click += ServerDirectoryChooseButton_Click;
            serverDirectoryTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            // The first page has no Previous button.
            _pageElements[(int)Page.DirectoryChoose] = new UIElement[] { placeholder, nextPageButton };
        }

        /// <summary>
        /// Lays out two rows, source and category, then search, above a modpack browser that fills
        /// the space down to the Next button. Each label takes its box's height so the text lines
        /// up. The category box, search box and browser start disabled until a source and category
        /// are chosen.
        /// </summary>
        private void InitializeModpackChoosePageElements()
        {
            ILocalizationProvider provider = _localizationProvider;
            Label firstModpackLabel = new Label(this)
            {
                Text = provider["modpack_server_creating_wizard.modpack_source.label"]
            };
            firstModpackLabel.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            firstModpackLabel.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            firstModpackLabel = firstModpackLabel.WithAutoWidth();
            modpackSourceBox = new ComboBox(this);
            modpackSourceBox.SetLayoutVariable(LayoutProperty.Left, firstModpackLabel.GetLayoutReference(LayoutProperty.Right) + 6);
            modpackSourceBox.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            // Ends the source box 3 pixels before the page's horizontal middle, so the category
            // controls take the right half.
            modpackSourceBox.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Left) + PageReference(LayoutProperty.Width) / 2 - 3);
            modpackSourceBox = modpackSourceBox.WithAutoHeight();
            firstModpackLabel.SetLayoutVariable(LayoutProperty.Height, modpackSourceBox.GetLayoutReference(LayoutProperty.Height));
            Label modpackCategoryLabel = new Label(this)
            {
                Text = provider["modpack_server_creating_wizard.modpack_category.label"]
            };
            modpackCategoryLabel.SetLayoutVariable(LayoutProperty.Left, modpackSourceBox.GetLayoutReference(LayoutProperty.Right) + 6);
            modpackCategoryLabel.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            modpackCategoryLabel = modpackCategoryLabel.WithAutoWidth();
            modpackCategoryBox = new ComboBox(this)
            {
                Enabled = false
            };
            modpackCategoryBox.SetLayoutVariable(LayoutProperty.Left, modpackCategoryLabel.GetLayoutReference(LayoutProperty.Right) + 6);
            modpackCategoryBox.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            modpackCategoryBox.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            modpackCategoryBox = modpackCategoryBox.WithAutoHeight();
            modpackCategoryLabel.SetLayoutVariable(LayoutProperty.Height, modpackCategoryBox.GetLayoutReference(LayoutProperty.Height));
            Label secondModpackLabel = new Label(this)
            {
                Text = provider["modpack_server_creating_wizard.search_box.label"]
            };
            secondModpackLabel.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            secondModpackLabel.SetLayoutVariable(LayoutProperty.Top, modpackSourceBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            secondModpackLabel = secondModpackLabel.WithAutoWidth();
            searchBox = new TextBox(this, ime)
            {
                FontSize = 13,
                Watermark = provider["modpack_server_creating_wizard.search_box.watermark"],
                Alignment = TextAlignment.MiddleLeft,
                Enabled = false
            };
            searchBox.SetLayoutVariable(LayoutProperty.Left, secondModpackLabel.GetLayoutReference(LayoutProperty.Right) + 6);
            searchBox.SetLayoutVariable(LayoutProperty.Top, modpackSourceBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            searchBox.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            searchBox = searchBox.WithAutoHeight();
            secondModpackLabel.SetLayoutVariable(LayoutProperty.Height, searchBox.GetLayoutReference(LayoutProperty.Height));
            modpackBrowser = new OnlineModpackBrowser(this)
            {
                Enabled = false
            };
            modpackBrowser.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            modpackBrowser.SetLayoutVariable(LayoutProperty.Top, searchBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            modpackBrowser.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            modpackBrowser.SetLayoutVariable(LayoutProperty.Bottom, nextPageButton.GetLayoutReference(LayoutProperty.Top) - 6);
            modpackSourceBox.ItemClicked += ModpackSourceBox_ItemClicked;
            modpackSourceBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            modpackCategoryBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            searchBox.KeyUp += SearchBox_KeyUp;
            searchBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            foreach (IModpackProvider modpackProvider in _modpackProviders)
            {
                modpackSourceBox.Items.Add(modpackProvider.Name);
            }
            _pageElements[(int)Page.ModpackChoose] = new UIElement[] { firstModpackLabel, modpackSourceBox, modpackCategoryLabel,
                modpackCategoryBox, secondModpackLabel, searchBox, modpackBrowser, previousPageButton, nextPageButton };
        }

        /// <summary>
        /// Only Previous is shown here; moving forward happens by clicking a file in the browser.
        /// </summary>
        private void InitializeModpackVersionChoosePageElements()
        {
            modpackFileBrowser = new OnlineModpackFileBrowser(this);
            modpackFileBrowser.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            modpackFileBrowser.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            modpackFileBrowser.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            modpackFileBrowser.SetLayoutVariable(LayoutProperty.Bottom, previousPageButton.GetLayoutReference(LayoutProperty.Top) - 6);
            _pageElements[(int)Page.ModpackVersionChoose] = new UIElement[] { modpackFileBrowser, previousPageButton };
        }

        /// <summary>
        /// Shows the review summary across the page with a button at the bottom-left that opens the
        /// EULA in the shell.
        /// </summary>
        private void InitializeEULACheckPageElements()
        {
            ILocalizationProvider provider = _localizationProvider;
            eulaCheckButton = new Button(this)
            {
                Text = provider["modpack_server_creating_wizard.eula_check_button"]
            };
            eulaCheckButton.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            eulaCheckButton.SetLayoutVariable(LayoutProperty.Bottom, PageReference(LayoutProperty.Bottom) - 6);
            eulaCheckButton = eulaCheckButton.WithAutoWidth().WithAutoHeight();
            reviewInformationLabel = new Label(this)
            {
                Alignment = TextAlignment.MiddleLeft,
                WordWrap = true
            };
            reviewInformationLabel.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            reviewInformationLabel.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            reviewInformationLabel.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            reviewInformationLabel.SetLayoutVariable(LayoutProperty.Bottom, PageReference(LayoutProperty.Height) - 6);
            eulaCheckButton.Click += EulaCheckButton_Click;
            _pageElements[(int)Page.ReviewInformation] = new UIElement[] { eulaCheckButton, reviewInformationLabel, previousPageButton, nextPageButton };
        }

        /// <summary>
        /// Puts a 26-pixel progress bar at the bottom of a placeholder that ends at half the window
        /// height, with the status label filling the space above it.
        /// </summary>
        private void InitializeServerInstallPageElements()
        {
            Placeholder installPlaceholder = new Placeholder(this);
            installPlaceholder.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            installPlaceholder.SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6);
            installPlaceholder.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            installPlaceholder.SetLayoutVariable(LayoutProperty.Bottom, this.Height / 2);
            Placeholder placeholder = installPlaceholder;
            installProgressBar = new ProgressBar(this);
            installProgressBar.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            installProgressBar.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            installProgressBar.SetLayoutVariable(LayoutProperty.Bottom, placeholder.GetLayoutReference(LayoutProperty.Bottom));
            installProgressBar.SetLayoutVariable(LayoutProperty.Height, 26);
            installProgressLabel = new Label(this)
            {
                Alignment = TextAlignment.BottomLeft
            };
            installProgressLabel.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            installProgressLabel.SetLayoutVariable(LayoutProperty.Top, placeholder.GetLayoutReference(LayoutProperty.Top));
            installProgressLabel.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            installProgressLabel.SetLayoutVariable(LayoutProperty.Bottom, installProgressBar.GetLayoutReference(LayoutProperty.Top) - 6);
            placeholder.AddChildren(installProgressLabel, installProgressBar);
            // The second slot is left empty for the installer log view, which Task_StatusChanged
            // swaps in and out.
            _pageElements[(int)Page.ServerInstall] = new UIElement[] { placeholder, null };
        }

        /// <summary>
        /// Places the log view 6 pixels below the install placeholder, down to the page bottom; it
        /// follows the placeholder's bottom when that is moved for process output.
        /// </summary>
        private LogView CreateInstallerLogView()
        {
            UIElement progressLabel = _pageElements[(int)Page.ServerInstall][0];
            LogView logView = new LogView(this, 1024, false);
            logView.SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6);
            logView.SetLayoutVariable(LayoutProperty.Top, progressLabel.GetLayoutReference(LayoutProperty.Bottom) + 6);
            logView.SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            logView.SetLayoutVariable(LayoutProperty.Bottom, PageReference(LayoutProperty.Bottom) - 6);
            logView.RequestContextMenu += LogViewUtils.LogView_RequestContextMenu;
            return logView;
        }
    }
}
