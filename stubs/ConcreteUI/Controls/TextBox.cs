// Stand-in for ConcreteUI's text box: typing, caret and selection, the clipboard, and the events
// the program listens to.
using System;
using System.Drawing;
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
    public sealed class TextBox : TextElementBase, IMouseEvents, IKeyEvents, ICharacterEvents, IFocusable, ICursorPredicator
    {
        private int _caretIndex;
        private int _selectionStart = -1;
        private bool _focused;
        private bool _selecting;
        private D2D1Brush? _selectionBackBrush, _selectionForeBrush, _watermarkBrush;

        public TextBox(IRenderer renderer, InputMethod? inputMethod) : base(renderer, "app.textbox")
        {
            Alignment = TextAlignment.MiddleLeft;
        }

        public event KeyEventHandler? KeyDown;
        public event KeyEventHandler? KeyUp;
        public event TextChangingEventHandler? TextChanging;
        public event EventHandler? TextChanged;
        public event MouseInteractEventHandler? RequestContextMenu;

        public string? Watermark { get; set; }

        public bool MultiLine { get; set; }

        /// <summary>Whether an input method may compose text here; this stand-in types plain keys either way.</summary>
        public bool IMEEnabled { get; set; } = true;

        /// <summary>The character shown for each character typed; '\0' shows the text itself.</summary>
        public char PasswordChar { get; set; }

        private string ShownText => PasswordChar == '\0' ? Text : new string(PasswordChar, Text.Length);

        public Cursor? PredicatedCursor => Cursors.IBeam;

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value ?? string.Empty;
                _caretIndex = Math.Min(_caretIndex, base.Text.Length);
                _selectionStart = -1;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int CaretIndex
        {
            get => _caretIndex;
            set
            {
                _caretIndex = Math.Max(0, Math.Min(Text.Length, value));
                _selectionStart = -1;
                Update();
            }
        }

        public bool HasSelection => _selectionStart >= 0 && _selectionStart != _caretIndex;

        private (int Start, int Length) Selection => HasSelection
            ? (Math.Min(_selectionStart, _caretIndex), Math.Abs(_selectionStart - _caretIndex))
            : (_caretIndex, 0);

        public string SelectedText
        {
            get
            {
                var (start, length) = Selection;
                return Text.Substring(start, length);
            }
        }

        public override LayoutVariable? AutoHeightReference => MultiLine ? null : base.AutoHeightReference;

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            _selectionBackBrush = GetThemeBrush(provider, "selection.back");
            _selectionForeBrush = GetThemeBrush(provider, "selection.fore");
            _watermarkBrush = GetThemeBrush(provider, "watermark") ?? GetThemeBrush(provider, "fore.description");
        }

        /// <summary>Puts <paramref name="text"/> in place of the selection, as the TextChanging
        /// handlers allow.</summary>
        private void ReplaceSelection(string text)
        {
            var (start, length) = Selection;
            string newText = Text.Substring(0, start) + text + Text.Substring(start + length);
            var args = new TextChangingEventArgs(newText);
            TextChanging?.Invoke(this, args);
            if (args.IsCanceled)
                return;
            int caret = start + text.Length;
            if (args.Text != newText)
                caret = Math.Min(args.Text.Length, caret);
            base.Text = args.Text;
            _selectionStart = -1;
            _caretIndex = caret;
            TextChanged?.Invoke(this, EventArgs.Empty);
            Update();
        }

        public void SelectAll()
        {
            _selectionStart = 0;
            _caretIndex = Text.Length;
            Update();
        }

        public void RemoveSelection()
        {
            if (HasSelection)
                ReplaceSelection(string.Empty);
        }

        public void Copy()
        {
            if (HasSelection)
                Clipboard.SetText(SelectedText);
        }

        public void Cut()
        {
            if (!HasSelection)
                return;
            Copy();
            RemoveSelection();
        }

        public void Paste()
        {
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            if (!MultiLine)
                text = text.Replace("\r", string.Empty).Replace("\n", string.Empty);
            if (text.Length > 0)
                ReplaceSelection(text);
        }

        public void OnCharacterInput(char character)
        {
            if (!Enabled || char.IsControl(character) && !(MultiLine && character == '\r'))
                return;
            ReplaceSelection(character == '\r' ? "\n" : character.ToString());
        }

        public void OnKeyDown(KeyEventArgs args)
        {
            KeyDown?.Invoke(this, args);
            if (args.Handled || !Enabled)
                return;
            bool shift = args.Shift;
            void Move(int index)
            {
                if (shift && _selectionStart < 0)
                    _selectionStart = _caretIndex;
                else if (!shift)
                    _selectionStart = -1;
                _caretIndex = Math.Max(0, Math.Min(Text.Length, index));
                Update();
            }
            switch (args.KeyCode)
            {
                case Keys.Left:
                    Move(_caretIndex - 1);
                    break;
                case Keys.Right:
                    Move(_caretIndex + 1);
                    break;
                case Keys.Home:
                    Move(0);
                    break;
                case Keys.End:
                    Move(Text.Length);
                    break;
                case Keys.Back:
                    if (!HasSelection && _caretIndex > 0)
                    {
                        _selectionStart = _caretIndex - 1;
                    }
                    RemoveSelection();
                    break;
                case Keys.Delete:
                    if (!HasSelection && _caretIndex < Text.Length)
                        _selectionStart = _caretIndex + 1;
                    RemoveSelection();
                    break;
                case Keys.A when args.Control:
                    SelectAll();
                    break;
                case Keys.C when args.Control:
                    Copy();
                    break;
                case Keys.X when args.Control:
                    Cut();
                    break;
                case Keys.V when args.Control:
                    Paste();
                    break;
                default:
                    return;
            }
            args.Handled = true;
        }

        public void OnKeyUp(KeyEventArgs args) => KeyUp?.Invoke(this, args);

        public void OnFocusChanged(bool focused)
        {
            _focused = focused;
            Update();
        }

        private int IndexAt(float x)
        {
            RectF bounds = Bounds;
            using DWriteTextLayout layout = DWriteFactory.Shared.CreateTextLayout(ShownText, Format);
            DWriteHitTestMetrics hit = layout.HitTestPoint(x - bounds.Left - 4, layout.LineHeight / 2, out bool trailing, out _);
            return Math.Min(Text.Length, (int)hit.TextPosition + (trailing ? 1 : 0));
        }

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
            if (args.Button == MouseButtons.Right)
                return;
            _caretIndex = IndexAt(args.X);
            _selectionStart = _caretIndex;
            _selecting = true;
            Update();
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            _selecting = false;
            if (args.Button == MouseButtons.Right && Contains(args.Location))
                RequestContextMenu?.Invoke(this, args);
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            if (!_selecting)
                return;
            _caretIndex = IndexAt(args.X);
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            context.FillRectangle(bounds, Enabled ? _backBrush : _backDisabledBrush);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _focused ? _borderActiveBrush : _borderBrush, 1);
            var inner = new RectF(bounds.Left + 4, bounds.Top + 2, bounds.Right - 4, bounds.Bottom - 2);
            context.PushAxisAlignedClip(inner, D2D1AntialiasMode.Aliased);
            string text = ShownText;
            if (text.Length == 0 && !_focused && !string.IsNullOrEmpty(Watermark))
            {
                DrawAlignedText(context, Watermark!, inner, _watermarkBrush);
            }
            else
            {
                using DWriteTextLayout layout = DWriteFactory.Shared.CreateTextLayout(text, Format, MultiLine ? inner.Width : float.PositiveInfinity, inner.Height);
                layout.WordWrapping = MultiLine ? DWriteWordWrapping.Wrap : DWriteWordWrapping.NoWrap;
                layout.ParagraphAlignment = MultiLine ? DWriteParagraphAlignment.Near : DWriteParagraphAlignment.Center;
                var (start, length) = Selection;
                if (length > 0)
                {
                    foreach (DWriteHitTestMetrics box in layout.HitTestTextRange((uint)start, (uint)length, inner.Left, inner.Top))
                        context.FillRectangle(RectF.FromXYWH(box.Left, box.Top, box.Width, box.Height), _selectionBackBrush);
                    layout.SetDrawingEffect(_selectionForeBrush, new DWriteTextRange((uint)start, (uint)length));
                }
                context.DrawTextLayout(inner.Location, layout, Enabled ? _foreBrush : _foreDisabledBrush);
                if (_focused)
                {
                    DWriteHitTestMetrics[] caret = layout.HitTestTextRange((uint)Math.Max(0, _caretIndex - 1), _caretIndex > 0 ? 1u : 0u, inner.Left, inner.Top);
                    float x = caret.Length > 0 ? caret[0].Left + caret[0].Width : inner.Left;
                    float top = caret.Length > 0 ? caret[0].Top : inner.Top + (inner.Height - layout.LineHeight) / 2;
                    context.DrawLine(new PointF(x, top), new PointF(x, top + layout.LineHeight), _foreBrush, 1);
                }
            }
            context.PopAxisAlignedClip();
            return true;
        }
    }
}
