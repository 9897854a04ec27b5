/*
 * Shows a scrollable, searchable list of servers. Each server is drawn as a card with name and
 * version text, a remove button in the top-right corner and a four-slot button bar in the
 * bottom-right corner, and clicks on those buttons become Request events. The nested
 * ServerCollection holds the servers and raises add, remove, clear and change events. The list
 * answers them by keeping one RenderItem per server with cached DirectWrite layouts, rerunning the
 * active search and recomputing the scroll height. Mouse handlers hit-test cards and buttons and
 * queue a partial or full redraw through a shared pending-state field that RenderContent consumes.
 * Update tasks started through DoServerUpdate are tracked per server, so the card shows progress
 * or failure text instead of the version and offers only the open-folder button.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using LorriVo.Common;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Threading;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Properties;
using LorriVo.Windows.Servers;

using FileDialog = LorriVo.Windows.Native.ObjectModels.FileDialog;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class ServerList : ScrollableElementBase, IGlobalMouseEvents
    {
        /// <summary>
        /// Signature shared by the per-button request events; the second argument is the server
        /// whose card was clicked.
        /// </summary>
        public delegate void ServerEventHandler(ServerList sender, Server server);

        /// <summary>
        /// Pending redraw level, ordered so a higher value covers a lower one:
        /// OnlySelectedItemButtonBar repaints just the hovered card's remove button and button bar,
        /// while Full repaints every visible card.
        /// </summary>
        private enum UpdateState
        {
            None = 0,
            OnlySelectedItemButtonBar = 1,
            Full = 2
        }

        /// <summary>
        /// Sentinel tasks stored in _installTasks in place of a real task; RenderContent compares
        /// against them by reference to choose the prepare text or the failure text instead of a
        /// percentage.
        /// </summary>
        public static readonly InstallTask PrepareUpdateTask = new InstallTask(null, null, (_, _) => default);
        public static readonly InstallTask FailedUpdateTask = new InstallTask(null, null, (_, _) => default);

        /// <summary>
        /// Suffixes joined to ThemePrefix in ApplyThemeCore; each name's position is the _brushes
        /// index used elsewhere: 0 background, 1 to 3 card fill, text and description, 4 to 6 bar
        /// buttons normal, hovered and pressed, 7 to 9 remove button normal, hovered and pressed.
        /// </summary>
        private static readonly string[] _brushNames = new string[]
        {
            "back",
            "item.back", "item.fore", "item.fore.description",
            "button", "button.hovered", "button.pressed",
            "removeButton", "removeButton.hovered", "removeButton.pressed"
        };
        /// <summary>
        /// Glyph code points tried first for the five button icons, in the same slot order as
        /// _eventHandlers; _controlBarIconUnicodes_Symbol is the fallback set for the same slots.
        /// </summary>
        private static readonly uint[] _controlBarIconUnicodes_Fluent = new uint[]
        {
            59579,
            62896,
            63664,
            60709,
            59255
        };
        private static readonly uint[] _controlBarIconUnicodes_Symbol = new uint[]
        {
            57606,
            57602,
            57621,
            57736,
            57673
        };

        /// <summary>
        /// Handler slots by button: 0 remove, 1 launch, 2 setting, 3 open folder, 4 update.
        /// _controlBarIcons, _serverButtonToolTips and _buttonIndex use the same numbering, and a
        /// slot with no subscriber hides its button and turns off its hit test.
        /// </summary>
        private readonly ServerEventHandler[] _eventHandlers;
        private readonly FontIcon[] _controlBarIcons;

        /// <summary>
        /// Cached text layouts per server, kept in step with Servers by the collection event
        /// handlers below.
        /// </summary>
        private readonly ConcurrentDictionary<Server, RenderItem> _renderItems;
        /// <summary>
        /// Servers with an update running, or holding a sentinel task while the prepare or failure
        /// text is shown; any entry switches the card into update mode.
        /// </summary>
        private readonly ConcurrentDictionary<Server, InstallTask> _installTasks;
        private readonly D2D1Brush[] _brushes;
        /// <summary>
        /// Holds localization keys at first and is overwritten in place with the translated strings
        /// in the constructor: 0 version format, 1 prepare text, 2 failure text, 3 progress text, 4
        /// startup description.
        /// </summary>
        private readonly string[] _localizedStrings;
        private readonly string[] _serverButtonToolTips;
        private readonly CoreWindow _window;

        /// <summary>
        /// Null means no filter, so the full Servers list is shown; an empty array means a filter
        /// with no match, so nothing is shown.
        /// </summary>
        private Server[]? _searchResult;
        private string? _searchString;
        /// <summary>
        /// Single shared layout for the startup description; RenderContent takes it out of the
        /// field for each draw and puts it back afterwards.
        /// </summary>
        private DWriteTextLayout? _descriptionTextLayout;
        /// <summary>
        /// Tallest measured text block of any card, rounded up; callers add the constant padding,
        /// the button bar height and the gap themselves.
        /// </summary>
        private int _itemHeight;
        /// <summary>
        /// Pending UpdateState written by Update(UpdateState) and read and reset by RenderContent.
        /// </summary>
        private int _refreshState;
        /// <summary>
        /// Hovered button slot on the hovered card, or -1 when no button is hovered.
        /// </summary>
        private int _buttonIndex;
        /// <summary>
        /// Index of the hovered card within whichever array is shown (search result or full list),
        /// or -1.
        /// </summary>
        private int _itemIndex;
        private bool _buttonPressed;

        public ServerCollection Servers { get; }

        /// <summary>
        /// Each Request event is kept in its own _eventHandlers slot, so rendering and hit testing
        /// can check whether anyone listens to a given button.
        /// </summary>
        public event ServerEventHandler RequestServerRemove
        {
            add
            {
                _eventHandlers[0] += value;
            }
            remove
            {
                _eventHandlers[0] -= value;
            }
        }

        public event ServerEventHandler RequestServerLaunch
        {
            add
            {
                _eventHandlers[1] += value;
            }
            remove
            {
                _eventHandlers[1] -= value;
            }
        }

        public event ServerEventHandler RequestServerSetting
        {
            add
            {
                _eventHandlers[2] += value;
            }
            remove
            {
                _eventHandlers[2] -= value;
            }
        }

        public event ServerEventHandler RequestOpenServerFolder
        {
            add
            {
                _eventHandlers[3] += value;
            }
            remove
            {
                _eventHandlers[3] -= value;
            }
        }

        public event ServerEventHandler RequestServerUpdate
        {
            add
            {
                _eventHandlers[4] += value;
            }
            remove
            {
                _eventHandlers[4] -= value;
            }
        }

        /// <summary>
        /// Raised on a right-click over a card when no button is hovered.
        /// </summary>
        public event ServerEventHandler? RequestServerContextMenu = null;

        /// <summary>
        /// Relays ValidateFailed from running update tasks.
        /// </summary>
        public event ValidateFailedEventHandler ServerUpdateVerifyFailed = default;

        public ServerList(CoreWindow window)
            : base(window, "app.serverList", "app.serverList.scrollBar")
        {
            _serverButtonToolTips = new string[]
            {
                "remove_server", "launch_server", "setting_server",
                "open_server_folder", "update_server"
            };
            _brushes = new D2D1Brush[_brushNames.Length];
            _eventHandlers = new ServerEventHandler[5];
            _controlBarIcons = new FontIcon[5];
            _renderItems = new ConcurrentDictionary<Server, RenderItem>();
            _installTasks = new ConcurrentDictionary<Server, InstallTask>();
            // The order of these keys must match the indexes read by GetServerVersionForDisplay,
            // DoSearch and RenderContent.
            _localizedStrings = new string[]
            {
                "server_list.server_version.format",
                "server_list.server_version.prepare_update",
                "server_list.server_version.update_failed",
                "server_list.server_version.update_progress",
                "server_list.auto_start_when_system_startup"
            };

            _window = window;

            // The collection is created here and connected only through its events, so every
            // change made through Servers updates the render items, the search result and the
            // scroll height.
            ServerCollection servers = new ServerCollection();
            servers.ServerListChanged += Servers_ServerListChanged;
            servers.ServerAdded += Servers_ServerAdded;
            servers.ServerRemoved += Servers_ServerRemoved;
            servers.ServerListCleared += Servers_ServerListCleared;
            Servers = servers;

            ScrollBarType = ScrollBarType.AutoVertial;
            // -1 means nothing is hovered; OnMouseMove assigns real indexes.
            _buttonIndex = -1;
            _itemIndex = -1;
            string[] localizedStrings = _localizedStrings, serverButtonToolTips = _serverButtonToolTips;
            ILocalizationProvider provider = LocalizationProviders.GetCurrentProvider();
            for (int i = 0, length = localizedStrings.Length; i < length; i++)
            {
                localizedStrings[i] = provider[localizedStrings[i]];
            }
            for (int i = 0, length = serverButtonToolTips.Length; i < length; i++)
            {
                // For example, "launch_server" becomes the key
                // "server_list.launch_server.tooltip".
                serverButtonToolTips[i] = provider["server_list." + serverButtonToolTips[i] + ".tooltip"];
            }
            FontIconFactory factory = FontIconFactory.Instance;
            FontIcon?[] icons = _controlBarIcons;
            SizeF removeButtonIconSize = Constants.ServerListRemoveButtonIconSize;
            uint[] fluentIcons = _controlBarIconUnicodes_Fluent, symbolIcons = _controlBarIconUnicodes_Symbol;
            // The remove icon falls back through three fonts; if all three fail, slot 0 stays
            // null.
            if (factory.TryCreateFluentUIFontIcon(fluentIcons[0], removeButtonIconSize, out FontIcon icon))
            {
                icons[0] = icon;
            }
            else if (factory.TryCreateSegoeSymbolFontIcon(symbolIcons[0], removeButtonIconSize, out icon))
            {
                icons[0] = icon;
            }
            else if (factory.TryCreateWebdingsFontIcon(61554, removeButtonIconSize, out icon))
            {
                icons[0] = icon;
            }
            SizeF controlBarIconSize = Constants.ServerListButtonIconSize;
            fluentIcons = _controlBarIconUnicodes_Fluent;
            symbolIcons = _controlBarIconUnicodes_Symbol;
            // Slots 1 to 4 try only two fonts, at the bar icon size rather than the remove icon
            // size.
            for (int i = 1; i < 5; ++i)
            {
                if (factory.TryCreateFluentUIFontIcon(fluentIcons[i], controlBarIconSize, out icon))
                {
                    icons[i] = icon;
                }
                else if (factory.TryCreateSegoeSymbolFontIcon(symbolIcons[i], controlBarIconSize, out icon))
                {
                    icons[i] = icon;
                }
            }
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            // Scroll bar resources are read under the app.serverList.scrollBar names by
            // redirecting the base scroll bar prefix.
            base.ApplyThemeCore(new RedirectedThemeResourceProvider(provider, DefaultPrefixForScrollBar, "app.serverList.scrollBar"));
            string brushName = ThemePrefix + '.';
            var controlBrushes = _brushes;
            for (int i = 0, j = controlBrushes.Length; i < j; i++)
            {
                ref var brushRef = ref controlBrushes[i];
                string brushFullName = brushName + _brushNames[i];
                // A cloned brush is preferred so this control holds its own copy; if cloning
                // yields null, the provider's instance is used. A missing key leaves null in the
                // slot after the swap.
                D2D1Brush? newBrush = provider.TryGetBrush(brushFullName, out var res) ? res.CloneOrNull() ?? res : null;
                DisposeHelper.SwapDispose(ref brushRef, newBrush);
            }
            string fontName = provider.FontName;
            using (var titleFormat = SharedResources.DWriteFactory.CreateTextFormat(fontName, 12.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                titleFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                titleFormat.TextAlignment = DWriteTextAlignment.Leading;
                titleFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                // The description layout is rebuilt with the new font at size 12 and unlimited
                // width; RenderContent narrows MaxWidth for each card.
                DisposeHelper.SwapDisposeInterlocked(ref _descriptionTextLayout, GraphicsUtils.CreateCustomTextLayout(_localizedStrings[4], titleFormat, float.PositiveInfinity));
                var renderItems = _renderItems;
                // The name and version formats are created lazily, so no format objects are made
                // when there are no render items; GetValueDirectly afterwards returns only those
                // actually created, for disposal.
                var nameFormat = new LazyTinyRef<DWriteTextFormat>(() =>
                {
                    DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, 18.0f,
                        DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                    format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                    format.TextAlignment = DWriteTextAlignment.Leading;
                    format.WordWrapping = DWriteWordWrapping.NoWrap;
                    return format;
                });
                var versionFormat = new LazyTinyRef<DWriteTextFormat>(() =>
                {
                    DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, 13.0f,
                        DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                    format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                    format.TextAlignment = DWriteTextAlignment.Leading;
                    format.WordWrapping = DWriteWordWrapping.NoWrap;
                    return format;
                });
                float maxHeight = 0.0f;
                foreach (var item in renderItems.Values)
                {
                    // Every card rebuilds its layouts from the new fonts, and the tallest result
                    // sets the shared card height.
                    float height = item.ApplyFormatsAndReturnPreferredHeight(nameFormat.Value, versionFormat.Value);
                    if (maxHeight < height)
                    {
                        maxHeight = height;
                    }
                }
                nameFormat.GetValueDirectly()?.Dispose();
                versionFormat.GetValueDirectly()?.Dispose();

                // Rounds up: 41.2 becomes 42, and 41.0 stays 41.
                int itemHeight = (int)maxHeight + (maxHeight > (int)maxHeight ? 1 : 0);
                // Written atomically because CreateRenderItem raises it and RenderContent and
                // OnMouseMove read it.
                Interlocked.Exchange(ref _itemHeight, itemHeight);
                RecalulateHeight(itemHeight);
            }
        }

        /// <summary>
        /// The background uses brush slot 0 whether the control is enabled or not.
        /// </summary>
        protected override D2D1Brush GetBackBrush() => _brushes[0];

        protected override D2D1Brush GetBackDisabledBrush() => _brushes[0];

        /// <summary>
        /// Sets the scrollable surface height from the shown item count. Each slot is the text
        /// height plus 12 padding, 34 for the button bar and a 6 gap, and one trailing 6 gap is
        /// added. For itemHeight 40 and 3 servers: (40 + 52) * 3 + 6 = 282. A zero height or an
        /// empty list, including an empty search result, gives an empty surface.
        /// </summary>
        private void RecalulateHeight(int itemHeight)
        {
            if (itemHeight <= 0.0f)
            {
                SurfaceSize = Size.Empty;
                return;
            }
            int count = _searchResult?.Length ?? Servers.Count;
            if (count <= 0)
            {
                SurfaceSize = Size.Empty;
                return;
            }
            itemHeight += 12 + 34 + 6;
            SurfaceSize = new Size(0, itemHeight * count + 6);
        }

        private string GetServerVersionForDisplay(Server server)
        {
            return GetServerVersionForDisplay(server, _localizedStrings[0]);
        }

        /// <summary>
        /// With a known software name, format receives it as argument 0 and the readable version as
        /// argument 1; otherwise the bare version is returned.
        /// </summary>
        private string GetServerVersionForDisplay(Server server, string format)
        {
            string? serverSoftwareName = ServerUtils.GetServerSoftwareName(server);
            string? serverVersion = server.GetReadableVersion();
            if (!string.IsNullOrEmpty(serverSoftwareName))
            {
                return string.Format(format, serverSoftwareName, serverVersion);
            }
            return serverVersion;
        }

        /// <summary>
        /// TryAdd ignores a server that already has a render item.
        /// </summary>
        private void Servers_ServerAdded(object sender, Server e)
        {
            _ = _renderItems.TryAdd(e, CreateRenderItem(e));
        }

        private void Servers_ServerRemoved(object sender, Server e)
        {
            _ = _renderItems.TryRemove(e, out _);
        }

        private void Servers_ServerListCleared(object sender, EventArgs e)
        {
            _renderItems.Clear();
        }

        /// <summary>
        /// Any change can add, remove or rename servers, so the filter is recomputed before the
        /// height and the text layouts.
        /// </summary>
        private void Servers_ServerListChanged(object sender, EventArgs e)
        {
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            Refresh();
        }

        /// <summary>
        /// Starts an update for server and tracks it in _installTasks. Returns null when no task
        /// could be generated or the server already has an entry; in that case the card shows the
        /// failure text for about one second.
        /// </summary>
        public InstallTask? DoServerUpdate(Server server)
        {
            var installTasks = _installTasks;
            InstallTask? task = server.GenerateUpdateServerTask();
            if (task is null || !installTasks.TryAdd(server, task))
            {
                // The entry is overwritten with the failure sentinel and removed again by the
                // delayed continuation.
                installTasks[server] = FailedUpdateTask;
                Update(UpdateState.Full);
                Task.Delay(1000).ContinueWith(x =>
                {
                    if (!x.IsCompleted)
                    {
                        return;
                    }
                    _ = installTasks.TryRemove(server, out _);
                    Update(UpdateState.Full);
                });
                return null;
            }
            // These handlers feed progress, failures and completion into the card display; the
            // continuation removes them once the StartAsync task ends, whatever its outcome.
            task.PercentageChanged += InstallTask_PercentageChanged;
            task.ValidateFailed += InstallTask_ValidateFailed;
            task.InstallFinished += InstallTask_InstallFinished;
            task.InstallFailed += InstallTask_InstallFailed;
            if (task is ExtraFeaturedInstallTask extraTask)
            {
                extraTask.FileChoose += ExtraTask_FileChoose;
            }
            Update(UpdateState.Full);
            task.StartAsync(false).ContinueWith(_ =>
            {
                task.PercentageChanged -= InstallTask_PercentageChanged;
                task.ValidateFailed -= InstallTask_ValidateFailed;
                task.InstallFinished -= InstallTask_InstallFinished;
                task.InstallFailed -= InstallTask_InstallFailed;
                if (task is ExtraFeaturedInstallTask extraTask)
                {
                    extraTask.FileChoose -= ExtraTask_FileChoose;
                }
            });
            return task;
        }

        /// <summary>
        /// Every progress step redraws all visible cards, because the percentage text sits in each
        /// card's version line.
        /// </summary>
        private void InstallTask_PercentageChanged(object sender, EventArgs e)
        {
            Update(UpdateState.Full);
        }

        /// <summary>
        /// Forwarded unchanged, with the task as sender.
        /// </summary>
        private void InstallTask_ValidateFailed(object? sender, ValidateFailedCallbackEventArgs e) => ServerUpdateVerifyFailed?.Invoke(sender, e);

        /// <summary>
        /// Completion removes the entry so the card shows its buttons again, then saves the server;
        /// Refresh rebuilds the text layouts so a changed version appears. Exceptions from
        /// SaveServer are swallowed and do not stop the refresh.
        /// </summary>
        private void InstallTask_InstallFinished(object sender, EventArgs e)
        {
            if (sender is not InstallTask task)
            {
                return;
            }
            _ = _installTasks.TryRemove(task.Owner, out _);
            try
            {
                task.Owner.SaveServer();
            }
            catch (Exception)
            {
            }
            Refresh();
        }

        /// <summary>
        /// Replaces the real task with the failure sentinel and shows the failure text for about
        /// one second, then removes the entry and redraws.
        /// </summary>
        private void InstallTask_InstallFailed(object sender, EventArgs e)
        {
            if (sender is not InstallTask task)
            {
                return;
            }
            _installTasks[task.Owner] = FailedUpdateTask;
            Update(UpdateState.Full);
            Task.Delay(1000).ContinueWith(_delayTask =>
            {
                if (!_delayTask.IsCompleted)
                {
                    return;
                }
                _ = _installTasks.TryRemove(task.Owner, out _);
                Update(UpdateState.Full);
            });
        }

        /// <summary>
        /// The file-choice request is passed to ChooseFileCallback through _window.Invoke, so the
        /// dialog is created and shown from the window's thread.
        /// </summary>
        private void ExtraTask_FileChoose(object? sender, ExtraFeaturedInstallTask.FileChooseCallbackEventArgs e)
            => _window.Invoke(new Action<ExtraFeaturedInstallTask.FileChooseCallbackEventArgs>(ChooseFileCallback), e);

        /// <summary>
        /// Shows a file-open dialog that accepts only existing file-system files and uses the
        /// filter from callbackEventArgs, opened at InitialDirectory when a shell item can be made
        /// for it. SetFilename is called only when the user confirms and a result item exists; on
        /// cancel, the callback arguments are left unchanged.
        /// </summary>
        private void ChooseFileCallback(ExtraFeaturedInstallTask.FileChooseCallbackEventArgs callbackEventArgs)
        {
            FileDialog dialog = ComObject.CoCreateInstance<FileDialog>(in FileDialog.CLSID_FileOpenDialog, in FileDialog.IID_FileOpenDialog, true);
            dialog.SetOptions(dialog.GetOptions() | FileOpenDialogOptions.ForceFileSystem | FileOpenDialogOptions.FileMustExists);
            FileDialogHelper.SetDialogFilters(dialog, callbackEventArgs.FileTypeName, callbackEventArgs.FileTypeFilter);
            ShellItem? initialDirectoryItem = ShellItem.Create(callbackEventArgs.InitialDirectory, false);
            if (initialDirectoryItem is not null)
            {
                dialog.SetFolder(initialDirectoryItem);
                // The folder item is disposed right after SetFolder; the variable is reused below
                // for the chosen result.
                initialDirectoryItem.Dispose();
            }
            if (!dialog.Show(_window.Handle))
            {
                dialog.Dispose();
                return;
            }
            if ((initialDirectoryItem = dialog.GetResult()) is null)
            {
                dialog.Dispose();
                return;
            }
            // Asks for the file-system path of the selected item.
            string? filename = initialDirectoryItem.GetDisplayName(ShellItemGetDisplayName.FileSystemPath);
            initialDirectoryItem.Dispose();
            dialog.Dispose();

            callbackEventArgs.SetFilename(filename);
        }

        /// <summary>
        /// Rebuilds each card's layouts with the formats of its own current layouts, which picks up
        /// new names and versions; an item without layouts gets null formats and is left unchanged.
        /// A full redraw is then queued.
        /// </summary>
        public void Refresh()
        {
            foreach (RenderItem item in _renderItems.Values)
            {
                item.ApplyFormatsAndReturnPreferredHeight(item);
            }
            Update(UpdateState.Full);
        }

        /// <summary>
        /// Stores the filter, recomputes the result and the height, and jumps back to the top,
        /// because the old scroll position may lie past the end of the filtered list.
        /// </summary>
        public void Search(string? searchString)
        {
            _searchString = searchString;
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            ScrollToStart();
            Refresh();
        }

        /// <summary>
        /// The search text is cleared and the result is recomputed, so the full list shows again.
        /// </summary>
        public void EndSearch()
        {
            _searchString = null;
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            Refresh();
        }

        /// <summary>
        /// Filters Servers by case-insensitive substring on the name or on the displayed version
        /// string, built with the same format as GetServerVersionForDisplay. Blank or
        /// whitespace-only input, or an empty collection, clears the filter to null. Example: "
        /// abc " is trimmed to "abc" and matches a server named "My ABC server".
        /// </summary>
        private void DoSearch()
        {
            string? searchString = _searchString;
            if (string.IsNullOrEmpty(searchString))
            {
                _searchResult = null;
                return;
            }
            searchString = searchString.Trim();
            if (string.IsNullOrEmpty(searchString))
            {
                _searchResult = null;
                return;
            }
            (Server[] array, int length) = Servers.UnwrapAndCount();
            if (length > 0)
            {
                // The initial capacity of half the list is only a size guess.
                List<Server> result = new List<Server>(length / 2);
                string localizedForValue = _localizedStrings[0];
                for (int i = 0; i < length; ++i)
                {
                    Server server = array[i];
                    if (server.ServerName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(server);
                        continue;
                    }
                    string? serverSoftwareName = ServerUtils.GetServerSoftwareName(server);
                    string? serverVersion = server.GetReadableVersion();
                    serverVersion = string.IsNullOrEmpty(serverSoftwareName) ? serverVersion : string.Format(localizedForValue, serverSoftwareName, serverVersion);
                    if (serverVersion.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(server);
                    }
                }
                // An empty array rather than null keeps the filter active, so nothing is shown.
                if (result.Count > 0)
                {
                    _searchResult = result.ToArray();
                }
                else
                {
                    _searchResult = Array.Empty<Server>();
                }
            }
            else
            {
                _searchResult = null;
            }
        }

        /// <summary>
        /// Combines refreshState with the pending state through InterlockedHelper.Max, so a queued
        /// Full is not replaced by a partial request; the result decides whether Update() is called
        /// to request a render.
        /// </summary>
        private void Update(UpdateState refreshState)
        {
            if (InterlockedHelper.Max(ref _refreshState, (int)refreshState) < (int)refreshState)
            {
                return;
            }
            Update();
        }

        /// <summary>
        /// Reads the pending state and resets it to None in one exchange, so a request arriving
        /// during drawing is kept for the next pass. When collector.IsEmptyInstance is set,
        /// everything is drawn; otherwise a pending None means there is nothing to draw.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            Rect bounds = ContentBounds;
            UpdateState refreshState = (UpdateState)Interlocked.Exchange(ref _refreshState, (int)UpdateState.None);
            if (collector.IsEmptyInstance)
            {
                refreshState = UpdateState.Full;
            }
            else if (refreshState == UpdateState.None)
            {
                return true;
            }
            Server[]? searchResult = _searchResult;
            Server[]? servers;
            int serversLength;
            if (searchResult is null)
            {
                (servers, serversLength) = Servers.UnwrapAndCount();
            }
            else
            {
                servers = searchResult;
                serversLength = servers.Length;
            }
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            if (serversLength <= 0)
            {
                return true;
            }
            var brushes = _brushes;
            // Pressed or hovered brushes are chosen once here for the hovered button; other
            // buttons use the normal brushes.
            D2D1Brush itemBackBrush = brushes[1], itemForeBrush = brushes[2],
                descriptionForeBrush = brushes[3], buttonNormalBrush = brushes[4],
                removeButtonNormalBrush = brushes[7];
            D2D1Brush buttonBrush, removeButtonBrush;
            if (_buttonPressed)
            {
                buttonBrush = brushes[6];
                removeButtonBrush = brushes[9];
            }
            else
            {
                buttonBrush = brushes[5];
                removeButtonBrush = brushes[8];
            }
            // Example: with _itemHeight 40, a card is 86 high and each slot 92 including the 6
            // gap. With ViewportPoint.Y 200 and a content area 300 high, startIndex is 200 / 92 =
            // 2 and endIndex is min(ceil(500 / 92) = 6, count - 1). The first visible card starts
            // 200 % 92 = 16 above the top plus the 6 gap, at bounds.Y - 10.
            int itemHeight = InterlockedHelper.Read(in _itemHeight) + 12 + 34, realItemHeight = itemHeight + 6;
            int height = bounds.Height;
            int startScrollViewport = ViewportPoint.Y, startItemIndex = _itemIndex,
                startIndex = startScrollViewport / realItemHeight, endIndex = Math.Min(MathHelper.CeilDiv(startScrollViewport + height, realItemHeight), serversLength - 1),
                startX = bounds.X + 6, startY = bounds.Y - startScrollViewport % realItemHeight + 6;
            Size size = new Size(bounds.Width - 12, itemHeight);
            // Partial path: only the hovered card's remove button and button bar are erased with
            // the card fill, redrawn under clips and marked dirty; nothing is drawn when that card
            // is scrolled out of view.
            if (refreshState == UpdateState.OnlySelectedItemButtonBar)
            {
                if (startItemIndex < startIndex || startItemIndex > endIndex)
                {
                    return true;
                }
                RectangleF itemRect = new RectangleF(new Point(startX, startY + ((startItemIndex - startIndex) * realItemHeight)), size);
                RectF removeButtonRect = RectF.FromXYWH(new PointF(itemRect.Right - 28, itemRect.Y), new SizeF(28, 28));
                // The bar is four 34-wide slots, 136 in total, anchored to the card's bottom-right
                // corner; the remove button is a 28 square at the top-right corner.
                RectF controlBarRect = RectF.FromXYWH(new PointF(itemRect.Right - 136, itemRect.Bottom - 34), new SizeF(136, 34));
                context.FillRectangle(in removeButtonRect, itemBackBrush);
                context.FillRectangle(in controlBarRect, itemBackBrush);
                context.PushAxisAlignedClip(in removeButtonRect, D2D1AntialiasMode.Aliased);
                RenderServerRemoveButton(context, removeButtonRect.Location, removeButtonNormalBrush, removeButtonBrush);
                context.PopAxisAlignedClip();
                context.PushAxisAlignedClip(in controlBarRect, D2D1AntialiasMode.Aliased);
                // A card with an _installTasks entry draws only its open-folder button.
                RenderServerControlBar(context, controlBarRect.Location, buttonNormalBrush, buttonBrush, _installTasks.ContainsKey(servers[startItemIndex]));
                context.PopAxisAlignedClip();
                collector.MarkAsDirty(removeButtonRect);
                collector.MarkAsDirty(controlBarRect);
                return true;
            }
            RectangleF renderRect = new RectangleF(startX, startY, size.Width, size.Height);
            for (var serverDic = _renderItems; startIndex <= endIndex; ++startIndex)
            {
                RectF renderRectF = renderRect;
                Server server = servers[startIndex];
                // Only the hovered card uses the hover or pressed brush.
                D2D1Brush actualButtonNormalBrush = startIndex == startItemIndex ? buttonBrush : buttonNormalBrush;
                D2D1Brush actualRemoveButtonNormalBrush = startIndex == startItemIndex ? removeButtonBrush : removeButtonNormalBrush;
                string? updateString = null;
                // While an update is tracked, the version line is replaced: the sentinel tasks
                // choose the prepare or failure text, and a real task chooses the progress text
                // with the percentage shown to at most two decimals, so 42.5 shows as "42.5".
                if (_installTasks.TryGetValue(server, out InstallTask? installWorker))
                {
                    var localizedStrings = _localizedStrings;
                    updateString = ServerUtils.GetServerSoftwareName(server);
                    if (installWorker == PrepareUpdateTask)
                    {
                        updateString = string.Format(localizedStrings[1], updateString);
                    }
                    else if (installWorker == FailedUpdateTask)
                    {
                        updateString = string.Format(localizedStrings[2], updateString);
                    }
                    else
                    {
                        updateString = string.Format(localizedStrings[3], updateString, installWorker.InstallPercentage.ToString("0.##"));
                    }
                }
                // The outer clip keeps text and icons inside the card; it is popped after the
                // inner clips at the end of each iteration.
                context.PushAxisAlignedClip(in renderRectF, D2D1AntialiasMode.Aliased);
                context.FillRectangle(in renderRectF, itemBackBrush);
                if (serverDic.TryGetValue(server, out var item))
                {
                    item.Render(context, new PointF(renderRectF.X + 6, renderRectF.Y + 6), itemForeBrush, itemForeBrush, updateString);
                }
                RectF removeButtonRect = RectF.FromXYWH(new PointF(renderRectF.Right - 28, renderRectF.Top), new SizeF(28, 28));
                RectF controlBarRect = RectF.FromXYWH(new PointF(renderRectF.Right - 136, renderRectF.Bottom - 34), new SizeF(136, 34));

                // Cards flagged to run on system startup show the description at the bottom-left,
                // clipped to the width left of the button bar minus 12 padding.
                if (server.Tag is ServerMetaTag metaTag && metaTag.IsRunningOnSystemStartup)
                {
                    // Taken out of the field while drawing and handed back through
                    // NullSwapOrDispose, the same way RenderItem.Render treats its layouts.
                    var textLayout = Interlocked.Exchange(ref _descriptionTextLayout, null);
                    textLayout.MaxWidth = controlBarRect.Left - renderRectF.Left - 12;
                    context.DrawTextLayout(new PointF(renderRectF.Left + 6, renderRectF.Bottom - textLayout.MaxHeight - 6), textLayout, descriptionForeBrush, D2D1DrawTextOptions.Clip);
                    DisposeHelper.NullSwapOrDispose(ref _descriptionTextLayout, textLayout);
                }
                context.PushAxisAlignedClip(in removeButtonRect, D2D1AntialiasMode.Aliased);
                RenderServerRemoveButton(context, removeButtonRect.Location, removeButtonNormalBrush, actualRemoveButtonNormalBrush);
                context.PopAxisAlignedClip();
                context.PushAxisAlignedClip(in controlBarRect, D2D1AntialiasMode.Aliased);
                // updateString is non-null exactly when an _installTasks entry exists, so the bar
                // switches to its open-folder-only mode.
                RenderServerControlBar(context, controlBarRect.Location, buttonNormalBrush, actualButtonNormalBrush, updateString != null);
                context.PopAxisAlignedClip();
                context.PopAxisAlignedClip();
                renderRect.Y += realItemHeight;
            }
            // The whole content is marked dirty because every visible card was repainted.
            collector.MarkAsDirty(bounds);
            return true;
        }

        /// <summary>
        /// Draws the slots from left to right as update (4), open folder (3), setting (2) and
        /// launch (1), each 34 wide. A slot whose event has no subscriber is left blank but still
        /// takes its width, so positions match the hit test in OnMouseMove. In onlyDrawOpenFolder
        /// mode, only the open-folder icon is drawn, at its usual second-slot position.
        /// </summary>
        private void RenderServerControlBar(D2D1DeviceContext context, PointF location, D2D1Brush normalBrush, D2D1Brush activeBrush, bool onlyDrawOpenFolder)
        {
            ServerEventHandler[] handlers = _eventHandlers;
            FontIcon[] icons = _controlBarIcons;
            int hoverIndex = _buttonIndex;
            if (onlyDrawOpenFolder)
            {
                if (handlers[3] is not null)
                {
                    FontIcon icon = icons[3];
                    RectangleF infoRect = new RectangleF(new PointF(location.X + 34, location.Y), Constants.ServerListButtonSize);
                    icon.Render(context, in infoRect, hoverIndex == 3 ? activeBrush : normalBrush);
                }
                return;
            }
            for (int i = 4; i > 0; --i)
            {
                if (handlers[i] is not null)
                {
                    FontIcon icon = icons[i];
                    RectangleF infoRect = new RectangleF(location, Constants.ServerListButtonSize);
                    icon.Render(context, in infoRect, hoverIndex == i ? activeBrush : normalBrush);
                }
                location.X += 34;
            }
        }

        /// <summary>
        /// Draws nothing unless RequestServerRemove has a subscriber, matching the hit test.
        /// </summary>
        private void RenderServerRemoveButton(D2D1DeviceContext context, PointF location, D2D1Brush normalBrush, D2D1Brush activeBrush)
        {
            if (_eventHandlers[0] is null)
            {
                return;
            }
            FontIcon icon = _controlBarIcons[0];
            RectangleF infoRect = new RectangleF(location, Constants.ServerListRemoveButtonSize);
            icon.Render(context, in infoRect, _buttonIndex == 0 ? activeBrush : normalBrush);
        }

        /// <summary>
        /// Creates the cache entry for a newly added server and measures it. If the first server in
        /// Servers has a render item, that item's layouts supply the fonts; otherwise fresh formats
        /// at sizes 18 and 13 are made from the theme's font name. With no theme provider or font
        /// name, the item is returned without layouts. The measured height may raise _itemHeight
        /// and the surface height.
        /// </summary>
        private RenderItem CreateRenderItem(Server server)
        {
            RenderItem item = new RenderItem(this, server);
            IList<Server> servers = Servers;
            // During Add and Insert the new server is already in the list before ServerAdded
            // fires, so when it sits first, servers[0] is the server itself and has no render item
            // yet, which leads to the fresh-format path.
            Server? someServer = servers.Count > 0 ? servers[0] : null;
            if (someServer is null || !_renderItems.TryGetValue(someServer, out var renderItem))
            {
                string? primaryFontName = Renderer.GetThemeResourceProvider()?.FontName;
                if (primaryFontName is null)
                {
                    return item;
                }
                using var nameFormat = SharedResources.DWriteFactory.CreateTextFormat(primaryFontName, 18.0f,
                    DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                nameFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                nameFormat.TextAlignment = DWriteTextAlignment.Leading;
                nameFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                using var versionFormat = SharedResources.DWriteFactory.CreateTextFormat(primaryFontName, 13.0f,
                    DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                versionFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                versionFormat.TextAlignment = DWriteTextAlignment.Leading;
                versionFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                float preferredHeight = item.ApplyFormatsAndReturnPreferredHeight(nameFormat, versionFormat);
                int itemHeight = (int)preferredHeight + (preferredHeight > (int)preferredHeight ? 1 : 0);
                // InterlockedHelper.Max keeps _itemHeight at the largest card height seen; its
                // result decides whether the surface height is recalculated.
                if (InterlockedHelper.Max(ref _itemHeight, itemHeight) != itemHeight)
                {
                    RecalulateHeight(itemHeight);
                }
                return item;
            }
            
            {
                // A text layout also serves as a text format, so the existing item's font settings
                // are copied.
                float preferredHeight = item.ApplyFormatsAndReturnPreferredHeight(renderItem);
                int itemHeight = (int)preferredHeight + (preferredHeight > (int)preferredHeight ? 1 : 0);
                if (InterlockedHelper.Max(ref _itemHeight, itemHeight) != itemHeight)
                {
                    RecalulateHeight(itemHeight);
                }
            }
            return item;
        }

        /// <summary>
        /// Hit-tests the pointer against the cards and their buttons, updates the hovered item, the
        /// hovered button and the tooltip, and queues the smallest redraw that covers the change.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);
            int hoverIndex;
            UpdateState refreshState = UpdateState.None;
            PointF actualPoint = args.Location;
            Rect bounds = ContentBounds;
            Server[]? servers;
            int serversLength;
            if (_searchResult is null)
            {
                (servers, serversLength) = Servers.UnwrapAndCount();
            }
            else
            {
                servers = _searchResult;
                serversLength = servers.Length;
            }

            float itemHeight = InterlockedHelper.Read(in _itemHeight) + 12 + 34 + 6,
                scroll = ViewportPoint.Y;
            if (bounds.Contains(actualPoint))
            {
                // Converts the pointer to a position in the scrolled content. With 92-high slots
                // and scroll 0, a y offset of 95 gives index 1 with remainder 3, which falls in
                // the 6-pixel gap at the top of the slot, so nothing is hovered.
                float yTmp = args.Y + scroll - bounds.Y;
                hoverIndex = (int)(yTmp / itemHeight);
                if (hoverIndex >= serversLength)
                {
                    hoverIndex = -1;
                }
                else if ((yTmp % itemHeight) <= 6.0f)
                {
                    hoverIndex = -1;
                }
            }
            else
            {
                hoverIndex = -1;
            }
            int selectedButtonIndex = _buttonIndex;
            if (hoverIndex < 0)
            {
                if (selectedButtonIndex > -1)
                {
                    _buttonIndex = -1;
                    Renderer.GetToolTip()?.SetToolTip(this, null);
                    refreshState = UpdateState.OnlySelectedItemButtonBar;
                }
            }
            else
            {
                // Top of the hovered slot in view coordinates, including its gap.
                float itemY = (hoverIndex * itemHeight) + bounds.Y - scroll;
                // An updating card exposes only the open-folder button, in the second bar slot
                // from the left, 102 in from the inset right edge.
                if (_installTasks.ContainsKey(servers[hoverIndex]))
                {
                    RectangleF buttonRect = new RectangleF(bounds.Right - 6 - 102, itemY + itemHeight - 34, 34, 34);
                    if (_eventHandlers[3] is not null && buttonRect.Contains(actualPoint))
                    {
                        if (selectedButtonIndex != 3)
                        {
                            _buttonIndex = 3;
                            refreshState = UpdateState.OnlySelectedItemButtonBar;
                        }
                    }
                    else if (selectedButtonIndex > -1)
                    {
                        _buttonIndex = -1;
                        refreshState = UpdateState.OnlySelectedItemButtonBar;
                    }
                }
                else
                {
                    ServerEventHandler?[] handlers = _eventHandlers;
                    int newHoverIndex = -1;

                    // The remove button rectangle is tested first and takes priority over the bar.
                    var removeButtonRect = new RectangleF(bounds.Right - 6 - 28, itemY, 28, 28);
                    if (handlers[0] is not null && removeButtonRect.Contains(actualPoint))
                        newHoverIndex = 0;

                    if (newHoverIndex == -1)
                    {
                        // Uses the same left-to-right order as RenderServerControlBar (4, 3, 2,
                        // 1); the rectangle moves 34 to the right after each slot, whether or not
                        // that slot has a subscriber.
                        var controlBarRect = new RectangleF(bounds.Right - 6 - 136, itemY + itemHeight - 34, 34, 34);
                        for (int i = 4; i >= 1; --i)
                        {
                            if (handlers[i] is not null && controlBarRect.Contains(actualPoint))
                            {
                                newHoverIndex = i;
                                break;
                            }
                            controlBarRect.X += 34;
                        }
                    }

                    if (selectedButtonIndex != newHoverIndex)
                    {
                        _buttonIndex = newHoverIndex;
                        // The tooltip follows the hovered slot, and leaving all buttons clears it.
                        Renderer.GetToolTip()?.SetToolTip(this, newHoverIndex < 0 ? null : _serverButtonToolTips[newHoverIndex]);
                        refreshState = UpdateState.OnlySelectedItemButtonBar;
                    }
                }
            }
            // When the hovered card changes, a partial redraw would repaint only the new card and
            // leave the previous card's highlight in place, so it is raised to Full.
            if (_itemIndex != hoverIndex)
            {
                _itemIndex = hoverIndex;
                if (refreshState == UpdateState.OnlySelectedItemButtonBar)
                {
                    refreshState = UpdateState.Full;
                }
            }
            Update(refreshState);
        }

        /// <summary>
        /// The pressed state is tracked for the whole content area, and a hovered button is redrawn
        /// with the pressed brush.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);
            if (ContentBounds.Contains(args.Location))
            {
                _buttonPressed = true;
                if (_buttonIndex > -1)
                {
                    Update(UpdateState.OnlySelectedItemButtonBar);
                }
            }
        }

        /// <summary>
        /// On release, the pressed look is cleared. A left click over a button invokes that
        /// button's event for the hovered server, and an updating card accepts only open folder. A
        /// right click away from any button raises RequestServerContextMenu. The hovered index is
        /// checked against the current view's length before use.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);
            if (_buttonPressed)
            {
                _buttonPressed = false;
                int selectedIndex = _buttonIndex;
                if (selectedIndex > -1)
                {
                    Update(UpdateState.OnlySelectedItemButtonBar);
                    if (args.Button == MouseButtons.Left)
                    {
                        int index = _itemIndex;
                        (Server[] array, int length) = _searchResult is null ? Servers.UnwrapAndCount() : (_searchResult, _searchResult.Length);
                        if (index >= 0 && index < length)
                        {
                            Server value = array[index];
                            ServerEventHandler?[] handlers = _eventHandlers;
                            if (_installTasks.ContainsKey(array[index]))
                            {
                                if (selectedIndex == 3)
                                {
                                    handlers[3]?.Invoke(this, value);
                                }
                            }
                            else if (selectedIndex < handlers.Length)
                            {
                                handlers[selectedIndex]?.Invoke(this, value);
                            }
                        }
                    }
                }
                else if (args.Button == MouseButtons.Right && selectedIndex == -1)
                {
                    int index = _itemIndex;
                    (Server[] array, int length) = _searchResult is null ? Servers.UnwrapAndCount() : (_searchResult, _searchResult.Length);
                    if (index >= 0 && index < length)
                    {
                        Server value = array[index];
                        RequestServerContextMenu?.Invoke(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// Only a server tagged with a ServerMetaTag whose flag actually changes triggers a full
        /// redraw, which shows or hides the startup description.
        /// </summary>
        public void SetServerStartupRunningState(Server server, bool state)
        {
            if (server.Tag is ServerMetaTag metaTag && metaTag.IsRunningOnSystemStartup != state)
            {
                metaTag.IsRunningOnSystemStartup = state;
                Update(UpdateState.Full);
            }
        }

        /// <summary>
        /// A server counts as updating only while it has an entry whose InstallPercentage is below
        /// 100.
        /// </summary>
        public bool IsServerUpdating(Server server)
        {
            return _installTasks.TryGetValue(server, out InstallTask? task) && task is not null && task.InstallPercentage < 100;
        }

        /// <summary>
        /// Removes the entry before stopping the task, so the card goes back to its normal buttons.
        /// </summary>
        public void StopServerUpdate(Server server)
        {
            if (!_installTasks.TryRemove(server, out InstallTask? task))
            {
                return;
            }
            task.Stop();
            Update();
        }

        /// <summary>
        /// Each scroll bar arrow click scrolls by 10 units.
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
        /// With disposing set, this disposes the description layout, each server's task and render
        /// item, each server that implements IDisposable, and the brushes. In both modes the
        /// collections and the brush slots are then cleared.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            ServerCollection servers = Servers;
            var renderItems = _renderItems;
            var installTasks = _installTasks;
            if (disposing)
            {
                DisposeHelper.SwapDispose(ref _descriptionTextLayout, null);
                (Server[] array, int length) = servers.UnwrapAndCount();
                for (int i = 0; i < length; ++i)
                {
                    Server server = array[i];
                    if (installTasks.TryRemove(server, out InstallTask? installTask))
                    {
                        installTask.Dispose();
                    }
                    if (renderItems.TryRemove(server, out RenderItem? item))
                    {
                        item.Dispose();
                    }
                    (server as IDisposable)?.Dispose();
                }
                DisposeHelper.DisposeAll(_brushes);
            }
            // Clear detaches tags and handlers from the servers and raises the cleared and changed
            // events.
            servers.Clear();
            installTasks.Clear();
            renderItems.Clear();
            SequenceHelper.Clear(_brushes);
        }

        public sealed partial class ServerCollection : IList<Server>, IReadOnlyList<Server>
        {
            /// <summary>
            /// Backing list whose array is exposed by Unwrap; UnwrapAndCount pairs it with Count,
            /// and callers read only that many entries.
            /// </summary>
            private readonly UnwrappableList<Server> _list = new UnwrappableList<Server>(4);

            public int Count => _list.Count;

            public bool IsReadOnly => _list.IsReadOnly;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Server[] Unwrap()
            {
                return _list.Unwrap();
            }

            public Server this[int index]
            {
                get
                {
                    return _list[index];
                }
                set
                {
                    Replace(index, value);
                }
            }

            public event EventHandler<Server> ServerAdded = default!;

            public event EventHandler<Server> ServerRemoved = default!;

            public event EventHandler ServerListCleared = default!;

            public event EventHandler ServerListChanged = default!;

            public ServerCollection()
            {
                _list = new UnwrappableList<Server>(4);
            }

            /// <summary>
            /// Each server entering the collection gets a fresh ServerMetaTag in Tag and forwards
            /// name and version changes as ServerListChanged. ServerAdded fires before
            /// ServerListChanged, so the render item exists by the time the list refreshes.
            /// </summary>
            public void Insert(int index, Server item)
            {
                _list.Insert(index, item);
                item.Tag = new ServerMetaTag(item);
                item.ServerNameChanged += Server_ServerNameChanged;
                item.ServerVersionChanged += Server_ServerVersionChanged;

                ServerAdded?.Invoke(this, item);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void Add(Server item)
            {
                _list.Add(item);
                // 這玩意繪製起來很麻煩，直接存在實例變數裡面
                item.Tag = new ServerMetaTag(item);
                item.ServerNameChanged += Server_ServerNameChanged;
                item.ServerVersionChanged += Server_ServerVersionChanged;

                ServerAdded?.Invoke(this, item);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Tags and subscribes each item before adding it and raises ServerAdded per item, but
            /// only one ServerListChanged at the end, so the list reruns its search and height
            /// once.
            /// </summary>
            public void AddRange(IList<Server> collection)
            {
                for (int i = collection.Count, j = 0; j < i; ++j)
                {
                    Server item = collection[j];
                    // 這玩意繪製起來很麻煩，直接存在實例變數裡面
                    item.Tag = new ServerMetaTag(item);
                    item.ServerNameChanged += Server_ServerNameChanged;
                    item.ServerVersionChanged += Server_ServerVersionChanged;
                    _list.Add(item);
                    ServerAdded?.Invoke(this, item);
                }
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Returns false without raising events when the server is not in the list; otherwise
            /// Tag is cleared and the forwarding handlers are detached before ServerRemoved.
            /// </summary>
            public bool Remove(Server item)
            {
                if (!_list.Remove(item))
                {
                    return false;
                }
                item.Tag = null;
                item.ServerNameChanged -= Server_ServerNameChanged;
                item.ServerVersionChanged -= Server_ServerVersionChanged;
                ServerRemoved?.Invoke(this, item);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }

            /// <summary>
            /// Same cleanup and event order as Remove, with the server located by position.
            /// </summary>
            public void RemoveAt(int index)
            {
                Server item = _list[index];
                _list.RemoveAt(index);
                item.Tag = null;
                item.ServerNameChanged -= Server_ServerNameChanged;
                item.ServerVersionChanged -= Server_ServerVersionChanged;

                ServerRemoved?.Invoke(this, item);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Puts server in oldServer's position and does nothing when oldServer is absent.
            /// ServerRemoved and then ServerAdded are raised, so the list drops the old render item
            /// and creates a new one, followed by one ServerListChanged.
            /// </summary>
            public void Replace(Server oldServer, Server server)
            {
                int index = _list.IndexOf(oldServer);
                if (index < 0) { return; }
                oldServer.Tag = null;
                oldServer.ServerNameChanged -= Server_ServerNameChanged;
                oldServer.ServerVersionChanged -= Server_ServerVersionChanged;

                _list[index] = server;
                server.Tag = new ServerMetaTag(server);
                server.ServerNameChanged += Server_ServerNameChanged;
                server.ServerVersionChanged += Server_ServerVersionChanged;

                ServerRemoved?.Invoke(this, oldServer);
                ServerAdded?.Invoke(this, server);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Used by the indexer setter, so assigning through the indexer also moves the tag and
            /// handlers and raises the same events.
            /// </summary>
            public void Replace(int index, Server server)
            {
                Server oldServer = _list[index];
                oldServer.Tag = null;
                oldServer.ServerNameChanged -= Server_ServerNameChanged;
                oldServer.ServerVersionChanged -= Server_ServerVersionChanged;

                _list[index] = server;
                server.Tag = new ServerMetaTag(server);
                server.ServerNameChanged += Server_ServerNameChanged;
                server.ServerVersionChanged += Server_ServerVersionChanged;

                ServerRemoved?.Invoke(this, oldServer);
                ServerAdded?.Invoke(this, server);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Name or version edits change search matches and card text, so they are reported as a
            /// list change.
            /// </summary>
            private void Server_ServerNameChanged(object sender, EventArgs e)
            {
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            private void Server_ServerVersionChanged(object sender, EventArgs e)
            {
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public int IndexOf(Server item)
            {
                return _list.IndexOf(item);
            }

            /// <summary>
            /// Detaches every server before emptying the list; ServerListCleared lets ServerList
            /// drop all render items at once, without per-server ServerRemoved events.
            /// </summary>
            public void Clear()
            {
                foreach (Server item in _list)
                {
                    item.Tag = null;
                    item.ServerNameChanged -= Server_ServerNameChanged;
                    item.ServerVersionChanged -= Server_ServerVersionChanged;
                }
                _list.Clear();
                ServerListCleared?.Invoke(this, EventArgs.Empty);
                ServerListChanged?.Invoke(this, EventArgs.Empty);
            }

            public bool Contains(Server item)
            {
                return _list.Contains(item);
            }

            public void CopyTo(Server[] array, int arrayIndex)
            {
                _list.CopyTo(array, arrayIndex);
            }

            public IEnumerator<Server> GetEnumerator()
            {
                return _list.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _list.GetEnumerator();
            }

            /// <summary>
            /// Returns the backing array together with the live count; loops over the result stop
            /// at count rather than at the array length.
            /// </summary>
            public (Server[] array, int count) UnwrapAndCount()
            {
                return (_list.Unwrap(), _list.Count);
            }

            public Server? Find(Predicate<Server> predicate)
            {
                return _list.Find(predicate);
            }
        }

        private sealed partial class RenderItem : IDisposable
        {
            /// <summary>
            /// Used for GetServerVersionForDisplay, so the version line matches the list's format.
            /// </summary>
            private readonly ServerList _serverList;
            private readonly Server _server;
            /// <summary>
            /// Each layout's MaxHeight is set to its measured height rounded up, which Render uses
            /// as the line advance.
            /// </summary>
            private DWriteTextLayout? _serverNameLayout;
            private DWriteTextLayout? _serverVersionLayout;
            private bool _disposed;

            public Server Server => _server;

            public RenderItem(ServerList serverList, Server server)
            {
                _serverList = serverList;
                _server = server;
                _serverNameLayout = null;
                _serverVersionLayout = null;
                _disposed = false;
            }

            /// <summary>
            /// Reuses the fonts of another item's current layouts; if that item has none, the null
            /// formats make the call return 0 and change nothing.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public float ApplyFormatsAndReturnPreferredHeight(RenderItem another)
                => ApplyFormatsAndReturnPreferredHeight(another._serverNameLayout, another._serverVersionLayout);

            /// <summary>
            /// Rebuilds both layouts with unlimited size, measures each height rounded up, stores
            /// it as MaxHeight and swaps the new layouts in for the old ones. Returns the sum, so
            /// heights 23.4 and 17.1 become 24 + 18 = 42.
            /// </summary>
            public float ApplyFormatsAndReturnPreferredHeight(DWriteTextFormat serverNameFormat, DWriteTextFormat serverVersionFormat)
            {
                if (serverNameFormat is null || serverVersionFormat is null)
                {
                    return 0;
                }
                DWriteFactory factory = ConcreteUI.Utils.SharedResources.DWriteFactory;
                Server server = _server;
                var serverNameLayout = factory.CreateTextLayout(server.ServerName, serverNameFormat,
                    float.PositiveInfinity, float.PositiveInfinity);
                var serverVersionLayout = factory.CreateTextLayout(_serverList.GetServerVersionForDisplay(server), serverVersionFormat,
                    float.PositiveInfinity, float.PositiveInfinity);
                float serverNameMaxHeight = (float)Math.Ceiling(serverNameLayout.GetMetrics().Height);
                serverNameLayout.MaxHeight = serverNameMaxHeight;
                float serverVersionMaxHeight = (float)Math.Ceiling(serverVersionLayout.GetMetrics().Height);
                serverVersionLayout.MaxHeight = serverVersionMaxHeight;

                DisposeHelper.SwapDispose(ref _serverNameLayout, serverNameLayout);
                DisposeHelper.SwapDispose(ref _serverVersionLayout, serverVersionLayout);

                return serverNameMaxHeight + serverVersionMaxHeight;
            }

            /// <summary>
            /// Draws the name, then the version line below it, offset by the name layout's
            /// MaxHeight. When alternateServerVersionText is given, that text is drawn with the
            /// version layout's format in place of the version.
            /// </summary>
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush serverNameBrush, D2D1Brush serverVersionBrush, string? alternateServerVersionText)
            {
                // The layouts are taken out of the fields while drawing and handed back through
                // NullSwapOrDispose afterwards.
                var nameLayout = Interlocked.Exchange(ref _serverNameLayout, null);
                var versionLayout = Interlocked.Exchange(ref _serverVersionLayout, null);
                if (nameLayout is not null)
                {
                    context.DrawTextLayout(location, nameLayout, serverNameBrush);
                    location.Y += nameLayout.MaxHeight;
                }
                if (versionLayout is not null)
                {
                    if (alternateServerVersionText == null)
                    {
                        context.DrawTextLayout(location, versionLayout, serverVersionBrush);
                    }
                    else
                    {
                        RectF drawRectF = RectF.FromXYWH(location.X, location.Y, versionLayout.MaxHeight, versionLayout.MaxHeight);
                        context.DrawText(alternateServerVersionText, versionLayout, in drawRectF, serverVersionBrush);
                    }
                }
                DisposeHelper.NullSwapOrDispose(ref _serverNameLayout, nameLayout);
                DisposeHelper.NullSwapOrDispose(ref _serverVersionLayout, versionLayout);
            }

            /// <summary>
            /// The flag makes repeated Dispose calls do nothing.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (_disposed) return;
                _disposed = true;
                if (disposing)
                {
                    DisposeHelper.SwapDispose(ref _serverNameLayout, null);
                    DisposeHelper.SwapDispose(ref _serverVersionLayout, null);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
