// Stand-in for ConcreteUI's windows: a Windows Forms form that owns a tree of elements, lays them
// out with the layout engine, draws every frame whole with System.Drawing (double-buffered), and
// hands the mouse and the keyboard to the elements. The system draws the window's frame and
// title bar here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Layout;
using ConcreteUI.Native;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ContextMenuItem = ConcreteUI.Controls.ContextMenu.ContextMenuItem;
using ToolTip = ConcreteUI.Controls.ToolTip;

namespace ConcreteUI.Native
{
    public enum HitTestValue
    {
        NoWhere = 0,
        Client = 1,
        Caption = 2,
        MinButton = 8,
        MaxButton = 9,
        Close = 20,
    }
}

namespace ConcreteUI.Window
{
    public class CoreWindow : Form, IRenderer
    {
        /// <summary>The window's own brushes.</summary>
        public enum Brush
        {
            TitleBackBrush,
            TitleForeBrush,
            TitleForeDeactiveBrush,
            TitleCloseButtonActiveBrush,
            MenuBackBrush,
            MenuForeBrush,
            MenuHoverForeBrush,
            MenuSelectedForeBrush,
            _Last,
        }

        private static readonly string[] BrushKeys =
        {
            "app.title.back", "app.title.fore.active", "app.title.fore.deactive", "app.title.closeButton.active",
            "app.menu.back", "app.menu.fore", "app.menu.fore.hovered", "app.menu.fore.selected",
        };

        private readonly D2D1Brush?[] _brushes = new D2D1Brush?[(int)Brush._Last];
        private readonly Stack<LayoutEngine> _layoutEngines = new Stack<LayoutEngine>();
        private readonly List<UIElement> _overlayElements = new List<UIElement>();
        private IThemeResourceProvider? _themeProvider;
        private D2D1DeviceContext? _context;
        private bool _initializingElements = true;
        private UIElement? _focusedElement;
        private UIElement? _mouseCaptured;
        private ToolTip? _toolTip;
        private ContextMenuPopup? _contextMenu;

        /// <summary>The colour the back buffer is cleared to before the page is drawn.</summary>
        protected D2D1ColorF _clearDCColor = new D2D1ColorF(0, 0, 0, 0);

        /// <summary>The colour under everything the window draws (its back colour).</summary>
        protected D2D1ColorF _windowBaseColor = new D2D1ColorF(0, 0, 0, 0);

        private readonly RenderingController _renderingController = new RenderingController();

        /// <summary>The width of the frame around the page; Windows Forms draws the frame outside the client area.</summary>
        protected float FormBorderWidth => 0f;

        protected IThemeContext CurrentTheme => ThemeManager.CurrentTheme;

        /// <summary>The lock the window holds while it draws a frame.</summary>
        protected RenderingController? GetRenderingController() => _renderingController;

        /// <summary>The graphics device the window draws with; the System.Drawing renderer has none.</summary>
        protected object? GetGraphicsDeviceProvider() => null;

        public void ChangeFocusElement(UIElement? element) => SetFocus(element);

        /// <summary>The width the window keeps free at the right of its title strip.</summary>
        protected float _drawingOffsetX;

        public CoreWindow(CoreWindow? parent)
        {
            ParentWindow = parent;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            KeyPreview = true;
            Font = SystemFonts.MessageBoxFont;
            ThemeManager.CurrentThemeChanged += ThemeManager_CurrentThemeChanged;
        }

        public CoreWindow ParentWindow { get; }

        /// <summary>Whether the window draws its title text (the system's title bar shows it here).</summary>
        public bool ShowTitle { get; set; }

        /// <summary>The material in use: the system's default one when the setting is Default.</summary>
        public WindowMaterial WindowMaterial => ConcreteSettings.WindowMaterial == WindowMaterial.Default ? SystemHelper.GetDefaultMaterial() : ConcreteSettings.WindowMaterial;

        /// <summary>The height of the strip the window draws at its top.</summary>
        protected virtual int TitleBarHeight => 0;

        public ToolTip ToolTip => _toolTip ??= new ToolTip(this);

        public ToolTip? GetToolTip() => ToolTip;

        public float GetBaseLineWidth() => 1f;

        public bool IsInitializingElements() => _initializingElements;

        public IThemeResourceProvider? GetThemeResourceProvider() => _themeProvider;

        private static readonly D2D1DeviceContext _resourceContext = new D2D1DeviceContext(System.Drawing.Graphics.FromImage(new Bitmap(1, 1)));

        /// <summary>The context of the frame being drawn; outside a frame, a context that only makes
        /// resources (bitmaps) and draws nowhere.</summary>
        public D2D1DeviceContext GetDeviceContext() => _context ?? _resourceContext;

        public D2D1Brush? GetBrush(Brush brush) => _brushes[(int)brush];

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_initializingElements)
            {
                InitializeElements();
                _initializingElements = false;
                ApplyTheme();
                TriggerResize();
            }
        }

        /// <summary>Makes the window's elements; called once, before the first layout.</summary>
        protected virtual void InitializeElements()
        {
        }

        private void ThemeManager_CurrentThemeChanged(object? sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            BeginInvoke((Action)(() =>
            {
                ApplyTheme();
                TriggerResize();
            }));
        }

        private void ApplyTheme()
        {
            var provider = new ThemeResourceProvider(ThemeManager.CurrentTheme, WindowMaterial);
            _themeProvider = provider;
            ApplyThemeCore(provider);
            Invalidate();
        }

        /// <summary>Reads the window's brushes from the theme; the windows apply it to their elements.</summary>
        protected virtual void ApplyThemeCore(IThemeResourceProvider provider)
        {
            for (int i = 0; i < BrushKeys.Length; i++)
            {
                D2D1Brush? brush = provider.TryGetBrush(BrushKeys[i], out D2D1Brush found) ? found : null;
                D2D1Brush? old = _brushes[i];
                _brushes[i] = brush;
                old?.Dispose();
            }
            BackColor = _brushes[(int)Brush.TitleBackBrush]?.GetPaintColor() ?? SystemColors.Control;
            _windowBaseColor = new D2D1ColorF(BackColor.R / 255f, BackColor.G / 255f, BackColor.B / 255f, BackColor.A / 255f);
            foreach (UIElement element in _overlayElements)
                element.ApplyTheme(provider);
            _toolTip?.ApplyTheme(provider);
        }

        /// <summary>The elements drawn on the window.</summary>
        protected virtual IEnumerable<UIElement?>? GetRenderingElements() => null;

        /// <summary>The elements drawn over everything else (open drop-down lists, menus).</summary>
        public IEnumerable<UIElement> GetOverlayElements() => _overlayElements;

        /// <summary>Shows <paramref name="element"/> over the page (or hides the overlay with null).</summary>
        public void ChangeOverlayElement<T>(T? element, UIElement? owner = null) where T : UIElement
        {
            _overlayElements.RemoveAll(e => e is T);
            if (element is not null)
            {
                _overlayElements.Add(element);
                if (_themeProvider is not null)
                    element.ApplyTheme(_themeProvider);
                LayoutEngine engine = RentLayoutEngine();
                engine.RecalculateLayout(GetPageRect(), new UIElement[] { element });
                ReturnLayoutEngine(engine);
            }
            Invalidate();
        }

        internal void RemoveOverlayElement(UIElement element)
        {
            _overlayElements.Remove(element);
            Invalidate();
        }

        /// <summary>The area the page's elements lie in.</summary>
        protected virtual Rect GetPageRect() => new Rect(0, TitleBarHeight, ClientSize.Width, ClientSize.Height);

        protected LayoutEngine RentLayoutEngine() => _layoutEngines.Count > 0 ? _layoutEngines.Pop() : new LayoutEngine();

        protected void ReturnLayoutEngine(LayoutEngine engine) => _layoutEngines.Push(engine);

        /// <summary>Lays the window out for its current size.</summary>
        public void TriggerResize()
        {
            if (_initializingElements || IsDisposed)
                return;
            RecalculateLayout(ClientSize, true);
            Invalidate();
        }

        protected virtual void RecalculateLayout(in SizeF windowSize, bool callRecalculatePageLayout)
        {
            if (callRecalculatePageLayout)
                RecalculatePageLayout(GetPageRect());
        }

        protected virtual void RecalculatePageLayout(in Rect pageRect)
        {
            LayoutEngine engine = RentLayoutEngine();
            engine.RecalculateLayout(pageRect, GetRenderingElements());
            ReturnLayoutEngine(engine);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            TriggerResize();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_initializingElements)
                return;
            var context = new D2D1DeviceContext(e.Graphics);
            _context = context;
            _renderingController.Lock();
            try
            {
                // Every paint draws the whole window, which elements read from the empty collector.
                DirtyAreaCollector collector = DirtyAreaCollector.Empty;
                Rect page = GetPageRect();
                RectF pageRect = page;
                RenderTitle(context, collector, true);
                // The page draws inside its own area, so a page that clears its background leaves
                // the title strip alone.
                context.PushAxisAlignedClip(pageRect, D2D1AntialiasMode.Aliased);
                RenderPageBackground(context, collector, pageRect);
                RenderPage(context, collector, pageRect, true);
                context.PopAxisAlignedClip();
                RenderOnceContent(context, collector, pageRect);
                RenderElements(_overlayElements.ToArray(), collector);
                _toolTip?.RenderTip(context);
            }
            finally
            {
                _context = null;
                _renderingController.Unlock();
            }
        }

        /// <summary>Draws the strip at the top of the window.</summary>
        protected virtual void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
        }

        protected virtual void RenderPageBackground(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            deviceContext.PushAxisAlignedClip(pageRect, D2D1AntialiasMode.Aliased);
            deviceContext.ClearAndFill(GetBrush(Brush.TitleBackBrush), _clearDCColor);
            deviceContext.PopAxisAlignedClip();
        }

        /// <summary>Draws the page's elements.</summary>
        protected virtual void RenderPage(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect, bool force)
        {
            RenderElements(GetRenderingElements(), collector);
        }

        /// <summary>Draws what the window draws itself on the page, once a frame.</summary>
        protected virtual void RenderOnceContent(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
        }

        protected static void RenderElements(IEnumerable<UIElement?>? elements, DirtyAreaCollector collector)
        {
            UIElementHelper.RenderElements(collector, elements, true);
        }

        /// <summary>Draws the window's background behind <paramref name="element"/>.</summary>
        public virtual void RenderElementBackground(UIElement element, D2D1DeviceContext context)
        {
            RectF bounds = element.Bounds;
            context.PushAxisAlignedClip(bounds, D2D1AntialiasMode.Aliased);
            context.ClearAndFill(GetBrush(Brush.TitleBackBrush), _clearDCColor);
            context.PopAxisAlignedClip();
        }

        /// <summary>Draws the window again: at once on its own thread, else as soon as it can.</summary>
        public new void Update()
        {
            if (_initializingElements || IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                BeginInvoke((Action)Invalidate);
                return;
            }
            Invalidate();
            base.Update();
        }

        public void Update(UIElement element)
        {
            if (_initializingElements || IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
                BeginInvoke((Action)Invalidate);
            else
                Invalidate();
        }

        public static void DisposeElements(IEnumerable<UIElement?>? elements)
        {
            if (elements is null)
                return;
            foreach (UIElement? element in elements)
            {
                if (element is IContainerElement container)
                    DisposeElements(container.Children);
                (element as IDisposable)?.Dispose();
            }
        }

        public static void DisposeElements(UIElement?[]?[]? pages)
        {
            if (pages is null)
                return;
            foreach (UIElement?[]? elements in pages)
                DisposeElements(elements);
        }

        /// <summary>Whether the clipboard holds text.</summary>
        public bool Clipboard_ContainsText()
        {
            try
            {
                return Clipboard.ContainsText();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Opens a context menu with <paramref name="items"/> at <paramref name="location"/>.</summary>
        public void OpenContextMenu(ContextMenuItem[] items, Point location)
        {
            _contextMenu ??= new ContextMenuPopup(this);
            // Themed before it opens, as it measures its items with the theme's font.
            if (_themeProvider is not null)
                _contextMenu.ApplyTheme(_themeProvider);
            _contextMenu.Open(items, location);
            ChangeOverlayElement(_contextMenu);
        }

        /// <summary>Tells what part of the window a point is on.</summary>
        protected virtual HitTestValue CustomHitTest(in PointF point) => point.Y < TitleBarHeight ? HitTestValue.Caption : HitTestValue.Client;

        /// <summary>Called when the window is about to be minimized, maximized or restored.</summary>
        protected virtual void OnWindowStateChanging(FormWindowState windowState)
        {
        }

        private FormWindowState _lastWindowState = FormWindowState.Normal;

        protected override void OnSizeChanged(EventArgs e)
        {
            if (WindowState != _lastWindowState)
            {
                OnWindowStateChanging(WindowState);
                _lastWindowState = WindowState;
            }
            base.OnSizeChanged(e);
        }

        private IEnumerable<UIElement> AllElements()
        {
            // An overlay's children (a pop-up panel's list) take input as the page's do.
            var overlays = new List<UIElement>();
            ConcreteUI.Layout.LayoutEngine.Collect(_overlayElements.ToArray(), overlays);
            for (int i = overlays.Count - 1; i >= 0; i--)
                yield return overlays[i];
            var elements = new List<UIElement>();
            ConcreteUI.Layout.LayoutEngine.Collect(GetRenderingElements(), elements);
            for (int i = elements.Count - 1; i >= 0; i--)
                yield return elements[i];
        }

        /// <summary>The topmost enabled element that takes mouse events at <paramref name="point"/>.</summary>
        private UIElement? FindMouseTarget(PointF point)
        {
            foreach (UIElement element in AllElements())
            {
                if (element is IMouseEvents && element.Enabled && element.Contains(point))
                    return element;
            }
            return null;
        }

        // A click hides the tool tip (it may open a window over it) and may change what the window
        // draws itself (a page, a tab), so a frame follows it, as the library's render loop gives one.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _toolTip?.Hide(e.Location);
            OnMouseDownForElements(new MouseInteractEventArgs(e.Location, e.Button));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            OnMouseUpForElements(new MouseInteractEventArgs(e.Location, e.Button));
            Invalidate();
        }

        /// <summary>The pointer left the window: no tool tip stays.</summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _toolTip?.OnMouseMove(PointF.Empty, null);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            OnMouseMoveForElements(new MouseInteractEventArgs(e.Location, e.Button));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            foreach (UIElement element in AllElements())
            {
                if (element is IMouseScrollEvents scroll && element.Enabled && element.Contains(e.Location))
                {
                    scroll.OnMouseScroll(new MouseInteractEventArgs(e.Location, e.Button, e.Delta));
                    break;
                }
            }
        }

        protected virtual void OnMouseDownForElements(in MouseInteractEventArgs args)
        {
            PointF point = args.Location;
            // A click outside an open overlay closes it.
            foreach (UIElement overlay in _overlayElements.ToArray())
            {
                if (!overlay.Contains(point) && overlay is IOverlayElement closable)
                    closable.CloseOverlay();
            }
            UIElement? target = FindMouseTarget(point);
            SetFocus(target);
            _mouseCaptured = target;
            (target as IMouseEvents)?.OnMouseDown(args);
            foreach (UIElement element in AllElements())
                (element as IGlobalMouseEvents)?.OnMouseDown(args);
        }

        protected virtual void OnMouseUpForElements(in MouseInteractEventArgs args)
        {
            UIElement? target = _mouseCaptured ?? FindMouseTarget(args.Location);
            _mouseCaptured = null;
            (target as IMouseEvents)?.OnMouseUp(args);
            foreach (UIElement element in AllElements())
                (element as IGlobalMouseEvents)?.OnMouseUp(args);
        }

        private UIElement? _hovered;

        protected virtual void OnMouseMoveForElements(in MouseInteractEventArgs args)
        {
            UIElement? target = _mouseCaptured ?? FindMouseTarget(args.Location);
            if (!ReferenceEquals(target, _hovered))
            {
                (_hovered as IMouseEvents)?.OnMouseMove(new MouseInteractEventArgs(new PointF(-1, -1)));
                _hovered = target;
            }
            (target as IMouseEvents)?.OnMouseMove(args);
            foreach (UIElement element in AllElements())
                (element as IGlobalMouseEvents)?.OnMouseMove(args);
            Cursor cursor = (target as ICursorPredicator)?.PredicatedCursor ?? Cursors.Default;
            if (Cursor != cursor)
                Cursor = cursor;
            _toolTip?.OnMouseMove(args.Location, target);
        }

        /// <summary>The element that takes the keyboard.</summary>
        public UIElement? FocusedElement => _focusedElement;

        public void SetFocus(UIElement? element)
        {
            if (ReferenceEquals(_focusedElement, element))
                return;
            UIElement? old = _focusedElement;
            _focusedElement = element;
            (old as IFocusable)?.OnFocusChanged(false);
            (element as IFocusable)?.OnFocusChanged(true);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled)
                (_focusedElement as IKeyEvents)?.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (!e.Handled)
                (_focusedElement as IKeyEvents)?.OnKeyUp(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!e.Handled && _focusedElement is ICharacterEvents characters)
            {
                characters.OnCharacterInput(e.KeyChar);
                e.Handled = true;
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // The arrows, Tab and Enter go to the focused element rather than moving the focus.
            if (_focusedElement is IKeyEvents)
                return false;
            return base.ProcessDialogKey(keyData);
        }

        protected override void Dispose(bool disposing)
        {
            ThemeManager.CurrentThemeChanged -= ThemeManager_CurrentThemeChanged;
            if (disposing)
            {
                foreach (D2D1Brush? brush in _brushes)
                    brush?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Keeps a frame from being drawn while a window changes what it shows.</summary>
    public sealed class RenderingController
    {
        private readonly object _syncRoot = new object();

        public void Lock() => System.Threading.Monitor.Enter(_syncRoot);

        public void Unlock() => System.Threading.Monitor.Exit(_syncRoot);
    }
}
