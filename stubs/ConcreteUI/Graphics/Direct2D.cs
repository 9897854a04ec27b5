// Stand-in for ConcreteUI, the UI library the program's windows are drawn with (it draws with
// Direct2D and DirectWrite on Windows): a replacement written for this program that draws with
// System.Drawing on the Graphics of the form being painted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;

namespace ConcreteUI.Graphics.Native.Direct2D
{
    /// <summary>A colour with components from 0 to 1.</summary>
    public struct D2D1ColorF : IEquatable<D2D1ColorF>
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public D2D1ColorF(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>From components of 0 to 255.</summary>
        public D2D1ColorF(int r, int g, int b, int a = 255) : this(r / 255f, g / 255f, b / 255f, a / 255f)
        {
        }

        public static explicit operator D2D1ColorF(Color color) => new D2D1ColorF(color.R, color.G, color.B, (int)color.A);

        public static explicit operator Color(D2D1ColorF color)
            => Color.FromArgb(ToByte(color.A), ToByte(color.R), ToByte(color.G), ToByte(color.B));

        private static int ToByte(float value) => (int)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f);

        public bool Equals(D2D1ColorF other) => R == other.R && G == other.G && B == other.B && A == other.A;

        public override bool Equals(object? obj) => obj is D2D1ColorF other && Equals(other);

        public override int GetHashCode() => ((Color)this).ToArgb();

        public static bool operator ==(D2D1ColorF a, D2D1ColorF b) => a.Equals(b);

        public static bool operator !=(D2D1ColorF a, D2D1ColorF b) => !a.Equals(b);
    }

    public enum D2D1AntialiasMode
    {
        PerPrimitive,
        Aliased,
    }

    public enum D2D1TextAntialiasMode
    {
        Default,
        ClearType,
        Grayscale,
        Aliased,
    }

    [Flags]
    public enum D2D1DrawTextOptions
    {
        None = 0,
        NoSnap = 1,
        Clip = 2,
        EnableColorFont = 4,
        DisableColorBitmapSnapping = 8,
    }

    /// <summary>
    /// Only the first three of Direct2D's interpolation modes are declared; it also has
    /// multi-sample linear, anisotropic and high-quality cubic.
    /// </summary>
    public enum D2D1InterpolationMode
    {
        NearestNeighbor,
        Linear,
        Cubic,
    }

    public enum D2D1BitmapInterpolationMode
    {
        NearestNeighbor,
        Linear,
    }

    /// <summary>Something drawn with that must be disposed.</summary>
    public abstract class D2D1Resource : IDisposable
    {
        public bool IsDisposed { get; private set; }

        protected virtual void DisposeCore()
        {
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            DisposeCore();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>A picture in memory.</summary>
    public sealed class D2D1Bitmap : D2D1Resource
    {
        public D2D1Bitmap(Bitmap bitmap) => Bitmap = bitmap;

        public Bitmap Bitmap { get; }

        /// <summary>
        /// In pixels of the wrapped bitmap, whereas a Direct2D bitmap's size is in
        /// device-independent pixels and differs from its pixel size when its DPI is not 96.
        /// </summary>
        public SizeF Size => Bitmap.Size;

        protected override void DisposeCore() => Bitmap.Dispose();
    }
}

namespace ConcreteUI.Graphics.Native.Direct2D.Brushes
{
    public abstract class D2D1Brush : D2D1Resource, ICloneable
    {
        /// <summary>The colour the brush paints with.</summary>
        public abstract Color GetPaintColor();

        public abstract object Clone();
    }

    public sealed class D2D1SolidColorBrush : D2D1Brush
    {
        public D2D1SolidColorBrush(D2D1ColorF color) => Color = color;

        public D2D1ColorF Color { get; set; }

        public override Color GetPaintColor() => (Color)Color;

        public override object Clone() => new D2D1SolidColorBrush(Color);
    }
}
