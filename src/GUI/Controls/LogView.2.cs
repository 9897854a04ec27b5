/*
 * Shows a scrollable list of log messages drawn with Direct2D and DirectWrite, with hover
 * highlighting, mouse-drag text selection and Ctrl+C copying. LogView hands each new message to an
 * inner ItemStore, which keeps two parallel lists: the top Y offset of every item on the scroll
 * surface, and the item itself, ordered by an id that grows with each push. Every store call that
 * changes the items returns the total content height, and LogView writes it into SurfaceSize so
 * the vertical scroll range follows the content. Rendering, hover and selection find items by
 * surface Y through binary search on the offsets. RenderedItem (time column plus message) or
 * SimpleRenderedItem (message only) then draws or hit-tests the text, using selection points that
 * the view stores on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native;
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
using LorriVo.Common.Text;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Message;
using LorriVo.PrivateComLib.Strings;
using LorriVo.Windows.Collections;
using LorriVo.Windows.Extensions;
using LorriVo.Windows.GUI.Utils;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class LogView : ScrollableElementBase, ICursorPredicator, IKeyEvents
    {
        /// <summary>
        /// Theme keys, looked up as ThemePrefix + '.' + name. The position of each name is fixed
        /// and is used as a brush index: 0 back, 1 hover fill, 2 disabled back, 3 border, 4 to 6
        /// the foreground per message type, 7 and 8 the selection colours. RenderContent picks the
        /// foreground as DefaultForeBrushId (4) plus the message type's integer value, so a value
        /// of 2 lands on index 6, "fore.error".
        /// </summary>
        private static readonly string[] _brushNames = new string[]
        {
            "back",
            "back.hovered",
            "back.disabled",
            "border",
            "fore",
            "fore.warning",
            "fore.error",
            "selection.back",
            "selection.fore"
        };

        /// <summary>
        /// Cursor worked out by CheckHoveringMessage on the last mouse move or scroll. It is null
        /// whenever the pointer is not over an item's text.
        /// </summary>
        public Cursor PredicatedCursor => _cursor;

        /// <summary>
        /// A messageLimit above zero makes the store cap how many items it keeps; zero or less
        /// keeps every item. allowTimeField chooses whether new items get a time column
        /// (RenderedItem) or show only the message (SimpleRenderedItem).
        /// </summary>
        public LogView(CoreWindow window, int messageLimit, bool allowTimeField)
            : base(window, "app.logview")
        {
            // One slot per entry in _brushNames, so slot i always holds the brush for name i. The
            // slots stay null until ApplyThemeCore fills them.
            _brushes = new D2D1Brush[_brushNames.Length];
            _selectedItems = new UnwrappableList<IRenderedItem>(4);
            ScrollBarType = ScrollBarType.AutoVertial;
            _window = window;
            _store = new ItemStore(messageLimit, allowTimeField);
            StickBottom = true;
        }

        /// <summary>
        /// The index passed to each of these overrides is the position of its name in _brushNames.
        /// </summary>
        protected override D2D1Brush GetBackBrush()
            => _brushes[0];

        protected override D2D1Brush GetBackDisabledBrush()
            => _brushes[2];

        protected override D2D1Brush GetBorderBrush()
            => _brushes[3];

        /// <summary>
        /// Runs again on every theme change. Each brush slot is replaced and the old brush
        /// disposed. After that the store re-measures all items, because the font can change with
        /// the theme.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            ref D2D1Brush[] brushes = ref _brushes;
            string[] brushNames = _brushNames;
            D2D1Brush tempBrush;
            string prefix = ThemePrefix;
            string element;
            for (int i = 0, length = brushes.Length; i < length; i++)
            {
                ref D2D1Brush targetBrush = ref brushes[i];
                element = (prefix + '.' + brushNames[i]);
                // The control keeps its own clone of the provider's brush when cloning succeeds,
                // and uses the provider's instance when the clone comes back null. A key the theme
                // lacks leaves the slot null.
                D2D1Brush currentBrush = provider.TryGetBrush(element, out tempBrush) ? (tempBrush.CloneOrNull() ?? tempBrush) : null;
                DisposeHelper.SwapDispose(ref targetBrush, currentBrush);
            }

            // The store rebuilds every text layout only if the theme's font name differs from the
            // one last used. Otherwise it only re-wraps the layouts it already has.
            int contentHeight = _store.ApplyTheme(provider);
            SurfaceSize = new Size(0, contentHeight);
        }

        /// <summary>
        /// Re-wraps every item whenever the content area changes size, and then updates the scroll
        /// height.
        /// </summary>
        protected override void OnContentBoundsChanged()
        {
            base.OnContentBoundsChanged();
            // The width given to the items is 6 pixels narrower than the content area. A return of
            // -1 means the width did not change, so the surface and the paint are left as they
            // are.
            int contentHeight = _store.ResizeAllItem(ContentBounds.Width - 6);
            if (contentHeight < 0)
                return;
            SurfaceSize = new Size(0, contentHeight);
            Update();
        }

        #region Public methods
        /// <summary>
        /// Order matters here: the view scrolls to the top and the surface collapses to zero before
        /// the items go, so no scroll offset stays pointing past the now empty content.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            ScrollingTo(0);
            SurfaceSize = Size.Empty;
            _store.Clear();
            Update();
        }

        /// <summary>
        /// PushItem returns the new total content height, including the new item. That height
        /// becomes the surface height, so the vertical scroll bar grows with each message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, MessageProcessEngine.ProcessedMessage message)
        {
            SurfaceSize = new Size(0, _store.PushItem(type, message));
            Update();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, WrappedString message)
        {
            SurfaceSize = new Size(0, _store.PushItem(type, message));
            Update();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, string message)
        {
            SurfaceSize = new Size(0, _store.PushItem(type, message));
            Update();
        }

        /// <summary>
        /// 尝试往上滚动消息列表一下
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollUpMessageListOnce()
        {
            // First aligns the top of the view to the top of the item under the top edge. It only
            // moves to the previous item when the view is already aligned. Example: item tops at
            // 0, 43 and 86, with the view at Y 60. The item at 43 is found and 60 > 43, so the
            // view scrolls to 43. A second call finds 43 == 43 and scrolls to 0.
            int currentY = ViewportPoint.Y;
            if (currentY <= 0)
                return;
            ItemStore store = _store;
            IRenderedItem currentCenterItem = store.GetItemFromViewportY(currentY, false);
            if (currentCenterItem is null)
                return;
            int currentItemY = store.GetViewportYFromItem(store.GetItemFromViewportY(currentY, false));
            if (currentY > currentItemY)
            {
                ScrollingTo(currentItemY);
                return;
            }
            currentCenterItem = store.GetPreviousItem(currentCenterItem);
            if (currentCenterItem is null)
                return;
            ScrollingTo(store.GetViewportYFromItem(currentCenterItem));
        }

        /// <summary>
        /// 尝试往下滚动消息列表一下
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollDownMessageListOnce()
        {
            // Mirror of ScrollUpMessageListOnce, but it works on the bottom edge. The target
            // scroll Y lines up an item's bottom with the bottom of the view: the item's top plus
            // its height, minus the view height.
            int height = ContentBounds.Height;
            int currentCenterY = ViewportPoint.Y + height;
            if (currentCenterY <= 0)
                return;
            ItemStore store = _store;
            IRenderedItem currentCenterItem = store.GetItemFromViewportY(currentCenterY, false);
            if (currentCenterItem is null)
                return;
            // Example: view height 100, scroll Y 0, so the bottom edge is at 100. The item there
            // has top 86 and height 40, so the target is 86 + 40 - 100 = 26. Since 0 < 26, the
            // view scrolls to 26. At 26 the next call moves on to the following item.
            int currentItemY = store.GetViewportYFromItem(currentCenterItem) + currentCenterItem.MeasureLayoutHeight() - height;
            if (currentCenterY - height < currentItemY)
            {
                ScrollingTo(currentItemY);
                return;
            }
            currentCenterItem = store.GetNextItem(currentCenterItem);
            if (currentCenterItem is null)
                return;
            ScrollingTo(store.GetViewportYFromItem(currentCenterItem) + currentCenterItem.MeasureLayoutHeight() - height);
        }
        #endregion


        /// <summary>
        /// Draws only the items the store reports as overlapping the current scroll window. Each
        /// one is clipped to its own row, so text longer than its measured height cannot paint over
        /// its neighbours.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush[] brushes = _brushes;
            D2D1Brush selectionBackBrush = brushes[ItemStore.SelectionBackBrushId];
            D2D1Brush selectionForeBrush = brushes[ItemStore.SelectionForeBrushId];
            Rect bounds = ContentBounds;
            int scrollY = ViewportPoint.Y;
            IRenderedItem hoveredMessage = _hoveredItem;
            foreach (KeyValuePair<int, IRenderedItem> itemData in _store.EnumerateItemsInViewport(scrollY, bounds.Height))
            {
                int currentY = itemData.Key;
                IRenderedItem renderedItem = itemData.Value;
                // Turns the surface offset into a screen Y. Example: key 120, scroll Y 100 and
                // content top 10 give screen Y 30.
                currentY = currentY - scrollY + bounds.Y;
                RectF renderArea = new RectF(bounds.X, currentY, bounds.Right, currentY + renderedItem.MeasureLayoutHeight());
                context.PushAxisAlignedClip(in renderArea, D2D1AntialiasMode.Aliased); // 确保图层被裁切，防止炸列表
                if (ReferenceEquals(renderedItem, hoveredMessage))
                {
                    D2D1Brush hoveredBrush = brushes[1];
                    context.FillRectangle(in renderArea, hoveredBrush);
                }
                // Text starts 3 pixels in from the left edge of the content. The foreground brush
                // comes from the item's message type, as laid out in _brushNames.
                renderedItem.Render(context, new PointF(bounds.X + 3, currentY), brushes[ItemStore.DefaultForeBrushId + (int)renderedItem.Type], selectionBackBrush, selectionForeBrush);
                context.PopAxisAlignedClip(); // 抛出图层
            }
            return true;
        }

        /// <summary>
        /// Any press clears the current selection first, even outside the list. A new drag only
        /// starts when the press lands inside the content bounds.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);
            UnwrappableList<IRenderedItem> oldSelectedItems = _selectedItems;
            if (oldSelectedItems.Count > 0)
            {
                foreach (IRenderedItem selectedItem in oldSelectedItems)
                    selectedItem.MarkSelection(default, default);
                oldSelectedItems.Clear();
                Update();
            }

            Rect bounds = ContentBounds;
            PointF location = args.Location;
            if (!bounds.Contains(location))
                return;
            _isPressing = true;
            // The anchor is stored in surface coordinates, so it stays on the same text while the
            // view scrolls during the drag.
            _pressingPoint = GetViewportPoint(in bounds, location);
        }

        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);
            // Only ends the drag. Selection marks stay on the items so Ctrl+C can still copy them.
            _isPressing = false;
        }

        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);
            PointF location = args.Location;
            // Remembers the last screen position, so OnViewportPointChanged can redo hover and
            // selection when the content scrolls under a mouse that has not moved.
            _recordedPoint = location;
            DoSelectionBehavior(location);
        }

        public override void OnViewportPointChanged()
        {
            base.OnViewportPointChanged();
            DoSelectionBehavior(_recordedPoint);
        }

        /// <summary>
        /// Only Ctrl+C does anything. The selected items' text is joined with '\n' in the order the
        /// items sit in _selectedItems, and the result goes to the clipboard.
        /// </summary>
        public unsafe void OnKeyDown(KeyEventArgs args)
        {
            if (!args.Control || args.KeyCode != Keys.C)
                return;
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            int count = selectedItems.Count;
            if (count <= 0)
                return;
            // The loop is bounded by Count, not by the length of the unwrapped array.
            IRenderedItem[] itemArr = selectedItems.Unwrap();
            const int bufferSize = 2048; // 长度有硬性限制，不能修改
            StringBuilderTiny builder = default;
            char* buffer = stackalloc char[bufferSize];
            // The builder starts on a 2048-character buffer on the stack. It is disposed after
            // ToString has copied the text out.
            builder.SetStartPointer(buffer, bufferSize);
            for (int i = 0; i < count; i++)
            {
                if (builder.Length > 0)
                    builder.Append('\n'); // 使用换行符分隔
                itemArr[i].AppendSelectionText(ref builder);
            }
            Clipboard.SetText(builder.ToString());
            builder.Dispose();
        }

        public void OnKeyUp(KeyEventArgs args)
        {
            ; // 无事发生
        }

        #region Selection Behaviors
        private void DoSelectionBehavior(PointF location)
        {
            // Uses the non-short-circuit | on purpose, so the hover check, which also refreshes
            // the cursor, runs even when the selection check returns true, and the other way
            // round.
            if (CheckHoveringMessage(location) | CheckSelection(location))
                Update();
        }

        /// <summary>
        /// Turns a screen point into coordinates local to the item. Example: content top 10,
        /// pointer Y 50, scroll Y 100 and item top 120 give y = 50 - 10 + 100 - 120 = 20. Returns
        /// null when no item is hovered.
        /// </summary>
        private Cursor GetPredicatedCursor(IRenderedItem hoveredMessage, PointF location)
        {
            if (hoveredMessage is null)
                return null;
            Rect bounds = ContentBounds;
            float x = location.X - bounds.X - 6f;
            float y = location.Y - bounds.Y + ViewportPoint.Y - _store.GetViewportYFromItem(hoveredMessage);
            return hoveredMessage.OnMouseMove(x, y);
        }

        /// <summary>
        /// Returns null outside the content bounds, below the end of the content, and in the
        /// 3-pixel gap between items, because it asks the store with excludeGap set.
        /// </summary>
        private IRenderedItem GetHoveredMessageFromPoint(PointF location)
        {
            Rect bounds = ContentBounds;
            if (!bounds.Contains(location))
                return null;
            int viewportY = ((int)Math.Floor(location.Y) - bounds.Y + ViewportPoint.Y);
            if (viewportY > SurfaceSize.Height)
                return null;
            return _store.GetItemFromViewportY(viewportY, true);
        }

        /// <summary>
        /// The cursor is refreshed on every call. The return value is true only when the hovered
        /// item changes, which is when the hover fill needs a repaint.
        /// </summary>
        private bool CheckHoveringMessage(PointF location)
        {
            IRenderedItem newHoveredMessage = GetHoveredMessageFromPoint(location);
            _cursor = GetPredicatedCursor(newHoveredMessage, location);
            if (ReferenceEquals(_hoveredItem, newHoveredMessage))
                return false;
            _hoveredItem = newHoveredMessage;
            return true;
        }

        /// <summary>
        /// Does nothing unless a drag is in progress. Dragging above or below the content scrolls
        /// by the distance outside, rounded up so any overshoot moves at least one pixel. Example:
        /// content top 10, pointer Y 4.5, so the view scrolls by -6.
        /// </summary>
        private bool CheckSelection(PointF location)
        {
            if (!_isPressing)
                return false;
            PointF oldStartPoint = _pressingPoint;
            Rect bounds = ContentBounds;
            float locationY = location.Y;
            if (locationY < bounds.Y)
                Scrolling(-(int)Math.Ceiling(bounds.Y - locationY));
            else if (locationY > bounds.Bottom)
                Scrolling((int)Math.Ceiling(locationY - bounds.Bottom));
            // Converted only after the auto-scroll, so the new ViewportPoint is already included.
            location = GetViewportPoint(in bounds, location);
            float x1 = oldStartPoint.X;
            float y1 = oldStartPoint.Y;
            float x2 = location.X;
            float y2 = location.Y;
            UnwrappableList<IRenderedItem> oldSelectedItems = _selectedItems;
            UnwrappableList<IRenderedItem> newSelectedItems = new UnwrappableList<IRenderedItem>(4);
            // Reuses the viewport query with the smaller Y as the top and the Y distance as the
            // height, which returns every item the drag spans.
            foreach (var container in _store.EnumerateItemsInViewport((int)Math.Floor(Math.Min(y1, y2)), (int)Math.Ceiling(Math.Abs(y2 - y1))))
            {
                int itemLocationY = container.Key;
                IRenderedItem item = container.Value;
                int height = item.MeasureLayoutHeight();
                // Both drag points are made local to this item. The item then clips them to its
                // own box, which is 12 pixels narrower than the content and as tall as the item's
                // measured height.
                PointF startPoint = new PointF(x1, y1 - itemLocationY);
                PointF endPoint = new PointF(x2, y2 - itemLocationY);
                // 尝试按元素标记选择区域
                if (TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(bounds.Width - 12, height)))
                {
                    item.MarkSelection(startPoint, endPoint);
                    newSelectedItems.Add(item);
                }
            }
            int newCount = newSelectedItems.Count;
            if (newCount < 0) // 一个都没选中
            {
                // 清空旧的选择区域标记
                foreach (IRenderedItem item in oldSelectedItems)
                    item.MarkSelection(default, default);
                oldSelectedItems.Clear();
                return false;
            }
            else
            {
                // Items that were selected before but are not in the new set have their marks
                // cleared. The items in the new set were marked in the loop above. The contents
                // are then copied into the kept list, which OnMouseDown and OnKeyDown read.
                for (int i = 0, count = oldSelectedItems.Count; i < count; i++)
                {
                    IRenderedItem item = oldSelectedItems[i];
                    if (!newSelectedItems.Contains(item))
                        item.MarkSelection(default, default);
                }
                oldSelectedItems.Clear();
                oldSelectedItems.AddRange(newSelectedItems);
                return newCount > 0;
            }
        }

        /// <summary>
        /// Screen to surface coordinates. Example: content origin (10, 10), scroll (0, 100) and
        /// pointer (30, 50) give (20, 140).
        /// </summary>
        private PointF GetViewportPoint(in Rect bounds, PointF original)
        {
            Point viewportPoint = ViewportPoint;
            return new PointF(original.X - bounds.X + viewportPoint.X, original.Y - bounds.Y + viewportPoint.Y);
        }

        /// <summary>
        /// Puts the point with the smaller Y first, so the core can treat one point as the top and
        /// the other as the bottom whichever way the drag went.
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegion(ref PointF startPoint, ref PointF endPoint, SizeF size)
        {
            float y1 = startPoint.Y;
            float y2 = endPoint.Y;
            if (y1 <= y2)
                return TryAdjustSelectionPointsIntoRegionCore(ref startPoint, ref endPoint, size);
            else
                return TryAdjustSelectionPointsIntoRegionCore(ref endPoint, ref startPoint, size);
        }

        /// <summary>
        /// Returns false when the selection lies wholly below the region (top &gt; height) or
        /// wholly above it (bottom &lt; 0). Otherwise it clamps: a top above the region becomes (0,
        /// 0), the start of the text, and a bottom below it becomes (width, height), the end.
        /// Example: height 40, top Y -10, bottom Y 25 gives top (0, 0) and an unchanged bottom.
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegionCore(ref PointF topPoint, ref PointF bottomPoint, SizeF size)
        {
            float topY = topPoint.Y;
            float bottomY = bottomPoint.Y;
            float height = size.Height;
            if (topY > height)
                return false;
            if (topY < 0)
            {
                if (bottomY < 0)
                    return false;
                topPoint = PointF.Empty;
            }
            if (bottomY > height)
                bottomPoint = new PointF(size.Width, height);
            return true;
        }
        #endregion

        private sealed partial class ItemStore // 消息列表存储
        {
            /// <summary>
            /// Every public member takes _syncLock, so the two parallel lists always change
            /// together. A positive limit makes both lists LimitedBigList with the same capacity;
            /// otherwise both are unbounded. The font name stays empty until the first ApplyTheme.
            /// </summary>
            public ItemStore(int itemLimit, bool allowTimeField)
            {
                _syncLock = new object();
                _allowTimeField = allowTimeField;
                _fontName = string.Empty;
                _idCounter = 0UL;
                if (itemLimit > 0)
                {
                    _sortedItemMapping_Keys = new LimitedBigList<int>(itemLimit);
                    _sortedItemMapping_Values = new LimitedBigList<IRenderedItem>(itemLimit);
                }
                else
                {
                    _sortedItemMapping_Keys = new UnlimitedBigList<int>();
                    _sortedItemMapping_Values = new UnlimitedBigList<IRenderedItem>();
                }
            }

            /// <summary>
            /// Returns -1 when the width is unchanged, and LogView reads that as nothing to do.
            /// Otherwise it re-wraps every item without forcing new layouts and returns the new
            /// total height.
            /// </summary>
            public int ResizeAllItem(int itemWidth)
            {
                lock (_syncLock)
                {
                    if (_itemWidth == itemWidth)
                        return -1;
                    _itemWidth = itemWidth;
                    return ReMeasureAllItem(_fontName, itemWidth, false);
                }
            }

            public int ApplyTheme(IThemeResourceProvider provider)
            {
                string fontName = provider.FontName;
                lock (_syncLock)
                {
                    // Forcing rebuilds every layout from new text formats. That is only needed
                    // when the font itself changes, because plain re-wrapping keeps the old font.
                    bool force = !SequenceHelper.Equals(fontName, _fontName);
                    _fontName = fontName;
                    return ReMeasureAllItem(fontName, _itemWidth, force);
                }
            }

            /// <summary>
            /// The text formats are lazy, so they are created only if some item really needs a new
            /// layout. They are disposed in finally whether or not measuring throws; the
            /// null-conditional covers formats that were never created.
            /// </summary>
            private int ReMeasureAllItem(string fontName, int itemWidth, bool force)
            {
                LazyTinyRefStruct<DWriteTextFormat> formatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForMessage(fontName));
                LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForTime(fontName));
                try
                {
                    return ReMeasureAllItemCore(itemWidth, force, in formatLazy, in timeFormatLazy);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    formatLazy.GetValueDirectly()?.Dispose();
                    timeFormatLazy.GetValueDirectly()?.Dispose();
                }
            }

            private int ReMeasureAllItemCore(int itemWidth, bool force, in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                return ReMeasureAllItemCore(itemWidth, force, 0, _sortedItemMapping_Keys.Count, in formatLazy, in timeFormatLazy);
            }

            /// <summary>
            /// Walks the items in order, giving each key the running top offset, then adding the
            /// item's height plus a 3-pixel gap. The result is the total content height. Example:
            /// heights 20 and 30 give keys 0 and 23 and a total of 53. Uninitialized items get a
            /// full layout even when force is false.
            /// </summary>
            private int ReMeasureAllItemCore(int itemWidth, bool force, int startIndex, int count, in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                if (count <= 0)
                    return 0;
                IBigList<int> keys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                // 确保当前元素的上一个元素的排列结果是正确的（假如startIndex不为0的话）
                int currentContentHeight;
                // When starting at the first item, the running top begins at the top of the
                // surface.
                if (startIndex == 0)
                    currentContentHeight = 0;
                else
                {
                    currentContentHeight = MeasureItemListHeightCore(0, startIndex, itemWidth, force, in formatLazy, in timeFormatLazy);
                    int keyCount = keys.Count;
                    if (keyCount < count)
                        startIndex -= (count - keyCount); // 如果对应索引位置的元素在key数量不足时会越界的情况下，往前取元素进行刷新。这样必定能避免错误结果
                }
                for (int i = startIndex, end = startIndex + count; i < end; i++)
                {
                    IRenderedItem item = values[i];
                    keys[i] = currentContentHeight;
                    if (force || !item.IsInitialized())
                        currentContentHeight += item.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, itemWidth);
                    else
                        currentContentHeight += item.SetLayoutWidthAndMeasure(itemWidth);
                    currentContentHeight += 3;
                }
                formatLazy.GetValueDirectly()?.Dispose();
                timeFormatLazy.GetValueDirectly()?.Dispose();
                if (count > 0)
                    currentContentHeight -= 3;
                return currentContentHeight;
            }

            /// <summary>
            /// Formats a wall-clock time as 24-hour hours, minutes and seconds. The ':' in a custom
            /// .NET format string is replaced by the current culture's time separator.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static WrappedString CreateTimeString(DateTime time)
                => WrappedString.Create(time.ToString("HH:mm:ss"));

            /// <summary>
            /// Builds the eight characters hh:mm:ss by hand in a stack buffer, splitting each field
            /// into tens and units. Example: 9:05:42 becomes '0','9',':','0','5',':','4','2'. Only
            /// field values from 0 to 99 give two digits.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static unsafe WrappedString CreateTimeString(in MessageProcessEngine.ProcessedMessage.MessageTime time)
            {
                const int len = 8;
                char* ptr = stackalloc char[len];
                ptr[2] = ptr[5] = ':';
                int remainder;
                int quotient;
                quotient = MathHelper.DivRem(time.Hour, 10, out remainder);
                ptr[0] = (char)(quotient + '0');
                ptr[1] = (char)(remainder + '0');

                quotient = MathHelper.DivRem(time.Minute, 10, out remainder);
                ptr[3] = (char)(quotient + '0');
                ptr[4] = (char)(remainder + '0');

                quotient = MathHelper.DivRem(time.Second, 10, out remainder);
                ptr[6] = (char)(quotient + '0');
                ptr[7] = (char)(remainder + '0');
                return WrappedString.Create(ptr, len);
            }

            /// <summary>
            /// Under the lock, each item gets the next id, and the lists' binary searches depend on
            /// ids rising in push order. The time column shows the message's own timestamp.
            /// </summary>
            public int PushItem(MessageType type, MessageProcessEngine.ProcessedMessage message)
            {
                lock (_syncLock)
                {
                    IRenderedItem item;
                    ulong id = _idCounter++;
                    if (_allowTimeField)
                        item = new RenderedItem(id, type, CreateTimeString(message.Time), message.Message);
                    else
                        item = new SimpleRenderedItem(id, type, message.Message);
                    return PushItemCore(item);
                }
            }

            /// <summary>
            /// For plain text the time column shows the moment of the push, read from DateTime.Now.
            /// </summary>
            public int PushItem(MessageType type, WrappedString message)
            {
                lock (_syncLock)
                {
                    IRenderedItem item;
                    ulong id = _idCounter++;
                    if (_allowTimeField)
                        item = new RenderedItem(id, type, CreateTimeString(DateTime.Now), message);
                    else
                        item = new SimpleRenderedItem(id, type, message);
                    return PushItemCore(item);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public int PushItem(MessageType type, string message)
                => PushItem(type, WrappedString.Create(message));

            /// <summary>
            /// A new item's top is the bottom of the current last item plus the 3-pixel gap. The
            /// return value is that top plus the new item's height, which is the new total height.
            /// Example: last item top 23 and height 30 give a new top of 56; a new item 20 high
            /// returns 76.
            /// </summary>
            private int PushItemCore(IRenderedItem item)
            {
                string fontName = _fontName;
                LazyTinyRefStruct<DWriteTextFormat> formatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForMessage(fontName));
                LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForTime(fontName));
                try
                {
                    IBigList<int> keys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                    int lastIndex = keys.Count;
                    int itemWidth = _itemWidth;
                    // The value is appended only after the preceding items are measured, so keys
                    // and values are still aligned during that measure.
                    // Before the first layout pass the width is unknown. The item gets a
                    // placeholder top of 0 and stays unmeasured until ResizeAllItem re-measures
                    // everything.
                    if (itemWidth <= 0)
                    {
                        values.Add(item);
                        keys.Add(0);
                        return 0;
                    }
                    // Measuring over all existing items returns the bottom of the last one. It
                    // also lays that item out if it has not been laid out yet.
                    int height = lastIndex <= 0 ? 0 : (MeasureItemListHeightCore(0, lastIndex, itemWidth, false, in formatLazy, in timeFormatLazy) + 3);
                    values.Add(item);
                    // When the capped list was already full, every key is rebased on the first key
                    // after the Add, so the first remaining item starts at 0. Example: keys 23,
                    // 56, 90 become 0, 33, 67, and the returned height also drops by 23.
                    if (keys is LimitedBigList<int> limitedKeys)
                    {
                        bool isHitLimit = limitedKeys.IsHitLimit();
                        limitedKeys.Add(height);
                        if (isHitLimit)
                        {
                            int subtractValue = limitedKeys[0];
                            SequenceHelper.Substract(limitedKeys.Unwrap(), subtractValue);
                            height -= subtractValue;
                        }
                    }
                    else
                        keys.Add(height);
                    // The new item is measured only after its key is in place, so its height adds
                    // to the right top.
                    if (item.IsInitialized())
                        height += item.SetLayoutWidthAndMeasure(itemWidth);
                    else
                        height += item.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, itemWidth);
                    return height;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    formatLazy.GetValueDirectly()?.Dispose();
                    timeFormatLazy.GetValueDirectly()?.Dispose();
                }
            }

            /// <summary>
            /// Both lists are emptied under one lock so they stay the same length. The id counter
            /// keeps counting, so ids stay unique across clears.
            /// </summary>
            public void Clear()
            {
                lock (_syncLock)
                {
                    _sortedItemMapping_Keys.Clear();
                    _sortedItemMapping_Values.Clear();
                }
            }

            /// <summary>
            /// Only the last item of the range is measured. Its stored top plus its height gives
            /// the bottom of the whole range, which relies on the keys already holding correct
            /// tops. count must be at least 1, or index -1 is read; both callers check this first.
            /// </summary>
            private int MeasureItemListHeightCore(int startIndex, int count, int messageWidth, bool force, in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                IBigList<int> keys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                int lastIndex = startIndex + count - 1;
                IRenderedItem lastItem = values[lastIndex];
                int height = keys[lastIndex];
                if (force || !lastItem.IsInitialized())
                    height += lastItem.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, messageWidth);
                else
                    height += lastItem.SetLayoutWidthAndMeasure(messageWidth);
                return height;
            }

            /// <summary>
            /// Message text wraps to the layout width, starts at the leading edge and is centred
            /// vertically in its box.
            /// </summary>
            private static DWriteTextFormat CreateFormatForMessage(string fontName)
            {
                DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                format.WordWrapping = DWriteWordWrapping.Wrap;
                format.TextAlignment = DWriteTextAlignment.Leading;
                format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                return format;
            }

            /// <summary>
            /// Same font and size as the message format, but word wrapping is not set here, unlike
            /// the message format.
            /// </summary>
            private static DWriteTextFormat CreateFormatForTime(string fontName)
            {
                DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                format.TextAlignment = DWriteTextAlignment.Leading;
                format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                return format;
            }

            /// <summary>
            /// Returns the items whose rows meet the window from viewportY to viewportY +
            /// viewportHeight, as inclusive indices. The search ranges are worked out under one
            /// lock, and the items are then streamed. Returns nothing before the first layout pass
            /// (no width yet) or when the store is empty.
            /// </summary>
            public IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewport(int viewportY, int viewportHeight)
            {
                if (_itemWidth <= 0)
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                IBigList<int> keys = _sortedItemMapping_Keys;
                int maxIndex;
                int startIndex;
                int endIndex;
                lock (_syncLock)
                {
                    endIndex = maxIndex = keys.Count;
                    if (maxIndex <= 0)
                        return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                    int rawIndex = BigListExtensions.BinarySearchForNextLessOrEquals(keys, viewportY);
                    startIndex = (rawIndex < 0 ? 0 : rawIndex);
                    // When the next item starts no more than 3 pixels below viewportY, it becomes
                    // the first item. Example: tops 0 and 43 with viewportY 41 gives 43 - 41 = 2,
                    // so the enumeration starts at index 1.
                    if (startIndex < maxIndex - 1 && keys[startIndex + 1] - viewportY <= 3)
                        startIndex++;
                    // The end is the first item whose top is at or below the bottom edge, clamped
                    // to the last index, so one item touching the edge is included.
                    int rawEndIndex = BigListExtensions.BinarySearchForNextGreaterOrEquals(keys, viewportY + viewportHeight);
                    int lastIndex = maxIndex - 1;
                    endIndex = (rawEndIndex > lastIndex ? lastIndex : rawEndIndex);
                }
                if (startIndex > endIndex)
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                return EnumerateItemsInViewportCore(startIndex, endIndex);
            }

            /// <summary>
            /// A lazy iterator that takes the lock again for each element, so the store is not held
            /// locked while the caller draws or tests each item.
            /// </summary>
            private IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewportCore(int startIndex, int endIndex)
            {
                IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> mappingValues = _sortedItemMapping_Values;
                object syncLock = _syncLock;

                for (int i = startIndex; i <= endIndex; i++)
                {
                    int key;
                    IRenderedItem value;
                    lock (syncLock)
                    {
                        key = mappingKeys[i];
                        value = mappingValues[i];
                    }
                    yield return new KeyValuePair<int, IRenderedItem>(key, value);
                }
            }

            /// <summary>
            /// Returns null when the store is empty.
            /// </summary>
            public IRenderedItem GetFirstItem()
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                    if (values.Count <= 0)
                        return null;
                    return values[0];
                }
            }

            /// <summary>
            /// Finds the item by binary search, which works because items are stored in rising id
            /// order and CompareTo compares ids. Returns null for an unknown item or the first one.
            /// </summary>
            public IRenderedItem GetPreviousItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                    int index = values.BinarySearch(item);
                    if (index < 0)
                        return null;
                    return (index > 0 ? values[index - 1] : null);
                }
            }

            /// <summary>
            /// Same search as GetPreviousItem. Returns null for an unknown item or the last one.
            /// </summary>
            public IRenderedItem GetNextItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                    int index = values.BinarySearch(item);
                    if (index < 0)
                        return null;
                    return (index < values.Count - 1 ? values[index + 1] : null);
                }
            }

            /// <summary>
            /// Returns the item whose top is the last one not greater than viewportY. With
            /// excludeGap, a Y within 3 pixels above the next item's top counts as the gap and
            /// gives null. Example: tops 0 and 43, Y 41, so null with excludeGap and the first item
            /// without it.
            /// </summary>
            public IRenderedItem GetItemFromViewportY(int viewportY, bool excludeGap)
            {
                lock (_syncLock)
                {
                    if (_itemWidth <= 0)
                        return null;
                    IBigList<int> keys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                    int count = keys.Count;
                    if (count <= 0)
                        return null;
                    int index = keys.BinarySearchForNextLessOrEquals(viewportY);
                    if (excludeGap && index < count - 1 && keys[index + 1] - viewportY <= 3)
                        return null;
                    return values[index];
                }
            }

            /// <summary>
            /// Returns the stored top offset on the surface, or -1 when the item is not in the
            /// store.
            /// </summary>
            public int GetViewportYFromItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<int> keys = _sortedItemMapping_Keys;
                    int index = _sortedItemMapping_Values.BinarySearch(item);
                    if (index < 0)
                        return -1;
                    return keys[index];
                }
            }

            /// <summary>
            /// Positions in LogView._brushNames. A message type's integer value is added to
            /// DefaultForeBrushId to reach its foreground brush.
            /// </summary>
            public const int DefaultForeBrushId = 4;
            public const int SelectionBackBrushId = 7;
            public const int SelectionForeBrushId = 8;
        }

        private sealed partial class RenderedItem : IRenderedItem, IDisposable
        {
            /// <summary>
            /// Items from the time-column store. A message layout and a time layout are kept in
            /// fields that Render empties while it draws. The other methods therefore work on
            /// clones and treat a missing layout as height 0 or no hit.
            /// </summary>
            public ulong Id => _id;
            public WrappedString Time => _time;
            public WrappedString Message => _message;
            public MessageType Type => _type;

            public RenderedItem(ulong id, MessageType type, WrappedString time, WrappedString message)
            {
                _type = type;
                _time = time;
                _message = message;
                _id = id;
            }

            /// <summary>
            /// CompareExchange with null as both value and comparand is used as an atomic read: it
            /// only ever writes null where null already is. Both layouts must exist and not be
            /// disposed.
            /// </summary>
            public bool IsInitialized()
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null);
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null);
                return layout is not null && !layout.IsDisposed && timeLayout is not null && !timeLayout.IsDisposed;
            }

            /// <summary>
            /// The time layout is measured without limits, and its width, rounded up, becomes the
            /// time column. The message then gets what is left after a 6-pixel gap. Example: width
            /// 400 and time width 52.3 give a column of 53 and a message width of 400 - 6 - 53 =
            /// 341. The message's MaxHeight is set to its real height rounded up and becomes the
            /// item's height.
            /// </summary>
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                var factory = SharedResources.DWriteFactory;
                var layout = factory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                var timeLayout = factory.CreateTextLayout(_time, timeFormat);
                var timeMetrics = timeLayout.GetMetrics();
                float maxWidth = (float)Math.Ceiling(timeMetrics.Width);
                timeLayout.MaxWidth = maxWidth;
                timeLayout.MaxHeight = (float)Math.Ceiling(timeMetrics.Height);
                layout.MaxWidth = currentWidth - 6 - maxWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                // The new layouts replace the old ones, which are disposed.
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                DisposeHelper.SwapDisposeInterlocked(ref _timeLayout, timeLayout);
                return result;
            }

            /// <summary>
            /// Re-wraps a clone of the message layout for the new width, keeping the time column
            /// width, and swaps the clone in. The time clone is only read and is then thrown away.
            /// Returns 0 while either layout is missing, for example while Render holds them.
            /// </summary>
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                if (layout is null)
                    return 0;
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return 0;
                }
                layout.MaxWidth = currentWidth - 6 - timeLayout.MaxWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout); // 用测量后的副本替换旧布局
                timeLayout.Dispose();
                return result;
            }

            /// <summary>
            /// Reads the height from a clone, so it never touches a layout that Render may be
            /// using. Returns 0 while the layout is missing.
            /// </summary>
            public int MeasureLayoutHeight()
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                    return 0;
                int result = MeasureLayoutHeightCore(layout);
                layout.Dispose(); // 获取完高度后销毁副本
                return result;
            }

            /// <summary>
            /// Rounds MaxHeight up to a whole pixel: 20.0 gives 20 and 20.25 gives 21.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int MeasureLayoutHeightCore(DWriteTextLayout layout)
            {
                float height = layout.MaxHeight;
                return (int)height + ((height > (int)height) ? 1 : 0);
            }

            /// <summary>
            /// Takes the layouts out of their fields for the duration of the draw, so clone-based
            /// readers on other threads see none. The time text is drawn at location and the
            /// message one time-column width plus 6 to the right. The selection points are shifted
            /// by the same amount for the message.
            /// </summary>
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null);
                DWriteTextLayout timeLayout = Interlocked.Exchange(ref _timeLayout, null);
                if (layout is null)
                    return;
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF startPoint = _selectionStartPoint;
                PointF endPoint = _selectionEndPoint;
                DWriteTextRange messageSelectionRange;
                DWriteTextRange timeSelectionRange;
                float width = timeLayout.MaxWidth + 6f;
                PointF contentPoint = new PointF(location.X + width, location.Y);
                // Equal points mean nothing is selected. The view clears a selection by setting
                // both points to the default.
                if (startPoint == endPoint)
                {
                    messageSelectionRange = default;
                    timeSelectionRange = default;
                }
                else
                {
                    MarkSelection(context, location, timeLayout, startPoint, endPoint, selectionBackBrush, selectionForeBrush, out messageSelectionRange);
                    MarkSelection(context, contentPoint, layout, new PointF(startPoint.X - width, startPoint.Y), new PointF(endPoint.X - width, endPoint.Y), selectionBackBrush, selectionForeBrush, out timeSelectionRange);
                }
                context.DrawTextLayout(location, timeLayout, foreBrush, D2D1DrawTextOptions.None);
                context.DrawTextLayout(contentPoint, layout, foreBrush, D2D1DrawTextOptions.None);
                // Each range comes from the MarkSelection call on that same layout. The selection
                // foreground effect is removed after drawing, so it does not stay on the layout
                // that goes back into the field.
                if (messageSelectionRange.Length > 0U)
                    timeLayout.SetDrawingEffect(null, messageSelectionRange);
                if (timeSelectionRange.Length > 0U)
                    layout.SetDrawingEffect(null, timeSelectionRange);
                DisposeHelper.NullSwapOrDispose(ref _timeLayout, timeLayout);
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }

            /// <summary>
            /// Stores the drag points in coordinates local to this item. They are only turned into
            /// text ranges when the item is drawn or copied.
            /// </summary>
            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }

            /// <summary>
            /// Clips the points to the layout box, hit-tests each one, and takes the lower and
            /// higher positions so drag direction does not matter. Background rectangles are
            /// painted only when a context and a brush are given. With both null, as
            /// AppendSelectionText passes, only the range is computed.
            /// </summary>
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                // 计算选择区域的文字位置
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight))) // 不在范围内
                {
                    selectionRange = default;
                    return;
                }
                uint startPosition = layout.HitTestPoint(startPoint.X, startPoint.Y, out bool isTrailingHit, out bool isInside).TextPosition;
                // A trailing-edge hit outside the text, such as past the end of a line, moves the
                // position past that character, so the last character is included.
                if (isTrailingHit && !isInside)
                    startPosition++;
                uint endPosition = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                    endPosition++;
                uint offset = Math.Min(startPosition, endPosition);
                uint end = Math.Max(startPosition, endPosition);
                selectionRange = new DWriteTextRange(offset, end - offset);
                if (selectionRange.Length == 0U)
                    return;
                if (context is not null && selectionBackBrush is not null)
                {
                    DWriteTextRange tempSelectionRange = selectionRange;
                    // Hit-testing a range gives one rectangle per line segment, so a selection
                    // across several lines is filled line by line.
                    foreach (DWriteHitTestMetrics metrics in layout.HitTestTextRange(tempSelectionRange.StartPosition, tempSelectionRange.Length, 0f, 0f))
                    {
                        RectF r = RectF.FromXYWH(location.X + metrics.Left, location.Y + metrics.Top, metrics.Width, metrics.Height);
                        context.FillRectangle(in r, selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
            }

            /// <summary>
            /// Returns the text cursor when x, y (local to the item) falls on the time text or on
            /// the message text. Clones are used so Render is never disturbed, and they are
            /// disposed afterwards.
            /// </summary>
            public Cursor OnMouseMove(float x, float y)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                if (layout is null)
                    return null;
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return null;
                }
                Cursor result = OnMouseMoveCore(x, y, layout, timeLayout);
                layout?.Dispose();
                timeLayout?.Dispose();
                return result;
            }

            /// <summary>
            /// Works out the same ranges that Render would, but on clones and without drawing. It
            /// appends the selected time text, then a space, then the selected message text.
            /// DirectWrite text positions are UTF-16 indices, so they slice the strings directly.
            /// </summary>
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                if (layout is null)
                    return;
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF startPoint = _selectionStartPoint;
                PointF endPoint = _selectionEndPoint;
                float width = timeLayout.MaxWidth + 6f;
                DWriteTextRange range;
                MarkSelection(default, default, timeLayout, startPoint, endPoint, default, default, out range);
                if (range.Length > 0U)
                    builder.Append(_time.Slice((int)range.StartPosition, (int)range.Length).ToString());
                MarkSelection(default, default, layout, new PointF(startPoint.X - width, startPoint.Y), new PointF(endPoint.X - width, endPoint.Y), default, default, out range);
                if (range.Length > 0U)
                {
                    if (builder.Length > 0)
                        builder.Append(' ');
                    builder.Append(_message.Slice((int)range.StartPosition, (int)range.Length).ToString());
                }
                layout?.Dispose();
                timeLayout?.Dispose();
            }

            /// <summary>
            /// The message hit test first moves x back by the time column width plus the 6-pixel
            /// gap, matching where Render draws the message.
            /// </summary>
            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout, DWriteTextLayout timeLayout)
            {
                timeLayout.HitTestPoint(x, y, out bool _, out bool isInside);
                if (isInside)
                    return Cursors.IBeam;
                layout.HitTestPoint(x - timeLayout.MaxWidth - 6f, y, out bool _, out isInside);
                if (isInside)
                    return Cursors.IBeam;
                return null;
            }

            /// <summary>
            /// Compares by id only, which is the order the store's binary searches rely on.
            /// </summary>
            public int CompareTo(IRenderedItem other)
            {
                if (other is not RenderedItem object2)
                    return _id.CompareTo(other.Id);
                return CompareTo(object2);
            }
            public int CompareTo(RenderedItem other) => _id.CompareTo(other._id);
            /// <summary>
            /// The finalizer only drops the references. Disposing the layouts is left to Dispose.
            /// </summary>
            ~RenderedItem() => DisposeCore(false);
            public void Dispose()
            {
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// _disposed makes repeated calls do nothing. The explicit path swaps each field to
            /// null and disposes the layout it held.
            /// </summary>
            private void DisposeCore(bool disposing)
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (disposing)
                {
                    DisposeHelper.SwapDisposeInterlocked(ref _timeLayout, null);
                    DisposeHelper.SwapDisposeInterlocked(ref _layout, null);
                }
                else
                {
                    _timeLayout = null;
                    _layout = null;
                }
            }
        }

        private sealed partial class SimpleRenderedItem : IRenderedItem, IDisposable
        {
            /// <summary>
            /// Items from a store without a time column. They keep one message layout that spans
            /// the whole item width, with the same clone-and-swap handling as RenderedItem.
            /// </summary>
            public ulong Id => _id;
            public WrappedString Message => _message;
            public MessageType Type => _type;

            public SimpleRenderedItem(ulong id, MessageType type, WrappedString message)
            {
                _type = type;
                _message = message;
                _id = id;
            }

            /// <summary>
            /// Atomic read of the layout field. The item counts as initialized only while a layout
            /// exists and is not disposed.
            /// </summary>
            public bool IsInitialized()
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null);
                return layout is not null && !layout.IsDisposed;
            }

            /// <summary>
            /// timeFormat is not used. The message layout takes the full width, and its real
            /// height, rounded up, is stored as MaxHeight to serve as the item's height.
            /// </summary>
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                var factory = SharedResources.DWriteFactory;
                var layout = factory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                layout.MaxWidth = currentWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                return result;
            }

            /// <summary>
            /// Re-wraps a clone for the new width and swaps it in. Returns 0 while the layout is
            /// missing.
            /// </summary>
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                    return 0;
                layout.MaxWidth = currentWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout); // 用测量后的副本替换旧布局
                return result;
            }

            /// <summary>
            /// Reads the height from a clone and returns 0 while the layout is missing.
            /// </summary>
            public int MeasureLayoutHeight()
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                    return 0;
                int result = MeasureLayoutHeightCore(layout);
                layout.Dispose(); // 获取完高度后销毁副本
                return result;
            }

            /// <summary>
            /// Rounds MaxHeight up to a whole pixel: 20.0 gives 20 and 20.25 gives 21.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int MeasureLayoutHeightCore(DWriteTextLayout layout)
            {
                float height = layout.MaxHeight;
                return (int)height + ((height > (int)height) ? 1 : 0);
            }

            /// <summary>
            /// Holds the layout outside its field while drawing at location, with no column offset.
            /// The selection foreground effect is removed afterwards so it does not stay on the
            /// layout.
            /// </summary>
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null);
                if (layout is null)
                    return;
                PointF startPoint = _selectionStartPoint;
                PointF endPoint = _selectionEndPoint;
                DWriteTextRange messageSelectionRange;
                if (startPoint == endPoint)
                {
                    messageSelectionRange = default;
                }
                else
                    MarkSelection(context, location, layout, startPoint, endPoint, selectionBackBrush, selectionForeBrush, out messageSelectionRange);
                context.DrawTextLayout(location, layout, foreBrush, D2D1DrawTextOptions.None);
                if (messageSelectionRange.Length > 0U)
                    layout.SetDrawingEffect(null, messageSelectionRange);
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }

            /// <summary>
            /// Stores drag points local to the item. The default pair clears the selection.
            /// </summary>
            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }

            /// <summary>
            /// Clips to the layout box, turns both points into text positions (a trailing hit
            /// outside the text counts the character as selected), and orders them. It paints
            /// backgrounds and sets the foreground effect only when a context and brushes are
            /// given.
            /// </summary>
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                // 计算选择区域的文字位置
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight))) // 不在范围内
                {
                    selectionRange = default;
                    return;
                }
                uint startPosition = layout.HitTestPoint(startPoint.X, startPoint.Y, out bool isTrailingHit, out bool isInside).TextPosition;
                if (isTrailingHit && !isInside)
                    startPosition++;
                uint endPosition = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                    endPosition++;
                uint offset = Math.Min(startPosition, endPosition);
                uint end = Math.Max(startPosition, endPosition);
                selectionRange = new DWriteTextRange(offset, end - offset);
                if (selectionRange.Length == 0U)
                    return;
                if (context is not null && selectionBackBrush is not null)
                {
                    DWriteTextRange tempSelectionRange = selectionRange;
                    foreach (DWriteHitTestMetrics metrics in layout.HitTestTextRange(tempSelectionRange.StartPosition, tempSelectionRange.Length, 0f, 0f))
                    {
                        RectF r = RectF.FromXYWH(location.X + metrics.Left, location.Y + metrics.Top, metrics.Width, metrics.Height);
                        context.FillRectangle(in r, selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                {
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
                }
            }

            /// <summary>
            /// Returns the text cursor when the local point falls on the message text. Otherwise it
            /// returns null, including while the layout is missing.
            /// </summary>
            public Cursor OnMouseMove(float x, float y)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                    return null;
                Cursor result = OnMouseMoveCore(x, y, layout);
                layout?.Dispose();
                return result;
            }

            /// <summary>
            /// Computes the selected range on a clone and appends that part of the message, with a
            /// space before it when the builder already holds text.
            /// </summary>
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                    return;
                PointF startPoint = _selectionStartPoint;
                PointF endPoint = _selectionEndPoint;
                DWriteTextRange range;
                MarkSelection(default, default, layout, startPoint, endPoint, default, default, out range);
                if (range.Length > 0U)
                {
                    if (builder.Length > 0)
                        builder.Append(' ');
                    builder.Append(_message.Slice((int)range.StartPosition, (int)range.Length).ToString());
                }
                layout?.Dispose();
            }

            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout)
            {
                layout.HitTestPoint(x, y, out bool _, out bool isInside);
                if (isInside)
                    return Cursors.IBeam;
                return null;
            }

            public int CompareTo(IRenderedItem other)
            {
                if (other is not RenderedItem object2)
                    return _id.CompareTo(other.Id);
                return CompareTo(object2);
            }
            public int CompareTo(SimpleRenderedItem other) => _id.CompareTo(other._id);
            ~SimpleRenderedItem() => DisposeCore(false);
            public void Dispose()
            {
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// _disposed makes repeated calls do nothing. Only the explicit path disposes the
            /// layout; the finalizer path just drops the reference.
            /// </summary>
            private void DisposeCore(bool disposing)
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (disposing)
                {
                    DisposeHelper.SwapDisposeInterlocked(ref _layout, null);
                }
                else
                {
                    _layout = null;
                }
            }
        }
    }
}
