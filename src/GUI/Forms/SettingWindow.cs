/*
 * Builds and runs a one-page settings window for a single server: a general box with the server
 * name, a Java memory box shown only for servers that run on a JVM, and a check list of scheduled
 * tasks. InitializeCommonPageElements creates and lays out the controls and fills them from the
 * Server, after which InitializeElements fills the task list, restores the saved task checks and
 * subscribes to task snapshot refreshes. The memory fields, the use-defaults check box and the
 * argument dialog all edit the server's runtime environment through SaveMemInfo and
 * MemoryCalculationUtils. On closing, the name, memory settings and checked task names are written
 * back to the Server, which is then saved on a thread-pool thread.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LorriVo.Common.Collections;
using LorriVo.Common.Structures;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.Servers;
using Button = ConcreteUI.Controls.Button;
using CheckBox = ConcreteUI.Controls.CheckBox;
using GroupBox = LorriVo.Windows.GUI.Controls.GroupBox;
using Label = LorriVo.Windows.GUI.Controls.Label;
using ListBox = ConcreteUI.Controls.ListBox;
using TextBox = ConcreteUI.Controls.TextBox;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed class SettingWindow : TabbedWindow
    {
        /// <summary>
        /// One array of elements per tab page; the window has a single page, so this has exactly
        /// one slot, filled by InitializeCommonPageElements.
        /// </summary>
        private readonly UIElement[][] _pageElements = new UIElement[1][];
        private readonly ILocalizationProvider _localizationProvider;

        /// <summary>
        /// Set only when the Java memory box was built; it guards every use of the Java controls,
        /// which stay null otherwise.
        /// </summary>
        private bool isNeedJVM;
        /// <summary>
        /// Extra Java arguments kept alongside the memory values; null while the default Java
        /// arguments are in use, a fresh list while the server has its own environment.
        /// </summary>
        private UnwrappableList<string> javaPreArgList;

        public Server Server { get; }

        /// <summary>
        /// The page titles must be known before the base constructor runs, so they come from a
        /// static helper rather than from the instance's provider field.
        /// </summary>
        public SettingWindow(CoreWindow parent, Server server, ILocalizationProvider localizationProvider)
            : base(parent, GetMenuNames(localizationProvider))
        {
            _localizationProvider = localizationProvider;
            Server = server;
            Initialize();
            // The localized title is a format string whose {0} receives the server name.
            this.Text = string.Format(localizationProvider["server_setting"], server.ServerName);
            ResizeRedraw = false;
        }

        /// <summary>
        /// Turns page keys into localized tab titles; the single key "generics" is looked up as
        /// "server_setting.page.generics".
        /// </summary>
        private static string[] GetMenuNames(ILocalizationProvider provider)
        {
            string[] menuNames = new string[] { "generics" };
            for (int i = 0, length = menuNames.Length; i < length; i++)
            {
                menuNames[i] = provider["server_setting.page." + menuNames[i]];
            }
            return menuNames;
        }

        private void Initialize()
        {
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(450, 500);
            MinimumSize = new Size(450, 400);
            Name = "SettingWindow";
            FormClosing += SettingWindow_FormClosing;
            Icon = Utils.StaticResources.appIcon;
        }

        /// <summary>
        /// Places the window near the mouse, clamped to the top and right of the screen; for
        /// example, with Width 450 and the mouse at (1900, 100), left = 1900 − 337 = 1563 and top =
        /// 100 − 250 = −150 → 0, and with a working-area right of 1920 the gap of 357 is under 450,
        /// so X becomes 1470.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Point mousePos = Control.MousePosition;
            int left = mousePos.X - (Width * 3 / 4);
            int top = mousePos.Y - (Height / 2);
            Point loc = new Point(left, top >= 0 ? top : 0);
            int right = Screen.FromControl(this).WorkingArea.Right;
            // Only the right edge is clamped; the left edge may still go negative when the mouse
            // is near the screen's left side.
            if ((right - loc.X) < Width)
            {
                loc.X = right - Width;
            }
            Location = loc;
        }

        /// <summary>
        /// The snapshot whose names are currently listed in serverTaskListBox, index for index;
        /// FormClosing maps checked indices back to task names through it.
        /// </summary>
        private ScheduledTask[] tasks;
        /// <summary>
        /// Rebuilds the task list from a fresh snapshot while keeping each surviving task checked:
        /// a new task keeps its check if Array.IndexOf finds it in the old snapshot at an index
        /// that was selected. A null snapshot is treated as empty.
        /// </summary>
        private void ScheduledTaskHelper_TaskSnapshotRefreshed()
        {
            ScheduledTask[] oldTasks = tasks;
            ScheduledTask[] newTasks = ScheduledTaskHelper.GetTaskArraySnapshot() ?? Array.Empty<ScheduledTask>();

            var items = serverTaskListBox.Items;
            // Items are only added by this method, so a non-empty list means tasks already holds
            // the previous snapshot and selections can be carried over; otherwise the list is
            // simply refilled.
            if (items.Count > 0)
            {
                int newTaskCount = newTasks.Length;
                if (newTaskCount <= 0)
                {
                    items.Clear();
                    tasks = newTasks;
                    return;
                }
                // Array.BinarySearch below relies on SelectedIndices being in ascending order.
                int[] oldSelectedIndices = serverTaskListBox.SelectedIndices;
                // The three branches do the same work and differ only in where the per-task flags
                // live: a BitVector64 for up to 64 tasks, a BitVector256 for up to 256, and a heap
                // bool array beyond that.
                if (newTaskCount <= 64)
                {
                    // Flags must be computed before items.Clear(), since clearing drops the old
                    // check state that SelectedIndices reports.
                    BitVector64 isSelected = default;
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        // With old tasks [A, B, C], B checked (index 1) and new tasks [C, B], B is
                        // found at old index 1, which is in the selected indices, so new index 1
                        // is checked again.
                        int oldIndex = Array.IndexOf(oldTasks, newTasks[i]);
                        if (oldIndex >= 0)
                        {
                            isSelected[i] = Array.BinarySearch(oldSelectedIndices, oldIndex) >= 0;
                        }
                    }
                    items.Clear();
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        items.Add(newTasks[i].Name);
                    }
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        if (isSelected[i])
                        {
                            serverTaskListBox.SetChecked(i, true);
                        }
                    }
                }
                else if (newTaskCount <= 256)
                {
                    BitVector256 isSelected = default;
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        int oldIndex = Array.IndexOf(oldTasks, newTasks[i]);
                        if (oldIndex >= 0)
                        {
                            isSelected[i] = Array.BinarySearch(oldSelectedIndices, oldIndex) >= 0;
                        }
                    }
                    items.Clear();
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        items.Add(newTasks[i].Name);
                    }
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        if (isSelected[i])
                        {
                            serverTaskListBox.SetChecked(i, true);
                        }
                    }
                }
                else
                {
                    bool[] isSelected = new bool[newTaskCount];
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        int oldIndex = Array.IndexOf(oldTasks, newTasks[i]);
                        if (oldIndex >= 0)
                        {
                            isSelected[i] = Array.BinarySearch(oldSelectedIndices, oldIndex) >= 0;
                        }
                    }
                    items.Clear();
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        items.Add(newTasks[i].Name);
                    }
                    for (int i = 0; i < newTaskCount; i++)
                    {
                        if (isSelected[i])
                        {
                            serverTaskListBox.SetChecked(i, true);
                        }
                    }
                }
                tasks = newTasks;
                return;
            }

            items.Clear();
            for (int i = 0, length = newTasks.Length; i < length; i++)
            {
                items.Add(newTasks[i].Name);
            }
            tasks = newTasks;
        }

        /// <summary>
        /// Saves the text box values into the environment first so the dialog sees the current
        /// edits, then reads the environment back after the modal dialog closes. Nothing happens
        /// when SaveMemInfo returns null, that is, when defaults are in use or the environment is
        /// not Java.
        /// </summary>
        private void JavaArgsEditButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            var currentJRE = SaveMemInfo();
            if (currentJRE != null)
            {
                using (JavaArgumentWindow javaArgumentWindow = new JavaArgumentWindow(this, currentJRE, _localizationProvider, true))
                {
                    javaArgumentWindow.ShowDialog();
                    MemoryCalculationUtils.ReadMemInfo(currentJRE, javaMemMaxTextBox, javaMemMinTextBox, javaPreArgList);
                }
            }
        }

        /// <summary>
        /// Switches between the default Java settings and the server's own environment. Checked
        /// clears the server's environment, drops the extra arguments and shows the default memory
        /// values in disabled fields; unchecked gives the server a Java environment if it lacks one
        /// and shows its values in enabled fields.
        /// </summary>
        private void MemCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool enable;
            if (javaMemCheckBox.Checked)
            {
                enable = false;
                javaPreArgList = null;
                this.Server.SetRuntimeEnvironment(null);
                // Modpack servers have their own default Java settings, chosen here and in the
                // other places that fall back to defaults.
                MemoryCalculationUtils.ReadMemInfo((Server is ModpackServer) ? ModpackServer.JavaDefault : RuntimeEnvironment.JavaDefault, javaMemMaxTextBox, javaMemMinTextBox, null);
            }
            else
            {
                enable = true;
                // A missing or non-Java environment is replaced by a Clone of the default, so
                // SaveMemInfo later writes into the server's own object and not into the shared
                // JavaDefault.
                if (!(this.Server.GetRuntimeEnvironment() is JavaRuntimeEnvironment currentJRE))
                {
                    currentJRE = ((Server is ModpackServer) ? ModpackServer.JavaDefault : RuntimeEnvironment.JavaDefault).Clone();
                    this.Server.SetRuntimeEnvironment(currentJRE);
                }
                // Reuses the existing argument list if one is held, otherwise creates one and
                // keeps it in javaPreArgList for later saves.
                UnwrappableList<string> tempList = javaPreArgList ?? (javaPreArgList = new UnwrappableList<string>(2));
                MemoryCalculationUtils.ReadMemInfo(currentJRE, javaMemMaxTextBox, javaMemMinTextBox, tempList);
            }
            javaMemMaxTextBox.Enabled = enable;
            javaMemMinTextBox.Enabled = enable;
            javaArgsEditButton.Enabled = enable;
        }

        /// <summary>
        /// Writes the memory fields back to the server and returns the environment they were
        /// written into. With defaults checked, the environment is cleared and null returned.
        /// Otherwise, a server without an environment gets a new cloned default holding the field
        /// values; a Java environment is updated in place; any other kind is left untouched and
        /// null is returned.
        /// </summary>
        private JavaRuntimeEnvironment SaveMemInfo()
        {
            if (javaMemCheckBox.Checked)
            {
                if (this.Server.GetRuntimeEnvironment() != null)
                {
                    this.Server.SetRuntimeEnvironment(null);
                }
            }
            else
            {
                RuntimeEnvironment processMode = this.Server.GetRuntimeEnvironment();
                if (processMode is null)
                {
                    var newRE = ((Server is ModpackServer) ? ModpackServer.JavaDefault : RuntimeEnvironment.JavaDefault).Clone();
                    MemoryCalculationUtils.SaveMemInfo(newRE, javaMemMaxTextBox, javaMemMinTextBox, javaPreArgList, Server is ModpackServer);
                    this.Server.SetRuntimeEnvironment(newRE);
                    return newRE;
                }
                else if (processMode is JavaRuntimeEnvironment javaRuntime)
                {
                    MemoryCalculationUtils.SaveMemInfo(javaRuntime, javaMemMaxTextBox, javaMemMinTextBox, javaPreArgList, Server is ModpackServer);
                    return javaRuntime;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on every close: the memory settings are saved only when the Java box exists,
        /// because the check box and text boxes are null otherwise.
        /// </summary>
        private void SettingWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isNeedJVM)
            {
                SaveMemInfo();
            }
            // A blank name falls back to the watermark, the last segment of the server directory.
            Server.ServerName = string.IsNullOrWhiteSpace(serverNameBox.Text) ? serverNameBox.Watermark : serverNameBox.Text;
            if (Server.Tag is ServerMetaTag meta)
            {
                // Checked rows map to task names through the tasks snapshot shown in the list; no
                // checked rows stores an empty array rather than leaving the old list.
                var itemIndices = serverTaskListBox.SelectedIndices;
                if (itemIndices.Length != 0)
                {
                    List<string> scheduleTask = new List<string>();
                    int index = 0;
                    ScheduledTask[] tasksArray = tasks;
                    for (int i = 0, length = tasksArray.Length; i < length; i++)
                    {
                        if (Array.BinarySearch(itemIndices, i) >= 0)
                        {
                            scheduleTask.Add(tasksArray[i].Name);
                            // index ends up equal to scheduleTask.Count, so an empty result is
                            // stored as Array.Empty.
                            index++;
                        }
                    }
                    meta.ActiveScheduledTasks = (index > 0) ? scheduleTask.ToArray() : Array.Empty<string>();
                }
                else
                {
                    meta.ActiveScheduledTasks = Array.Empty<string>();
                }
            }

            // The save runs on a pool thread so the closing window does not wait for it; the
            // window's fields are all read above, before queuing.
            ThreadPool.QueueUserWorkItem(SaveServer, Server);
        }

        /// <summary>
        /// Any exception from Server.SaveServer is caught and dropped, since an unhandled exception
        /// on a pool thread would end the process.
        /// </summary>
        private static void SaveServer(object state)
        {
            try
            {
                ((Server)state).SaveServer();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Input method handler shared by every text box on the page; created in InitializeElements
        /// before those boxes.
        /// </summary>
        private InputMethod ime;

        protected override void Dispose(bool disposing)
        {
            // The event is static, so the handler is removed first; otherwise the helper would
            // keep calling into this window after disposal.
            ScheduledTaskHelper.TaskSnapshotRefreshed -= ScheduledTaskHelper_TaskSnapshotRefreshed;
            ime?.Dispose();
            DisposeElements(_pageElements);
            base.Dispose(disposing);
        }

        /// <summary>
        /// The returned array can hold null in its middle slot when the server has no Java box.
        /// </summary>
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex)
        {
            return _pageElements[pageIndex];
        }

        protected override void ApplyThemeCore(ConcreteUI.Theme.IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            foreach (UIElement[] elements in _pageElements)
            {
                // Theme is applied page by page, then the Java labels are resized because their
                // width depends on the font in use.
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }

            ApplyFont(provider.FontName);
        }

        /// <summary>
        /// Gives both Java memory labels the same fixed width, the wider of their two texts
        /// measured in the theme font, so both text boxes start at the same x.
        /// </summary>
        private void ApplyFont(string fontName)
        {
            // The memory labels exist only when the Java group was built (not for .exe and .bat
            // servers); without them there is nothing to measure.
            if (javaMemMaxLabel is null)
                return;
            // The format uses the max label's font size for both measurements.
            using (DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, javaMemMaxLabel.FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                // Layout is suspended so the two width changes are applied together, and resumed
                // in finally even if measuring throws.
                this.SuspendLayout();
                try
                {
                    float maxTextWidth = Math.Max(GraphicsUtils.MeasureTextWidth(javaMemMaxLabel.Text, format), GraphicsUtils.MeasureTextWidth(javaMemMinLabel.Text, format));
                    // The width is rounded up to a whole pixel: 72.3 becomes 72 + 1 = 73, while
                    // exactly 72.0 stays 72.
                    var widthLayoutVariable = ConcreteUI.Layout.LayoutVariable.Fixed(((int)maxTextWidth) + ((maxTextWidth > (int)maxTextWidth) ? 1 : 0));
                    javaMemMaxLabel.SetLayoutVariable(LayoutProperty.Width, widthLayoutVariable);
                    javaMemMinLabel.SetLayoutVariable(LayoutProperty.Width, widthLayoutVariable);
                }
                finally
                {
                    this.ResumeLayout();
                }
            }
        }

        /// <summary>
        /// Order matters: ime before the text boxes that take it, the controls before the list is
        /// filled, and the list filled before saved checks are restored by index.
        /// </summary>
        protected override void InitializeElements()
        {
            ime = new InputMethod(this);

            InitializeCommonPageElements();
            this.CurrentPage = 0;
            // Called directly once to load the first snapshot; the list is empty at this point, so
            // it just fills names and sets tasks.
            ScheduledTaskHelper_TaskSnapshotRefreshed();
            // Restores checks by matching saved task names against the listed names, ignoring
            // case; a saved name with no matching task is ignored.
            if (Server.Tag is ServerMetaTag meta)
            {
                string[] activeTasks = meta.ActiveScheduledTasks;
                ScheduledTask[] tasksArray = tasks;
                for (int i = 0, length = tasksArray.Length; i < length; i++)
                {
                    string name = tasksArray[i].Name;
                    for (int j = 0, length2 = activeTasks.Length; j < length2; j++)
                    {
                        if (string.Equals(name, activeTasks[j], StringComparison.OrdinalIgnoreCase))
                        {
                            serverTaskListBox.SetChecked(i, true);
                            break;
                        }
                    }
                }
            }
            // Subscribed only after the initial fill and check restore, so refreshes always start
            // from a list that matches tasks.
            ScheduledTaskHelper.TaskSnapshotRefreshed += ScheduledTaskHelper_TaskSnapshotRefreshed;
        }

        private Label javaMemMaxLabel;
        private Label javaMemMinLabel;
        private TextBox serverNameBox;
        private TextBox javaMemMaxTextBox;
        private TextBox javaMemMinTextBox;
        private CheckBox javaMemCheckBox;
        private Button javaArgsEditButton;
        private ListBox serverTaskListBox;

        /// <summary>
        /// Creates the page's controls and wires their layout as references between elements: group
        /// boxes stack down the page with 6-pixel gaps, each group's bottom follows its last
        /// control plus 12, and the task box stretches to 6 pixels above the page bottom.
        /// </summary>
        private void InitializeCommonPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            var generalsPageBase = new GroupBox(this)
            {
                Title = localizationProvider["server_setting.generic_settings_box"]
            };
            generalsPageBase.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            generalsPageBase.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            generalsPageBase.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            var serverNameLabel = new Label(this)
            {
                Text = localizationProvider["server_setting.server_name.label"]
            };
            serverNameLabel.SetLayoutVariable(LayoutProperty.Left, generalsPageBase.GetContentLayoutReference(LayoutProperty.Left));
            serverNameLabel.SetLayoutVariable(LayoutProperty.Top, generalsPageBase.GetContentLayoutReference(LayoutProperty.Top));
            serverNameLabel.WithAutoWidth();
            this.serverNameBox = new TextBox(this, ime)
            {
                Text = Server.ServerName ?? string.Empty,
                Watermark = Path.GetFileName(Server.ServerDirectory),
                Alignment = TextAlignment.MiddleLeft
            };
            serverNameBox.SetLayoutVariable(LayoutProperty.Left, serverNameLabel.GetLayoutReference(LayoutProperty.Right) + 6);
            serverNameBox.SetLayoutVariable(LayoutProperty.Top, generalsPageBase.GetContentLayoutReference(LayoutProperty.Top));
            serverNameBox.SetLayoutVariable(LayoutProperty.Right, generalsPageBase.GetContentLayoutReference(LayoutProperty.Right));
            serverNameBox.WithAutoHeight();
            // The label takes its height from the auto-sized text box so both line up on one row.
            serverNameLabel.SetLayoutVariable(LayoutProperty.Height, serverNameBox.GetLayoutReference(LayoutProperty.Height));
            generalsPageBase.SetLayoutVariable(LayoutProperty.Bottom, serverNameBox.GetLayoutReference(LayoutProperty.Bottom) + 12);
            generalsPageBase.AddChildren(serverNameLabel, serverNameBox);
            serverNameBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;

            // prev tracks the lowest box so far, so the task box goes under the Java box when it
            // exists and under the general box otherwise.
            GroupBox prev = generalsPageBase;
            if (CheckServerIsNeedJavaEnvironment(Server))
            {
                isNeedJVM = true;
                var javaPageGroupBox = new GroupBox(this)
                {
                    Title = localizationProvider["server_setting.java_argument_box"]
                };
                javaPageGroupBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
                javaPageGroupBox.SetLayoutVariable(LayoutProperty.Top, generalsPageBase.GetLayoutReference(LayoutProperty.Bottom) + 6);
                javaPageGroupBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

                // Label widths are not set here; ApplyFont gives both memory labels their width
                // from the measured text.
                this.javaMemMaxLabel = new Label(this)
                {
                    Text = localizationProvider["server_setting.java_memory_max.label"],
                    Alignment = TextAlignment.MiddleRight
                };
                javaMemMaxLabel.SetLayoutVariable(LayoutProperty.Left, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Left));
                javaMemMaxLabel.SetLayoutVariable(LayoutProperty.Top, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Top));
                this.javaMemMaxTextBox = new TextBox(this, ime)
                {
                    FontSize = 12F,
                    Alignment = TextAlignment.MiddleLeft
                };
                javaMemMaxTextBox.SetLayoutVariable(LayoutProperty.Left, javaMemMaxLabel.GetLayoutReference(LayoutProperty.Right) + 6);
                javaMemMaxTextBox.SetLayoutVariable(LayoutProperty.Top, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Top));
                javaMemMaxTextBox.SetLayoutVariable(LayoutProperty.Right, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Right));
                javaMemMaxTextBox.WithAutoHeight();
                javaMemMaxLabel.SetLayoutVariable(LayoutProperty.Height, javaMemMaxTextBox.GetLayoutReference(LayoutProperty.Height));
                this.javaMemMinLabel = new Label(this)
                {
                    Text = localizationProvider["server_setting.java_memory_min.label"],
                    Alignment = TextAlignment.MiddleRight
                };
                javaMemMinLabel.SetLayoutVariable(LayoutProperty.Left, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Left));
                javaMemMinLabel.SetLayoutVariable(LayoutProperty.Top, javaMemMaxTextBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
                this.javaMemMinTextBox = new TextBox(this, ime)
                {
                    FontSize = 12F,
                    Alignment = TextAlignment.MiddleLeft
                };
                javaMemMinTextBox.SetLayoutVariable(LayoutProperty.Left, javaMemMinLabel.GetLayoutReference(LayoutProperty.Right) + 6);
                javaMemMinTextBox.SetLayoutVariable(LayoutProperty.Top, javaMemMaxTextBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
                javaMemMinTextBox.SetLayoutVariable(LayoutProperty.Right, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Right));
                javaMemMinTextBox.WithAutoHeight();
                javaMemMinLabel.SetLayoutVariable(LayoutProperty.Height, javaMemMinTextBox.GetLayoutReference(LayoutProperty.Height));
                javaMemMinTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
                javaMemMaxTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;

                this.javaArgsEditButton = new Button(this)
                {
                    Text = localizationProvider["server_setting.java_argument_edit_button"]
                };
                // The button is right-aligned under the minimum field, and the check box fills the
                // row to its left at the same top and height.
                javaArgsEditButton.SetLayoutVariable(LayoutProperty.Top, javaMemMinTextBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
                javaArgsEditButton.SetLayoutVariable(LayoutProperty.Right, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Right));
                javaArgsEditButton.WithAutoHeight().WithAutoWidth();

                this.javaMemCheckBox = new CheckBox(this)
                {
                    Text = localizationProvider["server_setting.use_default_java_arguments_box"]
                };
                javaMemCheckBox.SetLayoutVariable(LayoutProperty.Left, javaPageGroupBox.GetContentLayoutReference(LayoutProperty.Left));
                javaMemCheckBox.SetLayoutVariable(LayoutProperty.Top, javaArgsEditButton.GetLayoutReference(LayoutProperty.Top));
                javaMemCheckBox.SetLayoutVariable(LayoutProperty.Right, javaArgsEditButton.GetLayoutReference(LayoutProperty.Left) - 6);
                javaMemCheckBox.SetLayoutVariable(LayoutProperty.Height, javaArgsEditButton.GetLayoutReference(LayoutProperty.Height));

                javaPageGroupBox.SetLayoutVariable(LayoutProperty.Bottom, javaMemCheckBox.GetLayoutReference(LayoutProperty.Bottom) + 12);
                javaPageGroupBox.AddChildren(javaMemMaxLabel, javaMemMaxTextBox, javaMemMinLabel, javaMemMinTextBox, javaMemCheckBox, javaArgsEditButton);

                // A server that already has a Java environment shows its values in enabled fields
                // with its own argument list; any other server shows the default values, disabled,
                // with defaults checked.
                if (Server.GetRuntimeEnvironment() is JavaRuntimeEnvironment currentJRE)
                {
                    var tempList = new UnwrappableList<string>(2);
                    MemoryCalculationUtils.ReadMemInfo(currentJRE, javaMemMaxTextBox, javaMemMinTextBox, tempList);
                    javaMemCheckBox.Checked = false;
                    javaMemMaxTextBox.Enabled = true;
                    javaMemMinTextBox.Enabled = true;
                    javaArgsEditButton.Enabled = true;
                    javaPreArgList = tempList;
                }
                else
                {
                    MemoryCalculationUtils.ReadMemInfo((Server is ModpackServer) ? ModpackServer.JavaDefault : RuntimeEnvironment.JavaDefault, javaMemMaxTextBox, javaMemMinTextBox, null);
                    javaMemCheckBox.Checked = true;
                    javaMemMaxTextBox.Enabled = false;
                    javaMemMinTextBox.Enabled = false;
                    javaArgsEditButton.Enabled = false;
                    javaPreArgList = null;
                }
                // Subscribed only after Checked is set above, so that assignment does not run
                // MemCheckBox_CheckedChanged.
                javaMemCheckBox.CheckedChanged += MemCheckBox_CheckedChanged;
                javaArgsEditButton.Click += JavaArgsEditButton_Click;

                prev = javaPageGroupBox;
            }

            var taskSelectionPageGroupBox = new GroupBox(this);
            taskSelectionPageGroupBox.Title = localizationProvider["server_setting.task_selection_box"];
            taskSelectionPageGroupBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            taskSelectionPageGroupBox.SetLayoutVariable(LayoutProperty.Top, prev.GetLayoutReference(LayoutProperty.Bottom) + 6);
            taskSelectionPageGroupBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            taskSelectionPageGroupBox.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6);

            this.serverTaskListBox = new ListBox(this)
            {
                Mode = ListBoxMode.Some
            };
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Left, taskSelectionPageGroupBox.GetContentLayoutReference(LayoutProperty.Left));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Top, taskSelectionPageGroupBox.GetContentLayoutReference(LayoutProperty.Top));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Right, taskSelectionPageGroupBox.GetContentLayoutReference(LayoutProperty.Right));
            serverTaskListBox.SetLayoutVariable(LayoutProperty.Bottom, taskSelectionPageGroupBox.GetContentLayoutReference(LayoutProperty.Bottom));
            taskSelectionPageGroupBox.AddChild(serverTaskListBox);

            // The middle slot is null when no Java box was built, since prev then still refers to
            // the general box.
            this._pageElements[0] = new UIElement[]
            {
                generalsPageBase,
                (ReferenceEquals(generalsPageBase, prev)) ? null : prev,
                taskSelectionPageGroupBox,
            };
        }

        /// <summary>
        /// A modpack server counts only when its inner server is a Java edition server.
        /// </summary>
        private static bool CheckServerIsNeedJavaEnvironment(Server server)
        {
            return server is JavaEditionServerBase || server is PowerNukkit || server is CustomJarServer ||
                (server is ModpackServer modpackServer && modpackServer.InnerServer is JavaEditionServerBase);
        }
    }
}
