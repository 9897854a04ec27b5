/*
 * Collects check-box brushes by sub-key and copies them onto a CheckBox. When the checked-state
 * borders are unset, they are taken from the unchecked ones. ListBoxStyler reads these same public
 * fields to style check boxes inside list boxes, so a sub-key set here affects both kinds of
 * control.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class CheckBoxStyler : IUIElementStyler<CheckBox>, IBrushStyler {
        public const string PREFIX = @"app.checkbox";
        public D2D1Brush CheckBoxBorderBrush;
        public D2D1Brush CheckBoxBorderHoveredBrush;
        public D2D1Brush CheckBoxBorderPressedBrush;
        public D2D1Brush CheckBoxBorderCheckedBrush;
        public D2D1Brush CheckBoxBorderHoveredCheckedBrush;
        public D2D1Brush CheckBoxBorderPressedCheckedBrush;
        public D2D1Brush CheckBoxMarkBrush;
        public D2D1Brush TextBrush;

        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Exact, case-sensitive match; unknown sub-keys are dropped silently. "fore" fills
        /// TextBrush, the only slot without the CheckBox prefix.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "border":
                    this.CheckBoxBorderBrush = brush;
                    break;
                case "border.hovered":
                    this.CheckBoxBorderHoveredBrush = brush;
                    break;
                case "border.pressed":
                    this.CheckBoxBorderPressedBrush = brush;
                    break;
                case "border.checked":
                    this.CheckBoxBorderCheckedBrush = brush;
                    break;
                case "border.hovered.checked":
                    this.CheckBoxBorderHoveredCheckedBrush = brush;
                    break;
                case "border.pressed.checked":
                    this.CheckBoxBorderPressedCheckedBrush = brush;
                    break;
                case "mark":
                    this.CheckBoxMarkBrush = brush;
                    break;
                case "fore":
                    this.TextBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Fallbacks chain in order: the checked border tries its own brush, then the unchecked
        /// border, then ControlStyler.BorderBrush. Example: if only "border" is set, both states
        /// use that brush; if nothing is set, both use ControlStyler.BorderBrush.
        /// </summary>
        public void Apply(CheckBox element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            element.CheckBoxBorderBrush = CheckBoxBorderBrush ?? controlStyler.BorderBrush;
            // Hovered and pressed borders have no fallback and are null if unset. Their checked
            // forms are then null too, unless those were set themselves.
            element.CheckBoxBorderHoveredBrush = CheckBoxBorderHoveredBrush;
            element.CheckBoxBorderPressedBrush = CheckBoxBorderPressedBrush;
            element.CheckBoxBorderCheckedBrush = CheckBoxBorderCheckedBrush ?? CheckBoxBorderBrush ?? controlStyler.BorderBrush;
            element.CheckBoxBorderHoveredCheckedBrush = CheckBoxBorderHoveredCheckedBrush ?? CheckBoxBorderHoveredBrush;
            element.CheckBoxBorderPressedCheckedBrush = CheckBoxBorderPressedCheckedBrush ?? CheckBoxBorderPressedBrush;
            // The mark brush has no fallback and is null when "mark" was never set.
            element.CheckBoxMarkBrush = CheckBoxMarkBrush;
            element.TextBrush = TextBrush ?? controlStyler.ForeBrush;
        }
        /// <summary>
        /// Resets all eight slots, so the next Apply relies only on the chained fallbacks.
        /// </summary>
        public void Clean() {
            CheckBoxBorderBrush = null;
            CheckBoxBorderHoveredBrush = null;
            CheckBoxBorderPressedBrush = null;
            CheckBoxBorderCheckedBrush = null;
            CheckBoxBorderHoveredCheckedBrush = null;
            CheckBoxBorderPressedCheckedBrush = null;
            CheckBoxMarkBrush = null;
            TextBrush = null;
        }
    }
#pragma warning restore CS1591
}
