/*
 * Collects context-menu brushes by sub-key and copies them onto a ContextMenu. The menu's
 * background, border and both text brushes fall back to ControlStyler when unset. The three
 * item-state brushes are passed on as they are, null included.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ContextMenuStyler : IUIElementStyler<ContextMenu>, IBrushStyler {
        public const string PREFIX = @"app.contextmenu";
        public D2D1Brush BackBrush;
        public D2D1Brush BorderBrush;
        public D2D1Brush TextBrush;
        public D2D1Brush InactiveTextBrush;
        public D2D1Brush HoveredBrush;
        public D2D1Brush HoveredTextBrush;
        public D2D1Brush ClickedBrush;

        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Exact, case-sensitive sub-key match; other keys are ignored. Note that
        /// "item.pressed.back" fills ClickedBrush.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.BackBrush = brush;
                    break;
                case "border":
                    this.BorderBrush = brush;
                    break;
                case "fore":
                    this.TextBrush = brush;
                    break;
                case "fore.inactive":
                    this.InactiveTextBrush = brush;
                    break;
                case "item.hovered.back":
                    this.HoveredBrush = brush;
                    break;
                case "item.hovered.fore":
                    this.HoveredTextBrush = brush;
                    break;
                case "item.pressed.back":
                    this.ClickedBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// ControlStyler is read at call time, so its brushes must already be set for the fallbacks
        /// to be non-null.
        /// </summary>
        public void Apply(ContextMenu element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            element.BackBrush = BackBrush ?? controlStyler.BackBrush;
            element.BorderBrush = BorderBrush ?? controlStyler.BorderBrush;
            element.TextBrush = TextBrush ?? controlStyler.ForeBrush;
            element.InactiveTextBrush = InactiveTextBrush ?? controlStyler.ForeInactiveBrush;
            // There is no fallback for the hovered item back, hovered item text or pressed item
            // back.
            element.HoveredBrush = HoveredBrush;
            element.HoveredTextBrush = HoveredTextBrush;
            element.ClickedBrush = ClickedBrush;
        }
        /// <summary>
        /// After this, the next Apply gives ControlStyler brushes for the first four element
        /// brushes and null for the other three.
        /// </summary>
        public void Clean() {
            BackBrush = null;
            BorderBrush = null;
            TextBrush = null;
            InactiveTextBrush = null;
            HoveredBrush = null;
            HoveredTextBrush = null;
            ClickedBrush = null;
        }
    }
#pragma warning restore CS1591
}
