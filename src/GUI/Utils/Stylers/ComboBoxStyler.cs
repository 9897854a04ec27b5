/*
 * Gathers combo-box brushes by sub-key and copies them onto a ComboBox and its drop-down list.
 * Missing back, border and text brushes fall back to ControlStyler. Missing drop-down button
 * brushes fall back to ServerListStyler's button brushes. Both of those stylers must hold their
 * brushes before Apply runs for the fallbacks to take effect.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ComboBoxStyler : IUIElementStyler<ComboBox>, IBrushStyler {
        public const string PREFIX = @"app.combobox";
        public D2D1Brush BackBrush;
        public D2D1Brush BackDisabledBrush;
        public D2D1Brush BackHoveredBrush;
        public D2D1Brush BorderBrush;
        public D2D1Brush TextBrush;
        public D2D1Brush ListHoveredBrush;
        public D2D1Brush ListPressedBrush;
        public D2D1Brush ListHoveredTextBrush;
        public D2D1Brush DropdownButtonBrush;
        public D2D1Brush DropdownButtonHoveredBrush;
        public D2D1Brush DropdownButtonPressedBrush;
        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Case-sensitive exact match; unknown keys are ignored. The hovered and pressed drop-down
        /// button slots are filled from sub-keys ending in ".fore", while the resting one comes
        /// from "button.back".
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.BackBrush = brush;
                    break;
                case "back.disabled":
                    this.BackDisabledBrush = brush;
                    break;
                case "back.hovered":
                    this.BackHoveredBrush = brush;
                    break;
                case "border":
                    this.BorderBrush = brush;
                    break;
                case "list.itemhovered.back":
                    this.ListHoveredBrush = brush;
                    break;
                case "list.itempressed.back":
                    this.ListPressedBrush = brush;
                    break;
                case "list.itemhovered.fore":
                    this.ListHoveredTextBrush = brush;
                    break;
                case "button.back":
                    this.DropdownButtonBrush = brush;
                    break;
                case "button.hovered.fore":
                    this.DropdownButtonHoveredBrush = brush;
                    break;
                case "button.pressed.fore":
                    this.DropdownButtonPressedBrush = brush;
                    break;
                case "fore":
                    this.TextBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Reads both shared stylers at call time, so a later change to them reaches a combo box
        /// only on the next Apply.
        /// </summary>
        public void Apply(ComboBox element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            ServerListStyler serverListStyler = Stylers.ServerListStyler;
            element.BackBrush = BackBrush ?? controlStyler.BackBrush;
            element.BackDisabledBrush = BackDisabledBrush ?? controlStyler.BackDisabledBrush;
            element.BackHoveredBrush = BackHoveredBrush ?? controlStyler.BackHoveredBrush;
            element.BorderBrush = BorderBrush ?? controlStyler.BorderBrush;
            // The list has no back brush of its own. It reuses the box's "back" brush, or
            // ControlStyler.BackBrush when that is unset.
            element.ListBackBrush = BackBrush ?? controlStyler.BackBrush;
            // The three list item brushes have no fallback and are null when unset.
            element.ListHoveredBrush = ListHoveredBrush;
            element.ListHoveredTextBrush = ListHoveredTextBrush;
            element.ListPressBrush = ListPressedBrush;
            // Example: with only "button.back" set here, the resting button uses it, while the
            // hovered and pressed ones take ServerListStyler.ButtonHoveredBrush and
            // ButtonPressedBrush.
            element.DropdownButtonBrush = DropdownButtonBrush ?? serverListStyler.ButtonBrush;
            element.DropdownButtonHoveredBrush = DropdownButtonHoveredBrush ?? serverListStyler.ButtonHoveredBrush;
            element.DropdownButtonPressedBrush = DropdownButtonPressedBrush ?? serverListStyler.ButtonPressedBrush;
            element.TextBrush = TextBrush ?? controlStyler.ForeBrush;
        }
        /// <summary>
        /// Resets all eleven slots. The borrowed ControlStyler and ServerListStyler brushes are not
        /// touched.
        /// </summary>
        public void Clean() {
            BackBrush = null;
            BackDisabledBrush = null;
            BackHoveredBrush = null;
            BorderBrush = null;
            ListHoveredBrush = null;
            ListHoveredTextBrush = null;
            ListPressedBrush = null;
            DropdownButtonBrush = null;
            DropdownButtonHoveredBrush = null;
            DropdownButtonPressedBrush = null;
            TextBrush = null;
        }
    }
#pragma warning restore CS1591
}
