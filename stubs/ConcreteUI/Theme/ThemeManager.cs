// Stand-in for ConcreteUI's theme manager and its built-in light and dark themes.
using System;
using System.Collections.Generic;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;

namespace ConcreteUI.Theme
{
    public static class ThemeManager
    {
        private static readonly List<IThemeProvider> _providers = new List<IThemeProvider> { DefaultThemeProvider.Instance };
        private static IThemeContext _currentTheme = DefaultThemeProvider.Instance.LightTheme;

        /// <summary>Raised when <see cref="CurrentTheme"/> changes; the windows apply it.</summary>
        public static event EventHandler? CurrentThemeChanged;

        public static IThemeContext CurrentTheme
        {
            get => _currentTheme;
            set
            {
                if (ReferenceEquals(_currentTheme, value))
                    return;
                _currentTheme = value;
                CurrentThemeChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void RegisterThemeProvider(IThemeProvider provider)
        {
            lock (_providers)
            {
                if (!_providers.Contains(provider))
                    _providers.Add(provider);
            }
        }

        /// <summary>The theme of <paramref name="themeId"/> from the first provider that has it.</summary>
        public static bool TryGetThemeContext(string themeId, out IThemeContext themeContext)
        {
            lock (_providers)
            {
                foreach (IThemeProvider provider in _providers)
                {
                    if (provider.TryGetTheme(themeId, out themeContext))
                        return true;
                }
            }
            themeContext = null!;
            return false;
        }
    }

    /// <summary>The built-in themes "#light" and "#dark", holding the keys the controls read.</summary>
    public sealed class DefaultThemeProvider : IThemeProvider
    {
        public static DefaultThemeProvider Instance { get; } = new DefaultThemeProvider();

        private DefaultThemeProvider()
        {
            LightTheme = CreateTheme(false);
            DarkTheme = CreateTheme(true);
        }

        public IThemeContext LightTheme { get; }

        public IThemeContext DarkTheme { get; }

        public bool TryGetTheme(string themeId, out IThemeContext theme)
        {
            switch (themeId?.ToLowerInvariant())
            {
                case "#light":
                    theme = LightTheme;
                    return true;
                case "#dark":
                    theme = DarkTheme;
                    return true;
                default:
                    theme = null!;
                    return false;
            }
        }

        private static D2D1ColorF Gray(int value, int alpha = 255) => new D2D1ColorF(value, value, value, alpha);

        private static IThemeContext CreateTheme(bool dark)
        {
            D2D1ColorF accent = dark ? new D2D1ColorF(76, 194, 255) : new D2D1ColorF(0, 120, 215);
            var brushes = new Dictionary<string, D2D1ColorF>
            {
                ["app.window.back"] = dark ? Gray(32) : Gray(243),
                ["app.title.back"] = dark ? Gray(32) : Gray(243),
                ["app.title.fore.active"] = dark ? Gray(255) : Gray(0),
                ["app.title.fore.deactive"] = dark ? Gray(150) : Gray(120),
                ["app.title.closeButton.active"] = new D2D1ColorF(232, 17, 35),
                ["app.menu.back"] = dark ? Gray(32) : Gray(243),
                ["app.menu.fore"] = dark ? Gray(200) : Gray(60),
                ["app.menu.fore.hovered"] = accent,
                ["app.menu.fore.selected"] = dark ? Gray(255) : Gray(0),
                ["app.control.back"] = dark ? Gray(45) : Gray(255),
                ["app.control.back.hovered"] = dark ? Gray(55) : Gray(245),
                ["app.control.back.pressed"] = dark ? Gray(65) : Gray(230),
                ["app.control.back.disabled"] = dark ? Gray(38) : Gray(240),
                ["app.control.border"] = dark ? Gray(90) : Gray(190),
                ["app.control.border.hovered"] = dark ? Gray(120) : Gray(150),
                ["app.control.border.active"] = accent,
                ["app.control.fore"] = dark ? Gray(231) : Gray(32),
                ["app.control.fore.description"] = dark ? Gray(170) : Gray(110),
                ["app.control.fore.disabled"] = dark ? Gray(110) : Gray(160),
                ["app.control.mark"] = accent,
                ["app.control.button"] = dark ? Gray(150) : Gray(120),
                ["app.control.button.hovered"] = dark ? Gray(190) : Gray(147),
                ["app.control.button.pressed"] = dark ? Gray(215) : Gray(175),
                ["app.button.back"] = dark ? Gray(55) : Gray(251),
                ["app.button.back.hovered"] = dark ? Gray(65) : Gray(240),
                ["app.button.back.pressed"] = dark ? Gray(75) : Gray(225),
                ["app.textbox.selection.back"] = accent,
                ["app.textbox.selection.fore"] = Gray(255),
                ["app.textbox.watermark"] = dark ? Gray(130) : Gray(150),
                ["app.scrollbar.back"] = dark ? Gray(40) : Gray(240),
                ["app.scrollbar.fore"] = dark ? Gray(120) : Gray(170),
                ["app.scrollbar.fore.hovered"] = dark ? Gray(150) : Gray(140),
                ["app.scrollbar.fore.pressed"] = dark ? Gray(170) : Gray(120),
                ["app.tooltip.back"] = dark ? Gray(45) : Gray(255),
                ["app.progressbar.fore"] = accent,
            };
            var colors = new Dictionary<string, IThemedColorFactory>
            {
                ["app.window.back_color"] = ThemedColorFactory.FromColor(brushes["app.window.back"]),
            };
            var brushFactories = new Dictionary<string, IThemedBrushFactory>();
            foreach (var pair in brushes)
                brushFactories[pair.Key] = ThemedBrushFactory.FromColor(pair.Value);
            return new ThemeContext("Segoe UI", dark, colors, brushFactories);
        }
    }
}
