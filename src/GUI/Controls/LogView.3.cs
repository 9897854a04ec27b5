/*
 * Displays a scrolling list of log lines drawn with Direct2D and DirectWrite, one fixed-height row
 * per line. RenderedItem.Create splits each incoming message at newlines and wraps it to the
 * current text width, and each resulting row becomes a RenderedItem. AddMessageInternal appends
 * these rows under a lock to a RenderedItemCollection, then grows the scrollable height or adjusts
 * the scroll position. RenderContent asks the collection only for the rows in the viewport and
 * draws each row's optional timestamp layout and its text layout, using a brush chosen by the
 * row's ItemType. Between frames, the drawn rows keep one reference in renderedItems, which the
 * next frame or Clear releases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;

using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;

using LorriVo.PrivateComLib.Message.MessageProcessEngine;
using LorriVo.PrivateComLib.Native;
using LorriVo.PrivateComLib.Strings;
using LorriVo.PrivateComLib.Utils;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class LogView : ScrollableElementBase
    {
        /// <summary>
        /// Row height in pixels: the measured height of "Ty" in the caption format plus 2. It is
        /// used for every row, every scroll step and every index calculation.
        /// </summary>
        private readonly int ItemHeight;
        /// <summary>
        /// Width reserved for the timestamp column. It stays 0 when the view is built with
        /// justMessage, and 0 is what turns timestamps off in AddMessage and RenderContent.
        /// </summary>
        private readonly float dateWidth;

        private readonly DWriteTextFormat format;
        /// <summary>
        /// Holds every row. The constructor picks the kind of collection once, from its limit
        /// argument.
        /// </summary>
        private readonly RenderedItemCollection collection;
        /// <summary>
        /// Rows drawn in the last frame. Each holds one extra reference taken in RenderContent,
        /// released at the start of the next frame or in Clear.
        /// </summary>
        private readonly ConcurrentBag<RenderedItem> renderedItems = new ConcurrentBag<RenderedItem>();
        private float _maxHeight;
        /// <summary>
        /// Wrap and layout width handed to new rows. It is recomputed when the bounds change, but
        /// rows already created keep the width they were built with.
        /// </summary>
        private float itemWidth;

        public D2D1Brush TextBrush { get; set; }
        public D2D1Brush ErrorTextBrush { get; set; }
        public D2D1Brush WarningTextBrush { get; set; }
        public ScrollBehaviors ScrollBehavior { get; set; }
        /// <summary>
        /// Total content height. The setter rounds up to whole pixels and publishes the result as
        /// the vertical SurfaceSize, so 340.2 becomes 341.
        /// </summary>
        private float maxHeight
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _maxHeight;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                value = (float)Math.Ceiling(value);
                _maxHeight = value;
                SurfaceSize = new Point(0, (int)value);
            }
        }

        public LogView(IRenderer renderer, bool justMessage) : this(renderer, justMessage, 0) { }
        /// <summary>
        /// A limit above 0 selects a ring buffer of that many rows; 0 or less selects the unbounded
        /// collection. The timestamp column is measured only when justMessage is false.
        /// </summary>
        public LogView(IRenderer renderer, bool justMessage, int limit) : base(renderer)
        {
            DWriteTextFormat format = StaticResources.writeFactory.CreateTextFormat(
                StaticResources.CaptionFontFamilyName, 13f, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            format.ParagraphAlignment = DWriteParagraphAlignment.Center;
            format.TextAlignment = DWriteTextAlignment.Leading;
            format.WordWrapping = DWriteWordWrapping.NoWrap;
            this.ItemHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty", format) + 2;
            this.format = format;
            if (!justMessage)
                this.dateWidth = GraphicsUtils.MeasureTextWidthAsInt("00:00:00", format);
            this.ScrollBarType = ScrollBarType.AutoVertial;
            this.ScrollBehavior = ScrollBehaviors.KeepItem;
            this.StickBottom = true;
            if (limit > 0)
            {
                collection = RenderedItemCollection.AsFixedSizeCollection(limit);
            }
            else
            {
                collection = RenderedItemCollection.AsFlexableCollection();
            }
        }

        public int GetItemHeight()
        {
            return ItemHeight;
        }

        protected override void OnContentBoundsChanged()
        {
            // Leaves 9 pixels beside the date column; RenderContent starts text at dateWidth + 10
            // with timestamps and at 4 without. Example: width 400 with dateWidth 52 gives 339.
            this.itemWidth = (ContentBounds.Width - dateWidth - 9);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            while (renderedItems.TryTake(out RenderedItem item))
            {
                item.RemoveRef();
                item.Dispose();
            }
            collection?.Clear();
            maxHeight = 0;
            ScrollingTo(0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(ProcessedMessage message, ItemType itemType)
        {
            ProcessedMessage.MessageTime time = message.Time;
            if (dateWidth > 0 && !time.IsEmpty)
            {
                AddMessageInternal(RenderedItem.Create(message.Message, time,
                    format, dateWidth, itemWidth, ItemHeight, itemType));
            }
            else
            {
                AddMessageInternal(RenderedItem.Create(message.Message,
                    format, itemWidth, ItemHeight, itemType));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMessage(WrappedString message, ItemType itemType)
        {
            AddMessageInternal(RenderedItem.Create(message, format, itemWidth, ItemHeight, itemType));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AddMessageInternal(RenderedItem[] items)
        {
            // An empty array comes from a message that produced no lines; nothing changes.
            if (items == null || items.Length == 0)
                return;
            lock (this)
            {
                RenderedItemCollection collection = this.collection;
                bool isHitLimit = collection.IsHitLimit();
                bool isScrolledToEnd = IsScrolledToEnd();
                int addedItems = items.Length;
                if (addedItems == 1)
                {
                    collection.Add(items[0]);
                }
                else
                {
                    int previousCount = collection.Count();
                    for (int i = 0; i < addedItems; i++)
                    {
                        collection.Add(items[i]);
                    }
                    addedItems = collection.Count() - previousCount;
                }
                Point viewportPoint;
                // A full ring buffer replaced its oldest rows, so the content shifted up while the
                // total height stayed the same.
                if (isHitLimit)
                {
                    viewportPoint = ViewportPoint;
                    if (viewportPoint.Y > 0 && !isScrolledToEnd)
                    {
                        // KeepItem moves the viewport up one row, clamped at 0, so the row under
                        // the view stays in place. Y 50 with row height 17 becomes 33, and Y 10
                        // becomes 0. It moves by one row even when several rows were added.
                        if (this.ScrollBehavior == ScrollBehaviors.KeepItem)
                        {
                            int y = viewportPoint.Y;
                            ScrollingTo((y > ItemHeight ? y : ItemHeight) - ItemHeight);
                        }
                        else
                        {
                            // KeepScrollBar leaves the scroll offset unchanged and only redraws.
                            Update();
                        }
                    }
                    else
                    {
                        Update();
                    }
                }
                else
                {
                    // Growing the height updates SurfaceSize through the maxHeight setter. An
                    // explicit redraw is requested only while all content still fits in the
                    // visible area.
                    float newMaxHeight = this.maxHeight += ItemHeight * addedItems;
                    if (newMaxHeight <= ContentBounds.Height)
                    {
                        Update();
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the whole content area on every call: it marks all of ContentBounds dirty,
        /// clears the background, then draws only the rows that intersect the viewport.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush brush = this.BackBrush;
            Rect bounds = ContentBounds;
            collector.MarkAsDirty(in bounds);
            GraphicsUtils.ClearAndFill(context, brush, in StaticResources.clearDCColor, false);
            int count = this.collection.Count();
            if (count > 0)
            {
                int y = ViewportPoint.Y;
                float dateWidth = this.dateWidth;
                float dateX, stringX;
                // With timestamps, the date starts 4 pixels in and the text starts 10 pixels past
                // the date column. Without them, dateX goes unused and the text starts 4 pixels
                // in.
                if (dateWidth > 0)
                {
                    float locationX = this.Location.X;
                    dateX = locationX + 4;
                    stringX = locationX + dateWidth + 10;
                }
                else
                {
                    dateX = 0;
                    stringX = this.Location.X + 4;
                }
                int itemHeight = this.ItemHeight;
                // Finds the first visible row and its top edge. For example, y 30 with row height
                // 17 gives row 1, drawn at Location.Y - 13 and partly above the viewport.
                int startIndex = y / itemHeight;
                startIndex = (startIndex > 0 ? startIndex : 0);
                float cacheY = this.Location.Y + startIndex * itemHeight - y;
                // Number of rows from the top of the content down to the bottom edge of the view.
                double unknownCount = (y + bounds.Height) * 1d / itemHeight;
                // Rounds that count up and adds one so a partial last row is drawn. Below 32768,
                // subtracting the truncated (32768 - x) from 32768 gives the ceiling of x; above
                // it, adding almost 1 before truncating does the same. Example: (30 + 100) / 17 =
                // 7.65, rounded up to 8, plus 1 gives 9, then capped at count.
                int endIndex = (unknownCount > 32768 ? (int)(unknownCount + 0.999999999999999) : 32768 - (int)(32768 - unknownCount)) + 1;
                endIndex = endIndex < count ? endIndex : count;
                // endIndex is exclusive. A null result, meaning an empty range, skips all row
                // drawing.
                RenderedItem[] items = this.collection.GetRenderingItems(startIndex, endIndex);
                if (items == null)
                    return true;
                {
                    // Text switches to grayscale antialiasing when ClearType is enabled but the
                    // back brush is not a solid color brush with alpha of at least 1. After
                    // drawing, the mode is set back to ClearType.
                    bool enableLCDAntialias = StaticResources.enableClearType && !(brush is D2D1SolidColorBrush solidColorBrush && solidColorBrush.Color.A >= 1);
                    if (enableLCDAntialias)
                    {
                        context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                    }
                    D2D1Brush normalColorBrush = this.TextBrush;
                    // A missing warning or error brush falls back to the normal text brush.
                    D2D1Brush errorColorBrush = this.ErrorTextBrush ?? normalColorBrush;
                    D2D1Brush warningColorBrush = this.WarningTextBrush ?? normalColorBrush;
                    {
                        // Releases the references kept from the previous frame before this frame's
                        // rows take new ones.
                        ConcurrentBag<RenderedItem> cachedItems = this.renderedItems;
                        while (cachedItems.TryTake(out RenderedItem item))
                        {
                            item.RemoveRef();
                        }
                    }
                    for (int i = 0, length = items.Length; i < length; i++)
                    {
                        RenderedItem item = items[i];
                        if (item is null)
                            continue;
                        // Two references are taken. One stays with renderedItems until the next
                        // frame or Clear; the other is released in the finally block after
                        // drawing.
                        renderedItems.Add(item);
                        item.AddRef();
                        item.AddRef();
                        // An exception while drawing one row is caught and ignored, so the
                        // remaining rows in the frame still draw.
                        try
                        {
                            D2D1Brush brush2;
                            switch(item.ItemType)
                            {
                                case ItemType.Normal:
                                    brush2 = normalColorBrush;
                                    break;
                                case ItemType.Warning:
                                    brush2 = warningColorBrush;
                                    break;
                                case ItemType.Error:
                                    brush2 = errorColorBrush;
                                    break;
                                default:
                                    // An unknown item type is not drawn. The continue still runs
                                    // the finally block, but cacheY does not advance, so the next
                                    // row is drawn at this position.
                                    continue;
                            }
                            // Either layout may be null: the timestamp exists only on a message's
                            // first row, the text only for non-empty text, and neither while the
                            // layouts are not generated.
                            DWriteTextLayout dateLayout = item.TimeLayout;
                            DWriteTextLayout stringLayout = item.TextLayout;
                            if (dateLayout != null)
                            {
                                context.DrawTextLayout(
                                    new PointF(dateX, cacheY), dateLayout,
                                    brush2, D2D1DrawTextOptions.None);
                            }
                            if (stringLayout != null)
                            {
                                context.DrawTextLayout(
                                    new PointF(stringX, cacheY), stringLayout,
                                    brush2, D2D1DrawTextOptions.None);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            item.RemoveRef();
                        }
                        cacheY += itemHeight;
                    }
                    if (enableLCDAntialias)
                    {
                        context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                    }
                }
            }
            return true;
        }

        protected override void OnScrollBarUpButtonClicked()
        {
            // The arrow buttons scroll by exactly one row.
            Scrolling(-ItemHeight);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling(ItemHeight);
        }

        protected override void DisposeCore(bool disposing)
        {
            // Disposes the shared text format, then releases and disposes every row.
            format?.Dispose();
            Clear();
            this.collection.Clear();
            base.DisposeCore(disposing);
        }

        /// <summary>
        /// One display row: a single wrapped line of text, optionally with a timestamp. Its
        /// DirectWrite layouts are not built in the constructor. The DelayedCollectingObject hooks
        /// GenerateObject and DestroyObject build and release them, and the layout properties read
        /// them atomically.
        /// </summary>
        public class RenderedItem : DelayedCollectingObject
        {
            private readonly float dateWidth, itemWidth, itemHeight;
            private readonly WrappedString text;
            private readonly DWriteTextFormat format;
            private readonly ItemType itemType;

            /// <summary>
            /// Two slots: [0] holds the timestamp layout and [1] the text layout. The whole array
            /// is null while the layouts are not generated.
            /// </summary>
            private DWriteTextLayout[] layouts;

            public ItemType ItemType => itemType;
            public WrappedString Text => text;

            /// <summary>
            /// CompareExchange with null and null acts as an atomic read of the array reference.
            /// The property yields null when no layouts are present.
            /// </summary>
            public DWriteTextLayout TimeLayout => Interlocked.CompareExchange(ref layouts, null, null)?[0];
            public DWriteTextLayout TextLayout => Interlocked.CompareExchange(ref layouts, null, null)?[1];
            public ProcessedMessage.MessageTime Time { get; }
            public object Tag { get; set; }

            /// <summary>
            /// Splits at '\n' first, then wraps each segment separately. For example, "ab\ncd"
            /// becomes segments "ab" and "cd", and each gives one or more rows.
            /// </summary>
            private static List<WrappedString> GetLines(WrappedString text, DWriteTextFormat format, float itemWidth)
            {
                List<WrappedString> lines;
                if (text.Contains('\n'))
                {
                    WrappedString[] subLines = text.Split('\n');
                    int length = subLines.Length;
                    lines = new List<WrappedString>(length);
                    for (int i = 0; i < length; i++)
                    {
                        GetLine(lines, subLines[i], format, itemWidth);
                    }
                }
                else
                {
                    lines = new List<WrappedString>(1);
                    GetLine(lines, text, format, itemWidth);
                }
                return lines;
            }
            private static void GetLine(List<WrappedString> list, WrappedString text, DWriteTextFormat format, float itemWidth)
            {
                // Lays the text out at itemWidth with unlimited height so DirectWrite wraps it.
                // Each line metric's Length is the character count of one wrapped line and is used
                // to cut substrings in order; a zero-length line ends the loop. A single line
                // keeps the original text object. The layout is only used for measuring and is
                // disposed in every branch.
                DWriteTextLayout layout = GraphicsUtils.CreateTextLayout(StaticResources.writeFactory, text, format, itemWidth, float.PositiveInfinity);
                layout.WordWrapping = DWriteWordWrapping.Wrap;
                DWriteLineMetrics[] lineMetrics = layout.GetLineMetrics();
                int length = lineMetrics.Length;
                if (length > 1)
                {
                    int start = 0;
                    for (int i = 0; i < length; i++)
                    {
                        int lineLength = (int)lineMetrics[i].Length;
                        if (lineLength <= 0)
                            break;
                        list.Add(text.Substring(start, lineLength));
                        start += lineLength;
                    }
                    layout.Dispose();
                }
                else if (length == 1)
                {
                    list.Add(text);
                    layout.Dispose();
                }
                else
                    layout.Dispose();
            }

            /// <summary>
            /// Each wrapped line becomes its own row; a null text is treated as empty.
            /// </summary>
            public static RenderedItem[] Create(WrappedString text, DWriteTextFormat format, float itemWidth, float itemHeight, ItemType itemType)
            {
                List<WrappedString> lines = GetLines(text ?? WrappedString.Empty, format, itemWidth);
                int length = lines.Count;
                RenderedItem[] result = new RenderedItem[length];
                for (int i = 0; i < length; i++)
                {
                    result[i] = new RenderedItem(lines[i], format, itemWidth, itemHeight, itemType);
                }
                return result;
            }
            /// <summary>
            /// Only the first row carries the timestamp. Continuation rows are created without one,
            /// so their time column stays blank.
            /// </summary>
            public static RenderedItem[] Create(WrappedString text, ProcessedMessage.MessageTime time, DWriteTextFormat format, float dateWidth, float itemWidth, float itemHeight, ItemType itemType)
            {
                List<WrappedString> lines = GetLines(text ?? WrappedString.Empty, format, itemWidth);
                int length = lines.Count;
                RenderedItem[] result = new RenderedItem[length];
                {
                    if (length >= 1)
                    {
                        result[0] = new RenderedItem(lines[0], time, format, dateWidth, itemWidth, itemHeight, itemType);
                    }
                    for (int i = 1; i < length; i++)
                    {
                        result[i] = new RenderedItem(lines[i], format, itemWidth, itemHeight, itemType);
                    }
                }
                return result;
            }

            private RenderedItem(WrappedString text, DWriteTextFormat format, float itemWidth, float itemHeight, ItemType itemType)
            {
                this.text = text ?? WrappedString.Empty;
                this.format = format;
                this.itemWidth = itemWidth;
                this.itemHeight = itemHeight;
                this.itemType = itemType;
            }
            private RenderedItem(WrappedString text, ProcessedMessage.MessageTime time, DWriteTextFormat format, float dateWidth, float itemWidth, float itemHeight, ItemType itemType)
            {
                this.Time = time;
                this.text = text ?? WrappedString.Empty;
                this.format = format;
                this.dateWidth = dateWidth;
                this.itemWidth = itemWidth;
                this.itemHeight = itemHeight;
                this.itemType = itemType;
            }

            /// <summary>
            /// Builds the layouts and installs them only if none are installed yet.
            /// </summary>
            protected override void GenerateObject()
            {
                Interlocked.CompareExchange(ref layouts, PrepareLayouts(), null);
            }

            /// <summary>
            /// Swaps the layouts array to null via DisposeUtils. Afterwards the layout properties
            /// return null until GenerateObject runs again.
            /// </summary>
            protected override void DestroyObject()
            {
                DisposeUtils.SwapDisposeInterlocked(ref layouts, null);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private DWriteTextLayout[] PrepareLayouts()
            {
                unsafe
                {
                    DWriteFactory writeFactory = StaticResources.writeFactory;
                    DWriteTextLayout[] layouts = new DWriteTextLayout[2];
                    // A timestamp layout is made only for rows built with a date width and a
                    // non-empty time.
                    if (dateWidth > 0)
                    {
                        ProcessedMessage.MessageTime time = Time;
                        if (!time.IsEmpty)
                        {
                            // Formats the first three int fields of the time value as eight
                            // characters. Each value is taken mod 100 and written as two ASCII
                            // digits, with ':' between values, so 9, 5 and 30 become "09:05:30".
                            // The buffer holds nine chars including a terminator, but only eight
                            // are passed to DirectWrite.
                            int* ptr = (int*)&time;
                            int* ptr_1 = ptr;
                            char* stack = stackalloc char[9];
                            char* c = stack;
                            *(c + 8) = '\0';
                            for (int i = 0; i < 3; i++)
                            {
                                int dataValue = *ptr_1++ % 100;
                                int tenValue = dataValue / 10;
                                *((ushort*)c) = (ushort)(0x30 + tenValue);
                                c++;
                                *((ushort*)c) = (ushort)(0x30 + dataValue % 10);
                                c++;
                                if (i < 2)
                                {
                                    *c = ':';
                                    c++;
                                }
                            }
                            DWriteTextLayout timeLayout = writeFactory.CreateTextLayout(stack, 8, format, dateWidth, itemHeight);
                            timeLayout.WordWrapping = DWriteWordWrapping.NoWrap;
                            layouts[0] = timeLayout;
                        }
                    }
                    WrappedString text = Text;
                    // Empty text gets no text layout, so TextLayout stays null.
                    if (text != null && text.Length != 0)
                    {
                        DWriteTextLayout stringLayout = GraphicsUtils.CreateTextLayout(writeFactory, text, format, itemWidth, itemHeight);
                        stringLayout.WordWrapping = DWriteWordWrapping.NoWrap;
                        layouts[1] = stringLayout;
                    }
                    return layouts;
                }
            }
        }

        internal abstract partial class RenderedItemCollection
        {
            /// <summary>
            /// Number of stored rows, maintained by each subclass's Add and Clear.
            /// </summary>
            protected int count;

            public abstract bool IsHitLimit();
            /// <summary>
            /// Takes a start index and an exclusive end index in display order, oldest row first.
            /// </summary>
            public abstract RenderedItem[] GetRenderingItems(int startIndex, int endIndex);
            public abstract void Add(RenderedItem item);
            public abstract void Clear();

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public int Count()
            {
                return count;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static RenderedItemCollection AsFixedSizeCollection(int size)
            {
                return new FixedRenderedItemCollection(size);
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static RenderedItemCollection AsFlexableCollection()
            {
                return new FlexableRenderedItemCollection();
            }

            /// <summary>
            /// Ring buffer of fixed capacity. Until it is full, rows fill slots 0 to count - 1.
            /// After that, each Add overwrites the oldest slot, and firstIndex marks where display
            /// order begins.
            /// </summary>
            internal sealed class FixedRenderedItemCollection : RenderedItemCollection
            {
                private RenderedItem[] renderedItems;
                private int firstIndex = 0;

                /// <summary>
                /// Output array reused across calls, so its contents change on the next call.
                /// </summary>
                private RenderedItem[] resultArray;

                public FixedRenderedItemCollection(int size)
                {
                    renderedItems = new RenderedItem[size];
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public override void Add(RenderedItem item)
                {
                    int renderedItemsLength = renderedItems.Length;
                    int count = this.count;
                    // When full, the oldest row in slot firstIndex is swapped out for the new one
                    // through DisposeUtils, and firstIndex advances with wraparound. With capacity
                    // 3 holding A, B and C, adding D stores it in slot 0 and sets firstIndex to 1,
                    // giving the order B, C, D.
                    if (count >= renderedItemsLength)
                    {
                        DisposeUtils.SwapDisposeInterlocked(ref renderedItems[firstIndex], item);
                        firstIndex++;
                        if (firstIndex >= renderedItemsLength)
                        {
                            firstIndex -= renderedItemsLength;
                        }
                    }
                    else
                    {
                        renderedItems[count] = item;
                        this.count++;
                    }
                }

                public override void Clear()
                {
                    // Resets the state first, then walks the previously filled slots to release
                    // their rows.
                    int previousCount = count;
                    count = 0;
                    firstIndex = 0;
                    resultArray = null;
                    RenderedItem[] renderedItems = this.renderedItems;
                    for (int i = 0; i < previousCount; i++)
                    {
                        DisposeUtils.SwapDisposeInterlocked(ref renderedItems[i], null);
                    }
                }

                public override bool IsHitLimit()
                {
                    // True only once the buffer is full. AddMessageInternal uses this to learn
                    // that adding no longer grows the height.
                    return count >= renderedItems.Length;
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public override RenderedItem[] GetRenderingItems(int startIndex, int endIndex)
                {
                    // Shifts the display-order range by firstIndex and wraps at count. When the
                    // shifted start is not below the shifted end, the range wraps: it copies from
                    // start to the end of the array, then from slot 0. Example: capacity 3,
                    // firstIndex 1, range 0 to 3 gives start 1 and end 4, which wraps to 1, so
                    // slots 1 and 2 are copied, then slot 0.
                    int length = endIndex - startIndex;
                    if (length > 0)
                    {
                        RenderedItem[] result;
                        // A new array is allocated only when the requested length changes;
                        // otherwise the old one is cleared and refilled.
                        if (resultArray == null || length != resultArray.Length)
                        {
                            resultArray = new RenderedItem[length];
                            result = resultArray;
                        }
                        else
                        {
                            result = resultArray;
                            Array.Clear(result, 0, length);
                        }
                        {
                            int count = this.count;
                            startIndex += firstIndex;
                            endIndex += firstIndex;
                            if (startIndex >= count)
                            {
                                startIndex -= count;
                            }
                            if (endIndex >= count)
                            {
                                endIndex -= count;
                            }
                            int j = 0;
                            RenderedItem[] renderedItems = this.renderedItems;
                            if (startIndex >= endIndex)
                            {
                                for (int i = startIndex; i < count; i++)
                                {
                                    result[j] = renderedItems[i];
                                    j++;
                                }
                                for (int i = 0; i < endIndex; i++)
                                {
                                    result[j] = renderedItems[i];
                                    j++;
                                }
                            }
                            else
                            {
                                for (int i = startIndex; i < endIndex; i++)
                                {
                                    result[j] = renderedItems[i];
                                    j++;
                                }
                            }
                            return result;
                        }
                    }
                    return null;
                }
            }
            internal sealed partial class FlexableRenderedItemCollection : RenderedItemCollection
            {
                /// <summary>
                /// For example, a 4096-byte page gives 512 slots per segment.
                /// </summary>
                private static readonly int SegmentSize = Environment.SystemPageSize / 8;

                private int layer;
                private object[] array;

                private int previousStartIndex = 0;
                private int previousEndIndex = 0;
                private RenderedItem[] cache;
                private RenderedItem[] resultArray;

                public FlexableRenderedItemCollection()
                {
                    array = new RenderedItem[SegmentSize];
                    layer = 1;
                }

                /// <summary>
                /// Adds a level above the current tree: the old root becomes child 0 of a new root.
                /// Capacity grows by a factor of SegmentSize, for example from 512 to 262144 rows.
                /// </summary>
                private void Upgrade()
                {
                    layer++;
                    object[] newArray = new object[SegmentSize];
                    newArray[0] = array;
                    array = newArray;
                }

                public override void Clear()
                {
                    layer = 1;
                    count = 0;
                    previousStartIndex = 0;
                    previousEndIndex = 0;
                    cache = null;
                    resultArray = null;
                    object[] array;
                    {
                        object[] newArray = new RenderedItem[SegmentSize];
                        array = newArray;
                        ObjectUtils.Swap(ref array, ref this.array);
                    }
                    ReclusiveDispose(array);
                    GC.Collect(2, GCCollectionMode.Forced);
                }

                /// <summary>
                /// Walks the tree depth first. RenderedItem[] leaves also match object[], so they
                /// are visited as arrays and their rows disposed; null slots are skipped.
                /// </summary>
                private static void ReclusiveDispose(object[] array)
                {
                    if (array is null)
                        return;
                    for (int i = 0, length = array.Length; i < length; i++)
                    {
                        object item = array[i];
                        if (item is RenderedItem renderedItem)
                        {
                            renderedItem.Dispose();
                            continue;
                        }
                        else if (item is object[] objArray)
                        {
                            ReclusiveDispose(objArray);
                            continue;
                        }
                    }
                }

                public override bool IsHitLimit()
                {
                    // Never full, so AddMessageInternal always grows the height.
                    return false;
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public override RenderedItem[] GetRenderingItems(int startIndex, int endIndex)
                {
                    // Returns the same array when the range equals the previous request. Clear
                    // drops the cache.
                    if (cache == null || previousStartIndex != startIndex || previousEndIndex != endIndex)
                    {
                        RenderedItem[] result = GetRenderingItemsInternal(startIndex, endIndex);
                        cache = result;
                        previousStartIndex = startIndex;
                        previousEndIndex = endIndex;
                        return result;
                    }
                    else
                        return cache;
                }

                /// <summary>
                /// Copies an inclusive index range from the tree into resultArray, in order.
                /// startIndices and endIndices point at this layer's entry in per-layer arrays that
                /// keep lower layers at lower addresses, so stepping down one layer decrements the
                /// pointers. At a leaf it copies end - start + 1 items and advances
                /// resultArrayOffset. At an inner node it recurses into the start child, any whole
                /// children in between, and the end child.
                /// </summary>
                private static unsafe void FlattenCopy(object[] array, RenderedItem[] resultArray, ref int resultArrayOffset, int layer, int* startIndices, int* endIndices)
                {
                    int startIndex = *startIndices;
                    int endIndex = *endIndices;
                    int length = endIndex - startIndex + 1;
                    if (layer > 1)
                    {
                        startIndices--;
                        endIndices--;
                        int previousLayer = layer - 1;
                        // When start and end fall in the same child, it recurses with the original
                        // bounds.
                        if (length == 1)
                        {
                            FlattenCopy((object[])array[startIndex], resultArray, ref resultArrayOffset, previousLayer, startIndices, endIndices);
                            return;
                        }
                        // subEndIndices is filled with SegmentSize - 1 for every lower layer and
                        // left pointing at its last entry. The first child is copied from the
                        // start bounds to those ends. Middle children go from the entries of
                        // subStartIndices to those ends, and the last child from subStartIndices
                        // to the original ends.
                        int* subStartIndices = stackalloc int[previousLayer];
                        int* subEndIndices = stackalloc int[previousLayer];
                        {
                            for (int i = 0; i < previousLayer; i++)
                            {
                                *subEndIndices = SegmentSize - 1;
                                subEndIndices++;
                            }
                            subEndIndices--;
                        }
                        int* subEndIndicesStart = subStartIndices + previousLayer - 1;
                        FlattenCopy((object[])array[startIndex], resultArray, ref resultArrayOffset, previousLayer, startIndices, subEndIndices);
                        for (int i = 1, iEnd = length - 1; i < iEnd; i++)
                        {
                            FlattenCopy((object[])array[startIndex + i], resultArray, ref resultArrayOffset, previousLayer, subEndIndicesStart, subEndIndices);
                        }
                        FlattenCopy((object[])array[endIndex], resultArray, ref resultArrayOffset, previousLayer, subEndIndicesStart, endIndices);
                    }
                    else
                    {
                        // Leaf case: for example, start 510 and end 511 copies 2 rows.
                        Array.Copy(array, startIndex, resultArray, resultArrayOffset, length);
                        resultArrayOffset += length;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the text brush in RenderContent; values outside these three are not drawn.
        /// </summary>
        public enum ItemType
        {
            Normal,
            Warning,
            Error
        }

        /// <summary>
        /// Sets how AddMessageInternal reacts when a full ring buffer drops rows while the view is
        /// scrolled away from the end: KeepItem moves the view up one row, and KeepScrollBar keeps
        /// the offset.
        /// </summary>
        public enum ScrollBehaviors
        {
            KeepItem, KeepScrollBar
        }
    }
}
