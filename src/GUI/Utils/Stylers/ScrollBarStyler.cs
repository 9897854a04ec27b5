/*
 * Holds the shared scroll-bar brushes. Unlike the other stylers, it is not an element styler.
 * ListBoxStyler, ScheduledTaskListStyler and ServerListStyler read its public fields directly, and
 * its own Apply writes them onto any ScrollableElementBase.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ScrollBarStyler : IBrushStyler {
        public string GetPrefix() => PREFIX;
        public const string PREFIX = @"app.scrollbar";
        public D2D1Brush ScrollBarBackBrush;
        public D2D1Brush ScrollBarForeBrush;
        public D2D1Brush ScrollBarForeBrushHovered;
        public D2D1Brush ScrollBarForeBrushPressed;
        /// <summary>
        /// Exact, case-sensitive match; unknown sub-keys are ignored.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.ScrollBarBackBrush = brush;
                    break;
                case "fore":
                    this.ScrollBarForeBrush = brush;
                    break;
                case "fore.hovered":
                    this.ScrollBarForeBrushHovered = brush;
                    break;
                case "fore.pressed":
                    this.ScrollBarForeBrushPressed = brush;
                    break;
            }
        }
        /// <summary>
        /// Copies the four brushes with no fallback, so unset ones arrive as null.
        /// </summary>
        public void Apply(ScrollableElementBase element) {
            element.ScrollBarBackBrush = ScrollBarBackBrush;
            element.ScrollBarForeBrush = ScrollBarForeBrush;
            element.ScrollBarForeBrushHovered = ScrollBarForeBrushHovered;
            element.ScrollBarForeBrushPressed = ScrollBarForeBrushPressed;
        }
        /// <summary>
        /// Clearing these also removes the fallback that the list stylers use for their own unset
        /// scroll-bar brushes, and the values ListBoxStyler copies.
        /// </summary>
        public void Clean() {
            ScrollBarBackBrush = null;
            ScrollBarForeBrush = null;
            ScrollBarForeBrushHovered = null;
            ScrollBarForeBrushPressed = null;
        }
    }
#pragma warning restore CS1591
}
