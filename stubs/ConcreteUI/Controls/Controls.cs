// Stand-in for ConcreteUI's controls, written for this program on the element replacement: they
// draw with the theme's brushes under their prefix and take the mouse and the keyboard.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

namespace ConcreteUI.Controls
{
    public enum TextAlignment
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }

    /// <summary>An element that takes the mouse wheel.</summary>
    public interface IMouseScrollEvents
    {
        void OnMouseScroll(in MouseInteractEventArgs args);
    }

    /// <summary>An element shown over the page that closes on a click outside it.</summary>
    public interface IOverlayElement
    {
        void CloseOverlay();
    }

    /// <summary>An element told when it gets or loses the keyboard focus.</summary>
    public interface IFocusable
    {
        void OnFocusChanged(bool focused);
    }

    public sealed class TextChangingEventArgs : CancelableEventArgs
    {
        public TextChangingEventArgs(string text) => Text = text;

        /// <summary>The text about to be put in; a handler may change it.</summary>
        public string Text { get; set; }
    }

    public delegate void TextChangingEventHandler(object sender, TextChangingEventArgs e);

    public sealed class DropdownListEventArgs : EventArgs
    {
        public DropdownListEventArgs(ComboBoxDropdownList dropdownList) => DropdownList = dropdownList;

        public ComboBoxDropdownList DropdownList { get; }
    }

    /// <summary>The window's text input context (IME on Windows; typed characters come straight
    /// through the window here).</summary>
    public sealed class InputMethod : IDisposable
    {
        public InputMethod(IRenderer window) => Window = window;

        public IRenderer Window { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>An element that draws a line of text in a box.</summary>
    public abstract class TextElementBase : UIElement
    {
        private string _text = string.Empty;
        private float _fontSize = 14f;
        private DWriteTextFormat? _format;
        protected D2D1Brush? _backBrush, _backHoveredBrush, _backPressedBrush, _backDisabledBrush;
        protected D2D1Brush? _borderBrush, _borderActiveBrush, _foreBrush, _foreDisabledBrush;
        protected string FontName = "Segoe UI";

        protected TextElementBase(IRenderer renderer, string themePrefix) : base(renderer, themePrefix)
        {
        }

        public virtual string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                Update();
            }
        }

        public float FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                _format?.Dispose();
                _format = null;
                Update();
            }
        }

        public TextAlignment Alignment { get; set; } = TextAlignment.MiddleCenter;

        protected DWriteTextFormat Format
        {
            get
            {
                if (_format is not null)
                    return _format;
                var format = DWriteFactory.Shared.CreateTextFormat(FontName, _fontSize);
                format.WordWrapping = DWriteWordWrapping.NoWrap;
                return _format = format;
            }
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            FontName = provider.FontName;
            _format?.Dispose();
            _format = null;
            _backBrush = GetThemeBrush(provider, "back");
            _backHoveredBrush = GetThemeBrush(provider, "back.hovered");
            _backPressedBrush = GetThemeBrush(provider, "back.pressed");
            _backDisabledBrush = GetThemeBrush(provider, "back.disabled");
            _borderBrush = GetThemeBrush(provider, "border");
            _borderActiveBrush = GetThemeBrush(provider, "border.active");
            _foreBrush = GetThemeBrush(provider, "fore");
            _foreDisabledBrush = GetThemeBrush(provider, "fore.disabled");
        }

        public override LayoutVariable? AutoHeightReference => LayoutVariable.Fixed((int)Math.Ceiling(new DWriteTextLayout("Ag", Format, float.PositiveInfinity, float.PositiveInfinity).GetMetrics().Height) + 12);

        public override LayoutVariable? AutoWidthReference => LayoutVariable.Fixed(GraphicsUtils.MeasureTextWidthAsInt(_text, Format) + 24);

        /// <summary>Draws <paramref name="text"/> in <paramref name="rect"/> as <see cref="Alignment"/> says.</summary>
        protected void DrawAlignedText(D2D1DeviceContext context, string text, in RectF rect, D2D1Brush? brush)
        {
            using DWriteTextLayout layout = DWriteFactory.Shared.CreateTextLayout(text, Format, Math.Max(rect.Width, 0), Math.Max(rect.Height, 0));
            TextAlignment alignment = Alignment;
            layout.TextAlignment = ((int)alignment % 3) switch { 0 => DWriteTextAlignment.Leading, 1 => DWriteTextAlignment.Center, _ => DWriteTextAlignment.Trailing };
            layout.ParagraphAlignment = ((int)alignment / 3) switch { 0 => DWriteParagraphAlignment.Near, 1 => DWriteParagraphAlignment.Center, _ => DWriteParagraphAlignment.Far };
            context.DrawTextLayout(rect.Location, layout, brush, D2D1DrawTextOptions.Clip);
        }
    }

    /// <summary>A push button; <see cref="Click"/> is raised when the mouse is released over it.</summary>
    public class Button : TextElementBase, IMouseEvents
    {
        private bool _hovered;
        private bool _pressed;

        public Button(IRenderer renderer) : this(renderer, "app.button")
        {
        }

        public Button(IRenderer renderer, string themePrefix) : base(renderer, themePrefix)
        {
        }

        public event MouseInteractEventHandler? Click;

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
                return;
            _pressed = true;
            Update();
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            bool click = _pressed && Enabled && Contains(args.Location);
            _pressed = false;
            Update();
            if (click)
                Click?.Invoke(this, args);
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            bool hovered = Contains(args.Location);
            if (hovered == _hovered)
                return;
            _hovered = hovered;
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            RenderBackground(context);
            D2D1Brush? back = !Enabled ? _backDisabledBrush : _pressed ? _backPressedBrush : _hovered ? _backHoveredBrush : _backBrush;
            context.FillRectangle(bounds, back);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _hovered ? _borderActiveBrush : _borderBrush, 1);
            DrawAlignedText(context, Text, bounds, Enabled ? _foreBrush : _foreDisabledBrush);
            return true;
        }
    }

    /// <summary>A button drawn as a text only.</summary>
    public sealed class TextButton : Button
    {
        public TextButton(IRenderer renderer) : base(renderer, "app.textbutton")
        {
        }
    }

    /// <summary>A square button drawn with a font icon.</summary>
    public sealed class FontIconButton : UIElement, IMouseEvents
    {
        private bool _hovered;
        private bool _pressed;
        private D2D1Brush? _foreBrush, _hoveredBrush, _pressedBrush;

        public FontIconButton(IRenderer renderer) : base(renderer, "app.control")
        {
        }

        public FontIcon? Icon { get; set; }

        public event MouseInteractEventHandler? Click;

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _foreBrush = GetThemeBrush(provider, "button");
            _hoveredBrush = GetThemeBrush(provider, "button.hovered");
            _pressedBrush = GetThemeBrush(provider, "button.pressed");
        }

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
            _pressed = args.Button == MouseButtons.Left;
            Update();
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            bool click = _pressed && Enabled && Contains(args.Location);
            _pressed = false;
            Update();
            if (click)
                Click?.Invoke(this, args);
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            bool hovered = Contains(args.Location);
            if (hovered == _hovered)
                return;
            _hovered = hovered;
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RenderBackground(context);
            Icon?.Render(context, (RectF)Bounds, _pressed ? _pressedBrush : _hovered ? _hoveredBrush : _foreBrush);
            return true;
        }
    }

    /// <summary>A box that is checked and unchecked by a click.</summary>
    public sealed class CheckBox : TextElementBase, IMouseEvents
    {
        private bool _checked;
        private bool _hovered;
        private D2D1Brush? _markBrush;

        public CheckBox(IRenderer renderer) : base(renderer, "app.checkbox")
        {
            Alignment = TextAlignment.MiddleLeft;
        }

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
                Update();
            }
        }

        public event EventHandler? CheckedChanged;

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            _markBrush = GetThemeBrush(provider, "mark");
        }

        public override LayoutVariable? AutoWidthReference => LayoutVariable.Fixed(GraphicsUtils.MeasureTextWidthAsInt(Text, Format) + 28);

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            if (Enabled && args.Button == MouseButtons.Left && Contains(args.Location))
                Checked = !Checked;
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            bool hovered = Contains(args.Location);
            if (hovered == _hovered)
                return;
            _hovered = hovered;
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            RenderBackground(context);
            float size = Math.Min(16, bounds.Height);
            var box = RectF.FromXYWH(bounds.Left + 1, bounds.Top + (bounds.Height - size) / 2, size, size);
            context.FillRectangle(box, _checked ? _markBrush : _backBrush);
            context.DrawRectangle(box, _hovered ? _borderActiveBrush : _borderBrush, 1);
            if (_checked)
            {
                context.DrawLine(new PointF(box.Left + 3, box.Top + size / 2), new PointF(box.Left + size / 2.5f, box.Bottom - 4), _backBrush, 2);
                context.DrawLine(new PointF(box.Left + size / 2.5f, box.Bottom - 4), new PointF(box.Right - 3, box.Top + 3), _backBrush, 2);
            }
            DrawAlignedText(context, Text, new RectF(box.Right + 6, bounds.Top, bounds.Right, bounds.Bottom), Enabled ? _foreBrush : _foreDisabledBrush);
            return true;
        }
    }

    /// <summary>A progress bar from 0 to <see cref="Maximum"/>.</summary>
    public sealed class ProgressBar : UIElement
    {
        private float _value;
        private D2D1Brush? _backBrush, _foreBrush, _borderBrush;

        public ProgressBar(IRenderer renderer) : base(renderer, "app.progressbar")
        {
        }

        public float Maximum { get; set; } = 100f;

        public float Value
        {
            get => _value;
            set
            {
                _value = Math.Max(0, Math.Min(Maximum, value));
                Update();
            }
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _backBrush = GetThemeBrush(provider, "back");
            _foreBrush = GetThemeBrush(provider, "fore") ?? GetThemeBrush(provider, "border.active");
            _borderBrush = GetThemeBrush(provider, "border");
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            context.FillRectangle(bounds, _backBrush);
            float width = Maximum <= 0 ? 0 : bounds.Width * _value / Maximum;
            context.FillRectangle(new RectF(bounds.Left, bounds.Top, bounds.Left + width, bounds.Bottom), _foreBrush);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _borderBrush, 1);
            return true;
        }
    }
}
