/*
 * Displays a scrolling list of log messages drawn with DirectWrite text layouts, with hover
 * highlighting, drag selection and Ctrl+C copying. LogView2 handles input, scrolling and drawing.
 * The nested ItemStore keeps two parallel lists under one lock: the top Y of each item on the
 * scroll surface, and the items themselves in ascending id order. Adding a message, resizing or
 * changing the theme makes ItemStore measure items and return the total height, which becomes
 * SurfaceSize before Update redraws. Each item, with or without a time column, owns its layouts
 * and stores selection points that Render and AppendSelectionText turn into a text range.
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
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;

using LorriVo.Common;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Threading;
using LorriVo.Common.Windows;
using LorriVo.Common.Windows.ObjectModels;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Message;
using LorriVo.PrivateComLib.Strings;
using LorriVo.Windows.Collections;
using LorriVo.Windows.Extensions;
using LorriVo.Windows.GUI.Utils;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class LogView2 : ScrollableElementBase, ICursorPredicator, IKeyEvents
    {
        static LogView2()
        {
            // The order of these names fixes the brush slots. The theme lookup fills _brushes in
            // this order, and RenderContent picks a text brush as 4 + Type, so a Type value of 0
            // draws with "fore", 1 with "fore.warning" and 2 with "fore.error".
            _brushNames = new string[] { "back", "back.hovered", "back.disabled", "border", "fore", "fore.warning", "fore.error", "selection.back", "selection.fore" };
        }

        public LogView2(CoreWindow window, int messageLimit, bool allowTimeField) : base(window, "app.logview")
        {
            // The array has one slot per entry of _brushNames (nine), which matches the fixed loop
            // bound in ApplyThemeCore.
            _brushes = new D2D1Brush[9];
            _selectedItems = new UnwrappableList<IRenderedItem>(4);
            ScrollBarType = ScrollBarType.AutoVertial;
            _window = window;
            // A messageLimit above zero gives the store bounded lists that drop their oldest
            // items. Zero or a negative value gives unbounded lists.
            _store = new ItemStore(messageLimit, allowTimeField);
            // New messages keep the view pinned to the bottom while it is already there.
            StickBottom = true;
        }

        /// <summary>
        /// The cursor is recomputed on every mouse move and viewport change by
        /// CheckHoveringMessage. It is null when the pointer is not over text.
        /// </summary>
        public Cursor PredicatedCursor => _cursor;

        protected override D2D1Brush GetBackBrush() => _brushes[(int)Brushes.Back];
        protected override D2D1Brush GetBackDisabledBrush() => _brushes[(int)Brushes.BackDisabled];
        protected override D2D1Brush GetBorderBrush() => _brushes[(int)Brushes.Border];

        /// <summary>
        /// Reloads every brush and then remeasures all items, because the font name comes from the
        /// same provider and a new font changes every item's height.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            int totalHeight;
            string[] names = _brushNames;
            string prefix = ThemePrefix;
            for (int i = 0; i < 9; i++)
            {
                ref D2D1Brush brush = ref _brushes[i];
                // Each brush is looked up as ThemePrefix + '.' + its short name. A missing brush
                // leaves null in that slot.
                string name = prefix + '.' + names[i];
                D2D1Brush newBrush;
                if (!provider.TryGetBrush(name, out D2D1Brush res))
                {
                    newBrush = null;
                }
                else
                {
                    // A clone is used when one can be made, so the control holds its own brush. If
                    // cloning yields null, the provider's instance is used directly.
                    newBrush = res.CloneOrNull() ?? res;
                }
                // The old brush in the slot is swapped out through DisposeHelper.SwapDispose, so
                // repeated theme changes do not keep stale brushes around.
                DisposeHelper.SwapDispose(ref brush, newBrush);
            }
            totalHeight = _store.ApplyTheme(provider);
            // Width stays 0 because only vertical scrolling is used. The height is the sum of item
            // heights plus the gaps between them.
            SurfaceSize = new Size(0, totalHeight);
        }
        protected override void OnContentBoundsChanged()
        {
            base.OnContentBoundsChanged();
            // Items are laid out 6 px narrower than the content, leaving the 3 px inset on each
            // side that RenderContent uses for the text origin.
            int totalHeight = _store.ResizeAllItem(ContentBounds.Width - 6);
            // ResizeAllItem returns -1 when the width did not change, so the surface size and
            // redraw are skipped.
            if (totalHeight < 0)
            {
                return;
            }
            SurfaceSize = new Size(0, totalHeight);
            Update();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            // Scrolls to the top before the surface shrinks to empty, so the viewport is never
            // left beyond the new zero height.
            ScrollingTo(0);
            SurfaceSize = Size.Empty;
            _store.Clear();
            Update();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, MessageProcessEngine.ProcessedMessage message)
        {
            // PushItem returns the new total content height, including the pushed item, and this
            // becomes the scroll surface height.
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

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollUpMessageListOnce()
        {
            // Steps one message up. If the viewport top cuts through an item, it aligns to that
            // item's top; otherwise it moves to the previous item's top. With tops 0, 40, 83 and Y
            // = 50, it scrolls to 40. With Y = 40, it scrolls to 0.
            int currentY = ViewportPoint.Y;
            if (currentY <= 0)
            {
                return;
            }
            ItemStore store = _store;
            // excludeGap is false, so a Y inside the 3 px gap still resolves to the item above the
            // gap.
            IRenderedItem hoveredItem = store.GetItemFromViewportY(currentY, false);
            if (hoveredItem is null)
            {
                return;
            }
            int hoveredItemPosition = store.GetViewportYFromItem(hoveredItem);
            // Being strictly below the item's top means part of it is hidden above. Aligning to
            // its top reveals it before moving on to an earlier item.
            if (currentY > hoveredItemPosition)
            {
                ScrollingTo(hoveredItemPosition);
                return;
            }
            hoveredItem = store.GetPreviousItem(hoveredItem);
            if (hoveredItem is null)
            {
                return;
            }
            hoveredItemPosition = store.GetViewportYFromItem(hoveredItem);
            ScrollingTo(hoveredItemPosition);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollDownMessageListOnce()
        {
            // Steps one message down, working from the viewport's bottom edge. The target scroll Y
            // is the one that puts an item's bottom at the viewport's bottom.
            int contentHeight = ContentBounds.Height;
            int currentY = ViewportPoint.Y + contentHeight;
            if (currentY <= 0)
            {
                return;
            }
            ItemStore store = _store;
            IRenderedItem hoveredItem = store.GetItemFromViewportY(currentY, false);
            if (hoveredItem is null)
            {
                return;
            }
            // Gives the scroll Y that aligns this item's bottom with the viewport bottom. With
            // contentHeight 100, Y 0, and the item at surface Y 100 having top 83 and height 40,
            // this is 83 + 40 - 100 = 23.
            int hoveredItemPosition = store.GetViewportYFromItem(hoveredItem) + hoveredItem.MeasureLayoutHeight() - contentHeight;
            int hoveredItemBounds;
            // currentY - contentHeight is the present scroll Y. If it is less than the target, the
            // item is cut off at the bottom and is revealed first; otherwise the next item is
            // aligned.
            if (currentY - contentHeight < hoveredItemPosition)
            {
                ScrollingTo(hoveredItemPosition);
                return;
            }
            hoveredItem = store.GetNextItem(hoveredItem);
            if (hoveredItem is null)
            {
                return;
            }
            hoveredItemBounds = store.GetViewportYFromItem(hoveredItem) + hoveredItem.MeasureLayoutHeight() - contentHeight;
            ScrollingTo(hoveredItemBounds);
        }

        /// <summary>
        /// Draws only the items whose surface range meets the viewport. Each is clipped to its own
        /// row, so long text cannot draw over neighbouring rows.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush[] brushes = _brushes;
            D2D1Brush selectionBackBrush = brushes[(int)Brushes.SelectionBack];
            D2D1Brush selectionForeBrush = brushes[(int)Brushes.SelectionFore];
            Rect bounds = ContentBounds;
            int startDeltaY = ViewportPoint.Y;
            IRenderedItem hoveredMessage = _hoveredItem;
            D2D1Brush foreBrush;
            foreach (KeyValuePair<int, IRenderedItem> pair in _store.EnumerateItemsInViewport(startDeltaY, bounds.Height))
            {
                int offsetY = pair.Key;
                IRenderedItem item = pair.Value;
                // Converts the item's surface Y to window coordinates. A top of 120 with the
                // viewport at 100 and the content starting at Y 10 is drawn at 30.
                offsetY = offsetY - startDeltaY + bounds.Y;
                RectF rectF = new RectF(bounds.X, offsetY, bounds.Right, offsetY + item.MeasureLayoutHeight());
                context.PushAxisAlignedClip(rectF, D2D1AntialiasMode.Aliased);
                // Reference equality against the item found by hit testing, which _hoveredItem
                // holds until the next move or scroll.
                if (ReferenceEquals(item, hoveredMessage))
                {
                    foreBrush = brushes[(int)Brushes.Hovered];
                    context.FillRectangle(rectF, foreBrush);
                }
                // The text starts 3 px in from the left edge, matching the 6 px narrower layout
                // width. The brush index 4 + Type picks one of the three "fore" brushes in
                // _brushNames order.
                item.Render(context, new PointF(bounds.X + 3, offsetY), 
                    brushes[4 + (int)item.Type], selectionBackBrush, selectionForeBrush);
                context.PopAxisAlignedClip();
            }
            // The whole content is always reported as drawn.
            return true;
        }

        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(args);
            // Any press first clears the previous selection. Equal start and end points mean "no
            // selection" to the items' Render and MarkSelection code.
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            if (selectedItems.Count > 0)
            {
                foreach (IRenderedItem renderedItem in selectedItems)
                {
                    renderedItem.MarkSelection(new PointF(), new PointF());
                }
                selectedItems.Clear();
                Update();
            }

            Rect bounds = ContentBounds;
            PointF location = args.Location;
            // Presses outside the content area, such as on the scroll bar, clear the selection but
            // do not start a drag.
            if (!bounds.Contains(location))
            {
                return;
            }

            _isPressing = true;
            // The anchor is stored in surface coordinates, so it stays attached to the same text
            // while the view scrolls during the drag.
            _pressingPoint = GetViewportPoint(bounds, location);
        }
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            _isPressing = false;
        }
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(args);
            PointF location = args.Location;
            // The last pointer position is remembered so that a scroll without mouse movement can
            // redo hover and selection at the same screen point.
            _recordedPoint = location;
            DoSelectionBehavior(location);
        }
        public override void OnViewportPointChanged()
        {
            base.OnViewportPointChanged();
            // Scrolling moves content under a still pointer. Rerunning the selection logic lets a
            // drag selection grow while the view auto-scrolls, and keeps the hover highlight
            // correct.
            DoSelectionBehavior(_recordedPoint);
        }
        public unsafe void OnKeyDown(KeyEventArgs args)
        {
            // Only Ctrl+C is handled. Every other key is ignored.
            if (!args.Control || args.KeyCode != Keys.C)
            {
                return;
            }
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            int count = selectedItems.Count;
            if (count <= 0)
            {
                return;
            }
            // The selected items are in the order CheckSelection found them, which is top to
            // bottom through the surface, so the copied lines keep the on-screen order.
            IRenderedItem[] items = selectedItems.Unwrap();
            StringBuilderTiny builder = default;
            // A 2048-char stack buffer is the builder's starting storage. The builder is disposed
            // after the text is copied to the clipboard.
            char* bufStart = stackalloc char[2048];
            builder.SetStartPointer(bufStart, 2048);
            for (int i = 0; i < count; i++)
            {
                // Items are joined with '\n'. Items that return no selected text still add nothing
                // before the first non-empty one.
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }
                items[i].AppendSelectionText(ref builder);
            }
            Clipboard.SetText(builder.ToString());
            builder.Dispose();
        }
        public void OnKeyUp(KeyEventArgs args) { /*没有用*/ }

        private void DoSelectionBehavior(PointF location)
        {
            // The non-short-circuit | makes CheckSelection run even when the hovered item changed.
            // One redraw then covers either kind of change.
            if (CheckHoveringMessage(location) | // 检查指向消息，必须在检查选中之前检查
                CheckSelection(location))
            {
                Update();
            }
        }
        private Cursor GetPredicatedCursor(IRenderedItem hoveredMessage, PointF location)
        {
            if (hoveredMessage is null)
            {
                return null;
            }
            Rect bounds = ContentBounds;
            // Converts the window point to coordinates local to the item's layout: X relative to
            // the content left minus 6, and Y as surface Y minus the item's top.
            float x = location.X - bounds.X - 6;
            float y = location.Y - bounds.Y + ViewportPoint.Y - _store.GetViewportYFromItem(hoveredMessage);
            return hoveredMessage.OnMouseMove(x, y);
        }
        private IRenderedItem GetHoveredMessageFromPoint(PointF location)
        {
            Rect bounds = ContentBounds;
            if (!bounds.Contains(location))
            {
                return null;
            }
            // Surface Y under the pointer is the scroll offset plus the floor of the pointer's
            // distance below the content top.
            int currentY = ViewportPoint.Y + (int)Math.Floor(location.Y) - bounds.Y;
            Size surfaceSize = SurfaceSize;
            // Pointers below the last item count as hovering nothing.
            if (currentY > surfaceSize.Height)
            {
                return null;
            }
            // excludeGap is true, so the 3 px gaps between items count as hovering nothing.
            return _store.GetItemFromViewportY(currentY, true);
        }
        private bool CheckHoveringMessage(PointF location)
        {
            IRenderedItem hoveredMessage = GetHoveredMessageFromPoint(location);
            // The cursor is updated even when the hovered item stays the same, because the pointer
            // can move between text and empty space inside one item.
            _cursor = GetPredicatedCursor(hoveredMessage, location);
            if (ReferenceEquals(_hoveredItem, hoveredMessage))
            {
                return false;
            }
            _hoveredItem = hoveredMessage;
            // Returning true only on a change of hovered item avoids a redraw on every mouse move.
            return true;
        }
        private bool CheckSelection(PointF location)
        {
            if (!_isPressing)
            {
                return false;
            }
            PointF startPoint = _pressingPoint;
            Rect bounds = ContentBounds;
            float bottom = bounds.Bottom;

            // 滚动自动翻页
            if (location.Y < bounds.Y)
            {
                Scrolling(-(int)Math.Ceiling(bounds.Y - location.Y));
            }
            else if (location.Y > bottom)
            {
                Scrolling((int)Math.Ceiling(location.Y - bottom));
            }

            location = GetViewportPoint(bounds, location);
            float left = startPoint.X;
            float start = startPoint.Y;
            float end = location.Y;
            // Selection points are clamped to a width 12 px less than the content width.
            float maxWidth = bounds.Width - 12;

            UnwrappableList<IRenderedItem> oldSelectedItems = _selectedItems;
            UnwrappableList<IRenderedItem> newSelectionList = new UnwrappableList<IRenderedItem>(4);
            // Visits the items between the anchor Y and the current Y on the surface, whichever is
            // higher. The span's height is the distance between them rounded up.
            foreach (KeyValuePair<int, IRenderedItem> pair in _store.EnumerateItemsInViewport((int)Math.Floor(Math.Min(start, end)), (int)Math.Ceiling(Math.Abs(end - start))))
            {
                int dy = pair.Key;
                IRenderedItem item = pair.Value;

                int height = item.MeasureLayoutHeight();
                // Both points are moved into the item's own coordinates by subtracting the item's
                // top (dy). Points above or below the item are then clamped by
                // TryAdjustSelectionPointsIntoRegion.
                PointF startPointOnNewLayout = new PointF(left, start - dy);
                PointF endPointOnNewLayout = new PointF(location.X, end - dy);
                if (TryAdjustSelectionPointsIntoRegion(ref startPointOnNewLayout, ref endPointOnNewLayout, new SizeF(maxWidth, height)))
                {
                    item.MarkSelection(startPointOnNewLayout, endPointOnNewLayout);
                    newSelectionList.Add(item);
                }
            }
            int selectedCountInNewView = newSelectionList.Count;
            // Items selected before but not reached by the current drag get an empty selection, so
            // they stop drawing a highlight.
            for (int i = 0, len = oldSelectedItems.Count; i < len; i++)
            {
                IRenderedItem item = oldSelectedItems[i];
                if (!newSelectionList.Contains(item))
                {
                    item.MarkSelection(new PointF(), new PointF());
                }
            }
            oldSelectedItems.Clear();
            oldSelectedItems.AddRange(newSelectionList);
            // Returns true only when something is selected now, which is what triggers the redraw
            // from DoSelectionBehavior.
            return selectedCountInNewView > 0;
        }
        private PointF GetViewportPoint(in Rect bounds, PointF original)
        {
            Point currentViewport = ViewportPoint;
            // Maps a window point to a point on the scroll surface: subtract the content origin,
            // then add the scroll offset.
            return new PointF(original.X - bounds.X + currentViewport.X, original.Y - bounds.Y + currentViewport.Y);
        }

        /// <summary>
        /// Orders the two points by Y so the core logic always receives the top point first, even
        /// when the drag went upward. Because both points are passed by ref, their roles are
        /// swapped back for the caller.
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegion(ref PointF startPoint, ref PointF endPoint, SizeF size)
        {
            float startY = startPoint.Y;
            float endY = endPoint.Y;
            if (startY <= endY)
            {
                return TryAdjustSelectionPointsIntoRegionCore(ref startPoint, ref endPoint, size);
            }
            else
            {
                return TryAdjustSelectionPointsIntoRegionCore(ref endPoint, ref startPoint, size);
            }
        }

        /// <summary>
        /// Clamps a vertical span to a region of the given size and returns false when the span
        /// misses it. With height 40, a span from -10 to 15 has its top moved to (0,0), and a
        /// bottom of 55 becomes (width, 40). A top of 50 returns false, and so does a span that
        /// lies wholly above the region.
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegionCore(ref PointF topPoint, ref PointF bottomPoint, SizeF size)
        {
            float topY = topPoint.Y;
            float bottomY = bottomPoint.Y;
            float height = size.Height;
            if (topY > height)
            {
                return false;
            }
            if (topY < 0)
            {
                if (bottomY < 0)
                {
                    return false;
                }
                topPoint = PointF.Empty;
            }
            if (bottomY > height)
            {
                bottomPoint = new PointF(size.Width, height);
            }
            return true;
        }

        private sealed partial class ItemStore
        {
            /// <summary>
            /// Owns the item list for the view. The two lists share indices: the keys hold each
            /// item's top Y and the values hold the items, sorted by the increasing ids from
            /// _idCounter. Every public member takes _syncLock.
            /// </summary>
            public ItemStore(int itemLimit, bool allowTimeField)
            {
                _syncLock = new object();
                _allowTimeField = allowTimeField;
                _fontName = string.Empty;
                _idCounter = 0;
                // A limit above zero picks the bounded lists. PushItemCore then rebases the keys
                // whenever an old item is dropped.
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
            public int ResizeAllItem(int itemWidth)
            {
                lock (_syncLock)
                {
                    // -1 tells OnContentBoundsChanged that the width is unchanged and nothing was
                    // measured.
                    if (_itemWidth == itemWidth)
                    {
                        return -1;
                    }
                    _itemWidth = itemWidth;
                    return ReMeasureAllItem(_fontName, itemWidth, false);
                }
            }
            public int ApplyTheme(IThemeResourceProvider provider)
            {
                string fontName = provider.FontName;
                lock (_syncLock)
                {
                    // A full rebuild of every layout (force) happens only when the font name
                    // changed. A plain theme refresh with the same font only re-fits widths, or
                    // builds layouts for items that lack them.
                    bool supportReplaceFont = !SequenceHelper.Equals(fontName, _fontName);
                    _fontName = fontName;
                    return ReMeasureAllItem(fontName, _itemWidth, supportReplaceFont);
                }
            }
            private int ReMeasureAllItem(string fontName, int itemWidth, bool force)
            {
                // The formats are created lazily, only if some item needs a fresh layout.
                // Resize-only passes then create no DirectWrite formats at all.
                LazyTinyRefStruct<DWriteTextFormat> formatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForMessage(fontName));
                LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy = new LazyTinyRefStruct<DWriteTextFormat>(() => CreateFormatForTime(fontName));
                try
                {
                    // The finally block disposes whichever format was actually created, whether
                    // measuring finished or threw.
                    return ReMeasureAllItemCore(itemWidth, force, formatLazy, timeFormatLazy);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    (formatLazy.GetValueDirectly())?.Dispose();
                    (timeFormatLazy.GetValueDirectly())?.Dispose();
                }
            }
            private int ReMeasureAllItemCore(int itemWidth, bool force, in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                // Remeasures the whole list from index 0.
                return ReMeasureAllItemCore(itemWidth, force, 0, _sortedItemMapping_Keys.Count, formatLazy, timeFormatLazy);
            }
            private int ReMeasureAllItemCore(int itemWidth, bool force, int startIndex, int count, in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                // An empty range reports a height of 0.
                if (count <= 0)
                {
                    return 0;
                }
                IBigList<int> keys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> values = _sortedItemMapping_Values;
                int heightSum;
                if (startIndex == 0)
                {
                    heightSum = 0;
                }
                else
                {
                    // When starting past index 0, the running height is seeded from the item just
                    // before startIndex, measured through MeasureItemListHeightCore.
                    heightSum = MeasureItemListHeightCore(0, startIndex, itemWidth, force, formatLazy, timeFormatLazy);
                    int currentCount = keys.Count;
                    if (currentCount < count)
                    {
                        startIndex -= (count - currentCount);
                    }
                }
                int endIndex = startIndex + count;
                for (int i = startIndex; i < endIndex; i++)
                {
                    IRenderedItem item = values[i];
                    // Each key is the running total before the item is added, so it is the item's
                    // top. Heights 20 and 30 give keys 0 and 23.
                    keys[i] = heightSum;
                    // Items without layouts (or every item when forced) get new layouts from the
                    // formats. The rest only reflow their existing layout at the new width.
                    if (force || !item.IsInitialized())
                    {
                        heightSum += item.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, itemWidth);
                    }
                    else
                    {
                        heightSum += item.SetLayoutWidthAndMeasure(itemWidth);
                    }
                    // A 3 px gap follows each item. The hit tests and the viewport start
                    // adjustment treat this gap as belonging to neither item.
                    heightSum += 3;
                }

                formatLazy.GetValueDirectly()?.Dispose();
                timeFormatLazy.GetValueDirectly()?.Dispose();

                // The last item's trailing gap is removed. For heights 20 and 30, the sum 20 + 3 +
                // 30 + 3 = 56 becomes 53.
                return count > 0 ? heightSum - 3 : heightSum; // 尾部不应有间距
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static WrappedString CreateTimeString(DateTime time)
            {
                // Formats a local DateTime as 24-hour HH:mm:ss, eight characters long.
                return WrappedString.Create(time.ToString("HH:mm:ss"));
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private unsafe static WrappedString CreateTimeString(in MessageProcessEngine.ProcessedMessage.MessageTime time)
            {
                // Writes HH:mm:ss into a fixed 8-char buffer, with the colons at indexes 2 and 5.
                // Each field writes two digits: the tens from the quotient and the ones from the
                // remainder, so hour 9 becomes '0','9'.
                char* charPtr = stackalloc char[8];
                charPtr[2] = charPtr[5] = ':';
                int quot, rem;

                quot = MathHelper.DivRem(time.Hour, 10, out rem);
                charPtr[0] = (char)('0' + quot);
                charPtr[1] = (char)('0' + rem);
                quot = MathHelper.DivRem(time.Minute, 10, out rem);
                charPtr[3] = (char)('0' + quot);
                charPtr[4] = (char)('0' + rem);
                quot = MathHelper.DivRem(time.Second, 10, out rem);
                charPtr[6] = (char)('0' + quot);
                charPtr[7] = (char)('0' + rem);
                return WrappedString.Create(charPtr, 8);
            }
            public int PushItem(MessageType type, MessageProcessEngine.ProcessedMessage message)
            {
                lock (_syncLock)
                {
                    // Ids come from a counter read and incremented under the lock, so ids grow in
                    // insertion order. The BinarySearch calls on the value list depend on this.
                    ulong id = _idCounter++;
                    IRenderedItem item;
                    if (_allowTimeField)
                    {
                        // This overload takes the time carried by the processed message. The
                        // WrappedString overload stamps DateTime.Now instead.
                        item = new RenderedItem(id, type, CreateTimeString(message.Time), message.Message);
                    }
                    else
                    {
                        item = new SimpleRenderedItem(id, type, message.Message);
                    }
                    return PushItemCore(item);
                }
            }
            public int PushItem(MessageType type, WrappedString message)
            {
                lock (_syncLock)
                {
                    ulong id = _idCounter++;
                    IRenderedItem item;
                    if (_allowTimeField)
                    {
                        item = new RenderedItem(id, type, CreateTimeString(DateTime.Now), message);
                    }
                    else
                    {
                        item = new SimpleRenderedItem(id, type, message);
                    }
                    return PushItemCore(item);
                }
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public int PushItem(MessageType type, string message)
            {
                // Wraps the string and uses the DateTime.Now overload, which takes the lock
                // itself.
                return PushItem(type, WrappedString.Create(message));
            }
            /// <summary>
            /// Appends one item, stores its top Y and returns the new total height. It is called
            /// with _syncLock already held by PushItem. The formats are created only if the new
            /// item or the previous last item needs a fresh layout.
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
                    int preCount = keys.Count;
                    int currentWidth = _itemWidth;
                    // With no width yet, the item is stored with key 0 and left unmeasured. The
                    // next ResizeAllItem measures every item and rewrites all keys.
                    if (currentWidth <= 0)
                    {
                        values.Add(item);
                        keys.Add(0);
                        return 0;
                    }
                    // The new item's top is the previous last item's bottom plus the 3 px gap. If
                    // the previous item has top 23 and height 30, it is 56. The first item starts
                    // at 0.
                    int result = preCount <= 0 ? 0 : (MeasureItemListHeightCore(0, preCount, currentWidth, false, formatLazy, timeFormatLazy) + 3);
                    // The item is appended only after the previous last item is measured, as a
                    // full values list evicts its head on Add.
                    values.Add(item);
                    if (keys is LimitedBigList<int> limitedList)
                    {
                        // The limit is checked before Add, so this is true exactly when the Add
                        // drops the oldest key.
                        bool hitLimit = limitedList.IsHitLimit();
                        limitedList.Add(result);
                        if (hitLimit)
                        {
                            // After the drop, the new first key is the height that scrolled away.
                            // Subtracting it from every key and from the result puts the first
                            // item back at 0. Keys [0, 20, 43] plus 66 become [20, 43, 66], then
                            // [0, 23, 46], and the result becomes 46.
                            int offset = limitedList[0];
                            SequenceHelper.Substract(limitedList.Unwrap(), offset);
                            result -= offset;
                        }
                    }
                    else
                    {
                        keys.Add(result);
                    }
                    if (item.IsInitialized())
                    {
                        // Adds the new item's own height, so the return value is the full content
                        // height. A top of 56 plus a height of 18 returns 74.
                        result += item.SetLayoutWidthAndMeasure(currentWidth);
                    }
                    else
                    {
                        result += item.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, currentWidth);
                    }
                    return result;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    (formatLazy.GetValueDirectly())?.Dispose();
                    (timeFormatLazy.GetValueDirectly())?.Dispose();
                }
            }
            public void Clear()
            {
                lock (_syncLock)
                {
                    // Both parallel lists are cleared together under the lock, so their indices
                    // stay matched.
                    _sortedItemMapping_Keys.Clear();
                    _sortedItemMapping_Values.Clear();
                }
            }
            /// <summary>
            /// Returns the bottom Y of the last item in the range: its stored top plus its freshly
            /// measured height. The last item is remeasured first (built or reflowed), so the
            /// result matches the current width.
            /// </summary>
            private int MeasureItemListHeightCore(int startIndex, int count, int messageWidth, bool force,
                in LazyTinyRefStruct<DWriteTextFormat> formatLazy, in LazyTinyRefStruct<DWriteTextFormat> timeFormatLazy)
            {
                IBigList<int> sortedItemMapping_Keys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> sortedItemMapping_Values = _sortedItemMapping_Values;
                int lastIndex = startIndex + count - 1;
                IRenderedItem lastItem = sortedItemMapping_Values[lastIndex];
                int result = sortedItemMapping_Keys[lastIndex];
                if (force || !lastItem.IsInitialized())
                {
                    result += lastItem.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, messageWidth);
                }
                else
                {
                    result += lastItem.SetLayoutWidthAndMeasure(messageWidth);
                }
                return result;
            }
            private static DWriteTextFormat CreateFormatForMessage(string fontName)
            {
                // The message format wraps words, so long messages grow downward inside the fixed
                // layout width.
                DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                format.WordWrapping = DWriteWordWrapping.Wrap;
                format.TextAlignment = DWriteTextAlignment.Leading;
                format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                return format;
            }
            private static DWriteTextFormat CreateFormatForTime(string fontName)
            {
                // The time format keeps the default wrapping. The time layout is later sized to
                // its own measured width.
                DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                format.TextAlignment = DWriteTextAlignment.Leading;
                format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                return format;
            }

            public IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewport(int viewportY, int viewportHeight)
            {
                // Nothing is laid out before the first width arrives, so nothing is drawn.
                if (_itemWidth <= 0)
                {
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                }
                IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                int startIndex;
                int endIndex, count;
                lock (_syncLock)
                {
                    count = mappingKeys.Count;
                    if (count <= 0)
                    {
                        return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                    }
                    // The index that BinarySearchForNextLessOrEquals gives for viewportY is
                    // clamped to 0 for the first item.
                    int firstCandidate = mappingKeys.BinarySearchForNextLessOrEquals(viewportY);
                    startIndex = Math.Max(firstCandidate, 0);
                    // If the viewport top lies in the 3 px gap just above the next item, drawing
                    // starts at that next item. With keys 0 and 40 and viewportY 38, start moves
                    // to index 1.
                    if (startIndex < count - 1 && mappingKeys[startIndex + 1] - viewportY <= 3)
                    {
                        startIndex++;
                    }

                    int secondCandidate = mappingKeys.BinarySearchForNextGreaterOrEquals(viewportY + viewportHeight);
                    // The end index is clamped to the last item, so a viewport reaching below the
                    // content stops at the final item.
                    endIndex = Math.Min(secondCandidate, count - 1);
                }
                if (startIndex > endIndex)
                {
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                }
                // The indices are fixed now, but the items are read lazily one at a time during
                // enumeration.
                return EnumerateItemsInViewportCore(startIndex, endIndex);
            }
            private IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewportCore(int startIndex, int endIndex)
            {
                IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> mappingValues = _sortedItemMapping_Values;
                object syncLock = _syncLock;
                for (int i = startIndex; i <= endIndex; i++)
                {
                    int key;
                    IRenderedItem value;
                    lock (syncLock) // 反复抢占锁，不要一次性抢占全列表
                    {
                        key = mappingKeys[i];
                        value = mappingValues[i];
                    }
                    // The key is the item's top on the surface, in the coordinate space the
                    // callers subtract the scroll offset from.
                    yield return new KeyValuePair<int, IRenderedItem>(key, value);
                }
            }
            public IRenderedItem GetFirstItem()
            {
                // Returns null for an empty store.
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> list = _sortedItemMapping_Values;
                    if (list.Count <= 0)
                    {
                        return null;
                    }
                    return list[0];
                }
            }
            public IRenderedItem GetPreviousItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> list = _sortedItemMapping_Values;
                    // BinarySearch locates the item by its position among the id-ordered values. A
                    // negative index means the item is no longer stored (cleared or dropped), and
                    // null is returned.
                    int index = list.BinarySearch(item);
                    if (index < 0)
                    {
                        return null;
                    }
                    return index > 0 ? list[index - 1] : null;
                }
            }
            public IRenderedItem GetNextItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> list = _sortedItemMapping_Values;
                    // Returns null when the item is missing or is the last item.
                    int index = list.BinarySearch(item);
                    if (index < 0)
                    {
                        return null;
                    }
                    return index < list.Count - 1 ? list[index + 1] : null;
                }
            }
            public IRenderedItem GetItemFromViewportY(int viewportY, bool excludeGap)
            {
                lock (_syncLock)
                {
                    // Without a width, no item has a real position yet, so nothing can be hit.
                    if (_itemWidth <= 0)
                    {
                        return null;
                    }
                    IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> mappingValues = _sortedItemMapping_Values;
                    int count = mappingKeys.Count;
                    if (count <= 0)
                    {
                        return null;
                    }
                    int candidate = mappingKeys.BinarySearchForNextLessOrEquals(viewportY);
                    // With excludeGap, a Y within 3 px above the next item's top counts as gap and
                    // returns null. With keys 0 and 40, Y 38 returns null while Y 36 returns the
                    // first item.
                    if (excludeGap && candidate < count - 1 && mappingKeys[candidate + 1] - viewportY <= 3)
                    {
                        return null;
                    }
                    return mappingValues[candidate];
                }
            }
            public int GetViewportYFromItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> mappingValues = _sortedItemMapping_Values;
                    // Returns -1 for an item no longer in the store.
                    int index = mappingValues.BinarySearch(item);
                    if (index < 0)
                    {
                        return -1;
                    }
                    return mappingKeys[index];
                }
            }
        }

        private sealed partial class RenderedItem : IRenderedItem, IDisposable
        {
            /// <summary>
            /// An item with a time column to the left of the message. It holds two layouts: the
            /// time layout, sized to its text, and the message layout, which gets the remaining
            /// width.
            /// </summary>
            public RenderedItem(ulong id, MessageType type, WrappedString time, WrappedString message)
            {
                _type = type;
                _time = time;
                _message = message;
                _id = id;
            }
            public ulong Id => _id;
            public WrappedString Time => _time;
            public WrappedString Message => _message;
            public MessageType Type => _type;
            public bool IsInitialized()
            {
                // CompareExchange with null and null is used only as an atomic read of the field.
                // It is the same read pattern used wherever the layouts are read.
                DWriteTextLayout messageLayout = Interlocked.CompareExchange(ref _layout, null, null);
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null);
                // Both layouts must exist and be undisposed. While Render has taken them out of
                // their fields, this reports false.
                return messageLayout is not null && !messageLayout.IsDisposed && timeLayout is not null && !timeLayout.IsDisposed;
            }
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                DWriteFactory factory = SharedResources.DWriteFactory;
                // The message layout starts with infinite height and is narrowed below, once the
                // time column's width is known.
                DWriteTextLayout layout = factory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                DWriteTextLayout timeLayout = factory.CreateTextLayout(_time, timeFormat);
                DWriteTextMetrics timeMetrics = timeLayout.GetMetrics();
                // The time column is rounded up to whole pixels. A measured width of 52.4 gives
                // 53.
                float timeMaxWidth = (float)Math.Ceiling(timeMetrics.Width);
                timeLayout.MaxWidth = timeMaxWidth;
                timeLayout.MaxHeight = (float)Math.Ceiling(timeMetrics.Height);
                // The message gets the width left after the time column and a 6 px gap. With an
                // item width of 400 and a time width of 53, it gets 400 - 6 - 53 = 341.
                layout.MaxWidth = currentWidth - 6 - timeMaxWidth;
                // MaxHeight is shrunk to the rounded-up text height, so MaxHeight becomes the
                // stored row height that MeasureLayoutHeightCore reads.
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);

                // The new layouts replace the old ones through SwapDisposeInterlocked. The time
                // layout is rebuilt here too, unlike in SetLayoutWidthAndMeasure.
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                DisposeHelper.SwapDisposeInterlocked(ref _timeLayout, timeLayout);

                return result;
            }
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                // Works on clones so the live layouts are not changed while another thread might
                // be drawing or hit testing them. The reflowed clone is swapped in only at the
                // end.
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                // Without both layouts the item is not initialized and reports a height of 0.
                // Callers then treat it as zero height at its position.
                if (layout is null)
                {
                    return 0;
                }
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return 0;
                }
                // Only the message layout is reflowed. The time column keeps its width from
                // InitializeAndMeasure.
                layout.MaxWidth = currentWidth - 6 - timeLayout.MaxWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);

                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                // The time clone was only needed to read its width, so it is disposed rather than
                // swapped in.
                timeLayout.Dispose();

                return result;
            }
            /// <summary>
            /// Reads the height from a clone of the message layout and disposes the clone. It
            /// returns 0 when there is no layout, including while Render holds it.
            /// </summary>
            public int MeasureLayoutHeight()
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return 0;
                }
                int result = MeasureLayoutHeightCore(layout);
                layout.Dispose();
                return result;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int MeasureLayoutHeightCore(DWriteTextLayout layout)
            {
                float height = layout.MaxHeight;
                // Rounds MaxHeight up to whole pixels: 17.3 gives 18 and 17.0 stays 17.
                return (int)height + (height > (int)height ? 1 : 0);
            }
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                // Both layouts are taken out of their fields for the length of the draw.
                // Concurrent readers then see null instead of a layout whose drawing effects are
                // being changed.
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null);
                DWriteTextLayout timeLayout = Interlocked.Exchange(ref _timeLayout, null);
                if (layout is null)
                {
                    return;
                }
                // Without a time layout the message layout cannot be placed, so it is disposed and
                // the item draws nothing.
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF selectionStartPoint = _selectionStartPoint;
                PointF selectionEndPoint = _selectionEndPoint;
                DWriteTextRange timeSelectionRange, messageSelectionRange;
                // The message starts after the time column plus the 6 px gap.
                float timeWidth = timeLayout.MaxWidth + 6;
                PointF leftTopPointOnMessageLayout = new PointF(location.X + timeWidth, location.Y);
                // Equal points mean no selection. MarkSelection is skipped, and the default ranges
                // have length 0.
                if (selectionStartPoint == selectionEndPoint)
                {
                    timeSelectionRange = messageSelectionRange = default;
                }
                else
                {
                    MarkSelection(context, location, timeLayout, selectionStartPoint, selectionEndPoint, selectionBackBrush, selectionForeBrush, out timeSelectionRange);
                    // The selection points are shifted left by the time column so they are
                    // relative to the message layout. A drag that starts in the time column begins
                    // at or before the message's first character.
                    MarkSelection(context, leftTopPointOnMessageLayout, layout, 
                        new PointF(selectionStartPoint.X - timeWidth, selectionStartPoint.Y), 
                        new PointF(selectionEndPoint.X - timeWidth, selectionEndPoint.Y), 
                        selectionBackBrush, selectionForeBrush, out messageSelectionRange);

                }
                context.DrawTextLayout(location, timeLayout, foreBrush);
                context.DrawTextLayout(leftTopPointOnMessageLayout, layout, foreBrush);
                // The selection foreground effect is removed after drawing, so the layout does not
                // keep the highlight colour into a later frame or hit test.
                if (timeSelectionRange.Length > 0)
                {
                    timeLayout.SetDrawingEffect(null, timeSelectionRange);
                }
                if (messageSelectionRange.Length > 0)
                {
                    layout.SetDrawingEffect(null, messageSelectionRange);
                }

                // The layouts go back into their fields through NullSwapOrDispose, so later
                // readers find them again.
                DisposeHelper.NullSwapOrDispose(ref _timeLayout, timeLayout);
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }
            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                // Stores selection points in item-local coordinates. Nothing is computed until
                // Render or AppendSelectionText reads them.
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint,
                D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                // Converts two local points into a text range. When a context and a back brush are
                // given, it also paints the highlight behind the range. With null brushes it only
                // computes the range, as AppendSelectionText uses it.
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight)))
                {
                    selectionRange = default;
                    return;
                }
                uint startIndex, endIndex;
                bool isTrailingHit, isInside;
                startIndex = layout.HitTestPoint(startPoint.X, startPoint.Y, out isTrailingHit, out isInside).TextPosition;
                // A trailing hit outside the text, such as a point to the right of a line's end,
                // advances the position by one so the character before the point is included.
                if (isTrailingHit && !isInside)
                {
                    startIndex++;
                }
                endIndex = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    endIndex++;
                }
                uint start, end, temp;
                // Branch-free min and max. When endIndex < startIndex, the subtraction has its
                // sign bit set, the mask is all ones, and start becomes endIndex. With positions 7
                // and 3, start is 3, end is 7 and the length is 4.
                start = startIndex + ((temp = endIndex - startIndex) & (uint)((int)temp >> 31));
                end = startIndex - ((temp = startIndex - endIndex) & (uint)((int)temp >> 31));
                selectionRange = new DWriteTextRange(start, end - start);
                if (selectionRange.Length == 0)
                {
                    return;
                }
                if (context is not null && selectionBackBrush is not null)
                {
                    // One rectangle is filled for each line segment of the range, offset by the
                    // layout's drawing origin.
                    foreach (DWriteHitTestMetrics hitTestMetrics in layout.HitTestTextRange(selectionRange.StartPosition, selectionRange.Length))
                    {
                        context.FillRectangle(RectF.FromXYWH(location.X + hitTestMetrics.Left, location.Y + hitTestMetrics.Top,
                            hitTestMetrics.Width, hitTestMetrics.Height), selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                {
                    // The selected run is drawn with the selection foreground brush. Render
                    // removes this effect after DrawTextLayout.
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
                }
            }
            public Cursor OnMouseMove(float x, float y)
            {
                // Hit tests on clones of both layouts and disposes them afterwards, leaving the
                // live layouts untouched.
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return null;
                }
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
            /// Appends the selected part of the time text, then a space if the builder is not
            /// empty, then the selected part of the message. The ranges come from the same
            /// MarkSelection logic Render uses, with no context or brushes.
            /// </summary>
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                DWriteTextLayout timeLayout = Interlocked.CompareExchange(ref _timeLayout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return;
                }
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF selectionStartPoint = _selectionStartPoint;
                PointF selectionEndPoint = _selectionEndPoint;
                float timeWidth = timeLayout.MaxWidth + 6;
                MarkSelection(null, default, timeLayout, selectionStartPoint, selectionEndPoint, null, null, out DWriteTextRange selectionRange);
                if (selectionRange.Length > 0)
                {
                    // & int.MaxValue clears the sign bit left by the uint-to-int cast, so the
                    // slice never gets a negative start or length.
                    builder.Append(_time.Slice((int)selectionRange.StartPosition & int.MaxValue, (int)selectionRange.Length & int.MaxValue).ToString());
                }
                MarkSelection(null, default, layout, 
                    new PointF(selectionStartPoint.X - timeWidth, selectionStartPoint.Y),
                    new PointF(selectionEndPoint.X - timeWidth, selectionEndPoint.Y), null, null, out selectionRange);
                if (selectionRange.Length > 0)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(_message.Slice((int)selectionRange.StartPosition & int.MaxValue, (int)selectionRange.Length & int.MaxValue).ToString());
                }

                layout?.Dispose();
                timeLayout?.Dispose();
            }
            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout, DWriteTextLayout timeLayout)
            {
                bool isTrailing, isInside;
                // The time column is tested in the item's local space. The message is tested after
                // shifting X left by the time width and the 6 px gap.
                timeLayout.HitTestPoint(x, y, out isTrailing, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                layout.HitTestPoint(x - timeLayout.MaxWidth - 6, y, out isTrailing, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                return null;
            }
            /// <summary>
            /// Items are ordered by their id, which is what lets the store binary-search its value
            /// list.
            /// </summary>
            public int CompareTo(IRenderedItem other)
            {
                if (other is RenderedItem r)
                {
                    return CompareTo(r);
                }
                return _id.CompareTo(other.Id);
            }
            public int CompareTo(RenderedItem other)
            {
                return _id.CompareTo(other._id);
            }

            ~RenderedItem()
            {
                // The finalizer only drops the references. Disposing the layouts is left to the
                // explicit Dispose path.
                DisposeCore(false);
            }

            public void Dispose()
            {
                // _disposed makes repeated calls do nothing.
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }
            private void DisposeCore(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }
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
            /// An item with only a message layout, filling the full item width. It is used when the
            /// store has no time field.
            /// </summary>
            public SimpleRenderedItem(ulong id, MessageType type, WrappedString message)
            {
                _type = type;
                _message = message;
                _id = id;
            }
            public ulong Id => _id;
            public WrappedString Message => _message;
            public MessageType Type => _type;
            public bool IsInitialized()
            {
                DWriteTextLayout messageLayout = Interlocked.CompareExchange(ref _layout, null, null);
                return messageLayout is not null && !messageLayout.IsDisposed;
            }
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                DWriteFactory factory = SharedResources.DWriteFactory;
                DWriteTextLayout layout = factory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                // With no time column, the message uses the full item width. MaxHeight is then
                // fitted to the wrapped text, rounded up.
                layout.MaxWidth = currentWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                return result;
            }
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                // Reflows a clone at the new width and swaps it in, leaving the live layout
                // unchanged while it is in use elsewhere.
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return 0;
                }
                layout.MaxWidth = currentWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                return result;
            }
            public int MeasureLayoutHeight()
            {
                // Returns 0 when there is no layout, including while Render has taken it.
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return 0;
                }
                int result = MeasureLayoutHeightCore(layout);
                layout.Dispose();
                return result;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int MeasureLayoutHeightCore(DWriteTextLayout layout)
            {
                float height = layout.MaxHeight;
                return (int)height + (height > (int)height ? 1 : 0);
            }
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                // The layout is taken out of its field during drawing and put back with
                // NullSwapOrDispose at the end, the same as in RenderedItem.
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null);
                if (layout is null)
                {
                    return;
                }
                PointF selectionStartPoint = _selectionStartPoint;
                PointF selectionEndPoint = _selectionEndPoint;
                DWriteTextRange range;
                // Equal points mean no selection, so no highlight is drawn and no drawing effect
                // is set.
                if (selectionStartPoint == selectionEndPoint)
                {
                    range = default;
                }
                else
                {
                    MarkSelection(context, location, layout, selectionStartPoint, selectionEndPoint, selectionBackBrush, selectionForeBrush, out range);
                }
                context.DrawTextLayout(location, layout, foreBrush);
                // The selection foreground effect is cleared after drawing, so it does not stay on
                // the layout.
                if (range.Length > 0)
                {
                    layout.SetDrawingEffect(null, range);
                }
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }
            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint,
                D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                // Same range logic as in RenderedItem. The points are clamped to the layout box,
                // trailing hits outside the text advance by one, and the two positions are ordered
                // branch-free.
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight)))
                {
                    selectionRange = default;
                    return;
                }
                uint startIndex, endIndex;
                bool isTrailingHit, isInside;
                startIndex = layout.HitTestPoint(startPoint.X, startPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    startIndex++;
                }
                endIndex = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    endIndex++;
                }
                uint start, end, temp;
                start = startIndex + ((temp = endIndex - startIndex) & (uint)((int)temp >> 31));
                end = startIndex - ((temp = startIndex - endIndex) & (uint)((int)temp >> 31));
                selectionRange = new DWriteTextRange(start, end - start);
                if (selectionRange.Length == 0)
                {
                    return;
                }
                // Painting happens only when both a context and a back brush are given.
                // AppendSelectionText passes neither and uses only the range.
                if (context is not null && selectionBackBrush is not null)
                {
                    foreach (DWriteHitTestMetrics hitTestMetrics in layout.HitTestTextRange(selectionRange.StartPosition, selectionRange.Length))
                    {
                        context.FillRectangle(RectF.FromXYWH(location.X + hitTestMetrics.Left, location.Y + hitTestMetrics.Top,
                            hitTestMetrics.Width, hitTestMetrics.Height), selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                {
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
                }
            }
            public Cursor OnMouseMove(float x, float y)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return null;
                }
                Cursor result = OnMouseMoveCore(x, y, layout);
                layout?.Dispose();
                return result;
            }
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = Interlocked.CompareExchange(ref _layout, null, null)?.CloneOrNull();
                if (layout is null)
                {
                    return;
                }
                PointF selectionStartPoint = _selectionStartPoint;
                PointF selectionEndPoint = _selectionEndPoint;
                // The points are already in message coordinates, since there is no time column to
                // subtract.
                MarkSelection(null, default, layout, selectionStartPoint, selectionEndPoint, null, null, out DWriteTextRange selectionRange);
                if (selectionRange.Length > 0)
                {
                    // A space separates this text from anything already in the builder.
                    if (builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(_message.Slice((int)selectionRange.StartPosition & int.MaxValue, (int)selectionRange.Length & int.MaxValue).ToString());
                }
                layout?.Dispose();
            }
            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout)
            {
                bool isTrailing, isInside;
                // Shows an I-beam only when the point is inside the message text.
                layout.HitTestPoint(x, y, out isTrailing, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                return null;
            }
            /// <summary>
            /// Ordering is by id, which the store's binary searches rely on.
            /// </summary>
            public int CompareTo(IRenderedItem other)
            {
                if (other is RenderedItem r)
                {
                    return CompareTo(r);
                }
                return _id.CompareTo(other.Id);
            }
            public int CompareTo(SimpleRenderedItem other)
            {
                return _id.CompareTo(other._id);
            }

            ~SimpleRenderedItem()
            {
                // The finalizer only clears the field. The layout is disposed only through
                // Dispose.
                DisposeCore(false);
            }

            public void Dispose()
            {
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }
            private void DisposeCore(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                if (disposing)
                {
                    // The layout is swapped out and disposed through SwapDisposeInterlocked, and
                    // _disposed stops a second pass.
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
