/*
 * Renders and lays out the main window's pages, title-bar about button and settings tab strip on a
 * Direct2D device context. The three list pages paint only a toolbar band themselves and leave the
 * rest to their controls. Pages from Page.Setting onward use their own pipeline: the tab strip, a
 * per-tab layout pass that runs once, the UI elements, the static labels and then the overlays.
 * _recalcStateForSetting connects layout and rendering: RecalculateLayout and
 * RecalculatePageLayout clear its bits, and RenderPage sets one bit per tab as it lays that tab
 * out. isSettingPageChanged and SettingTabButtonChangedStatus are change flags that the render
 * methods read and then reset, so each change is drawn once.
 */
using ConcreteUI.Window;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using LorriVo.Common.Structures;
using LorriVo.Common.Windows.Structures;
using System.Drawing;
using ConcreteUI.Graphics.Native.DirectWrite;
using System.Collections.Generic;
using ConcreteUI.Controls;
using LorriVo.Windows.NativeHelpers;
using System.Runtime.CompilerServices;
using LorriVo.Windows.GUI.Utils;
using ConcreteUI.Layout;
using ConcreteUI.Utils;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// Paints what lies behind a page's controls. On the three list pages only a toolbar band
        /// is filled. Its clip runs from the search box's left and top edges to the import button's
        /// right edge and the search box's bottom edge, each pushed outward by 1 + 5 = 6 units.
        /// With the search box at X = 100 and Y = 10, the band starts at (94, 4).
        /// </summary>
        protected override void RenderPageBackground(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            Page page = (Page)CurrentPage;
            switch (page)
            {
                case Page.ServerList:
                    TextBox searchBox = this.searchBox;
                    FontIconButton serverImportButton = this.serverImportButton;
                    deviceContext.PushAxisAlignedClip(new RectF(searchBox.X - 1f - 5f,
                                                                searchBox.Y - 1f - 5f,
                                                                serverImportButton.Right + 1f + 5f,
                                                                searchBox.Bottom + 1f + 5f),
                                                      D2D1AntialiasMode.Aliased);
                    // The fill is limited to the clip pushed just above, and the pop right after
                    // ends that limit. It uses the same brush and color that
                    // RenderElementBackground uses for non-list elements on these pages, so the
                    // band and the controls on it match.
                    deviceContext.ClearAndFill(_naviBarBrush, in _serverListBackColor);
                    deviceContext.PopAxisAlignedClip();
                    break;
                // Same band as the server list, measured from this page's own search box and
                // import button.
                case Page.ModpackServerList:
                    TextBox modpackSearchBox = this.modpackSearchBox;
                    FontIconButton modpackServerImportButton = this.modpackServerImportButton;
                    deviceContext.PushAxisAlignedClip(new RectF(modpackSearchBox.X - 1f - 5f,
                                                                modpackSearchBox.Y - 1f - 5f,
                                                                modpackServerImportButton.Right + 1f + 5f,
                                                                modpackSearchBox.Bottom + 1f + 5f),
                                                      D2D1AntialiasMode.Aliased);
                    deviceContext.ClearAndFill(_naviBarBrush, in _serverListBackColor);
                    deviceContext.PopAxisAlignedClip();
                    break;
                // Same band again, measured from the scheduled-task search box and import button.
                case Page.ScheduledTaskList:
                    TextBox scheduledTaskSearchBox = this.scheduledTaskSearchBox;
                    FontIconButton scheduledTaskImportButton = this.scheduledTaskImportButton;
                    deviceContext.PushAxisAlignedClip(new RectF(scheduledTaskSearchBox.X - 1f - 5f,
                                                                scheduledTaskSearchBox.Y - 1f - 5f,
                                                                scheduledTaskImportButton.Right + 1f + 5f,
                                                                scheduledTaskSearchBox.Bottom + 1f + 5f),
                                                      D2D1AntialiasMode.Aliased);
                    deviceContext.ClearAndFill(_naviBarBrush, in _serverListBackColor);
                    deviceContext.PopAxisAlignedClip();
                    break;
                // The settings page is cleared over the whole target in its back color. Pages not
                // named here fall back to the base background.
                case Page.Setting:
                    deviceContext.Clear(in _settingPageBackColor);
                    break;
                default:
                    base.RenderPageBackground(deviceContext, collector, in pageRect);
                    break;
            }
        }

        /// <summary>
        /// Pages with an index below Page.Setting use the base renderer. All others go through the
        /// settings pipeline below. Here force means a full repaint: it comes in from the caller,
        /// and it is also set when the page switch caused a layout pass or when a tab's layout was
        /// just recomputed.
        /// </summary>
        protected override void RenderPage(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect, bool force)
        {
            if (CurrentPage < (int)Page.Setting)
            {
                base.RenderPage(deviceContext, collector, pageRect, force);
                return;
            }
            // A page switch that triggered a new layout leaves stale pixels everywhere, so the
            // whole page is redrawn.
            if (RecalculateLayoutIfPageChanged(in pageRect))
            {
                force = true;
            }
            Rect innerPageRect = this.innerPageRect;
            bool isSettingPageChanged = this.isSettingPageChanged;
            // The tab-change flag is consumed here, once per frame. The local copy decides further
            // down whether every tab is redrawn and the whole inner page is marked dirty.
            this.isSettingPageChanged = false;
            // The clips nest. This outer clip on the page rect stays pushed until the very end, so
            // the overlays drawn after the inner clip is popped still cannot spill outside the
            // page.
            deviceContext.PushAxisAlignedClip(in pageRect, D2D1AntialiasMode.Aliased);
            if (force)
            {
                // On a forced pass the next present covers the whole frame once instead of only
                // the dirty areas. The page is cleared before the tab strip is drawn over it.
                collector.UsePresentAllModeOnce();
                deviceContext.Clear(in _settingPageBackColor);
            }
            SettingPage currentSettingPage = CurrentSettingPage;
            // The tabs go first, with the flag already consumed above, so a tab switch redraws
            // every tab button in this same frame.
            RenderSettingTabs(deviceContext, collector, force, isSettingPageChanged);
            // Each bit in _recalcStateForSetting marks one tab whose layout is done. The block
            // runs only when InterlockedSet returns false, which is the first render of this tab
            // after RecalculateLayout or RecalculatePageLayout reset the bits. Switching back to a
            // tab that is already laid out skips this work.
            if (!_recalcStateForSetting.InterlockedSet((int)currentSettingPage, true))
            {
                // The engine is rented and handed back after both passes. The tab's elements and
                // the overlay elements are laid out against the same inner page rect.
                LayoutEngine layoutEngine = RentLayoutEngine();
                layoutEngine.RecalculateLayout(innerPageRect, settingPageElements[(int)currentSettingPage]);
                layoutEngine.RecalculateLayout(innerPageRect, GetOverlayElements());
                ReturnLayoutEngine(layoutEngine);
                // The static labels are text layouts, not UI elements, so their places come from
                // the controls just laid out. x is the group box's ContentLeft, y is the Y of the
                // control the label belongs to, and MaxHeight is that control's Height. For
                // example, a theme box at Y = 120 with height 28 gives a label at (ContentLeft,
                // 120), capped at 28 high.
                switch (currentSettingPage)
                {
                    case SettingPage.Generics:
                        float lookBoxContentLeft = UILookBox.ContentLeft;
                        UIThemeLabelLocation = new PointF(lookBoxContentLeft, UIThemeBox.Y);
                        UIBlurLabelLocation = new PointF(lookBoxContentLeft, UIBlurBox.Y);
                        UILanguageLabelLocation = new PointF(lookBoxContentLeft, UILanguageBox.Y);
                        // The description label takes the row of the group box's last child
                        // instead of a separate control.
                        UILookDescriptionLabelLocation = new PointF(lookBoxContentLeft, UILookBox.LastChild.Y);
                        UIThemeLabelLayout.MaxHeight = UIThemeBox.Height;
                        UIBlurLabelLayout.MaxHeight = UIBlurBox.Height;
                        UILanguageLabelLayout.MaxHeight = UILanguageBox.Height;
                        break;
                    case SettingPage.Window:
                        float serverConsoleSettingBoxContentLeft = serverConsoleSettingBox.ContentLeft;
                        serverConsoleMaxHistoryCountLabelLocation = new PointF(serverConsoleSettingBoxContentLeft,
                                                                          serverConsoleMaxHistoryCountBox.Y);
                        serverConsoleScrollingBehaviorLabelLocation = new PointF(serverConsoleSettingBoxContentLeft,
                                                                           serverConsoleScrollingBehaviorBox.Y);
                        serverConsoleMaxHistoryCountLabelLayout.MaxHeight =
                            serverConsoleMaxHistoryCountBox.Height;
                        ServerConsoleScrollingBehaviorLabelLayout.MaxHeight =
                            serverConsoleScrollingBehaviorBox.Height;
                        break;
                    case SettingPage.JavaEnv:
                        float javaSettingBoxContentLeft = javaSettingBox.ContentLeft;
                        javaMemMaxForNormalServerLabelLocation = new PointF(javaSettingBoxContentLeft, memMaxBox.Y);
                        javaMemMinForNormalServerLabelLocation = new PointF(javaSettingBoxContentLeft, memMinBox.Y);
                        // The same local is reused for the second group box. The max/min label
                        // layouts are shared by both groups, so their MaxHeight is taken from the
                        // first group's boxes only.
                        javaSettingBoxContentLeft = javaSettingBox2.ContentLeft;
                        javaMemMaxForModpackServerLabelLocation = new PointF(javaSettingBoxContentLeft, memMaxBox2.Y);
                        javaMemMinForModpackServerLabelLocation = new PointF(javaSettingBoxContentLeft, memMinBox2.Y);
                        javaMemMaxLabelLayout.MaxHeight = memMaxBox.Height;
                        javaMemMinLabelLayout.MaxHeight = memMinBox.Height;
                        break;
                    case SettingPage.DDNS:
                        float noIPSettingBoxContentLeft = noIPSettingBox.ContentLeft;
                        noIPUsernameLabelLocation = new PointF(noIPSettingBoxContentLeft, noIPUsernameBox.Y);
                        noIPPasswordLabelLocation = new PointF(noIPSettingBoxContentLeft, noIPPasswordBox.Y);
                        // The domain label has no row of its own. It sits 6 units to the right of
                        // the username box, on the username label's row. A username box ending at
                        // x = 300 puts the label at x = 306.
                        noIPDomainLabelLocation = new PointF(noIPUsernameBox.Right + 6, noIPUsernameLabelLocation.Y);
                        // The local named for the first box is reused to hold
                        // cloudFlareSettingBox's ContentLeft for the second group.
                        noIPSettingBoxContentLeft = cloudFlareSettingBox.ContentLeft;
                        cloudFlareUsernameLabelLocation = new PointF(noIPSettingBoxContentLeft, cloudFlareUsernameBox.Y);
                        cloudFlareAPIKeyLabelLocation = new PointF(noIPSettingBoxContentLeft, cloudFlareAPIKeyBox.Y);
                        // Same 6-unit offset, here to the right of the second group's username
                        // box.
                        cloudFlareDomainLabelLocation = new PointF(cloudFlareUsernameBox.Right + 6, cloudFlareUsernameLabelLocation.Y);
                        noIPUsernameLabelLayout.MaxHeight = noIPUsernameBox.Height;
                        noIPPasswordLabelLayout.MaxHeight = noIPPasswordBox.Height;
                        cloudFlareUsernameLabelLayout.MaxHeight = cloudFlareUsernameBox.Height;
                        cloudFlareAPIKeyLabelLayout.MaxHeight = cloudFlareAPIKeyBox.Height;
                        break;
                    case SettingPage.Advanced:
                        // displaySettingBox gives the acceleration label's row and the row of its
                        // last child for the description. The reused local then switches to
                        // experimentalSettingBox.
                        float displaySettingBoxContentLeft = displaySettingBox.ContentLeft;
                        graphicsAccelerationModeLabelLocation = new PointF(displaySettingBoxContentLeft,
                                                                              graphicsAccelerationModeBox.Y);
                        displaySettingDescriptionLabelLocation = new PointF(displaySettingBoxContentLeft,
                                                                            displaySettingBox.LastChild.Y);
                        displaySettingBoxContentLeft = experimentalSettingBox.ContentLeft;
                        experimentalSettingDescriptionLabelLocation = new PointF(displaySettingBoxContentLeft,
                                                                                 experimentalSettingBox.LastChild.Y);
                        graphicsAccelerationModeLabelLayout.MaxHeight = graphicsAccelerationModeBox.Height;
                        break;
                }
                // A fresh layout moves both controls and labels, so the rest of this pass repaints
                // fully, including the labels drawn only on forced passes.
                force = true;
            }
            // This inner clip covers only the area under the tab strip, so clearing and drawing
            // content cannot touch the tabs already drawn.
            deviceContext.PushAxisAlignedClip((RectF)innerPageRect, D2D1AntialiasMode.Aliased);
            if (force)
            {
                deviceContext.Clear(in _windowBaseColor);
            }
            // force is passed on, so a forced pass redraws every element. On other passes
            // UIElementHelper decides per element.
            IEnumerable<UIElement> renderingElements = GetRenderingElements();
            if (renderingElements != null)
            {
                UIElementHelper.RenderElements(collector, renderingElements, force);
            }
            // Labels are drawn only on forced passes. Nothing in this method clears the inner page
            // on other passes, so the labels drawn earlier stay in place. Row labels use the text
            // brush and description labels use the description brush.
            if (force)
            {
                D2D1Brush _textBrush = this._textBrush;
                D2D1Brush _descriptionBrush = this._descriptionBrush;
                switch (currentSettingPage)
                {
                    case SettingPage.Generics:
                        deviceContext.DrawTextLayout(UIThemeLabelLocation, UIThemeLabelLayout, _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(UIBlurLabelLocation, UIBlurLabelLayout, _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(UILanguageLabelLocation, UILanguageLabelLayout, _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(UILookDescriptionLabelLocation, UILookDescriptionLabelLayout,
                                                     _descriptionBrush,
                                                     D2D1DrawTextOptions.None);
                        break;
                    case SettingPage.Window:
                        deviceContext.DrawTextLayout(serverConsoleMaxHistoryCountLabelLocation,
                                                     serverConsoleMaxHistoryCountLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(serverConsoleScrollingBehaviorLabelLocation,
                                                     ServerConsoleScrollingBehaviorLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        break;
                    case SettingPage.JavaEnv:
                        // One max layout and one min layout are each drawn twice: once at the
                        // normal-server positions and once at the modpack-server positions.
                        deviceContext.DrawTextLayout(javaMemMaxForNormalServerLabelLocation, javaMemMaxLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(javaMemMinForNormalServerLabelLocation, javaMemMinLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(javaMemMaxForModpackServerLabelLocation, javaMemMaxLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(javaMemMinForModpackServerLabelLocation, javaMemMinLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        break;
                    case SettingPage.DDNS:
                        // The six DDNS labels are two groups of three. The domain labels use the
                        // offsets computed in the layout block.
                        deviceContext.DrawTextLayout(noIPUsernameLabelLocation, noIPUsernameLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(noIPPasswordLabelLocation, noIPPasswordLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(noIPDomainLabelLocation, noIPDomainLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(cloudFlareUsernameLabelLocation, cloudFlareUsernameLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(cloudFlareAPIKeyLabelLocation, cloudFlareAPIKeyLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(cloudFlareDomainLabelLocation, cloudFlareDomainLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        break;
                    case SettingPage.Advanced:
                        deviceContext.DrawTextLayout(graphicsAccelerationModeLabelLocation,
                                                     graphicsAccelerationModeLabelLayout,
                                                     _textBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(displaySettingDescriptionLabelLocation,
                                                     displaySettingDescriptionLabelLayout,
                                                     _descriptionBrush,
                                                     D2D1DrawTextOptions.None);
                        deviceContext.DrawTextLayout(experimentalSettingDescriptionLabelLocation,
                                                     experimentalSettingDescriptionLabelLayout,
                                                     _descriptionBrush,
                                                     D2D1DrawTextOptions.None);
                        break;
                }
            }
            // Pops the inner clip only. The outer page clip stays pushed for the overlays.
            deviceContext.PopAxisAlignedClip();
            // After a tab switch the whole inner page is marked dirty, so the new tab's content is
            // presented in full and not only the element areas.
            if (isSettingPageChanged)
            {
                collector.MarkAsDirty(innerPageRect);
            }
            IEnumerable<UIElement> overlayElements = GetOverlayElements();
            if (overlayElements != null)
            {
                // Overlays are drawn after the page content so they stay on top. They are redrawn
                // whenever anything below became dirty. Because this check runs after the
                // MarkAsDirty above, a tab switch also redraws them.
                UIElementHelper.RenderElements(collector, overlayElements, force || collector.HasAnyDirtyArea());
            }
            deviceContext.PopAxisAlignedClip();
        }

        /// <summary>
        /// The base title is drawn first, and the about button is then painted over its own rect.
        /// It is repainted only when its changed bit is set or the pass is forced. Its status bit
        /// chooses the normal or the deactivated foreground brush. The rect is marked dirty so the
        /// repaint is presented.
        /// </summary>
        protected override void RenderTitle(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force)
        {
            var buttonStatus = MenuBarButtonStatus;
            var changedStatus = MenuBarButtonChangedStatus;
            base.RenderTitle(deviceContext, collector, force);
            if (changedStatus[AboutButtonMenuIndex] || force)
            {
                RectF aboutButtonRect = this.aboutButtonRect;
                deviceContext.PushAxisAlignedClip(in aboutButtonRect, D2D1AntialiasMode.Aliased);
                // The button area is cleared with the title back brush before the icon is drawn,
                // so a change of brush does not leave the old glyph behind.
                deviceContext.ClearAndFill(GetBrush(CoreWindow.Brush.TitleBackBrush), in _clearDCColor);
                FontIconResources.Instance.RenderAboutIcon(deviceContext,
                                                           in aboutButtonRect,
                                                           buttonStatus[AboutButtonMenuIndex]
                                                               ? GetBrush(CoreWindow.Brush.TitleForeBrush)
                                                               : GetBrush(CoreWindow.Brush.TitleForeDeactiveBrush));
                deviceContext.PopAxisAlignedClip();
                collector.MarkAsDirty(in aboutButtonRect);
            }
        }

        /// <summary>
        /// Draws the settings tab buttons. The changed bits are copied and then reset to default,
        /// so each hover or state change is drawn once and then forgotten until it happens again.
        /// Every tab redrawn here is marked dirty.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RenderSettingTabs(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, bool force, bool isSettingPageChanged)
        {
            BitVector64 changedStatus = SettingTabButtonChangedStatus;
            SettingTabButtonChangedStatus = default;
            RectF[] buttonRects = settingMenuButtonRects;
            D2D1Brush menuBackBrush = GetBrush(Brush.MenuBackBrush);
            D2D1Brush menuSelectBrush = _menuSelectBrush2;
            D2D1Brush menuHoverBrush = _menuHoverBrush2;
            D2D1Brush menuSelectedForeBrush = GetBrush(Brush.MenuHoverForeBrush);
            D2D1Brush menuForeBrush = GetBrush(Brush.MenuForeBrush);
            // A forced pass clears the whole strip at once, from the first tab's top-left corner
            // to the last tab's bottom-right corner, and the per-tab clears below are then
            // skipped. With no tabs, both rects are default and the clip has no size.
            if (force)
            {
                RectF firstBoundingRect, secondBoundingRect;
                firstBoundingRect = buttonRects.Length != 0 ? buttonRects[0] : default;
                int attachedIndex = buttonRects.Length;
                secondBoundingRect = attachedIndex > 0 ? buttonRects[attachedIndex - 1] : default;
                RectF combinedBoundRect = new RectF(firstBoundingRect.X,
                                                            firstBoundingRect.Y,
                                                            secondBoundingRect.Right,
                                                            secondBoundingRect.Bottom);
                deviceContext.PushAxisAlignedClip(combinedBoundRect,
                                                  D2D1AntialiasMode.Aliased);
                deviceContext.ClearAndFill(menuBackBrush, _settingPageBackColor);
                deviceContext.PopAxisAlignedClip();
            }
            // A forced pass counts as a tab change, so every unselected tab is redrawn as well.
            isSettingPageChanged |= force;
            DWriteTextLayout[] settingLayouts = settingMenuButtonLayouts;
            int index = 0, length = buttonRects.Length, selectedTabIndex = (int)_settingPage;
            for (; index < length; index++)
            {
                RectF boundsRect = buttonRects[index];
                var textLayout = settingLayouts[index];
                // The selected tab is repainted on every call, whatever its changed bit says. It
                // gets the select fill and the selected foreground brush, and its text is clipped
                // to the tab.
                if (selectedTabIndex == index)
                {
                    deviceContext.PushAxisAlignedClip(boundsRect,
                                                      D2D1AntialiasMode.Aliased);
                    // Without the strip-wide clear above, each tab clears its own rect so the old
                    // fill or text does not show through.
                    if (!force)
                    {
                        deviceContext.ClearAndFill(menuBackBrush, _settingPageBackColor);
                    }
                    deviceContext.FillRectangle(boundsRect, menuSelectBrush);
                    deviceContext.DrawTextLayout(boundsRect.Location, textLayout,
                                                 menuSelectedForeBrush, D2D1DrawTextOptions.Clip);
                    deviceContext.PopAxisAlignedClip();
                    // Only this tab's rect, passed through GraphicsUtils.AdjustRectangle, joins
                    // the dirty area.
                    collector.MarkAsDirty(GraphicsUtils.AdjustRectangle(boundsRect));
                }
                else if (changedStatus[index] || isSettingPageChanged)
                {
                    deviceContext.PushAxisAlignedClip(boundsRect,
                                                      D2D1AntialiasMode.Aliased);
                    if (!force)
                    {
                        deviceContext.ClearAndFill(menuBackBrush, _settingPageBackColor);
                    }
                    // An unselected tab gets here only when its changed bit is set or all tabs are
                    // redrawn. When its status bit is set it gets the hover fill with the selected
                    // foreground brush. Otherwise only its text is drawn on the menu background.
                    if (SettingTabButtonStatus[index])
                    {
                        deviceContext.FillRectangle(boundsRect, menuHoverBrush);
                        deviceContext.DrawTextLayout(boundsRect.Location, textLayout, menuSelectedForeBrush,
                                                     D2D1DrawTextOptions.Clip);
                    }
                    else
                    {
                        deviceContext.DrawTextLayout(boundsRect.Location, textLayout, menuForeBrush,
                                                     D2D1DrawTextOptions.Clip);
                    }
                    deviceContext.PopAxisAlignedClip();
                    // Marked dirty in the same way as the selected tab.
                    collector.MarkAsDirty(GraphicsUtils.AdjustRectangle(boundsRect));
                }
            }
        }

        /// <summary>
        /// On the list pages the three list controls clear their background to _clearDCColor. Every
        /// other element on those pages gets the same fill as the toolbar band in
        /// RenderPageBackground. Other pages use the base behavior.
        /// </summary>
        public override void RenderElementBackground(UIElement element, D2D1DeviceContext context)
        {
            Page page = (Page)CurrentPage;
            switch (page)
            {
                case Page.ServerList:
                case Page.ModpackServerList:
                case Page.ScheduledTaskList:
                    if (ReferenceEquals(element, serverList)
                        || ReferenceEquals(element, modpackServerList)
                        || ReferenceEquals(element, scheduledTaskList))
                    {
                        context.Clear(in _clearDCColor);
                    }
                    else
                    {
                        context.ClearAndFill(_naviBarBrush, in _serverListBackColor);
                    }
                    break;
                default:
                    base.RenderElementBackground(element, context);
                    break;
            }
        }

        /// <summary>
        /// After the base layout, every settings tab is flagged for a new layout at its next
        /// render. The about button is 36 wide and sits flush against the right side, with its
        /// right edge at client width - 1 - _drawingOffsetX. Its top and height are copied from the
        /// first menu bar button, or are zero when there is none. Width 800 with offset 0 gives
        /// left 763 and right 799.
        /// </summary>
        protected override void RecalculateLayout(in SizeF windowSize, bool callRecalculatePageLayout)
        {
            base.RecalculateLayout(windowSize, callRecalculatePageLayout);
            _recalcStateForSetting.InterlockedReset();
            RectF[] menuButtonRects = MenuBarButtonBounds;
            RectF smallButtonBoundingRect = menuButtonRects.Length != 0 ? menuButtonRects[0] : default;
            float smallButtonHeight = smallButtonBoundingRect.Height;
            float smallButtonTop = smallButtonBoundingRect.Top;
            aboutButtonRect = (RectF)new RectangleF(ClientSize.Width - 1f - 36f - _drawingOffsetX,
                                                    smallButtonTop,
                                                    36f,
                                                    smallButtonHeight);
        }

        /// <summary>
        /// Pages below Page.Setting run the base layout first, and the switch below still runs for
        /// them. The list pages then resize their button icons, and the settings page places its
        /// tab rects and inner page rect.
        /// </summary>
        protected override void RecalculatePageLayout(in Rect pageRect, int pageIndex)
        {
            if (pageIndex < (int)Page.Setting)
            {
                base.RecalculatePageLayout(pageRect, pageIndex);
            }
            Rect configPageRect;
            switch ((Page)pageIndex)
            {
                case Page.ServerList:
                    {
                        FontIconFactory factory = FontIconFactory.Instance;
                        // The icon is 3 units smaller than the creating button in each dimension,
                        // so a 40×32 button gets a 37×29 icon. When either result is zero or
                        // negative, as for a button 3 wide, no icon work is done.
                        SizeF newSize = new SizeF(serverCreatingButton.Width - 3, serverCreatingButton.Height - 3);
                        if (!(newSize.Width <= 0f || newSize.Height <= 0f))
                        {
                            // A null icon makes this lifted comparison true, so the first layout
                            // creates the icon. An icon that already has this size is kept, so
                            // repeated layouts do not recreate it.
                            if (serverCreatingButton.Icon?.Size != newSize)
                            {
                                // Fallbacks are tried in order: a Fluent UI font glyph, a Segoe
                                // symbol by code point, another Segoe symbol, and finally a
                                // character from the theme's font. The last one is built directly
                                // and needs no Try call.
                                if (factory.TryCreateFluentUIFontIcon('\uE710', newSize, out FontIcon newIcon))
                                {
                                    serverCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4C4u, newSize, out newIcon))
                                {
                                    serverCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE109', newSize, out newIcon))
                                {
                                    serverCreatingButton.Icon = newIcon;
                                }
                                else
                                {
                                    serverCreatingButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '\x003C', newSize);
                                }
                            }
                            // The import button uses the size taken from the creating button, not
                            // its own size, so both icons match.
                            if (serverImportButton.Icon?.Size != newSize)
                            {
                                if (factory.TryCreateFluentUIFontIcon('\uE8B5', newSize, out FontIcon newIcon))
                                {
                                    serverImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4E5u, newSize, out newIcon))
                                {
                                    serverImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE150', newSize, out newIcon))
                                {
                                    serverImportButton.Icon = newIcon;
                                }
                                else
                                {
                                    serverImportButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '^', newSize);
                                }
                            }
                        }
                        break;
                    }
                // Same size rule, caching and fallback order as the server list, applied to the
                // modpack buttons.
                case Page.ModpackServerList:
                    {
                        FontIconFactory factory = FontIconFactory.Instance;
                        SizeF newSize = new SizeF(modpackServerCreatingButton.Width - 3, modpackServerCreatingButton.Height - 3);
                        if (!(newSize.Width <= 0f || newSize.Height <= 0f))
                        {
                            if (modpackServerCreatingButton.Icon?.Size != newSize)
                            {
                                if (factory.TryCreateFluentUIFontIcon('\uE109', newSize, out FontIcon newIcon))
                                {
                                    modpackServerCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4C4u, newSize, out newIcon))
                                {
                                    modpackServerCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE109', newSize, out newIcon))
                                {
                                    modpackServerCreatingButton.Icon = newIcon;
                                }
                                else
                                {
                                    modpackServerCreatingButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '\x003C', newSize);
                                }
                            }
                            if (modpackServerImportButton.Icon?.Size != newSize)
                            {
                                if (factory.TryCreateFluentUIFontIcon('\uE150', newSize, out FontIcon newIcon))
                                {
                                    modpackServerImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4E5u, newSize, out newIcon))
                                {
                                    modpackServerImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE150', newSize, out newIcon))
                                {
                                    modpackServerImportButton.Icon = newIcon;
                                }
                                else
                                {
                                    modpackServerImportButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '^', newSize);
                                }
                            }
                        }
                        break;
                    }
                // Same scheme again for the scheduled-task buttons.
                case Page.ScheduledTaskList:
                    {
                        FontIconFactory factory = FontIconFactory.Instance;
                        SizeF newSize = new SizeF(scheduledTaskCreatingButton.Width - 3, scheduledTaskCreatingButton.Height - 3);
                        if (!(newSize.Width <= 0f || newSize.Height <= 0f))
                        {
                            if (scheduledTaskCreatingButton.Icon?.Size != newSize)
                            {
                                if (factory.TryCreateFluentUIFontIcon('\uE109', newSize, out FontIcon newIcon))
                                {
                                    scheduledTaskCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4C4u, newSize, out newIcon))
                                {
                                    scheduledTaskCreatingButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE109', newSize, out newIcon))
                                {
                                    scheduledTaskCreatingButton.Icon = newIcon;
                                }
                                else
                                {
                                    scheduledTaskCreatingButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '\x003C', newSize);
                                }
                            }
                            if (scheduledTaskImportButton.Icon?.Size != newSize)
                            {
                                if (factory.TryCreateFluentUIFontIcon('\uE150', newSize, out FontIcon newIcon))
                                {
                                    scheduledTaskImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon(0x1F4E5u, newSize, out newIcon))
                                {
                                    scheduledTaskImportButton.Icon = newIcon;
                                }
                                else if (factory.TryCreateSegoeSymbolFontIcon('\uE150', newSize, out newIcon))
                                {
                                    scheduledTaskImportButton.Icon = newIcon;
                                }
                                else
                                {
                                    scheduledTaskImportButton.Icon
                                        = new FontIcon(GetThemeResourceProvider().FontName, '^', newSize);
                                }
                            }
                        }
                        break;
                    }
                case Page.Setting:
                    {
                        // The tabs are laid out left to right. Each keeps its stored width and
                        // height, and the next one starts at this one's right edge. The strip
                        // starts at page X + border and page Y + 3. With border 1, page at (0, 40)
                        // and widths 80 and 100, the tabs span x 1–81 and 81–181, both with top
                        // 43.
                        RectF fullPageRect = (RectF)pageRect;
                        float borderSize = FormBorderWidth;
                        float currentLeft = fullPageRect.X + borderSize;
                        float currentTop = fullPageRect.Y + 3;
                        int index = 0, length = settingMenuButtonRects.Length;
                        for (; index < length; index++)
                        {
                            ref RectF currentRect = ref settingMenuButtonRects[index];
                            float currentWidth = currentRect.Width;
                            float currentHeight = currentRect.Height;
                            currentRect.X = currentLeft;
                            currentRect.Y = currentTop;
                            currentLeft = currentRect.Right = currentLeft + currentWidth;
                            currentRect.Bottom = currentTop + currentHeight;
                        }
                        // The inner page begins at the first tab's bottom and is inset by the
                        // border on the left, right and bottom. With no tabs, a default rect
                        // supplies the top.
                        RectF tempRect;
                        tempRect = settingMenuButtonRects.Length == 0 ? default : settingMenuButtonRects[0];
                        currentTop = tempRect.Bottom;
                        currentLeft = fullPageRect.X + borderSize;
                        tempRect = new RectF(currentLeft,
                                                  currentTop,
                                                  fullPageRect.Right - borderSize,
                                                  fullPageRect.Bottom - borderSize);
                        innerPageRect = configPageRect = GraphicsUtils.AdjustRectangle(tempRect);
                        innerPageRect = configPageRect;
                        // The inner rect has moved, so every tab is flagged to lay out again
                        // against it at its next render.
                        _recalcStateForSetting.InterlockedReset();
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Passes this window to ShellHelper, which builds the jump list.
        /// </summary>
        private void GenerateJumpList()
        {
            ShellHelper.GenerateJumpList(this);
        }
    }
}
