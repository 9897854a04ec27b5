/*
 * Builds four font-based icons once, in a process-wide singleton, and draws them on request into a
 * Direct2D device context. The private constructor asks the shared FontIconFactory for each icon.
 * Each Get method tries a chain of fonts in a fixed order and keeps the first icon that is
 * created, all at the size given by Constants.MenuRightButtonIconSize. When every font in a chain
 * fails, the field stays null and the matching Render method draws nothing. Dispose releases the
 * icons only once; later calls and the finalizer do not touch them again.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Utils;
using LorriVo.Common.Windows.Structures;

namespace LorriVo.Windows.GUI.Utils {
    internal sealed class FontIconResources : IDisposable {
        /// <summary>
        /// Built during type initialization, so the font lookups run once, on first use of the
        /// class, and not on each render.
        /// </summary>
        private static readonly FontIconResources _instance = new FontIconResources();

        public static FontIconResources Instance => _instance;

        private readonly FontIcon _playIcon;
        private readonly FontIcon _stopIcon;
        private readonly FontIcon _restartIcon;
        private readonly FontIcon _aboutIcon;
        /// <summary>
        /// Set by the first Dispose(bool) call, so any later call returns at once without disposing
        /// the icons a second time.
        /// </summary>
        private bool _disposed;

        private FontIconResources() {
            FontIconFactory iconFactory = FontIconFactory.Instance;
            _playIcon = GetPlayIcon(iconFactory);
            _stopIcon = GetStopIcon(iconFactory);
            _restartIcon = GetRestartIcon(iconFactory);
            _aboutIcon = GetAboutIcon(iconFactory);
        }
        /// <summary>
        /// Tries the FluentUI font first, then the Segoe symbol font, then Webdings. It returns
        /// null only when all three attempts fail.
        /// </summary>
        private static FontIcon GetPlayIcon(FontIconFactory factory) {
            SizeF size = Constants.MenuRightButtonIconSize;
            if (factory.TryCreateFluentUIFontIcon('\uf5b0', size, out FontIcon icon))
                return icon;
            if (factory.TryCreateSegoeSymbolFontIcon('\u23f5', size, out icon))
                return icon;
            if (factory.TryCreateWebdingsFontIcon('\uf034', size, out icon))
                return icon;
            return null;
        }
        /// <summary>
        /// Same fallback chain as the play icon, except that two FluentUI code points are tried
        /// before falling back to the Segoe symbol and Webdings fonts.
        /// </summary>
        private static FontIcon GetStopIcon(FontIconFactory factory) {
            SizeF size = Constants.MenuRightButtonIconSize;
            if (factory.TryCreateFluentUIFontIcon('\uee95', size, out FontIcon icon))
                return icon;
            if (factory.TryCreateFluentUIFontIcon('\ue71a', size, out icon))
                return icon;
            if (factory.TryCreateSegoeSymbolFontIcon('\u23f9', size, out icon))
                return icon;
            if (factory.TryCreateWebdingsFontIcon('\uf03c', size, out icon))
                return icon;
            return null;
        }
        private static FontIcon GetRestartIcon(FontIconFactory factory) {
            SizeF size = Constants.MenuRightButtonIconSize;
            if (factory.TryCreateFluentUIFontIcon('\ue8ee', size, out FontIcon icon))
                return icon;
            // This candidate is passed as a uint code point, because 0x1F501 is above 0xFFFF and
            // cannot fit in a single char.
            if (factory.TryCreateSegoeSymbolFontIcon(0x1F501u, size, out icon))
                return icon;
            if (factory.TryCreateWebdingsFontIcon('\uf071', size, out icon))
                return icon;
            return null;
        }
        private static FontIcon GetAboutIcon(FontIconFactory factory) {
            SizeF size = Constants.MenuRightButtonIconSize;
            if (factory.TryCreateFluentUIFontIcon('\ue946', size, out FontIcon icon))
                return icon;
            if (factory.TryCreateSegoeSymbolFontIcon('\uf069', size, out icon))
                return icon;
            if (factory.TryCreateWebdingsFontIcon('\u0069', size, out icon))
                return icon;
            return null;
        }

        /// <summary>
        /// The rect is passed by in reference and converted to RectangleF for FontIcon.Render. The
        /// null-conditional call turns a missing icon into a no-op instead of an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RenderPlayIcon(D2D1DeviceContext context, in RectF rect, D2D1Brush brush)
            => _playIcon?.Render(context, (RectangleF)rect, brush);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RenderStopIcon(D2D1DeviceContext context, in RectF rect, D2D1Brush brush)
            => _stopIcon?.Render(context, (RectangleF)rect, brush);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RenderRestartIcon(D2D1DeviceContext context, in RectF rect, D2D1Brush brush)
            => _restartIcon?.Render(context, (RectangleF)rect, brush);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RenderAboutIcon(D2D1DeviceContext context, in RectF rect, D2D1Brush brush)
            => _aboutIcon?.Render(context, (RectangleF)rect, brush);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Dispose(bool disposing) {
            if (_disposed)
                return;
            _disposed = true;
            if (!disposing)
                return;
            _playIcon?.Dispose();
            _stopIcon?.Dispose();
            _restartIcon?.Dispose();
            _aboutIcon?.Dispose();
        }
        ~FontIconResources() {
            Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from running after an explicit Dispose
            // has already released the icons.
            GC.SuppressFinalize(this);
        }
    }
}
