using ConcreteUI.Controls;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

namespace LorriVo.Windows.GUI.Utils
{
    /// <summary>Text formats and layouts in the current theme's font, placed in their box as a
    /// <see cref="TextAlignment"/> says.</summary>
    internal static class TextFormatUtils
    {
        public static DWriteTextFormat CreateTextFormat(TextAlignment alignment, float fontSize)
        {
            DWriteTextFormat format = SharedResources.DWriteFactory.CreateTextFormat(ThemeManager.CurrentTheme.FontName, fontSize);
            int column = (int)alignment % 3, row = (int)alignment / 3;
            format.TextAlignment = column == 0 ? DWriteTextAlignment.Leading : column == 1 ? DWriteTextAlignment.Center : DWriteTextAlignment.Trailing;
            format.ParagraphAlignment = row == 0 ? DWriteParagraphAlignment.Near : row == 1 ? DWriteParagraphAlignment.Center : DWriteParagraphAlignment.Far;
            return format;
        }

        /// <summary>An unbounded layout of <paramref name="text"/>; null for empty text.</summary>
        public static DWriteTextLayout? CreateTextLayout(string text, TextAlignment alignment, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            using DWriteTextFormat format = CreateTextFormat(alignment, fontSize);
            return SharedResources.DWriteFactory.CreateTextLayout(text, format);
        }
    }
}
