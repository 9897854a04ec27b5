/*
 * Holds the brushes configured for buttons and copies them onto a Button. Brushes arrive one at a
 * time through SetBrush, keyed by a sub-key. Apply copies them to the element and fills missing
 * border and text brushes from the shared ControlStyler. Clean resets every slot to null, so a
 * later Apply sees only the fallbacks.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class ButtonStyler : IUIElementStyler<Button>, IBrushStyler {
        /// <summary>
        /// Returned by GetPrefix. The case labels in SetBrush carry no prefix, e.g. "face.hovered"
        /// rather than "app.button.face.hovered".
        /// </summary>
        public const string PREFIX = @"app.button";
        public D2D1Brush ButtonBorderBrush;
        public D2D1Brush ButtonFaceBrush;
        public D2D1Brush ButtonFaceHoveredBrush;
        public D2D1Brush ButtonFacePressedBrush;
        public D2D1Brush ButtonHoveredBorderBrush;
        public D2D1Brush ButtonTextBrush;
        public D2D1Brush ButtonTextDisabledBrush;

        public string GetPrefix() => PREFIX;
        /// <summary>
        /// Matches the sub-key exactly and case-sensitively. An unknown sub-key is ignored with no
        /// error. A null brush empties its slot, so Apply uses the fallback again.
        /// </summary>
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "border":
                    this.ButtonBorderBrush = brush;
                    break;
                case "border.hovered":
                    this.ButtonHoveredBorderBrush = brush;
                    break;
                case "face":
                    this.ButtonFaceBrush = brush;
                    break;
                case "face.hovered":
                    this.ButtonFaceHoveredBrush = brush;
                    break;
                case "face.pressed":
                    this.ButtonFacePressedBrush = brush;
                    break;
                case "fore":
                    this.ButtonTextBrush = brush;
                    break;
                case "fore.inactive":
                    this.ButtonTextDisabledBrush = brush;
                    break;
            }
        }
        /// <summary>
        /// Reads Stylers.ControlStyler at call time, so its brushes must already be set for the
        /// fallbacks to be non-null. The three face brushes have no fallback and reach the button
        /// as null when unset.
        /// </summary>
        public void Apply(Button element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            element.ButtonBorderBrush = ButtonBorderBrush ?? controlStyler.BorderBrush;
            element.ButtonHoveredBorderBrush = ButtonHoveredBorderBrush ?? controlStyler.BorderActiveBrush;
            element.ButtonFaceBrush = ButtonFaceBrush;
            element.ButtonFaceHoveredBrush = ButtonFaceHoveredBrush;
            element.ButtonFacePressedBrush = ButtonFacePressedBrush;
            element.ButtonTextBrush = ButtonTextBrush ?? controlStyler.ForeBrush;
            element.ButtonTextDisabledBrush = ButtonTextDisabledBrush ?? controlStyler.ForeInactiveBrush;
        }
        /// <summary>
        /// Clears only this styler's slots. The ControlStyler fallbacks are untouched, and brushes
        /// that Apply already gave to elements stay on them.
        /// </summary>
        public void Clean() {
            ButtonBorderBrush = null;
            ButtonHoveredBorderBrush = null;
            ButtonFaceBrush = null;
            ButtonFaceHoveredBrush = null;
            ButtonFacePressedBrush = null;
            ButtonTextBrush = null;
            ButtonTextDisabledBrush = null;
        }
    }
#pragma warning restore CS1591
}
