// Stand-in for ConcreteUI's Direct2D device context: draws with System.Drawing on the Graphics
// of the form being painted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.WIC;

namespace ConcreteUI.Graphics.Native.Direct2D
{
    public sealed class D2D1DeviceContext
    {
        private readonly Stack<GraphicsState> _clips = new Stack<GraphicsState>();
        private System.Drawing.Graphics _graphics;
        private D2D1TextAntialiasMode _textAntialiasMode;

        public D2D1DeviceContext(System.Drawing.Graphics graphics)
        {
            _graphics = graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        /// <summary>The Graphics drawn on.</summary>
        public System.Drawing.Graphics Graphics => _graphics;

        public bool IsDisposed => false;

        public D2D1TextAntialiasMode TextAntialiasMode
        {
            get => _textAntialiasMode;
            set
            {
                _textAntialiasMode = value;
                _graphics.TextRenderingHint = value switch
                {
                    D2D1TextAntialiasMode.ClearType => TextRenderingHint.ClearTypeGridFit,
                    D2D1TextAntialiasMode.Aliased => TextRenderingHint.SingleBitPerPixelGridFit,
                    _ => TextRenderingHint.AntiAlias,
                };
            }
        }

        private static Brush Paint(D2D1Brush brush) => new SolidBrush(brush.GetPaintColor());

        /// <summary>Fills the whole clip area with <paramref name="color"/>.</summary>
        public D2D1SolidColorBrush CreateSolidColorBrush(in D2D1ColorF color) => new D2D1SolidColorBrush(color);

        public void Clear(in D2D1ColorF color)
        {
            CompositingMode mode = _graphics.CompositingMode;
            _graphics.CompositingMode = CompositingMode.SourceCopy;
            using (Brush brush = new SolidBrush((Color)color))
                _graphics.FillRectangle(brush, _graphics.ClipBounds);
            _graphics.CompositingMode = mode;
        }

        /// <summary>Clears the clip area to <paramref name="clearColor"/>, then paints
        /// <paramref name="brush"/> over it.</summary>
        public void ClearAndFill(D2D1Brush? brush, in D2D1ColorF clearColor)
        {
            Clear(clearColor);
            if (brush is null)
                return;
            using Brush paint = Paint(brush);
            _graphics.FillRectangle(paint, _graphics.ClipBounds);
        }

        public void FillRectangle(in RectF rect, D2D1Brush? brush)
        {
            if (brush is null || rect.IsEmpty)
                return;
            using Brush paint = Paint(brush);
            _graphics.FillRectangle(paint, rect.Left, rect.Top, rect.Width, rect.Height);
        }

        public void DrawRectangle(in RectF rect, D2D1Brush? brush, float strokeWidth = 1f, D2D1StrokeStyle? strokeStyle = null)
        {
            if (brush is null)
                return;
            using var pen = new Pen(brush.GetPaintColor(), strokeWidth);
            _graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width, rect.Height);
        }

        public void DrawLine(PointF point0, PointF point1, D2D1Brush? brush, float strokeWidth = 1f, D2D1StrokeStyle? strokeStyle = null)
        {
            if (brush is null)
                return;
            using var pen = new Pen(brush.GetPaintColor(), strokeWidth);
            _graphics.DrawLine(pen, point0, point1);
        }

        /// <summary>
        /// measuringMode is ignored and glyphs are placed by System.Drawing, whereas Direct2D lays
        /// text out with GDI-compatible metrics under the two GDI modes.
        /// </summary>
        public void DrawText(string text, DWriteTextFormat format, in RectF rect, D2D1Brush? brush,
            D2D1DrawTextOptions options = D2D1DrawTextOptions.None, DWriteMeasuringMode measuringMode = DWriteMeasuringMode.Natural)
        {
            if (brush is null || string.IsNullOrEmpty(text))
                return;
            using var layout = new DWriteTextLayout(text, format, rect.Width, rect.Height);
            layout.Draw(_graphics, rect.Location, brush, (options & D2D1DrawTextOptions.Clip) != 0);
        }

        public void DrawTextLayout(PointF origin, DWriteTextLayout? layout, D2D1Brush? brush, D2D1DrawTextOptions options = D2D1DrawTextOptions.None)
        {
            if (layout is null || brush is null || layout.IsDisposed)
                return;
            layout.Draw(_graphics, origin, brush, (options & D2D1DrawTextOptions.Clip) != 0);
        }

        /// <summary>
        /// Cubic falls back to linear filtering here; Direct2D draws it with cubic interpolation.
        /// </summary>
        public void DrawBitmap(D2D1Bitmap? bitmap, in RectF destination, float opacity, D2D1InterpolationMode interpolationMode)
            => DrawBitmap(bitmap, destination, opacity, interpolationMode == D2D1InterpolationMode.NearestNeighbor ? D2D1BitmapInterpolationMode.NearestNeighbor : D2D1BitmapInterpolationMode.Linear);

        public void DrawBitmap(D2D1Bitmap? bitmap, in RectF destination, float opacity = 1f, D2D1BitmapInterpolationMode interpolationMode = D2D1BitmapInterpolationMode.Linear)
        {
            if (bitmap is null || bitmap.IsDisposed)
                return;
            InterpolationMode mode = _graphics.InterpolationMode;
            _graphics.InterpolationMode = interpolationMode == D2D1BitmapInterpolationMode.Linear ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            _graphics.DrawImage(bitmap.Bitmap, new RectangleF(destination.Left, destination.Top, destination.Width, destination.Height));
            _graphics.InterpolationMode = mode;
        }

        /// <summary>
        /// antialiasMode is ignored, whereas Direct2D snaps the clip to whole pixels under Aliased.
        /// </summary>
        public void PushAxisAlignedClip(in RectF rect, D2D1AntialiasMode antialiasMode)
        {
            _clips.Push(_graphics.Save());
            _graphics.IntersectClip(new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height));
        }

        /// <summary>
        /// Graphics.Restore brings back the whole state saved by the matching push, so a transform
        /// or quality setting changed in between is undone too; Direct2D's pop only removes the
        /// clip.
        /// </summary>
        public void PopAxisAlignedClip()
        {
            if (_clips.Count > 0)
                _graphics.Restore(_clips.Pop());
        }

        /// <summary>
        /// properties is ignored and the image is copied into a new GDI+ bitmap.
        /// </summary>
        public D2D1Bitmap CreateBitmapFromWicBitmap(WICBitmapSource source, object? properties) => new D2D1Bitmap(new Bitmap(source.Image));
    }

    /// <summary>How lines are dashed; only solid lines are drawn here.</summary>
    public sealed class D2D1StrokeStyle : D2D1Resource
    {
    }
}
