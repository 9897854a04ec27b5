// Stand-in for ConcreteUI's tabbed and wizard windows, on the CoreWindow replacement.
using System;
using System.Collections.Generic;
using System.Drawing;
using LorriVo.Common.Structures;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

namespace ConcreteUI.Window
{
    /// <summary>
    /// A window with pages, one a tab in the menu bar along its top; a click on a tab shows its page.
    /// </summary>
    public abstract class TabbedWindow : CoreWindow
    {
        private const int MenuBarHeight = 32;

        private readonly string[] _menuTitles;
        private RectF[] _menuBarButtonBounds = Array.Empty<RectF>();
        private DWriteTextFormat? _menuFormat;
        private int _currentPage;
        private int _laidOutPage = -1;

        /// <summary>Which menu bar buttons the pointer is over (a bit a button; the window may use
        /// bits past its tabs for buttons of its own).</summary>
        protected BitVector64 MenuBarButtonStatus;

        /// <summary>Which menu bar buttons must be drawn again.</summary>
        protected BitVector64 MenuBarButtonChangedStatus;

        protected TabbedWindow(CoreWindow? parent, string[] menuTitles) : base(parent)
        {
            _menuTitles = menuTitles;
        }

        protected override int TitleBarHeight => MenuBarHeight;

        protected RectF[] MenuBarButtonBounds => _menuBarButtonBounds;

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage == value || value < 0 || value >= _menuTitles.Length)
                    return;
                OnCurrentPageChanging();
                _currentPage = value;
                OnCurrentPageChanged();
                TriggerResize();
            }
        }

        protected virtual void OnCurrentPageChanging()
        {
        }

        protected virtual void OnCurrentPageChanged()
        {
        }

        protected abstract IEnumerable<UIElement?>? GetRenderingElements(int pageIndex);

        protected sealed override IEnumerable<UIElement?>? GetRenderingElements() => GetRenderingElements(_currentPage);

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            _menuFormat?.Dispose();
            _menuFormat = DWriteFactory.Shared.CreateTextFormat(provider.FontName, 14);
            _menuFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            _menuFormat.TextAlignment = DWriteTextAlignment.Center;
        }

        protected override void RecalculateLayout(in SizeF windowSize, bool callRecalculatePageLayout)
        {
            var bounds = new RectF[_menuTitles.Length];
            float left = 6;
            for (int i = 0; i < bounds.Length; i++)
            {
                float width = 24 + (_menuFormat is null ? 60 : new DWriteTextLayout(_menuTitles[i], _menuFormat, float.PositiveInfinity, MenuBarHeight).GetMetrics().Width);
                bounds[i] = new RectF(left, 0, left + width, MenuBarHeight);
                left += width;
            }
            _menuBarButtonBounds = bounds;
            base.RecalculateLayout(windowSize, callRecalculatePageLayout);
        }

        protected sealed override void RecalculatePageLayout(in Rect pageRect)
        {
            _laidOutPage = _currentPage;
            RecalculatePageLayout(pageRect, _currentPage);
        }

        /// <summary>Lays page <paramref name="pageIndex"/> out again: now when it is shown, else when it is shown next.</summary>
        public void TriggerResize(int pageIndex)
        {
            if (pageIndex == _currentPage)
                TriggerResize();
            else if (pageIndex == _laidOutPage)
                _laidOutPage = -1;
        }

        /// <summary>Lays the current page out when it is not the page laid out last; true when it did.</summary>
        protected bool RecalculateLayoutIfPageChanged(in RectF pageRect)
        {
            if (_laidOutPage == _currentPage)
                return false;
            RecalculatePageLayout(GraphicsUtils.AdjustRectangle(pageRect));
            return true;
        }

        /// <summary>
        /// Lays out a row of menu buttons from (<paramref name="x"/>, <paramref name="y"/>): each
        /// button is its title's text in the theme's font with <paramref name="padding"/> around it.
        /// </summary>
        protected void GenerateMenu(string[] titles, float x, float y, float padding, out RectF[] buttonRects, out DWriteTextLayout[] buttonLayouts)
        {
            buttonRects = new RectF[titles.Length];
            buttonLayouts = new DWriteTextLayout[titles.Length];
            using DWriteTextFormat format = DWriteFactory.Shared.CreateTextFormat(CurrentTheme.FontName, 14);
            format.TextAlignment = DWriteTextAlignment.Center;
            format.ParagraphAlignment = DWriteParagraphAlignment.Center;
            format.WordWrapping = DWriteWordWrapping.NoWrap;
            for (int i = 0; i < titles.Length; i++)
            {
                DWriteTextLayout layout = DWriteFactory.Shared.CreateTextLayout(titles[i], format);
                DWriteTextMetrics metrics = layout.GetMetrics();
                float width = metrics.Width + padding * 2, height = metrics.Height + padding;
                layout.MaxWidth = width;
                layout.MaxHeight = height;
                buttonLayouts[i] = layout;
                buttonRects[i] = new RectF(x, y, x + width, y + height);
                x += width;
            }
        }

        protected virtual void RecalculatePageLayout(in Rect pageRect, int pageIndex)
        {
            LayoutEngine engine = RentLayoutEngine();
            engine.RecalculateLayout(pageRect, GetRenderingElements(pageIndex));
            engine.RecalculateLayout(pageRect, GetOverlayElements());
            ReturnLayoutEngine(engine);
        }

        protected override void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
            var strip = new RectF(0, 0, ClientSize.Width, MenuBarHeight);
            deviceContext.PushAxisAlignedClip(strip, D2D1AntialiasMode.Aliased);
            deviceContext.ClearAndFill(GetBrush(Brush.MenuBackBrush) ?? GetBrush(Brush.TitleBackBrush), _clearDCColor);
            deviceContext.PopAxisAlignedClip();
            if (_menuFormat is null)
                return;
            for (int i = 0; i < _menuBarButtonBounds.Length; i++)
            {
                D2D1Brush? brush = i == _currentPage ? GetBrush(Brush.MenuSelectedForeBrush) :
                    MenuBarButtonStatus[i] ? GetBrush(Brush.MenuHoverForeBrush) : GetBrush(Brush.MenuForeBrush);
                deviceContext.DrawText(_menuTitles[i], _menuFormat, _menuBarButtonBounds[i], brush, D2D1DrawTextOptions.Clip);
                if (i == _currentPage)
                {
                    RectF bounds = _menuBarButtonBounds[i];
                    deviceContext.FillRectangle(new RectF(bounds.Left + 8, bounds.Bottom - 3, bounds.Right - 8, bounds.Bottom), GetBrush(Brush.MenuHoverForeBrush));
                }
            }
            MenuBarButtonChangedStatus = default;
        }

        /// <summary>Marks the tab under <paramref name="point"/> as hovered; true when anything on
        /// the menu bar is under it or must be drawn again.</summary>
        protected virtual bool MousePositionChangedForMenuBar(in PointF point, bool requireUpdate)
        {
            bool over = false;
            for (int i = 0; i < _menuBarButtonBounds.Length; i++)
            {
                bool hit = _menuBarButtonBounds[i].Contains(point);
                over |= hit;
                if (MenuBarButtonStatus[i] != hit)
                {
                    MenuBarButtonStatus[i] = hit;
                    MenuBarButtonChangedStatus[i] = true;
                    requireUpdate = true;
                }
            }
            if (requireUpdate)
                Invalidate(new Rectangle(0, 0, ClientSize.Width, MenuBarHeight));
            return over;
        }

        protected override void OnMouseMoveForElements(in MouseInteractEventArgs args)
        {
            MousePositionChangedForMenuBar(args.Location, false);
            base.OnMouseMoveForElements(args);
        }

        protected override void OnMouseUpForElements(in MouseInteractEventArgs args)
        {
            for (int i = 0; i < _menuBarButtonBounds.Length; i++)
            {
                if (_menuBarButtonBounds[i].Contains(args.Location))
                {
                    CurrentPage = i;
                    return;
                }
            }
            base.OnMouseUpForElements(args);
        }

        protected override void Dispose(bool disposing)
        {
            _menuFormat?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A window that walks through pages one after the other, with a title and a description of
    /// the page at its top.
    /// </summary>
    public abstract class WizardWindow : CoreWindow
    {
        private const int HeaderHeight = 72;

        private string _title = string.Empty;
        private string _titleDescription = string.Empty;
        private int _currentPage;
        private DWriteTextFormat? _titleFormat;
        private DWriteTextFormat? _descriptionFormat;
        private D2D1Brush? _foreBrush;
        private D2D1Brush? _descriptionBrush;

        protected WizardWindow(CoreWindow? parent) : base(parent)
        {
        }

        protected override int TitleBarHeight => HeaderHeight;

        public string Title
        {
            get => _title;
            set
            {
                _title = value ?? string.Empty;
                Invalidate();
            }
        }

        public string TitleDescription
        {
            get => _titleDescription;
            set
            {
                _titleDescription = value ?? string.Empty;
                Invalidate();
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage == value)
                    return;
                OnCurrentPageChanging();
                _currentPage = value;
                OnCurrentPageChanged();
                TriggerResize();
            }
        }

        protected virtual void OnCurrentPageChanging()
        {
        }

        protected virtual void OnCurrentPageChanged()
        {
        }

        protected abstract IEnumerable<UIElement?>? GetRenderingElements(int pageIndex);

        protected sealed override IEnumerable<UIElement?>? GetRenderingElements() => GetRenderingElements(_currentPage);

        /// <summary>Lays out page <paramref name="pageIndex"/> again (the current page is the one shown).</summary>
        public void TriggerResize(int pageIndex) => TriggerResize();

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            _titleFormat?.Dispose();
            _descriptionFormat?.Dispose();
            _titleFormat = DWriteFactory.Shared.CreateTextFormat(provider.FontName, 22);
            _descriptionFormat = DWriteFactory.Shared.CreateTextFormat(provider.FontName, 14);
            _foreBrush?.Dispose();
            _descriptionBrush?.Dispose();
            _foreBrush = provider.TryGetBrush("app.control.fore", out D2D1Brush fore) ? fore : null;
            _descriptionBrush = provider.TryGetBrush("app.control.fore.description", out D2D1Brush description) ? description : null;
        }

        protected override void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
            var header = new RectF(0, 0, ClientSize.Width, HeaderHeight);
            deviceContext.PushAxisAlignedClip(header, D2D1AntialiasMode.Aliased);
            deviceContext.ClearAndFill(GetBrush(Brush.TitleBackBrush), _clearDCColor);
            deviceContext.PopAxisAlignedClip();
            if (_titleFormat is null || _descriptionFormat is null)
                return;
            deviceContext.DrawText(_title, _titleFormat, new RectF(12, 8, ClientSize.Width - 12, 40), _foreBrush, D2D1DrawTextOptions.Clip);
            deviceContext.DrawText(_titleDescription, _descriptionFormat, new RectF(12, 42, ClientSize.Width - 12, HeaderHeight), _descriptionBrush, D2D1DrawTextOptions.Clip);
        }

        protected override void Dispose(bool disposing)
        {
            _titleFormat?.Dispose();
            _descriptionFormat?.Dispose();
            base.Dispose(disposing);
        }
    }
}
