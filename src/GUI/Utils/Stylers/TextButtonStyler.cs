/*
 * Collects four brushes for text buttons by sub-key and copies them onto a TextButton with no
 * fallbacks, so any brush that was never set reaches the element as null.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class TextButtonStyler : IUIElementStyler<TextButton>, IBrushStyler {
        public const string PREFIX = @"app.textbutton";
        public D2D1Brush BackBrush;
        public D2D1Brush ButtonBrush;
        public D2D1Brush ButtonHoveredBrush;
        public D2D1Brush ButtonPressedBrush;
        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Exact, case-sensitive match; unknown keys are ignored. The "face" sub-keys fill the
        /// Button slots.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "back":
                    this.BackBrush = brush;
                    break;
                case "face":
                    this.ButtonBrush = brush;
                    break;
                case "face.hovered":
                    this.ButtonHoveredBrush = brush;
                    break;
                case "face.pressed":
                    this.ButtonPressedBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Does not consult ControlStyler, unlike most element stylers here, so each brush is
        /// copied as stored.
        /// </summary>
        public void Apply(TextButton element) {
            element.BackBrush = BackBrush;
            element.ButtonBrush = ButtonBrush;
            element.ButtonHoveredBrush = ButtonHoveredBrush;
            element.ButtonPressedBrush = ButtonPressedBrush;
        }
        /// <summary>
        /// After this, Apply sets all four element brushes to null until SetBrush fills them again.
        /// </summary>
        public void Clean() {
            BackBrush = null;
            ButtonBrush = null;
            ButtonHoveredBrush = null;
            ButtonPressedBrush = null;
        }
    }
#pragma warning restore CS1591
}
