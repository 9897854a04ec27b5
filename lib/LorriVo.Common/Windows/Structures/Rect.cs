/*
 * Two rectangle structs, one in whole pixels and one in floating-point pixels, each stored as
 * left, top, right and bottom edges. Width and height are derived from the edges. Rect converts to
 * RectF implicitly, and RectF converts to Rect by rounding each edge with Math.Round, where
 * midpoints go to the even neighbour (2.5 becomes 2, 3.5 becomes 4). Both also convert to and from
 * System.Drawing's Rectangle and RectangleF, which hold a corner plus width and height instead of
 * the opposite corner. Both count the left and top edges as inside and the right and bottom edges
 * as outside.
 */
using System.Drawing;
using System.Runtime.CompilerServices;

namespace LorriVo.Common.Windows.Structures
{
    /// <summary>
    /// A rectangle in whole pixels, kept as its four edges (the Windows RECT layout); X and Y are
    /// the left and top edges.
    /// </summary>
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int X
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => Left;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Left = value;
        }

        public int Y
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => Top;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Top = value;
        }

        /// <summary>
        /// Derived from the edges, so Rect(10, 20, 30, 50) has width 20 and height 30. It is
        /// negative when Right lies left of Left.
        /// </summary>
        public readonly int Width => Right - Left;

        public readonly int Height => Bottom - Top;

        public readonly Point Location => new Point(Left, Top);

        /// <summary>
        /// True for zero or negative width or height, so a rectangle with Left == Right holds no
        /// point.
        /// </summary>
        public readonly bool IsEmpty => Right <= Left || Bottom <= Top;

        /// <summary>Whether the point is inside; the right and bottom edges are outside.</summary>
        public readonly bool Contains(Point point) => Left <= point.X && point.X < Right && Top <= point.Y && point.Y < Bottom;

        /// <summary>
        /// Same half-open test with float coordinates: for edges 0 and 10, x = 9.99 is inside and x
        /// = 10 is not.
        /// </summary>
        public readonly bool Contains(PointF point) => Left <= point.X && point.X < Right && Top <= point.Y && point.Y < Bottom;

        /// <summary>
        /// Turns a corner plus a size into edges: (5, 5, 10, 20) gives Right 15 and Bottom 25.
        /// </summary>
        public static Rect FromXYWH(int x, int y, int width, int height) => new Rect(x, y, x + width, y + height);

        public static implicit operator RectF(Rect rect) => new RectF(rect.Left, rect.Top, rect.Right, rect.Bottom);

        /// <summary>
        /// Rectangle takes a position and a size, so Width and Height are passed rather than Right
        /// and Bottom.
        /// </summary>
        public static implicit operator Rectangle(Rect rect) => new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);

        /// <summary>
        /// Reads Right and Bottom from Rectangle, which computes them as X + Width and Y + Height.
        /// </summary>
        public static implicit operator Rect(Rectangle rect) => new Rect(rect.Left, rect.Top, rect.Right, rect.Bottom);

        public static bool operator ==(Rect a, Rect b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public override readonly bool Equals(object? obj) => obj is Rect other && this == other;

        /// <summary>
        /// Mixes the four edges with multiplications by 397, so the same values in different edges
        /// usually give different hashes.
        /// </summary>
        public override readonly int GetHashCode() => ((Left * 397 ^ Top) * 397 ^ Right) * 397 ^ Bottom;

        public override readonly string ToString() => $"{{Left={Left}, Top={Top}, Right={Right}, Bottom={Bottom}}}";
    }

    /// <summary>
    /// A rectangle in floating-point pixels, kept as its four edges; X and Y are the left and top
    /// edges.
    /// </summary>
    public struct RectF
    {
        /// <summary>
        /// Edges in floating-point pixels. The equality operator below compares them exactly, so
        /// values that differ only by rounding noise are unequal.
        /// </summary>
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float X
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => Left;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Left = value;
        }

        public float Y
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => Top;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Top = value;
        }

        public readonly float Width => Right - Left;

        public readonly float Height => Bottom - Top;

        public readonly PointF Location => new PointF(Left, Top);

        public readonly PointF TopLeft => new PointF(Left, Top);

        public readonly PointF TopRight => new PointF(Right, Top);

        public readonly PointF BottomLeft => new PointF(Left, Bottom);

        public readonly PointF BottomRight => new PointF(Right, Bottom);

        public readonly bool IsEmpty => Right <= Left || Bottom <= Top;

        /// <summary>Whether the point is inside; the right and bottom edges are outside.</summary>
        public readonly bool Contains(PointF point) => Left <= point.X && point.X < Right && Top <= point.Y && point.Y < Bottom;

        /// <summary>
        /// Widens the integer point to PointF and uses the float test.
        /// </summary>
        public readonly bool Contains(Point point) => Contains((PointF)point);

        public static RectF FromXYWH(float x, float y, float width, float height) => new RectF(x, y, x + width, y + height);

        /// <summary>
        /// Uses the location as the top-left corner: (1.5, 2) with size (3, 4) gives edges 1.5, 2,
        /// 4.5 and 6.
        /// </summary>
        public static RectF FromXYWH(System.Drawing.PointF location, System.Drawing.SizeF size) => FromXYWH(location.X, location.Y, size.Width, size.Height);

        /// <summary>Rounds each edge to the nearest whole pixel.</summary>
        public static explicit operator Rect(RectF rect)
            => new Rect((int)System.Math.Round(rect.Left), (int)System.Math.Round(rect.Top), (int)System.Math.Round(rect.Right), (int)System.Math.Round(rect.Bottom));

        /// <summary>
        /// RectangleF takes a position and a size, so Width and Height are passed instead of the
        /// far edges.
        /// </summary>
        public static implicit operator RectangleF(RectF rect) => new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);

        public static implicit operator RectF(RectangleF rect) => new RectF(rect.Left, rect.Top, rect.Right, rect.Bottom);

        public static bool operator ==(RectF a, RectF b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

        public static bool operator !=(RectF a, RectF b) => !(a == b);

        public override readonly bool Equals(object? obj) => obj is RectF other && this == other;

        /// <summary>
        /// Weights the edges' hashes by 1, 3, 7 and 11 before combining them, so the same value in
        /// different edges tends to hash differently.
        /// </summary>
        public override readonly int GetHashCode() => Left.GetHashCode() ^ Top.GetHashCode() * 3 ^ Right.GetHashCode() * 7 ^ Bottom.GetHashCode() * 11;

        public override readonly string ToString() => $"{{Left={Left}, Top={Top}, Right={Right}, Bottom={Bottom}}}";
    }
}
