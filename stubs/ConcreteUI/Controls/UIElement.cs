// Stand-in for ConcreteUI's element model: elements of a window, each with a theme prefix, a
// layout, bounds worked out by the layout engine, and a way to draw itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Layout;
using ConcreteUI.Theme;

namespace ConcreteUI.Graphics
{
    /// <summary>What elements are drawn by: their window.</summary>
    public interface IRenderer
    {
        /// <summary>The context of the frame being drawn.</summary>
        D2D1DeviceContext GetDeviceContext();

        /// <summary>Whether the window is still making its elements (before the first layout).</summary>
        bool IsInitializingElements();

        IThemeResourceProvider? GetThemeResourceProvider();

        Controls.ToolTip? GetToolTip();

        /// <summary>The width of thin lines (borders), in pixels.</summary>
        float GetBaseLineWidth();

        /// <summary>Draws what lies behind <paramref name="element"/>.</summary>
        void RenderElementBackground(Controls.UIElement element, D2D1DeviceContext context);

        /// <summary>Asks for <paramref name="element"/> to be drawn again.</summary>
        void Update(Controls.UIElement element);
    }

    /// <summary>Collects the parts of a frame that changed. Here every frame is drawn whole, so
    /// it only keeps what was marked.</summary>
    public sealed class DirtyAreaCollector
    {
        public static DirtyAreaCollector Empty { get; } = new DirtyAreaCollector(true);

        private readonly List<RectF> _areas = new List<RectF>();
        private bool _presentAll;

        private DirtyAreaCollector(bool isEmptyInstance) => IsEmptyInstance = isEmptyInstance;

        /// <summary>The instance that collects nothing (used when a frame is drawn whole).</summary>
        public bool IsEmptyInstance { get; }

        public void MarkAsDirty(in Rect rect) => MarkAsDirty((RectF)rect);

        public void MarkAsDirty(in RectF rect)
        {
            if (!IsEmptyInstance)
                _areas.Add(rect);
        }

        public void UsePresentAllModeOnce() => _presentAll = true;

        public bool HasAnyDirtyArea() => _presentAll || _areas.Count > 0;
    }
}

namespace ConcreteUI.Controls
{
    /// <summary>A mouse event at <see cref="Location"/> (in window coordinates).</summary>
    public readonly struct MouseInteractEventArgs
    {
        public MouseInteractEventArgs(PointF location, MouseButtons button = MouseButtons.None, int delta = 0)
        {
            Location = location;
            Button = button;
            Delta = delta;
        }

        public PointF Location { get; }

        public float X => Location.X;

        public float Y => Location.Y;

        public MouseButtons Button { get; }

        public int Delta { get; }
    }

    /// <summary>An element that takes the mouse events in its bounds.</summary>
    public interface IMouseEvents
    {
        void OnMouseDown(in MouseInteractEventArgs args);

        void OnMouseUp(in MouseInteractEventArgs args);

        void OnMouseMove(in MouseInteractEventArgs args);
    }

    /// <summary>An element that takes every mouse event of its page.</summary>
    public interface IGlobalMouseEvents
    {
        void OnMouseDown(in MouseInteractEventArgs args);

        void OnMouseUp(in MouseInteractEventArgs args);

        void OnMouseMove(in MouseInteractEventArgs args);
    }

    /// <summary>An element that takes the keyboard while it has the focus.</summary>
    public interface IKeyEvents
    {
        void OnKeyDown(KeyEventArgs args);

        void OnKeyUp(KeyEventArgs args);
    }

    /// <summary>An element that takes typed characters while it has the focus.</summary>
    public interface ICharacterEvents
    {
        void OnCharacterInput(char character);
    }

    /// <summary>An element that tells the cursor to show over it.</summary>
    public interface ICursorPredicator
    {
        Cursor? PredicatedCursor { get; }
    }

    /// <summary>An element that holds others.</summary>
    public interface IContainerElement
    {
        IReadOnlyCollection<UIElement> Children { get; }

        void RenderChildBackground(UIElement child, D2D1DeviceContext context);
    }

    public class CancelableEventArgs : EventArgs
    {
        public bool IsCanceled { get; private set; }

        public void Cancel() => IsCanceled = true;
    }

    /// <summary>
    /// An element of a window: its bounds come from its layout variables, its look from the theme
    /// under its prefix.
    /// </summary>
    public abstract class UIElement
    {
        public delegate void MouseInteractEventHandler(UIElement sender, in MouseInteractEventArgs args);

        private readonly IRenderer _renderer;
        private readonly LayoutVariable?[] _variables = new LayoutVariable?[6];
        private readonly string _themePrefix;
        protected Rect _bounds;
        private bool _enabled = true;
        private bool _needRefresh = true;

        protected UIElement(IRenderer renderer, string themePrefix)
        {
            _renderer = renderer;
            _themePrefix = themePrefix ?? string.Empty;
        }

        public IRenderer Renderer => _renderer;

        public string ThemePrefix => _themePrefix;

        public UIElement? Parent { get; set; }

        public object? Tag { get; set; }

        public Rect Bounds
        {
            get => _bounds;
            set
            {
                if (_bounds == value)
                    return;
                _bounds = value;
                OnBoundsChanged();
                Update();
            }
        }

        /// <summary>The left of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Left
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Left));
            set => SetLayoutVariableCore(LayoutProperty.Left, value.Variable);
        }

        /// <summary>The top of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Top
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Top));
            set => SetLayoutVariableCore(LayoutProperty.Top, value.Variable);
        }

        /// <summary>The right of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Right
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Right));
            set => SetLayoutVariableCore(LayoutProperty.Right, value.Variable);
        }

        /// <summary>The bottom of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Bottom
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Bottom));
            set => SetLayoutVariableCore(LayoutProperty.Bottom, value.Variable);
        }

        /// <summary>The width of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Width
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Width));
            set => SetLayoutVariableCore(LayoutProperty.Width, value.Variable);
        }

        /// <summary>The height of the last layout; setting it gives the layout expression.</summary>
        public LayoutBinding Height
        {
            get => LayoutBinding.FromValue(LayoutEngine.GetProperty(_bounds, LayoutProperty.Height));
            set => SetLayoutVariableCore(LayoutProperty.Height, value.Variable);
        }

        public int X => _bounds.Left;

        public int Y => _bounds.Top;

        public Point Location
        {
            get => new Point(_bounds.Left, _bounds.Top);
            set => Bounds = Rect.FromXYWH(value.X, value.Y, _bounds.Width, _bounds.Height);
        }

        public Size Size
        {
            get => new Size(_bounds.Width, _bounds.Height);
            set => Bounds = Rect.FromXYWH(_bounds.Left, _bounds.Top, value.Width, value.Height);
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                OnEnableChanged(value);
                Update();
            }
        }

        protected virtual void OnEnableChanged(bool enable)
        {
        }

        protected virtual void OnBoundsChanged()
        {
        }

        public LayoutVariable? GetLayoutVariable(LayoutProperty property) => _variables[(int)property];

        /// <summary>Sets the expression of one edge or size; null takes it back.</summary>
        public void SetLayoutVariableCore(LayoutProperty property, LayoutVariable? variable) => _variables[(int)property] = variable;

        /// <summary>An expression for this element's <paramref name="property"/> in the same pass.</summary>
        public LayoutVariable GetLayoutReference(LayoutProperty property) => LayoutVariable.ElementReference(this, property);

        /// <summary>The width this element needs for its content, or null when it has none.</summary>
        public virtual LayoutVariable? AutoWidthReference => null;

        /// <summary>The height this element needs for its content, or null when it has none.</summary>
        public virtual LayoutVariable? AutoHeightReference => null;

        public void ApplyTheme(IThemeResourceProvider provider)
        {
            ApplyThemeCore(provider);
            if (this is IContainerElement container && this is not PopupPanel)
            {
                foreach (UIElement child in container.Children)
                    child.ApplyTheme(provider);
            }
            Update();
        }

        protected virtual void ApplyThemeCore(IThemeResourceProvider provider)
        {
        }

        /// <summary>The brush of <paramref name="suffix"/> under the element's prefix, or else under
        /// "app.control"; null when neither has one.</summary>
        protected D2D1Brush? GetThemeBrush(IThemeResourceProvider provider, string suffix)
        {
            if (_themePrefix.Length > 0 && provider.TryGetBrush(_themePrefix + "." + suffix, out D2D1Brush brush))
                return brush;
            if (provider.TryGetBrush("app.control." + suffix, out brush))
                return brush;
            return null;
        }

        /// <summary>Asks for the element to be drawn again.</summary>
        public void Update()
        {
            _needRefresh = true;
            _renderer.Update(this);
        }

        public bool NeedRefresh => _needRefresh;

        public void ResetNeedRefreshFlag() => _needRefresh = false;

        /// <summary>Draws the element; each frame is drawn whole here.</summary>
        public virtual void Render(DirtyAreaCollector collector)
        {
            // Drawing is kept inside the element's bounds, so a Clear paints only the element.
            D2D1DeviceContext context = _renderer.GetDeviceContext();
            context.PushAxisAlignedClip((RectF)_bounds, D2D1AntialiasMode.Aliased);
            try
            {
                if (RenderCore(collector))
                    ResetNeedRefreshFlag();
            }
            finally
            {
                context.PopAxisAlignedClip();
            }
        }

        /// <summary>Draws the element; true when it is done.</summary>
        protected abstract bool RenderCore(DirtyAreaCollector collector);

        /// <summary>Draws what lies behind the element (its container's or the window's background).</summary>
        protected void RenderBackground(D2D1DeviceContext context)
        {
            if (Parent is IContainerElement container)
                container.RenderChildBackground(this, context);
            else
                _renderer.RenderElementBackground(this, context);
        }

        public bool Contains(PointF point) => _bounds.Contains(point);
    }

    /// <summary>Chained set-up of elements: each gives the element back.</summary>
    public static class UIElementExtensions
    {
        public static T SetLayoutVariable<T>(this T element, LayoutProperty property, LayoutVariable? variable) where T : UIElement
        {
            element.SetLayoutVariableCore(property, variable);
            return element;
        }

        public static T WithLayoutVariable<T>(this T element, LayoutProperty property, LayoutVariable? variable) where T : UIElement
            => element.SetLayoutVariable(property, variable);

        /// <summary>Makes the element as tall as its content needs.</summary>
        public static T WithAutoHeight<T>(this T element) where T : UIElement
            => element.SetLayoutVariable(LayoutProperty.Height, element.AutoHeightReference);

        /// <summary>Makes the element as wide as its content needs.</summary>
        public static T WithAutoWidth<T>(this T element) where T : UIElement
            => element.SetLayoutVariable(LayoutProperty.Width, element.AutoWidthReference);
    }
}
