/*
 * Draws a scrollable, searchable list of servers with Direct2D and DirectWrite. Each server gets a
 * 78-pixel card, separated by 9-pixel gaps, showing its name, a version or update-progress line
 * and a row of icon buttons. ServerCollection owns the servers and raises ServerListChanged on
 * every change, which re-runs the search, resizes the scroll surface and requests a repaint. Mouse
 * moves hit-test the hovered card and button into itemIndex and buttonIndex; RenderContent reads
 * these to repaint either one button bar or the whole view, and mouse-up fires the matching slot
 * of eventHandlers. While a server has an entry in installTasks, its card shows update progress
 * and offers only the open-folder button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorriVo.Core;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib.Collections;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ComModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers;

namespace LorriVo.Windows.GUI.Controls
{
    /// <summary>
    /// Hover state (itemIndex, buttonIndex, buttonPressed) is written by the mouse handlers and
    /// read during rendering; every paint request goes through the RefreshState setter or Update.
    /// </summary>
    internal sealed class ServerList : ScrollableElementBase, IGlobalMouseEvents
    {
        /// <summary>
        /// Row pitch is ITEM_HEIGHT + BORDER_HEIGHT = 87 pixels, and drawing, hit-testing and
        /// surface height all use that same sum, so these constants must change together;
        /// PADDING_WIDTH is the horizontal inset of each card.
        /// </summary>
        private const int ITEM_HEIGHT = 78;
        private const int PADDING_WIDTH = 9;
        private const int BORDER_HEIGHT = 9;

        /// <summary>
        /// Marker tasks that are never started; RenderContent compares by reference against them to
        /// show the preparing or failed text instead of a percentage, and FailedUpdateTask is kept
        /// for about one second after an update cannot be created or fails.
        /// </summary>
        private static readonly InstallTask PrepareUpdateTask = new InstallTask(null, null, (_, _) => { }, TaskCreationOptions.None);
        private static readonly InstallTask FailedUpdateTask = new InstallTask(null, null, (_, _) => { }, TaskCreationOptions.None);

        /// <summary>
        /// Null means no active filter and the whole collection is shown; an empty array means a
        /// filter matched nothing, so no rows are shown.
        /// </summary>
        private LorriVo.Core.Server[]? searchResult = null;
        /// <summary>
        /// Checked at the start of RenderContent to recompute the surface height and force a full
        /// pass.
        /// </summary>
        private bool needRecalculateHeight = false;
        private string? _searchString;
        /// <summary>
        /// Cached layout for the localized starts-with-system caption, created on first use and
        /// shared by every card that shows it.
        /// </summary>
        private DWriteTextLayout? descriptionLayout;
        private ServerListRefreshState _refreshState = ServerListRefreshState.None;

        /// <summary>
        /// Used to marshal the file dialog onto the window's thread and as the dialog's owner
        /// handle.
        /// </summary>
        private readonly CoreWindow _window;

        private DWriteTextFormat serverNameFormat;
        private DWriteTextFormat serverVersionTextFormat;
        private DWriteTextFormat serverDescriptionTextFormat;

        /// <summary>
        /// Set by a press inside the content area and cleared on release; switches the highlighted
        /// button between Over and Pressed drawing.
        /// </summary>
        private bool buttonPressed = false;

        /// <summary>
        /// Write-only and monotonic: a request only takes effect when it is higher than the pending
        /// state (None &lt; OnlySelectedItemButtonBar &lt; Full), so a pending full repaint is
        /// never downgraded before RenderContent resets the state to None. Each raise also calls
        /// Update to schedule rendering.
        /// </summary>
        private ServerListRefreshState RefreshState
        {
            set
            {
                if (_refreshState < value)
                {
                    _refreshState = value;
                    Update();
                }
            }
        }

        /// <summary>
        /// Subscribes to the collection, builds the three text formats (18, 13 and 12 point,
        /// vertically centered, no wrapping) and translates the keys in localizedStrings and
        /// serverButtonToolTips in place, so both arrays hold display text from here on.
        /// </summary>
        public ServerList(CoreWindow window)
            : base(window)
        {
            _window = window;
            Servers = new ServerCollection();
            Servers.ServerListChanged += Servers_ServerListChanged;

            serverNameFormat = StaticResources.writeFactory.CreateTextFormat(StaticResources.CaptionFontFamilyName, 18.0f, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            serverNameFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            serverNameFormat.TextAlignment = DWriteTextAlignment.Leading;
            serverNameFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            serverVersionTextFormat = StaticResources.writeFactory.CreateTextFormat(StaticResources.CaptionFontFamilyName, 13.0f, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            serverVersionTextFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            serverVersionTextFormat.TextAlignment = DWriteTextAlignment.Leading;
            serverVersionTextFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            serverDescriptionTextFormat = StaticResources.writeFactory.CreateTextFormat(StaticResources.CaptionFontFamilyName, 12.0f, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            serverDescriptionTextFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            serverDescriptionTextFormat.TextAlignment = DWriteTextAlignment.Leading;
            serverDescriptionTextFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            ScrollBarType = ScrollBarType.AutoVertial;
            UseRawScrollBarBackBrush = true;

            // Field initializers have already run, so the array still holds resource keys here;
            // each slot is overwritten with the current provider's text.
            string[] strings = localizedStrings;
            ILocalizationProvider provider = LocalizationProviders.GetCurrentProvider();
            for (int i = 0, len = strings.Length; i < len; i++)
            {
                strings[i] = provider[strings[i]];
            }
            // Tooltip keys are built as server_list.<name>.tooltip, e.g. remove_server becomes
            // server_list.remove_server.tooltip; slot order matches eventHandlers and buttonIndex.
            for (int i = 0, len = serverButtonToolTips.Length; i < len; i++)
            {
                serverButtonToolTips[i] = provider["server_list." + serverButtonToolTips[i] + ".tooltip"];
            }
        }

        /// <summary>
        /// Clears the whole surface and, in partial repaints, each button clip; its alpha also
        /// decides whether ClearType text can be used.
        /// </summary>
        public D2D1ColorF BackColor { get; set; }

        /// <summary>
        /// Fill for each card; ClearType stays on only when this is a D2D1SolidColorBrush whose
        /// alpha is fully opaque.
        /// </summary>
        public D2D1Brush ItemBackBrush { get; set; }

        public D2D1Brush ItemForeBrush { get; set; }

        public D2D1Brush ItemDescriptionBrush { get; set; }

        public ServerCollection Servers { get; }

        /// <summary>
        /// Runs for every add, remove, replace and clear and for name or version changes of a
        /// contained server. The search is re-run first because the filtered array still holds the
        /// old membership, then the surface height is recomputed from the new count.
        /// </summary>
        private void Servers_ServerListChanged(object? sender, EventArgs e)
        {
            DoSearch();
            RecalulateHeight();
            Refresh();
        }

        /// <summary>
        /// Starts an update for one server. If the server yields no task, the card shows the failed
        /// text for about one second and null is returned. Otherwise the list subscribes to the
        /// task's progress, validation, finish, failure and file-choice events, records it and
        /// starts it; Dictionary.Add throws if the server already has an entry, including a failed
        /// marker still on display.
        /// </summary>
        public InstallTask DoServerUpdate(LorriVo.Core.Server server)
        {
            InstallTask? installTask = server.GenerateUpdateServerTask();

            if (installTask is null)
            {
                installTasks[server] = FailedUpdateTask;
                RefreshState = ServerListRefreshState.Full;
                // After one second the marker is removed and another full repaint is requested, so
                // the normal version text and buttons return.
                Task.Delay(1000).ContinueWith(_ =>
                {
                    installTasks.Remove(server);
                    RefreshState = ServerListRefreshState.Full;
                });
                return null;
            }

            // These handlers are detached again in InstallTask_InstallFinished and
            // InstallTask_InstallFailed, which must mirror this list.
            installTask.PercentageChanged += InstallTask_PercentageChanged;
            installTask.ValidateFailed += InstallTask_ValidateFailed;
            installTask.InstallFinished += InstallTask_InstallFinished;
            installTask.InstallFailed += InstallTask_InstallFailed;
            if (installTask is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose += ExtraTask_FileChoose;
            }
            installTasks.Add(server, installTask);

            RefreshState = ServerListRefreshState.Full;

            // Started only after the entry exists, so the first progress event already finds the
            // card in update mode.
            installTask.Start();

            return installTask;
        }

        /// <summary>
        /// Forwards each task's ValidateFailed event unchanged, with the task as sender.
        /// </summary>
        public event InstallTask.ValidateFailedEventHandler? ServerUpdateVerifyFailed;

        /// <summary>
        /// Every progress tick requests a full repaint so the percentage text is redrawn.
        /// </summary>
        private void InstallTask_PercentageChanged(object? sender, EventArgs e)
        {
            RefreshState = ServerListRefreshState.Full;
        }

        private void InstallTask_ValidateFailed(object? sender, InstallTask.ValidateFailedCallbackEventArgs e)
        {
            ServerUpdateVerifyFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// Detaches all handlers from the finished task and drops its entry so the card returns to
        /// its normal buttons, then saves the server. Any exception from SaveServer is swallowed so
        /// the repaint still happens.
        /// </summary>
        private void InstallTask_InstallFinished(object? sender, EventArgs e)
        {
            if (!(sender is InstallTask installTask))
            {
                return;
            }
            installTask.PercentageChanged -= InstallTask_PercentageChanged;
            installTask.ValidateFailed -= InstallTask_ValidateFailed;
            installTask.InstallFinished -= InstallTask_InstallFinished;
            installTask.InstallFailed -= InstallTask_InstallFailed;
            if (installTask is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose -= ExtraTask_FileChoose;
            }
            installTasks.Remove(installTask.Owner);
            try
            {
                installTask.Owner.SaveServer();
            }
            catch (Exception) { }
            RefreshState = ServerListRefreshState.Full;
        }

        /// <summary>
        /// Detaches the handlers and swaps the task for FailedUpdateTask so the card shows the
        /// failed text. It then blocks the current thread for one second, removes the entry and
        /// repaints again.
        /// </summary>
        private void InstallTask_InstallFailed(object? sender, EventArgs e)
        {
            if (!(sender is InstallTask installTask))
            {
                return;
            }
            installTask.PercentageChanged -= InstallTask_PercentageChanged;
            installTask.ValidateFailed -= InstallTask_ValidateFailed;
            installTask.InstallFinished -= InstallTask_InstallFinished;
            installTask.InstallFailed -= InstallTask_InstallFailed;
            if (installTask is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose -= ExtraTask_FileChoose;
            }
            installTasks[installTask.Owner] = FailedUpdateTask;
            RefreshState = ServerListRefreshState.Full;
            Thread.Sleep(1000);
            installTasks.Remove(installTask.Owner);
            RefreshState = ServerListRefreshState.Full;
        }

        /// <summary>
        /// _window.Invoke runs the dialog on the window's thread; the task receives a name only
        /// through SetFilename.
        /// </summary>
        private void ExtraTask_FileChoose(object? sender, ExtraFeaturedInstallTask.FileChooseCallbackEventArgs e)
        {
            _window.Invoke(new Action<ExtraFeaturedInstallTask.FileChooseCallbackEventArgs>(ChooseFileCallback), e);
        }

        /// <summary>
        /// Shows a system Open dialog limited to existing file-system files and the caller's
        /// filter, starting in InitialDirectory when that resolves to a shell item. The same local
        /// is reused for the selected item. If the user cancels or no result comes back,
        /// SetFilename is never called and only the dialog is disposed.
        /// </summary>
        private void ChooseFileCallback(ExtraFeaturedInstallTask.FileChooseCallbackEventArgs callbackEventArgs)
        {
            FileDialog fileDialog = ComObject.CoCreateInstance<FileDialog>(FileDialog.CLSID_FileOpenDialog, FileDialog.IID_FileOpenDialog, true);
            fileDialog.SetOptions(fileDialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
            fileDialog.SetDialogFilters(callbackEventArgs.FileTypeName, callbackEventArgs.FileTypeFilter);

            // When Create yields null, the dialog keeps its default folder.
            ShellItem? initialDirectory = ShellItem.Create(callbackEventArgs.InitialDirectory, false);
            if (initialDirectory != null)
            {
                fileDialog.SetFolder(initialDirectory);
                initialDirectory.Dispose();
                initialDirectory = null;
            }

            // The assignment in the condition only runs when Show returns true, because &&
            // short-circuits.
            if (fileDialog.Show(_window.Handle) && (initialDirectory = fileDialog.GetResult()) != null)
            {
                string fileName = initialDirectory.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);

                initialDirectory.Dispose();
                fileDialog.Dispose();
                callbackEventArgs.SetFilename(fileName);
            }
            else
            {
                fileDialog.Dispose();
            }
        }

        /// <summary>
        /// Always requests a full pass; partial repaints are only requested from the mouse
        /// handlers.
        /// </summary>
        public void Refresh()
        {
            RefreshState = ServerListRefreshState.Full;
        }

        /// <summary>
        /// Applies a filter, then scrolls to the top because the old offset may lie past the end of
        /// a shorter result.
        /// </summary>
        public void Search(string searchString)
        {
            _searchString = searchString;
            DoSearch();
            RecalulateHeight();
            ScrollToStart();
            Refresh();
        }

        /// <summary>
        /// Clears both the stored text and the result, so later collection changes show every
        /// server until Search is called again.
        /// </summary>
        public void EndSearch()
        {
            _searchString = null;
            searchResult = null;
            RecalulateHeight();
            Refresh();
        }

        /// <summary>
        /// Builds searchResult from _searchString. Null, empty or whitespace-only text clears the
        /// filter. A server matches when the trimmed text occurs, ignoring case, in its name or in
        /// its version line (software name and readable version put through localizedStrings[0]).
        /// An empty collection also clears the filter instead of yielding an empty result.
        /// </summary>
        private void DoSearch()
        {
            string? searchString = _searchString;
            if (string.IsNullOrEmpty(searchString))
            {
                searchResult = null;
                return;
            }
            searchString = searchString!.Trim();
            if (string.IsNullOrEmpty(searchString))
            {
                searchResult = null;
                return;
            }

            (LorriVo.Core.Server[] servers, int count) = Servers.UnwrapAndCount();
            if (count > 0)
            {
                // count / 2 is only a starting capacity; the list grows as needed.
                List<LorriVo.Core.Server> result = new List<LorriVo.Core.Server>(count / 2);
                string readableVersionStringFormat = localizedStrings[0];
                for (int i = 0; i < count; i++)
                {
                    LorriVo.Core.Server server = servers[i];
                    if (server.ServerName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(server);
                    }
                    else
                    {
                        // Without a software name, only the bare readable version is searched.
                        string? serverSoftwareName = ServerUtils.GetServerSoftwareName(server);
                        string serverVersion = server.GetReadableVersion();
                        serverVersion = (string.IsNullOrEmpty(serverSoftwareName)) ? (serverVersion) :
                            (string.Format(readableVersionStringFormat, serverSoftwareName, serverVersion));
                        if (serverVersion.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result.Add(server);
                        }
                    }
                }
                if (result.Count > 0)
                {
                    searchResult = result.ToArray();
                }
                else
                {
                    searchResult = Array.Empty<LorriVo.Core.Server>();
                }
            }
            else
            {
                searchResult = null;
            }
        }

        /// <summary>
        /// Surface height is each shown row at 87 pixels plus one trailing gap; for 3 servers that
        /// is 3 * 87 + 9 = 270. The filtered count is used while a search is active.
        /// </summary>
        private void RecalulateHeight()
        {
            int count = searchResult?.Length ?? Servers.Count;
            SurfaceSize = new Point(0, (count * (ITEM_HEIGHT + BORDER_HEIGHT)) + BORDER_HEIGHT);
        }

        /// <summary>
        /// Draws the visible rows for the pending refresh state and returns true, resetting the
        /// state to None on every path. With no items it only clears to BackColor.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            // The array is read once so the whole pass indexes one snapshot; the collection's
            // backing array is only read up to its count.
            LorriVo.Core.Server[]? items = searchResult;
            int itemCount;
            if (items is null)
                (items, itemCount) = Servers.UnwrapAndCount();
            else
                itemCount = items.Length;
            // The state is reset here as well, since this early return skips the reset at the end.
            if (itemCount <= 0)
            {
                context.Clear(BackColor);
                _refreshState = ServerListRefreshState.None;
                return true;
            }

            // A pending height change is applied before the layout maths and forces a full pass.
            if (needRecalculateHeight)
            {
                RecalulateHeight();
                needRecalculateHeight = false;
                _refreshState = ServerListRefreshState.Full;
            }

            DWriteTextFormat versionFormat = serverVersionTextFormat;

            // Visible range, e.g. with ViewportPoint.Y = 200 and a height of 300: startIndex = 200
            // / 87 = 2 and startDy = 174 - 200 = -26, so the first row starts 26 pixels above the
            // top. viewportBottom = 500 and 500 / 87 = 5 remainder 65, so endIndex becomes 6 to
            // include the partly visible row.
            int viewportHeight = ViewportPoint.Y;
            int startIndex = viewportHeight / (ITEM_HEIGHT + BORDER_HEIGHT);
            int startDy = startIndex * (ITEM_HEIGHT + BORDER_HEIGHT) - viewportHeight;
            int viewportBottom = viewportHeight + Size.Height;

            int endIndex = viewportBottom / (ITEM_HEIGHT + BORDER_HEIGHT);
            int endDy = viewportBottom % (ITEM_HEIGHT + BORDER_HEIGHT);
            // A zero remainder means the bottom edge falls exactly on a row boundary, so no extra
            // row is added; a negative remainder only arises for a negative bottom.
            endIndex = endDy < 0 ? endIndex - 1 : endDy == 0 ? endIndex : endIndex + 1;

            float drawingBaseDy = Location.Y + startDy;

            // Only the highlighted button of the hovered row gets this state; every other button
            // is drawn Normal.
            ButtonTriState buttonState = buttonPressed ? ButtonTriState.Pressed : ButtonTriState.Over;
            bool useClearType = StaticResources.enableClearType;
            string[] strings = localizedStrings;

            switch (_refreshState)
            {
                // A partial repaint needs a real dirty collector and a hovered row; otherwise
                // control falls through to the full pass.
                case ServerListRefreshState.OnlySelectedItemButtonBar:
                    {
                        // When refresh state is `OnlySelectedItemButtonBar`, only draw the button bar area of hovering item.
                        int itemIndex = this.itemIndex;
                        if (collector.IsEmptyInstance || itemIndex == -1)
                            goto case ServerListRefreshState.None;
                        // Moves from the first visible row to the hovered row and past its top
                        // gap, giving Location.Y + itemIndex * 87 - viewportY + 9, the same y the
                        // full pass uses for that card.
                        float drawingBaseDyDelta = (itemIndex - startIndex) * (ITEM_HEIGHT + BORDER_HEIGHT);
                        drawingBaseDy += drawingBaseDyDelta + BORDER_HEIGHT;
                        // Button glyphs are drawn with grayscale text antialiasing, and ClearType
                        // is restored afterwards.
                        if (useClearType)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                        }
                        // Rows with an update entry only have the folder button, matching what
                        // OnMouseMove hit-tests. With isStandalone, each clip is cleared and
                        // refilled before redrawing and is marked dirty on its own.
                        if (installTasks.TryGetValue(items[itemIndex], out InstallTask task) && task != null)
                        {
                            DrawOpenFolderButton(context, drawingBaseDy, buttonState, true, collector);
                        }
                        else
                        {
                            DrawButtons(context, drawingBaseDy, buttonState, true, collector);
                        }
                        if (useClearType)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                        }
                        break;
                    }
                case ServerListRefreshState.None:
                case ServerListRefreshState.Full:
                    {
                        // ClearType needs an opaque backdrop to blend against, so it is dropped
                        // for the whole pass when BackColor is not fully opaque or the card brush
                        // is not an opaque solid brush.
                        bool isNeedToDisableClearType = useClearType && ((BackColor.A < 1) ? true :
                            (!(ItemBackBrush is D2D1SolidColorBrush _brush) || (_brush.Color.A < 1)));

                        if (isNeedToDisableClearType)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                        }

                        // When refresh state is `Full`, refresh the whole content.
                        Rect rect = ContentBounds;
                        // Reset before drawing; the assignment after the switch resets it again.
                        _refreshState = ServerListRefreshState.None;
                        context.Clear(BackColor);

                        // From here useClearType means ClearType is actually active, so the
                        // per-button mode switches below are skipped when the pass is already
                        // grayscale.
                        useClearType &= !isNeedToDisableClearType;

                        // j holds the hovered row, so only that card gets the hover or pressed
                        // button state. The loop stops at the last visible row or the last item,
                        // whichever comes first.
                        for (int i = startIndex, j = itemIndex; i <= endIndex && i < itemCount; i++)
                        {
                            LorriVo.Core.Server item = items[i];
                            // Each row adds its top gap before drawing and its height after, so
                            // drawingBaseDy advances 87 pixels per row.
                            drawingBaseDy += BORDER_HEIGHT;
                            context.FillRectangle(new RectangleF(Location.X + PADDING_WIDTH, drawingBaseDy, rect.Width - PADDING_WIDTH * 2, ITEM_HEIGHT), ItemBackBrush);
                            context.DrawText(item.ServerName, serverNameFormat, new RectangleF(Location.X + PADDING_WIDTH + 5, drawingBaseDy, rect.Width - PADDING_WIDTH * 2, 25), ItemForeBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                            // The cast relies on every contained server carrying a ServerMetaTag,
                            // which ServerCollection assigns on each insertion path.
                            if (((ServerMetaTag)item.Tag).IsRunningOnSystemStartup)
                            {
                                // IsEmpty is checked too, so an emptied layout is rebuilt. The
                                // layout width is unbounded, and the caption sits 23 pixels above
                                // the card's bottom edge.
                                if (descriptionLayout is null || descriptionLayout.IsEmpty)
                                {
                                    descriptionLayout = StaticResources.writeFactory.CreateTextLayout(LocalizationProviders.GetCurrentProvider()["server_list.auto_start_when_system_startup"], serverDescriptionTextFormat, float.MaxValue, 18);
                                }
                                context.DrawTextLayout(new PointF(Location.X + PADDING_WIDTH + 5, drawingBaseDy + ITEM_HEIGHT - 23), descriptionLayout, ItemDescriptionBrush, D2D1DrawTextOptions.Clip);
                            }
                            bool hasInstallTask = installTasks.TryGetValue(item, out InstallTask installTask);

                            // A null value counts as no update, and the stale entry is dropped.
                            if (hasInstallTask && installTask is null)
                            {
                                installTasks.Remove(item);
                                hasInstallTask = false;
                            }

                            // Marker tasks select fixed texts; a real task shows its percentage
                            // with up to two decimals, e.g. 42.5 as 42.5 and 100 as 100.
                            if (hasInstallTask)
                            {
                                string? versionString = ServerUtils.GetServerSoftwareName(item);
                                if (installTask == PrepareUpdateTask)
                                {
                                    versionString = string.Format(strings[1], versionString);
                                }
                                else if (installTask == FailedUpdateTask)
                                {
                                    versionString = string.Format(strings[2], versionString);
                                }
                                else
                                {
                                    versionString = string.Format(strings[3], versionString, installTask.InstallPercentage.ToString("0.##"));
                                }
                                context.DrawText(versionString, versionFormat, new RectangleF(Location.X + PADDING_WIDTH + 5, drawingBaseDy + 25, rect.Width - PADDING_WIDTH * 2 - 10, 18), ItemForeBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                                if (useClearType)
                                {
                                    context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                                }
                                // During an update the folder button only shows hover when the
                                // highlighted button is index 3.
                                DrawOpenFolderButton(context, drawingBaseDy, (j == i && buttonIndex == 3) ? buttonState : ButtonTriState.Normal, false);
                                if (useClearType)
                                {
                                    context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                                }
                            }
                            else
                            {
                                string? serverSoftwareName = ServerUtils.GetServerSoftwareName(item);
                                string serverVersion = item.GetReadableVersion();
                                string readableVersionStringFormat = strings[0];
                                // Without a software name the bare readable version is drawn;
                                // otherwise both go through localizedStrings[0].
                                serverVersion = (serverSoftwareName is null) ? serverVersion :
                                    (string.Format(readableVersionStringFormat, serverSoftwareName, serverVersion));
                                context.DrawText(serverVersion, versionFormat, new RectangleF(Location.X + PADDING_WIDTH + 5, drawingBaseDy + 25, rect.Width - PADDING_WIDTH * 2 - 10, 18), ItemForeBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                                if (useClearType)
                                {
                                    context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                                }
                                DrawButtons(context, drawingBaseDy, j == i ? buttonState : ButtonTriState.Normal, false);
                                if (useClearType)
                                {
                                    context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                                }
                            }
                            drawingBaseDy += ITEM_HEIGHT;
                        }

                        if (isNeedToDisableClearType)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                        }
                        // The full pass marks the whole content rectangle dirty.
                        collector.MarkAsDirty(in rect);
                        break;
                    }
            }

            _refreshState = ServerListRefreshState.None;
            return true;
        }

        /// <summary>
        /// Draws the folder icon where DrawButtons puts index 3: 108 pixels left of the right
        /// padding and 39 above the card bottom. The icon appears only when a handler is attached.
        /// In standalone mode the clip is first cleared to BackColor and refilled with the card
        /// brush, so a partial repaint erases the previous hover look.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DrawOpenFolderButton(D2D1DeviceContext context, float pointY, ButtonTriState buttonState, bool isStandalone, DirtyAreaCollector? collector = null)
        {
            RectF rectF = RectF.FromXYWH(ContentBounds.Right - PADDING_WIDTH - 108, pointY + ITEM_HEIGHT - 34 - 5, 34, 34);
            context.PushAxisAlignedClip(in rectF, D2D1AntialiasMode.Aliased);
            if (isStandalone)
            {
                context.Clear(BackColor);
                context.FillRectangle(rectF, ItemBackBrush);
            }
            if (eventHandlers[3] is not null)
                FontIconStorer.Instance.DrawOpenFolderButton(context, rectF.TopLeft, buttonState);
            context.PopAxisAlignedClip();
            collector?.MarkAsDirty((Rect)rectF);
        }

        /// <summary>
        /// Draws the remove button in the card's top-right corner and four icons 36 pixels apart
        /// along the bottom: launch at -36, settings at -72, folder at -108 and update at -144 from
        /// the right padding. Each appears only when its eventHandlers slot is set. These positions
        /// match the rectangles OnMouseMove hit-tests, so moving one means moving the other.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DrawButtons(D2D1DeviceContext context, float pointY, ButtonTriState buttonState, bool isStandalone, DirtyAreaCollector? collector = null)
        {
            D2D1ColorF backColor = BackColor;
            float iconY = pointY + ITEM_HEIGHT - 34 - 5;
            int buttonIndex = this.buttonIndex;
            ServerEventHandler?[] serverEventHandlers = this.eventHandlers;
            if (!(serverEventHandlers[0] is null))
            {
                RectF buttonRect = RectF.FromXYWH(ContentBounds.Right - PADDING_WIDTH - 26, pointY + 2, 24, 24);
                context.PushAxisAlignedClip(in buttonRect, D2D1AntialiasMode.Aliased);
                if (isStandalone)
                {
                    context.Clear(backColor);
                    context.FillRectangle(buttonRect, ItemBackBrush);
                }
                FontIconStorer.Instance.DrawRemoveButton(context, buttonRect.TopLeft, (buttonIndex == 0) ? buttonState : ButtonTriState.Normal);
                context.PopAxisAlignedClip();
                collector?.MarkAsDirty((Rect)buttonRect);
            }
            float initialX = ContentBounds.Right - PADDING_WIDTH - 144;
            // The clip spans from the update icon's left edge to the launch icon's right edge
            // (right - padding - 2), covering all four bottom icons as one region.
            RectF arrayRectangle = new RectF(initialX, iconY, ContentBounds.Right - PADDING_WIDTH - 36 + 34, iconY + 34);
            context.PushAxisAlignedClip(in arrayRectangle, D2D1AntialiasMode.Aliased);
            if (isStandalone)
            {
                context.Clear(backColor);
                context.FillRectangle(arrayRectangle, ItemBackBrush);
            }
            FontIconStorer iconStorer = FontIconStorer.Instance;
            if (!(serverEventHandlers[1] is null))
                iconStorer.DrawPlayButton(context, new PointF(initialX + 108, iconY), (buttonIndex == 1) ? buttonState : ButtonTriState.Normal);
            if (!(serverEventHandlers[2] is null))
                iconStorer.DrawSettingButton(context, new PointF(initialX + 72, iconY), (buttonIndex == 2) ? buttonState : ButtonTriState.Normal);
            if (!(serverEventHandlers[3] is null))
                iconStorer.DrawOpenFolderButton(context, new PointF(initialX + 36, iconY), (buttonIndex == 3) ? buttonState : ButtonTriState.Normal);
            if (!(serverEventHandlers[4] is null))
                iconStorer.DrawUpdateButton(context, new PointF(initialX, iconY), (buttonIndex == 4) ? buttonState : ButtonTriState.Normal);
            context.PopAxisAlignedClip();
            collector?.MarkAsDirty((Rect)arrayRectangle);
        }

        /// <summary>
        /// Hit-tests the pointer against rows and buttons, updates itemIndex, buttonIndex and the
        /// tooltip, and requests at most one repaint at the end.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);

            int mouseItem;
            ServerListRefreshState refreshState = ServerListRefreshState.None;
            PointF position = args.Location;
            Rect bounds = ContentBounds;

            LorriVo.Core.Server[]? items = searchResult;
            int itemCount;
            if (items is null)
                (items, itemCount) = Servers.UnwrapAndCount();
            else
                itemCount = items.Length;
            float viewportY = ViewportPoint.Y;
            if (bounds.Contains(position))
            {
                // relativeY is the pointer offset in surface coordinates. E.g. relativeY = 95
                // gives row 1 with remainder 8, inside the 9-pixel gap, so no row is hovered;
                // relativeY = 100 gives row 1 with remainder 13, which is a hit.
                float relativeY = args.Y + viewportY - bounds.Y;
                mouseItem = (int)(relativeY / (ITEM_HEIGHT + BORDER_HEIGHT));
                if (mouseItem >= itemCount)
                {
                    mouseItem = -1;
                }
                else if (relativeY % (ITEM_HEIGHT + BORDER_HEIGHT) <= BORDER_HEIGHT)
                {
                    mouseItem = -1;
                }
            }
            else
            {
                mouseItem = -1;
            }
            int prevIndex = buttonIndex;
            // Leaving every row only repaints when a button was highlighted.
            if (mouseItem < 0)
            {
                if (prevIndex > -1)
                {
                    buttonIndex = -1;
                    refreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                }
            }
            else
            {
                // This is the top of the row's gap in content coordinates; the button rectangles
                // add BORDER_HEIGHT to land on the card, matching where RenderContent draws them.
                float itemYBase = mouseItem * (ITEM_HEIGHT + BORDER_HEIGHT) + bounds.Y - viewportY;
                // A row with an update entry offers only the folder button.
                if (installTasks.ContainsKey(items[mouseItem]))
                {
                    RectangleF rectangle = new RectangleF(bounds.Right - PADDING_WIDTH - 108, itemYBase + ITEM_HEIGHT + BORDER_HEIGHT - 34 - 5, 34, 34);
                    if (eventHandlers[3] is not null && rectangle.Contains(position))
                    {
                        if (prevIndex != 3)
                        {
                            buttonIndex = 3;
                            refreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                        }
                    }
                    else if (prevIndex > -1)
                    {
                        buttonIndex = -1;
                        refreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                    }
                }
                else
                {
                    ServerEventHandler?[] serverEventHandlers = this.eventHandlers;
                    float opRightX = bounds.Right - PADDING_WIDTH;
                    bool changed = true;
                    // Index 0 is the remove button at the top-right; indices 1 to 4 sit along the
                    // bottom at opRightX - 36 * i, e.g. i = 3 puts the folder button 108 pixels
                    // in. Slots without a handler are skipped because nothing is drawn there.
                    for (int i = 0, len = serverEventHandlers.Length; i < len; i++)
                    {
                        if (serverEventHandlers[i] is null)
                        {
                            continue;
                        }
                        RectF rectangle;

                        if (i == 0)
                        {
                            rectangle = RectF.FromXYWH(opRightX - 26, itemYBase + BORDER_HEIGHT + 2, 24, 24);
                        }
                        else
                        {
                            rectangle = RectF.FromXYWH(opRightX - 36 * i, itemYBase + ITEM_HEIGHT + BORDER_HEIGHT - 34 - 5, 34, 34);
                        }
                        if (!rectangle.Contains(position))
                            continue;
                        changed = false;
                        // Staying on the same button needs no repaint or tooltip change.
                        if (prevIndex == i)
                            break;
                        buttonIndex = i;
                        Renderer.GetToolTip()?.SetToolTip(this, serverButtonToolTips[i]);
                        refreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                        break;
                    }
                    // changed stays true when no button contains the pointer; the highlight and
                    // tooltip are only cleared if a button was highlighted before.
                    if (changed && prevIndex != -1)
                    {
                        buttonIndex = -1;
                        Renderer.GetToolTip()?.SetToolTip(this, null);
                        refreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                    }
                }
            }
            // Moving to another row requires the old row's buttons to be reset too, so a pending
            // bar repaint becomes a full one. If no button state changed, no repaint is requested
            // even though the row changed.
            if (itemIndex != mouseItem)
            {
                itemIndex = mouseItem;
                if (refreshState == ServerListRefreshState.OnlySelectedItemButtonBar)
                    refreshState = ServerListRefreshState.Full;
            }

            RefreshState = refreshState;
        }

        /// <summary>
        /// Presses count only inside the content area; OnMouseUp only acts after such a press.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);

            if (!ContentBounds.Contains(args.Location))
            {
                return;
            }
            buttonPressed = true;
            if (buttonIndex > -1)
            {
                RefreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
            }
        }

        /// <summary>
        /// Releasing the left button over a highlighted button invokes that button's handler for
        /// the hovered server. Releasing the right button over a row with no button highlighted
        /// raises RequestServerContextMenu. The server is looked up again from the current result
        /// or collection and ignored when the index is out of range.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);

            if (!buttonPressed)
            {
                return;
            }
            buttonPressed = false;

            int buttonIndex = this.buttonIndex;
            if (buttonIndex > -1)
            {
                RefreshState = ServerListRefreshState.OnlySelectedItemButtonBar;
                if (args.Button == MouseButtons.Left)
                {
                    int itemIndex = this.itemIndex;
                    LorriVo.Core.Server[]? servers = searchResult;
                    int count;
                    if (servers is null)
                        (servers, count) = Servers.UnwrapAndCount();
                    else
                        count = servers.Length;
                    if (itemIndex >= 0 && itemIndex < count)
                    {
                        LorriVo.Core.Server server = servers[itemIndex];
                        ServerEventHandler?[] eventHandlers = this.eventHandlers;
                        if (installTasks.ContainsKey(servers[itemIndex]))
                        {
                            // When server is updating, only open folder button is available.
                            if (buttonIndex == 3)
                                eventHandlers[3]?.Invoke(this, server);
                            return;
                        }
                        else if (buttonIndex < eventHandlers.Length)
                        {
                            eventHandlers[buttonIndex]?.Invoke(this, server);
                            return;
                        }
                    }
                }
            }
            else if (args.Button == MouseButtons.Right && buttonIndex == -1)
            {
                int itemIndex = this.itemIndex;
                LorriVo.Core.Server[]? servers = searchResult;
                int count;
                if (servers is null)
                    (servers, count) = Servers.UnwrapAndCount();
                else
                    count = servers.Length;
                if (itemIndex >= 0 && itemIndex < count)
                {
                    LorriVo.Core.Server server = servers[itemIndex];
                    RequestServerContextMenu?.Invoke(this, server);
                }
            }
        }

        /// <summary>
        /// Releases the name and version text formats, then runs the base cleanup.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            serverNameFormat.Dispose();
            serverVersionTextFormat.Dispose();

            base.DisposeCore(disposing);
        }

        /// <summary>
        /// Each button event adds to a fixed slot of eventHandlers (0 remove, 1 launch, 2 settings,
        /// 3 folder, 4 update). A slot with no subscriber hides its button and disables its hit
        /// area.
        /// </summary>
        public event ServerEventHandler? RequestServerRemove
        {
            add
            {
                eventHandlers[0] += value;
            }
            remove
            {
                eventHandlers[0] -= value;
            }
        }
        public event ServerEventHandler? RequestServerLaunch
        {
            add
            {
                eventHandlers[1] += value;
            }
            remove
            {
                eventHandlers[1] -= value;
            }
        }
        public event ServerEventHandler? RequestServerSetting
        {
            add
            {
                eventHandlers[2] += value;
            }
            remove
            {
                eventHandlers[2] -= value;
            }
        }
        public event ServerEventHandler? RequestOpenServerFolder
        {
            add
            {
                eventHandlers[3] += value;
            }
            remove
            {
                eventHandlers[3] -= value;
            }
        }
        public event ServerEventHandler? RequestServerUpdate
        {
            add
            {
                eventHandlers[4] += value;
            }
            remove
            {
                eventHandlers[4] -= value;
            }
        }
        /// <summary>
        /// Raised on a right-button release over a row when no button is highlighted.
        /// </summary>
        public event ServerEventHandler? RequestServerContextMenu;

        /// <summary>
        /// The constructor replaces these keys with translated tooltip text; the order must match
        /// eventHandlers.
        /// </summary>
        private readonly string[] serverButtonToolTips = new string[] { "remove_server", "launch_server", "setting_server", "open_server_folder", "update_server" };
        private readonly ServerEventHandler?[] eventHandlers = new ServerEventHandler?[5];
        /// <summary>
        /// Maps a server to its running task or a marker task. The presence of an entry switches
        /// the card to update mode in drawing, hit-testing and clicks.
        /// </summary>
        private readonly Dictionary<LorriVo.Core.Server, InstallTask> installTasks = new Dictionary<LorriVo.Core.Server, InstallTask>();
        /// <summary>
        /// -1 means no button is highlighted; otherwise it indexes eventHandlers and
        /// serverButtonToolTips.
        /// </summary>
        private int buttonIndex = -1;
        /// <summary>
        /// Translated in place by the constructor. Slot 0 is the version format taking software
        /// name and version; 1 and 2 are the preparing and failed texts taking the software name; 3
        /// is the progress text taking name and percentage.
        /// </summary>
        private readonly string[] localizedStrings = new string[] { "server_list.server_version.format", "server_list.server_version.prepare_update", "server_list.server_version.update_failed", "server_list.server_version.update_progress" };
        /// <summary>
        /// Hovered row index into the currently shown array (search result or collection), or -1.
        /// </summary>
        private int itemIndex = -1;

        /// <summary>
        /// Only an actual change of the flag triggers a full repaint; servers without a
        /// ServerMetaTag are ignored.
        /// </summary>
        public void SetServerStartupRunningState(LorriVo.Core.Server server, bool state)
        {
            if (server.Tag is ServerMetaTag core && core.IsRunningOnSystemStartup != state)
            {
                core.IsRunningOnSystemStartup = state;
                RefreshState = ServerListRefreshState.Full;
            }
        }

        /// <summary>
        /// True only for a real entry below 100 percent; a missing or null entry counts as not
        /// updating.
        /// </summary>
        public bool IsServerUpdating(LorriVo.Core.Server server)
        {
            return installTasks.TryGetValue(server, out InstallTask? task)
                && (task is not null && task.InstallPercentage < 100);
        }

        /// <summary>
        /// Stops the stored task if there is one and removes its entry. Update is called directly;
        /// with the state still None, RenderContent takes the full drawing branch, since None and
        /// Full share it.
        /// </summary>
        public void StopServerUpdate(LorriVo.Core.Server server)
        {
            var installTasks = this.installTasks;
            if (!installTasks.TryGetValue(server, out var installTask))
                return;
            installTask?.Stop();
            installTasks.Remove(server);
            Update();
        }


        /// <summary>
        /// Each scroll-bar button click moves the view by 10 units.
        /// </summary>
        protected override void OnScrollBarUpButtonClicked()
        {
            Scrolling(-10);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling(10);
        }

        /// <summary>
        /// Order matters: the RefreshState setter compares these values, so a larger value must
        /// mean more drawing.
        /// </summary>
        private enum ServerListRefreshState
        {
            None,
            OnlySelectedItemButtonBar,
            Full
        }

        /// <summary>
        /// Owns the servers shown by the list. Every insert path assigns a fresh ServerMetaTag and
        /// subscribes to name and version changes; every removal path clears the tag and
        /// unsubscribes, so rendering can rely on any contained server's tag. Each mutation raises
        /// ServerListChanged once, and AddRange raises it once for the whole batch.
        /// </summary>
        public sealed class ServerCollection : IList<LorriVo.Core.Server>
        {
            public event EventHandler? ServerListChanged;

            /// <summary>
            /// Readers of the array from Unwrap bound their loops by the count from UnwrapAndCount,
            /// not by the array length.
            /// </summary>
            private readonly UnwrappableList<LorriVo.Core.Server> _list = new UnwrappableList<LorriVo.Core.Server>(4);

            public int Count => _list.Count;

            public bool IsReadOnly => _list.IsReadOnly;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public LorriVo.Core.Server[] Unwrap()
            {
                return _list.Unwrap();
            }

            public LorriVo.Core.Server this[int index]
            {
                get => _list[index];
                set
                {
                    Replace(index, value);
                }
            }

            /// <summary>
            /// The tag is set after insertion and before the change event, so listeners never see
            /// an untagged server.
            /// </summary>
            public void Insert(int index, LorriVo.Core.Server item)
            {
                _list.Insert(index, item);
                item.Tag = new ServerMetaTag(item);
                item.ServerNameChanged += Server_ServerNameChanged;
                item.ServerVersionChanged += Server_ServerVersionChanged;
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void Add(LorriVo.Core.Server item)
            {
                _list.Add(item);
                item.Tag = new ServerMetaTag(item);
                item.ServerNameChanged += Server_ServerNameChanged;
                item.ServerVersionChanged += Server_ServerVersionChanged;
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Tags and subscribes each server as it is added, then raises ServerListChanged once,
            /// so a large batch causes a single re-search and repaint.
            /// </summary>
            public void AddRange(IList<LorriVo.Core.Server> collection)
            {
                for (int i = collection.Count, j = 0; j < i; j++)
                {
                    LorriVo.Core.Server server = collection[j];
                    server.Tag = new ServerMetaTag(server);
                    server.ServerNameChanged += Server_ServerNameChanged;
                    server.ServerVersionChanged += Server_ServerVersionChanged;
                    _list.Add(server);
                }
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// The change event is raised even when the server was not found.
            /// </summary>
            public bool Remove(LorriVo.Core.Server item)
            {
                bool result = _list.Remove(item);
                if (result)
                {
                    item.Tag = null;
                    item.ServerNameChanged -= Server_ServerNameChanged;
                    item.ServerVersionChanged -= Server_ServerVersionChanged;
                }
                ServerListChanged?.Invoke(this, EventArgs.Empty);
                return result;
            }

            /// <summary>
            /// Reads the item first so it can still be untagged and unsubscribed after removal.
            /// </summary>
            public void RemoveAt(int index)
            {
                LorriVo.Core.Server item = _list[index];
                _list.RemoveAt(index);
                item.Tag = null;
                item.ServerNameChanged -= Server_ServerNameChanged;
                item.ServerVersionChanged -= Server_ServerVersionChanged;
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Does nothing, and raises no event, when oldServer is not in the list. Otherwise the
            /// old server loses its tag and subscriptions, and the new one takes its slot.
            /// </summary>
            public void Replace(LorriVo.Core.Server oldServer, LorriVo.Core.Server server)
            {
                int index = _list.IndexOf(oldServer);
                if (index < 0)
                {
                    return;
                }
                oldServer.Tag = null;
                oldServer.ServerNameChanged -= Server_ServerNameChanged;
                oldServer.ServerVersionChanged -= Server_ServerVersionChanged;
                _list[index] = server;
                server.Tag = new ServerMetaTag(server);
                server.ServerNameChanged += Server_ServerNameChanged;
                server.ServerVersionChanged += Server_ServerVersionChanged;
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Used by the indexer setter; performs the same swap as the other overload, but by
            /// position.
            /// </summary>
            public void Replace(int index, LorriVo.Core.Server server)
            {
                LorriVo.Core.Server oldServer = _list[index];

                oldServer.Tag = null;
                oldServer.ServerNameChanged -= Server_ServerNameChanged;
                oldServer.ServerVersionChanged -= Server_ServerVersionChanged;
                _list[index] = server;
                server.Tag = new ServerMetaTag(server);
                server.ServerNameChanged += Server_ServerNameChanged;
                server.ServerVersionChanged += Server_ServerVersionChanged;
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Name and version changes re-raise ServerListChanged, so the search, which matches on
            /// both, is re-run.
            /// </summary>
            private void Server_ServerNameChanged(object? sender, EventArgs e)
            {
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            private void Server_ServerVersionChanged(object? sender, EventArgs e)
            {
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public int IndexOf(LorriVo.Core.Server item)
            {
                return _list.IndexOf(item);
            }

            /// <summary>
            /// Untags and unsubscribes every server before emptying the list, then raises the event
            /// once.
            /// </summary>
            public void Clear()
            {
                foreach (LorriVo.Core.Server item in _list)
                {
                    item.Tag = null;
                    item.ServerNameChanged -= Server_ServerNameChanged;
                    item.ServerVersionChanged -= Server_ServerVersionChanged;
                }
                _list.Clear();
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public bool Contains(LorriVo.Core.Server item)
            {
                return _list.Contains(item);
            }

            public void CopyTo(LorriVo.Core.Server[] array, int arrayIndex)
            {
                _list.CopyTo(array, arrayIndex);
            }

            public IEnumerator<LorriVo.Core.Server> GetEnumerator()
            {
                return _list.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable)_list).GetEnumerator();
            }

            /// <summary>
            /// Returns the backing array together with the live count in one call; the list's
            /// rendering, hit-testing and search code use it.
            /// </summary>
            public (LorriVo.Core.Server[] array, int length) UnwrapAndCount()
            {
                return new(_list.Unwrap(), _list.Count);
            }

            public LorriVo.Core.Server? Find(Predicate<LorriVo.Core.Server> predicate)
            {
                return _list.Find(predicate);
            }
        }

        /// <summary>
        /// Signature for the button and context-menu events: sender is the list, and server is the
        /// row acted on.
        /// </summary>
        public delegate void ServerEventHandler(ServerList sender, LorriVo.Core.Server server);
    }
}
