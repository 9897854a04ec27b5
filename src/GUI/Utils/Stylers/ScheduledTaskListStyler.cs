/*
 * Collects brushes for a scheduled-task list by sub-key and copies them onto a ScheduledTaskList.
 * Item back, text and description brushes fall back to ControlStyler. Each scroll-bar brush falls
 * back to the matching one in ScrollBarStyler, so a list-specific scroll-bar colour overrides the
 * shared one only for this control. The background is a fixed StaticResources colour rather than a
 * brush from SetBrush.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ScheduledTaskListStyler : IUIElementStyler<ScheduledTaskList>, IBrushStyler {
        public const string PREFIX = @"app.scheduledtasklist";

        /// <summary>
        /// Item brushes. In Apply, unset ones take ControlStyler's back, fore and description
        /// brushes in that order.
        /// </summary>
        public D2D1Brush ItemBackBrush;
        public D2D1Brush ItemForeBrush;
        public D2D1Brush ItemDescriptionBrush;

        public D2D1Brush ButtonBrush;
        public D2D1Brush ButtonHoveredBrush;
        public D2D1Brush ButtonPressedBrush;

        public D2D1Brush RemoveButtonBrush;
        public D2D1Brush RemoveButtonHoveredBrush;
        public D2D1Brush RemoveButtonPressedBrush;

        /// <summary>
        /// Per-list scroll-bar overrides. In Apply, each unset one gives way to the same-state
        /// brush in ScrollBarStyler.
        /// </summary>
        public D2D1Brush ScrollBarBackBrush;
        public D2D1Brush ScrollBarForeBrush;
        public D2D1Brush ScrollBarForeHoveredBrush;
        public D2D1Brush ScrollBarForePressedBrush;

        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Exact, case-sensitive match; unknown sub-keys are ignored. Scroll-bar keys here carry a
        /// "scrollbar." prefix, unlike the bare "back" and "fore" keys in ScrollBarStyler.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.ItemBackBrush = brush;
                    break;
                case "fore":
                    this.ItemForeBrush = brush;
                    break;
                case "fore.description":
                    this.ItemDescriptionBrush = brush;
                    break;
                case "button":
                    this.ButtonBrush = brush;
                    break;
                case "button.hovered":
                    this.ButtonHoveredBrush = brush;
                    break;
                case "button.pressed":
                    this.ButtonPressedBrush = brush;
                    break;
                case "removebutton":
                    this.RemoveButtonBrush = brush;
                    break;
                case "removebutton.hovered":
                    this.RemoveButtonHoveredBrush = brush;
                    break;
                case "removebutton.pressed":
                    this.RemoveButtonPressedBrush = brush;
                    break;
                case "scrollbar.back":
                    this.ScrollBarBackBrush = brush;
                    break;
                case "scrollbar.fore":
                    this.ScrollBarForeBrush = brush;
                    break;
                case "scrollbar.fore.hovered":
                    this.ScrollBarForeHoveredBrush = brush;
                    break;
                case "scrollbar.fore.pressed":
                    this.ScrollBarForePressedBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Reads ControlStyler and ScrollBarStyler at call time, so both must be filled first for
        /// the fallbacks to be non-null.
        /// </summary>
        public void Apply(ScheduledTaskList element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            ScrollBarStyler scrollBarStyler = Stylers.ScrollBarStyler;
            element.ItemBackBrush = ItemBackBrush ?? controlStyler.BackBrush;
            element.ItemForeBrush = ItemForeBrush ?? controlStyler.ForeBrush;
            element.ItemDescriptionBrush = ItemDescriptionBrush ?? controlStyler.ForeDescriptionBrush;
            // Uses StaticResources.serverListBack, the same colour ServerListStyler gives its
            // element.
            element.BackColor = StaticResources.serverListBack;
            // Example: with only "scrollbar.fore" set here, the fore brush uses it, while the
            // back, hovered and pressed brushes come from ScrollBarStyler.
            element.ScrollBarBackBrush = ScrollBarBackBrush ?? scrollBarStyler.ScrollBarBackBrush;
            element.ScrollBarForeBrush = ScrollBarForeBrush ?? scrollBarStyler.ScrollBarForeBrush;
            element.ScrollBarForeBrushHovered = ScrollBarForeHoveredBrush ?? scrollBarStyler.ScrollBarForeBrushHovered;
            element.ScrollBarForeBrushPressed = ScrollBarForePressedBrush ?? scrollBarStyler.ScrollBarForeBrushPressed;
        }
        /// <summary>
        /// Resets all thirteen slots, so the next Apply uses only the shared fallbacks.
        /// </summary>
        public void Clean() {
            ItemBackBrush = null;
            ItemForeBrush = null;
            ItemDescriptionBrush = null;
            ScrollBarBackBrush = null;
            ScrollBarForeBrush = null;
            ScrollBarForeHoveredBrush = null;
            ScrollBarForePressedBrush = null;
            ButtonBrush = null;
            ButtonHoveredBrush = null;
            ButtonPressedBrush = null;
            RemoveButtonBrush = null;
            RemoveButtonHoveredBrush = null;
            RemoveButtonPressedBrush = null;
        }
    }
#pragma warning restore CS1591
}
