/*
 * A dialog that edits a Java runtime environment's executable path and its pre and post arguments.
 * The second constructor decides whether the path row (a text box and a browse button) exists, and
 * every later step checks that same flag. InitializeElements builds the controls and their layout
 * constraints. ApplyThemeCore builds the label text layouts and sets the inputs' left edge from
 * the widest label. RecalculatePageLayout then places the labels beside their boxes, and
 * RenderOnceContent draws them. Accepting writes the text back into the environment object, while
 * cancelling leaves it untouched.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using LorriVo.Common.Helpers;
using LorriVo.Common.Extensions;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Core.Runtime;

using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Controls;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Window;
using ConcreteUI.Utils;
using ConcreteUI.Graphics;
using TextBox = ConcreteUI.Controls.TextBox;
using Button = ConcreteUI.Controls.Button;
using FileDialog = LorriVo.Windows.Native.ObjectModels.FileDialog;

namespace LorriVo.Windows.GUI.Forms {
    internal sealed partial class JavaArgumentWindow : CoreWindow {
        private readonly ILocalizationProvider _localizationProvider;

        /// <summary>
        /// Set only by the second constructor; when false, the path text box and browse button are
        /// never created, so every use of them is guarded by this flag.
        /// </summary>
        private bool needSettingJavaPath;
        private JavaRuntimeEnvironment environment;

        /// <summary>
        /// Holds the top-level elements; the first two entries are null when there is no path row,
        /// and the argument boxes are reached through the panel rather than listed here.
        /// </summary>
        private UIElement[] elements;
        private InputMethod ime;
        private TextBox javaPathTextBox;
        private TextBox javaPreArgsTextBox;
        private TextBox javaPostArgsTextBox;
        /// <summary>
        /// Computed in RecalculatePageLayout and read in RenderOnceContent, so the labels follow
        /// their text boxes after every layout pass.
        /// </summary>
        private PointF javaPathLabelLocation;
        private PointF javaPreArgsLabelLocation;
        private PointF javaPostArgsLabelLocation;
        /// <summary>
        /// Recreated on each theme application, because the label font comes from the theme
        /// provider.
        /// </summary>
        private DWriteTextLayout javaPathLabelLayout, javaPreArgsLabelLayout, javaPostArgsLabelLayout;
        /// <summary>
        /// Filled from the theme's "app.control.fore" brush; stays null if the theme has no such
        /// brush.
        /// </summary>
        private D2D1Brush _textBrush;

        public JavaArgumentWindow(CoreWindow parent, ILocalizationProvider localizationProvider) : base(parent) {
            _localizationProvider = localizationProvider;
            InitializeBaseInformation();

            ResizeRedraw = false;
        }

        public JavaArgumentWindow(CoreWindow parent, JavaRuntimeEnvironment env, ILocalizationProvider provider, bool needSettingJavaPath) : this(parent, provider) {
            environment = env;
            if (needSettingJavaPath) {
                this.needSettingJavaPath = true;
                // Grows the window by 28 on top of the 450 client height set in
                // InitializeBaseInformation, making room for the path row above the argument
                // boxes.
                Height += 28;
            }
        }

        private void InitializeBaseInformation() {
            ClientSize = new Size(580, 450);
            Name = "JavaArgumentWindow";
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = _localizationProvider["java_argument_window"];
            Icon = StaticResources.appIcon;
        }

        /// <summary>
        /// Removes line feeds from the event's text before it is applied, so the multi-line
        /// argument boxes still yield one-line argument strings; for example "-Xmx2G\n-Xms1G"
        /// becomes "-Xmx2G-Xms1G". Carriage returns are not removed.
        /// </summary>
        private void JavaArgsTextBox_TextChanging(object sender, TextChangingEventArgs e) {
            string oldValue = e.Text;
            if (SequenceHelper.Contains(oldValue, '\n'))
                e.Text = oldValue.Replace("\n", string.Empty);
        }

        private void JavaPathBrowseButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            ILocalizationProvider provider = _localizationProvider;
            // The shell file-open dialog is a COM object; it is disposed on both the cancel path
            // and the success path below.
            FileDialog fileDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog);
            FileDialogHelper.SetDialogFilters(fileDialog, provider["java_argument_window.browse_java_path.filter_name"], "java.exe");
            // Keeps the dialog's existing options and adds file-system-only, must-exist and
            // do-not-add-to-recent.
            fileDialog.SetOptions((FileOpenDialogOptions)fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists | FileOpenDialogOptions.DontAddToRecent);
            fileDialog.SetTitle(provider["java_argument_window.browse_java_path"]);
            string previousPath;
            // GetDirectoryName can throw on a malformed path; any failure, or a folder that does
            // not exist, falls back to the Desktop as the starting folder.
            try {
                previousPath = System.IO.Path.GetDirectoryName(javaPathTextBox.Text);
            }
            catch (Exception) {
                previousPath = null;
            }
            if (!System.IO.Directory.Exists(previousPath))
                previousPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // ShellItem.Create can return null, in which case the dialog keeps its default folder.
            // currentItem is cleared after disposal because the same variable later receives the
            // picked file.
            ShellItem currentItem = ShellItem.Create(previousPath, false);
            if (!(currentItem is null)) {
                fileDialog.SetFolder(currentItem);
                currentItem.Dispose();
                currentItem = null;
            }
            // Each remembered Java folder that still exists is pinned at the top of the dialog's
            // places list; missing or unresolvable folders are skipped.
            string[] recentJavaPaths = StaticResources.recentJavaPaths;
            for (int i = 0, length = recentJavaPaths.Length; i < length; i++) {
                string path = recentJavaPaths[i];
                if (!System.IO.Directory.Exists(path))
                    continue;
                ShellItem place = ShellItem.Create(path, false);
                if (place is null)
                    continue;
                fileDialog.AddPlace(place, FolderDirectionOfAddPlace.Top);
                place.Dispose();
            }
            // Show returns false when the user cancels; in that case, or when no result item is
            // returned, nothing changes and the dialog is released.
            if (!fileDialog.Show(IntPtr.Zero) || (currentItem = fileDialog.GetResult()) is null) {
                fileDialog.Dispose();
                return;
            }
            string resultPath = currentItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            currentItem.Dispose();
            fileDialog.Dispose();
            javaPathTextBox.Text = resultPath;
            // Walks two levels up from the picked file to get the folder that is remembered. For
            // example, "C:\jdk\bin\java.exe" gives "C:\jdk\bin" and then "C:\jdk".
            string parentDirPath = resultPath;
            parentDirPath = System.IO.Path.GetDirectoryName(parentDirPath);
            if (string.IsNullOrEmpty(parentDirPath))
                parentDirPath = null;
            else {
                int parentDirPathLength = parentDirPath.Length;
                char directorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
                char altDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
                // The length check leaves a drive root such as "C:\" untouched, since trimming it
                // would turn it into "C:". For "C:\java.exe" the root "C:\" has no parent, so null
                // is what gets recorded.
                if (parentDirPathLength > 3) {
                    if (parentDirPath.EndsWith(directorySeparatorChar) || parentDirPath.EndsWith(altDirectorySeparatorChar))
                        parentDirPath = parentDirPath.TrimEnd(directorySeparatorChar, altDirectorySeparatorChar);
                }
                parentDirPath = System.IO.Path.GetDirectoryName(parentDirPath);
            }
            StaticResources.AddPathToRecentJavaPaths(parentDirPath);
        }

        private void CancelButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            // When called off the UI thread, the result and close are posted to the UI thread, and
            // the method returns before the window closes.
            if (InvokeRequired) {
                BeginInvoke((Action)delegate {
                    DialogResult = DialogResult.Cancel;
                    Close();
                });
                return;
            }
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// The path is written only when the path row exists, but both argument strings are always
        /// written. This happens before the dialog closes, so the caller's environment object
        /// already holds the new values.
        /// </summary>
        private void AcceptButton_Click(UIElement sender, in MouseInteractEventArgs args) {
            if (needSettingJavaPath)
                environment.JavaPath = javaPathTextBox.Text;
            environment.JavaPreArguments = javaPreArgsTextBox.Text;
            environment.JavaPostArguments = javaPostArgsTextBox.Text;
            if (InvokeRequired) {
                BeginInvoke((Action)delegate {
                    DialogResult = DialogResult.OK;
                    Close();
                });
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Renderable

        /// <summary>
        /// Releases the input method, the label layouts and the elements before the base window.
        /// </summary>
        protected override void Dispose(bool disposing) {
            ime?.Dispose();
            javaPathLabelLayout?.Dispose();
            javaPreArgsLabelLayout?.Dispose();
            javaPostArgsLabelLayout?.Dispose();
            DisposeElements(elements);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a layout anchored bottom-right. Apply sits 6 px from the right and bottom corner,
        /// and Cancel sits 6 px to its left with the same height. The optional path row sits at the
        /// top, and a panel fills the space between it (or the page top) and the buttons. The left
        /// edges of the panel and the path box are set later in ApplyThemeCore, once the label
        /// widths are known.
        /// </summary>
        protected override void InitializeElements() {
            ILocalizationProvider provider = _localizationProvider;

            ime = new InputMethod(this);

            Button applyButtonInit = new Button(this) { Text = provider["java_argument_window.apply_button"] };
            applyButtonInit.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            applyButtonInit.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6);
            Button applyButton = applyButtonInit.WithAutoHeight().WithAutoWidth();

            Button cancelButtonInit = new Button(this) { Text = provider["java_argument_window.cancel_button"] };
            cancelButtonInit.SetLayoutVariable(LayoutProperty.Right, applyButton.GetLayoutReference(LayoutProperty.Left) - 6);
            cancelButtonInit.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6);
            cancelButtonInit.SetLayoutVariable(LayoutProperty.Height, applyButton.GetLayoutReference(LayoutProperty.Height));
            Button cancelButton = cancelButtonInit.WithAutoHeight().WithAutoWidth();

            Button browseButton = null;
            if (needSettingJavaPath) {
                Button browseButtonInit = new Button(this) { Text = provider["java_argument_window.browse_java_path.button"] };
                browseButtonInit.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
                browseButtonInit.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
                browseButton = browseButtonInit.WithAutoHeight().WithAutoWidth();

                // The path box spans from its left edge (set in ApplyThemeCore) to 6 px before the
                // browse button, and takes the button's height so the two line up.
                TextBox textBox = javaPathTextBox = new TextBox(this, ime) { FontSize = 13, Text = environment.JavaPath, Alignment = TextAlignment.MiddleLeft };
                textBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
                textBox.SetLayoutVariable(LayoutProperty.Right, browseButton.GetLayoutReference(LayoutProperty.Left) - 6);
                textBox.SetLayoutVariable(LayoutProperty.Height, browseButton.GetLayoutReference(LayoutProperty.Height));

                browseButton.Click += JavaPathBrowseButton_Click;
                javaPathTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            }

            Placeholder placeholder = new Placeholder(this);
            // The panel starts 6 px below the path box when it exists, otherwise 6 px below the
            // page top.
            placeholder.SetLayoutVariable(LayoutProperty.Top, (needSettingJavaPath ? (LayoutVariable)javaPathTextBox.GetLayoutReference(LayoutProperty.Bottom) : (LayoutVariable)LayoutVariable.PageReference(LayoutProperty.Top)) + 6);
            placeholder.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            placeholder.SetLayoutVariable(LayoutProperty.Bottom, applyButton.GetLayoutReference(LayoutProperty.Top) - 6);
            Placeholder panel = placeholder;

            TextBox textBox2 = javaPreArgsTextBox = new TextBox(this, ime) { FontSize = 13, Text = environment.JavaPreArguments, Alignment = TextAlignment.TopLeft, MultiLine = true };
            textBox2.SetLayoutVariable(LayoutProperty.Left, panel.GetLayoutReference(LayoutProperty.Left));
            textBox2.SetLayoutVariable(LayoutProperty.Top, panel.GetLayoutReference(LayoutProperty.Top));
            textBox2.SetLayoutVariable(LayoutProperty.Right, panel.GetLayoutReference(LayoutProperty.Right));
            // The two argument boxes split the panel evenly around a 6 px gap; for a 300 px panel,
            // the pre box takes 0–147 and the post box takes 153–300.
            textBox2.SetLayoutVariable(LayoutProperty.Height, panel.GetLayoutReference(LayoutProperty.Height) / 2 - 3);

            TextBox textBox3 = javaPostArgsTextBox = new TextBox(this, ime) { FontSize = 13, Text = environment.JavaPostArguments, Alignment = TextAlignment.TopLeft, MultiLine = true };
            textBox3.SetLayoutVariable(LayoutProperty.Left, panel.GetLayoutReference(LayoutProperty.Left));
            textBox3.SetLayoutVariable(LayoutProperty.Top, textBox2.GetLayoutReference(LayoutProperty.Bottom) + 6);
            textBox3.SetLayoutVariable(LayoutProperty.Right, panel.GetLayoutReference(LayoutProperty.Right));
            textBox3.SetLayoutVariable(LayoutProperty.Bottom, panel.GetLayoutReference(LayoutProperty.Bottom));

            // The argument boxes are children of the panel, which ApplyThemeCore reaches through
            // javaPreArgsTextBox.Parent to set the shared left edge.
            panel.AddChildren(javaPreArgsTextBox, javaPostArgsTextBox);

            elements = new UIElement[] {
                browseButton,
                javaPathTextBox,
                panel,
                applyButton,
                cancelButton
            };
            // Both argument boxes share the same line-feed filter and context-menu handler.
            applyButton.Click += AcceptButton_Click;
            cancelButton.Click += CancelButton_Click;
            javaPreArgsTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            javaPostArgsTextBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            javaPreArgsTextBox.TextChanging += JavaArgsTextBox_TextChanging;
            javaPostArgsTextBox.TextChanging += JavaArgsTextBox_TextChanging;
        }

        protected override IEnumerable<UIElement> GetRenderingElements() {
            return elements;
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider) {
            base.ApplyThemeCore(provider);

            // Takes a clone of the theme brush when cloning succeeds, otherwise the theme's own
            // brush, and swaps it into _textBrush.
            DisposeHelper.SwapDispose(ref _textBrush, provider.TryGetBrush("app.control.fore", out D2D1Brush brush) ? brush.CloneOrNull() ?? brush : null);
            UIElementHelper.ApplyTheme(provider, elements);

            ILocalizationProvider provider1 = _localizationProvider;
            // Labels use a 14 pt theme font, centered vertically and trailing-aligned, so after
            // the widths are equalised they right-align against the inputs.
            using (DWriteTextFormat dWriteTextFormat = SharedResources.DWriteFactory.CreateTextFormat(provider.FontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal)) {
                dWriteTextFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                dWriteTextFormat.TextAlignment = DWriteTextAlignment.Trailing;
                DWriteTextLayout revisedLayout;
                // The largest MaxWidth across the label layouts is rounded up and given to all of
                // them, so the labels form one column. For example, widths 87.3 and 102.6 give 103
                // for every label.
                float maxWidth = 0;
                if (needSettingJavaPath) {
                    DisposeHelper.SwapDispose(ref javaPathLabelLayout, revisedLayout = GraphicsUtils.CreateCustomTextLayout(provider1["java_argument_window.java_path.label"], dWriteTextFormat));
                    maxWidth = Math.Max(maxWidth, revisedLayout.MaxWidth);
                }
                DisposeHelper.SwapDispose(ref javaPreArgsLabelLayout, revisedLayout = GraphicsUtils.CreateCustomTextLayout(provider1["java_argument_window.java_pre_arguments.label"], dWriteTextFormat));
                maxWidth = Math.Max(maxWidth, revisedLayout.MaxWidth);
                DisposeHelper.SwapDispose(ref javaPostArgsLabelLayout, revisedLayout = GraphicsUtils.CreateCustomTextLayout(provider1["java_argument_window.java_post_arguments.label"], dWriteTextFormat));
                maxWidth = Math.Max(maxWidth, revisedLayout.MaxWidth);
                maxWidth = (float)Math.Ceiling(maxWidth);
                if (needSettingJavaPath)
                    javaPathLabelLayout.MaxWidth = maxWidth;
                javaPreArgsLabelLayout.MaxWidth = maxWidth;
                javaPostArgsLabelLayout.MaxWidth = maxWidth;

                // The inputs start at page left plus the label width plus 12; with labels drawn at
                // page X + 6, this leaves 6 px on each side of the label column (103 gives an
                // offset of 115).
                LayoutVariable maxVariable = LayoutVariable.PageReference(LayoutProperty.Left) + LayoutVariable.Fixed((int)maxWidth + 12);
                ((UIElement)javaPreArgsTextBox.Parent).SetLayoutVariable(LayoutProperty.Left, maxVariable);
                if (needSettingJavaPath)
                    javaPathTextBox.SetLayoutVariable(LayoutProperty.Left, maxVariable);
            }
        }

        /// <summary>
        /// Only the labels are drawn here; the controls draw themselves through the rendering
        /// elements.
        /// </summary>
        protected override void RenderOnceContent(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect) {
            D2D1Brush textBrush = _textBrush;
            if (needSettingJavaPath) {
                deviceContext.DrawTextLayout(javaPathLabelLocation, javaPathLabelLayout, textBrush, D2D1DrawTextOptions.None);
            }
            deviceContext.DrawTextLayout(javaPreArgsLabelLocation, javaPreArgsLabelLayout, textBrush, D2D1DrawTextOptions.None);
            deviceContext.DrawTextLayout(javaPostArgsLabelLocation, javaPostArgsLabelLayout, textBrush, D2D1DrawTextOptions.None);
        }

        /// <summary>
        /// Runs after the base layout pass so the text boxes' Y values are current; each label's
        /// top is then aligned with its box.
        /// </summary>
        protected override void RecalculatePageLayout(in Rect pageRect) {
            base.RecalculatePageLayout(pageRect);

            int x = pageRect.X + 6;
            if (needSettingJavaPath) {
                javaPathLabelLocation = new PointF(x, javaPathTextBox.Y);
            }
            javaPreArgsLabelLocation = new PointF(x, javaPreArgsTextBox.Y);
            javaPostArgsLabelLocation = new PointF(x, javaPostArgsTextBox.Y);
        }
        #endregion Renderable
    }
}
