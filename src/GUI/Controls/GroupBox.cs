/*
 * Draws a captioned frame that can hold child elements, and supplies layout calculations that
 * place content inside it. Setting Title or Text stores the string, sets a bit in a shared flag
 * word and calls Update. The next RenderCore takes and clears those bits through GetLayouts, which
 * rebuilds only the text layouts whose bit was set. RenderCore then fills the back colour, strokes
 * the frame, paints the caption box over the frame's top edge and draws the body text clipped to a
 * 12-pixel inset. The nested calculation classes hold the box weakly and work out, once per
 * context, the content's left edge and the content or body-text top from the box's own edges and
 * caption height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using LorriVo.PrivateComLib.Helpers;
using ConcreteUI.Layout;
using ConcreteUI.Controls;
using LorriVo.Common.Collections;
using LorriVo.Common.Threading;
using LorriVo.Common.Helpers;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Controls
{
    /// <summary>
    /// Children are only stored here; RenderCore draws none of them, and the title and body layouts
    /// and both text formats belong to the box until Dispose.
    /// </summary>
    internal sealed class GroupBox : UIElement, IDisposable, IContainerElement
    {
        /// <summary>
        /// Pixel height of the caption band, measured once from the title format; it sets the
        /// frame's top offset, the caption clip height, the body text origin and every content top
        /// offset.
        /// </summary>
        private readonly int _titleHeight;

        /// <summary>
        /// Both formats are created in the constructor and released only in Dispose, so every
        /// layout built in GetLayouts can rely on them.
        /// </summary>
        private readonly DWriteTextFormat _titleFormat;
        private readonly DWriteTextFormat _textFormat;
        /// <summary>
        /// The child list is created with room for 4 only when a child is first added; readers use
        /// GetValueDirectly, so reading never creates it.
        /// </summary>
        private readonly LazyTiny<UnwrappableList<UIElement>> _childrenLazy;

        /// <summary>
        /// Bit 1 asks for a new title layout, bit 2 for a new body layout; setters OR bits in
        /// atomically and GetLayouts swaps the word to zero, so a bit set after that swap survives
        /// to the next render.
        /// </summary>
        private long _updateFlags;
        private string _title;
        private string _text;
        /// <summary>
        /// Holds the layout built by the last render that needed it; it stays null while Text is
        /// empty.
        /// </summary>
        private DWriteTextLayout _titleLayout;
        private DWriteTextLayout _textLayout;

        /// <summary>
        /// Filled over the whole target before each frame; an alpha below 1 switches body text to
        /// grayscale antialiasing when ClearType is on.
        /// </summary>
        public D2D1ColorF BackColor
        {
            get; set;
        }
        /// <summary>
        /// Fills only the caption rectangle, hiding the frame line behind the title.
        /// </summary>
        public D2D1ColorF TitleBackColor
        {
            get; set;
        }
        public D2D1Brush BorderBrush
        {
            get; set;
        }
        public D2D1Brush TitleForeBrush
        {
            get; set;
        }
        /// <summary>
        /// ApplyThemeCore sets this to the same brush object as TitleForeBrush.
        /// </summary>
        public D2D1Brush TextBrush
        {
            get; set;
        }

        public string Title
        {
            get => _title;
            // A null value is stored as an empty string, so after any set the getter returns a
            // non-null string.
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value ?? String.Empty;
                // Bit 1 marks only the title layout as stale; the flag is set before Update so a
                // render it leads to sees the bit.
                InterlockedHelper.Or(ref _updateFlags, 1);
                Update();
            }
        }
        public string Text
        {
            get => _text;
            set
            {
                if (_text == value)
                {
                    return;
                }
                _text = value ?? String.Empty;
                // Bit 2 marks only the body layout as stale, leaving the title layout in use.
                InterlockedHelper.Or(ref _updateFlags, 2);
                Update();
            }
        }

        public IReadOnlyCollection<UIElement> Children
        {
            get
            {
                // GetValueDirectly yields null before any child was added, and an empty collection
                // is returned then.
                IReadOnlyCollection<UIElement> children = _childrenLazy.GetValueDirectly();
                return children ?? CollectionHelper.EmptyReadOnlyCollection<UIElement>();
            }
        }

        public UIElement FirstChild
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                UnwrappableList<UIElement> children = _childrenLazy.GetValueDirectly();
                if (children is null)
                    return null;
                return children.Count > 0 ? children[0] : null;
            }
        }
        public UIElement LastChild
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                UnwrappableList<UIElement> children = _childrenLazy.GetValueDirectly();
                if (children is null)
                    return null;
                UIElement result = null;
                int count;
                // Count is read once, so the index uses the same count that passed the test.
                if ((count = children.Count) > 0)
                    result = children[count - 1];
                return result;
            }
        }

        public GroupBox(IRenderer renderer) : base(renderer, "app.groupBox")
        {
            _childrenLazy = new LazyTiny<UnwrappableList<UIElement>>(() => new UnwrappableList<UIElement>(4), false);

            DWriteFactory factory = SharedResources.DWriteFactory;
            string fontName = ThemeManager.CurrentTheme.FontName;

            // Title format is centred both ways and never wraps, so the caption stays on one line
            // in the middle of its band.
            DWriteTextFormat titleFormat = factory.CreateTextFormat(fontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            titleFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            titleFormat.TextAlignment = DWriteTextAlignment.Center;
            titleFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            DWriteTextFormat textFormat = factory.CreateTextFormat(fontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            // Body format uses uniform 20-pixel lines with the baseline 16 pixels down, is
            // top-left aligned, and breaks inside a word only when that word alone is wider than
            // the line.
            textFormat.SetLineSpacing(DWriteLineSpacingMethod.Uniform, 20f, 16f);
            textFormat.ParagraphAlignment = DWriteParagraphAlignment.Near;
            textFormat.TextAlignment = DWriteTextAlignment.Leading;
            textFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;

            _titleFormat = titleFormat;
            _textFormat = textFormat;

            _titleHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty", titleFormat); // 字母y包含g-family, 字母T在caption類中的高度固定但包含定位符號(較高的那條)

            _title = String.Empty;
            _text = String.Empty;

            // The title bit starts set, so the first render builds the title layout even when no
            // setter has run. The body bit starts clear because Text holds an empty string.
            _updateFlags = 1L;
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            // The ! only silences nullability warnings; whatever GetThemeBrush returns is stored
            // as is.
            BorderBrush = GetThemeBrush(provider, "border")!;
            TitleForeBrush = GetThemeBrush(provider, "fore")!;
            TextBrush = TitleForeBrush;
            // Both back colours come from the "back" brush only when it is a solid colour brush;
            // otherwise they become default, whose alpha of 0 sends text down the grayscale path
            // in RenderCore when ClearType is on.
            BackColor = TitleBackColor = (GetThemeBrush(provider, "back") as D2D1SolidColorBrush)?.Color ?? default;
        }

        /// <summary>
        /// Adding goes through Value, which creates the list on first use.
        /// </summary>
        public void AddChild(UIElement element)
        {
            _childrenLazy.Value.Add(element);
        }
        public void AddChildren(params UIElement[] elements)
        {
            _childrenLazy.Value.AddRange(elements);
        }
        public void AddChildren(IEnumerable<UIElement> elements)
        {
            _childrenLazy.Value.AddRange(elements);
        }
        /// <summary>
        /// Removing never creates the list; with no list there is nothing to remove.
        /// </summary>
        public void RemoveChild(UIElement element)
        {
            UnwrappableList<UIElement> children = _childrenLazy.GetValueDirectly();
            if (children is null)
                return;
            children.Remove(element);
        }

        /// <summary>
        /// Returns the layouts to draw this frame, rebuilding only those whose bit was taken; an
        /// untouched one is the stored layout from an earlier call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void GetLayouts(out DWriteTextLayout titleLayout, out DWriteTextLayout textLayout)
        {
            DWriteFactory factory = SharedResources.DWriteFactory;
            // Exchange reads and clears every bit in one step, so a request is consumed by a
            // single call.
            int flags = (int)Interlocked.Exchange(ref _updateFlags, 0);
            if (((uint)flags & 0b0001u) == 0b0001)
            {
                // Built with unbounded size so its metrics give the natural one-line width of the
                // caption.
                titleLayout = factory.CreateTextLayout(_title ?? String.Empty, _titleFormat, float.PositiveInfinity, float.PositiveInfinity);
                titleLayout.MaxHeight = _titleHeight;
                // The caption box gets 12 pixels more than the text; centred alignment leaves 6 on
                // each side, so 40-pixel text gives a 52-pixel box.
                titleLayout.MaxWidth = titleLayout.GetMetrics().Width + 12f;
                DisposeHelper.SwapDispose(ref _titleLayout, titleLayout);
            }
            else
            {
                titleLayout = _titleLayout;
            }
            if (((uint)flags & 0b0010u) == 0b0010)
            {
                string text = _text;
                // Empty text gives a null layout, which RenderCore takes as no body text and
                // returns after the caption.
                if (String.IsNullOrEmpty(text))
                {
                    textLayout = null;
                }
                else
                {
                    // Width is left infinite here; RenderCore sets MaxWidth from the current
                    // bounds on each draw, so a resize rewraps the text without a new layout.
                    textLayout = factory.CreateTextLayout(text, _textFormat, float.PositiveInfinity, float.PositiveInfinity);
                }
                DisposeHelper.SwapDispose(ref _textLayout, textLayout);
            }
            else
            {
                textLayout = _textLayout;
            }
        }

        /// <summary>
        /// Draws background, frame, caption and body text in that order, each later step painting
        /// over the earlier ones, and reports true on both return paths.
        /// </summary>
        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext dctx = Renderer.GetDeviceContext();
            D2D1ColorF backColor = BackColor;
            // Layouts are fetched first because the frame's top edge depends on the title layout's
            // MaxHeight.
            GetLayouts(out DWriteTextLayout titleLayout, out DWriteTextLayout textLayout);
            Rect bounds = (Rect)(Bounds); // 首先強轉降低變位數
            int left = bounds.X;
            int top = bounds.Y;
            float lineWidth = Renderer.GetBaseLineWidth();
            // The whole target is cleared with the back colour on every render.
            dctx.Clear(in backColor);
            // The frame starts at half the caption height, so the caption sits across the top
            // edge. The rectangle is pulled in by half the line width, so the stroke stays inside
            // the bounds.
            dctx.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(new RectF(left, top + (int)(titleLayout.MaxHeight * 0.5f), bounds.Right, bounds.Bottom), lineWidth), BorderBrush, lineWidth, null);
            // The caption box starts 6 pixels in from the left edge at the very top; its clip is
            // the title layout's MaxWidth by MaxHeight.
            PointF titleOrigin = new PointF(left + 6, top);
            D2D1ColorF titleBackColor = TitleBackColor;
            dctx.PushAxisAlignedClip(RectF.FromXYWH(titleOrigin.X, titleOrigin.Y, titleLayout.MaxWidth, titleLayout.MaxHeight), D2D1AntialiasMode.Aliased);
            // Clearing inside the clip fills just the caption box, erasing the frame line under
            // the title.
            dctx.Clear(titleBackColor);
            // ClearType text needs an opaque background to blend against, so a translucent caption
            // fill switches to grayscale for this draw and sets ClearType back afterwards.
            if (StaticResources.enableClearType && titleBackColor.A < 1)
            {
                dctx.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                // The Clip option keeps glyphs inside the layout box, on top of the axis-aligned
                // clip already pushed.
                dctx.DrawTextLayout(titleOrigin, titleLayout, TitleForeBrush, D2D1DrawTextOptions.Clip);
                dctx.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
            }
            else
            {
                dctx.DrawTextLayout(titleOrigin, titleLayout, TitleForeBrush, D2D1DrawTextOptions.Clip);
            }
            dctx.PopAxisAlignedClip();
            if (textLayout is null)
                return true;
            // Body text starts from Location, 12 pixels right and one caption height down, while
            // the clip's right and bottom come from the bounds minus 12.
            Point pos = Location;
            Point textOrigin = new Point(pos.X + 12, pos.Y + _titleHeight);
            int right = bounds.Right - 12;
            int bottom = bounds.Bottom - 12;
            // This RectF takes left, top, right and bottom, not a width and height.
            dctx.PushAxisAlignedClip(new RectF(textOrigin.X, textOrigin.Y, right, bottom), D2D1AntialiasMode.Aliased);
            // Wrapping width follows the clip; with Location.X and bounds.X both 100 and a
            // 300-pixel width, right is 388 and MaxWidth is 388 - 112 = 276.
            textLayout.MaxWidth = right - textOrigin.X;
            if (StaticResources.enableClearType && backColor.A < 1)
            {
                dctx.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                dctx.DrawTextLayout(textOrigin, textLayout, TextBrush);
                dctx.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
            }
            else
            {
                dctx.DrawTextLayout(textOrigin, textLayout, TextBrush);
            }
            dctx.PopAxisAlignedClip();
            return true;
        }

        /// <summary>The box draws no fill behind its children, so theirs is the window's.</summary>
        public void RenderChildBackground(UIElement child, D2D1DeviceContext context) => Renderer.RenderElementBackground(child, context);

        /// <summary>Where child content lies, for layouts: 12 pixels in from the sides and the
        /// bottom, and 6 below the caption band, as GetContentBaseX and GetContentBaseY.</summary>
        public LayoutVariable GetContentLayoutReference(LayoutProperty property) => property switch
        {
            LayoutProperty.Left => new ContentXCalculation(this),
            LayoutProperty.Top => new ContentYCalculation(this),
            LayoutProperty.Right => GetLayoutReference(LayoutProperty.Right) - 12,
            LayoutProperty.Bottom => GetLayoutReference(LayoutProperty.Bottom) - 12,
            LayoutProperty.Width => GetLayoutReference(LayoutProperty.Width) - 24,
            _ => throw new ArgumentOutOfRangeException(nameof(property)),
        };

        /// <summary>Where the body text starts, for layouts.</summary>
        public LayoutVariable TextTopReference => new TextYCalculation(this);

        /// <summary>
        /// Same value that ContentXCalculation produces with no offset.
        /// </summary>
        public int ContentLeft => GetContentBaseX();

        // 用於定位器與測量
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetContentBaseX()
        {
            return Location.X + 12;
        }
        /// <summary>
        /// Six pixels below the caption band, matching ContentYCalculation; body text from
        /// TextYCalculation starts without that gap.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetContentBaseY()
        {
            return Location.Y + _titleHeight + 6;
        }
        /// <summary>
        /// Combines GetContentBaseX and GetContentBaseY from a single read of Location.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point GetContentLocation()
        {
            Point location = Location;
            return new Point(location.X + 12, location.Y + _titleHeight + 6);
        }

        /// <summary>
        /// Releases the two formats and whichever layouts exist; brushes and children are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            _titleFormat.Dispose();
            _textFormat.Dispose();
            _titleLayout?.Dispose();
            _textLayout?.Dispose();
        }

        /// <summary>
        /// Layout value for the content's left edge: the box's Left plus 12 plus an optional
        /// offset.
        /// </summary>
        public sealed class ContentXCalculation : AbstractCalculation
        {
            /// <summary>
            /// A weak reference lets layout rules outlive the box without keeping it alive.
            /// </summary>
            private readonly WeakReference<GroupBox> _reference;
            private readonly int _offset;

            public ContentXCalculation(WeakReference<GroupBox> reference, int offset = 0)
            {
                _reference = reference;
                _offset = offset;
            }
            public ContentXCalculation(GroupBox element, int offset = 0) : this(new WeakReference<GroupBox>(element), offset)
            { }

            /// <summary>
            /// The clone shares the same WeakReference object and offset.
            /// </summary>
            public override AbstractCalculation Clone()
            {
                return new ContentXCalculation(_reference, _offset);
            }

            /// <summary>
            /// Yields null once the box has been collected.
            /// </summary>
            public override ICalculationContext CreateContext()
            {
                return CalculationContext.TryCreate(_reference, _offset);
            }

            /// <summary>
            /// Holds the box strongly for the length of one calculation and caches the first
            /// result.
            /// </summary>
            private sealed class CalculationContext : ICalculationContext
            {
                private readonly GroupBox _element;
                private readonly int _offset;

                private bool _calculated;
                private int _value;

                /// <summary>
                /// Only the box's Left is needed, never the page rectangle.
                /// </summary>
                public bool DependPageRect => false;
                public UIElement DependedElement => _element;
                public LayoutProperty DependedProperty => LayoutProperty.Left;

                private CalculationContext(GroupBox element, int offset)
                {
                    _element = element;
                    _offset = offset;
                    _calculated = false;
                    _value = 0;
                }

                public static CalculationContext TryCreate(WeakReference<GroupBox> reference, int offset)
                {
                    if (!reference.TryGetTarget(out GroupBox element))
                        return null;
                    return new CalculationContext(element, offset);
                }

                /// <summary>
                /// Reports a result only after DoCalc has run on this context.
                /// </summary>
                public bool TryGetResultIfCalculated(out int value)
                {
                    if (_calculated)
                    {
                        value = _value;
                        return true;
                    }
                    value = 0;
                    return false;
                }

                /// <summary>
                /// Later calls return the cached first result even if dependedValue changes; Left
                /// 100 with offset 0 gives 112.
                /// </summary>
                public unsafe int DoCalc(Rect* pPageRect, int dependedValue)
                {
                    if (_calculated)
                        return _value;
                    int result = dependedValue + 12 + _offset;
                    _value = result;
                    _calculated = true;
                    return result;
                }
            }
        }
        /// <summary>
        /// Layout value for the top of the body text: the box's Top plus the caption height plus an
        /// offset, with no 6-pixel gap, the same row RenderCore draws the body text on.
        /// </summary>
        public sealed class TextYCalculation : AbstractCalculation
        {
            private readonly WeakReference<GroupBox> _reference;
            private readonly int _offset;

            public TextYCalculation(WeakReference<GroupBox> reference, int offset = 0)
            {
                _reference = reference;
                _offset = offset;
            }
            public TextYCalculation(GroupBox element, int offset = 0) : this(new WeakReference<GroupBox>(element), offset)
            { }

            public override AbstractCalculation Clone()
            {
                return new TextYCalculation(_reference, _offset);
            }

            public override ICalculationContext CreateContext()
            {
                return CalculationContext.TryCreate(_reference, _offset);
            }

            private sealed class CalculationContext : ICalculationContext
            {
                private readonly GroupBox _element;
                private readonly int _offset;

                private bool _calculated;
                private int _value;

                public bool DependPageRect => false;
                public UIElement DependedElement => _element;
                /// <summary>
                /// Depends on the box's Top edge.
                /// </summary>
                public LayoutProperty DependedProperty => LayoutProperty.Top;

                private CalculationContext(GroupBox element, int offset)
                {
                    _element = element;
                    _offset = offset;
                    _calculated = false;
                    _value = 0;
                }

                public static CalculationContext TryCreate(WeakReference<GroupBox> reference, int offset)
                {
                    if (!reference.TryGetTarget(out GroupBox element))
                        return null;
                    return new CalculationContext(element, offset);
                }

                public bool TryGetResultIfCalculated(out int value)
                {
                    if (_calculated)
                    {
                        value = _value;
                        return true;
                    }
                    value = 0;
                    return false;
                }

                public unsafe int DoCalc(Rect* pPageRect, int dependedValue)
                {
                    if (_calculated)
                        return _value;
                    // With Top 50, a caption height of 19 and offset 0, the result is 69.
                    int result = dependedValue + _element._titleHeight + _offset;
                    _value = result;
                    _calculated = true;
                    return result;
                }
            }
        }
        /// <summary>
        /// Layout value for the content's top edge: the box's Top plus the caption height, 6 more
        /// pixels and an offset, as GetContentBaseY.
        /// </summary>
        public sealed class ContentYCalculation : AbstractCalculation
        {
            private readonly WeakReference<GroupBox> _reference;
            private readonly int _offset;

            public ContentYCalculation(WeakReference<GroupBox> reference, int offset = 0)
            {
                _reference = reference;
                _offset = offset;
            }
            public ContentYCalculation(GroupBox element, int offset = 0) : this(new WeakReference<GroupBox>(element), offset)
            { }

            public override AbstractCalculation Clone()
            {
                return new ContentYCalculation(_reference, _offset);
            }

            public override ICalculationContext CreateContext()
            {
                return CalculationContext.TryCreate(_reference, _offset);
            }

            private sealed class CalculationContext : ICalculationContext
            {
                private readonly GroupBox _element;
                private readonly int _offset;

                private bool _calculated;
                private int _value;

                public bool DependPageRect => false;
                public UIElement DependedElement => _element;
                /// <summary>
                /// Depends on the box's Top edge, like TextYCalculation.
                /// </summary>
                public LayoutProperty DependedProperty => LayoutProperty.Top;

                private CalculationContext(GroupBox element, int offset)
                {
                    _element = element;
                    _offset = offset;
                    _calculated = false;
                    _value = 0;
                }

                public static CalculationContext TryCreate(WeakReference<GroupBox> reference, int offset)
                {
                    if (!reference.TryGetTarget(out GroupBox element))
                        return null;
                    return new CalculationContext(element, offset);
                }

                public bool TryGetResultIfCalculated(out int value)
                {
                    if (_calculated)
                    {
                        value = _value;
                        return true;
                    }
                    value = 0;
                    return false;
                }

                public unsafe int DoCalc(Rect* pPageRect, int dependedValue)
                {
                    if (_calculated)
                        return _value;
                    // With Top 50, a caption height of 19 and offset 0, the result is 75, six
                    // below the body text row.
                    int result = dependedValue + _element._titleHeight + 6 + _offset;
                    _value = result;
                    _calculated = true;
                    return result;
                }
            }
        }
    }
}
