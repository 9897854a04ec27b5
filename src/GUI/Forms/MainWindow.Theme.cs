/*
 * Rebuilds the main window's theme-dependent state each time a theme is applied. Brushes and
 * colors are read from the theme provider. Every element of the page and setting-page arrays is
 * re-themed. The localized text layouts are rebuilt, and they set label widths, control offsets
 * and the setting menu geometry. ApplyThemeCore calls the base first, then ApplyTextLayouts, then
 * flags the settings state for recalculation and refreshes the first "default" entries of the
 * material and theme boxes so they name the choice currently in effect. ApplyTextLayouts sizes
 * labels in groups: it measures each label unbounded, gives every label in the group the widest
 * width, and places the group's input boxes just right of that width rounded up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Theme;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Core;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Common.Buffers;
using LorriVo.Common.Windows.Structures;
using WinNative = LorriVo.Windows.Native;
using ColorCompat = System.Drawing.Color;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// The order of steps matters. Brushes, colors and element themes come before the text
        /// layouts, and the combo box texts are rewritten last, after the layouts have been rebuilt
        /// from the same localization provider.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);

            // Each brush is looked up by a lowercased key. When it is found, a clone is preferred,
            // with the provider's own brush as the fallback if CloneOrNull gives null. When the
            // key is missing, null is swapped into the field through SwapDispose.
            DisposeHelper.SwapDispose(ref _textBrush, provider.TryGetBrush("app.control.fore".ToLowerAscii(), out D2D1Brush brush) ? brush.CloneOrNull() ?? brush : null);
            DisposeHelper.SwapDispose(ref _descriptionBrush, provider.TryGetBrush("app.control.fore.description".ToLowerAscii(), out brush) ? brush.CloneOrNull() ?? brush : null);
            DisposeHelper.SwapDispose(ref _menuSelectBrush2, provider.TryGetBrush("app.settingMenu.itemSelected.back".ToLowerAscii(), out brush) ? brush.CloneOrNull() ?? brush : null);
            DisposeHelper.SwapDispose(ref _menuHoverBrush2, provider.TryGetBrush("app.settingMenu.itemHovered.back".ToLowerAscii(), out brush) ? brush.CloneOrNull() ?? brush : null);
            DisposeHelper.SwapDispose(ref _naviBarBrush, provider.TryGetBrush("app.navibar.back".ToLowerAscii(), out brush) ? brush.CloneOrNull() ?? brush : null);
            // A missing color falls back to _clearDCColor, so the server list and setting page
            // backgrounds always have a value.
            if (!provider.TryGetColor("app.serverList_background_color".ToLowerAscii(), out _serverListBackColor))
                _serverListBackColor = _clearDCColor;
            if (!provider.TryGetColor("app.setting_page_color".ToLowerAscii(), out _settingPageBackColor))
                _settingPageBackColor = _clearDCColor;

            // elements.Length is passed as the count, so every element of each array gets the
            // theme, for both page groups.
            foreach (UIElement[] elements in pageElements)
            {
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }
            foreach (UIElement[] elements in settingPageElements)
            {
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }

            // Layouts are rebuilt on each theme change because every text format below is created
            // from provider.FontName, and all measured widths depend on that font.
            ApplyTextLayouts(provider);

            // ulong.MaxValue sets every bit, so every flag in _recalcStateForSetting is raised at
            // once, and the write is done as a single interlocked exchange.
            _recalcStateForSetting.InterlockedExchange(ulong.MaxValue);
            // The code reads list[index + 1] for materials[index], so item k + 1 of UIBlurBox is
            // taken as the label of materials[k]; item 0 is the "default" entry whose text is
            // rebuilt here.
            IList<string> list = UIBlurBox.Items;
            WindowMaterial[] materials = SystemHelper.GetAvailableMaterials();
            int defaultSelectedIndex = -1;
            // A custom theme's preferred material is tried first. If there is no custom context,
            // or IndexOf finds that material missing from the available ones and gives a negative
            // index, the system default material is looked up instead.
            if (provider.ThemeContext is CustomThemeContext themeContext)
            {
                defaultSelectedIndex = SequenceHelper.IndexOf(materials, themeContext.PreferredMaterial);
            }
            if (defaultSelectedIndex < 0)
                defaultSelectedIndex = SequenceHelper.IndexOf(materials, SystemHelper.GetDefaultMaterial());
            ILocalizationProvider localization = _localizationProvider;
            // Example: with defaultSelectedIndex 1, the localized "material.default" format
            // receives list[2], the label of the second available material.
            string text = string.Format(localization["material.default"], list[defaultSelectedIndex + 1]);
            list[0] = text;
            // The displayed Text is refreshed only when the default entry is the current
            // selection; any other selection keeps its own text.
            if (UIBlurBox.SelectedIndex == 0)
            {
                UIBlurBox.Text = text;
            }

            // With the default theme, entry 0 of UIThemeBox becomes an auto-switch item, and only
            // on Windows 10 or later. Its text names the light entry (index 1) or the dark entry
            // (index 2), depending on whether the current context is dark.
            if (StaticResources.isDefaultTheme)
            {
                if (SystemHelper.IsWindows10OrHigher())
                {
                    list = UIThemeBox.Items;
                    text = string.Format(localization["theme.system.auto_switch"], (string)list[provider.ThemeContext.IsDarkTheme ? 2 : 1]);
                    list[0] = text;
                    if (UIThemeBox.SelectedIndex == 0)
                    {
                        UIThemeBox.Text = text;
                    }
                }
            }
            else
            {
                // Otherwise the selection follows the context actually applied. The shared light
                // and dark contexts of DefaultThemeProvider map to fixed indexes 1 and 2. The ==
                // here compares interface references, so only those exact instances match.
                IThemeContext currentThemeContext = provider.ThemeContext;
                DefaultThemeProvider instance;
                if (currentThemeContext == (instance = DefaultThemeProvider.Instance).LightTheme)
                {
                    UIThemeBox.SelectedIndex = 1;
                }
                else if (currentThemeContext == instance.DarkTheme)
                {
                    UIThemeBox.SelectedIndex = 2;
                }
                else if (currentThemeContext is CustomThemeContext customThemeContext)
                {
                    // Custom themes are looked for from index 3 onward, and the first item equal
                    // to ThemeId, ignoring case, is selected. If none matches, SelectedIndex is
                    // left as it was.
                    string themeId = customThemeContext.ThemeId;
                    IList<string> themeProviders = UIThemeBox.Items;
                    int themeProviderCount = themeProviders.Count;
                    for (int i = 3; i < themeProviderCount; i++)
                    {
                        if (SequenceHelper.Equals(themeProviders[i], themeId, StringComparison.OrdinalIgnoreCase))
                        {
                            UIThemeBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates four text formats that live only for this call, builds each localized label
        /// layout into its field, and turns the measured sizes into layout variables for the boxes
        /// and buttons beside them.
        /// </summary>
        private void ApplyTextLayouts(IThemeResourceProvider provider)
        {
            ILocalizationProvider localization = _localizationProvider;
            DWriteFactory factory = SharedResources.DWriteFactory;

            // The three 14-point formats start out identical and are specialised below.
            // defaultFormat is centred vertically. rightFormat is also trailing-aligned so labels
            // end next to their boxes. longTextFormat gets uniform 20-unit lines and emergency
            // word breaks. descriptionFormat is 12-point.
            using (var defaultFormat = factory.CreateTextFormat(provider.FontName, 14F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            using (var rightFormat = factory.CreateTextFormat(provider.FontName, 14F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            using (var longTextFormat = factory.CreateTextFormat(provider.FontName, 14F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            using (var descriptionFormat = factory.CreateTextFormat(provider.FontName, 12F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                defaultFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                rightFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
                rightFormat.TextAlignment = DWriteTextAlignment.Trailing;
                longTextFormat.SetLineSpacing(DWriteLineSpacingMethod.Uniform, 20F, 16F);
                longTextFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
                descriptionFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;

                // Layouts are created with an infinite maximum width. MaxWidth is then read back
                // as each label's measured text width.
                UIThemeLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.ui_theme.label"], rightFormat, float.PositiveInfinity);
                UIBlurLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.ui_material.label"], rightFormat, float.PositiveInfinity);
                UILanguageLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.ui_language.label"], rightFormat, float.PositiveInfinity);

                // The three labels share the widest width, so their trailing-aligned text ends at
                // the same x and all three boxes can share one left edge.
                float labelWidth = UIThemeLabelLayout.MaxWidth;
                labelWidth = Math.Max(labelWidth, UIBlurLabelLayout.MaxWidth);
                labelWidth = Math.Max(labelWidth, UILanguageLabelLayout.MaxWidth);

                UIThemeLabelLayout.MaxWidth = labelWidth;
                UIBlurLabelLayout.MaxWidth = labelWidth;
                UILanguageLabelLayout.MaxWidth = labelWidth;

                // Rounding up is done by hand: (int) truncates, and 1 is added when a fraction was
                // dropped, then a 6-pixel gap follows. Example: a width of 83.4 gives 83 + 1 + 6 =
                // 90 right of the group's content left edge.
                LayoutVariable left = UILookBox.GetContentLayoutReference(LayoutProperty.Left) + ((int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 6);
                UIThemeBox.SetLayoutVariable(LayoutProperty.Left, left);
                UIBlurBox.SetLayoutVariable(LayoutProperty.Left, left);
                UILanguageBox.SetLayoutVariable(LayoutProperty.Left, left);

                UILookDescriptionLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.settings.require_restart"], descriptionFormat, float.PositiveInfinity);
                {
                    // The group's last child is given the height of the "require restart" note,
                    // rounded up, plus 6. The display and experimental groups below use 12.
                    UIElement lastChild = UILookBox.LastChild;
                    float labelHeight = UILookDescriptionLabelLayout.MaxHeight;
                    LayoutVariable bottom = (int)labelHeight + ((labelHeight > (int)labelHeight) ? 1 : 0) + 6;
                    lastChild.SetLayoutVariable(LayoutProperty.Height, bottom);
                }

                serverConsoleMaxHistoryCountLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.server_console_max_history.label"], rightFormat, float.PositiveInfinity);
                ServerConsoleScrollingBehaviorLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.server_console_scroll_behavior.label"], rightFormat, float.PositiveInfinity);
                // Math.Ceiling is applied only to the first label before taking the max. A wider
                // second label keeps its fraction, and the +1 check below rounds it up.
                labelWidth = (float)Math.Ceiling(serverConsoleMaxHistoryCountLabelLayout.MaxWidth);
                labelWidth = Math.Max(labelWidth, ServerConsoleScrollingBehaviorLabelLayout.MaxWidth);
                serverConsoleMaxHistoryCountLabelLayout.MaxWidth = labelWidth;
                ServerConsoleScrollingBehaviorLabelLayout.MaxWidth = labelWidth;
                left = serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Left) + LayoutVariable.Fixed((int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 6);
                serverConsoleMaxHistoryCountBox.SetLayoutVariable(LayoutProperty.Left, left);
                serverConsoleScrollingBehaviorBox.SetLayoutVariable(LayoutProperty.Left, left);

                // Both Java buttons take the wider of the two captions plus 24 pixels, so they
                // share one width.
                labelWidth = GraphicsUtils.MeasureTextWidth(javaSelectButton.Text, defaultFormat);
                labelWidth = Math.Max(labelWidth, GraphicsUtils.MeasureTextWidth(javaResetButton.Text, defaultFormat));
                LayoutVariable javaButtonWidth = (int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 24;
                javaSelectButton.SetLayoutVariable(LayoutProperty.Width, javaButtonWidth);
                javaResetButton.SetLayoutVariable(LayoutProperty.Width, javaButtonWidth);

                javaMemMaxLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.java_memory_max.label"], rightFormat, float.PositiveInfinity);
                javaMemMinLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.java_memory_min.label"], rightFormat, float.PositiveInfinity);
                labelWidth = javaMemMaxLabelLayout.MaxWidth;
                labelWidth = Math.Max(labelWidth, javaMemMinLabelLayout.MaxWidth);
                javaMemMaxLabelLayout.MaxWidth = labelWidth;
                javaMemMinLabelLayout.MaxWidth = labelWidth;
                // Both Java setting boxes use the same label width, each measured from its own
                // content left edge.
                left = javaSettingBox.GetContentLayoutReference(LayoutProperty.Left) + ((int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 6);
                memMaxBox.SetLayoutVariable(LayoutProperty.Left, left);
                memMinBox.SetLayoutVariable(LayoutProperty.Left, left);
                left = javaSettingBox2.GetContentLayoutReference(LayoutProperty.Left) + ((int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 6);
                memMaxBox2.SetLayoutVariable(LayoutProperty.Left, left);
                memMinBox2.SetLayoutVariable(LayoutProperty.Left, left);

                // The DDNS status box's bottom is its text top plus the measured height of the
                // default status text in longTextFormat plus 12. The box is therefore sized for
                // that text with the long-text line spacing.
                ddnsStatusBox.SetLayoutVariable(LayoutProperty.Bottom, ddnsStatusBox.TextTopReference + LayoutVariable.Fixed(GraphicsUtils.MeasureTextHeightAsInt(localization["main_window.ddns_status_box.default"], longTextFormat) + 12));

                // No-IP
                noIPUsernameLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.no_ip_username.label"], rightFormat, float.PositiveInfinity);
                noIPPasswordLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.no_ip_password.label"], rightFormat, float.PositiveInfinity);
                noIPDomainLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.no_ip_domain.label"], defaultFormat, float.PositiveInfinity);
                cloudFlareUsernameLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.cloudflare_username.label"], rightFormat, float.PositiveInfinity);
                cloudFlareAPIKeyLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.cloudflare_api_key.label"], rightFormat, float.PositiveInfinity);
                cloudFlareDomainLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.cloudflare_domain.label"], defaultFormat, float.PositiveInfinity);
                labelWidth = noIPUsernameLabelLayout.MaxWidth;
                labelWidth = Math.Max(labelWidth, noIPPasswordLabelLayout.MaxWidth);
                // Here the width is rounded up with Math.Ceiling before truncating, so
                // (int)labelWidth + 6 already includes the rounding up.
                labelWidth = (float)Math.Ceiling(labelWidth);
                noIPUsernameLabelLayout.MaxWidth = labelWidth;
                noIPPasswordLabelLayout.MaxWidth = labelWidth;
                left = noIPSettingBox.GetContentLayoutReference(LayoutProperty.Left) + LayoutVariable.Fixed((int)labelWidth + 6);
                noIPUsernameBox.SetLayoutVariable(LayoutProperty.Left, left);
                noIPPasswordBox.SetLayoutVariable(LayoutProperty.Left, left);
                // The domain list is placed right of the username box, leaving room for the domain
                // label's rounded-up width plus 12 pixels.
                noIPDomainListBox.SetLayoutVariable(LayoutProperty.Left, noIPUsernameBox.GetLayoutReference(LayoutProperty.Right) + LayoutVariable.Fixed((int)noIPDomainLabelLayout.MaxWidth + ((noIPDomainLabelLayout.MaxWidth > (int)noIPDomainLabelLayout.MaxWidth) ? 1 : 0) + 12));
                labelWidth = cloudFlareUsernameLabelLayout.MaxWidth;
                labelWidth = Math.Max(labelWidth, cloudFlareAPIKeyLabelLayout.MaxWidth);
                labelWidth = (float)Math.Ceiling(labelWidth);
                cloudFlareUsernameLabelLayout.MaxWidth = labelWidth;
                cloudFlareAPIKeyLabelLayout.MaxWidth = labelWidth;
                left = cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Left) + LayoutVariable.Fixed((int)labelWidth + 6);
                cloudFlareUsernameBox.SetLayoutVariable(LayoutProperty.Left, left);
                cloudFlareAPIKeyBox.SetLayoutVariable(LayoutProperty.Left, left);
                // Same placement as the No-IP domain list: right of the Cloudflare username box by
                // the domain label width, rounded up, plus 12.
                cloudFlareDomainListBox.SetLayoutVariable(LayoutProperty.Left, cloudFlareUsernameBox.GetLayoutReference(LayoutProperty.Right) + LayoutVariable.Fixed((int)cloudFlareDomainLabelLayout.MaxWidth + ((cloudFlareDomainLabelLayout.MaxWidth > (int)cloudFlareDomainLabelLayout.MaxWidth) ? 1 : 0) + 12));
                // The login button is sized for the longest of its login, progress and logout
                // captions plus 12, so any of the three fits in one width.
                labelWidth = GraphicsUtils.MeasureTextWidth(localization["main_window.no_ip_login"], defaultFormat);
                labelWidth = Math.Max(labelWidth, GraphicsUtils.MeasureTextWidth(localization["main_window.no_ip_login.progress"], defaultFormat));
                labelWidth = Math.Max(labelWidth, GraphicsUtils.MeasureTextWidth(localization["main_window.no_ip_logout"], defaultFormat));
                noIPLoginButton.SetLayoutVariable(LayoutProperty.Width, (int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 12);
                labelWidth = GraphicsUtils.MeasureTextWidth(localization["main_window.cloudflare_login"], defaultFormat);
                labelWidth = Math.Max(labelWidth, GraphicsUtils.MeasureTextWidth(localization["main_window.cloudflare_login.progress"], defaultFormat));
                labelWidth = Math.Max(labelWidth, GraphicsUtils.MeasureTextWidth(localization["main_window.cloudflare_logout"], defaultFormat));
                cloudFlareLoginButton.SetLayoutVariable(LayoutProperty.Width, (int)labelWidth + ((labelWidth > (int)labelWidth) ? 1 : 0) + 12);

                // Same note-height rule as the look box, with a 12-pixel margin: the last child of
                // displaySettingBox holds the restart note.
                displaySettingDescriptionLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.settings.require_restart"], descriptionFormat, float.PositiveInfinity);
                {
                    UIElement lastChild = displaySettingBox.LastChild;
                    float labelHeight = displaySettingDescriptionLabelLayout.MaxHeight;
                    LayoutVariable bottom = (int)labelHeight + ((labelHeight > (int)labelHeight) ? 1 : 0) + 12;
                    lastChild.SetLayoutVariable(LayoutProperty.Height, bottom);
                }
                graphicsAccelerationModeLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.display.graphics_acceleration_card"], rightFormat, float.PositiveInfinity);
                experimentalSettingDescriptionLabelLayout = GraphicsUtils.CreateCustomTextLayout(localization["main_window.settings.require_restart"], descriptionFormat, float.PositiveInfinity);
                {
                    UIElement lastChild = experimentalSettingBox.LastChild;
                    float labelHeight = experimentalSettingDescriptionLabelLayout.MaxHeight;
                    LayoutVariable bottom = (int)labelHeight + ((labelHeight > (int)labelHeight) ? 1 : 0) + 12;
                    lastChild.SetLayoutVariable(LayoutProperty.Height, bottom);
                }
                // The graphics acceleration box sits right of its label's rounded-up width plus 6,
                // measured from displaySettingBox's content left edge.
                graphicsAccelerationModeBox.SetLayoutVariable(LayoutProperty.Left, displaySettingBox.GetContentLayoutReference(LayoutProperty.Left) + LayoutVariable.Fixed((int)graphicsAccelerationModeLabelLayout.MaxWidth + ((graphicsAccelerationModeLabelLayout.MaxWidth > (int)graphicsAccelerationModeLabelLayout.MaxWidth) ? 1 : 0) + 6));

                // The ids are overwritten in place with their localized page titles. GenerateMenu
                // then fills settingMenuButtonRects and settingMenuButtonLayouts from these
                // strings.
                var menuIds = new[] { "generics", "window", "java", "ddns", "advanced" };
                for (int i = 0, length = menuIds.Length; i < length; i++)
                {
                    menuIds[i] = localization["main_window.settings.page." + menuIds[i]];
                }
                GenerateMenu(
                    menuIds,
                    0F,
                    0F,
                    15F,
                    out settingMenuButtonRects,
                    out settingMenuButtonLayouts);
            }
        }
    }
}
