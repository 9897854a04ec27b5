/*
 * Tests that a JSON theme file in a Themes folder under the current directory loads through
 * CustomThemeProvider. They check its flags, font, colors, brushes, "$" references, per-material
 * overrides, and fallback to the built-in dark theme. BrushColor turns any brush key into a plain
 * color, so results can be compared with Color values.
 */
using System;
using System.Drawing;
using System.IO;
using ConcreteUI;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Theme;
using LorriVo.Windows.GUI.Theme;
using Xunit;

namespace LorriVo.Tests
{
    public class ThemeTests
    {
        /// <summary>
        /// Asserts that the key exists, using the key as the failure message. It builds the default
        /// brush or the one for the given material, disposes it, and returns its paint color.
        /// </summary>
        private static Color BrushColor(IThemeContext context, string key, WindowMaterial material = WindowMaterial.Default)
        {
            Assert.True(context.TryGetBrushFactory(key, out IThemedBrushFactory factory), key);
            using D2D1Brush brush = material == WindowMaterial.Default ? factory.CreateDefaultBrush() : factory.CreateBrushByMaterial(material);
            return brush.GetPaintColor();
        }

        [Fact]
        public void CustomThemeFileIsLoadedOverTheBuiltInOne()
        {
            string folder = CoreTests.NewDirectory();
            Directory.CreateDirectory(Path.Combine(folder, "Themes"));
            // Brushes may be an r/g/b object, a hex string, or a "$" reference to another key.
            // Each override lists the blur targets it applies to.
            File.WriteAllText(Path.Combine(folder, "Themes", "ocean.json"), @"{
  ""is_dark_theme"": true,
  ""prefer_blur"": ""mica"",
  ""default"": {
    ""font"": ""DejaVu Sans"",
    ""colors"": { ""app.accent"": ""#102030"" },
    ""brushes"": { ""app.control.back"": { ""r"": 1, ""g"": 2, ""b"": 3 }, ""app.logView.back"": ""$app.control.back"", ""app.custom"": ""$app.control.fore"" }
  },
  ""overrides"": [ { ""target_blur"": [ ""none"" ], ""brushes"": { ""app.control.back"": ""#FF0000"" } } ]
}");
            string previous = Environment.CurrentDirectory;
            // The provider looks for Themes relative to the current directory, so the directory is
            // switched only while the theme loads, then restored.
            Environment.CurrentDirectory = folder;
            IThemeContext theme;
            try
            {
                Assert.True(CustomThemeProvider.Instance.TryGetTheme("ocean", out theme));
                // A name starting with "#" is expected to be refused, and so is a name with no
                // matching file.
                Assert.False(CustomThemeProvider.Instance.TryGetTheme("#dark", out _));
                Assert.False(CustomThemeProvider.Instance.TryGetTheme("missing", out _));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
            var custom = Assert.IsType<CustomThemeContext>(theme);
            Assert.True(custom.IsDarkTheme);
            Assert.Equal("DejaVu Sans", custom.FontName);
            Assert.Equal(WindowMaterial.Mica, custom.PreferredMaterial);
            // "APP.Accent" still finds "app.accent", so color keys are matched without regard to
            // case.
            Assert.True(theme.TryGetColorFactory("APP.Accent", out IThemedColorFactory accent));
            Assert.Equal(Color.FromArgb(255, 0x10, 0x20, 0x30), ((Color)accent.CreateDefaultColor()));
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), BrushColor(theme, "app.control.back"));
            // With no blur material, the override for "none" replaces the back brush with #FF0000.
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), BrushColor(theme, "app.control.back", WindowMaterial.None));
            // The "$app.control.back" reference resolves to the referenced brush's color (1, 2,
            // 3), even when queried in lower case.
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), BrushColor(theme, "app.logview.back"));
            // "app.control.fore" is not defined in the file, so the reference is expected to
            // resolve through the built-in dark theme, matching is_dark_theme.
            Assert.Equal(BrushColor(DefaultThemeProvider.Instance.DarkTheme, "app.control.fore"), BrushColor(theme, "app.custom"));
            // Keys the file never mentions fall back to the built-in dark theme.
            Assert.Equal(BrushColor(DefaultThemeProvider.Instance.DarkTheme, "app.control.border"), BrushColor(theme, "app.control.border"));
        }
    }
}
