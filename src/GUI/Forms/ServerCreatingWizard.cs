/*
 * Runs a four-page wizard that creates a server or edits one: it picks a directory, then a
 * software category, type and version (plus a loader version for some types), shows a review
 * summary, and finally builds the server through ServerBuilder and runs its install task. Each
 * page's content is an array in _pageElements indexed by Page, and optional pieces such as the
 * loader-version row, the EULA button and the install log view are placed into or cleared from
 * fixed slots of those arrays. Combo box clicks cascade from category to software to an async
 * version load and, for some types, a loader-version load. A shared CancellationTokenSource is
 * replaced on each software change so that results from earlier loads are dropped. Install task
 * events drive the status label, progress bar, taskbar and log view, and compare-exchange on
 * _activeTask lets exactly one finish or fail handler close the dialog.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Window;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LorriVo.Common;
using LorriVo.Common.Buffers;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Threading;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;
using LorriVo.Core.Utils;
using LorriVo.PrivateComLib.Localization;
using LorriVo.PrivateComLib.PropertyDescriptors;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using static LorriVo.Windows.GUI.Utils.ServerUtils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers;

using ServerBuilder = LorriVo.PrivateComLib.Servers.ServerBuilder;

using CloseReason = System.Windows.Forms.CloseReason;
using DialogResult = System.Windows.Forms.DialogResult;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using FormClosingEventArgs = System.Windows.Forms.FormClosingEventArgs;
using FormStartPosition = System.Windows.Forms.FormStartPosition;

namespace LorriVo.Windows.GUI.Forms {
    internal sealed partial class ServerCreatingWizard : WizardWindow {
        /// <summary>
        /// Slot in the version-choose page array reserved for the loader-version placeholder. It
        /// stays null until a type with a loader list is chosen, and the description label at slot
        /// 4 is re-anchored below whichever of slot 3 or slot 2 is present.
        /// </summary>
        private const int SpecificVersionPlaceholderIndex = 3;

        /// <summary>
        /// Slot in the review page array that holds the EULA button;
        /// GenerateReviewInformationPageContent sets it to null for servers that are not Java
        /// edition.
        /// </summary>
        private const int EulaCheckButtonIndex = 1;

        /// <summary>
        /// Static caches filled by BuildSoftwareChooseItems and shared by every wizard instance.
        /// The outer index is the category in the same order as categoryChooseBox items (java,
        /// bedrock, custom), and the inner index matches the item index in softwareChooseBox, so
        /// the two arrays are read in parallel.
        /// </summary>
        private static string[][] availableSoftwares;
        private static Type[][] availableServerTypes;

        private readonly ILocalizationProvider _localizationProvider;
        /// <summary>
        /// Copied once from StaticResources in the constructor, so the wizard keeps the values it
        /// saw when it opened. They decide whether the four loader-style types get a second version
        /// combo box and whether JavaDedicated lists unstable versions.
        /// </summary>
        private readonly bool showVanillaUnstableVersion, showOldForgeVersion, showOldNeoForgeVersion, showFabricLoaderVersions, showQuiltLoaderVersions;

        /// <summary>
        /// Starts as key suffixes and is overwritten in place with localized titles by the
        /// constructor. Its index equals the Page value, and the same holds for PageDescriptions.
        /// </summary>
        private readonly string[] PageTitles = new String[] {
            "directory_choose", "basic_information", "review_information", "install"};
        private readonly string[] PageDescriptions = new String[4];
        /// <summary>
        /// Keys replaced in place by localized text in the constructor.
        /// GenerateReviewInformationPageContent reads them by the indices noted on the right, with
        /// index 1 used as the two-argument line format.
        /// </summary>
        private readonly String[] localizedStrings = new String[]
        {
            "review_information.header",                //  0
            "review_information.format",                //  1
            "review_information.clear_directory_state", //  2
            "review_information.custom_software",       //  3
            "review_information.footer",                //  4
            "review_information.footer.eula"            //  5
        };
        /// <summary>
        /// Collects the chosen directory and server type. When editing, it is seeded from the
        /// previous server so that DoServerInstall can compare the result against that server.
        /// </summary>
        private readonly ServerBuilder _builder;
        /// <summary>
        /// Localized format with one argument, used to wrap every status text shown in
        /// installProgressLabel.
        /// </summary>
        private readonly string installStatusFormat;

        /// <summary>
        /// Replaced on each software change, and the previous instance is cancelled and disposed.
        /// The async loaders capture its token and drop their results once it is cancelled.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// The install task that is running now. It is set before the task starts and cleared by
        /// whichever of the finish or fail handlers wins the compare-exchange. The closing handler
        /// reads it to decide whether to ask before closing.
        /// </summary>
        private InstallTask _activeTask;
        private TaskbarManager _taskbarManager;
        /// <summary>
        /// Created on the first status update and reused afterwards; it reads _activeTask each time
        /// it is called.
        /// </summary>
        private IServerInformationGetter serverInformationGetter;

        /// <summary>
        /// Non-null only when editing an existing server. It changes the start page, the directory
        /// shown on the review page, whether the directory is erased, and how the final server is
        /// produced.
        /// </summary>
        private Server _previousServer;
        private Server _result;

        /// <summary>
        /// Last selection each combo handler acted on. A value of -1 means nothing is selected, and
        /// a click on the already-handled index returns early.
        /// </summary>
        private int archSelectedIndex = -1;
        private int softwareSelectedIndex = -1;
        /// <summary>
        /// Status object whose Updated (and, for process statuses, message) events are currently
        /// subscribed; Task_StatusChanged swaps it.
        /// </summary>
        private AbstractInstallStatus _status;

        /// <summary>
        /// One element array per page, indexed by Page. Some slots are switched between an element
        /// and null as optional parts are shown or hidden.
        /// </summary>
        private readonly UIElement[][] _pageElements = new UIElement[4][];
        /// <summary>
        /// Built on first use only. The loader placeholder is created when a loader-style type is
        /// picked, and the log view when an install reports a process status.
        /// </summary>
        private readonly LazyTiny<Placeholder> _specificVersionPlaceholderLazy;
        private readonly LazyTiny<LogView> _installerLogViewLazy;
        private InputMethod ime;
        private Label softwareDescriptionLabel;
        private Label installProgressLabel;
        private Label reviewInformationLabel;
        private TextBox serverDirectoryTextBox;
        private CheckBox serverDirectoryEraseCheckBox;
        private Button serverDirectoryChooseButton;
        private Button previousPageButton;
        private Button nextPageButton;
        private Button eulaCheckButton;
        private ComboBox categoryChooseBox;
        private ComboBox softwareChooseBox;
        private ComboBox softwareVersionChooseBox;
        private ProgressBar installProgressBar;

        /// <summary>
        /// Null until an install finishes; then it holds the server that was installed.
        /// </summary>
        public Server Result {
            get {
                return _result;
            }
        }

        /// <summary>
        /// Raised after the version list and the loader-version list are filled. Only the one-shot
        /// handlers in OnShown subscribe, to restore the previous server's selections.
        /// </summary>
        private event EventHandler SoftwareVersionsLoaded;
        private event EventHandler SoftwareSubVersionsLoaded;

        /// <summary>
        /// Wizard for a brand-new server, with no previous server.
        /// </summary>
        public ServerCreatingWizard(CoreWindow window, ILocalizationProvider provider) : this(window, null, provider) {
        }

        /// <summary>
        /// Wizard for editing previousServer. A null previousServer behaves exactly like the other
        /// constructor.
        /// </summary>
        public ServerCreatingWizard(CoreWindow window, Server previousServer, ILocalizationProvider provider) : base(window) {
            _previousServer = previousServer;
            _builder = previousServer is null ?
                new ServerBuilder() :
                new ServerBuilder(previousServer);
            _localizationProvider = provider;
            InitializeBaseInformation();

            // ExecutionAndPublication makes a single instance even if Value is read from several
            // threads at once.
            _installerLogViewLazy = new LazyTiny<LogView>(CreateInstallerLogView, LazyThreadSafetyMode.ExecutionAndPublication);
            _specificVersionPlaceholderLazy = new LazyTiny<Placeholder>(CreateSpecificVersionPlaceholder, LazyThreadSafetyMode.ExecutionAndPublication);

            showVanillaUnstableVersion = StaticResources.showVanillaUnstableVersion;
            showOldForgeVersion = StaticResources.showOldForgeVersion;
            showOldNeoForgeVersion = StaticResources.showOldNeoForgeVersion;
            showFabricLoaderVersions = StaticResources.showFabricLoaderVersions;
            showQuiltLoaderVersions = StaticResources.showQuiltLoaderVersions;

            String[] localizedStrings = this.localizedStrings;
            // Runs backwards over the array and replaces each key with its localized text. For
            // example, entry 0 becomes the value for
            // "server_creating_wizard.review_information.header".
            for (Int32 i = localizedStrings.Length - 1 ; i >= 0 ; i--) {
                localizedStrings[i] = provider["server_creating_wizard." + localizedStrings[i]];
            }

            String[] PageTitles = this.PageTitles, PageDescriptions = this.PageDescriptions;
            // Each page key gives both strings: for example, "install" reads
            // "server_creating_wizard.page.install" for the title and the same key plus
            // ".description" for the description.
            for (int i = PageTitles.Length - 1 ; i >= 0 ; i--) {
                String key = "server_creating_wizard.page." + PageTitles[i];
                PageTitles[i] = provider[key];
                PageDescriptions[i] = provider[key + ".description"];
            }

            installStatusFormat = provider["server_creating_wizard.install_status"];
        }


        /// <summary>
        /// Sets fixed window chrome: a 730x365 client area with a non-resizable border, centered on
        /// screen. It also hooks FormClosing so that closing during an install can be confirmed.
        /// </summary>
        private void InitializeBaseInformation() {
            this.ClientSize = new System.Drawing.Size(730, 365);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Name = "ServerCreatingWizard";
            this.Text = _localizationProvider["server_creating_wizard"];
            this.FormClosing += ServerCreatingWizard_FormClosing;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = StaticResources.appIcon;
            this.ResizeRedraw = false;
        }


        /// <summary>
        /// Keeps the next-page button label matched to the page that has just become current.
        /// </summary>
        protected override void OnCurrentPageChanged() {
            base.OnCurrentPageChanged();
            UpdateNextPageButton((Page)CurrentPage);
        }

        /// <summary>
        /// Does nothing on the install page, where the button is not shown. The button reads
        /// "install" on the review page and "next" before it. The ReferenceEquals check returns
        /// early only when the button already holds the very string object the provider returned;
        /// in every other case the text is set again and the page is laid out again.
        /// </summary>
        private void UpdateNextPageButton(Page currentPage) {
            if (currentPage > Page.ReviewInformation) {
                return;
            }
            ILocalizationProvider localizationProvider = _localizationProvider;
            Button nextPageButton = this.nextPageButton;
            if (currentPage < Page.ReviewInformation) {
                string text = localizationProvider["server_creating_wizard.next_page"];
                if (ReferenceEquals(nextPageButton.Text, text)) {
                    return;
                }
                nextPageButton.Text = text;
            } else {
                string text = localizationProvider["server_creating_wizard.next_page.install"];
                if (ReferenceEquals(nextPageButton.Text, text)) {
                    return;
                }
                nextPageButton.Text = text;
            }
            // Layout is redone because the button sizes to its text and previousPageButton is
            // anchored to its left edge.
            TriggerResize((int)currentPage);
            Refresh();
        }

        /// <summary>
        /// A new server starts on the directory page. When editing, the directory is fixed, so the
        /// wizard starts on the version page with the back button removed. It then selects the old
        /// server's category and software, and one-shot handlers restore its version and loader
        /// version once the async lists arrive.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Server previousServer = _previousServer;
            if (previousServer is null) {
                int pageIndex = (int)Page.DirectoryChoose;
                Title = PageTitles[pageIndex];
                TitleDescription = PageDescriptions[pageIndex];
                CurrentPage = pageIndex;
                return;
            }
            // Removing the back button from this page's array stops the user from returning to the
            // directory page while editing.
            UIElement[] pageElements = _pageElements[(int)Page.ServerVersionChoose];
            int buttonIndex = Array.IndexOf(pageElements, previousPageButton);
            if (buttonIndex >= 0) {
                pageElements[buttonIndex] = null;
            }
            int pageIndex1 = (int)Page.ServerVersionChoose;
            Title = PageTitles[pageIndex1];
            TitleDescription = PageDescriptions[pageIndex1];
            CurrentPage = pageIndex1;
            Type serverType = previousServer.GetType();
            // The static cache may not be built yet, because no category click has happened in
            // this process; building it here fills availableServerTypes.
            Type[][] availableServerTypes = ServerCreatingWizard.availableServerTypes;
            if (availableServerTypes is null) {
                BuildSoftwareChooseItems(this._localizationProvider);
                availableServerTypes = ServerCreatingWizard.availableServerTypes;
            }
            // Searches each category's type array for the server's runtime type. For example, a
            // Paper server with every Java type registered gives type 0 and javaIndex 3.
            int jaggerLength = availableServerTypes.Length, javaIndex = -1, type = 0;
            for (; type < jaggerLength; type++) {
                javaIndex = Array.IndexOf(availableServerTypes[type], serverType);
                if (javaIndex >= 0) {
                    break;
                }
            }
            // If the type is not offered in any category, the fields are left empty and the user
            // picks by hand.
            if (type < 0 || type >= jaggerLength || javaIndex < 0) {
                return;
            }
            // Each handler is called directly after its index is set, so the software list exists
            // before softwareBox.SelectedIndex is assigned and the version load starts from that
            // choice.
            ComboBox categoryBox = categoryChooseBox; categoryBox.SelectedIndex = type;
            CategoryChooseBox_ItemClicked(categoryBox, EventArgs.Empty);
            ComboBox softwareBox = softwareChooseBox; softwareBox.SelectedIndex = javaIndex;

            // Subscribed before the load starts so the event cannot fire before the handler is
            // attached. The handler removes itself on its first call.
            SoftwareVersionsLoaded += WaitForVersionLoaded;

            // Uses the same type-to-flag mapping as SoftwareChooseBox_ItemClicked. The sub-version
            // handler is needed only when that method will show the loader combo box.
            Boolean isLoaderSpecific;
            if (serverType == typeof(Forge)) {
                isLoaderSpecific = showOldForgeVersion;
            }
            else if (serverType == typeof(NeoForge)) {
                isLoaderSpecific = showOldNeoForgeVersion;
            }
            else if (serverType == typeof(Fabric)) {
                isLoaderSpecific = showFabricLoaderVersions;
            }
            else if (serverType == typeof(Quilt)) {
                isLoaderSpecific = showQuiltLoaderVersions;
            }
            else {
                isLoaderSpecific = false;
            }
            if (isLoaderSpecific) {
                SoftwareSubVersionsLoaded += WaitForSubVersionLoaded;
            }
            // Starts the version loads. For Forge-like types, the loader list follows from the
            // version selected in WaitForVersionLoaded, because LoadVersionListAsync calls the
            // version handler after raising SoftwareVersionsLoaded.
            SoftwareChooseBox_ItemClicked(softwareBox, EventArgs.Empty);

            // Selects the previous server's loader version in the loader combo box. If that
            // version is missing from the list, IndexOf gives -1 and nothing is selected.
            void WaitForSubVersionLoaded(Object obj, EventArgs args) {
                SoftwareSubVersionsLoaded -= WaitForSubVersionLoaded;
                String version;
                if (previousServer is Forge forge) {
                    version = showOldForgeVersion ? forge.ForgeVersion : null;
                }
                else if (previousServer is NeoForge neoForge) {
                    version = showOldNeoForgeVersion ? neoForge.NeoForgeVersion : null;
                }
                else if (previousServer is Fabric fabric) {
                    version = showFabricLoaderVersions ? fabric.FabricLoaderVersion : null;
                }
                else if (previousServer is Quilt quilt) {
                    version = showQuiltLoaderVersions ? quilt.QuiltLoaderVersion : null;
                }
                else {
                    version = null;
                }
                if (!(version is null) &&
                    _pageElements[(int)Page.ServerVersionChoose][SpecificVersionPlaceholderIndex] is Placeholder versionPlaceholder &&
                    versionPlaceholder.LastChild is ComboBox versionBox) {
                    versionBox.SelectedIndex = versionBox.Items.IndexOf(version);
                }
            }

            // Custom software has no real version list, so the first entry is selected. Any other
            // type selects its old ServerVersion, or nothing if that version is no longer listed.
            void WaitForVersionLoaded(Object obj, EventArgs args) {
                SoftwareVersionsLoaded -= WaitForVersionLoaded;
                var coreSoftwares = SoftwareRegister.GetSoftwareContext(previousServer.GetType(), false);
                if (coreSoftwares is null) {
                    return;
                }
                ComboBox versionBox = softwareVersionChooseBox;
                if (coreSoftwares is ICustomSoftwareContext) {
                    versionBox.SelectedIndex = 0;
                    return;
                }
                versionBox.SelectedIndex = versionBox.Items.IndexOf(previousServer.ServerVersion);
            }
        }

        /// <summary>
        /// Opens the EULA page through the shell "open" verb; 5 is the standard show-window value
        /// for a normal window.
        /// </summary>
        private void EulaCheckButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            Shell32.ShellExecute(IntPtr.Zero, "open", "https://account.mojang.com/documents/minecraft_eula", null, null, 5);
        }

        /// <summary>
        /// A new category clears the chosen software and the builder's type. It cancels any
        /// in-flight version load by swapping the token source to null, then fills the software box
        /// from the cached names for that category. Clicking the category that is already selected
        /// does nothing.
        /// </summary>
        private void CategoryChooseBox_ItemClicked(Object sender, EventArgs e) {
            if (!(sender is ComboBox comboBox)) {
                return;
            }
            Int32 selectedIndex = comboBox.SelectedIndex;
            if (archSelectedIndex == selectedIndex) {
                return;
            }
            archSelectedIndex = selectedIndex;
            softwareSelectedIndex = -1;
            _builder.ClearServerType();
            softwareChooseBox.SelectedIndex = -1;
            softwareVersionChooseBox.SelectedIndex = -1;
            // After this, tokenSource is null until the next software click.
            // SoftwareVersionChooseBox_ItemClicked creates one if it finds none.
            CancellationTokenSource registedToken = Interlocked.Exchange(ref tokenSource, null);
            if (!(registedToken is null)) {
                registedToken.Cancel();
                registedToken.Dispose();
            }
            softwareChooseBox.Items.Clear();
            softwareChooseBox.Enabled = true;
            softwareVersionChooseBox.Enabled = false;
            softwareDescriptionLabel.Text = null;
            // Builds the static caches on first use; later calls reuse the array.
            String[][] softwares = availableSoftwares ?? BuildSoftwareChooseItems(this._localizationProvider);
            softwareChooseBox.Items.AddRange(softwares[selectedIndex]);
        }

        /// <summary>
        /// Builds the names and types for the three fixed categories, keeping only types in
        /// SoftwareRegister.RegisteredServerTypes. If a category's first type is unregistered, the
        /// whole category becomes empty; otherwise unregistered types are dropped and order is
        /// kept. Each name comes from "server_software.&lt;id&gt;.short", formatted with the file
        /// extension name for custom software, or falls back to the type name.
        /// </summary>
        private static String[][] BuildSoftwareChooseItems(ILocalizationProvider provider) {
            String[][] softwares = new String[3][];
            Type[][] serverTypes = new Type[][] {
                new Type[] {
                    typeof(JavaDedicated),
                    typeof(CraftBukkit),
                    typeof(Spigot),
                    typeof(Paper),
                    typeof(Forge),
                    typeof(NeoForge),
                    typeof(Fabric),
                    typeof(Quilt)
                },
                new Type[] {
                    typeof(BedrockDedicated),
                    typeof(PowerNukkit),
                },
                new Type[] {
                    typeof(CustomJarServer),
                    typeof(CustomExeServer),
                    typeof(CustomBatServer),
                },
            };
            Type[] registeredTypes = SoftwareRegister.RegisteredServerTypes;
            for (Int32 index1 = 0, index1Len = softwares.Length ; index1 < index1Len ; index1++) {
                Type[] arch = serverTypes[index1];
                Int32 archTypesCount = arch.Length;
                Int32 registeredServerTypeCount = archTypesCount;
                for (Int32 index2 = 0 ; index2 < archTypesCount ; index2++) {
                    Type serverType = arch[index2];
                    // Unregistered entries are nulled in the working array and the count is
                    // reduced, so the later pass can compact the array.
                    if (Array.IndexOf(registeredTypes, serverType) < 0) {
                        // An unregistered first entry empties the category. For example, if
                        // BedrockDedicated is not registered, the bedrock list shows no items even
                        // when PowerNukkit is registered.
                        if (index2 == 0) {
                            registeredServerTypeCount = 0;
                            break;
                        }
                        arch[index2] = null;
                        registeredServerTypeCount--;
                    }
                }
                if (registeredServerTypeCount == 0) {
                    softwares[index1] = Array.Empty<string>();
                    serverTypes[index1] = Array.Empty<Type>();
                    continue;
                }
                else if (registeredServerTypeCount == archTypesCount) {
                    var softwareArray = new string[archTypesCount];
                    for (Int32 index2 = 0 ; index2 < archTypesCount ; index2++) {
                        Type serverType = arch[index2];
                        softwareArray[index2] = provider.TryGetValue("server_software." + SoftwareRegister.GetSoftwareContext(serverType, false).GetSoftwareId() + ".short", out String softwareId) ?
                            (SoftwareRegister.GetSoftwareContext(serverType, false) is ICustomSoftwareContext customSoftware ?
                                String.Format(softwareId, customSoftware.GetFileExtensionTypeName()) :
                                softwareId) :
                            serverType.Name;
                    }
                    softwares[index1] = softwareArray;
                }
                else {
                    var softwareArray = new string[registeredServerTypeCount];
                    var serverTypeArray = new Type[registeredServerTypeCount];
                    for (Int32 index2 = 0, index2B = 0 ; index2 < archTypesCount && index2B < registeredServerTypeCount ; index2++) {
                        Type serverType = arch[index2];
                        if (serverType is null) {
                            continue;
                        }
                        softwareArray[index2B] = provider.TryGetValue("server_software." + SoftwareRegister.GetSoftwareContext(serverType, false).GetSoftwareId() + ".short", out String softwareId) ?
                            (SoftwareRegister.GetSoftwareContext(serverType, false) is ICustomSoftwareContext customSoftware ?
                                String.Format(softwareId, customSoftware.GetFileExtensionTypeName()) :
                                softwareId) :
                            serverType.Name;
                        serverTypeArray[index2B++] = serverType;
                    }
                    softwares[index1] = softwareArray;
                    serverTypes[index1] = serverTypeArray;
                }
            }
            // Both caches are published together so that name index i and type index i always
            // describe the same software.
            availableSoftwares = softwares;
            availableServerTypes = serverTypes;
            return softwares;
        }

        /// <summary>
        /// A new software choice cancels the previous loads and clears both version boxes, then
        /// puts the chosen type into the builder and shows its description. It shows or hides the
        /// loader-version row depending on the type and starts the async version loads under a
        /// fresh token. Reselecting the same index does nothing.
        /// </summary>
        private void SoftwareChooseBox_ItemClicked(Object sender, EventArgs e) {
            if (!(sender is ComboBox comboBox)) {
                return;
            }
            Int32 selectedIndex = comboBox.SelectedIndex;
            if (softwareSelectedIndex == selectedIndex) {
                return;
            }
            softwareSelectedIndex = selectedIndex;
            // The new token is installed before the old one is cancelled, so tokenSource is never
            // left pointing at a cancelled source.
            CancellationTokenSource newToken = new CancellationTokenSource();
            CancellationTokenSource registedToken = Interlocked.Exchange(ref tokenSource, newToken);
            if (!(registedToken is null)) {
                registedToken.Cancel();
                registedToken.Dispose();
            }
            softwareDescriptionLabel.Text = null;
            ILocalizationProvider localizationProvider = _localizationProvider;
            ComboBox versionComboBox = softwareVersionChooseBox;
            versionComboBox.Enabled = false;
            versionComboBox.SelectedIndex = -1;
            versionComboBox.Items.Clear();
            UIElement[] pageElements = _pageElements[(Int32)Page.ServerVersionChoose];
            // Clears any loader combo box left from the previous choice and lays the page out
            // again so its emptied state is drawn.
            if (pageElements[SpecificVersionPlaceholderIndex] is Placeholder versionPlaceholder && 
                versionPlaceholder.LastChild is ComboBox subVersionComboBox) {
                subVersionComboBox.Enabled = false;
                subVersionComboBox.SelectedIndex = -1;
                subVersionComboBox.Items.Clear();
                TriggerResize();
            }
            Type serverType = GetServerType(archSelectedIndex, selectedIndex);
            if (serverType is null) {
                softwareDescriptionLabel.Text = String.Empty;
                return;
            }
            // The type is read back from the builder after being set, and its registered context
            // supplies the software id and the version sources.
            ISoftwareContext softwareContext = SoftwareRegister.GetSoftwareContext(_builder.WithServerType(serverType).GetServerType(), false);
            String descriptionKey = "server_creating_wizard.software_description";
            String softwareKey = "server_software." + softwareContext.GetSoftwareId() + ".description";
            // Looks up "server_software.<id>.description". For custom software without such an
            // entry, the file extension type name is used with the ".custom" variant of the
            // description format.
            if (!localizationProvider.TryGetValue(softwareKey, out softwareKey)) {
                if (softwareContext is ICustomSoftwareContext customSoftware) {
                    softwareKey = customSoftware.GetFileExtensionTypeName();
                    descriptionKey += ".custom";
                }
            }
            descriptionKey = localizationProvider[descriptionKey];
            softwareDescriptionLabel.Text = String.Format(descriptionKey, softwareKey);
            Boolean isLoaderVersion;
            String versionKey;
            // Forge, NeoForge, Fabric and Quilt get a second combo box when their flag is set.
            // versionKey picks its label key, for example
            // "server_creating_wizard.fabric_loader_version.label".
            if (serverType == typeof(Forge)) {
                isLoaderVersion = showOldForgeVersion;
                versionKey = "forge_version";
            }
            else if (serverType == typeof(NeoForge)) {
                isLoaderVersion = showOldNeoForgeVersion;
                versionKey = "neoforge_version";
            }
            else if (serverType == typeof(Fabric)) {
                isLoaderVersion = showFabricLoaderVersions;
                versionKey = "fabric_loader_version";
            }
            else if (serverType == typeof(Quilt)) {
                isLoaderVersion = showQuiltLoaderVersions;
                versionKey = "quilt_loader_version";
            }
            else {
                isLoaderVersion = false;
                versionKey = null;
            }
            UIElement firstElement = pageElements[SpecificVersionPlaceholderIndex];
            // Puts the lazily built placeholder into slot 3 and anchors the description label 6
            // pixels below it. The placeholder is created after the theme pass, so it is themed
            // here when a theme exists.
            if (isLoaderVersion) {
                versionPlaceholder = _specificVersionPlaceholderLazy.Value;
                if (versionPlaceholder.FirstChild is Label versionPlaceholderLabel) {
                    versionPlaceholderLabel.Text = localizationProvider["server_creating_wizard." + versionKey + ".label"];
                }
                if (!ReferenceEquals(firstElement, versionPlaceholder)) {
                    if (!(GetThemeResourceProvider() is null)) {
                        versionPlaceholder.ApplyTheme(GetThemeResourceProvider());
                    }
                    pageElements[SpecificVersionPlaceholderIndex] = versionPlaceholder;
                    pageElements[4].SetLayoutVariable(LayoutProperty.Top, versionPlaceholder.GetLayoutReference(LayoutProperty.Bottom) + 6L);
                    TriggerResize();
                }
                subVersionComboBox = versionPlaceholder.LastChild as ComboBox;
            }
            else {
                // Without a loader row, slot 3 is cleared and the description label goes back to 6
                // pixels below the selection row at slot 2.
                pageElements[SpecificVersionPlaceholderIndex] = null;
                pageElements[4].SetLayoutVariable(LayoutProperty.Top, pageElements[2].GetLayoutReference(LayoutProperty.Bottom) + 6L);
                subVersionComboBox = null;
                TriggerResize();
            }
            versionComboBox.Text = localizationProvider["server_creating_wizard.software_version.prepare"];
            LoadVersionListAsync(serverType, softwareContext, newToken.Token);
            // Fabric-like loader versions do not depend on the selected version, so they load now
            // in parallel. Forge-like loader lists load per version in
            // SoftwareVersionChooseBox_ItemClicked.
            if (isLoaderVersion && !(subVersionComboBox is null) && softwareContext is IFabricLikeSoftwareContext fabricLikeSoftware) {
                subVersionComboBox.Text = localizationProvider["server_creating_wizard.software_version.prepare"];
                LoadFabricLikeSoftwareLoaderVersionListAsync(fabricLikeSoftware, subVersionComboBox, newToken.Token);
            }
        }

        /// <summary>
        /// Fills the version box for the chosen software. The token does not stop the fetch; it
        /// only marks the result as stale, which is why it is checked after every await and before
        /// each visible step. When unstable versions are hidden, JavaDedicated keeps only names
        /// that parse as System.Version and are listed with type "release". A name such as 1.20.4
        /// parses, but one containing letters does not.
        /// </summary>
        private async void LoadVersionListAsync(Type serverType, ISoftwareContext software, CancellationToken token) {
            IReadOnlyList<String> versions = await software.GetSoftwareVersionsAsync();
            if (token.IsCancellationRequested) {
                return;
            }
            var versionCount = versions.Count;
            if (versionCount > 0 && serverType == typeof(JavaDedicated) && !showVanillaUnstableVersion) {
                var pool = ArrayPool<string>.Shared;
                // Rent may return a larger array than asked for, so bufferIndex counts the kept
                // entries and only that many are copied out. The buffer goes back cleared on both
                // the cancel path and the normal path.
                string[] buffer = pool.Rent(versionCount);
                int bufferIndex = 0;
                var versionDictionary = await MojangAPI.GetVersionDictionaryAsync();
                for (Int32 i = 0 ; i < versionCount ; i++) {
                    String version = versions[i];
                    if (Version.TryParse(version, out _) &&
                        versionDictionary.TryGetValue(version, out MojangAPI.VersionInfo versionInfo) &&
                        String.Equals(versionInfo.Type, "release", StringComparison.OrdinalIgnoreCase)) {
                        buffer[bufferIndex++] = version;
                    }
                }
                if (token.IsCancellationRequested) {
                    pool.Return(buffer, true);
                    return;
                }
                String[] actualVersions = new String[bufferIndex];
                Array.Copy(buffer, actualVersions, bufferIndex);
                pool.Return(buffer, true);
                versions = actualVersions;
                versionCount = actualVersions.Length;
            }
            if (token.IsCancellationRequested) {
                return;
            }
            ComboBox comboBox = softwareVersionChooseBox;
            // The first version is selected automatically. An empty list leaves the box disabled
            // and shows the localized "none" text.
            if (versionCount > 0) {
                comboBox.Items.AddRange(versions);
                comboBox.Enabled = true;
                comboBox.SelectedIndex = 0;
            }
            else {
                comboBox.Enabled = false;
                comboBox.Text = _localizationProvider["server_creating_wizard.software_version.none"];
            }
            if (token.IsCancellationRequested) {
                return;
            }
            // The event runs first so the editing handler can change the selection before the
            // loader list is requested for it. A cancelled source or an empty selection stops the
            // chain there.
            SoftwareVersionsLoaded?.Invoke(this, EventArgs.Empty);
            if (comboBox.SelectedIndex < 0 || tokenSource.IsCancellationRequested) {
                return;
            }
            SoftwareVersionChooseBox_ItemClicked(comboBox, EventArgs.Empty);
        }

        /// <summary>
        /// Loads the Forge-like loader versions for one selected version into the given combo box
        /// and selects the first. It raises SoftwareSubVersionsLoaded unless its token has been
        /// cancelled.
        /// </summary>
        private async void LoadForgeLikeSoftwareLoaderVersionListAsync(IForgeLikeSoftwareContext software, ComboBox versionComboBox, string minecraftVersion, CancellationToken token) {
            IReadOnlyList<String> forgeVersions = await software.GetForgeVersionsFromMinecraftVersionAsync(minecraftVersion);
            if (token.IsCancellationRequested) {
                return;
            }
            if (forgeVersions.Count > 0) {
                versionComboBox.Items.AddRange(forgeVersions);
                versionComboBox.SelectedIndex = 0;
                versionComboBox.Enabled = true;
            }
            else {
                versionComboBox.Enabled = false;
                versionComboBox.Text = _localizationProvider["server_creating_wizard.software_version.none"];
            }
            if (token.IsCancellationRequested) {
                return;
            }
            SoftwareSubVersionsLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads the Fabric-like loader versions, which do not depend on the selected version. It
        /// fills, enables and selects in the same way as the Forge-like loader and raises the same
        /// event.
        /// </summary>
        private async void LoadFabricLikeSoftwareLoaderVersionListAsync(IFabricLikeSoftwareContext software, ComboBox versionComboBox, CancellationToken token) {
            IReadOnlyList<String> loaderVersions = await software.GetSoftwareLoaderVersionsAsync();
            if (token.IsCancellationRequested) {
                return;
            }
            if (loaderVersions.Count > 0) {
                versionComboBox.Items.AddRange(loaderVersions);
                versionComboBox.SelectedIndex = 0;
                versionComboBox.Enabled = true;
            }
            else {
                versionComboBox.Enabled = false;
                versionComboBox.Text = _localizationProvider["server_creating_wizard.software_version.none"];
            }
            if (token.IsCancellationRequested) {
                return;
            }
            SoftwareSubVersionsLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Maps combo indices to a type through the static cache. It returns null when the cache is
        /// not built or either index is past the end of its array.
        /// </summary>
        private Type GetServerType(Int32 archIndex, Int32 softwareIndex) {
            var availableServerTypes = ServerCreatingWizard.availableServerTypes;
            if (availableServerTypes is null) {
                return null;
            }
            if (archIndex >= availableServerTypes.Length) {
                return null;
            }
            Type[] array = availableServerTypes[archIndex];
            if (softwareIndex >= array.Length) {
                return null;
            }
            return array[softwareIndex];
        }

        /// <summary>
        /// Acts only when a version is selected, the builder's type is Forge-like and the loader
        /// row is showing. It then reloads that row for the newly chosen version.
        /// </summary>
        private void SoftwareVersionChooseBox_ItemClicked(Object sender, EventArgs e) {
            if (!(sender is ComboBox versionComboBox && versionComboBox.SelectedIndex >= 0 &&
                SoftwareRegister.GetSoftwareContext(_builder.GetServerType(), false) is IForgeLikeSoftwareContext forgeLikeSoftware)) {
                return;
            }
            UIElement[] pageElements;
            if (!((pageElements = _pageElements[(Int32)Page.ServerVersionChoose])[SpecificVersionPlaceholderIndex] is Placeholder placeholder &&
                placeholder.LastChild is ComboBox loaderVersionComboBox)) {
                return;
            }
            // Reuses the current token so that a later software change also cancels this load. If
            // a category change left it null, a new source is installed with compare-exchange, and
            // the local one is disposed if another source was installed first.
            CancellationTokenSource token = InterlockedHelper.Read(in tokenSource);
            if (token is null) {
                token = new CancellationTokenSource();
                CancellationTokenSource oldToken = Interlocked.CompareExchange(ref tokenSource, token, null);
                if (!(oldToken is null)) {
                    token.Dispose();
                    token = oldToken;
                }
            }
            String version = versionComboBox.Text;
            loaderVersionComboBox.Enabled = false;
            loaderVersionComboBox.Items.Clear();
            loaderVersionComboBox.SelectedIndex = -1;
            loaderVersionComboBox.Text = _localizationProvider["server_creating_wizard.software_version.prepare"];
            LoadForgeLikeSoftwareLoaderVersionListAsync(forgeLikeSoftware, loaderVersionComboBox, version, token.Token);
        }

        /// <summary>
        /// Shows the combo box's dropdown as the window's overlay element.
        /// </summary>
        private void ComboBox_RequestDropdownListOpening(Object sender, DropdownListEventArgs e) {
            ChangeOverlayElement<ComboBoxDropdownList>(e.DropdownList);
        }

        /// <summary>
        /// Steps back one page with no checks. The editing flow removes this button from the
        /// version page, so the user cannot return to the directory page.
        /// </summary>
        private void PreviousPageButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            Page currentPage = (Page)CurrentPage;
            Page pageIndex = currentPage - 1;
            int pageIndex1 = (int)pageIndex;
            Title = PageTitles[pageIndex1];
            TitleDescription = PageDescriptions[pageIndex1];
            CurrentPage = pageIndex1;
        }

        /// <summary>
        /// Checks the current page and then moves forward. errMsg carries the outcome: null means
        /// proceed, an empty string means stop silently because the user declined, and any other
        /// value is a localization key shown in an error box.
        /// </summary>
        private void NextPageButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            ILocalizationProvider localizationProvider = _localizationProvider;
            Page currentPage = (Page)CurrentPage;
            String errMsg;
            switch (currentPage) {
                case Page.DirectoryChoose:
                    string serverDirectory = serverDirectoryTextBox.Text;
                    if (String.IsNullOrWhiteSpace(serverDirectory)) {
                        errMsg = "message.server_directory_cannot_be_empty";
                        goto NotifyError;
                    } else {
                        // Makes the path absolute so the comparison with existing server
                        // directories is like with like.
                        serverDirectory = Path.GetFullPath(serverDirectory);
#pragma warning disable IDE0059 // 不必要的指派或捨棄
                        Server previousServer = _previousServer;
                        foreach (Server server in MainWindow.Instance!.GetServers()) {
                            // A relative path of "." means the two paths name the same directory.
                            // The server being edited is skipped so its own directory is not
                            // reported as taken.
                            if (!ReferenceEquals(server, previousServer) && PrivateComLib.Helpers.PathHelper.GetRelativePath(serverDirectory, server.ServerDirectory) == ".") {
                                errMsg = "message.server_directory_is_occupied";
                                goto NotifyError;
                            }
                        }
#pragma warning restore IDE0059 // 不必要的指派或捨棄
                        // A special folder needs confirmation. The default button is No, and
                        // answering No stops on this page without an extra message.
                        if (FileSystemUtils.IsSpecialFolder(serverDirectory)) {
                            ILocalizationProvider provider = _localizationProvider;
                            if (User32.MessageBox(
                                    Handle,
                                    provider["message.server_directory_is_special"],
                                    "LorriVo",
                                    MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2
                                ) == DialogCommandId.No) {
                                errMsg = String.Empty;
                                goto NotifyError;
                            }
                        }
                        _builder.WithServerDirectory(serverDirectory);
                    }
                    goto default;
                case Page.ServerVersionChoose:
                    // The builder must be complete. Custom servers skip the version checks; every
                    // other type needs a selected version, and also a selected loader version
                    // whenever the loader row is showing.
                    if (!_builder.IsCompleted()) {
                        errMsg = "message.server_basic_information_is_not_filled_up";
                    } else if(typeof(CustomServerBase).IsAssignableFrom(_builder.GetServerType())) {
                        goto default;
                    } else if (softwareVersionChooseBox.SelectedIndex < 0) {
                        errMsg = "message.server_basic_information_is_not_filled_up";
                    } else {
                        if (_pageElements[(Int32)Page.ServerVersionChoose][SpecificVersionPlaceholderIndex] is Placeholder placeholder &&
                            placeholder.LastChild is ComboBox comboBox && comboBox.SelectedIndex < 0) {
                            errMsg = "message.server_basic_information_is_not_filled_up";
                            goto NotifyError;
                        }
                        goto default;
                    }
                    goto NotifyError;
                default:
                    errMsg = null;
                    goto NotifyError;
            }

        NotifyError:
            if (!(errMsg is null)) {
                if (!String.IsNullOrEmpty(errMsg)) {
                    User32.MessageBox(Handle, localizationProvider[errMsg], "LorriVo", MessageBoxFlags.IconHand);
                }
                return;
            }

            // After the increment, review leads to building the summary and install leads to
            // starting the installation. Both the review and install values are below _Last, so
            // the page switches before that work runs.
            currentPage++;

            if (currentPage < Page._Last) {
                int pageIndex2 = (int)currentPage;
                Title = PageTitles[pageIndex2];
                TitleDescription = PageDescriptions[pageIndex2];
                CurrentPage = pageIndex2;
            }

            switch (currentPage) {
                case Page.ReviewInformation:
                    GenerateReviewInformationPageContent();
                    break;
                case Page.ServerInstall:
                    DoServerInstall();
                    break;
            }
        }

        /// <summary>
        /// Builds the review text in a 2048-char stack buffer, writing one "label: value" line per
        /// item through format entry 1. The directory comes from the text box for a new server and
        /// from the old server when editing. Custom servers list only their software name, while
        /// other servers list category, type, version and any loader version. Java edition servers
        /// get the EULA footer and button.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private unsafe void GenerateReviewInformationPageContent() {
            ILocalizationProvider localizationProvider = _localizationProvider;
            String[] localizedStrings = this.localizedStrings;
            String format = localizedStrings[1];
            Server previousServer = _previousServer;

            StringBuilderTiny sb = default;
            char* buffer = stackalloc char[2048];
            sb.SetStartPointer(buffer, 2048);

            sb.Append(localizedStrings[0]);
            // The directory shown is the raw text-box value, not the absolute path stored in the
            // builder.
            sb.Append('\n'); sb.AppendFormat(format, localizationProvider["server_creating_wizard.server_directory.label"], previousServer is null ? serverDirectoryTextBox.Text : previousServer.ServerDirectory);
            sb.Append('\n'); sb.AppendFormat(format, localizedStrings[2], serverDirectoryEraseCheckBox.Checked ? localizationProvider["yes"] : localizationProvider["no"]);
            sb.Append('\n'); sb.Append('\n');
            if (typeof(CustomServerBase).IsAssignableFrom(_builder.GetServerType())) {
                sb.AppendFormat(format, localizedStrings[3], softwareChooseBox.Text);
            }
            else {
                sb.AppendFormat(format, localizationProvider["server_creating_wizard.software_category.label"], categoryChooseBox.Text);
                sb.Append('\n'); sb.AppendFormat(format, localizationProvider["server_creating_wizard.software_type.label"], softwareChooseBox.Text);
                sb.Append('\n'); sb.AppendFormat(format, localizationProvider["server_creating_wizard.software_version.label"], softwareVersionChooseBox.Text);
                if (_pageElements[(Int32)Page.ServerVersionChoose][SpecificVersionPlaceholderIndex] is Placeholder placeholder &&
                    placeholder.FirstChild is Label label &&
                    placeholder.LastChild is ComboBox subVersionComboBox) {
                    sb.Append('\n'); sb.AppendFormat(format, label.Text, subVersionComboBox.Text);
                }
            }
            sb.Append('\n');
            sb.Append('\n');

            Boolean isJavaServer = typeof(JavaEditionServerBase).IsAssignableFrom(_builder.GetServerType());
            sb.Append(localizedStrings[isJavaServer ? 5 : 4]);

            String output = sb.ToString();
            // Disposed only after ToString, which copies the text out of the stack buffer.
            sb.Dispose();

            // Either way the review page is laid out again and repainted, because the EULA slot
            // may have changed.
            if (isJavaServer) {
                _pageElements[(Int32)Page.ReviewInformation][EulaCheckButtonIndex] = eulaCheckButton;
                TriggerResize((int)Page.ReviewInformation);
                Refresh();
            }
            else {
                _pageElements[(Int32)Page.ReviewInformation][EulaCheckButtonIndex] = null;
                TriggerResize((int)Page.ReviewInformation);
                Refresh();
            }
            reviewInformationLabel.Text = output;
        }

        /// <summary>
        /// Works out the final server. A new server is built fresh. When editing, a builder still
        /// similar to the old server reuses that server; otherwise a new server is built and takes
        /// the old name, runtime environment and tag. Any loader version is passed through the
        /// overload of the matching type, and a missing server or task goes to the failure path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void DoServerInstall() {
            ServerBuilder builder = _builder;
            Server finalServer;
            Server previousServer = _previousServer;
            if (previousServer is null) {
                finalServer = builder.Build();
            }
            else if (builder.IsSimular(previousServer)) {
                finalServer = previousServer;
            }
            else {
                finalServer = builder.Build();
                finalServer.ServerName = previousServer.ServerName;
                finalServer.SetRuntimeEnvironment(previousServer.GetRuntimeEnvironment());
                finalServer.Tag = previousServer.Tag;
            }
            // Any exception thrown while reporting the failure is swallowed, so the click handler
            // still returns normally.
            if (finalServer is null) {
                try {
                    OnInstallFailed(null);
                }
                catch (Exception) { }
                return;
            }
            String serverVersion = softwareVersionChooseBox.Text;
            String loaderVersion = null;
            // The loader version is read only when the loader row is showing; otherwise the
            // single-argument task is generated.
            if (_pageElements[(Int32)Page.ServerVersionChoose][SpecificVersionPlaceholderIndex] is Placeholder placeholder &&
                placeholder.LastChild is ComboBox comboBox) {
                loaderVersion = comboBox.Text;
            }
            InstallTask newTask;
            if (loaderVersion is null) {
                newTask = finalServer.GenerateInstallServerTask(serverVersion);
            }
            else {
                switch (finalServer) {
                    case Forge forge:
                        newTask = forge.GenerateInstallServerTask(serverVersion, loaderVersion);
                        break;
                    case NeoForge neoForge:
                        newTask = neoForge.GenerateInstallServerTask(serverVersion, loaderVersion);
                        break;
                    case Fabric fabric:
                        newTask = fabric.GenerateInstallServerTask(serverVersion, loaderVersion);
                        break;
                    case Quilt quilt:
                        newTask = quilt.GenerateInstallServerTask(serverVersion, loaderVersion);
                        break;
                    default:
                        newTask = finalServer.GenerateInstallServerTask(serverVersion);
                        break;
                }
            }
            if (newTask is null) {
                try {
                    OnInstallFailed(finalServer);
                }
                catch (Exception) { }
                return;
            }
            // The taskbar range is 0 to 100, matching the floored percentage written in
            // Task_PercentageChanged.
            _taskbarManager.Maximum = 100UL;
            DoServerInstallAsync(newTask);
        }

        /// <summary>
        /// Prepares the directory first. Only a new server with the erase box ticked has an
        /// existing directory truncated; otherwise the directory is only created if it is missing.
        /// It then records the task as active, subscribes to its events, runs it to completion and
        /// unsubscribes again.
        /// </summary>
        private async void DoServerInstallAsync(InstallTask task) {
            String serverDirectory = task.Owner.ServerDirectory;
            if (_previousServer is null && serverDirectoryEraseCheckBox.Checked) {
                // Returns to the message loop before the blocking directory work, so pending UI
                // work such as drawing the install page runs first.
                await System.Threading.Tasks.Task.Yield();
                installProgressLabel.Text = String.Format(installStatusFormat, _localizationProvider["server_creating_wizard.clear_directory.status"]);
                String directory = serverDirectory;
                if (Directory.Exists(directory)) {
                    ShellHelper.TruncateDirectory(directory, false);
                }
                else {
                    Kernel32.CreateDirectory(directory, false);
                }
            }
            else {
                String directory = serverDirectory;
                if (!Directory.Exists(directory)) {
                    Kernel32.CreateDirectory(directory, false);
                }
            }
            // The task is recorded as active before its events are hooked, because every handler
            // ignores events from any task that is not _activeTask. The status handler is called
            // directly to show the task's initial status.
            Interlocked.Exchange(ref _activeTask, task);
            Task_StatusChanged(task, EventArgs.Empty);
            task.PercentageChanged += Task_PercentageChanged;
            task.StatusChanged += Task_StatusChanged;
            task.InstallFinished += Task_InstallFinished;
            task.InstallFailed += Task_InstallFailed;
            task.ValidateFailed += Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask) {
                extraTask.FileChoose += ExtraTask_FileChoose;
            }
            await task.StartAsync(false);
            Interlocked.Exchange(ref _activeTask, null);
            task.PercentageChanged -= Task_PercentageChanged;
            task.StatusChanged -= Task_StatusChanged;
            task.InstallFinished -= Task_InstallFinished;
            task.InstallFailed -= Task_InstallFailed;
            task.ValidateFailed -= Task_ValidateFailed;
            if (task is ExtraFeaturedInstallTask extraTask1) {
                extraTask1.FileChoose -= ExtraTask_FileChoose;
            }
        }

        /// <summary>
        /// The task may raise this off the UI thread. Invoke runs the dialog on the UI thread and
        /// waits, so the file name is set before the task carries on.
        /// </summary>
        private void ExtraTask_FileChoose(Object sender, ExtraFeaturedInstallTask.FileChooseCallbackEventArgs e) {
            base.Invoke(new Action<ExtraFeaturedInstallTask.FileChooseCallbackEventArgs>(ChooseFileCallback), e);
        }

        /// <summary>
        /// Shows a file-open dialog limited to the requested file type and starting in the given
        /// folder when that folder can be resolved. Cancelling or getting no result returns without
        /// calling SetFilename.
        /// </summary>
        private void ChooseFileCallback(ExtraFeaturedInstallTask.FileChooseCallbackEventArgs callbackEventArgs) {
            FileDialog fileDialog = ComObject.CoCreateInstance<FileDialog>(in FileDialog.CLSID_FileOpenDialog, in FileDialog.IID_FileOpenDialog, true);
            fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);

            FileDialogHelper.SetDialogFilters(fileDialog, callbackEventArgs.FileTypeName, callbackEventArgs.FileTypeFilter);

            ShellItem directoryObject = ShellItem.Create(callbackEventArgs.InitialDirectory, false);
            if (!(directoryObject is null)) {
                fileDialog.SetFolder(directoryObject);
                directoryObject.Dispose();
            }
            if (!fileDialog.Show(base.Handle) || (directoryObject = fileDialog.GetResult()) is null) {
                fileDialog.Dispose();
                return;
            }
            String filename = directoryObject.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            directoryObject.Dispose();
            fileDialog.Dispose();

            callbackEventArgs.SetFilename(filename);
        }

        /// <summary>
        /// Builds a message from the server name, the file name and both hashes as hex, then asks
        /// the user on the UI thread and waits for the answer.
        /// </summary>
        private void Task_ValidateFailed(Object sender, ValidateFailedCallbackEventArgs e) {
            if (!(sender is InstallTask task)) {
                return;
            }
            ILocalizationProvider localizationProvider = _localizationProvider;
            string errorFormat = localizationProvider["message.failed_to_validate_install_file"];
            string message = String.Format(errorFormat, task.Owner.ServerName, e.Filename, HashHelper.ByteToHexString(e.ExceptedFileHash), HashHelper.ByteToHexString(e.ActualFileHash));
            base.Invoke(new Action<String, ValidateFailedCallbackEventArgs>(ValidateFailedCallback), message, e);
        }

        /// <summary>
        /// The taskbar progress is paused while the question is open and unpaused afterwards,
        /// whatever the answer.
        /// </summary>
        private void ValidateFailedCallback(String message, ValidateFailedCallbackEventArgs callbackEventArgs) {
            TaskbarManager taskbarManager = _taskbarManager;
            taskbarManager.ProgressStates |= Native.TaskBarProgressFlags.Paused;
            DialogCommandId result = User32.MessageBox(
                    base.Handle,
                    message,
                    "LorriVo",
                    MessageBoxFlags.AbortRetryIgnore | MessageBoxFlags.IconHand | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton3);
            taskbarManager.ProgressStates &= ~TaskBarProgressFlags.Paused;
            switch (result) {
                case DialogCommandId.Abort:
                case DialogCommandId.Cancel:
                    callbackEventArgs.Cancel();
                    break;

                case DialogCommandId.Retry:
                    callbackEventArgs.Retry();
                    break;

                // Any answer other than Abort, Cancel or Retry, including closing the box, ignores
                // the mismatch.
                default:
                    callbackEventArgs.Ignore();
                    break;
            }
        }

        /// <summary>
        /// Only the call that clears _activeTask for this exact task continues, so a late or
        /// repeated event does nothing. It saves the server, and for Java edition servers it can
        /// generate server.properties and always writes eula.txt. It then stores the result, sets
        /// OK and closes, marshalling the taskbar update and Close when called off the UI thread.
        /// </summary>
        private void Task_InstallFinished(Object sender, EventArgs e) {
            if (!(sender is InstallTask task) || !ReferenceEquals(Interlocked.CompareExchange(ref _activeTask, null, task), task)) {
                return;
            }
            Server server = task.Owner;
            Boolean invokeRequired = base.InvokeRequired;
            if (invokeRequired) {
                base.Invoke(new Action(() => _taskbarManager.Current = 100UL));
            }
            else {
                _taskbarManager.Current = 100UL;
            }
            _activeTask = null;
            server.SaveServer();
            if (server is JavaEditionServerBase) {
                if (StaticResources.enableServerPropertiesGenerating &&
                    server.GetServerPropertyFiles()[0] is JavaPropertyFile propertyFile) {
                    propertyFile.Descriptor = new ServerPropertiesFileDescriptor(server);
                    propertyFile.Save(true);
                }
                ILocalizationProvider localizationProvider = _localizationProvider;
                // Every newline in the header gets a '#' after it, so a multi-line header stays
                // fully commented. For example, "A\nB" becomes "#A\n#B" once the leading '#' is
                // added.
                String eulaHeader = String.Format(localizationProvider["auto_eula.header"], "https://account.mojang.com/documents/minecraft_eula").Replace("\n", "\n#");
                File.WriteAllText(Path.Combine(server.ServerDirectory, @".\eula.txt"), $"#{eulaHeader}" + "\neula = true", Encoding.UTF8);
            }
            _result = server;
            base.DialogResult = DialogResult.OK;
            if (invokeRequired) {
                base.BeginInvoke(new Action(() => base.Close()));
            }
            else {
                base.Close();
            }
        }

        /// <summary>
        /// The same compare-exchange guard as the finish handler means only one of the two ever
        /// acts for a task. Exceptions from failure reporting are swallowed.
        /// </summary>
        private void Task_InstallFailed(Object sender, EventArgs e) {
            if (!(sender is InstallTask task) || !ReferenceEquals(Interlocked.CompareExchange(ref _activeTask, null, task), task)) {
                return;
            }
            try {
                OnInstallFailed(task.Owner);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks the taskbar with an error state and shows the failure message, then closes with
        /// Cancel. A server this wizard created is disposed, but the caller's previous server is
        /// never disposed. A null server, from a failed build, leaves nothing to dispose.
        /// </summary>
        private void OnInstallFailed(Server server) {
            Boolean invokeRequired = base.InvokeRequired;
            if (invokeRequired) {
                base.Invoke(new Func<TaskBarProgressFlags>(delegate () { TaskbarManager taskbarManager = _taskbarManager; return taskbarManager.ProgressStates |= Native.TaskBarProgressFlags.Error; }));
            }
            else {
                _taskbarManager.ProgressStates |= Native.TaskBarProgressFlags.Error;
            }
            _activeTask = null;
            ILocalizationProvider localizationProvider = _localizationProvider;
            User32.MessageBox(
                    this.Handle,
                    localizationProvider["message.failed_to_install_server"],
                    "LorriVo",
                    MessageBoxFlags.IconHand);
            if (!ReferenceEquals(server, _previousServer)) {
                (server as IDisposable)?.Dispose();
            }
            this.DialogResult = DialogResult.Cancel;
            if (invokeRequired) {
                base.BeginInvoke(new Action(this.Close));
            }
            else {
                base.Close();
            }
        }

        /// <summary>
        /// Ignores tasks that are not active. An unchanged status object only refreshes the label.
        /// A new one has the old status's handlers removed, then the log view is shown for process
        /// statuses or hidden for others, and its Updated event is subscribed after one immediate
        /// refresh.
        /// </summary>
        private void Task_StatusChanged(Object sender, EventArgs e) {
            if (!(sender is InstallTask task) || !ReferenceEquals(task, _activeTask)) {
                return;
            }
            AbstractInstallStatus newStatus = task.Status, previousStatus = _status;
            Boolean statusChanged = false;
            if (!ReferenceEquals(previousStatus, newStatus)) {
                if (!(previousStatus is null)) {
                    if (previousStatus is ProcessStatus oldProcessStatus) {
                        oldProcessStatus.ProcessMessageReceived -= Status_ProcessMessageReceived;
                    }
                    previousStatus.Updated -= InstallStatus_Updated;
                }
                _status = newStatus;
                statusChanged = true;
            }
            if (newStatus is null) {
                return;
            }
            if (!statusChanged) {
                InstallStatus_Updated(newStatus, EventArgs.Empty);
                return;
            }
            // Process output goes to a log view placed in slot 1. The top placeholder shrinks to
            // fit its contents, and the taskbar switches to an indeterminate state.
            if (newStatus is ProcessStatus processStatus) {
                LogView view = _installerLogViewLazy.Value;
                UIElement[] pageElements = _pageElements[(int)Page.ServerInstall];
                if (!ReferenceEquals(pageElements[1], view)) {
                    pageElements[1] = view;
                    if (!(GetThemeResourceProvider() is null)) {
                        view.ApplyTheme(GetThemeResourceProvider());
                    }
                    if (pageElements[0] is Placeholder placeholder) {
                        if (placeholder.FirstChild is Label label) {
                            label.WithAutoHeight();
                        }
                        // The new bottom is top plus label height plus bar height plus the 6-pixel
                        // gap between them. For example, a 20-pixel label and the 26-pixel bar
                        // give a placeholder 52 pixels tall.
                        placeholder.SetLayoutVariable(LayoutProperty.Bottom,
                            placeholder.GetLayoutReference(LayoutProperty.Top) +
                            placeholder.FirstChild.GetLayoutReference(LayoutProperty.Height) +
                            placeholder.LastChild.GetLayoutReference(LayoutProperty.Height) +
                            6L);
                    }
                    TriggerResize();
                }
                processStatus.ProcessMessageReceived += Status_ProcessMessageReceived;
                if (this.InvokeRequired) {
                    base.Invoke(new Action(() => _taskbarManager.ProgressStates |= Native.TaskBarProgressFlags.Indeterminate));
                }
                else {
                    _taskbarManager.ProgressStates |= Native.TaskBarProgressFlags.Indeterminate;
                }
            }
            else if (_installerLogViewLazy.GetValueDirectly() is not null) {
                UIElement[] pageElements = _pageElements[(int)Page.ServerInstall];
                if (!(pageElements[1] is null)) {
                    pageElements[1] = null;
                    if (pageElements[0] is Placeholder placeholder) {
                        (placeholder.FirstChild as Label)?.SetLayoutVariable(LayoutProperty.Height, null);
                        placeholder.SetLayoutVariable(LayoutProperty.Bottom, this.Height / 2);
                    }
                    TriggerResize();
                }
            }
            InstallStatus_Updated(newStatus, EventArgs.Empty);
            newStatus.Updated += InstallStatus_Updated;
        }

        /// <summary>
        /// Formats the status into the progress label through installStatusFormat. The information
        /// getter reads _activeTask when it is called, so software name and version follow the
        /// running task. A null status string leaves the label unchanged.
        /// </summary>
        private void InstallStatus_Updated(Object sender, EventArgs e) {
            if (!(sender is AbstractInstallStatus status)) {
                return;
            }
            if (serverInformationGetter is null) {
                serverInformationGetter = new ServerInformationGetter(() => {
                    return ServerUtils.GetServerSoftwareName(_activeTask?.Owner);
                }, () => {
                    return _activeTask?.Version ?? String.Empty;
                });
            }
            String statusString = ServerUtils.StatusToString(_localizationProvider, status, serverInformationGetter);
            if (statusString is null) {
                return;
            }
            installProgressLabel.Text = String.Format(installStatusFormat, statusString);
        }

        /// <summary>
        /// Appends each non-null process output line to the log view as an info entry.
        /// </summary>
        private void Status_ProcessMessageReceived(Object sender, MessageReceivedEventArgs e) {
            String message = e.Message;
            if (message is null) {
                return;
            }
            _installerLogViewLazy.GetValueDirectly()?.AddMessage(LogView.MessageType.Info, message);
        }

        /// <summary>
        /// The progress bar takes the raw percentage. The taskbar takes it floored and clamped at
        /// zero, so 42.7 becomes 42 and -1 becomes 0.
        /// </summary>
        private void Task_PercentageChanged(object sender, EventArgs e) {
            if (!(sender is InstallTask task) || !ReferenceEquals(task, _activeTask)) {
                return;
            }
            Double percentage = task.InstallPercentage;
            installProgressBar.Value = (Single)percentage;
            if (this.InvokeRequired) {
                base.Invoke(new Action(() =>
                    _taskbarManager.Current = (ulong)Math.Max((int)Math.Floor(percentage), 0)));
            }
            else {
                _taskbarManager.Current = (ulong)Math.Max((int)Math.Floor(percentage), 0);
            }
        }

        /// <summary>
        /// Opens a folder picker that starts at the typed directory if it exists and at the desktop
        /// otherwise. The chosen file-system path replaces the text box contents; cancelling leaves
        /// the text unchanged.
        /// </summary>
        private void ServerDirectoryChooseButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            ILocalizationProvider localizationProvider = _localizationProvider;
            using (FileDialog fileDialog = ComObject.CoCreateInstance<FileDialog>(in FileDialog.CLSID_FileOpenDialog, in FileDialog.IID_FileOpenDialog, true)) {
                fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.PickFolders | FileOpenDialogOptions.ForceFileSystem);
                fileDialog.SetTitle(localizationProvider["server_creating_wizard.choose_directory"]);
                String selectedPath = serverDirectoryTextBox.Text;
                if (!Directory.Exists(selectedPath)) {
                    selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                using (ShellItem existsObject = ShellItem.Create(selectedPath, false)) {
                    if (!(existsObject is null)) {
                        fileDialog.SetFolder(existsObject);
                        existsObject.Dispose();
                    }
                    if (!fileDialog.Show(base.Handle)) {
                        return;
                    }
                    using (ShellItem directoryObject = fileDialog.GetResult()) {
                        if (directoryObject is null) {
                            return;
                        }
                        String directory = directoryObject.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
                        serverDirectoryTextBox.Text = directory;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// With no install running, the handler detaches and allows the close. If the user closes
        /// during an install and answers No, the close is cancelled. In every other case the task
        /// is stopped and cleared, and the handler detaches so later closes skip this check.
        /// </summary>
        private void ServerCreatingWizard_FormClosing(Object sender, FormClosingEventArgs e) {
            InstallTask activeTask = InterlockedHelper.Read(in _activeTask);
            if (activeTask is null) {
                FormClosing -= ServerCreatingWizard_FormClosing;
                return;
            }
            if (e.CloseReason == CloseReason.UserClosing &&
                User32.MessageBox(Handle, _localizationProvider["message.should_cancel_server_install"],
                            "LorriVo",
                            MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton2) == DialogCommandId.No) {
                e.Cancel = true;
                return;
            }
            FormClosing -= ServerCreatingWizard_FormClosing;
            activeTask.Stop();
            Interlocked.CompareExchange(ref _activeTask, null, activeTask);
        }

        /// <summary>
        /// Cancels any pending load so its continuations stop at their token checks, then disposes
        /// every page element.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            base.Dispose(disposing);
            ime?.Dispose();
            _taskbarManager?.Dispose();
            CancellationTokenSource token = Interlocked.Exchange(ref tokenSource, null);
            if (!(token is null)) {
                token.Cancel();
                token.Dispose();
            }
            DisposeElements(_pageElements);
        }


        /// <summary>
        /// Themes only the elements currently in the page arrays. That is why the loader
        /// placeholder and the log view are themed when they are put into a slot.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider) {
            base.ApplyThemeCore(provider);
            foreach (UIElement[] pageElements in _pageElements) {
                UIElementHelper.ApplyTheme(provider, pageElements, pageElements.Length);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex) {
            return _pageElements[pageIndex];
        }

        #region InitializeElements
        /// <summary>
        /// The order matters. The control bar comes first because every page anchors to
        /// nextPageButton. The version page must exist before CreateSpecificVersionPlaceholder
        /// walks up from softwareChooseBox, and the install page before CreateInstallerLogView
        /// reads its slot 0.
        /// </summary>
        protected override void InitializeElements() {
            ime = new InputMethod(this);
            _taskbarManager = new TaskbarManager(this);
            InitializePageControlBar();
            InitializeDirectoryChoosePageElements();
            InitializeServerVersionChoosePageElements();
            InitializeReviewInformationPageElements();
            InitializeServerInstallPageElements();
        }

        #region InitializePageControlBar
        /// <summary>
        /// The next button sits 6 pixels from the page's bottom-right corner, and the back button
        /// sits 6 pixels to its left. Both size themselves to their text.
        /// </summary>
        private void InitializePageControlBar() {
            ILocalizationProvider localizationProvider = _localizationProvider;

            nextPageButton = new Button(this) {
                Text = localizationProvider["server_creating_wizard.next_page"], 
            }.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6L).
              SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6L).
              WithAutoHeight().WithAutoWidth();
            previousPageButton = new Button(this) {
                Text = localizationProvider["server_creating_wizard.previous_page"]
            }.SetLayoutVariable(LayoutProperty.Right, nextPageButton.GetLayoutReference(LayoutProperty.Left) - 6L).
              SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6L).
              WithAutoHeight().WithAutoWidth();

            nextPageButton.Click += NextPageButton_Click;
            previousPageButton.Click += PreviousPageButton_Click;
        }
        #endregion

        #region InitializeDirectoryChoosePageElements
        /// <summary>
        /// Built from the bottom up inside a placeholder whose bottom is at half the window height:
        /// the erase checkbox at the bottom, the text box above it with the browse button on its
        /// right, and the label on top. The first page has no back button in its array.
        /// </summary>
        private void InitializeDirectoryChoosePageElements() {
            ILocalizationProvider localizationProvider = _localizationProvider;
            Placeholder placeholder = new Placeholder(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
                Bottom = this.Height / 2
            };
            serverDirectoryEraseCheckBox = new CheckBox(this) {
                Text = localizationProvider["server_creating_wizard.clear_directory"], 
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Bottom = placeholder.GetLayoutReference(LayoutProperty.Bottom)
            }.WithAutoWidth().WithAutoHeight();
            serverDirectoryTextBox = new TextBox(this, ime) {
                Watermark = localizationProvider["server_creating_wizard.server_directory.watermark"],
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Bottom = serverDirectoryEraseCheckBox.GetLayoutReference(LayoutProperty.Top) - 6L,
                Alignment = TextAlignment.MiddleLeft
            }.WithAutoHeight();
            serverDirectoryChooseButton = new Button(this) {
                Text = localizationProvider["server_creating_wizard.choose_directory_button"],
                Top = serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Top),
                Right = placeholder.GetLayoutReference(LayoutProperty.Right),
                Height = serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Height)
            }.WithAutoWidth();
            // Set after the button exists because the text box stretches up to the button's left
            // edge.
            serverDirectoryTextBox.Right = serverDirectoryChooseButton.GetLayoutReference(LayoutProperty.Left) - 6L;
            Label serverDirectoryLabel = new Label(this) {
                Text = localizationProvider["server_creating_wizard.server_directory.label"],
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Right = placeholder.GetLayoutReference(LayoutProperty.Right),
                Bottom = serverDirectoryTextBox.GetLayoutReference(LayoutProperty.Top) - 6L
            }.WithAutoHeight();
            // The placeholder's top is taken from the label, so the group grows upward from its
            // fixed bottom.
            placeholder.Top = serverDirectoryLabel.GetLayoutReference(LayoutProperty.Top);
            placeholder.AddChildren(serverDirectoryEraseCheckBox, serverDirectoryTextBox, serverDirectoryChooseButton, serverDirectoryLabel);
            serverDirectoryChooseButton.Click += ServerDirectoryChooseButton_Click;
            serverDirectoryTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;

            _pageElements[(int)Page.DirectoryChoose] = new UIElement[] { placeholder, nextPageButton };
        }
        #endregion

        #region InitializeServerVersionChoosePageElements
        /// <summary>
        /// Lays out the category row, then a selection row split into two halves with a 6-pixel gap
        /// for software and version, then a wrapping description that fills the space down to the
        /// buttons. The array order fixes the slots other methods use: 2 is the selection row, 3
        /// the optional loader row, 4 the description.
        /// </summary>
        private void InitializeServerVersionChoosePageElements() {
            ILocalizationProvider localizationProvider = _localizationProvider;

            Label categoryLabel = new Label(this) {
                Text = localizationProvider["server_creating_wizard.software_category.label"],
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = LayoutVariable.PageReference(LayoutProperty.Top) + 12L
            }.WithAutoWidth();
            categoryChooseBox = new ComboBox(this) {
                Left = categoryLabel.GetLayoutReference(LayoutProperty.Right) + 6L,
                Top = LayoutVariable.PageReference(LayoutProperty.Top) + 12L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L
            }.WithAutoHeight();
            categoryLabel.Height = categoryChooseBox.GetLayoutReference(LayoutProperty.Height);
            Placeholder selectionPlaceholder = new Placeholder(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = categoryChooseBox.GetLayoutReference(LayoutProperty.Bottom) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L
            };
            Placeholder softwarePlaceholder = new Placeholder(this) {
                Left = selectionPlaceholder.GetLayoutReference(LayoutProperty.Left),
                Top = selectionPlaceholder.GetLayoutReference(LayoutProperty.Top),
                Bottom = selectionPlaceholder.GetLayoutReference(LayoutProperty.Bottom),
                Width = selectionPlaceholder.GetLayoutReference(LayoutProperty.Width) / 2L - 3L
            };
            Placeholder versionPlaceholder = new Placeholder(this) {
                Left = softwarePlaceholder.GetLayoutReference(LayoutProperty.Right) + 6L,
                Top = selectionPlaceholder.GetLayoutReference(LayoutProperty.Top),
                Right = selectionPlaceholder.GetLayoutReference(LayoutProperty.Right),
                Bottom = selectionPlaceholder.GetLayoutReference(LayoutProperty.Bottom)
            };

            Label softwareTypeLabel = new Label(this) {
                Text = localizationProvider["server_creating_wizard.software_type.label"], 
                Left = softwarePlaceholder.GetLayoutReference(LayoutProperty.Left),
                Top = softwarePlaceholder.GetLayoutReference(LayoutProperty.Top),
                Bottom = softwarePlaceholder.GetLayoutReference(LayoutProperty.Bottom)
            }.WithAutoWidth();

            softwareChooseBox = new ComboBox(this) {
                Left = softwareTypeLabel.GetLayoutReference(LayoutProperty.Right) + 6L,
                Top = softwarePlaceholder.GetLayoutReference(LayoutProperty.Top),
                Right = softwarePlaceholder.GetLayoutReference(LayoutProperty.Right),
                Enabled = false
            }.WithAutoHeight();
            softwarePlaceholder.AddChildren(softwareTypeLabel, softwareChooseBox);
            Label softwareVersionLabel = new Label(this) {
                Text = localizationProvider["server_creating_wizard.software_version.label"], 
                Left = versionPlaceholder.GetLayoutReference(LayoutProperty.Left),
                Top = versionPlaceholder.GetLayoutReference(LayoutProperty.Top),
                Bottom = versionPlaceholder.GetLayoutReference(LayoutProperty.Bottom)
            }.WithAutoWidth();

            softwareVersionChooseBox = new ComboBox(this) {
                Left = softwareVersionLabel.GetLayoutReference(LayoutProperty.Right) + 6L,
                Top = versionPlaceholder.GetLayoutReference(LayoutProperty.Top),
                Right = versionPlaceholder.GetLayoutReference(LayoutProperty.Right),
                Enabled = false
            }.WithAutoHeight();
            versionPlaceholder.AddChildren(softwareVersionLabel, softwareVersionChooseBox);

            selectionPlaceholder.AddChildren(softwarePlaceholder, versionPlaceholder);
            // The row's height comes from the software combo box, which exists only after the
            // children are created.
            selectionPlaceholder.Bottom = softwareChooseBox.GetLayoutReference(LayoutProperty.Bottom);

            softwareDescriptionLabel = new Label(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = selectionPlaceholder.GetLayoutReference(LayoutProperty.Bottom) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
                Bottom = nextPageButton.GetLayoutReference(LayoutProperty.Top) - 6L,
                WordWrap = true,
                Alignment = TextAlignment.TopLeft
            };

            // The category order must match the outer order in BuildSoftwareChooseItems, because
            // the selected index is used directly into the cached arrays.
            String[] softwareCategories = new String[] { "java", "bedrock", "custom" };
            for (int i = 0, len = softwareCategories.Length ; i < len ; i++) {
                softwareCategories[i] = localizationProvider["server_software.category." + softwareCategories[i]];
            }
            categoryChooseBox.Items.AddRange(softwareCategories);

            categoryChooseBox.ItemClicked += CategoryChooseBox_ItemClicked;
            softwareChooseBox.ItemClicked += SoftwareChooseBox_ItemClicked;
            softwareVersionChooseBox.ItemClicked += SoftwareVersionChooseBox_ItemClicked;

            categoryChooseBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            softwareChooseBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            softwareVersionChooseBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;

            _pageElements[(int)Page.ServerVersionChoose] = new UIElement[] {
                categoryLabel, categoryChooseBox, selectionPlaceholder, null,
                softwareDescriptionLabel, previousPageButton, nextPageButton };
        }
        #endregion

        #region InitializeReviewInformationPageElements
        /// <summary>
        /// The EULA button sits at the bottom left, and the wrapping summary label fills the page
        /// above the buttons. Slot 1 is the one GenerateReviewInformationPageContent toggles.
        /// </summary>
        private void InitializeReviewInformationPageElements() {
            ILocalizationProvider localizationProvider = _localizationProvider;

            eulaCheckButton = new Button(this) {
                Text = localizationProvider["server_creating_wizard.eula_check_button"], 
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Bottom = LayoutVariable.PageReference(LayoutProperty.Bottom) - 6L
            }.WithAutoHeight().WithAutoWidth();
            eulaCheckButton.Click += EulaCheckButton_Click;
            reviewInformationLabel = new Label(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = LayoutVariable.PageReference(LayoutProperty.Top) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
                Bottom = nextPageButton.GetLayoutReference(LayoutProperty.Top) - 6L,
                WordWrap = true,
                Alignment = TextAlignment.MiddleLeft
            };
            _pageElements[(int)Page.ReviewInformation] = new UIElement[] { reviewInformationLabel, eulaCheckButton, previousPageButton, nextPageButton };
        }
        #endregion

        #region InitializeServerInstallPageElements
        /// <summary>
        /// The status label sits above a 26-pixel progress bar inside a placeholder whose bottom is
        /// at half the window height. Slot 1 stays null until a process status needs the log view.
        /// </summary>
        private void InitializeServerInstallPageElements() {
            Placeholder placeholder = new Placeholder(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = LayoutVariable.PageReference(LayoutProperty.Top) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
                Bottom = this.Height / 2
            };
            installProgressBar = new ProgressBar(this) {
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Right = placeholder.GetLayoutReference(LayoutProperty.Right),
                Bottom = placeholder.GetLayoutReference(LayoutProperty.Bottom),
                Height = 26L
            };
            installProgressLabel = new Label(this) {
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Top = placeholder.GetLayoutReference(LayoutProperty.Top),
                Right = placeholder.GetLayoutReference(LayoutProperty.Right),
                Bottom = installProgressBar.GetLayoutReference(LayoutProperty.Top) - 6L,
                Alignment = TextAlignment.BottomLeft
            };
            placeholder.AddChildren(installProgressLabel, installProgressBar);
            _pageElements[(int)Page.ServerInstall] = new UIElement[] { placeholder, null };
        }

        #region CreateInstallerLogView
        /// <summary>
        /// Spans from 6 pixels below the install placeholder to 6 pixels above the page bottom.
        /// Because it is anchored to slot 0, it follows that placeholder when it is resized.
        /// </summary>
        private LogView CreateInstallerLogView() {
            UIElement previousElement = _pageElements[(int)Page.ServerInstall][0];
            LogView logView = new LogView(this, 1024, false) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = previousElement.GetLayoutReference(LayoutProperty.Bottom) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
                Bottom = LayoutVariable.PageReference(LayoutProperty.Bottom) - 6L,
            };
            logView.RequestContextMenu += LogViewUtils.LogView_RequestContextMenu;
            return logView;
        }
        #endregion

        #region CreateSpecificVersionPlaceholder
        /// <summary>
        /// Walks two parents up from softwareChooseBox to reach the selection row and places the
        /// new row 6 pixels below it. It throws if that parent chain is not in place. The label
        /// text is filled in later by SoftwareChooseBox_ItemClicked, and the row takes its height
        /// from the combo box.
        /// </summary>
        private Placeholder CreateSpecificVersionPlaceholder() {
            UIElement parent = (softwareChooseBox.Parent as UIElement) ?? throw new InvalidOperationException();
            parent = (parent.Parent as UIElement) ?? throw new InvalidOperationException();
            Placeholder placeholder = new Placeholder(this) {
                Left = LayoutVariable.PageReference(LayoutProperty.Left) + 6L,
                Top = parent.GetLayoutReference(LayoutProperty.Bottom) + 6L,
                Right = LayoutVariable.PageReference(LayoutProperty.Right) - 6L,
            };
            Label versionLabel = new Label(this) {
                Left = placeholder.GetLayoutReference(LayoutProperty.Left),
                Top = placeholder.GetLayoutReference(LayoutProperty.Top),
                Bottom = placeholder.GetLayoutReference(LayoutProperty.Bottom)
            }.WithAutoWidth();
            ComboBox comboBox = new ComboBox(this) {
                Left = versionLabel.GetLayoutReference(LayoutProperty.Right) + 6L,
                Top = placeholder.GetLayoutReference(LayoutProperty.Top),
                Right = placeholder.GetLayoutReference(LayoutProperty.Right)
            }.WithAutoHeight();
            placeholder.Bottom = comboBox.GetLayoutReference(LayoutProperty.Bottom);
            placeholder.AddChildren(versionLabel, comboBox);
            comboBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            return placeholder;
        }
        #endregion

        #endregion
        #endregion

        /// <summary>
        /// Each value is the index into PageTitles, PageDescriptions and _pageElements, and _Last
        /// is the page count.
        /// </summary>
        private enum Page {
            None = -1,
            DirectoryChoose = 0,
            ServerVersionChoose = 1,
            ReviewInformation = 2,
            ServerInstall = 3,
            _Last = 4,
        }
    }
}
