/*
 * Draws a block of text with DirectWrite and provides layout calculations that size an element to
 * fit its text. Property setters record what must be rebuilt as bits in a shared flag word and
 * then request a redraw. RenderCore atomically takes and clears those bits. It rebuilds the cached
 * text format and layout only as far as the bits require, then fits the layout to the current
 * bounds and draws it. Applying a theme resets every bit, so the next render rebuilds both
 * objects. The nested width and height calculations hold the label weakly and measure its text
 * with a fresh layout limited by the other dimension. They round the result up to whole pixels and
 * cap it by an optional maximum.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;

using LorriVo.PrivateComLib.Helpers;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Layout;
using ConcreteUI.Controls;
using LorriVo.Common.Collections;
using LorriVo.Common.Threading;
using LorriVo.Common.Helpers;
using LorriVo.Common.Windows.Structures;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using ConcreteUI.Graphics;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

namespace LorriVo.Windows.GUI.Controls {
    /// <summary>
    /// Display state is split in two. The brush, word wrap and bounds are read fresh on every
    /// render. Alignment, font size and text are baked into cached DirectWrite objects, which are
    /// rebuilt only when flagged.
    /// </summary>
    internal sealed class Label : UIElement, IDisposable {
        /// <summary>
        /// These are the bits of _rawUpdateFlags. FormatAndLayout includes the Layout bit, so a new
        /// format always forces a new layout, while Layout alone reuses the existing format.
        /// </summary>
        [Flags]
        private enum RenderObjectUpdateFlags
            : int {
            None = 0x00,
            Layout = 0x01,
            FormatAndLayout = 0x03,
        }
        private bool _wordWrap;
        private float _fontSize;

        /// <summary>
        /// Kept as a long so Interlocked operations can set and take it. The value -1 has every bit
        /// set and so means rebuild everything.
        /// </summary>
        private long _rawUpdateFlags;

        private TextAlignment _alignment;
        private DWriteTextFormat _format;
        private DWriteTextLayout _layout;
        private D2D1Brush _foreBrush;
        /// <summary>
        /// Brushes fetched from the theme. The fore brush stands in when ForeBrush is null, and the
        /// back brush is needed before ClearType drawing is tried.
        /// </summary>
        private D2D1Brush? _themeForeBrush, _themeBackBrush;
        private string _text;

        public Label(IRenderer renderer)
            : base(renderer, "app.label") {
            _fontSize = 14.0f; // 預設字體大小：14
            _alignment = TextAlignment.MiddleLeft;
            // All bits are set so the first render builds both the format and the layout.
            _rawUpdateFlags = -1L;
            _layout = null!;
        }

        public TextAlignment Alignment {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _alignment;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (_alignment == value) {
                    return;
                }
                _alignment = value;
                // While the renderer is still initializing elements, the value is only stored,
                // with no flag and no redraw. A later render rebuilds from the fields when the
                // flags are -1, as they are from construction or theme application.
                if (Renderer.IsInitializingElements()) {
                    return;
                }
                // Alignment is part of the text format, so both the format and the layout are
                // marked stale.
                InterlockedHelper.Or(ref _rawUpdateFlags, (long)RenderObjectUpdateFlags.FormatAndLayout);
                Update();
            }
        }

        public D2D1Brush? ForeBrush {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _foreBrush;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (ReferenceEquals(_foreBrush, value)) {
                    return;
                }
                // Null is accepted and means the theme brush is used. No rebuild bit is set
                // because the brush is picked at render time, so only a redraw is requested.
                _foreBrush = value!;
                Update();
            }
        }

        public float FontSize {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _fontSize;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (_fontSize == value) {
                    return;
                }
                _fontSize = value;
                if (Renderer.IsInitializingElements()) {
                    return;
                }
                // Font size also lives in the format, so this marks the same two bits as
                // Alignment.
                InterlockedHelper.Or(ref _rawUpdateFlags, (long)RenderObjectUpdateFlags.FormatAndLayout);
                Update();
            }
        }

        public string? Text {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _text;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                // String == compares contents, so assigning equal text does nothing.
                if (_text == value) {
                    return;
                }
                _text = value!;
                if (Renderer.IsInitializingElements()) {
                    return;
                }
                // Text belongs only to the layout, so the existing format is reused.
                InterlockedHelper.Or(ref _rawUpdateFlags, (long)RenderObjectUpdateFlags.Layout);
                Update();
            }
        }

        public bool WordWrap {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _wordWrap;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                if (_wordWrap == value) {
                    return;
                }
                _wordWrap = value;
                // Wrapping is applied to the layout on every render, so no rebuild bit is needed.
                Update();
            }
        }

        /// <summary>
        /// Each read of either reference builds a new calculation with no minimum or maximum (-1
        /// for both).
        /// </summary>
        public override LayoutVariable? AutoWidthReference => new AutoWidthCalculation(this);

        public override LayoutVariable? AutoHeightReference => new AutoHeightCalculation(this);

        protected override void ApplyThemeCore(IThemeResourceProvider provider) {
            _themeForeBrush = GetThemeBrush(provider, "fore");
            _themeBackBrush = GetThemeBrush(provider, "back");
            // The format takes the theme's font, so both are built again.
            Interlocked.Exchange(ref _rawUpdateFlags, -1L);
        }

        protected override bool RenderCore(DirtyAreaCollector collector) {
            IRenderer renderer = Renderer;
            D2D1DeviceContext context = renderer.GetDeviceContext();
            // A null ForeBrush falls back to the theme's brush at render time, so theme changes
            // apply without setting a property.
            D2D1Brush brush = _foreBrush ?? _themeForeBrush!;
            RenderBackground(context);
            Rect bounds = _bounds;
            // Exchange reads and clears the bits in one step. A setter that ORs in a bit after
            // this point keeps it for the next render instead of losing it.
            RenderObjectUpdateFlags flags = (RenderObjectUpdateFlags)Interlocked.Exchange(ref _rawUpdateFlags, 0);
            DWriteTextLayout layout;
            // Without the Layout bit, the cached layout is reused as it is. It can be null if the
            // text was empty at its last rebuild.
            if ((flags & RenderObjectUpdateFlags.Layout) != RenderObjectUpdateFlags.Layout) {
                layout = _layout;
            } else {
                DWriteTextFormat format;
                // Both bits must be set. FormatAndLayout satisfies this, and so does the -1 set by
                // construction or theme application.
                if ((flags & RenderObjectUpdateFlags.FormatAndLayout) == RenderObjectUpdateFlags.FormatAndLayout) {
                    format = TextFormatUtils.CreateTextFormat(_alignment, _fontSize);
                    DisposeHelper.SwapDispose(ref _format, format);
                } else {
                    format = _format;
                }
                // Empty or null text gets no layout. The null still replaces the cached layout, so
                // later renders without a Layout bit also skip drawing.
                if (string.IsNullOrEmpty(_text)) {
                    layout = null!;
                } else {
                    // The layout is built unbounded. The real limits are applied below on every
                    // render, so a resize needs no rebuild.
                    layout = SharedResources.DWriteFactory.CreateTextLayout(_text, format, float.PositiveInfinity, float.PositiveInfinity);
                }
                DisposeHelper.SwapDispose(ref _layout, layout);
            }
            // There is nothing to draw, but the background has already been rendered and the pass
            // still reports true.
            if (layout == null) {
                return true;
            }
            layout.MaxWidth = bounds.Width;
            layout.MaxHeight = bounds.Height;
            // EmergencyBreak wraps at words and also breaks a word that does not fit on one line.
            // NoWrap keeps all text on one line even when it overflows the bounds.
            layout.WordWrapping = _wordWrap ? DWriteWordWrapping.EmergencyBreak : DWriteWordWrapping.NoWrap;
            // ClearType is used only over a solid background; the token sets the mode back.
            using (StaticResources.enableClearType && _themeBackBrush is not null ? ClearTypeToken.TryEnterClearTypeMode(renderer, context, _themeBackBrush) : default) {
                // Drawing starts at the top-left of the bounds. Alignment inside that box comes
                // from the format.
                context.DrawTextLayout(new PointF(bounds.X, bounds.Y), layout, brush, D2D1DrawTextOptions.None);
            }
            return true;
        }

        public void Dispose() {
            // Releases the cached format. The null check covers a label whose format has never
            // been built.
            _format?.Dispose();
        }

        /// <summary>
        /// Computes a height from the label's text at a given width. Holding only a weak reference
        /// means a layout rule does not keep the label alive. minHeight and maxHeight default to
        /// -1, meaning unset.
        /// </summary>
        public sealed class AutoHeightCalculation : AbstractCalculation {
            private readonly WeakReference<Label> _reference;
            private readonly int _minHeight;
            private readonly int _maxHeight;
            public AutoHeightCalculation(WeakReference<Label> reference, int minHeight = -1, int maxHeight = -1) {
                _reference = reference;
                _minHeight = minHeight;
                _maxHeight = maxHeight;
            }
            public AutoHeightCalculation(Label element, int minHeight = -1, int maxHeight = -1)
                : this(new WeakReference<Label>(element), minHeight, maxHeight) {
            }

            /// <summary>
            /// The copy shares the same weak reference and bounds, so it resolves to the same
            /// label.
            /// </summary>
            public override AbstractCalculation Clone() {
                return new AutoHeightCalculation(_reference, _minHeight, _maxHeight);
            }

            /// <summary>
            /// Returns null once the label has been collected, leaving no context to evaluate.
            /// </summary>
            public override ICalculationContext? CreateContext() {
                return CalculationContext.TryCreate(_reference, _minHeight, _maxHeight);
            }

            /// <summary>
            /// Holds the label strongly for one evaluation and caches the first result. Later
            /// DoCalc calls return that result even when given a different width.
            /// </summary>
            private sealed class CalculationContext : ICalculationContext {
                private readonly Label _element;
                private readonly int _minHeight;
                private readonly int _maxHeight;
                private bool _calculated;
                private int _value;

                private CalculationContext(Label element, int minHeight, int maxHeight) {
                    _element = element;
                    _minHeight = minHeight;
                    _maxHeight = maxHeight;
                    _calculated = false;
                    _value = 0;
                }

                public static CalculationContext? TryCreate(WeakReference<Label> reference, int minHeight, int maxHeight) {
                    if (!reference.TryGetTarget(out Label? element)) {
                        return null;
                    }
                    return new CalculationContext(element, minHeight, maxHeight);
                }

                /// <summary>
                /// pPageRect is never read. The height depends only on the label's Width, which
                /// arrives as dependedValue.
                /// </summary>
                public bool DependPageRect => false;

                public UIElement DependedElement => _element;

                public LayoutProperty DependedProperty => LayoutProperty.Width;

                /// <summary>
                /// Lets the caller reuse a finished result; before the first DoCalc it reports 0
                /// and false.
                /// </summary>
                public bool TryGetResultIfCalculated(out int value) {
                    if (_calculated) {
                        value = _value;
                        return true;
                    }
                    value = 0;
                    return false;
                }

                public unsafe int DoCalc(Rect* pPageRect, int dependedValue) {
                    if (_calculated) {
                        return _value;
                    }
                    int newValue = DoCalc(_element, dependedValue);
                    _value = newValue;
                    _calculated = true;
                    return newValue;
                }

                /// <summary>
                /// Reads the label's fields directly rather than its cached render layout. It
                /// measures with a fresh layout that is disposed after use.
                /// </summary>
                private int DoCalc(Label element, int dependedValue) {
                    string? text = element._text;
                    // With nothing to measure, minHeight is returned when positive and 0
                    // otherwise. minHeight is not consulted once there is text to measure.
                    if (string.IsNullOrEmpty(text)) {
                        int minHeight = _minHeight;
                        if (minHeight <= 0) {
                            return 0;
                        }
                        return minHeight;
                    }
                    DWriteTextLayout? layout = TextFormatUtils.CreateTextLayout(text!, element._alignment, element._fontSize);
                    // A null layout from the helper is handled the same way as empty text.
                    if (layout == null) {
                        int minHeight = _minHeight;
                        if (minHeight <= 0) {
                            return 0;
                        }
                        return minHeight;
                    }
                    // The width this height depends on is set as the layout's limit before the
                    // metrics are read.
                    layout.MaxWidth = dependedValue;
                    float fHeight = layout.GetMetrics().Height;
                    int iHeight;
                    // Rounds up to a whole pixel. (int) truncates toward zero, and 32768 - fHeight
                    // is not negative here, so truncation floors it. For example, 20.3 gives
                    // 32747.7, which truncates to 32747, and 32768 - 32747 = 21; 20.0 stays 20.
                    if (fHeight <= 32768) {
                        iHeight = 32768 - (int)(32768 - fHeight);
                    } else {
                        iHeight = (int)(fHeight + 0.999999f);
                    }
                    layout.Dispose();

                    int maxHeight = _maxHeight;
                    // A negative maximum means no cap. Otherwise the result is the smaller of the
                    // measured height and maxHeight; for example, 45 with a cap of 30 gives 30.
                    if (maxHeight < 0) {
                        return iHeight;
                    }
                    if (iHeight >= maxHeight) {
                        return maxHeight;
                    }
                    return iHeight;
                }
            }
        }
        /// <summary>
        /// Works like AutoHeightCalculation with the axes swapped. The width is measured with the
        /// label's Height applied as the layout's maximum height.
        /// </summary>
        public sealed class AutoWidthCalculation : AbstractCalculation {
            private readonly WeakReference<Label> _dependRef;
            private readonly int _minWidth;
            private readonly int _maxWidth;

            public AutoWidthCalculation(WeakReference<Label> labelRef, int minWidth = -1, int maxWidth = -1) {
                _dependRef = labelRef;
                _minWidth = minWidth;
                _maxWidth = maxWidth;
            }
            public AutoWidthCalculation(Label label, int minWidth = -1, int maxWidth = -1)
                : this(new WeakReference<Label>(label), minWidth, maxWidth) {
            }

            /// <summary>
            /// Resolves the weak reference on each read and gives null after the label has been
            /// collected.
            /// </summary>
            public UIElement? DependedElement {
                get {
                    if (!_dependRef.TryGetTarget(out Label? label)) {
                        return null;
                    }
                    return label;
                }
            }

            public LayoutProperty DependedProperty => LayoutProperty.Height;

            public override AbstractCalculation Clone() {
                return new AutoWidthCalculation(_dependRef, _minWidth, _maxWidth);
            }

            public override ICalculationContext? CreateContext() {
                return CalculationContext.TryCreate(_dependRef, _minWidth, _maxWidth);
            }

            /// <summary>
            /// Follows the same rules as the height context. It is created only while the label is
            /// alive, computes once, then returns the stored value.
            /// </summary>
            private sealed class CalculationContext : ICalculationContext {

                private readonly Label _dependElement;
                private readonly int _minWidth;
                private readonly int _maxWidth;
                private bool _calculated;
                private int _value;

                private CalculationContext(Label depend, int minWidth, int maxWidth) {
                    _dependElement = depend;
                    _minWidth = minWidth;
                    _maxWidth = maxWidth;
                    _calculated = false;
                    _value = 0;
                }

                public static CalculationContext? TryCreate(WeakReference<Label> dependRef, int minWidth, int maxWidth) {
                    if (!dependRef.TryGetTarget(out Label? label)) {
                        return null;
                    }
                    return new CalculationContext(label, minWidth, maxWidth);
                }

                public bool DependPageRect => false;

                public UIElement DependedElement => _dependElement;

                public LayoutProperty DependedProperty => LayoutProperty.Height;

                public bool TryGetResultIfCalculated(out int value) {
                    if (_calculated) {
                        value = _value;
                        return true;
                    }
                    value = 0;
                    return false;
                }

                public unsafe int DoCalc(Rect* pPageRect, int dependedValue) {
                    if (_calculated) {
                        return _value;
                    }
                    int newValue = DoCalc(_dependElement, dependedValue);
                    _value = newValue;
                    _calculated = true;
                    return newValue;
                }

                /// <summary>
                /// Empty text, or a null layout from the helper, yields minWidth when it is
                /// positive and 0 otherwise.
                /// </summary>
                private int DoCalc(Label label, int dependedValue) {
                    string? text = label._text;
                    if (string.IsNullOrEmpty(text)) {
                        int minWidth = _minWidth;
                        if (minWidth <= 0) {
                            return 0;
                        }
                        return minWidth;
                    }
                    DWriteTextLayout? layout = TextFormatUtils.CreateTextLayout(text!, label._alignment, label._fontSize);
                    if (layout == null) {
                        int minWidth = _minWidth;
                        if (minWidth <= 0) {
                            return 0;
                        }
                        return minWidth;
                    }
                    // The height this width depends on limits the layout before its width metric
                    // is read.
                    layout.MaxHeight = dependedValue;
                    float fWidth = layout.GetMetrics().Width;
                    int iWidth;
                    // Uses the same round-up as the height case. For example, 12.5 becomes
                    // 32755.5, which truncates to 32755, and 32768 - 32755 = 13.
                    if (fWidth <= 32768) {
                        iWidth = 32768 - (int)(32768 - fWidth);
                    } else {
                        iWidth = (int)(fWidth + 0.999999f);
                    }
                    layout.Dispose();

                    int maxWidth = _maxWidth;
                    // A negative maxWidth leaves the width uncapped. Any non-negative value caps
                    // it, including a cap of 0.
                    if (maxWidth < 0) {
                        return iWidth;
                    }
                    if (iWidth >= maxWidth) {
                        return maxWidth;
                    }
                    return iWidth;
                }
            }
        }
    }
}
