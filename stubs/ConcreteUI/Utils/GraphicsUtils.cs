// Stand-in for ConcreteUI's drawing helpers, icons and shared resources.
using System;
using System.Drawing;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;

namespace ConcreteUI.Utils
{
    public static class SharedResources
    {
        public static DWriteFactory DWriteFactory => DWriteFactory.Shared;
    }

    public static class GraphicsUtils
    {
        public static void ClearAndFill(D2D1DeviceContext context, D2D1Brush? brush, in D2D1ColorF clearColor) => context.ClearAndFill(brush, clearColor);

        public static void ClearAndFill(D2D1DeviceContext context, D2D1Brush? brush, in D2D1ColorF clearColor, bool onlyFill)
        {
            if (onlyFill)
            {
                if (brush is not null)
                    context.FillRectangle(context.Graphics.ClipBounds, brush);
                return;
            }
            context.ClearAndFill(brush, clearColor);
        }

        /// <summary>The smallest rectangle of whole pixels that holds <paramref name="rect"/>.</summary>
        public static Rect AdjustRectangle(in RectF rect)
            => new Rect((int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top), (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom));

        public static Rect AdjustRectangle(this RectangleF rect) => AdjustRectangle((RectF)rect);

        /// <summary>A rectangle whose border of <paramref name="lineWidth"/> lies inside <paramref name="rect"/>.</summary>
        public static RectF AdjustRectangleFAsBorderBounds(in RectF rect, float lineWidth)
        {
            float half = lineWidth / 2;
            return new RectF(rect.Left + half, rect.Top + half, rect.Right - half, rect.Bottom - half);
        }

        /// <summary>A layout whose box fits its text where no bound is given, so callers can place
        /// things by its MaxWidth and MaxHeight.</summary>
        public static DWriteTextLayout CreateCustomTextLayout(string text, DWriteTextFormat format, float maxWidth = float.PositiveInfinity, float maxHeight = float.PositiveInfinity)
        {
            DWriteTextLayout layout = DWriteFactory.Shared.CreateTextLayout(text ?? string.Empty, format, maxWidth, maxHeight);
            DWriteTextMetrics metrics = layout.GetMetrics();
            if (float.IsInfinity(maxWidth))
                layout.MaxWidth = (float)Math.Ceiling(metrics.WidthIncludingTrailingWhitespace);
            if (float.IsInfinity(maxHeight))
                layout.MaxHeight = (float)Math.Ceiling(metrics.Height);
            return layout;
        }

        public static SizeF MeasureTextSizeF(string text, DWriteTextFormat format)
        {
            using DWriteTextLayout layout = CreateCustomTextLayout(text, format);
            DWriteTextMetrics metrics = layout.GetMetrics();
            return new SizeF(metrics.Width, metrics.Height);
        }

        public static float MeasureTextWidth(string text, DWriteTextFormat format) => MeasureTextSizeF(text, format).Width;

        public static float MeasureTextHeight(string text, DWriteTextFormat format) => MeasureTextSizeF(text, format).Height;

        public static int MeasureTextWidthAsInt(string text, DWriteTextFormat format) => (int)Math.Ceiling(MeasureTextWidth(text, format));

        public static int MeasureTextHeightAsInt(string text, DWriteTextFormat format) => (int)Math.Ceiling(MeasureTextHeight(text, format));
    }

    /// <summary>A glyph of a font drawn as an icon, centred in the rectangle it is drawn in.</summary>
    public sealed class FontIcon : IDisposable
    {
        private readonly DWriteTextFormat _format;
        private readonly string _glyph;

        public FontIcon(string fontFamilyName, uint codePoint, SizeF size)
        {
            _glyph = char.ConvertFromUtf32((int)codePoint);
            Size = size;
            _format = new DWriteTextFormat(fontFamilyName, Math.Max(1f, Math.Min(size.Width, size.Height) * 0.8f))
            {
                TextAlignment = DWriteTextAlignment.Center,
                ParagraphAlignment = DWriteParagraphAlignment.Center,
                WordWrapping = DWriteWordWrapping.NoWrap,
            };
        }

        public FontIcon(string fontFamilyName, char character, SizeF size) : this(fontFamilyName, (uint)character, size)
        {
        }

        public SizeF Size { get; }

        public void Render(D2D1DeviceContext context, in RectF rect, D2D1Brush? brush)
            => context.DrawText(_glyph, _format, rect, brush, D2D1DrawTextOptions.Clip);

        public void Render(D2D1DeviceContext context, in RectangleF rect, D2D1Brush? brush) => Render(context, (RectF)rect, brush);

        public void Render(D2D1DeviceContext context, PointF location, D2D1Brush? brush)
            => Render(context, RectF.FromXYWH(location.X, location.Y, Size.Width, Size.Height), brush);

        public void Dispose() => _format.Dispose();
    }

    /// <summary>Makes icons from the system's icon fonts. Fluent UI's and Webdings' private glyphs
    /// are only there on Windows; Segoe's symbols are standard characters any font may draw.</summary>
    public sealed class FontIconFactory
    {
        public static FontIconFactory Instance { get; } = new FontIconFactory();

        private static bool HasFamily(string name)
        {
            using var fonts = new System.Drawing.Text.InstalledFontCollection();
            foreach (FontFamily family in fonts.Families)
            {
                if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool TryCreate(string family, bool mustExist, uint codePoint, SizeF size, out FontIcon icon)
        {
            if (mustExist && !HasFamily(family))
            {
                icon = null!;
                return false;
            }
            icon = new FontIcon(family, codePoint, size);
            return true;
        }

        public bool TryCreateFluentUIFontIcon(uint codePoint, SizeF size, out FontIcon icon) => TryCreate("Segoe Fluent Icons", true, codePoint, size, out icon);

        public bool TryCreateSegoeSymbolFontIcon(uint codePoint, SizeF size, out FontIcon icon) => TryCreate("Segoe UI Symbol", false, codePoint, size, out icon);

        public bool TryCreateWebdingsFontIcon(uint codePoint, SizeF size, out FontIcon icon) => TryCreate("Webdings", true, codePoint, size, out icon);
    }
}

namespace ConcreteUI.Utils
{
    public static class GraphicsHostHelper
    {
        /// <summary>The names of the graphics adapters <paramref name="deviceProvider"/> can draw
        /// with; the System.Drawing renderer draws with none.</summary>
        public static string[] EnumAdapters(object? deviceProvider) => System.Array.Empty<string>();
    }
}
