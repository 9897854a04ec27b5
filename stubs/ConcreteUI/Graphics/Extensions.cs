// Part of the ConcreteUI stand-in: copies of drawing resources and the ClearType switch.
using System;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;

namespace ConcreteUI.Graphics
{
    public static class ResourceCloneExtensions
    {
        /// <summary>A copy the caller owns, or null when the layout is disposed already.</summary>
        public static DWriteTextLayout? CloneOrNull(this DWriteTextLayout layout)
            => layout.IsDisposed ? null : (DWriteTextLayout)layout.Clone();

        /// <summary>A copy the caller owns, or null when the brush is disposed already.</summary>
        public static D2D1Brush? CloneOrNull(this D2D1Brush brush)
            => brush.IsDisposed ? null : (D2D1Brush)brush.Clone();
    }

    /// <summary>
    /// Switches text drawing to ClearType while the background under it is opaque, and back to
    /// grayscale when disposed.
    /// </summary>
    public readonly struct ClearTypeToken : IDisposable
    {
        private readonly D2D1DeviceContext? _context;

        private ClearTypeToken(D2D1DeviceContext context) => _context = context;

        public static ClearTypeToken TryEnterClearTypeMode(IRenderer renderer, D2D1DeviceContext context, D2D1Brush backBrush)
        {
            if (backBrush.GetPaintColor().A < 255)
                return default;
            context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
            return new ClearTypeToken(context);
        }

        public void Dispose()
        {
            if (_context is not null)
                _context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
        }
    }
}
