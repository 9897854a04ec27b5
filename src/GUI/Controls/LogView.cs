/*
 * Shows a scrollable list of log messages drawn with Direct2D, with hover highlighting, drag
 * selection across lines and copying the selected text. AddMessage hands each message to a nested
 * store that keeps two parallel lists under one lock: each line's top offset in the scroll
 * surface, and the line itself. When a message limit is given, a full store drops its oldest line.
 * Each line owns DirectWrite layouts built from the theme font and the content width, and the
 * store re-measures and re-offsets lines when either changes, returning the total height that
 * becomes the surface size. Painting and mouse handling find lines by binary search over the
 * offsets, and lines pass their layouts between measuring, hit testing and drawing through
 * interlocked swaps and clones. Lines pushed before any content width is known stay unmeasured
 * until the first resize.
 */
using System;
using System.Collections.Concurrent;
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
using LorriVo.Windows.Collections;
using LorriVo.Windows.Extensions;
using LorriVo.Windows.GUI.Utils;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class LogView : ScrollableElementBase, ICursorPredicator, IKeyEvents
    {
        /// <summary>
        /// Brush keys in the exact order _brushes is indexed: 0 back, 1 hovered, 2 disabled, 3
        /// border, 4 to 6 the fore brushes picked by MessageType, then 7 and 8 for selection.
        /// ApplyThemeCore prefixes each key with ThemePrefix and a dot, and RenderContent reads
        /// slots by position, so reordering this list changes which colour is used where.
        /// </summary>
        static LogView() => _brushNames = new string[]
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
        /// A messageLimit above zero caps the store so the oldest line is dropped once that many
        /// lines are held; zero or below keeps every line. allowTimeField picks lines that draw a
        /// time column in front of the text, rather than the plain text lines.
        /// </summary>
        public LogView(CoreWindow window, int messageLimit, bool allowTimeField) : base(window, "app.logview")
        {
            ScrollBarType = ScrollBarType.AutoVertial;
            // One slot per brush name; each slot stays null until ApplyThemeCore fills it.
            _brushes = new D2D1Brush[_brushNames.Length];
            _window = window;
            _store = new ItemStore(messageLimit, allowTimeField);
            // Starts with room for 4 lines; a drag across more lines grows it.
            _selectedItems = new UnwrappableList<IRenderedItem>(4);
            StickBottom = true;
        }

        /// <summary>
        /// Raised from OnMouseUp when the right button is released, with the same event arguments.
        /// </summary>
        public event MouseInteractEventHandler RequestContextMenu;

        /// <summary>
        /// Recomputed by CheckHoveringMessage on every mouse move and scroll: an I-beam over line
        /// text, null elsewhere.
        /// </summary>
        public Cursor PredicatedCursor => _cursor;

        public bool HasSelection
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _selectedItems.Count > 0;
        }

        /// <summary>
        /// Slot 0 is the "back" brush; it is also passed to the ClearType token in RenderContent.
        /// </summary>
        protected override D2D1Brush GetBackBrush() => _brushes[0];
        protected override D2D1Brush GetBackDisabledBrush() => _brushes[2];
        protected override D2D1Brush GetBorderBrush() => _brushes[3];

        /// <summary>
        /// Runs on each theme change: every brush is looked up again and the store re-measures its
        /// lines, because a new font changes every line height.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            int height;
            string prefix = ThemePrefix;
            D2D1Brush[] brushes = _brushes;
            string[] brushNames = _brushNames;
            for (int i = 0; i < _brushNames.Length; i++)
            {
                string key = prefix + "." + brushNames[i];
                D2D1Brush brush;
                // A key the theme lacks leaves a null brush in that slot, replacing whatever the
                // slot held before.
                if (!provider.TryGetBrush(key, out D2D1Brush originalBrush))
                {
                    brush = null;
                }
                else
                {
                    // The view keeps its own clone so it owns the brush it later replaces; when
                    // cloning yields null, the theme's brush itself is stored.
                    brush = originalBrush.CloneOrNull() ?? originalBrush;
                }
                DisposeHelper.SwapDispose(ref brushes[i], brush);
            }
            // The store forces new layouts only when the font name differs from the last one, and
            // returns the total content height in pixels.
            height = _store.ApplyTheme(provider);
            SurfaceSize = new Size(0, height);
        }

        /// <summary>
        /// Items are wrapped 6 pixels narrower than the content area, leaving room for the 3-pixel
        /// left inset used when drawing; a 406-pixel-wide area measures lines at 400.
        /// </summary>
        protected override void OnContentBoundsChanged()
        {
            base.OnContentBoundsChanged();
            int height = _store.ResizeAllItem(ContentBounds.Width - 6);
            // ResizeAllItem returns -1 when the width has not changed, so a height-only resize
            // keeps the current layouts and surface size.
            if (height < 0)
            {
                return;
            }
            SurfaceSize = new Size(0, height);
            Update();
        }

        /// <summary>
        /// Scrolls to the top before the surface shrinks to zero, then drops every line from the
        /// store.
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
        /// Each AddMessage overload pushes into the store, which measures the new line and returns
        /// the new total height; OnItemPushed turns that into the surface size. This overload takes
        /// its time column from the message itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, MessageProcessEngine.ProcessedMessage message)
        {
            OnItemPushed(_store.PushItem(type, message));
        }

        /// <summary>
        /// With the time column enabled, the line is stamped with the current local time at the
        /// moment of the push.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, StringBase message)
        {
            OnItemPushed(_store.PushItem(type, message));
        }

        /// <summary>
        /// The string is wrapped into a StringBase and then takes the same path as the StringBase
        /// overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(MessageType type, string message)
        {
            OnItemPushed(_store.PushItem(type, message));
        }

        /// <summary>
        /// Scrolls so a whole line comes into view at the top. If the line at the top edge is
        /// partly hidden, the view moves to that line's top; if it is already aligned, the view
        /// moves to the previous line's top. With lines at 0, 40 and 80, a viewport Y of 50 goes to
        /// 40, and a Y of 40 then goes to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollUpMessageListOnce()
        {
            int viewportY = ViewportPoint.Y;
            // Already at the top; nothing above to reveal.
            if (viewportY <= 0)
            {
                return;
            }
            ItemStore store = _store;
            // excludeGap is false, so a Y inside the 3-pixel gap between lines still resolves to
            // the line above it.
            IRenderedItem item = store.GetItemFromViewportY(viewportY, false);
            if (item is null)
            {
                return;
            }
            // previousPoint is the top of the line under the viewport's top edge.
            int previousPoint = store.GetViewportYFromItem(store.GetItemFromViewportY(viewportY, false));
            if (viewportY > previousPoint)
            {
                ScrollingTo(previousPoint);
                return;
            }
            // Already aligned with this line's top, so the target becomes the line above; there is
            // none above the first line.
            item = store.GetPreviousItem(item);
            if (item is null)
            {
                return;
            }
            ScrollingTo(store.GetViewportYFromItem(item));
        }

        /// <summary>
        /// Mirrors ScrollUpMessageListOnce at the bottom edge by aligning a line's bottom with the
        /// viewport bottom. With a 100-pixel view at Y 0 and a line at 80 that is 37 high, the
        /// target is 80 + 37 - 100 = 17. A second call at 17 finds that line already aligned and
        /// aligns the next one instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ScrollDownMessageListOnce()
        {
            int height = ContentBounds.Height;
            int viewportBottomY = ViewportPoint.Y + height;
            if (viewportBottomY <= 0)
            {
                return;
            }
            ItemStore store = _store;
            IRenderedItem item = _store.GetItemFromViewportY(viewportBottomY, false);
            if (item is null)
            {
                return;
            }
            // The viewport Y that puts this line's bottom exactly on the viewport bottom.
            int previousPoint = store.GetViewportYFromItem(item) + item.MeasureLayoutHeight() - height;
            // The left side is the current viewport Y; a target further down means the line is
            // still partly cut off.
            if (viewportBottomY - height < previousPoint)
            {
                ScrollingTo(previousPoint);
                return;
            }
            // The bottom line is already fully shown, so the next line down becomes the target;
            // there is none after the last line.
            item = store.GetNextItem(item);
            if (item is null)
            {
                return;
            }
            ScrollingTo(store.GetViewportYFromItem(item) + item.MeasureLayoutHeight() - height);
        }

        /// <summary>
        /// Draws only the lines the store reports as overlapping the viewport, each clipped to its
        /// own row across the full content width so text cannot spill into neighbouring rows. The
        /// hovered line gets the hovered background first, then its text is drawn 3 pixels in from
        /// the left. Always reports that it drew.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush[] brushes = _brushes;
            D2D1Brush selectionBackBrush = brushes[7], selectionForeBrush = brushes[8];
            Rect contentBounds = ContentBounds;
            int viewportY = ViewportPoint.Y;
            IRenderedItem hoveredItem = _hoveredItem;
            using (var modeToken = ClearTypeToken.TryEnterClearTypeMode(Renderer, context, brushes[0]))
            {
                foreach (var item in _store.EnumerateItemsInViewport(viewportY, contentBounds.Height))
                {
                    int itemY = item.Key;
                    IRenderedItem itemValue = item.Value;
                    // Converts the line's surface offset to element coordinates: a line at 120
                    // with viewport Y 100 and content top 10 is drawn at Y 30.
                    itemY = itemY - viewportY + contentBounds.Y;
                    RectF drawingLayerBounds = new RectF(contentBounds.X, itemY, contentBounds.Right, itemY + itemValue.MeasureLayoutHeight());
                    context.PushAxisAlignedClip(drawingLayerBounds, D2D1AntialiasMode.Aliased);
                    // Compared by reference, because _hoveredItem holds the same line object that
                    // the store returns.
                    if (ReferenceEquals(itemValue, hoveredItem))
                    {
                        var brush = brushes[1];
                        context.FillRectangle(drawingLayerBounds, brush);
                    }
                    // The fore brush comes from the line's type: Info uses slot 4 "fore", Warning
                    // slot 5 "fore.warning", Error slot 6 "fore.error".
                    itemValue.Render(context, new PointF(contentBounds.X + 3, itemY), brushes[4 + (int)(itemValue.Type)], selectionBackBrush, selectionForeBrush);
                    context.PopAxisAlignedClip();
                }
                return true;
            }
        }

        /// <summary>
        /// A left press first clears any selection, even when the press is outside the content
        /// area. Only a press inside the content area starts a drag, with the start point stored in
        /// surface coordinates so it stays put while the view scrolls.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(args);
            if ((args.Button & MouseButtons.Left) != MouseButtons.Left)
            {
                return;
            }
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            // Passing equal start and end points to MarkSelection is how a line is told it has no
            // selection.
            if (selectedItems.Count > 0)
            {
                foreach (var selectedItem in selectedItems)
                {
                    selectedItem.MarkSelection(default, default);
                }
                selectedItems.Clear();
                Update();
            }
            Rect bounds = ContentBounds;
            PointF locationOnElement = args.Location;
            if (!bounds.Contains(locationOnElement))
            {
                return;
            }
            _isPressing = true;
            _pressingPoint = GetViewportPoint(bounds, locationOnElement);
        }

        /// <summary>
        /// A left release ends the drag but keeps the marked selection so it can still be copied. A
        /// right release raises RequestContextMenu; one event carrying both buttons does both.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            if ((args.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                _isPressing = false;
            }
            if ((args.Button & MouseButtons.Right) == MouseButtons.Right)
            {
                RequestContextMenu?.Invoke(this, args);
            }
        }

        /// <summary>
        /// The last mouse position is kept so that OnViewportPointChanged can re-run hover and
        /// selection there when the view scrolls without the mouse moving.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(args);
            PointF location = args.Location;
            _recordedPoint = location;
            DoSelectionBehavior(location);
        }

        /// <summary>
        /// Scrolling moves the content under a still mouse, so the hovered line and the drag
        /// selection are re-evaluated at the last known position.
        /// </summary>
        public override void OnViewportPointChanged()
        {
            base.OnViewportPointChanged();
            DoSelectionBehavior(_recordedPoint);
        }

        /// <summary>
        /// Only Ctrl+C does anything, and only while some line is selected.
        /// </summary>
        public void OnKeyDown(KeyEventArgs args)
        {
            if (!args.Control || args.KeyCode != Keys.C)
            {
                return;
            }
            if (!HasSelection)
            {
                return;
            }
            CopySelectionText();
        }

        /// <summary>
        /// Part of IKeyEvents; key releases need no handling here.
        /// </summary>
        public void OnKeyUp(KeyEventArgs args)
        {
            //Do Nothing
        }

        /// <summary>
        /// Performs no empty check of its own; OnKeyDown checks HasSelection before calling it.
        /// </summary>
        public void CopySelectionText()
        {
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            Clipboard.SetText(GetSelectionTextCore(selectedItems.Unwrap(), selectedItems.Count));
        }

        /// <summary>
        /// Returns an empty string when no line is selected; otherwise joins the selected text the
        /// same way as the clipboard copy.
        /// </summary>
        public string GetSelectionText()
        {
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems;
            int count = selectedItems.Count;
            if (count <= 0)
            {
                return string.Empty;
            }
            return GetSelectionTextCore(selectedItems.Unwrap(), count);
        }

        /// <summary>
        /// Joins each selected line's text with '\n', in list order, which CheckSelection fills
        /// from top to bottom. The builder starts in a 2048-character stack buffer. Afterwards
        /// every '\0' in the new string is rewritten in place as a space, so "a\0b" comes back as
        /// "a b".
        /// </summary>
        private unsafe string GetSelectionTextCore(IRenderedItem[] messages, int count)
        {
            StringBuilderTiny builder = new StringBuilderTiny();
            string result;
            try
            {
                const int LENGTH = 2048;
                char* temp = stackalloc char[LENGTH];
                builder.SetStartPointer(temp, LENGTH);
                for (int i = 0; i < count; i++)
                {
                    // The separator goes only between lines, never before the first piece of text.
                    if (builder.Length > 0)
                    {
                        builder.Append('\n');
                    }
                    messages[i].AppendSelectionText(ref builder);
                }
                result = builder.ToString();
            }
            finally
            {
                builder.Dispose();
            }
            fixed (char* pResult = result)
            {
                char* p = pResult;
                char* maxP = pResult + result.Length;
                while (p < maxP)
                {
                    // Finds the next '\0' from p to the end; a null result means there are none
                    // left.
                    p = SequenceHelper.PointerIndexOf(p, (nuint)(maxP - p), '\0');
                    if (p == null)
                    {
                        break;
                    }
                    *p = ' ';
                    p++;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses a non-short-circuit | so the selection is still updated when the hover already
        /// changed; either change leads to a single redraw.
        /// </summary>
        private void DoSelectionBehavior(PointF location)
        {
            if (CheckHoveringMessage(location) | CheckSelection(location))
            {
                Update();
            }
        }

        /// <summary>
        /// Converts the mouse position into the hovered line's own coordinates before asking the
        /// line for a cursor. With content at (10, 20), viewport Y 100, the line's top at 110 and
        /// the mouse at (50, 40), the line receives (34, 10).
        /// </summary>
        private Cursor GetPredicatedCursor(IRenderedItem hoveredMessage, PointF location)
        {
            if (hoveredMessage is null)
            {
                return null;
            }
            Rect bounds = ContentBounds;
            float x = location.X - bounds.X - 6;
            float y = location.Y - bounds.Y + ViewportPoint.Y - _store.GetViewportYFromItem(hoveredMessage);
            return hoveredMessage.OnMouseMove(x, y);
        }

        /// <summary>
        /// Returns null outside the content area, below the last line, or in the gap between lines.
        /// The Y value is floored rather than truncated: -0.5 becomes -1, not 0.
        /// </summary>
        private IRenderedItem GetHoveredMessageFromPoint(PointF location)
        {
            Rect contentBounds = ContentBounds;
            if (!contentBounds.Contains(location))
            {
                return null;
            }
            int yPoint = ((int)location.Y - (location.Y < (int)location.Y ? 1 : 0)) - contentBounds.Y + ViewportPoint.Y;
            // Points past the surface height lie below every line.
            if (yPoint > SurfaceSize.Height)
            {
                return null;
            }
            // excludeGap is true, so the 3-pixel gap between lines hovers nothing and shows no
            // highlight.
            return _store.GetItemFromViewportY(yPoint, true);
        }

        /// <summary>
        /// The cursor is refreshed on every call, even over the same line, because it depends on
        /// whether the point is over text. The method reports a change only when a different line,
        /// or none, becomes hovered.
        /// </summary>
        private bool CheckHoveringMessage(PointF location)
        {
            IRenderedItem hoveredMessage = GetHoveredMessageFromPoint(location);
            _cursor = GetPredicatedCursor(hoveredMessage, location);
            if (ReferenceEquals(_hoveredItem, hoveredMessage))
            {
                return false;
            }
            _hoveredItem = hoveredMessage;
            return true;
        }

        /// <summary>
        /// Runs only while a left-button drag is active. A mouse above or below the content area
        /// scrolls the view by the rounded-up distance, which lets a drag extend the selection off
        /// screen. Every line between the press point and the mouse gets selection points relative
        /// to its own top. Lines no longer covered are cleared, and a true result asks for a
        /// redraw.
        /// </summary>
        private bool CheckSelection(PointF location)
        {
            if (!_isPressing)
            {
                return false;
            }
            PointF startPoint = _pressingPoint;
            Rect bounds = ContentBounds;
            float boundsTopY = bounds.Y;
            float mouseYOnElement = location.Y;
            if (mouseYOnElement < boundsTopY)
            {
                float distance = boundsTopY - mouseYOnElement;
                // Rounds the distance up, so a mouse 4.5 pixels above the top scrolls up by 5.
                Scrolling(-((int)distance + (distance > (int)distance ? 1 : 0)));
            }
            else
            {
                float boundsBottomY = bounds.Bottom;
                if (mouseYOnElement > boundsBottomY)
                {
                    float distance = mouseYOnElement - boundsBottomY;
                    Scrolling((int)distance + (distance > (int)distance ? 1 : 0));
                }
            }
            // Converted after any scroll above, using the ViewportPoint as it is now.
            location = GetViewportPoint(bounds, location);
            float x1 = startPoint.X, y1 = startPoint.Y, x2 = location.X, y2 = location.Y;
            UnwrappableList<IRenderedItem> selectedItems = _selectedItems, tempList = new UnwrappableList<IRenderedItem>(4);
            // The range starts at the floor of the smaller Y and spans the rounded-up distance: Ys
            // of 10.2 and 55.7 give a start of 10 and a height of 46.
            foreach (var item in _store.EnumerateItemsInViewport((int)Math.Min(y1, y2) - (Math.Min(y1, y2) < (int)Math.Min(y1, y2) ? 1 : 0), (int)Math.Abs(y2 - y1) + (Math.Abs(y2 - y1) > (int)Math.Abs(y2 - y1) ? 1 : 0)))
            {
                int viewportYPoint = item.Key;
                IRenderedItem itemValue = item.Value;
                int height = itemValue.MeasureLayoutHeight();
                // Y becomes relative to this line's top; X stays in surface coordinates.
                PointF start = new PointF(x1, y1 - viewportYPoint), end = new PointF(x2, y2 - viewportYPoint);
                // The selectable width is 12 pixels less than the content width; lines the drag
                // does not reach are skipped.
                if (TryAdjustSelectionPointsIntoRegion(ref start, ref end, new SizeF(bounds.Width - 12, height)))
                {
                    itemValue.MarkSelection(start, end);
                    tempList.Add(itemValue);
                }
            }
            int tempListCount = tempList.Count;
            if (tempListCount < 0)
            {
                foreach (var item in selectedItems)
                {
                    item.MarkSelection(default, default);
                }
                selectedItems.Clear();
                return false;
            }
            // Lines that were selected but are outside the current drag lose their marks, so a
            // shrinking drag clears them.
            for (int i = 0, count = selectedItems.Count; i < count; i++)
            {
                var item = selectedItems[i];
                if (!tempList.Contains(item))
                {
                    item.MarkSelection(default, default);
                }
            }
            // The list is replaced with this pass's lines, in top-to-bottom order.
            selectedItems.Clear();
            selectedItems.AddRange(tempList);
            return tempListCount > 0;
        }

        /// <summary>
        /// Element to surface coordinates: with content at (10, 20) and viewport (0, 100), the
        /// point (15, 30) becomes (5, 110).
        /// </summary>
        private PointF GetViewportPoint(in Rect bounds, PointF original)
        {
            Point viewportOffset = ViewportPoint;
            return new PointF(original.X - bounds.X + viewportOffset.X, original.Y - bounds.Y + viewportOffset.Y);
        }

        /// <summary>
        /// A drag can run upward, so the point with the smaller Y is passed as the top. The points
        /// are passed by ref in swapped order, so the adjusted values land back in the caller's own
        /// variables.
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegion(ref PointF startPoint, ref PointF endPoint, SizeF size)
        {
            float topPointY = startPoint.Y;
            float bottomPointY = endPoint.Y;
            if (topPointY <= bottomPointY)
            {
                return TryAdjustSelectionPointsIntoRegionCore(ref startPoint, ref endPoint, size);
            }
            return TryAdjustSelectionPointsIntoRegionCore(ref endPoint, ref startPoint, size);
        }

        /// <summary>
        /// The region runs from 0 to size.Height. The method fails when the whole selection lies
        /// below the region, or when both points lie above it. A top point above the region moves
        /// to the top-left corner, and a bottom point below it moves to the bottom-right corner.
        /// With width 380 and height 40, the points (.., -10) and (.., 25) become (0, 0) and (..,
        /// 25), while (.., 10) and (.., 60) become (.., 10) and (380, 40).
        /// </summary>
        private static bool TryAdjustSelectionPointsIntoRegionCore(ref PointF topPoint, ref PointF bottomPoint, SizeF size)
        {
            float topPointY = topPoint.Y;
            float bottomPointY = bottomPoint.Y;
            float height = size.Height;
            if (topPointY > height)
            {
                return false;
            }
            if (topPointY < 0)
            {
                if (bottomPointY < 0)
                {
                    return false;
                }
                topPoint = PointF.Empty;
            }
            if (bottomPointY > height)
            {
                bottomPoint = new PointF(size.Width, height);
            }
            return true;
        }

        private sealed partial class ItemStore
        {
            /// <summary>
            /// Both lists get the same limit, so adding to full lists drops their oldest entries
            /// together and keeps each offset at the same index as its line. The font name starts
            /// empty until ApplyTheme sets it.
            /// </summary>
            public ItemStore(int itemLimit, bool allowTimeField)
            {
                _syncLock = new object();
                _allowTimeField = allowTimeField;
                _fontName = string.Empty;
                _idCounter = 0;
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
            /// Returns -1 when the width is unchanged, which tells the view to skip the update.
            /// Otherwise existing layouts are only re-wrapped (not forced) and every offset is
            /// recomputed, giving the new total height.
            /// </summary>
            public int ResizeAllItem(int itemWidth)
            {
                lock (_syncLock)
                {
                    int oldItemWidth = _itemWidth;
                    if (oldItemWidth == itemWidth)
                    {
                        return -1;
                    }
                    _itemWidth = itemWidth;
                    return ReMeasureAllItem(_fontName, itemWidth, false);
                }
            }

            /// <summary>
            /// The font name is read before taking the lock. Layouts are rebuilt from new text
            /// formats only when the name changed; otherwise they are just re-measured at the
            /// current width.
            /// </summary>
            public int ApplyTheme(IThemeResourceProvider provider)
            {
                string fontName = provider.FontName;
                lock (_syncLock)
                {
                    string oldFontName = _fontName;
                    _fontName = fontName;
                    return ReMeasureAllItem(fontName, _itemWidth, !SequenceHelper.Equals(fontName, oldFontName));
                }
            }

            private int ReMeasureAllItem(string fontName, int itemWidth, bool force)
            {
                // The formats are lazy, so a DirectWrite format is created only if some line
                // actually needs new layouts. Whatever was created is disposed in the finally
                // block.
                LazyTinyRef<DWriteTextFormat> format = new LazyTinyRef<DWriteTextFormat>(() => CreateFormatForMessage(fontName));
                LazyTinyRef<DWriteTextFormat> timeFormat = new LazyTinyRef<DWriteTextFormat>(() => CreateFormatForTime(fontName));
                try
                {
                    return ReMeasureAllItemCore(itemWidth, force, format, timeFormat);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    format.GetValueDirectly()?.Dispose();
                    timeFormat.GetValueDirectly()?.Dispose();
                }
            }

            /// <summary>
            /// Re-measures the whole list, starting at index 0.
            /// </summary>
            private int ReMeasureAllItemCore(int itemWidth, bool force, in LazyTinyRef<DWriteTextFormat> formatLazy, in LazyTinyRef<DWriteTextFormat> timeFormatLazy) => ReMeasureAllItemCore(itemWidth, force, 0, _sortedItemMapping_Keys.Count, formatLazy, timeFormatLazy);

            /// <summary>
            /// Walks the lines in order, giving each its top offset, then adding its height plus a
            /// 3-pixel gap. Heights of 20, 30 and 25 give offsets 0, 23 and 56 and a total of 81.
            /// An empty list gives 0.
            /// </summary>
            private int ReMeasureAllItemCore(int itemWidth, bool force, int startIndex, int count, in LazyTinyRef<DWriteTextFormat> formatLazy, in LazyTinyRef<DWriteTextFormat> timeFormatLazy)
            {
                if (count <= 0)
                {
                    return 0;
                }
                IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                int currentHeight;
                if (startIndex == 0)
                {
                    currentHeight = 0;
                }
                else
                {
                    currentHeight = MeasureItemListHeightCore(0, startIndex, itemWidth, force, formatLazy, timeFormatLazy);
                    int totalCount = sortedItemMappingKeys.Count;
                    if (totalCount < count)
                    {
                        startIndex -= count - totalCount;
                    }
                }
                for (int i = startIndex, j = startIndex + count; i < j; i++)
                {
                    IRenderedItem item = sortedItemMappingValues[i];
                    sortedItemMappingKeys[i] = currentHeight;
                    // A line gets new layouts when forced or when it has none; otherwise its
                    // current layout is only re-wrapped to the width.
                    if (force || !item.IsInitialized())
                    {
                        currentHeight += item.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, itemWidth);
                    }
                    else
                    {
                        currentHeight += item.SetLayoutWidthAndMeasure(itemWidth);
                    }
                    currentHeight += 3;
                }
                formatLazy.GetValueDirectly()?.Dispose();
                timeFormatLazy.GetValueDirectly()?.Dispose();
                // Removes the gap added after the last line, so the total ends at the last line's
                // bottom edge.
                return count <= 0 ? currentHeight : (currentHeight - 3);
            }

            /// <summary>
            /// A 24-hour time; in a .NET custom format, ':' is the culture's time separator.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static StringBase CreateTimeString(DateTime time) => StringBase.Create(time.ToString("HH:mm:ss"));

            /// <summary>
            /// Writes "HH:mm:ss" as eight Latin-1 bytes without formatting through DateTime,
            /// splitting each field into tens and units with DivRem: 9:05:07 becomes "09:05:07".
            /// Each field must be 0 to 99 to fit its two digits.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private unsafe static StringBase CreateTimeString(in MessageProcessEngine.ProcessedMessage.MessageTime time)
            {
                byte* latin1 = stackalloc byte[8];
                latin1[2] = (byte)':';
                latin1[5] = (byte)':';
                int vOut;
                int v = MathHelper.DivRem(time.Hour, 10, out vOut);
                *latin1 = (byte)('0' + v);
                latin1[1] = (byte)('0' + vOut);
                v = MathHelper.DivRem(time.Minute, 10, out vOut);
                latin1[3] = (byte)('0' + v);
                latin1[4] = (byte)('0' + vOut);
                v = MathHelper.DivRem(time.Second, 10, out vOut);
                latin1[6] = (byte)('0' + v);
                latin1[7] = (byte)('0' + vOut);

                return StringBase.CreateLatin1String(latin1, 0, 8);
            }

            /// <summary>
            /// The id is taken from the counter under the lock, so ids rise in push order.
            /// GetPreviousItem, GetNextItem and GetViewportYFromItem depend on this when they
            /// binary search the lines by id. The time column is added only when the store allows
            /// it.
            /// </summary>
            public int PushItem(MessageType type, MessageProcessEngine.ProcessedMessage message)
            {
                lock (_syncLock)
                {
                    IRenderedItem item;
                    ulong id = _idCounter++;
                    if (_allowTimeField)
                    {
                        item = new RenderedItem(id, type, CreateTimeString(message.Time), message.Message);
                    }
                    else
                    {
                        item = new SimpleRenderedItem(id, type, message.Message);
                    }
                    return PushItemCore(item);
                }
            }

            /// <summary>
            /// The time shown is the local time when the line is pushed, not when its message was
            /// produced.
            /// </summary>
            public int PushItem(MessageType type, StringBase message)
            {
                lock (_syncLock)
                {
                    IRenderedItem item;
                    ulong id = _idCounter++;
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
            public int PushItem(MessageType type, string message) => PushItem(type, StringBase.Create(message));

            /// <summary>
            /// Called while PushItem holds _syncLock. Until a width is known, the line is stored
            /// unmeasured at offset 0, and the first ResizeAllItem measures it and sets its real
            /// offset. Otherwise the new line starts 3 pixels below the bottom of the current last
            /// line. The return value is the new total height.
            /// </summary>
            private int PushItemCore(IRenderedItem item)
            {
                string fontName = _fontName;
                LazyTinyRef<DWriteTextFormat> format = new LazyTinyRef<DWriteTextFormat>(() => CreateFormatForMessage(fontName));
                LazyTinyRef<DWriteTextFormat> timeFormat = new LazyTinyRef<DWriteTextFormat>(() => CreateFormatForTime(fontName));
                try
                {
                    IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                    int itemCount = sortedItemMappingKeys.Count;
                    int itemWidth = _itemWidth;
                    // A width of zero or below means the view has not been laid out yet.
                    if (itemWidth <= 0)
                    {
                        sortedItemMappingValues.Add(item);
                        sortedItemMappingKeys.Add(0);
                        return 0;
                    }
                    // The last line's bottom is its stored offset plus its measured height: a last
                    // line at 56 that is 25 high puts the new line at 56 + 25 + 3 = 84.
                    int height = itemCount <= 0 ? 0 : (MeasureItemListHeightCore(0, itemCount, itemWidth, false, format, timeFormat) + 3);
                    // The item is added only after the current last item was measured above, as a
                    // full values list evicts its oldest entry on Add.
                    sortedItemMappingValues.Add(item);
                    // The offsets list is limited exactly when the lines list is, because the
                    // constructor creates them in pairs.
                    if (sortedItemMappingKeys is LimitedBigList<int> limitedBigList)
                    {
                        // Read before Add: adding to a full limited list evicts the oldest entry,
                        // as the values list, which has the same limit, did just above.
                        bool isHitLimit = limitedBigList.IsHitLimit();
                        limitedBigList.Add(height);
                        if (isHitLimit)
                        {
                            // Once the oldest entry is gone, the new first entry's offset is
                            // subtracted from every offset so the list starts at 0 again. With a
                            // limit of 3, offsets 0, 23 and 56 plus 84 become 23, 56 and 84, then
                            // 0, 33 and 61. The 23 removed is the dropped line's height plus its
                            // gap, and it is kept for OnItemPushed.
                            int topHeight = limitedBigList[0];
                            _evictedHeight = topHeight;
                            SequenceHelper.Substract(limitedBigList.Unwrap(), topHeight);
                            height -= topHeight;
                        }
                    }
                    else
                    {
                        sortedItemMappingKeys.Add(height);
                    }
                    // A fresh line normally has no layouts yet, so the second branch builds them.
                    if (item.IsInitialized())
                    {
                        height += item.SetLayoutWidthAndMeasure(itemWidth);
                    }
                    else
                    {
                        height += item.InitializeAndMeasure(format.Value, timeFormat.Value, itemWidth);
                    }
                    // The new line's top plus its height, which is the bottom of the whole list.
                    return height;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    format.GetValueDirectly()?.Dispose();
                    timeFormat.GetValueDirectly()?.Dispose();
                }
            }

            /// <summary>
            /// Widths, the font name and the id counter are kept, so lines pushed after clearing
            /// keep rising ids.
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
            /// Reads only the last line of the range: its stored offset plus its freshly measured
            /// height, which is the bottom of the range. As a side effect that line is re-wrapped,
            /// or rebuilt when forced or uninitialised. count must be at least 1.
            /// </summary>
            private int MeasureItemListHeightCore(int startIndex, int count, int messageWidth, bool force, in LazyTinyRef<DWriteTextFormat> formatLazy, in LazyTinyRef<DWriteTextFormat> timeFormatLazy)
            {
                IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                int currentHeight, index = startIndex + count - 1;
                IRenderedItem lastItem = sortedItemMappingValues[index];
                currentHeight = sortedItemMappingKeys[index];
                if (force || !lastItem.IsInitialized())
                {
                    currentHeight += lastItem.InitializeAndMeasure(formatLazy.Value, timeFormatLazy.Value, messageWidth);
                }
                else
                {
                    currentHeight += lastItem.SetLayoutWidthAndMeasure(messageWidth);
                }
                return currentHeight;
            }

            /// <summary>
            /// Message text wraps at the layout width and is centred vertically inside the layout
            /// height.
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
            /// Same font and size as the message format; word wrapping is left at the format's
            /// default.
            /// </summary>
            private static DWriteTextFormat CreateFormatForTime(string fontName)
            {
                DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(fontName, FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
                format.TextAlignment = DWriteTextAlignment.Leading;
                format.ParagraphAlignment = DWriteParagraphAlignment.Center;
                return format;
            }

            /// <summary>
            /// Finds the index range of lines overlapping [viewportY, viewportY + viewportHeight]
            /// and then enumerates them lazily. The result is empty when no width is known yet or
            /// the store is empty. The index range is computed under the lock, but the lines are
            /// read later, one by one.
            /// </summary>
            public IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewport(int viewportY, int viewportHeight)
            {
                if (_itemWidth <= 0)
                {
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                }
                IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                int startIndex, endIndex, lastIndex;
                lock (_syncLock)
                {
                    lastIndex = sortedItemMappingKeys.Count;
                    if (lastIndex <= 0)
                    {
                        return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                    }
                    // The last line whose top is at or above viewportY is the first one
                    // overlapping the viewport.
                    int realStartIndex = sortedItemMappingKeys.BinarySearchForNextLessOrEquals(viewportY);
                    int temp = realStartIndex - 0;
                    // Branchless max with 0: temp & (temp >> 31) equals temp only when temp is
                    // negative, so any negative result becomes 0.
                    startIndex = realStartIndex - (temp & (temp >> 31));
                    // When the next line starts at most 3 pixels below viewportY, the top edge is
                    // in the gap, so the next line is the first visible one: with offsets 0 and 23
                    // and a viewport Y of 20, enumeration starts at the second line.
                    if (startIndex < lastIndex - 1 && sortedItemMappingKeys[startIndex + 1] - viewportY <= 3)
                    {
                        startIndex++;
                    }
                    int realEndIndex = sortedItemMappingKeys.BinarySearchForNextGreaterOrEquals(viewportY + viewportHeight);
                    temp = lastIndex - 1;
                    // Branchless min with the last index: with 5 lines, a search result of 6
                    // becomes 6 + (-2) = 4, while 2 stays 2.
                    endIndex = realEndIndex + (temp - realEndIndex & temp - realEndIndex >> 31);
                }
                // After the gap skip, the start can pass the end; nothing is drawn then.
                if (startIndex > endIndex)
                {
                    return Enumerable.Empty<KeyValuePair<int, IRenderedItem>>();
                }
                return EnumerateItemsInViewportCore(startIndex, endIndex);
            }

            /// <summary>
            /// The indices may be out of date by the time each element is read; reading stops at
            /// the current count.
            /// </summary>
            private IEnumerable<KeyValuePair<int, IRenderedItem>> EnumerateItemsInViewportCore(int startIndex, int endIndex)
            {
                IBigList<int> mappingKeys = _sortedItemMapping_Keys;
                IBigList<IRenderedItem> mappingValues = _sortedItemMapping_Values;
                object syncLock = _syncLock;
                // The lock is taken for each element, because the enumeration runs lazily while
                // rendering and items may be pushed or cleared in between; cleared items end it.
                for (int i = startIndex; i <= endIndex; i++)
                {
                    int key;
                    IRenderedItem value;
                    lock (syncLock)
                    {
                        if (i >= mappingKeys.Count)
                        {
                            yield break;
                        }
                        key = mappingKeys[i];
                        value = mappingValues[i];
                    }
                    yield return new KeyValuePair<int, IRenderedItem>(key, value);
                }
                yield break;
            }

            /// <summary>
            /// Returns null when the store is empty.
            /// </summary>
            public IRenderedItem GetFirstItem()
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                    if (sortedItemMappingValues.Count <= 0)
                    {
                        return null;
                    }
                    return sortedItemMappingValues[0];
                }
            }

            /// <summary>
            /// Found by binary search on id order; returns null when the line is no longer stored
            /// (cleared or dropped) or is the first line.
            /// </summary>
            public IRenderedItem GetPreviousItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                    int index = sortedItemMappingValues.BinarySearch(item);
                    if (index < 0)
                    {
                        return null;
                    }
                    return index > 0 ? sortedItemMappingValues[index - 1] : null;
                }
            }

            /// <summary>
            /// Returns null when the line is no longer stored or is the last line.
            /// </summary>
            public IRenderedItem GetNextItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                    int index = sortedItemMappingValues.BinarySearch(item);
                    if (index < 0)
                    {
                        return null;
                    }
                    return index < sortedItemMappingValues.Count - 1 ? sortedItemMappingValues[index + 1] : null;
                }
            }

            /// <summary>
            /// Returns the line whose top is the last one at or above viewportY. With excludeGap, a
            /// Y within 3 pixels above the next line's top counts as the gap and returns null: with
            /// offsets 0 and 23, Y 21 gives null and Y 19 gives the first line.
            /// </summary>
            public IRenderedItem GetItemFromViewportY(int viewportY, bool excludeGap)
            {
                lock (_syncLock)
                {
                    if (_itemWidth <= 0)
                    {
                        return null;
                    }
                    IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                    IBigList<IRenderedItem> sortedItemMappingValues = _sortedItemMapping_Values;
                    int count = sortedItemMappingKeys.Count;
                    if (count <= 0)
                    {
                        return null;
                    }
                    int index = sortedItemMappingKeys.BinarySearchForNextLessOrEquals(viewportY);
                    if (excludeGap && index < count - 1 && sortedItemMappingKeys[index + 1] - viewportY <= 3)
                    {
                        return null;
                    }
                    return sortedItemMappingValues[index];
                }
            }

            /// <summary>
            /// Returns -1 when the line is no longer in the store, for example after it was dropped
            /// at the limit.
            /// </summary>
            public int GetViewportYFromItem(IRenderedItem item)
            {
                lock (_syncLock)
                {
                    IBigList<int> sortedItemMappingKeys = _sortedItemMapping_Keys;
                    int index = _sortedItemMapping_Values.BinarySearch(item);
                    if (index < 0)
                    {
                        return -1;
                    }
                    return sortedItemMappingKeys[index];
                }
            }
        }

        private sealed partial class RenderedItem : IDisposable
        {
            public ulong Id => _id;
            public StringBase Time => _time;
            public StringBase Message => _message;
            public MessageType Type => _type;

            /// <summary>
            /// Only the strings are stored here; the layouts are built later by
            /// InitializeAndMeasure.
            /// </summary>
            public RenderedItem(ulong id, MessageType type, StringBase time, StringBase message)
            {
                _type = type;
                _time = time;
                _message = message;
                _id = id;
            }

            /// <summary>
            /// Both layouts must exist and be undisposed. This also reads false while Render has
            /// taken the layouts out of their fields.
            /// </summary>
            public bool IsInitialized()
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout);
                DWriteTextLayout timeLayout = InterlockedHelper.Read(in _timeLayout);
                return layout is not null && !layout.IsDisposed && timeLayout is not null && !timeLayout.IsDisposed;
            }

            /// <summary>
            /// The time layout is measured unconstrained, and its width is raised to the widest
            /// time seen in _maxTimeFieldWidth and rounded up, so that every message starts in the
            /// same column. The message then gets the remaining width less a 6-pixel gap: at 400
            /// pixels with a time 52.3 wide, the time column is 53 and the message wraps at 341.
            /// </summary>
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                DWriteFactory dWriteFactory = SharedResources.DWriteFactory;
                DWriteTextLayout newLayout = dWriteFactory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                DWriteTextLayout newTimeLayout = dWriteFactory.CreateTextLayout(_time, timeFormat);
                DWriteTextMetrics timeMetrics = newTimeLayout.GetMetrics();
                float timeWidth = timeMetrics.Width;
                timeWidth = (float)Math.Ceiling(Math.Max(timeWidth, InterlockedHelper.Max(ref _maxTimeFieldWidth, timeWidth)));
                newTimeLayout.MaxWidth = timeWidth;
                newTimeLayout.MaxHeight = (float)Math.Ceiling(timeMetrics.Height);
                newLayout.MaxWidth = currentWidth - 6 - timeWidth;
                // Measured after the final width is set, so the height reflects the final
                // wrapping; rounded up to whole pixels.
                newLayout.MaxHeight = (float)Math.Ceiling(newLayout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(newLayout);
                // The new layouts replace the old ones only after they are fully measured, so a
                // reader never sees a half-configured layout.
                DisposeHelper.SwapDisposeInterlocked(ref _layout, newLayout);
                DisposeHelper.SwapDisposeInterlocked(ref _timeLayout, newTimeLayout);
                return result;
            }

            /// <summary>
            /// Returns 0 without a message layout. The time column keeps its width, so only the
            /// message is re-wrapped; the time clone is only read for its width and is then
            /// disposed.
            /// </summary>
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                // Measures a clone and then swaps it in, so the shared layout is not changed while
                // another thread may be drawing it.
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
                DWriteTextLayout timeLayout = InterlockedHelper.Read(in _timeLayout)?.CloneOrNull();
                if (layout is null)
                {
                    return 0;
                }
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return 0;
                }
                layout.MaxWidth = currentWidth - 6 - timeLayout.MaxWidth;
                layout.MaxHeight = (float)Math.Ceiling(layout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(layout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, layout);
                timeLayout.Dispose();
                return result;
            }

            /// <summary>
            /// Reports the stored MaxHeight, which was set to the rounded-up text height, as whole
            /// pixels. Returns 0 while the line is uninitialised or while Render holds its layout.
            /// </summary>
            public int MeasureLayoutHeight()
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
                if (layout is null)
                {
                    return 0;
                }
                int result = MeasureLayoutHeightCore(layout);
                layout.Dispose();
                return result;
            }

            /// <summary>
            /// Rounds up to an int: 17.2 gives 18, and 17.0 stays 17.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int MeasureLayoutHeightCore(DWriteTextLayout layout)
            {
                float height = layout.MaxHeight;
                return (int)height + (height > (int)height ? 1 : 0);
            }

            /// <summary>
            /// Takes both layouts out of their fields for the duration of the draw, so the
            /// selection colouring applied below is not seen by clones made on other threads. The
            /// time column is drawn at the given point and the message 6 pixels past the time
            /// column's width.
            /// </summary>
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null), timeLayout = Interlocked.Exchange(ref _timeLayout, null);
                if (layout is null)
                {
                    return;
                }
                // Without a time layout the message layout is disposed too, so the line reads as
                // uninitialised and the next measuring pass rebuilds both.
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF startPoint = _selectionStartPoint, endPoint = _selectionEndPoint;
                DWriteTextRange selectionRange, timeSelectionRange;
                float moveXPoint = timeLayout.MaxWidth + 6;
                PointF defaultLocation = new PointF(location.X + moveXPoint, location.Y);
                // Equal points mean no selection. The first call works out the time layout's range
                // and the second the message's, with the points shifted left by the time column so
                // they match the message layout's coordinates.
                if (startPoint != endPoint)
                {
                    MarkSelection(context, location, timeLayout, startPoint, endPoint, selectionBackBrush, selectionForeBrush, out selectionRange);
                    MarkSelection(context, defaultLocation, layout, new PointF(startPoint.X - moveXPoint, startPoint.Y), new PointF(endPoint.X - moveXPoint, endPoint.Y), selectionBackBrush, selectionForeBrush, out timeSelectionRange);
                }
                else
                {
                    selectionRange = default;
                    timeSelectionRange = default;
                }
                // The selection backgrounds were filled before this point, so the text draws on
                // top of them.
                context.DrawTextLayout(location, timeLayout, foreBrush, D2D1DrawTextOptions.None);
                context.DrawTextLayout(defaultLocation, layout, foreBrush, D2D1DrawTextOptions.None);
                // The selection fore colour is removed after drawing so the layout goes back into
                // its field plain, ready for a selection that may change on the next move.
                if (selectionRange.Length != 0u)
                {
                    timeLayout.SetDrawingEffect(null, selectionRange);
                }
                if (timeSelectionRange.Length != 0u)
                {
                    layout.SetDrawingEffect(null, timeSelectionRange);
                }
                // Ownership of both layouts goes back through NullSwapOrDispose after drawing.
                DisposeHelper.NullSwapOrDispose(ref _timeLayout, timeLayout);
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }

            /// <summary>
            /// The points are relative to the line's top, with X in surface coordinates; equal
            /// points mean nothing is selected.
            /// </summary>
            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }

            /// <summary>
            /// Clamps the two points into the layout's box, hit-tests each one to get a text
            /// position, and orders the two into a range. When a context and brush are given, it
            /// fills the range's hit-test rectangles; with a fore brush, it colours the range's
            /// text. AppendSelectionText passes nulls so that only the range is computed.
            /// </summary>
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight)))
                {
                    selectionRange = default;
                    return;
                }
                uint selectionStart, selectionEnd, actualStart, actualEnd;
                bool isTrailingHit;
                bool isInside;
                selectionStart = layout.HitTestPoint(startPoint.X, startPoint.Y, out isTrailingHit, out isInside).TextPosition;
                // A trailing hit outside the text moves one position further, so dragging past the
                // end of a line includes its last character.
                if (isTrailingHit && !isInside)
                {
                    selectionStart++;
                }
                selectionEnd = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    selectionEnd++;
                }
                // Branchless min and max on uint: for a start of 12 and an end of 5, 5 - 12 read
                // as int is -7, so the mask is all ones and actualStart = 12 - 7 = 5, while
                // actualEnd = 12, giving the range (5, 7).
                actualStart = selectionStart + (selectionEnd - selectionStart & (uint)((int)(selectionEnd - selectionStart) >> 31));
                actualEnd = selectionStart - (selectionStart - selectionEnd & (uint)((int)(selectionStart - selectionEnd) >> 31));
                selectionRange = new DWriteTextRange(actualStart, actualEnd - actualStart);
                if (selectionRange.Length == 0u)
                {
                    return;
                }
                if (context is not null && selectionBackBrush is not null)
                {
                    foreach (var item in layout.HitTestTextRange(selectionRange.StartPosition, selectionRange.Length, 0f, 0f))
                    {
                        context.FillRectangle(RectF.FromXYWH(location.X + item.Left, location.Y + item.Top, item.Width, item.Height), selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                {
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
                }
            }

            /// <summary>
            /// Hit-tests clones so the shared layouts are never touched here; returns null while
            /// the line has no layouts.
            /// </summary>
            public Cursor OnMouseMove(float x, float y)
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull(),
                    timeLayout = InterlockedHelper.Read(in _timeLayout)?.CloneOrNull();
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
            /// Computes the same ranges as drawing does, with no context and no brushes, then
            /// appends the selected part of the time string and then of the message, separated by a
            /// space. A fully selected line gives something like "12:00:01 Started".
            /// </summary>
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull(),
                    timeLayout = InterlockedHelper.Read(in _timeLayout)?.CloneOrNull();
                if (layout is null)
                {
                    return;
                }
                if (timeLayout is null)
                {
                    layout.Dispose();
                    return;
                }
                PointF startPoint = _selectionStartPoint, endPoint = _selectionEndPoint;
                DWriteTextRange timeSelectionRange, selectionRange;
                float moveXPoint = timeLayout.MaxWidth + 6;
                MarkSelection(null, default, timeLayout, startPoint, endPoint, null, null, out timeSelectionRange);
                if (timeSelectionRange.Length > 0)
                {
                    // Range positions index into _time directly, because the time layout was built
                    // from that same string.
                    builder.Append(_time, (int)timeSelectionRange.StartPosition, (int)timeSelectionRange.Length);
                }
                MarkSelection(null, default, layout, new PointF(startPoint.X - moveXPoint, startPoint.Y), new PointF(endPoint.X - moveXPoint, endPoint.Y), null, null, out selectionRange);
                if (selectionRange.Length > 0)
                {
                    // The space goes in only when the builder already holds text.
                    if (builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(_message, (int)selectionRange.StartPosition, (int)selectionRange.Length);
                }
                layout?.Dispose();
                timeLayout?.Dispose();
                return;
            }

            /// <summary>
            /// The time column is tested first; the message is tested with X shifted left by the
            /// time column's width plus the 6-pixel gap.
            /// </summary>
            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout, DWriteTextLayout timeLayout)
            {
                bool isTrailingHit, isInside;
                timeLayout.HitTestPoint(x, y, out isTrailingHit, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                layout.HitTestPoint(x - timeLayout.MaxWidth - 6, y, out isTrailingHit, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                return null;
            }

            /// <summary>
            /// Ordering is by id alone. Because ids rise in push order, the store's line list stays
            /// sorted for BinarySearch.
            /// </summary>
            public int CompareTo(IRenderedItem other)
            {
                if (!(other is RenderedItem normalRenderedItem))
                {
                    return _id.CompareTo(other.Id);
                }
                return CompareTo(normalRenderedItem);
            }

            public int CompareTo(RenderedItem other) => _id.CompareTo(other._id);

            #region 释放操作
            /// <summary>
            /// The finalizer only drops its references and does not touch the layouts, which are
            /// finalizable objects themselves.
            /// </summary>
            ~RenderedItem() => DisposeCore(false);

            public void Dispose()
            {
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// _disposed makes repeat calls do nothing. Only an explicit Dispose releases the
            /// layouts.
            /// </summary>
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
            #endregion
        }

        private sealed partial class SimpleRenderedItem : IDisposable
        {
            public ulong Id => _id;
            public StringBase Message => _message;
            public MessageType Type => _type;

            /// <summary>
            /// The layout is built later by InitializeAndMeasure; this line has no time column.
            /// </summary>
            public SimpleRenderedItem(ulong id, MessageType type, StringBase message)
            {
                _type = type;
                _message = message;
                _id = id;
            }

            public bool IsInitialized()
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout);
                return layout is not null && !layout.IsDisposed;
            }

            /// <summary>
            /// timeFormat is ignored here; the message uses the full width, and its height is
            /// rounded up like RenderedItem's.
            /// </summary>
            public int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth)
            {
                DWriteTextLayout newLayout = SharedResources.DWriteFactory.CreateTextLayout(_message, format, currentWidth, float.PositiveInfinity);
                newLayout.MaxWidth = currentWidth;
                newLayout.MaxHeight = (float)Math.Ceiling(newLayout.GetMetrics().Height);
                int result = MeasureLayoutHeightCore(newLayout);
                DisposeHelper.SwapDisposeInterlocked(ref _layout, newLayout);
                return result;
            }

            /// <summary>
            /// Like RenderedItem, this re-wraps a clone and swaps it in; returns 0 while there is
            /// no layout.
            /// </summary>
            public int SetLayoutWidthAndMeasure(int currentWidth)
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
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

            /// <summary>
            /// Returns 0 while the line is uninitialised or while Render holds its layout.
            /// </summary>
            public int MeasureLayoutHeight()
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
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

            /// <summary>
            /// Takes the layout out of its field for the draw and hands it back afterwards, the
            /// same way RenderedItem does.
            /// </summary>
            public void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush)
            {
                DWriteTextLayout layout = Interlocked.Exchange(ref _layout, null);
                if (layout is null)
                {
                    return;
                }
                PointF startPoint = _selectionStartPoint, endPoint = _selectionEndPoint;
                DWriteTextRange selectionRange;
                if (startPoint != endPoint)
                {
                    MarkSelection(context, location, layout, startPoint, endPoint, selectionBackBrush, selectionForeBrush, out selectionRange);
                }
                else
                {
                    selectionRange = default;
                }
                // Unlike RenderedItem, this draws with NoSnap, colour fonts enabled and colour
                // bitmap snapping disabled.
                context.DrawTextLayout(location, layout, foreBrush, D2D1DrawTextOptions.NoSnap | D2D1DrawTextOptions.EnableColorFont | D2D1DrawTextOptions.DisableColorBitmapSnapping);
                if (selectionRange.Length != 0)
                {
                    layout.SetDrawingEffect(null, selectionRange);
                }
                DisposeHelper.NullSwapOrDispose(ref _layout, layout);
            }

            public void MarkSelection(PointF startPoint, PointF endPoint)
            {
                _selectionStartPoint = startPoint;
                _selectionEndPoint = endPoint;
            }

            /// <summary>
            /// The same range computation as RenderedItem's, applied to the single message layout.
            /// </summary>
            private static void MarkSelection(D2D1DeviceContext context, PointF location, DWriteTextLayout layout, PointF startPoint, PointF endPoint, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush, out DWriteTextRange selectionRange)
            {
                if (!TryAdjustSelectionPointsIntoRegion(ref startPoint, ref endPoint, new SizeF(layout.MaxWidth, layout.MaxHeight)))
                {
                    selectionRange = default;
                    return;
                }
                uint selectionStart, selectionEnd, actualStart, actualEnd;
                bool isTrailingHit;
                bool isInside;
                selectionStart = layout.HitTestPoint(startPoint.X, startPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    selectionStart++;
                }
                selectionEnd = layout.HitTestPoint(endPoint.X, endPoint.Y, out isTrailingHit, out isInside).TextPosition;
                if (isTrailingHit && !isInside)
                {
                    selectionEnd++;
                }
                actualStart = selectionStart + (selectionEnd - selectionStart & (uint)((int)(selectionEnd - selectionStart) >> 31));
                actualEnd = selectionStart - (selectionStart - selectionEnd & (uint)((int)(selectionStart - selectionEnd) >> 31));
                selectionRange = new DWriteTextRange(actualStart, actualEnd - actualStart);
                if (selectionRange.Length == 0u)
                {
                    return;
                }
                if (context is not null && selectionBackBrush is not null)
                {
                    foreach (var item in layout.HitTestTextRange(selectionRange.StartPosition, selectionRange.Length, 0f, 0f))
                    {
                        context.FillRectangle(RectF.FromXYWH(location.X + item.Left, location.Y + item.Top, item.Width, item.Height), selectionBackBrush);
                    }
                }
                if (selectionForeBrush is not null)
                {
                    layout.SetDrawingEffect(selectionForeBrush, selectionRange);
                }
            }

            /// <summary>
            /// Returns an I-beam only when the point lies inside the message text.
            /// </summary>
            public Cursor OnMouseMove(float x, float y)
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
                if (layout is null)
                {
                    return null;
                }
                Cursor result = OnMouseMoveCore(x, y, layout);
                layout?.Dispose();
                return result;
            }

            /// <summary>
            /// Appends only the selected message text, with a space first when the builder already
            /// holds text.
            /// </summary>
            public void AppendSelectionText(ref StringBuilderTiny builder)
            {
                DWriteTextLayout layout = InterlockedHelper.Read(in _layout)?.CloneOrNull();
                if (layout is null)
                {
                    return;
                }
                PointF startPoint = _selectionStartPoint, endPoint = _selectionEndPoint;
                DWriteTextRange selectionRange;
                MarkSelection(null, default, layout, startPoint, endPoint, null, null, out selectionRange);
                if (selectionRange.Length > 0)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    builder.Append(_message, (int)selectionRange.StartPosition, (int)selectionRange.Length);
                }
                layout.Dispose();
                return;
            }

            /// <summary>
            /// Coordinates are used as given, since this line has no time column to skip.
            /// </summary>
            private static Cursor OnMouseMoveCore(float x, float y, DWriteTextLayout layout)
            {
                bool isTrailingHit, isInside;
                layout.HitTestPoint(x, y, out isTrailingHit, out isInside);
                if (isInside)
                {
                    return Cursors.IBeam;
                }
                return null;
            }

            public int CompareTo(IRenderedItem other)
            {
                if (!(other is RenderedItem normalRenderedItem))
                {
                    return _id.CompareTo(other.Id);
                }
                return CompareTo(normalRenderedItem);
            }

            /// <summary>
            /// Orders by id, matching RenderedItem, so mixed line kinds sort by push order.
            /// </summary>
            public int CompareTo(SimpleRenderedItem other) => _id.CompareTo(other._id);

            #region 释放操作
            /// <summary>
            /// Drops references only; Dispose is what releases the layout.
            /// </summary>
            ~SimpleRenderedItem() => DisposeCore(false);

            public void Dispose()
            {
                DisposeCore(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Repeat calls do nothing once _disposed is set.
            /// </summary>
            private void DisposeCore(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }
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
            #endregion
        }
    }

    partial class LogView
    {
        /// <summary>What the view keeps in place when old messages drop off the top.</summary>
        public enum ScrollBehaviors
        {
            /// <summary>
            /// The default value, so a new view uses KeepItem until ScrollBehavior is set.
            /// </summary>
            KeepItem = 0,
            KeepScrollBar = 1,
        }

        /// <summary>The kind of a message; its value picks the fore brush after "fore" in the brush list.</summary>
        public enum MessageType
        {
            Info = 0,
            Warning = 1,
            /// <summary>
            /// Error selects brush slot 4 + 2 = 6, "fore.error".
            /// </summary>
            Error = 2,
        }

        /// <summary>A message line the view measures, draws and selects, ordered by its id.</summary>
        private interface IRenderedItem : IComparable<IRenderedItem>, IDisposable
        {
            ulong Id { get; }
            StringBase Message { get; }
            MessageType Type { get; }

            bool IsInitialized();
            /// <summary>
            /// Builds new layouts from the given formats and returns the line height in whole
            /// pixels.
            /// </summary>
            int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth);
            /// <summary>
            /// Re-wraps the existing layout to a new width and returns the new height; returns 0
            /// without a layout.
            /// </summary>
            int SetLayoutWidthAndMeasure(int currentWidth);
            int MeasureLayoutHeight();
            /// <summary>
            /// Drawing temporarily takes the layouts out of the line, so anything measured at the
            /// same moment sees none.
            /// </summary>
            void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush);
            /// <summary>
            /// Equal points clear the selection.
            /// </summary>
            void MarkSelection(PointF startPoint, PointF endPoint);
            /// <summary>
            /// Coordinates are relative to the line; null means the default cursor.
            /// </summary>
            Cursor? OnMouseMove(float x, float y);
            /// <summary>
            /// Appends nothing when the selection misses this line.
            /// </summary>
            void AppendSelectionText(ref StringBuilderTiny builder);
        }

        /// <summary>
        /// Filled once by the static constructor and shared by every view.
        /// </summary>
        private static readonly string[] _brushNames;

        /// <summary>
        /// Defaults to KeepItem, because that member is 0.
        /// </summary>
        public ScrollBehaviors ScrollBehavior { get; set; }

        /// <summary>
        /// Takes the new content height. When the oldest line was dropped to make room and the
        /// view is scrolled up from the end, KeepItem moves the view up by that line's height so
        /// the same lines stay in view; KeepScrollBar leaves the view where it is.
        /// </summary>
        private void OnItemPushed(int height)
        {
            // Taken before anything else, so only a line dropped by this push counts, and the
            // value is reset for the next one.
            int evictedHeight = _store.TakeEvictedHeight();
            int viewportY = ViewportPoint.Y;
            // Judged against the old surface height: with an old height of 500 and a 100-pixel
            // view, a Y of 400 or more counts as following the end.
            bool atEnd = viewportY >= SurfaceSize.Height - ContentBounds.Height;
            SurfaceSize = new Size(0, height);
            // A view following the end is left alone. Otherwise, with 23 pixels dropped and the
            // view at 200, KeepItem moves it to 177 so the same lines stay put.
            if (evictedHeight > 0 && viewportY > 0 && !atEnd && ScrollBehavior == ScrollBehaviors.KeepItem)
                ScrollingTo(Math.Max(0, viewportY - evictedHeight));
            Update();
        }

        /// <summary>
        /// Indexed in _brushNames order; entries are null before the first theme is applied.
        /// </summary>
        private readonly D2D1Brush[] _brushes;
        private readonly CoreWindow _window;
        private readonly ItemStore _store;
        /// <summary>
        /// Lines that currently hold selection marks, top to bottom; replaced on each drag step and
        /// emptied by a left press.
        /// </summary>
        private UnwrappableList<IRenderedItem> _selectedItems;
        /// <summary>
        /// The line under the mouse, or null over the gap, below the last line or outside the
        /// content area.
        /// </summary>
        private IRenderedItem? _hoveredItem;
        private Cursor? _cursor;
        /// <summary>
        /// True from a left press inside the content area until the left button is released.
        /// </summary>
        private bool _isPressing;
        /// <summary>
        /// The drag's start point in surface coordinates, so it stays fixed while the view scrolls.
        /// </summary>
        private PointF _pressingPoint;
        /// <summary>
        /// The last mouse position in element coordinates.
        /// </summary>
        private PointF _recordedPoint;

        partial class ItemStore
        {
            /// <summary>
            /// Used for both the message and time formats, in DirectWrite's device-independent
            /// pixels.
            /// </summary>
            private const float FontSize = 14.0f;

            /// <summary>
            /// Guards both lists, the width, the font name and the id counter.
            /// </summary>
            private readonly object _syncLock;
            private readonly bool _allowTimeField;
            /// <summary>
            /// Each line's top offset in surface pixels, ascending and starting at 0, kept at the
            /// same index as its line in _sortedItemMapping_Values.
            /// </summary>
            private readonly IBigList<int> _sortedItemMapping_Keys;
            /// <summary>
            /// Lines in push order, which is ascending id order.
            /// </summary>
            private readonly IBigList<IRenderedItem> _sortedItemMapping_Values;
            private string _fontName;
            /// <summary>
            /// The width lines are wrapped to; 0 until the first resize, and lines pushed before
            /// then stay unmeasured.
            /// </summary>
            private int _itemWidth;
            private ulong _idCounter;
            /// <summary>
            /// Written when a push drops the oldest line.
            /// </summary>
            private int _evictedHeight;

            /// <summary>The height of the line the last push dropped, once; 0 when none was dropped.</summary>
            public int TakeEvictedHeight()
            {
                int height = _evictedHeight;
                _evictedHeight = 0;
                return height;
            }
        }

        partial class RenderedItem : IRenderedItem
        {
            /// <summary>The widest time field measured so far; every item lines its message up after it.</summary>
            private static float _maxTimeFieldWidth;

            private readonly ulong _id;
            private readonly MessageType _type;
            private readonly StringBase _time;
            private readonly StringBase _message;
            /// <summary>
            /// Null before the first InitializeAndMeasure and while Render holds the layout.
            /// </summary>
            private DWriteTextLayout? _layout;
            /// <summary>
            /// Holds the time column's width in MaxWidth; message layouts are placed after that
            /// width plus 6 pixels.
            /// </summary>
            private DWriteTextLayout? _timeLayout;
            /// <summary>
            /// Selection points relative to the line's top; equal values mean nothing is selected.
            /// </summary>
            private PointF _selectionStartPoint;
            private PointF _selectionEndPoint;
            private bool _disposed;
        }

        partial class SimpleRenderedItem : IRenderedItem
        {
            private readonly ulong _id;
            private readonly MessageType _type;
            private readonly StringBase _message;
            /// <summary>
            /// Null before initialisation and while Render holds the layout.
            /// </summary>
            private DWriteTextLayout? _layout;
            private PointF _selectionStartPoint;
            private PointF _selectionEndPoint;
            private bool _disposed;
        }
    }
}
