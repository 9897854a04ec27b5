/*
 * Registers the application's light and dark theme entries, keyed by dotted names, into a
 * ConcreteUI theme context. Each Init*Theme entry point first applies the localized default font
 * when it resolves. It then feeds color factories and brush factories from lazy iterator methods
 * into the context: through registered generator callbacks when the context is extendable, or by
 * setting each pair directly otherwise. Color entries are set, or their generator registered,
 * before brush entries, because brush entries look up color factories and reuse other brushes by
 * key through a small wrapper struct. Every key is lowercased with ToLowerAscii on both the write
 * and the read side, so the mixed-case names in the tables still match.
 */
using ConcreteUI;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.PrivateComLib.Localization;

namespace LorriVo.Windows.GUI.Utils
{
    /// <summary>
    /// Stateless static class with no fields; every call works only on the context passed in, so
    /// the same palette can be applied to any number of contexts.
    /// </summary>
    internal static class ThemingSystem
    {
        /// <summary>
        /// Applies the light palette to context. The font name is assigned only when
        /// TryGetDefaultFontName reports success, so a context keeps its existing font otherwise.
        /// Which of the two registration paths runs depends only on whether the context also
        /// implements IExtendableThemeContext.
        /// </summary>
        public static void InitLightTheme(IThemeContext context)
        {
            if (TryGetDefaultFontName(out string fontName))
            {
                context.FontName = fontName;
            }
            // Instead of pushing entries now, this path registers generators. Each lambda receives
            // a context, wraps it in a fresh ThemeContextClosure so lookups go to that context,
            // and lowercases every yielded key with Select before returning the sequence. The
            // sequences are lazy, so no body in InitColorsForLightTheme or
            // InitBrushesForLightTheme runs until a generator's result is enumerated.
            if (context is IExtendableThemeContext extendableContext)
            {
                extendableContext.RegisterColorFactoryGenerator(by => InitColorsForLightTheme(new ThemeContextClosure(by).GetColorFactory)
                                                                                            .Select(static val => new KeyValuePair<string, IThemedColorFactory>(val.Key.ToLowerAscii(), val.Value)));
                // The brush generator needs both lookups, because brush entries reuse earlier
                // brushes by key and derive the navigation bar brush from a color factory.
                extendableContext.RegisterBrushFactoryGenerator(@do =>
                {
                    ThemeContextClosure id = new ThemeContextClosure(@do);
                    return InitBrushesForLightTheme(id.GetBrushFactory, id.GetColorFactory)
                            .Select(static val => new KeyValuePair<string, IThemedBrushFactory>(val.Key.ToLowerAscii(), val.Value));
                });
            }
            else
            {
                // One closure serves both loops, and its lookups read from the same context the
                // loops write into, so each entry is visible to later entries as soon as it is
                // set.
                ThemeContextClosure closure = new ThemeContextClosure(context);
                // Colors must be set first: the brush iterator asks for
                // app.serverList_background_color, and that lookup throws KeyNotFoundException if
                // this loop has not already stored it.
                foreach (KeyValuePair<string, IThemedColorFactory> pair in InitColorsForLightTheme(closure.GetColorFactory))
                {
                    context.TrySetColorFactory(pair.Key.ToLowerAscii(), pair.Value, true);
                }
                // foreach pulls the lazy iterator one pair at a time and stores each pair before
                // asking for the next. That is what lets a later entry such as
                // app.serverList.item.back query app.naviBar.back, which is yielded just before
                // it. If a queried key is absent, the exception surfaces here, after all earlier
                // pairs have already been set.
                foreach (KeyValuePair<string, IThemedBrushFactory> pair in InitBrushesForLightTheme(closure.GetBrushFactory, closure.GetColorFactory))
                {
                    context.TrySetBrushFactory(pair.Key.ToLowerAscii(), pair.Value, true);
                }
            }
        }

        /// <summary>
        /// Yields the light color factories. Most are built from an opaque white default plus
        /// per-WindowMaterial variants that keep the same RGB with a lower alpha. The splash
        /// background instead uses fully transparent variants for two of the tabbed materials.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, IThemedColorFactory>> InitColorsForLightTheme(Func<string, IThemedColorFactory> queryFunc)
        {
            // Opaque white by default; the tabbed automatic and tabbed dark variants use alpha 64,
            // and the other three materials use 128.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.setting_page_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(255, 255, 255, 255))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithAutomatic, new D2D1ColorF(255, 255, 255, 64))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithDark, new D2D1ColorF(255, 255, 255, 64))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                  .WithVariant(WindowMaterial.Mica, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                  .WithVariant(WindowMaterial.Acrylic, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                  .Build());
            // Splash background: transparent under the tabbed automatic and tabbed dark materials,
            // with a different alpha (72, 145 and 128) for each of the remaining three materials.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.splash_screen_back_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(255, 255, 255, 255))
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithAutomatic, (D2D1ColorF)System.Drawing.Color.Transparent)
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithDark, (D2D1ColorF)System.Drawing.Color.Transparent)
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(255, 255, 255, 72))
                                                                                                                          .WithVariant(WindowMaterial.Mica, new D2D1ColorF(255, 255, 255, 145))
                                                                                                                          .WithVariant(WindowMaterial.Acrylic, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                          .Build());
            // Built with FromColor, so this factory holds one fixed grey and declares no material
            // variants.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.splash_screen_fore_color", ThemedColorFactory.FromColor(new D2D1ColorF(80, 80, 80, 255)));
            // Unlike app.setting_page_color, this factory has no Acrylic variant.
            // InitBrushesForLightTheme copies this variant set into app.naviBar.back, so adding or
            // removing a variant here changes that brush too.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.serverList_background_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(255, 255, 255, 255))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithAutomatic, new D2D1ColorF(255, 255, 255, 64))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithDark, new D2D1ColorF(255, 255, 255, 64))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                           .WithVariant(WindowMaterial.Mica, new D2D1ColorF(255, 255, 255, 128))
                                                                                                                           .Build());
        }

        /// <summary>
        /// Yields the light brush factories in dependency order. Each entry holds its own FromColor
        /// brush, wraps a color factory, or reuses another brush by key through queryFunc. A reused
        /// key must either be yielded earlier in this method or already exist in the context, like
        /// the app.control.* and app.textbox.* brushes, which this file never sets. Moving an entry
        /// above the one it queries makes that lookup throw KeyNotFoundException.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, IThemedBrushFactory>> InitBrushesForLightTheme(Func<string, IThemedBrushFactory> queryFunc, Func<string, IThemedColorFactory> queryColorFunc)
        {
            // Selected and hovered menu items share one color and differ only in alpha, 235
            // against 135.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.settingMenu.itemSelected.back", ThemedBrushFactory.FromColor(new D2D1ColorF(153, 229, 215, 235)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.settingMenu.itemHovered.back", ThemedBrushFactory.FromColor(new D2D1ColorF(153, 229, 215, 135)));
            // The navigation bar brush is derived from the server list background color factory
            // rather than from fixed values. The default color and each reported material variant
            // are passed through GetNaviBarColorLight.
            var colorFactory = queryColorFunc("app.serverList_background_color");
            // For an input whose A is 1 or more, the result is the fixed grey (220, 220, 220, 96).
            // An input whose A is below 1 keeps its RGB with three quarters of its alpha; for
            // example, A 0.5 becomes 0.375.
            var builder = ThemedBrushFactory.CreateBuilder(GetNaviBarColorLight(colorFactory.CreateDefaultColor()));
            // The brush gets one variant per material that the color factory reports, so a
            // material absent from the background color gets no navigation bar variant either.
            foreach (var variant in colorFactory.GetVariants())
            {
                builder.WithVariant(variant, GetNaviBarColorLight(colorFactory.CreateColorByMaterial(variant)));
            }
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.naviBar.back", builder.Build());
            // Wraps the same background color factory, so the list background follows every
            // material variant declared for it.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.back", ThemedBrushFactory.FromColorFactory(queryColorFunc("app.serverList_background_color")));
            // Server list items paint with the navigation bar brush, so that entry must be yielded
            // before this line.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.back", queryFunc("app.naviBar.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.fore", ThemedBrushFactory.FromColor(new D2D1ColorF(64, 64, 64, 255)));
            // Resolved from the context's app.control.fore.description brush, which has to be
            // present before this iterator runs.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.fore.description", queryFunc("app.control.fore.description"));
            // Button states get lighter from normal to hovered to pressed: 120, 147 and 175 in
            // each channel.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button", ThemedBrushFactory.FromColor(new D2D1ColorF(120, 120, 120, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button.hovered", ThemedBrushFactory.FromColor(new D2D1ColorF(147, 147, 147, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button.pressed", ThemedBrushFactory.FromColor(new D2D1ColorF(175, 175, 175, 255)));
            // The red remove button darkens with interaction instead: its red channel goes 235,
            // 200, 182.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton", ThemedBrushFactory.FromColor(new D2D1ColorF(235, 0, 0, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton.hovered", ThemedBrushFactory.FromColor(new D2D1ColorF(200, 3, 2, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton.pressed", ThemedBrushFactory.FromColor(new D2D1ColorF(182, 5, 6, 255)));
            // The scroll bar track shares the list background color factory, so it matches the
            // list under each material.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.back", ThemedBrushFactory.FromColorFactory(queryColorFunc("app.serverList_background_color")));
            // The thumb has its own greys that darken with interaction (156, 142, 130). The dark
            // theme instead reuses its button brushes here.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore", ThemedBrushFactory.FromColor(new D2D1ColorF(156, 156, 156, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore.hovered", ThemedBrushFactory.FromColor(new D2D1ColorF(142, 142, 142, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore.pressed", ThemedBrushFactory.FromColor(new D2D1ColorF(130, 130, 130, 255)));
            // Every scheduled task list entry aliases the matching server list entry, so both
            // lists change together. To style one list separately, replace that query with a
            // factory of its own.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.back", queryFunc("app.serverList.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.back", queryFunc("app.serverList.item.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.fore", queryFunc("app.serverList.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.fore.description", queryFunc("app.serverList.item.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button", queryFunc("app.serverList.button"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button.hovered", queryFunc("app.serverList.button.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button.pressed", queryFunc("app.serverList.button.pressed"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton", queryFunc("app.serverList.removeButton"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton.hovered", queryFunc("app.serverList.removeButton.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton.pressed", queryFunc("app.serverList.removeButton.pressed"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.back", queryFunc("app.serverList.scrollBar.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore", queryFunc("app.serverList.scrollBar.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore.hovered", queryFunc("app.serverList.scrollBar.fore.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore.pressed", queryFunc("app.serverList.scrollBar.fore.pressed"));
            // Log view background states map onto the shared control brushes, which are read from
            // the context.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back", queryFunc("app.control.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back.hovered", queryFunc("app.control.back.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back.disabled", queryFunc("app.control.back.disabled"));
            // The border reuses the log view background brush yielded just above, so border and
            // background are painted with the same brush.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.border", queryFunc("app.logview.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore", queryFunc("app.control.fore"));
            // Error and warning text use fixed red and amber colors rather than a control brush.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore.error", ThemedBrushFactory.FromColor(new D2D1ColorF(250, 26, 26, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore.warning", ThemedBrushFactory.FromColor(new D2D1ColorF(222, 178, 0, 255)));
            // Selection colors follow the text box selection brushes from the context.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.selection.back", queryFunc("app.textbox.selection.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.selection.fore", queryFunc("app.textbox.selection.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.back", queryFunc("app.control.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.back.disabled", queryFunc("app.control.back.disabled"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.border", queryFunc("app.control.border"));
            // Item backgrounds come from AmplifiedFrom applied to the browser background, using
            // factors below 1 here: 0.9675 normal, 0.95 hovered, and 0.9 for the empty image
            // placeholder. The dark theme uses factors above 1 for the same three keys.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.back", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 0.9675f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.back.hovered", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 0.95f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.fore", queryFunc("app.control.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.fore.description", queryFunc("app.control.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.image.nothing", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 0.9f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore", queryFunc("app.control.fore"));
            // Hovered navigation text borrows the active control border brush, while selected text
            // uses the same brush as normal text.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore.hovered", queryFunc("app.control.border.active"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore.selected", queryFunc("app.control.fore"));
            // Every modpack file browser entry aliases a modpack browser entry yielded above, so
            // this block must stay after that one.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.back", queryFunc("app.modpackBrowser.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.back.disabled", queryFunc("app.modpackBrowser.back.disabled"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.border", queryFunc("app.modpackBrowser.border"));
            // Both app.modpackFileBrowser.fore and app.modpackFileBrowser.item.fore resolve to
            // app.modpackBrowser.item.fore.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.fore", queryFunc("app.modpackBrowser.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.fore.description", queryFunc("app.modpackBrowser.item.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.back", queryFunc("app.modpackBrowser.item.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.back.hovered", queryFunc("app.modpackBrowser.item.back.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.fore", queryFunc("app.modpackBrowser.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.image.nothing", queryFunc("app.modpackBrowser.item.image.nothing"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore", queryFunc("app.modpackBrowser.navibar.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore.hovered", queryFunc("app.modpackBrowser.navibar.fore.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore.selected", queryFunc("app.modpackBrowser.navibar.fore.selected"));
        }

        /// <summary>
        /// Same flow as InitLightTheme, using the dark tables. The font step and the choice between
        /// registering generators and setting entries directly are identical, so a change to the
        /// flow has to be made in both methods to keep the themes consistent.
        /// </summary>
        public static void InitDarkTheme(IThemeContext context)
        {
            if (TryGetDefaultFontName(out string fontName))
            {
                context.FontName = fontName;
            }
            // Registers generators for the extendable context. As in the light theme, each call
            // wraps the given context in a new ThemeContextClosure and lowercases the yielded
            // keys.
            if (context is IExtendableThemeContext extendableContext)
            {
                extendableContext.RegisterColorFactoryGenerator(by => InitColorsForDarkTheme(new ThemeContextClosure(by).GetColorFactory)
                                                                                            .Select(static val => new KeyValuePair<string, IThemedColorFactory>(val.Key.ToLowerAscii(), val.Value)));
                extendableContext.RegisterBrushFactoryGenerator(@do =>
                {
                    ThemeContextClosure id = new ThemeContextClosure(@do);
                    return InitBrushesForDarkTheme(id.GetBrushFactory, id.GetColorFactory)
                            .Select(static val => new KeyValuePair<string, IThemedBrushFactory>(val.Key.ToLowerAscii(), val.Value));
                });
            }
            else
            {
                // Direct path: colors are set first so the brush iterator can look up
                // app.serverList_background_color. Each brush is then set before the next one is
                // pulled, so later entries can query earlier ones.
                ThemeContextClosure closure = new ThemeContextClosure(context);
                foreach (KeyValuePair<string, IThemedColorFactory> pair in InitColorsForDarkTheme(closure.GetColorFactory))
                {
                    context.TrySetColorFactory(pair.Key.ToLowerAscii(), pair.Value, true);
                }
                foreach (KeyValuePair<string, IThemedBrushFactory> pair in InitBrushesForDarkTheme(closure.GetBrushFactory, closure.GetColorFactory))
                {
                    context.TrySetBrushFactory(pair.Key.ToLowerAscii(), pair.Value, true);
                }
            }
        }

        /// <summary>
        /// Dark counterpart of InitColorsForLightTheme, with the same keys and the same variant
        /// layout but grey bases: 40 for the setting page and the server list, 64 for the splash
        /// background.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, IThemedColorFactory>> InitColorsForDarkTheme(Func<string, IThemedColorFactory> queryFunc)
        {
            yield return new KeyValuePair<string, IThemedColorFactory>("app.setting_page_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(40, 40, 40, 255))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithAutomatic, new D2D1ColorF(40, 40, 40, 64))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithDark, new D2D1ColorF(40, 40, 40, 64))
                                                                                                                  .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(40, 40, 40, 128))
                                                                                                                  .WithVariant(WindowMaterial.Mica, new D2D1ColorF(40, 40, 40, 128))
                                                                                                                  .WithVariant(WindowMaterial.Acrylic, new D2D1ColorF(40, 40, 40, 128))
                                                                                                                  .Build());
            yield return new KeyValuePair<string, IThemedColorFactory>("app.splash_screen_back_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(64, 64, 64, 255))
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithAutomatic, (D2D1ColorF)System.Drawing.Color.Transparent)
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithDark, (D2D1ColorF)System.Drawing.Color.Transparent)
                                                                                                                          .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(64, 64, 64, 72))
                                                                                                                          .WithVariant(WindowMaterial.Mica, new D2D1ColorF(64, 64, 64, 145))
                                                                                                                          .WithVariant(WindowMaterial.Acrylic, new D2D1ColorF(64, 64, 64, 128))
                                                                                                                          .Build());
            // Splash text is plain white, converted from System.Drawing.Color, with no material
            // variants.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.splash_screen_fore_color", ThemedColorFactory.FromColor((D2D1ColorF)System.Drawing.Color.White));
            // No Acrylic variant here, so app.naviBar.back, which copies these variants, gets none
            // either.
            yield return new KeyValuePair<string, IThemedColorFactory>("app.serverList_background_color", ThemedColorFactory.CreateBuilder(new D2D1ColorF(40, 40, 40, 255))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithAutomatic, new D2D1ColorF(40, 40, 40, 64))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithDark, new D2D1ColorF(40, 40, 40, 64))
                                                                                                                           .WithVariant(WindowMaterial.TabbedWithLight, new D2D1ColorF(40, 40, 40, 128))
                                                                                                                           .WithVariant(WindowMaterial.Mica, new D2D1ColorF(40, 40, 40, 128))
                                                                                                                           .Build());
        }

        /// <summary>
        /// Dark brush table with the same keys and ordering rules as InitBrushesForLightTheme: a
        /// queried key must be yielded earlier in this method or already exist in the context.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, IThemedBrushFactory>> InitBrushesForDarkTheme(Func<string, IThemedBrushFactory> queryFunc, Func<string, IThemedColorFactory> queryColorFunc)
        {
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.settingMenu.itemSelected.back", ThemedBrushFactory.FromColor(new D2D1ColorF(58, 155, 136, 235)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.settingMenu.itemHovered.back", ThemedBrushFactory.FromColor(new D2D1ColorF(58, 155, 136, 135)));
            // The navigation bar brush is derived from the dark background color through
            // GetNaviBarColorDark, whose fallback grey is (24, 24, 24, 96) instead of the light
            // theme's 220.
            var colorFactory = queryColorFunc("app.serverList_background_color");
            var builder = ThemedBrushFactory.CreateBuilder(GetNaviBarColorDark(colorFactory.CreateDefaultColor()));
            foreach (var variant in colorFactory.GetVariants())
            {
                builder.WithVariant(variant, GetNaviBarColorDark(colorFactory.CreateColorByMaterial(variant)));
            }
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.naviBar.back", builder.Build());
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.back", ThemedBrushFactory.FromColorFactory(queryColorFunc("app.serverList_background_color")));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.back", queryFunc("app.naviBar.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.fore", ThemedBrushFactory.FromColor(new D2D1ColorF(231, 231, 231, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.item.fore.description", queryFunc("app.control.fore.description"));
            // Buttons lighten with interaction: 150, 190 and 215 in each channel.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button", ThemedBrushFactory.FromColor(new D2D1ColorF(150, 150, 150, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button.hovered", ThemedBrushFactory.FromColor(new D2D1ColorF(190, 190, 190, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.button.pressed", ThemedBrushFactory.FromColor(new D2D1ColorF(215, 215, 215, 255)));
            // Remove buttons also lighten with interaction (red 220, 236, 253), where the light
            // theme's remove buttons darken.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton", ThemedBrushFactory.FromColor(new D2D1ColorF(220, 26, 26, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton.hovered", ThemedBrushFactory.FromColor(new D2D1ColorF(236, 30, 30, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.removeButton.pressed", ThemedBrushFactory.FromColor(new D2D1ColorF(253, 34, 34, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.back", ThemedBrushFactory.FromColorFactory(queryColorFunc("app.serverList_background_color")));
            // The scroll bar thumb reuses the three button brushes yielded above, so it must stay
            // after them.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore", queryFunc("app.serverList.button"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore.hovered", queryFunc("app.serverList.button.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.serverList.scrollBar.fore.pressed", queryFunc("app.serverList.button.pressed"));
            // As in the light theme, the scheduled task list aliases each server list entry.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.back", queryFunc("app.serverList.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.back", queryFunc("app.serverList.item.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.fore", queryFunc("app.serverList.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.item.fore.description", queryFunc("app.serverList.item.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button", queryFunc("app.serverList.button"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button.hovered", queryFunc("app.serverList.button.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.button.pressed", queryFunc("app.serverList.button.pressed"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton", queryFunc("app.serverList.removeButton"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton.hovered", queryFunc("app.serverList.removeButton.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.removeButton.pressed", queryFunc("app.serverList.removeButton.pressed"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.back", queryFunc("app.serverList.scrollBar.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore", queryFunc("app.serverList.scrollBar.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore.hovered", queryFunc("app.serverList.scrollBar.fore.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.scheduledTaskList.scrollBar.fore.pressed", queryFunc("app.serverList.scrollBar.fore.pressed"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back", queryFunc("app.control.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back.hovered", queryFunc("app.control.back.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.back.disabled", queryFunc("app.control.back.disabled"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.border", queryFunc("app.logview.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore", queryFunc("app.control.fore"));
            // Dark error and warning colors differ from the light theme's: red 235 with no green
            // or blue, and a brighter yellow.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore.error", ThemedBrushFactory.FromColor(new D2D1ColorF(235, 0, 0, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.fore.warning", ThemedBrushFactory.FromColor(new D2D1ColorF(240, 230, 0, 255)));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.selection.back", queryFunc("app.textbox.selection.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.logview.selection.fore", queryFunc("app.textbox.selection.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.back", queryFunc("app.control.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.back.disabled", queryFunc("app.control.back.disabled"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.border", queryFunc("app.control.border"));
            // Factors above 1 (1.25 normal, 1.5 hovered, 1.75 for the empty image placeholder),
            // where the light theme uses factors below 1.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.back", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 1.25f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.back.hovered", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 1.5f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.fore", queryFunc("app.control.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.fore.description", queryFunc("app.control.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.item.image.nothing", ThemedBrushFactory.AmplifiedFrom(queryFunc("app.modpackBrowser.back"), 1.75f));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore", queryFunc("app.control.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore.hovered", queryFunc("app.control.border.active"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackBrowser.navibar.fore.selected", queryFunc("app.control.fore"));
            // File browser entries alias the modpack browser entries above and must stay after
            // them.
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.back", queryFunc("app.modpackBrowser.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.back.disabled", queryFunc("app.modpackBrowser.back.disabled"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.border", queryFunc("app.modpackBrowser.border"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.fore", queryFunc("app.modpackBrowser.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.fore.description", queryFunc("app.modpackBrowser.item.fore.description"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.back", queryFunc("app.modpackBrowser.item.back"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.back.hovered", queryFunc("app.modpackBrowser.item.back.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.fore", queryFunc("app.modpackBrowser.item.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.item.image.nothing", queryFunc("app.modpackBrowser.item.image.nothing"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore", queryFunc("app.modpackBrowser.navibar.fore"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore.hovered", queryFunc("app.modpackBrowser.navibar.fore.hovered"));
            yield return new KeyValuePair<string, IThemedBrushFactory>("app.modpackFileBrowser.navibar.fore.selected", queryFunc("app.modpackBrowser.navibar.fore.selected"));
        }

        /// <summary>
        /// Wraps a theme context so that its two lookups can be passed as Func&lt;string, ...&gt;
        /// method groups. Both methods lowercase the key before searching, matching the lowercased
        /// keys the Init methods store. A miss becomes a KeyNotFoundException carrying the
        /// lowercased key, which ends the enumeration of whichever iterator made the query.
        /// </summary>
        private readonly struct ThemeContextClosure
        {
            private readonly IThemeContext _context;

            public ThemeContextClosure(IThemeContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Throws rather than returning null, so an entry queried before it exists fails at
            /// once instead of handing a null factory to a builder.
            /// </summary>
            public IThemedColorFactory GetColorFactory(string key)
            {
                key = key.ToLowerAscii();
                if (_context.TryGetColorFactory(key, out IThemedColorFactory? factory))
                {
                    return factory;
                }
                throw new KeyNotFoundException(key);
            }

            /// <summary>
            /// Same lowercase-then-look-up rule, applied to brushes. Because the exception message
            /// is the lowercased key, a reported miss shows the key exactly as it was searched.
            /// </summary>
            public IThemedBrushFactory GetBrushFactory(string key)
            {
                key = key.ToLowerAscii();
                if (_context.TryGetBrushFactory(key, out IThemedBrushFactory? factory))
                {
                    return factory;
                }
                throw new KeyNotFoundException(key);
            }
        }

        /// <summary>
        /// Derives a navigation bar color from one background color. If A is below 1, the RGB is
        /// kept and alpha is scaled by 0.75, so A 0.5 gives 0.375. If A is 1 or more, the input is
        /// ignored and the fixed grey (220, 220, 220, 96) is returned. It is called once for the
        /// default color and once per material variant.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static D2D1ColorF GetNaviBarColorLight(in D2D1ColorF color)
        {
            float alpha = color.A;
            return alpha < 1 ? new D2D1ColorF(color.R, color.G, color.B, alpha * 0.75f) : new D2D1ColorF(220, 220, 220, 96);
        }

        /// <summary>
        /// Dark twin of GetNaviBarColorLight: the same alpha rule, with (24, 24, 24, 96) as the
        /// fallback grey.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static D2D1ColorF GetNaviBarColorDark(in D2D1ColorF color)
        {
            float alpha = color.A;
            return alpha < 1 ? new D2D1ColorF(color.R, color.G, color.B, alpha * 0.75f) : new D2D1ColorF(24, 24, 24, 96);
        }

        /// <summary>
        /// Reads the localized font name stored under the "font" key and reports whether
        /// System.Drawing can resolve it to a family whose name matches.
        /// </summary>
        private static bool TryGetDefaultFontName(out string fontName)
        {
            // fontName is assigned before the try, so it carries the requested name even when the
            // method returns false. Callers only apply it when the result is true.
            fontName = LocalizationProviders.GetCurrentProvider()["font"];
            try
            {
                // System.Drawing.FontFamily throws ArgumentException when it cannot find the named
                // family. The using block disposes the family once the name has been compared.
                using (System.Drawing.FontFamily fontFamily = new System.Drawing.FontFamily(fontName))
                {
                    // Returns true only when the resolved family's Name equals the requested name
                    // under SequenceHelper.Equals, so a request that resolves to a differently
                    // named family counts as unavailable.
                    return SequenceHelper.Equals(fontName, fontFamily.Name);
                }
            }
            catch (ArgumentException)
            {
                // A font that cannot be found is not treated as an error here; the caller simply
                // keeps the context's current font.
                return false;
            }
        }
    }
}
