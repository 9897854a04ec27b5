// Stand-in for ConcreteUI's list controls: the combo box with its drop-down list, the list box,
// the context menu, the tool tip, the pop-up panel and the scrollable element base.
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
using ConcreteUI.Window;

namespace ConcreteUI.Controls
{
    /// <summary>A list of items that change the element when they change.</summary>
    internal sealed class ItemList : Collection<string>
    {
        private readonly UIElement _owner;
        private readonly Action? _cleared;

        public ItemList(UIElement owner, Action? cleared = null)
        {
            _owner = owner;
            _cleared = cleared;
        }

        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            _owner.Update();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _owner.Update();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _cleared?.Invoke();
            _owner.Update();
        }

        protected override void SetItem(int index, string item)
        {
            base.SetItem(index, item);
            _owner.Update();
        }
    }

    /// <summary>A box that shows one of its items; a click opens the list to choose from.</summary>
    public sealed class ComboBox : TextElementBase, IMouseEvents
    {
        private readonly ItemList _items;
        private int _selectedIndex = -1;
        private string _text = string.Empty;
        private bool _hovered;

        public ComboBox(IRenderer renderer) : base(renderer, "app.combobox")
        {
            _items = new ItemList(this);
            Alignment = TextAlignment.MiddleLeft;
        }

        public IList<string> Items => _items;

        public event EventHandler? ItemClicked;
        public event EventHandler<DropdownListEventArgs>? RequestDropdownListOpening;

        /// <summary>The item shown, or -1 for none (then <see cref="Text"/> shows whatever was set).</summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value >= 0 && value < _items.Count ? value : -1;
                if (_selectedIndex >= 0)
                    _text = _items[_selectedIndex];
                Update();
            }
        }

        public override string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                Update();
            }
        }

        /// <summary>Chooses item <paramref name="index"/> as the user does.</summary>
        internal void ChooseItem(int index)
        {
            SelectedIndex = index;
            ItemClicked?.Invoke(this, EventArgs.Empty);
        }

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            if (!Enabled || args.Button != MouseButtons.Left || !Contains(args.Location) || _items.Count == 0)
                return;
            var list = new ComboBoxDropdownList(this);
            RequestDropdownListOpening?.Invoke(this, new DropdownListEventArgs(list));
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
            context.FillRectangle(bounds, !Enabled ? _backDisabledBrush : _hovered ? _backHoveredBrush : _backBrush);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _hovered ? _borderActiveBrush : _borderBrush, 1);
            DrawAlignedText(context, _text, new RectF(bounds.Left + 6, bounds.Top, bounds.Right - bounds.Height, bounds.Bottom), Enabled ? _foreBrush : _foreDisabledBrush);
            float arrowX = bounds.Right - bounds.Height / 2, arrowY = bounds.Top + bounds.Height / 2;
            context.DrawLine(new PointF(arrowX - 4, arrowY - 2), new PointF(arrowX, arrowY + 2), _foreBrush, 1.5f);
            context.DrawLine(new PointF(arrowX, arrowY + 2), new PointF(arrowX + 4, arrowY - 2), _foreBrush, 1.5f);
            return true;
        }
    }

    /// <summary>The open list of a combo box, shown over the page below it, or above it near the page's lower edge.</summary>
    public sealed class ComboBoxDropdownList : UIElement, IMouseEvents, IMouseScrollEvents, IOverlayElement
    {
        private readonly ComboBox _owner;
        private int _hoveredIndex = -1;
        private int _firstIndex;
        private D2D1Brush? _backBrush, _hoveredBrush, _foreBrush, _borderBrush;
        private DWriteTextFormat? _format;

        public ComboBoxDropdownList(ComboBox owner) : base(owner.Renderer, "app.combobox")
        {
            _owner = owner;
            int visible = Math.Min(owner.Items.Count, 8);
            int itemHeight = Math.Max(owner.Height, 20);
            SetLayoutVariableCore(LayoutProperty.Left, owner.GetLayoutReference(LayoutProperty.Left));
            SetLayoutVariableCore(LayoutProperty.Right, owner.GetLayoutReference(LayoutProperty.Right));
            SetLayoutVariableCore(LayoutProperty.Top, new PlacementVariable(owner, visible * itemHeight, itemHeight, true));
            SetLayoutVariableCore(LayoutProperty.Height, new PlacementVariable(owner, visible * itemHeight, itemHeight, false));
            _bounds = new Rect(owner.Left, owner.Bottom, owner.Right, owner.Bottom + visible * itemHeight);
            _firstIndex = Math.Max(0, Math.Min(owner.SelectedIndex, owner.Items.Count - visible));
        }

        private int ItemHeight => Math.Max(_owner.Height, 20);

        /// <summary>
        /// The list's top or height: below its box, or above it where its rows don't fit below and
        /// there is more room above; whole rows up to the page's edge at most, the wheel scrolls the rest.
        /// </summary>
        private sealed class PlacementVariable : LayoutVariable
        {
            private readonly ComboBox _owner;
            private readonly int _height, _itemHeight;
            private readonly bool _top;

            public PlacementVariable(ComboBox owner, int height, int itemHeight, bool top)
            {
                _owner = owner;
                _height = height;
                _itemHeight = itemHeight;
                _top = top;
            }

            internal override int Compute(LayoutEngine engine)
            {
                int ownerTop = engine.GetValue(_owner, LayoutProperty.Top), ownerBottom = engine.GetValue(_owner, LayoutProperty.Bottom);
                int below = engine.PageRect.Bottom - ownerBottom, above = ownerTop - engine.PageRect.Top;
                bool opensAbove = _height > below && above > below;
                int height = Math.Min(_height, (opensAbove ? above : below) / _itemHeight * _itemHeight);
                return !_top ? height : opensAbove ? ownerTop - height : ownerBottom;
            }
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _backBrush = GetThemeBrush(provider, "back");
            _hoveredBrush = GetThemeBrush(provider, "back.hovered");
            _foreBrush = GetThemeBrush(provider, "fore");
            _borderBrush = GetThemeBrush(provider, "border");
            _format = DWriteFactory.Shared.CreateTextFormat(provider.FontName, _owner.FontSize);
            _format.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _format.WordWrapping = DWriteWordWrapping.NoWrap;
        }

        private int IndexAt(PointF point)
        {
            if (!Contains(point))
                return -1;
            int index = _firstIndex + (int)((point.Y - Top) / ItemHeight);
            return index < _owner.Items.Count ? index : -1;
        }

        public void CloseOverlay()
        {
            if (Renderer is CoreWindow window)
                window.RemoveOverlayElement(this);
        }

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            int index = IndexAt(args.Location);
            CloseOverlay();
            if (index >= 0)
                _owner.ChooseItem(index);
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            int index = IndexAt(args.Location);
            if (index == _hoveredIndex)
                return;
            _hoveredIndex = index;
            Update();
        }

        public void OnMouseScroll(in MouseInteractEventArgs args)
        {
            int visible = Height / ItemHeight;
            _firstIndex = Math.Max(0, Math.Min(_owner.Items.Count - visible, _firstIndex - Math.Sign(args.Delta)));
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            context.FillRectangle(bounds, _backBrush);
            if (_format is not null)
            {
                int itemHeight = ItemHeight;
                for (int i = _firstIndex; i < _owner.Items.Count; i++)
                {
                    float top = bounds.Top + (i - _firstIndex) * itemHeight;
                    if (top >= bounds.Bottom)
                        break;
                    var row = new RectF(bounds.Left, top, bounds.Right, top + itemHeight);
                    if (i == _hoveredIndex)
                        context.FillRectangle(row, _hoveredBrush);
                    context.DrawText(_owner.Items[i], _format, new RectF(row.Left + 6, row.Top, row.Right - 6, row.Bottom), _foreBrush, D2D1DrawTextOptions.Clip);
                }
            }
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _borderBrush, 1);
            return true;
        }
    }

    public enum ListBoxMode
    {
        /// <summary>Items cannot be chosen.</summary>
        None,
        /// <summary>One item at most is checked: a pick is the one choice.</summary>
        Any,
        /// <summary>Any number of items can be checked.</summary>
        Some,
    }

    /// <summary>A list of items, each with a check box.</summary>
    public sealed class ListBox : ScrollableElementBase
    {
        private readonly ItemList _items;
        private readonly SortedSet<int> _checked = new SortedSet<int>();
        private DWriteTextFormat? _format;
        private D2D1Brush? _backBrush, _foreBrush, _borderBrush, _markBrush;

        public ListBox(IRenderer renderer) : base(renderer, "app.listbox")
        {
            // Clearing the items clears their checks too.
            _items = new ItemList(this, _checked.Clear);
        }

        public IList<string> Items => _items;

        public ListBoxMode Mode { get; set; } = ListBoxMode.Any;

        public float FontSize { get; set; } = 14f;

        /// <summary>Raised when the user checks or unchecks a row; a change made in code raises nothing.</summary>
        public event EventHandler? SelectedIndicesChanged;

        public int[] SelectedIndices => _checked.Where(i => i < _items.Count).ToArray();

        public string[] SelectedItems => SelectedIndices.Select(i => _items[i]).ToArray();

        private int _itemHeight;

        /// <summary>A row is as tall as a line of its text: callers size a list as that and 2 more a
        /// row, which leaves room for its border.</summary>
        private int ItemHeight => _itemHeight > 0 ? _itemHeight : (int)Math.Ceiling(FontSize * 1.6f);

        public void SetChecked(int index, bool value)
        {
            if (index < 0 || index >= _items.Count)
                return;
            bool changed;
            if (value)
            {
                if (Mode == ListBoxMode.Any)
                    _checked.Clear();
                changed = _checked.Add(index);
            }
            else
            {
                changed = _checked.Remove(index);
            }
            if (changed)
                Update();
        }

        /// <summary>Copies the checked items into <paramref name="buffer"/> from <paramref name="startIndex"/>.</summary>
        public void CopySelectedItemsToBuffer(string[] buffer, int startIndex, out int count)
        {
            string[] items = SelectedItems;
            count = Math.Min(items.Length, buffer.Length - startIndex);
            Array.Copy(items, 0, buffer, startIndex, count);
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            _backBrush = GetThemeBrush(provider, "back");
            _foreBrush = GetThemeBrush(provider, "fore");
            _borderBrush = GetThemeBrush(provider, "border");
            _markBrush = GetThemeBrush(provider, "mark");
            _format?.Dispose();
            _format = DWriteFactory.Shared.CreateTextFormat(provider.FontName, FontSize);
            _format.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _format.WordWrapping = DWriteWordWrapping.NoWrap;
            _itemHeight = (int)Math.Ceiling(GraphicsUtils.MeasureTextSizeF("Ag", _format).Height);
        }

        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            if (Mode == ListBoxMode.None || !Enabled || !ContentBounds.Contains(args.Location))
                return;
            int index = (int)((args.Y - ContentBounds.Top + ViewportPoint.Y) / ItemHeight);
            if (index < 0 || index >= _items.Count)
                return;
            SetChecked(index, !_checked.Contains(index));
            SelectedIndicesChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            Rect contentBounds = ContentBounds;
            SurfaceSize = new Size(contentBounds.Width, _items.Count * ItemHeight);
            if (_format is null)
                return true;
            int itemHeight = ItemHeight;
            for (int i = 0; i < _items.Count; i++)
            {
                float top = contentBounds.Top + i * itemHeight - ViewportPoint.Y;
                if (top + itemHeight < contentBounds.Top || top > contentBounds.Bottom)
                    continue;
                var box = RectF.FromXYWH(contentBounds.Left + 4, top + (itemHeight - 14) / 2f, 14, 14);
                context.FillRectangle(box, _checked.Contains(i) ? _markBrush : _backBrush);
                context.DrawRectangle(box, _borderBrush, 1);
                context.DrawText(_items[i], _format, new RectF(box.Right + 6, top, contentBounds.Right, top + itemHeight), _foreBrush, D2D1DrawTextOptions.Clip);
            }
            return true;
        }
    }

    /// <summary>A panel shown over the page with elements in it; a click outside closes it.</summary>
    public sealed class PopupPanel : UIElement, IContainerElement, IOverlayElement
    {
        private readonly List<UIElement> _children = new List<UIElement>();
        private D2D1Brush? _backBrush, _borderBrush;

        public PopupPanel(IRenderer renderer) : base(renderer, "app.popup")
        {
        }

        public IReadOnlyCollection<UIElement> Children => _children;

        public void AddChild(UIElement element)
        {
            element.Parent = this;
            _children.Add(element);
        }

        public void RenderChildBackground(UIElement child, D2D1DeviceContext context) => context.FillRectangle((RectF)child.Bounds, _backBrush);

        public void CloseOverlay()
        {
            if (Renderer is CoreWindow window)
                window.RemoveOverlayElement(this);
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _backBrush = GetThemeBrush(provider, "back");
            _borderBrush = GetThemeBrush(provider, "border");
            foreach (UIElement child in _children)
                child.ApplyTheme(provider);
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            context.FillRectangle((RectF)Bounds, _backBrush);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(Bounds, 1), _borderBrush, 1);
            return true;
        }
    }

    /// <summary>Shows a short text by the element the pointer rests on.</summary>
    public sealed class ToolTip
    {
        private readonly CoreWindow _window;
        private readonly Dictionary<UIElement, string> _tips = new Dictionary<UIElement, string>();
        private string? _current;
        private PointF _location;
        private PointF? _hiddenAt;
        private DWriteTextFormat? _format;
        private D2D1Brush? _backBrush, _foreBrush, _borderBrush;

        public ToolTip(CoreWindow window)
        {
            _window = window;
            ParentWindow = window;
            ControlWindow = window;
        }

        public CoreWindow ParentWindow { get; set; }

        public CoreWindow ControlWindow { get; set; }

        public void SetToolTip(UIElement element, string? text)
        {
            if (text is null)
                _tips.Remove(element);
            else
                _tips[element] = text;
        }

        /// <summary>Shows <paramref name="text"/> at the pointer now (null hides it).</summary>
        public void SetToolTip(string? text)
        {
            if (_current == text)
                return;
            _current = text;
            _location = _window.PointToClient(Control.MousePosition);
            _window.Invalidate();
        }

        internal void ApplyTheme(IThemeResourceProvider provider)
        {
            _format?.Dispose();
            _format = DWriteFactory.Shared.CreateTextFormat(provider.FontName, 13);
            provider.TryGetBrush("app.tooltip.back", out D2D1Brush back);
            provider.TryGetBrush("app.control.fore", out D2D1Brush fore);
            provider.TryGetBrush("app.control.border", out D2D1Brush border);
            (_backBrush, _foreBrush, _borderBrush) = (back, fore, border);
        }

        /// <summary>Hides the tip until the pointer moves away from <paramref name="location"/>.</summary>
        internal void Hide(PointF location)
        {
            _hiddenAt = null;
            OnMouseMove(location, null);
            _hiddenAt = location;
        }

        internal void OnMouseMove(PointF location, UIElement? element)
        {
            if (_hiddenAt == location)
                return;
            _hiddenAt = null;
            string? text = element is not null && _tips.TryGetValue(element, out string? tip) ? tip : null;
            if (text == _current)
                return;
            _current = text;
            _location = location;
            _window.Invalidate();
        }

        internal void RenderTip(D2D1DeviceContext context)
        {
            if (string.IsNullOrEmpty(_current) || _format is null)
                return;
            SizeF size = GraphicsUtils.MeasureTextSizeF(_current!, _format);
            float width = size.Width + 10, height = size.Height + 6, x = _location.X + 12, y = _location.Y + 16;
            // Kept inside the window: left of or above the pointer where it would run past an edge.
            Size area = _window.ClientSize;
            if (x + width > area.Width)
                x = Math.Max(0, _location.X - width - 4);
            if (y + height > area.Height)
                y = Math.Max(0, _location.Y - height - 4);
            var rect = RectF.FromXYWH(x, y, width, height);
            context.FillRectangle(rect, _backBrush);
            context.DrawRectangle(rect, _borderBrush, 1);
            context.DrawText(_current!, _format, new RectF(rect.Left + 5, rect.Top + 3, rect.Right, rect.Bottom), _foreBrush);
        }
    }

    public enum ScrollBarType
    {
        None,
        Vertical,
        AutoVertial,
    }

    /// <summary>
    /// An element with a border whose content may be taller than it: a vertical scroll bar at its
    /// right (always, or only when needed) moves the viewport over the content surface.
    /// </summary>
    public abstract class ScrollableElementBase : UIElement, IMouseEvents, IMouseScrollEvents, IDisposable
    {
        private const int ScrollBarWidth = 10;

        private Size _surfaceSize;
        private Point _viewportPoint;
        private bool _draggingThumb;
        private float _dragOffset;
        private bool _disposed;
        private D2D1Brush? _backBrush, _backDisabledBrush, _borderBrush;
        protected D2D1Brush? _scrollBarBackBrush, _scrollBarForeBrush, _scrollBarForeHoveredBrush, _scrollBarForePressedBrush;

        /// <summary>The theme keys scroll bars read when their element has none of its own.</summary>
        protected const string DefaultPrefixForScrollBar = "app.scrollbar";

        private readonly string _scrollBarPrefix;

        protected ScrollableElementBase(IRenderer renderer, string themePrefix) : this(renderer, themePrefix, themePrefix + ".scrollBar")
        {
        }

        protected ScrollableElementBase(IRenderer renderer, string themePrefix, string scrollBarThemePrefix) : base(renderer, themePrefix)
        {
            _scrollBarPrefix = scrollBarThemePrefix;
        }

        public bool IsDisposed => _disposed;

        public ScrollBarType ScrollBarType { get; set; } = ScrollBarType.AutoVertial;

        /// <summary>Whether a viewport at the end of the content stays there as the content grows.</summary>
        public bool StickBottom { get; set; }

        /// <summary>The size of the whole content.</summary>
        public Size SurfaceSize
        {
            get => _surfaceSize;
            set
            {
                if (_surfaceSize == value)
                    return;
                bool atBottom = _viewportPoint.Y >= Math.Max(0, _surfaceSize.Height - ContentBounds.Height);
                _surfaceSize = value;
                if (StickBottom && atBottom)
                    _viewportPoint = new Point(0, int.MaxValue / 2);
                ClampViewport();
                Update();
            }
        }

        /// <summary>Where the viewport's top left lies on the content.</summary>
        public Point ViewportPoint
        {
            get => _viewportPoint;
            set
            {
                var old = _viewportPoint;
                _viewportPoint = value;
                ClampViewport();
                if (old == _viewportPoint)
                    return;
                OnViewportPointChanged();
                Update();
            }
        }

        private bool HasScrollBar => ScrollBarType == ScrollBarType.Vertical ||
            ScrollBarType == ScrollBarType.AutoVertial && _surfaceSize.Height > Bounds.Height - 2;

        /// <summary>The part of the bounds the content is drawn in: inside the border, left of the scroll bar.</summary>
        public Rect ContentBounds
        {
            get
            {
                Rect bounds = Bounds;
                int right = HasScrollBar ? bounds.Right - 1 - ScrollBarWidth : bounds.Right - 1;
                return new Rect(bounds.Left + 1, bounds.Top + 1, Math.Max(bounds.Left + 1, right), Math.Max(bounds.Top + 1, bounds.Bottom - 1));
            }
        }

        private void ClampViewport()
        {
            int maxY = Math.Max(0, _surfaceSize.Height - ContentBounds.Height);
            _viewportPoint = new Point(0, Math.Max(0, Math.Min(maxY, _viewportPoint.Y)));
        }

        private D2D1Brush? GetScrollBarBrush(IThemeResourceProvider provider, string suffix)
            => provider.TryGetBrush(_scrollBarPrefix + suffix, out D2D1Brush own) ? own
            : provider.TryGetBrush(DefaultPrefixForScrollBar + suffix, out D2D1Brush shared) ? shared : null;

        public void ScrollToStart() => ViewportPoint = Point.Empty;

        public void ScrollToEnd() => ViewportPoint = new Point(0, int.MaxValue / 2);

        public void Scrolling(int delta) => ViewportPoint = new Point(0, _viewportPoint.Y + delta);

        public void ScrollingTo(int y) => ViewportPoint = new Point(0, y);

        public virtual void OnViewportPointChanged()
        {
        }

        protected virtual void OnContentBoundsChanged()
        {
        }

        protected virtual void OnScrollBarUpButtonClicked() => Scrolling(-40);

        protected virtual void OnScrollBarDownButtonClicked() => Scrolling(40);

        protected override void OnBoundsChanged()
        {
            ClampViewport();
            OnContentBoundsChanged();
        }

        protected virtual D2D1Brush? GetBackBrush() => _backBrush;

        protected virtual D2D1Brush? GetBackDisabledBrush() => _backDisabledBrush;

        protected virtual D2D1Brush? GetBorderBrush() => _borderBrush;

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _backBrush = GetThemeBrush(provider, "back");
            _backDisabledBrush = GetThemeBrush(provider, "back.disabled");
            _borderBrush = GetThemeBrush(provider, "border");
            _scrollBarBackBrush = GetScrollBarBrush(provider, ".back");
            _scrollBarForeBrush = GetScrollBarBrush(provider, ".fore");
            _scrollBarForeHoveredBrush = GetScrollBarBrush(provider, ".fore.hovered") ?? _scrollBarForeBrush;
            _scrollBarForePressedBrush = GetScrollBarBrush(provider, ".fore.pressed") ?? _scrollBarForeBrush;
        }

        private RectF ThumbBounds
        {
            get
            {
                Rect content = ContentBounds;
                if (!HasScrollBar || _surfaceSize.Height <= content.Height || content.Height <= 0)
                    return default;
                float height = Math.Max(20, content.Height * (float)content.Height / _surfaceSize.Height);
                float top = content.Top + (content.Height - height) * _viewportPoint.Y / Math.Max(1, _surfaceSize.Height - content.Height);
                return new RectF(content.Right, top, content.Right + ScrollBarWidth, top + height);
            }
        }

        public virtual void OnMouseScroll(in MouseInteractEventArgs args)
        {
            if (args.Delta > 0)
                OnScrollBarUpButtonClicked();
            else if (args.Delta < 0)
                OnScrollBarDownButtonClicked();
        }

        public virtual void OnMouseDown(in MouseInteractEventArgs args)
        {
            RectF thumb = ThumbBounds;
            if (!thumb.IsEmpty && thumb.Contains(args.Location))
            {
                _draggingThumb = true;
                _dragOffset = args.Y - thumb.Top;
            }
        }

        public virtual void OnMouseUp(in MouseInteractEventArgs args) => _draggingThumb = false;

        public virtual void OnMouseMove(in MouseInteractEventArgs args)
        {
            if (!_draggingThumb)
                return;
            Rect content = ContentBounds;
            RectF thumb = ThumbBounds;
            float range = content.Height - thumb.Height;
            if (range > 0)
                ViewportPoint = new Point(0, (int)((args.Y - _dragOffset - content.Top) / range * (_surfaceSize.Height - content.Height)));
        }

        protected sealed override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            context.FillRectangle(bounds, Enabled ? GetBackBrush() : GetBackDisabledBrush() ?? GetBackBrush());
            Rect content = ContentBounds;
            context.PushAxisAlignedClip((RectF)content, D2D1AntialiasMode.Aliased);
            RenderContent(collector);
            context.PopAxisAlignedClip();
            if (HasScrollBar)
            {
                context.FillRectangle(new RectF(content.Right, content.Top, content.Right + ScrollBarWidth, content.Bottom), _scrollBarBackBrush);
                RectF thumb = ThumbBounds;
                if (!thumb.IsEmpty)
                    context.FillRectangle(new RectF(thumb.Left + 2, thumb.Top, thumb.Right - 2, thumb.Bottom), _draggingThumb ? _scrollBarForePressedBrush : _scrollBarForeBrush);
            }
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), GetBorderBrush(), 1);
            return true;
        }

        /// <summary>Draws the content inside <see cref="ContentBounds"/>, moved up by the viewport.</summary>
        protected abstract bool RenderContent(DirtyAreaCollector collector);

        protected virtual void DisposeCore(bool disposing)
        {
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace ConcreteUI.Controls.ContextMenu
{
    /// <summary>An item of a context menu.</summary>
    public sealed class ContextMenuItem
    {
        public ContextMenuItem(string text) => Text = text;

        public string Text { get; set; }

        public bool Enabled { get; set; } = true;

        public object? Tag { get; set; }

        public event EventHandler? Click;

        internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}

namespace ConcreteUI.Controls
{
    using ContextMenuItem = ConcreteUI.Controls.ContextMenu.ContextMenuItem;

    /// <summary>A context menu shown over the page at a point; a click on an item raises its Click.</summary>
    public sealed class ContextMenuPopup : UIElement, IMouseEvents, IOverlayElement
    {
        private const int ItemHeight = 26;

        private ContextMenuItem[] _items = Array.Empty<ContextMenuItem>();
        private int _hoveredIndex = -1;
        private DWriteTextFormat? _format;
        private D2D1Brush? _backBrush, _hoveredBrush, _foreBrush, _foreDisabledBrush, _borderBrush;

        public ContextMenuPopup(IRenderer renderer) : base(renderer, "app.contextmenu")
        {
        }

        internal void Open(ContextMenuItem[] items, Point location)
        {
            _items = items.Where(item => item is not null).ToArray();
            _hoveredIndex = -1;
            int width = 160;
            if (_format is not null)
            {
                foreach (ContextMenuItem item in _items)
                    width = Math.Max(width, GraphicsUtils.MeasureTextWidthAsInt(item.Text, _format) + 32);
            }
            int height = _items.Length * ItemHeight + 4, x = location.X, y = location.Y;
            // Kept inside the window: left of or above the pointer where it would run past an edge.
            if (Renderer is CoreWindow window)
            {
                if (x + width > window.ClientSize.Width)
                    x = Math.Max(0, x - width);
                if (y + height > window.ClientSize.Height)
                    y = Math.Max(0, y - height);
            }
            var bounds = Rect.FromXYWH(x, y, width, height);
            for (int i = 0; i < 6; i++)
                SetLayoutVariableCore((LayoutProperty)i, null);
            SetLayoutVariableCore(LayoutProperty.Left, LayoutVariable.Fixed(bounds.Left));
            SetLayoutVariableCore(LayoutProperty.Top, LayoutVariable.Fixed(bounds.Top));
            SetLayoutVariableCore(LayoutProperty.Width, LayoutVariable.Fixed(bounds.Width));
            SetLayoutVariableCore(LayoutProperty.Height, LayoutVariable.Fixed(bounds.Height));
            Bounds = bounds;
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            _backBrush = GetThemeBrush(provider, "back");
            _hoveredBrush = GetThemeBrush(provider, "back.hovered");
            _foreBrush = GetThemeBrush(provider, "fore");
            _foreDisabledBrush = GetThemeBrush(provider, "fore.disabled");
            _borderBrush = GetThemeBrush(provider, "border");
            _format?.Dispose();
            _format = DWriteFactory.Shared.CreateTextFormat(provider.FontName, 14);
            _format.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _format.WordWrapping = DWriteWordWrapping.NoWrap;
        }

        private int IndexAt(PointF point) => Contains(point) ? Math.Min(_items.Length - 1, (int)((point.Y - Top - 2) / ItemHeight)) : -1;

        public void CloseOverlay()
        {
            if (Renderer is CoreWindow window)
                window.RemoveOverlayElement(this);
        }

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            int index = IndexAt(args.Location);
            if (index >= 0 && !_items[index].Enabled)
                return;
            CloseOverlay();
            if (index >= 0)
                _items[index].OnClick();
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            int index = IndexAt(args.Location);
            if (index == _hoveredIndex)
                return;
            _hoveredIndex = index;
            Update();
        }

        protected override bool RenderCore(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            RectF bounds = Bounds;
            context.FillRectangle(bounds, _backBrush);
            context.DrawRectangle(GraphicsUtils.AdjustRectangleFAsBorderBounds(bounds, 1), _borderBrush, 1);
            if (_format is null)
                return true;
            for (int i = 0; i < _items.Length; i++)
            {
                var row = new RectF(bounds.Left + 2, bounds.Top + 2 + i * ItemHeight, bounds.Right - 2, bounds.Top + 2 + (i + 1) * ItemHeight);
                if (i == _hoveredIndex && _items[i].Enabled)
                    context.FillRectangle(row, _hoveredBrush);
                context.DrawText(_items[i].Text, _format, new RectF(row.Left + 12, row.Top, row.Right, row.Bottom), _items[i].Enabled ? _foreBrush : _foreDisabledBrush, D2D1DrawTextOptions.Clip);
            }
            return true;
        }
    }
}
