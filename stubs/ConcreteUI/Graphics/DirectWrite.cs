// Stand-in for ConcreteUI's DirectWrite layer: text formats and layouts measured and hit-tested
// with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using LorriVo.Common.Text;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;

namespace ConcreteUI.Graphics.Native.DirectWrite
{
    public enum DWriteFontWeight
    {
        Thin = 100,
        Light = 300,
        Normal = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
    }

    public enum DWriteFontStyle
    {
        Normal,
        Oblique,
        Italic,
    }

    public enum DWriteFontStretch
    {
        Normal = 5,
    }

    public enum DWriteTextAlignment
    {
        Leading,
        Trailing,
        Center,
        Justified,
    }

    public enum DWriteParagraphAlignment
    {
        Near,
        Far,
        Center,
    }

    public enum DWriteWordWrapping
    {
        Wrap,
        NoWrap,
        EmergencyBreak,
        WholeWord,
        Character,
    }

    public enum DWriteLineSpacingMethod
    {
        Default,
        Uniform,
        Proportional,
    }

    public enum DWriteMeasuringMode
    {
        Natural,
        GdiClassic,
        GdiNatural,
    }

    /// <summary>A span of text: where it starts and how many characters it has.</summary>
    public struct DWriteTextRange
    {
        public uint StartPosition;
        public uint Length;

        public DWriteTextRange(uint startPosition, uint length)
        {
            StartPosition = startPosition;
            Length = length;
        }
    }

    public struct DWriteTextMetrics
    {
        public float Left;
        public float Top;
        public float Width;
        public float WidthIncludingTrailingWhitespace;
        public float Height;
        public float LayoutWidth;
        public float LayoutHeight;
        public uint LineCount;
    }

    public struct DWriteLineMetrics
    {
        public uint Length;
        public uint TrailingWhitespaceLength;
        public uint NewlineLength;
        public float Height;
        public float Baseline;
    }

    /// <summary>Where a run of text lies in its layout.</summary>
    public struct DWriteHitTestMetrics
    {
        public uint TextPosition;
        public uint Length;
        public float Left;
        public float Top;
        public float Width;
        public float Height;
        public bool IsText;
    }

    /// <summary>How text is set: its font, size, alignment and wrapping.</summary>
    /// <summary>A text format; a layout is one too, with its text and box.</summary>
    public class DWriteTextFormat : IDisposable
    {
        private Font? _font;

        public DWriteTextFormat(string fontFamilyName, float fontSize, DWriteFontWeight fontWeight = DWriteFontWeight.Normal, DWriteFontStyle fontStyle = DWriteFontStyle.Normal)
        {
            FontFamilyName = fontFamilyName;
            FontSize = fontSize;
            FontWeight = fontWeight;
            FontStyle = fontStyle;
        }

        public string FontFamilyName { get; }

        /// <summary>In device-independent pixels.</summary>
        public float FontSize { get; }

        public DWriteFontWeight FontWeight { get; }

        public DWriteFontStyle FontStyle { get; }

        public DWriteTextAlignment TextAlignment { get; set; }

        public DWriteParagraphAlignment ParagraphAlignment { get; set; }

        public DWriteWordWrapping WordWrapping { get; set; }

        /// <summary>The height of a line when set uniformly, 0 for the font's own.</summary>
        public float LineSpacing { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The baseline argument is ignored and Proportional acts as Default, whereas DirectWrite
        /// scales the font's own line height by lineSpacing under Proportional and sets the
        /// baseline under Uniform; here Draw instead centres each line's glyphs in the uniform
        /// height.
        /// </summary>
        public void SetLineSpacing(DWriteLineSpacingMethod method, float lineSpacing, float baseline)
            => LineSpacing = method == DWriteLineSpacingMethod.Uniform ? lineSpacing : 0;

        /// <summary>The System.Drawing font of the format.</summary>
        public Font GetFont()
        {
            if (_font is not null)
                return _font;
            // Only two weights are drawn here: SemiBold and heavier become Bold, the rest Regular,
            // and Oblique is drawn as Italic; DirectWrite picks the family's nearest face for each
            // weight and style.
            System.Drawing.FontStyle style = FontWeight >= DWriteFontWeight.SemiBold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
            if (FontStyle != DWriteFontStyle.Normal)
                style |= System.Drawing.FontStyle.Italic;
            Font font;
            try
            {
                font = new Font(FontFamilyName, Math.Max(FontSize, 1f), style, GraphicsUnit.Pixel);
            }
            catch (ArgumentException)
            {
                font = new Font(FontFamily.GenericSansSerif, Math.Max(FontSize, 1f), style, GraphicsUnit.Pixel);
            }
            return _font = font;
        }

        public DWriteTextFormat Clone()
        {
            var clone = new DWriteTextFormat(FontFamilyName, FontSize, FontWeight, FontStyle)
            {
                TextAlignment = TextAlignment,
                ParagraphAlignment = ParagraphAlignment,
                WordWrapping = WordWrapping,
                LineSpacing = LineSpacing,
            };
            return clone;
        }

        public void Dispose()
        {
            IsDisposed = true;
            _font?.Dispose();
            _font = null;
        }
    }

    /// <summary>
    /// Text laid out in a box of <see cref="MaxWidth"/> by <see cref="MaxHeight"/>: split into
    /// lines (wrapped at word breaks as the format says), measured, and hit-tested a character at a
    /// time.
    /// </summary>
    public sealed class DWriteTextLayout : DWriteTextFormat, ICloneable, IDisposable
    {
        private static readonly object MeasureLock = new object();
        private static readonly Bitmap MeasureBitmap = new Bitmap(1, 1);
        private static readonly System.Drawing.Graphics MeasureGraphics = CreateMeasureGraphics();

        private readonly string _text;
        private readonly DWriteTextFormat _format;
        private readonly List<(DWriteTextRange Range, D2D1Brush? Brush)> _effects = new List<(DWriteTextRange, D2D1Brush?)>();
        private float _maxWidth;
        private float _maxHeight;
        private DWriteWordWrapping _wordWrapping;
        private Line[]? _lines;

        private static System.Drawing.Graphics CreateMeasureGraphics()
        {
            var graphics = System.Drawing.Graphics.FromImage(MeasureBitmap);
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            graphics.PageUnit = GraphicsUnit.Pixel;
            return graphics;
        }

        public DWriteTextLayout(string text, DWriteTextFormat format, float maxWidth, float maxHeight)
            : base(format.FontFamilyName, format.FontSize, format.FontWeight, format.FontStyle)
        {
            _text = text ?? string.Empty;
            _format = format;
            _maxWidth = maxWidth;
            _maxHeight = maxHeight;
            _wordWrapping = format.WordWrapping;
            TextAlignment = format.TextAlignment;
            ParagraphAlignment = format.ParagraphAlignment;
        }

        private struct Line
        {
            public int Start;
            public int Length;
            public float[] Offsets;
            public float Width;
        }

        public string Text => _text;

        public DWriteTextFormat Format => _format;

        public new bool IsDisposed { get; private set; }

        public new DWriteTextAlignment TextAlignment { get; set; }

        public new DWriteParagraphAlignment ParagraphAlignment { get; set; }

        public float MaxWidth
        {
            get => _maxWidth;
            set
            {
                if (_maxWidth == value)
                    return;
                _maxWidth = value;
                _lines = null;
            }
        }

        public float MaxHeight
        {
            get => _maxHeight;
            set => _maxHeight = value;
        }

        public new DWriteWordWrapping WordWrapping
        {
            get => _wordWrapping;
            set
            {
                _wordWrapping = value;
                _lines = null;
            }
        }

        public float LineHeight
        {
            get
            {
                float spacing = _format.LineSpacing;
                return spacing > 0 ? spacing : _format.GetFont().GetHeight();
            }
        }

        /// <summary>The width of each prefix of <paramref name="text"/>, from 0 to its length.</summary>
        private float[] MeasurePrefixes(string text)
        {
            float[] offsets = new float[text.Length + 1];
            if (text.Length == 0)
                return offsets;
            Font font = _format.GetFont();
            using var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
            lock (MeasureLock)
            {
                for (int start = 0; start < text.Length; start += 32)
                {
                    int count = Math.Min(32, text.Length - start);
                    var ranges = new CharacterRange[count];
                    for (int i = 0; i < count; i++)
                        ranges[i] = new CharacterRange(start + i, 1);
                    format.SetMeasurableCharacterRanges(ranges);
                    Region[] regions = MeasureGraphics.MeasureCharacterRanges(text, font, new RectangleF(0, 0, 1e6f, 1e6f), format);
                    for (int i = 0; i < count; i++)
                    {
                        RectangleF bounds = regions[i].GetBounds(MeasureGraphics);
                        // A character GDI+ gives no width gets none, except a space, which gets a
                        // third of the font size; DirectWrite uses each glyph's own advance.
                        offsets[start + i + 1] = bounds.Width <= 0 ? offsets[start + i] + (text[start + i] == ' ' ? font.Size / 3 : 0) : bounds.Right;
                        regions[i].Dispose();
                    }
                }
            }
            for (int i = 1; i < offsets.Length; i++)
                offsets[i] = Math.Max(offsets[i], offsets[i - 1]);
            return offsets;
        }

        private Line[] GetLines()
        {
            if (_lines is not null)
                return _lines;
            var lines = new List<Line>();
            // Every mode but NoWrap wraps alike, at the last space that fits or else inside the
            // word; DirectWrite's WholeWord never splits a word and Character may break between
            // any two characters.
            bool wrap = _wordWrapping != DWriteWordWrapping.NoWrap && !float.IsInfinity(_maxWidth) && _maxWidth > 0;
            int paragraphStart = 0;
            while (paragraphStart <= _text.Length)
            {
                // Only '\n' ends a paragraph, and a '\r' just before it is left out of the line;
                // DirectWrite also breaks at a lone '\r' and at the Unicode line and paragraph
                // separators.
                int newline = _text.IndexOf('\n', paragraphStart);
                int paragraphEnd = newline < 0 ? _text.Length : newline;
                string paragraph = _text.Substring(paragraphStart, paragraphEnd - paragraphStart).TrimEnd('\r');
                float[] offsets = MeasurePrefixes(paragraph);
                int lineStart = 0;
                while (true)
                {
                    int lineEnd = paragraph.Length;
                    if (wrap && offsets[lineEnd] - offsets[lineStart] > _maxWidth)
                    {
                        int fit = lineStart + 1;
                        while (fit < paragraph.Length && offsets[fit + 1] - offsets[lineStart] <= _maxWidth)
                            fit++;
                        int space = paragraph.LastIndexOf(' ', fit - 1, fit - lineStart);
                        lineEnd = space > lineStart ? space + 1 : fit;
                    }
                    float[] lineOffsets = new float[lineEnd - lineStart + 1];
                    for (int i = 0; i < lineOffsets.Length; i++)
                        lineOffsets[i] = offsets[lineStart + i] - offsets[lineStart];
                    lines.Add(new Line { Start = paragraphStart + lineStart, Length = lineEnd - lineStart, Offsets = lineOffsets, Width = lineOffsets[lineOffsets.Length - 1] });
                    if (lineEnd >= paragraph.Length)
                        break;
                    lineStart = lineEnd;
                }
                if (newline < 0)
                    break;
                paragraphStart = newline + 1;
            }
            return _lines = lines.ToArray();
        }

        private float LineLeft(in Line line)
        {
            if (float.IsInfinity(_maxWidth))
                return 0;
            // Justified text is laid out as Leading here; DirectWrite stretches the spaces of each
            // wrapped line but the last to the box width.
            return TextAlignment switch
            {
                DWriteTextAlignment.Trailing => _maxWidth - line.Width,
                DWriteTextAlignment.Center => (_maxWidth - line.Width) / 2,
                _ => 0,
            };
        }

        private float TopOffset(float height)
        {
            if (float.IsInfinity(_maxHeight))
                return 0;
            return ParagraphAlignment switch
            {
                DWriteParagraphAlignment.Far => _maxHeight - height,
                DWriteParagraphAlignment.Center => (_maxHeight - height) / 2,
                _ => 0,
            };
        }

        public DWriteTextMetrics GetMetrics()
        {
            Line[] lines = GetLines();
            float width = 0;
            foreach (Line line in lines)
                width = Math.Max(width, line.Width);
            float height = lines.Length * LineHeight;
            // Width already counts trailing spaces, measured with MeasureTrailingSpaces, so both
            // widths are equal; DirectWrite's Width leaves trailing whitespace out.
            return new DWriteTextMetrics
            {
                Left = lines.Length > 0 ? LineLeft(lines[0]) : 0,
                Top = TopOffset(height),
                Width = width,
                WidthIncludingTrailingWhitespace = width,
                Height = height,
                LayoutWidth = _maxWidth,
                LayoutHeight = _maxHeight,
                LineCount = (uint)lines.Length,
            };
        }

        public DWriteLineMetrics[] GetLineMetrics()
        {
            Line[] lines = GetLines();
            var result = new DWriteLineMetrics[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                int end = lines[i].Start + lines[i].Length;
                uint newline = end < _text.Length && _text[end] == '\n' ? 1u : 0u;
                // TrailingWhitespaceLength is always 0 and the baseline is fixed at 0.8 of the
                // line height, whereas DirectWrite reports the trailing whitespace count and a
                // baseline from the font's ascent.
                result[i] = new DWriteLineMetrics { Length = (uint)lines[i].Length + newline, NewlineLength = newline, Height = LineHeight, Baseline = LineHeight * 0.8f };
            }
            return result;
        }

        /// <summary>The character at a point of the layout; <paramref name="isTrailingHit"/> tells
        /// whether the point is on its right half.</summary>
        public DWriteHitTestMetrics HitTestPoint(float x, float y, out bool isTrailingHit, out bool isInside)
        {
            Line[] lines = GetLines();
            float lineHeight = LineHeight;
            float top = TopOffset(lines.Length * lineHeight);
            int index = lines.Length == 0 ? -1 : (int)Math.Floor((y - top) / lineHeight);
            isInside = index >= 0 && index < lines.Length;
            index = Math.Max(0, Math.Min(lines.Length - 1, index));
            isTrailingHit = false;
            if (lines.Length == 0)
                return default;
            Line line = lines[index];
            float localX = x - LineLeft(line);
            if (localX < 0 || localX > line.Width)
                isInside = false;
            int position = 0;
            while (position < line.Length && line.Offsets[position + 1] <= localX)
                position++;
            if (position >= line.Length)
            {
                position = Math.Max(0, line.Length - 1);
                isTrailingHit = line.Length > 0;
            }
            else
            {
                isTrailingHit = localX > (line.Offsets[position] + line.Offsets[position + 1]) / 2;
            }
            // Length is 1 even for a surrogate pair or a combining sequence, where DirectWrite
            // gives the length of the whole cluster.
            return new DWriteHitTestMetrics
            {
                TextPosition = (uint)(line.Start + position),
                Length = 1,
                Left = LineLeft(line) + line.Offsets[position],
                Top = top + index * lineHeight,
                Width = line.Length == 0 ? 0 : line.Offsets[position + 1] - line.Offsets[position],
                Height = lineHeight,
                IsText = line.Length > 0,
            };
        }

        /// <summary>The boxes, one a line, that a range of text covers, moved by the origin given.</summary>
        public DWriteHitTestMetrics[] HitTestTextRange(uint textPosition, uint textLength, float originX = 0, float originY = 0)
        {
            Line[] lines = GetLines();
            float lineHeight = LineHeight;
            float top = TopOffset(lines.Length * lineHeight);
            var result = new List<DWriteHitTestMetrics>();
            long rangeEnd = (long)textPosition + textLength;
            for (int i = 0; i < lines.Length; i++)
            {
                Line line = lines[i];
                int start = (int)Math.Max(textPosition, line.Start);
                int end = (int)Math.Min(rangeEnd, line.Start + line.Length);
                if (end <= start)
                    continue;
                float left = LineLeft(line);
                result.Add(new DWriteHitTestMetrics
                {
                    TextPosition = (uint)start,
                    Length = (uint)(end - start),
                    Left = originX + left + line.Offsets[start - line.Start],
                    Top = originY + top + i * lineHeight,
                    Width = line.Offsets[end - line.Start] - line.Offsets[start - line.Start],
                    Height = lineHeight,
                    IsText = true,
                });
            }
            return result.ToArray();
        }

        /// <summary>Draws a range with another brush; null goes back to the brush of the call.</summary>
        public void SetDrawingEffect(D2D1Brush? brush, DWriteTextRange range)
        {
            // Only an effect with exactly the same start and length is replaced, so a null brush
            // leaves overlapping effects in place; DirectWrite sets the effect of every character
            // in the range.
            _effects.RemoveAll(effect => effect.Range.StartPosition == range.StartPosition && effect.Range.Length == range.Length);
            if (brush is not null)
                _effects.Add((range, brush));
        }

        /// <summary>Draws the layout at <paramref name="origin"/>.</summary>
        public void Draw(System.Drawing.Graphics graphics, PointF origin, D2D1Brush brush, bool clip)
        {
            Line[] lines = GetLines();
            float lineHeight = LineHeight;
            float top = origin.Y + TopOffset(lines.Length * lineHeight);
            Font font = _format.GetFont();
            using var defaultBrush = new SolidBrush(brush.GetPaintColor());
            using var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
            System.Drawing.Drawing2D.GraphicsState? state = null;
            if (clip && !float.IsInfinity(_maxWidth) && !float.IsInfinity(_maxHeight))
            {
                state = graphics.Save();
                graphics.IntersectClip(new RectangleF(origin.X, origin.Y, _maxWidth, _maxHeight));
            }
            for (int i = 0; i < lines.Length; i++)
            {
                Line line = lines[i];
                float x = origin.X + LineLeft(line);
                float y = top + i * lineHeight + Math.Max(0, (lineHeight - font.GetHeight()) / 2);
                if (_effects.Count == 0)
                {
                    graphics.DrawString(_text.Substring(line.Start, line.Length), font, defaultBrush, x, y, format);
                    continue;
                }
                for (int c = 0; c < line.Length; c++)
                {
                    int position = line.Start + c;
                    D2D1Brush? effect = null;
                    foreach (var (range, effectBrush) in _effects)
                    {
                        if (position >= range.StartPosition && position < range.StartPosition + range.Length)
                            effect = effectBrush;
                    }
                    if (effect is null)
                    {
                        graphics.DrawString(_text[position].ToString(), font, defaultBrush, x + line.Offsets[c], y, format);
                        continue;
                    }
                    using var effectPaint = new SolidBrush(effect.GetPaintColor());
                    graphics.DrawString(_text[position].ToString(), font, effectPaint, x + line.Offsets[c], y, format);
                }
            }
            if (state is not null)
                graphics.Restore(state);
        }

        object ICloneable.Clone() => Clone();

        public new DWriteTextLayout Clone()
        {
            var clone = new DWriteTextLayout(_text, _format, _maxWidth, _maxHeight)
            {
                WordWrapping = _wordWrapping,
                TextAlignment = TextAlignment,
                ParagraphAlignment = ParagraphAlignment,
            };
            clone._effects.AddRange(_effects);
            return clone;
        }

        public new void Dispose() => IsDisposed = true;
    }

    public sealed class DWriteFont
    {
        private readonly FontFamily _family;

        internal DWriteFont(FontFamily family) => _family = family;

        /// <summary>Whether the font draws <paramref name="character"/> (every character, here).</summary>
        public bool HasCharacter(uint character) => true;
    }

    public sealed class DWriteFontCollection : IDisposable
    {
        public bool FindFamilyName(string familyName, out uint index)
        {
            using var fonts = new InstalledFontCollection();
            FontFamily[] families = fonts.Families;
            for (int i = 0; i < families.Length; i++)
            {
                if (string.Equals(families[i].Name, familyName, StringComparison.OrdinalIgnoreCase))
                {
                    index = (uint)i;
                    return true;
                }
            }
            index = 0;
            return false;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Makes text formats and layouts.</summary>
    public sealed class DWriteFactory
    {
        public static DWriteFactory Shared { get; } = new DWriteFactory();

        /// <summary>
        /// fontStretch is ignored, so every format uses the family's normal width.
        /// </summary>
        public DWriteTextFormat CreateTextFormat(string fontFamilyName, float fontSize, DWriteFontWeight fontWeight = DWriteFontWeight.Normal, DWriteFontStyle fontStyle = DWriteFontStyle.Normal, DWriteFontStretch fontStretch = DWriteFontStretch.Normal)
            => new DWriteTextFormat(fontFamilyName, fontSize, fontWeight, fontStyle);

        public DWriteTextLayout CreateTextLayout(string text, DWriteTextFormat format, float maxWidth = float.PositiveInfinity, float maxHeight = float.PositiveInfinity)
            => new DWriteTextLayout(text, format, maxWidth, maxHeight);

        public DWriteTextLayout CreateTextLayout(StringBase text, DWriteTextFormat format, float maxWidth = float.PositiveInfinity, float maxHeight = float.PositiveInfinity)
            => new DWriteTextLayout(text.ToString(), format, maxWidth, maxHeight);

        public unsafe DWriteTextLayout CreateTextLayout(char* text, uint length, DWriteTextFormat format, float maxWidth, float maxHeight)
            => new DWriteTextLayout(new string(text, 0, (int)length), format, maxWidth, maxHeight);

        public unsafe DWriteTextLayout CreateTextLayout(char* text, int length, DWriteTextFormat format, float maxWidth, float maxHeight)
            => CreateTextLayout(text, (uint)length, format, maxWidth, maxHeight);

        /// <summary>
        /// checkForUpdates is ignored; the collection is read from the installed fonts on each
        /// FindFamilyName call.
        /// </summary>
        public DWriteFontCollection GetSystemFontCollection(bool checkForUpdates) => new DWriteFontCollection();
    }
}
