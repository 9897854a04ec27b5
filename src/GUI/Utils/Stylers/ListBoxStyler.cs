/*
 * Styles a ListBox from three sources. The first is its own back, disabled back, border and text
 * brushes, set by sub-key. The second is the check-box brushes held by CheckBoxStyler, and the
 * third is the scroll-bar brushes held by ScrollBarStyler. Only the first group lives here, so
 * check-box or scroll-bar colours for list boxes are changed through those stylers.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ListBoxStyler : IUIElementStyler<ListBox>, IBrushStyler {
        public const string PREFIX = @"app.listbox";
        /// <summary>
        /// Private, unlike the other stylers' slots, so only SetBrush can fill them.
        /// </summary>
        private D2D1Brush BackBrush;
        private D2D1Brush BackDisabledBrush;
        private D2D1Brush BorderBrush;
        private D2D1Brush TextBrush;
        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Exact, case-sensitive match; unknown sub-keys are ignored.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.BackBrush = brush;
                    break;
                case "back.disabled":
                    this.BackDisabledBrush = brush;
                    break;
                case "border":
                    this.BorderBrush = brush;
                    break;
                case "fore":
                    this.TextBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Reads all three shared stylers at call time, so each must be filled before this runs.
        /// </summary>
        public void Apply(ListBox element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            CheckBoxStyler checkBoxStyler = Stylers.CheckBoxStyler;
            ScrollBarStyler scrollBarStyler = Stylers.ScrollBarStyler;
            element.BackBrush = BackBrush ?? controlStyler.BackBrush;
            element.BackDisabledBrush = BackDisabledBrush ?? controlStyler.BackDisabledBrush;
            element.BorderBrush = BorderBrush ?? controlStyler.BorderBrush;
            // Uses the same fallback chain as CheckBoxStyler.Apply, so a list box's check boxes
            // match stand-alone ones. For example, with only "border" set there, checked and
            // unchecked borders both use it.
            element.CheckBoxBorderBrush = checkBoxStyler.CheckBoxBorderBrush ?? controlStyler.BorderBrush;
            element.CheckBoxBorderHoveredBrush = checkBoxStyler.CheckBoxBorderHoveredBrush;
            element.CheckBoxBorderPressedBrush = checkBoxStyler.CheckBoxBorderPressedBrush;
            element.CheckBoxBorderCheckedBrush = checkBoxStyler.CheckBoxBorderCheckedBrush ?? checkBoxStyler.CheckBoxBorderBrush ?? controlStyler.BorderBrush;
            element.CheckBoxBorderHoveredCheckedBrush = checkBoxStyler.CheckBoxBorderHoveredCheckedBrush ?? checkBoxStyler.CheckBoxBorderHoveredBrush;
            element.CheckBoxBorderPressedCheckedBrush = checkBoxStyler.CheckBoxBorderPressedCheckedBrush ?? checkBoxStyler.CheckBoxBorderPressedBrush;
            element.CheckBoxMarkBrush = checkBoxStyler.CheckBoxMarkBrush;
            element.TextBrush = TextBrush ?? controlStyler.ForeBrush;
            // Scroll-bar brushes are copied with no fallback and are null if ScrollBarStyler has
            // none.
            element.ScrollBarBackBrush = scrollBarStyler.ScrollBarBackBrush;
            element.ScrollBarForeBrush = scrollBarStyler.ScrollBarForeBrush;
            element.ScrollBarForeBrushHovered = scrollBarStyler.ScrollBarForeBrushHovered;
            element.ScrollBarForeBrushPressed = scrollBarStyler.ScrollBarForeBrushPressed;
        }
        /// <summary>
        /// Resets only the four local slots. The check-box and scroll-bar brushes belong to their
        /// own stylers and survive.
        /// </summary>
        public void Clean() {
            BackBrush = null;
            BackDisabledBrush = null;
            BorderBrush = null;
            TextBrush = null;
        }
    }
#pragma warning restore CS1591
}
