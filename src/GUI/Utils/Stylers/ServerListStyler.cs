/*
 * Collects server-list brushes by sub-key and copies them onto a ServerList. Item brushes fall
 * back to ControlStyler and scroll-bar brushes to ScrollBarStyler, while the background is the
 * fixed StaticResources.serverListBack. ComboBoxStyler also reads its button brushes as fallbacks
 * for the drop-down button. Setting them therefore changes combo boxes that have no button brushes
 * of their own.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ServerListStyler : IUIElementStyler<ServerList>, IBrushStyler {
        public const string PREFIX = @"app.serverlist";

        public D2D1Brush ItemBackBrush;
        public D2D1Brush ItemForeBrush;
        public D2D1Brush ItemDescriptionBrush;

        /// <summary>
        /// Read by ComboBoxStyler.Apply as fallbacks for the drop-down button in its resting,
        /// hovered and pressed states.
        /// </summary>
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
        /// Exact, case-sensitive match; unknown sub-keys are ignored. The set of sub-keys is the
        /// same as ScheduledTaskListStyler's.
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
        public void Apply(ServerList element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            ScrollBarStyler scrollBarStyler = Stylers.ScrollBarStyler;
            // Example: with "fore" set but not "back", items draw their text with that brush on
            // ControlStyler.BackBrush.
            element.ItemBackBrush = ItemBackBrush ?? controlStyler.BackBrush;
            element.ItemForeBrush = ItemForeBrush ?? controlStyler.ForeBrush;
            element.ItemDescriptionBrush = ItemDescriptionBrush ?? controlStyler.ForeDescriptionBrush;
            element.BackColor = StaticResources.serverListBack;
            // Each scroll-bar brush uses this list's own value if set, otherwise the shared one,
            // which may itself be null.
            element.ScrollBarBackBrush = ScrollBarBackBrush ?? scrollBarStyler.ScrollBarBackBrush;
            element.ScrollBarForeBrush = ScrollBarForeBrush ?? scrollBarStyler.ScrollBarForeBrush;
            element.ScrollBarForeBrushHovered = ScrollBarForeHoveredBrush ?? scrollBarStyler.ScrollBarForeBrushHovered;
            element.ScrollBarForeBrushPressed = ScrollBarForePressedBrush ?? scrollBarStyler.ScrollBarForeBrushPressed;
        }
        /// <summary>
        /// Clearing the button slots here also empties ComboBoxStyler's drop-down button fallbacks
        /// until they are set again.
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
