/*
 * Draws a scrollable, searchable list of scheduled tasks with Direct2D. Each row shows the task
 * name, a summary and up to three icon buttons, and a button appears only while its request event
 * has subscribers. ScheduledTaskCollection reports every change through events, and the list
 * responds by creating or dropping a cached RenderItem per task, re-running the current search,
 * resizing the scroll surface and requesting a repaint. The mouse handlers hit-test rows and
 * buttons with the same row stride the renderer uses, which is the measured text height plus 52
 * pixels. They record the hovered row and button, then raise a request event on a left release or
 * a context-menu event on a right release. Repaint requests are merged into a pending state that
 * RenderContent consumes, so a hover change can repaint one row's buttons while other changes
 * repaint every visible row.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;

using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;

using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Threading;
using LorriVo.Common.Windows.Structures;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;

namespace LorriVo.Windows.GUI.Controls
{
    using DrawingPoint = Point;
    using DrawingRectangle = Rectangle;
    using DrawingSize = Size;
    using DrawingPointF = PointF;
    using DrawingRectangleF = RectangleF;
    using DrawingSizeF = SizeF;

    /// <summary>
    /// Row geometry is shared by RenderContent, OnMouseMove and RecalulateHeight. A row slot is
    /// _itemHeight + 52 pixels tall: a 6 pixel gap above the row, then the row body of text height
    /// plus 46 pixels, whose last 34 pixels hold the button bar.
    /// </summary>
    internal sealed class ScheduledTaskList : ScrollableElementBase, IGlobalMouseEvents
    {
        /// <summary>
        /// Signature shared by the request events; the task argument comes from the currently
        /// displayed list, which is the search result while a search is active.
        /// </summary>
        public delegate void ScheduledTaskEventHandler(ScheduledTaskList sender, ScheduledTask task);

        /// <summary>
        /// Repaint levels ordered so that a larger value covers a smaller one; pending requests are
        /// merged into _refreshState and RenderContent consumes them.
        /// </summary>
        private enum UpdateState
        {
            None = 0,
            OnlySelectedItemButtonBar = 1,
            Full = 2
        }

        /// <summary>
        /// Must match the number of entries in _brushNames, since ApplyThemeCore loops to this
        /// count.
        /// </summary>
        private const int _brushesLength = 10;

        /// <summary>
        /// Theme key suffixes whose order fixes the _brushes indices RenderContent reads: 0 list
        /// background, 1 to 3 row back and text, 4 to 6 control buttons, 7 to 9 remove button.
        /// </summary>
        private static readonly string[] _brushNames =
        {
            "back",
            "item.back",
            "item.fore",
            "item.fore.description",
            "button",
            "button.hovered",
            "button.pressed",
            "removeButton",
            "removeButton.hovered",
            "removeButton.pressed"
        };
        /// <summary>
        /// Glyphs tried first for the icons; the index order matches _eventHandlers and
        /// _controlBarIcons.
        /// </summary>
        private static readonly uint[] _controlBarIconUnicodes_Fluent =
        {
            // Remove
            0xE8BBU,
            // Modify
            0xE70FU,
            // Reload
            0xE777U
        };

        /// <summary>
        /// Fallback glyphs used when the Fluent icon cannot be created, in the same index order.
        /// </summary>
        private static readonly uint[] _controlBarIconUnicodes_Symbol =
        {
            // Remove
            0xE106U,
            // Modify
            0xE0D8U,
            // Reload
            0xE149U
        };

        private readonly D2D1Brush[] _brushes = new D2D1Brush[_brushesLength];
        /// <summary>
        /// Index 0 backs RequestTaskRemove, 1 RequestTaskModify and 2 RequestTaskReload; the same
        /// index is used for _controlBarIcons and _buttonIndex, so a button is drawn and hit-tested
        /// only while its slot has a subscriber.
        /// </summary>
        private readonly ScheduledTaskEventHandler[] _eventHandlers = new ScheduledTaskEventHandler[3];
        /// <summary>
        /// Index 0 is sized as the remove button, 1 and 2 as control bar buttons; a slot stays null
        /// when no font can supply its glyph.
        /// </summary>
        private readonly FontIcon[] _controlBarIcons = new FontIcon[3];
        /// <summary>
        /// Per-task cache of text layouts, kept in step with Tasks by the collection's TaskAdded,
        /// TaskRemoved and TaskListCleared events.
        /// </summary>
        private readonly ConcurrentDictionary<ScheduledTask, RenderItem> _renderItems = new ConcurrentDictionary<ScheduledTask, RenderItem>();
        /// <summary>
        /// Starts as localization keys; the constructor replaces each entry in place with its
        /// localized text, which GetTaskSummaryForDisplay then uses as a format.
        /// </summary>
        private readonly string[] _localizedStrings = new string[] { "scheduled_task_list.task_summary.format" };
        private readonly CoreWindow _window;

        /// <summary>
        /// Null means no filter and the whole Tasks list is shown; an empty array means a search
        /// that matched nothing. Row indices in rendering and hit testing refer to this array
        /// whenever it is set.
        /// </summary>
        private ScheduledTask[] _searchResult;
        private string _searchString;
        /// <summary>
        /// Tallest measured name plus summary height, rounded up, without the 52 pixels of gap,
        /// padding and button bar; written through Interlocked and read through
        /// InterlockedHelper.Read.
        /// </summary>
        private int _itemHeight;
        /// <summary>
        /// Pending UpdateState kept as an int so it can be changed atomically; RenderContent resets
        /// it to None when it reads it.
        /// </summary>
        private int _refreshState;
        /// <summary>
        /// Hovered button: 0 remove, 1 modify, 2 reload, -1 none.
        /// </summary>
        private int _buttonIndex;
        /// <summary>
        /// Hovered row index in the displayed list, or -1 when the pointer is over no row.
        /// </summary>
        private int _itemIndex;
        /// <summary>
        /// Set by a mouse-down inside the content and cleared on mouse-up; while set, the hovered
        /// button is drawn with its pressed brush.
        /// </summary>
        private bool _buttonPressed;

        public ScheduledTaskCollection Tasks { get; }

        public event ScheduledTaskEventHandler RequestTaskRemove
        {
            add => _eventHandlers[0] += value;
            remove => _eventHandlers[0] -= value;
        }
        public event ScheduledTaskEventHandler RequestTaskModify
        {
            add => _eventHandlers[1] += value;
            remove => _eventHandlers[1] -= value;
        }
        public event ScheduledTaskEventHandler RequestTaskReload
        {
            add => _eventHandlers[2] += value;
            remove => _eventHandlers[2] -= value;
        }
        /// <summary>
        /// Raised on a right-button release over a row while no button is hovered; it is kept
        /// outside the _eventHandlers array and has no button.
        /// </summary>
        public event ScheduledTaskEventHandler RequestTaskContextMenu;

        public ScheduledTaskList(CoreWindow window) : base(window, "app.scheduledTaskList", "app.scheduledTaskList.scrollBar")
        {
            _window = window;
            ScheduledTaskCollection tasks = new ScheduledTaskCollection();
            // These subscriptions keep _renderItems, the search result and the surface size in
            // step with every change to the collection.
            tasks.TaskListChanged += Tasks_TaskListChanged;
            tasks.TaskListCleared += Tasks_TaskListCleared;
            tasks.TaskAdded += Tasks_TaskAdded;
            tasks.TaskRemoved += Tasks_TaskRemoved;
            Tasks = tasks;
            ScrollBarType = ScrollBarType.AutoVertial;
            // -1 in both fields means nothing is hovered.
            _buttonIndex = -1;
            _itemIndex = -1;
            string[] localizedStrings = _localizedStrings;
            var localizationProvider = LorriVo.PrivateComLib.Localization.LocalizationProviders.GetCurrentProvider();
            for (int i = 0, l = localizedStrings.Length; i < l; i++)
            {
                // Each key is swapped for its localized string, so after this loop the array no
                // longer holds keys.
                localizedStrings[i] = localizationProvider[localizedStrings[i]];
            }
            FontIconFactory fontIconFactory = FontIconFactory.Instance;
            var controlBarIcons = _controlBarIcons;
            // The remove icon tries the Fluent UI font, then the Segoe symbol font, then Webdings,
            // and is sized as the remove button.
            SizeF size = Constants.ServerListRemoveButtonIconSize;
            ReadOnlySpan<uint> fluentUnicodes = _controlBarIconUnicodes_Fluent;
            ReadOnlySpan<uint> symbolUnicodes = _controlBarIconUnicodes_Symbol;
            // === Remove button ===
            if (fontIconFactory.TryCreateFluentUIFontIcon(fluentUnicodes[0], size, out FontIcon icon))
            {
                controlBarIcons[0] = icon;
            }
            else if (fontIconFactory.TryCreateSegoeSymbolFontIcon(symbolUnicodes[0], size, out icon))
            {
                controlBarIcons[0] = icon;
            }
            else if (fontIconFactory.TryCreateWebdingsFontIcon(0xF072, size, out icon))
            {
                controlBarIcons[0] = icon;
            }
            // === Control bar buttons ===
            size = Constants.ServerListButtonIconSize;
            // Icons 1 and 2 try only the Fluent UI and Segoe symbol fonts, so their slot stays
            // null when neither font provides the glyph.
            for (int i = 1; i < 3; i++)
            {
                if (fontIconFactory.TryCreateFluentUIFontIcon(fluentUnicodes[i], size, out icon))
                {
                    controlBarIcons[i] = icon;
                }
                else if (fontIconFactory.TryCreateSegoeSymbolFontIcon(symbolUnicodes[i], size, out icon))
                {
                    controlBarIcons[i] = icon;
                }
            }
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            // The base class reads scroll bar resources under its default prefix; the redirecting
            // provider maps those reads to the app.scheduledTaskList.scrollBar keys.
            base.ApplyThemeCore(new RedirectedThemeResourceProvider(provider, DefaultPrefixForScrollBar, "app.scheduledTaskList.scrollBar"));

            ReadOnlySpan<string> brushNames = _brushNames;
            string prefix = ThemePrefix;
            const int brushesLength = _brushesLength;
            for (int i = 0; i < brushesLength; i++)
            {
                ref D2D1Brush reference = ref _brushes[i];
                // For example, with a ThemePrefix of app.scheduledTaskList, index 1 reads the key
                // app.scheduledTaskList.item.back.
                string key = prefix + "." + brushNames[i];
                // The clone is used when CloneOrNull yields one, otherwise the theme's own brush;
                // a missing key stores null. SwapDispose puts the new brush in the slot in place
                // of the one it held.
                D2D1Brush newBrush = provider.TryGetBrush(key, out D2D1Brush origin) ? origin.CloneOrNull() ?? origin : null;
                DisposeHelper.SwapDispose(ref reference, newBrush);
            }

            string fontName = provider.FontName;
            var vec = SharedResources.DWriteFactory;
            using (DWriteTextFormat dWriteTextFormat = vec.CreateTextFormat(fontName, 12.0F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                dWriteTextFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                dWriteTextFormat.TextAlignment = DWriteTextAlignment.Leading;
                dWriteTextFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                ConcurrentDictionary<ScheduledTask, RenderItem> renderItems = _renderItems;
                // Both formats are created lazily, so when there are no render items neither is
                // built; they are used only to rebuild the layouts in the loop below.
                LazyTinyRef<DWriteTextFormat> taskNameFormat = new LazyTinyRef<DWriteTextFormat>(() =>
                {
                    DWriteTextFormat newValue = vec.CreateTextFormat(fontName, 18.0F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                    newValue.ParagraphAlignment = DWriteParagraphAlignment.Center;
                    newValue.TextAlignment = DWriteTextAlignment.Leading;
                    newValue.WordWrapping = DWriteWordWrapping.NoWrap;
                    return newValue;
                });
                LazyTinyRef<DWriteTextFormat> taskSummaryFormat = new LazyTinyRef<DWriteTextFormat>(() =>
                {
                    DWriteTextFormat newValue = vec.CreateTextFormat(fontName, 12.0F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                    newValue.ParagraphAlignment = DWriteParagraphAlignment.Center;
                    newValue.TextAlignment = DWriteTextAlignment.Leading;
                    newValue.WordWrapping = DWriteWordWrapping.NoWrap;
                    return newValue;
                });
                float maxHeight = 0;
                // Every cached item rebuilds its layouts with the new font, and the tallest result
                // becomes the shared row text height.
                foreach (var renderItem in renderItems.Values)
                {
                    float currentHeight = renderItem.ApplyFormatsAndReturnPreferredHeight(taskNameFormat.Value, taskSummaryFormat.Value);
                    if (maxHeight < currentHeight)
                    {
                        maxHeight = currentHeight;
                    }
                }
                // The null-conditional calls cover a format that was never created because no item
                // asked for it.
                taskNameFormat.GetValueDirectly()?.Dispose();
                taskSummaryFormat.GetValueDirectly()?.Dispose();
                // Rounds up to whole pixels: 40.0 stays 40 and 40.3 becomes 41.
                int preferredHeight = (int)maxHeight + (maxHeight > (int)maxHeight ? 1 : 0);
                // The height is overwritten rather than maxed, so a theme change can also shrink
                // the rows.
                Interlocked.Exchange(ref _itemHeight, preferredHeight);
                RecalulateHeight(preferredHeight);
            }
        }

        protected override D2D1Brush GetBackBrush()
            => _brushes[0];

        /// <summary>
        /// The disabled state uses the same back brush as the enabled state.
        /// </summary>
        protected override D2D1Brush GetBackDisabledBrush()
            => _brushes[0];

        /// <summary>
        /// Sets the surface height to the row stride times the displayed row count plus a 6 pixel
        /// bottom margin. For example, itemHeight 40 gives a stride of 92, and 5 rows give 92 * 5 +
        /// 6 = 466 pixels. A height of 0 or less, meaning nothing has been measured yet, or an
        /// empty list yields an empty surface.
        /// </summary>
        private void RecalulateHeight(int itemHeight)
        {
            if (itemHeight <= 0)
            {
                SurfaceSize = DrawingSize.Empty;
                return;
            }
            // Counts only the search matches while a search is active.
            int itemCount = _searchResult?.Length ?? Tasks.Count;
            if (itemCount <= 0)
            {
                SurfaceSize = DrawingSize.Empty;
                return;
            }
            itemHeight += 52;
            SurfaceSize = new DrawingSize(0, (itemHeight * itemCount) + 6);
        }

        /// <summary>
        /// Returns the task's own summary when it has one; otherwise it builds text from the task
        /// with the localized format loaded by the constructor.
        /// </summary>
        private string GetTaskSummaryForDisplay(ScheduledTask task)
        {
            string summary = task.Summary;
            if (string.IsNullOrEmpty(summary))
            {
                return ScheduledTaskHelper.GetAutoGeneratedDescription(task, _localizedStrings[0]);
            }
            return summary;
        }

        #region TaskCollection Delegate

        private void Tasks_TaskAdded(object sender, ScheduledTask e)
        {
            // The collection raises TaskAdded before TaskListChanged for the same change, so the
            // new task has its layouts before the list re-searches and repaints. TryAdd keeps the
            // existing entry when the same task instance is added again.
            _renderItems.TryAdd(e, CreateRenderItem(e));
        }

        private void Tasks_TaskRemoved(object sender, ScheduledTask e)
        {
            // The cache is keyed by task instance, so this removes the entry whatever position the
            // task held.
            _renderItems.TryRemove(e, out _);
        }

        private void Tasks_TaskListCleared(object sender, EventArgs e)
        {
            _renderItems.Clear();
        }

        private void Tasks_TaskListChanged(object sender, EventArgs e)
        {
            // Runs after every collection change. The search is rerun first because the surface
            // height counts the search result rows when a result exists.
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            Refresh();
        }

        #endregion

        #region Search & Refresh

        /// <summary>
        /// Rebuilds each item's layouts, using its own current layouts as the formats, so changed
        /// names or summaries are measured again with the same fonts. An item with no layouts yet
        /// returns 0 and stays unchanged. The returned heights are ignored, so _itemHeight is not
        /// recomputed here, and a full repaint is then requested.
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
        /// Stores the query, filters, resizes the surface and jumps back to the top, since the old
        /// scroll position may lie past the end of a shorter result.
        /// </summary>
        public void Search(string searchString)
        {
            _searchString = searchString;
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            ScrollToStart();
            Refresh();
        }

        /// <summary>
        /// Clears the filter so the full list shows again; the scroll position is kept.
        /// </summary>
        public void EndSearch()
        {
            _searchString = null;
            DoSearch();
            RecalulateHeight(InterlockedHelper.Read(in _itemHeight));
            Refresh();
        }

        /// <summary>
        /// Filters Tasks by a case-insensitive ordinal substring match on Name after trimming the
        /// query. For example, " back " becomes "back" and matches a task named "Nightly Backup". A
        /// null, empty or whitespace-only query, or an empty collection, sets _searchResult to
        /// null, which shows the full list. A query with no match sets an empty array, which shows
        /// nothing.
        /// </summary>
        private void DoSearch()
        {
            string query = _searchString;
            if (string.IsNullOrEmpty(query))
            {
                _searchResult = null;
                return;
            }
            query = query.Trim();
            if (string.IsNullOrEmpty(query))
            {
                _searchResult = null;
                return;
            }
            // Reads are bounded by count, not by the array's length.
            var (tasks, count) = Tasks.UnwrapAndCount();
            if (count > 0)
            {
                List<ScheduledTask> result = new List<ScheduledTask>(count / 2);
                for (int i = 0; i < count; i++)
                {
                    ScheduledTask task = tasks[i];
                    if (task.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(task);
                    }
                }
                if (result.Count > 0)
                {
                    _searchResult = result.ToArray();
                }
                else
                {
                    _searchResult = Array.Empty<ScheduledTask>();
                }
            }
            else
            {
                _searchResult = null;
            }
        }

        private void Update(UpdateState refreshState)
        {
            // Merges the request into _refreshState through InterlockedHelper.Max, so a pending
            // Full repaint is not lowered by a later button-bar request, before asking the base
            // element to repaint.
            if (InterlockedHelper.Max(ref _refreshState, (int)refreshState) < (int)refreshState)
            {
                return;
            }
            Update();
        }

        #endregion

        /// <summary>
        /// Consumes the pending repaint level and draws either every visible row or only the
        /// hovered row's buttons. The first visible row is scrollY / stride, and drawing starts
        /// scrollY % stride above the content top, plus the 6 pixel gap. For example, stride 92 and
        /// scrollY 200 give first row 2 with an offset of 16, so that row's body is drawn at top -
        /// 10.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            Rect checkBounds = ContentBounds;
            // The state is reset to None as it is read, so requests made while drawing are kept
            // for the next frame.
            UpdateState state = (UpdateState)Interlocked.Exchange(ref _refreshState, 0);
            if (collector.IsEmptyInstance)
            {
                // An empty collector instance forces a full paint even when nothing is pending.
                state = UpdateState.Full;
            }
            else if (state == UpdateState.None)
            {
                return true;
            }
            // The search result is read once into a local, so a new search result assigned while
            // drawing does not change the rows this frame uses.
            ScheduledTask[] tasks = _searchResult;
            int taskCount;
            if (tasks == null)
            {
                (tasks, taskCount) = Tasks.UnwrapAndCount();
            }
            else
            {
                taskCount = tasks.Length;
            }
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            if (taskCount <= 0)
            {
                // With nothing to show, nothing is drawn or marked dirty.
                return true;
            }
            ReadOnlySpan<D2D1Brush> brushes = _brushes;
            D2D1Brush itemBackBrush = brushes[1], itemForeBrush = brushes[2], itemForeDescBrush = brushes[3],
                      buttonNormalBrush = brushes[4], buttonHoveredBrush = brushes[5], buttonPressedBrush = brushes[6],
                      removeButtonNormalBrush = brushes[7], removeButtonHoveredBrush = brushes[8], removeButtonPressedBrush = brushes[9],
                      currentButtonBrush, currentRemoveButtonBrush;
            // The hovered button uses the pressed brushes while the mouse button is held, and the
            // hovered brushes otherwise.
            if (_buttonPressed)
            {
                currentButtonBrush = buttonPressedBrush;
                currentRemoveButtonBrush = removeButtonPressedBrush;
            }
            else
            {
                currentButtonBrush = buttonHoveredBrush;
                currentRemoveButtonBrush = removeButtonHoveredBrush;
            }
            // normalItemHeight is the drawn row body; itemHeight adds the 6 pixel gap and is the
            // stride between rows.
            int normalItemHeight = InterlockedHelper.Read(in _itemHeight) + 34 + 12;
            int itemHeight = normalItemHeight + 6;
            // lastRenderIndex rounds the viewport bottom up to the next row, so a partly visible
            // row is drawn, and is clamped to the last task.
            int scrollPosition = ViewportPoint.Y, scrollPositionY = scrollPosition, selectedItemIndex = _itemIndex,
                firstRenderIndex = scrollPositionY / itemHeight,
                lastRenderIndex = Math.Min(MathHelper.CeilDiv(scrollPositionY + checkBounds.Height, itemHeight), taskCount - 1),
                renderOffsetX = checkBounds.X + 6, renderOffsetY = checkBounds.Y - scrollPositionY % itemHeight + 6;
            DrawingSize renderSize = new DrawingSize(checkBounds.Width - 12, normalItemHeight);
            if (state == UpdateState.OnlySelectedItemButtonBar)
            {
                // A hover-only repaint is skipped when the hovered row is out of view; a row index
                // of -1 also lands here because it is below firstRenderIndex.
                if (selectedItemIndex < firstRenderIndex || selectedItemIndex > lastRenderIndex)
                {
                    return true;
                }
                // render selected item & its button bar
                DrawingRectangleF itemBounds = new DrawingRectangleF(new DrawingPoint(renderOffsetX, renderOffsetY + (selectedItemIndex - firstRenderIndex) * itemHeight),
                                   renderSize);
                RectF removeButtonBound = RectF.FromXYWH(new DrawingPointF(itemBounds.Right - 28, itemBounds.Y), new DrawingSizeF(28, 28));
                RectF controlBarBound = RectF.FromXYWH(new DrawingPointF(itemBounds.Right - 68, itemBounds.Bottom - 34), new DrawingSizeF(68, 34));
                // The whole row back is filled, but only the two button rectangles are reported as
                // dirty.
                context.FillRectangle((RectF)itemBounds, itemBackBrush);
                // Each button is clipped to its own rectangle so its icon stays inside it.
                context.PushAxisAlignedClip(removeButtonBound, D2D1AntialiasMode.Aliased);
                RenderScheduledTaskRemoveButton(context, removeButtonBound.Location, removeButtonNormalBrush, currentRemoveButtonBrush);
                context.PopAxisAlignedClip();
                context.PushAxisAlignedClip(controlBarBound, D2D1AntialiasMode.Aliased);
                RenderScheduledTaskControlBar(context, controlBarBound.Location, buttonNormalBrush, currentButtonBrush);
                context.PopAxisAlignedClip();
                collector.MarkAsDirty(removeButtonBound);
                collector.MarkAsDirty(controlBarBound);
            }
            else
            {
                // itemBounds moves down one stride per row. Each row is clipped to its bounds, and
                // the button clips nest inside that row clip, so the last PopAxisAlignedClip
                // removes the row clip.
                DrawingRectangleF itemBounds = new DrawingRectangleF(renderOffsetX, renderOffsetY,
                                   renderSize.Width, renderSize.Height);
                // render list
                for (int i = firstRenderIndex; i <= lastRenderIndex; i++)
                {
                    RectF itemBounds_rect = (RectF)itemBounds;
                    ScheduledTask task = tasks[i];
                    D2D1Brush itemRemoveButtonBrush, currentControlBarBrush;
                    // Only the hovered row gets the hovered or pressed brushes; _buttonIndex then
                    // picks which of its buttons uses them.
                    if (i == selectedItemIndex)
                    {
                        currentControlBarBrush = currentButtonBrush;
                        itemRemoveButtonBrush = currentRemoveButtonBrush;
                    }
                    else
                    {
                        currentControlBarBrush = buttonNormalBrush;
                        itemRemoveButtonBrush = removeButtonNormalBrush;
                    }
                    context.PushAxisAlignedClip(itemBounds_rect, D2D1AntialiasMode.Aliased);
                    context.FillRectangle(itemBounds_rect, itemBackBrush);
                    // A task with no cached item still gets its background and buttons, only no
                    // text.
                    if (_renderItems.TryGetValue(task, out RenderItem scheduledTaskWithCache))
                    {
                        // Text sits 6 pixels in from the row's top-left corner.
                        scheduledTaskWithCache.Render(context, new DrawingPointF(itemBounds_rect.X + 6, itemBounds_rect.Y + 6), itemForeBrush, itemForeDescBrush);
                    }
                    // The remove button takes the row's top-right 28 by 28 corner; the control bar
                    // holds two 34 pixel buttons across the bottom-right 68 by 34.
                    RectF removeButtonBound = RectF.FromXYWH(new DrawingPointF(itemBounds_rect.Right - 28, itemBounds_rect.Top), new DrawingSizeF(28, 28));
                    RectF controlBarBound = RectF.FromXYWH(new DrawingPointF(itemBounds_rect.Right - 68, itemBounds_rect.Bottom - 34), new DrawingSizeF(68, 34));
                    context.PushAxisAlignedClip(removeButtonBound, D2D1AntialiasMode.Aliased);
                    RenderScheduledTaskRemoveButton(context, removeButtonBound.Location, removeButtonNormalBrush, itemRemoveButtonBrush);
                    context.PopAxisAlignedClip();
                    context.PushAxisAlignedClip(controlBarBound, D2D1AntialiasMode.Aliased);
                    RenderScheduledTaskControlBar(context, controlBarBound.Location, buttonNormalBrush, currentControlBarBrush);
                    context.PopAxisAlignedClip();
                    context.PopAxisAlignedClip();
                    itemBounds.Y += itemHeight;
                }
                // A full repaint marks the whole content area as dirty.
                collector.MarkAsDirty(checkBounds);
            }
            return true;
        }

        /// <summary>
        /// Draws the reload button (index 2) on the left and the modify button (index 1) to its
        /// right. A slot with no subscribers is left blank, but the position still moves 34 pixels,
        /// so button places do not depend on which events have subscribers. OnMouseMove walks the
        /// slots in the same order.
        /// </summary>
        private void RenderScheduledTaskControlBar(D2D1DeviceContext context, DrawingPointF location, D2D1Brush normalBrush, D2D1Brush activeBrush)
        {
            ReadOnlySpan<ScheduledTaskEventHandler> eventHandlers = _eventHandlers;
            ReadOnlySpan<FontIcon> controlBarIcons = _controlBarIcons;
            int buttonIndex = _buttonIndex;
            for (int i = 2; i > 0; i--)
            {
                if (eventHandlers[i] != null)
                {
                    controlBarIcons[i].Render(context, new DrawingRectangleF(location, Constants.ServerListButtonSize),
                        buttonIndex == i ? activeBrush : normalBrush);
                }
                location.X += 34;
            }
        }

        private void RenderScheduledTaskRemoveButton(D2D1DeviceContext context, DrawingPointF location, D2D1Brush normalBrush, D2D1Brush activeBrush)
        {
            // Draws nothing while RequestTaskRemove has no subscribers, and OnMouseMove then never
            // reports button 0 as hovered.
            if (_eventHandlers[0] == null)
            {
                return;
            }
            _controlBarIcons[0].Render(context, new DrawingRectangleF(location, Constants.ServerListRemoveButtonSize),
                _buttonIndex == 0 ? activeBrush : normalBrush);
        }

        /// <summary>
        /// Builds and measures the cache item for a new task. When the first task already has a
        /// cache item, its layouts serve as formats so the new item matches its fonts; otherwise 18
        /// and 13 point formats are built from the theme's font. Without a theme provider or font
        /// name, the item is returned with no layouts and draws no text until a theme is applied.
        /// </summary>
        private RenderItem CreateRenderItem(ScheduledTask task)
        {
            RenderItem result = new RenderItem(this, task);
            // When the new task is the only one, Tasks[0] is the new task itself, which has no
            // cache entry yet, so the theme path is taken.
            ScheduledTask firstTask = Tasks.Count > 0 ? Tasks[0] : default;
            int preferredItemHeight;
            if (firstTask == null || !_renderItems.TryGetValue(firstTask, out RenderItem another))
            {
                string fontName = Renderer.GetThemeResourceProvider()?.FontName;
                if (fontName == null)
                {
                    return result;
                }
                float preferredHeight;
                var vec = SharedResources.DWriteFactory;
                using (DWriteTextFormat taskNameFormat = vec.CreateTextFormat(fontName, 18.0F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
                {
                    taskNameFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                    taskNameFormat.TextAlignment = DWriteTextAlignment.Leading;
                    taskNameFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                    using (DWriteTextFormat taskSummaryFormat = vec.CreateTextFormat(fontName, 13.0F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
                    {
                        taskSummaryFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                        taskSummaryFormat.TextAlignment = DWriteTextAlignment.Leading;
                        taskSummaryFormat.WordWrapping = DWriteWordWrapping.NoWrap;
                        preferredHeight = result.ApplyFormatsAndReturnPreferredHeight(taskNameFormat, taskSummaryFormat);
                        // Rounded up to whole pixels, as in ApplyThemeCore.
                        preferredItemHeight = (int)preferredHeight + (preferredHeight > (int)preferredHeight ? 1 : 0);
                    }
                }
            }
            else
            {
                float preferredHeight = result.ApplyFormatsAndReturnPreferredHeight(another);
                preferredItemHeight = (int)preferredHeight + (preferredHeight > (int)preferredHeight ? 1 : 0);
            }
            // InterlockedHelper.Max merges this height into _itemHeight; when its result differs
            // from preferredItemHeight, the surface size is recomputed from preferredItemHeight.
            if (InterlockedHelper.Max(ref _itemHeight, preferredItemHeight) != preferredItemHeight)
            {
                RecalulateHeight(preferredItemHeight);
            }
            return result;
        }

        #region IGlobalMouseEvents
        /// <summary>
        /// Hit-tests the pointer against the layout RenderContent draws and stores the hovered row
        /// and button. For example, with stride 92 and no scroll, a pointer 95 pixels below the
        /// content top gives row 1 with remainder 3, which lies in the 6 pixel gap, so no row is
        /// hovered. At 150 pixels it is row 1 with remainder 58.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(args);
            int selectedIndex;
            UpdateState state = UpdateState.None;
            PointF location = args.Location;
            Rect contentBounds = ContentBounds;
            // Rows are counted from the search result while one is active, as in rendering.
            int taskCount = _searchResult != null ? _searchResult.Length : Tasks.Count;
            int itemHeight = InterlockedHelper.Read(in _itemHeight) + 34 + 12 + 6;
            float viewportOffsetY = ViewportPoint.Y;
            if (contentBounds.Contains(location))
            {
                float actualVerticalOffset = args.Y + viewportOffsetY - contentBounds.Y;
                selectedIndex = (int)(actualVerticalOffset / itemHeight);
                // A pointer below the last row counts as no row.
                if (selectedIndex >= taskCount)
                {
                    selectedIndex = -1;
                }
                else if (actualVerticalOffset % itemHeight <= 6)
                {
                    selectedIndex = -1;
                }
            }
            else
            {
                selectedIndex = -1;
            }
            int now = _buttonIndex;
            if (selectedIndex < 0)
            {
                if (now > -1)
                {
                    _buttonIndex = -1;
                    state = UpdateState.OnlySelectedItemButtonBar;
                }
            }
            else
            {
                // Top of the hovered row's slot; the control bar occupies the last 34 pixels of
                // the slot.
                float itemTopPlacement = selectedIndex * itemHeight + contentBounds.Y - viewportOffsetY;
                int newButtonIndex = -1;
                ReadOnlySpan<ScheduledTaskEventHandler> eventHandlers = _eventHandlers;
                DrawingRectangleF removeButtonLocation = new DrawingRectangleF(contentBounds.Right - 6 - 28, itemTopPlacement, 28, 28);
                // The remove button is tested first and only while RequestTaskRemove has
                // subscribers.
                if (eventHandlers[0] != null && removeButtonLocation.Contains(location))
                {
                    newButtonIndex = 0;
                }
                if (newButtonIndex == -1)
                {
                    DrawingRectangleF controlButtonLocation = new DrawingRectangleF(contentBounds.Right - 6 - 68, itemTopPlacement + itemHeight - 34, 34, 34);
                    // Same left-to-right order as RenderScheduledTaskControlBar: index 2 first,
                    // then index 1 one slot to the right.
                    for (int i = 2; i >= 1; i--)
                    {
                        if (eventHandlers[i] != null && controlButtonLocation.Contains(location))
                        {
                            newButtonIndex = i;
                            break;
                        }
                        controlButtonLocation.X += 34;
                    }
                }
                // A changed button needs only the hovered row's button bar repainted.
                if (now != newButtonIndex)
                {
                    _buttonIndex = newButtonIndex;
                    state = UpdateState.OnlySelectedItemButtonBar;
                }
            }
            // When the hovered row changes along with the button state, buttons on two rows
            // change, so a full repaint is requested; a row change with no button change does not
            // raise the repaint level.
            if (_itemIndex != selectedIndex)
            {
                _itemIndex = selectedIndex;
                if (state == UpdateState.OnlySelectedItemButtonBar)
                {
                    state = UpdateState.Full;
                }
            }
            Update(state);
        }

        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(args);
            // Only presses inside the content area count; a press elsewhere leaves _buttonPressed
            // false, so the matching release does nothing here.
            if (ContentBounds.Contains(args.Location))
            {
                _buttonPressed = true;
                // The pressed brush only shows on a hovered button, so only then is the button bar
                // repainted.
                if (_buttonIndex > -1)
                {
                    Update(UpdateState.OnlySelectedItemButtonBar);
                }
            }
        }

        /// <summary>
        /// Acts on a release that follows a press inside the content. Over a button, a left release
        /// raises the event at _eventHandlers[_buttonIndex] for the hovered row's task. With no
        /// button hovered, a right release raises RequestTaskContextMenu for that row. The row and
        /// button come from the last OnMouseMove, not from the release position.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            if (_buttonPressed)
            {
                _buttonPressed = false;
                int buttonIndex = _buttonIndex;
                if (buttonIndex > -1)
                {
                    // The repaint is requested before any handler runs, so the button loses its
                    // pressed look for every mouse button.
                    Update(UpdateState.OnlySelectedItemButtonBar);
                    if (args.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        int selectedItemIndex = _itemIndex;
                        ScheduledTask[] tasks;
                        int itemCount;
                        if (_searchResult == null)
                        {
                            (tasks, itemCount) = Tasks.UnwrapAndCount();
                        }
                        else
                        {
                            tasks = _searchResult;
                            itemCount = tasks.Length;
                        }
                        // The stored index is checked against the current row count because the
                        // list may have changed since the last mouse move.
                        if (selectedItemIndex >= 0 && selectedItemIndex < itemCount)
                        {
                            ScheduledTask scheduledTask = tasks[selectedItemIndex];
                            ScheduledTaskEventHandler[] eventHandlers = _eventHandlers;
                            if (buttonIndex < eventHandlers.Length)
                            {
                                // During a search the index refers to _searchResult, so handlers
                                // get the task the user saw in that row.
                                eventHandlers[buttonIndex]?.Invoke(this, scheduledTask);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    if (args.Button == System.Windows.Forms.MouseButtons.Right && buttonIndex == -1)
                    {
                        int selectedItemIndex = _itemIndex;
                        ScheduledTask[] tasks;
                        int itemCount;
                        if (_searchResult == null)
                        {
                            (tasks, itemCount) = Tasks.UnwrapAndCount();
                        }
                        else
                        {
                            tasks = _searchResult;
                            itemCount = tasks.Length;
                        }
                        if (selectedItemIndex >= 0 && selectedItemIndex < itemCount)
                        {
                            ScheduledTask scheduledTask = tasks[selectedItemIndex];
                            RequestTaskContextMenu?.Invoke(this, scheduledTask);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// When disposing, each task's cache item is removed and disposed, and the brushes are
        /// disposed. In both cases the collection and cache are then emptied and the brush slots
        /// cleared. Clearing Tasks raises TaskListCleared and TaskListChanged, which reach this
        /// control's own handlers.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            ScheduledTaskCollection taskCollection = Tasks;
            ConcurrentDictionary<ScheduledTask, RenderItem> renderItems = _renderItems;
            if (disposing)
            {
                var (tasks, length) = taskCollection.UnwrapAndCount();
                for (int i = 0; i < length; i++)
                {
                    ScheduledTask task = tasks[i];
                    if (renderItems.TryRemove(task, out RenderItem renderItem))
                    {
                        renderItem.Dispose();
                    }
                }
                DisposeHelper.DisposeAll(_brushes);
            }
            taskCollection.Clear();
            renderItems.Clear();
            SequenceHelper.Clear(_brushes);
        }

        protected override void OnScrollBarUpButtonClicked()
        {
            // Each scroll bar arrow click moves 10 pixels; a negative value scrolls up.
            Scrolling(-10);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling(10);
        }

        /// <summary>
        /// Holds the name and summary text layouts for one task.
        /// ApplyFormatsAndReturnPreferredHeight rebuilds them and Render draws them, taking them
        /// out with Interlocked.Exchange so it works on a fixed pair while drawing.
        /// </summary>
        private sealed class RenderItem : IDisposable
        {
            private readonly ScheduledTaskList _taskList;
            private readonly ScheduledTask _task;
            private DWriteTextLayout _taskNameLayout;
            private DWriteTextLayout _taskSummaryLayout;
            private bool _disposed;

            public ScheduledTask ScheduledTask
                => _task;

            public RenderItem(ScheduledTaskList taskList, ScheduledTask task)
            {
                _taskList = taskList;
                _task = task;
                _taskNameLayout = null;
                _taskSummaryLayout = null;
                _disposed = false;
            }

            /// <summary>
            /// Reuses another item's layouts as formats, which keeps that item's fonts; when that
            /// item has no layouts yet the result is 0 and nothing changes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public float ApplyFormatsAndReturnPreferredHeight(RenderItem another)
                => ApplyFormatsAndReturnPreferredHeight(another._taskNameLayout, another._taskSummaryLayout);

            /// <summary>
            /// Lays out the name and display summary with no size limit, then sets each layout's
            /// MaxHeight to its measured height rounded up; Render uses the name's MaxHeight to
            /// place the summary below it. For example, heights 24.3 and 16.0 become 25 and 16, and
            /// the method returns 41. If either format is null it returns 0 and keeps the old
            /// layouts.
            /// </summary>
            public float ApplyFormatsAndReturnPreferredHeight(DWriteTextFormat taskNameFormat, DWriteTextFormat taskSummaryFormat)
            {
                if (taskNameFormat == null || taskSummaryFormat == null)
                {
                    return 0;
                }
                ScheduledTask task = _task;
                DWriteFactory factory = SharedResources.DWriteFactory;
                DWriteTextLayout taskNameLayout = factory.CreateTextLayout(task.Name, taskNameFormat, float.PositiveInfinity, float.PositiveInfinity);
                DWriteTextLayout taskSummaryLayout = factory.CreateTextLayout(_taskList.GetTaskSummaryForDisplay(task), taskSummaryFormat, float.PositiveInfinity, float.PositiveInfinity);
                float taskNameLayoutActualMaxHeight = (float)Math.Ceiling(taskNameLayout.GetMetrics().Height);
                taskNameLayout.MaxHeight = taskNameLayoutActualMaxHeight;
                float taskSummaryLayoutActualMaxHeight = (float)Math.Ceiling(taskSummaryLayout.GetMetrics().Height);
                taskSummaryLayout.MaxHeight = taskSummaryLayoutActualMaxHeight;
                // The new layouts take the place of the stored ones through SwapDispose.
                DisposeHelper.SwapDispose(ref _taskNameLayout, taskNameLayout);
                DisposeHelper.SwapDispose(ref _taskSummaryLayout, taskSummaryLayout);
                return taskNameLayoutActualMaxHeight + taskSummaryLayoutActualMaxHeight;
            }

            /// <summary>
            /// Draws the name at location and the summary directly below it; a missing layout is
            /// skipped.
            /// </summary>
            public void Render(D2D1DeviceContext context, DrawingPointF location, D2D1Brush taskNameBrush, D2D1Brush taskSummaryBrush)
            {
                var taskNameLayout = Interlocked.Exchange(ref _taskNameLayout, null);
                var taskSummaryLayout = Interlocked.Exchange(ref _taskSummaryLayout, null);
                if (taskNameLayout != null)
                {
                    context.DrawTextLayout(location, taskNameLayout, taskNameBrush);
                    location.Y += taskNameLayout.MaxHeight;
                }
                if (taskSummaryLayout != null)
                {
                    context.DrawTextLayout(location, taskSummaryLayout, taskSummaryBrush);
                }
                // The taken layouts are handed back through NullSwapOrDispose once drawing is
                // done.
                DisposeHelper.NullSwapOrDispose(ref _taskNameLayout, taskNameLayout);
                DisposeHelper.NullSwapOrDispose(ref _taskSummaryLayout, taskSummaryLayout);
            }

            private void Dispose(bool disposing)
            {
                // Guarded by _disposed so repeated calls do nothing; the layouts are released only
                // on the disposing path.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                if (disposing)
                {
                    DisposeHelper.SwapDispose(ref _taskNameLayout, null);
                    DisposeHelper.SwapDispose(ref _taskSummaryLayout, null);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// IList wrapper that raises events after each change has been applied to the list. A
        /// single-item change raises TaskAdded or TaskRemoved, or both for a replacement with
        /// removal first, then TaskListChanged. AddRange raises TaskAdded per item and one
        /// TaskListChanged at the end, and Clear raises TaskListCleared then TaskListChanged.
        /// </summary>
        public sealed class ScheduledTaskCollection : IList<ScheduledTask>
        {
            private readonly UnwrappableList<ScheduledTask> _list;

            public ScheduledTaskCollection()
            {
                _list = new UnwrappableList<ScheduledTask>(4);
            }

            public event EventHandler<ScheduledTask> TaskAdded;
            public event EventHandler<ScheduledTask> TaskRemoved;
            public event EventHandler TaskListCleared;
            public event EventHandler TaskListChanged;

            public int Count
                => _list.Count;

            /// <summary>A copy of the tasks, in list order.</summary>
            public ScheduledTask[] Snapshot => _list.ToArray();

            public bool IsReadOnly
                => _list.IsReadOnly;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ScheduledTask[] Unwrap() => _list.Unwrap();

            public ScheduledTask this[int index]
            {
                get => _list[index];
                // Setting by index goes through Replace, so it raises the removal and addition
                // events.
                set => Replace(index, value);
            }

            public void Insert(int index, ScheduledTask item)
            {
                _list.Insert(index, item);
                TaskAdded?.Invoke(this, item);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void Add(ScheduledTask item)
            {
                _list.Add(item);
                TaskAdded?.Invoke(this, item);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void AddRange(IList<ScheduledTask> collection)
            {
                _list.AddRange(collection);
                foreach (ScheduledTask task in collection)
                {
                    TaskAdded?.Invoke(this, task);
                }
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public bool Remove(ScheduledTask item)
            {
                if (!_list.Remove(item))
                {
                    return false;
                }
                TaskRemoved?.Invoke(this, item);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }

            public void RemoveAt(int index)
            {
                // The task is read before removal so the event can carry it.
                ScheduledTask task = _list[index];
                _list.RemoveAt(index);
                TaskRemoved?.Invoke(this, task);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void Replace(ScheduledTask oldScheduledTask, ScheduledTask task)
            {
                // When the old task is not in the list, nothing changes and no event is raised.
                int index = _list.IndexOf(oldScheduledTask);
                if (index < 0)
                {
                    return;
                }
                _list[index] = task;
                TaskRemoved?.Invoke(this, oldScheduledTask);
                TaskAdded?.Invoke(this, task);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public void Replace(int index, ScheduledTask task)
            {
                ScheduledTask oldScheduledTask = _list[index];
                _list[index] = task;
                TaskRemoved?.Invoke(this, oldScheduledTask);
                TaskAdded?.Invoke(this, task);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public int IndexOf(ScheduledTask item)
                => _list.IndexOf(item);

            public void Clear()
            {
                _list.Clear();
                TaskListCleared?.Invoke(this, EventArgs.Empty);
                TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public bool Contains(ScheduledTask item)
                => _list.Contains(item);

            public void CopyTo(ScheduledTask[] array, int arrayIndex)
            {
                _list.CopyTo(array, arrayIndex);
            }

            public IEnumerator<ScheduledTask> GetEnumerator()
                => _list.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator()
                => ((IEnumerable)_list).GetEnumerator();

            /// <summary>
            /// Callers in this file read only the first length entries of the returned array.
            /// </summary>
            public (ScheduledTask[] array, int length) UnwrapAndCount()
                => (_list.Unwrap(), _list.Count);

            public ScheduledTask Find(Predicate<ScheduledTask> predicate)
                => _list.Find(predicate);
        }
    }
}
