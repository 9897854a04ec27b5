/*
 * Holds a border brush and a text brush for group boxes and copies them onto a GroupBox, filling
 * gaps from ControlStyler, and sets fixed background colours.
 */
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;

namespace LorriVo.Windows.GUI.Utils.Stylers {
#pragma warning disable CS1591
    internal sealed class GroupBoxStyler : IUIElementStyler<GroupBox>, IBrushStyler {
        public const string PREFIX = @"app.groupbox";
        public D2D1Brush BorderBrush;
        public D2D1Brush TextBrush;
        public string GetPrefix() => PREFIX;
        public void SetBrush(string subKey, D2D1Brush brush) {
            switch (subKey) {
                case "border":
                    this.BorderBrush = brush;
                    break;
                case "fore":
                    this.TextBrush = brush;
                    break;
            }
        }
        public void Apply(GroupBox element) {
            ControlStyler controlStyler = Stylers.ControlStyler;
            element.BorderBrush = BorderBrush ?? controlStyler.BorderBrush;
            // The single "fore" brush colours both the title and the body text.
            element.TitleForeBrush = TextBrush ?? controlStyler.ForeBrush;
            element.TextBrush = TextBrush ?? controlStyler.ForeBrush;
            // Title and body backgrounds come from StaticResources.appInner, not from any sub-key,
            // so SetBrush cannot change them.
            element.TitleBackColor = StaticResources.appInner;
            element.BackColor = StaticResources.appInner;
        }
        /// <summary>
        /// Clears both brushes. The background colours are unaffected because they are never stored
        /// here.
        /// </summary>
        public void Clean() {
            BorderBrush = null;
            TextBrush = null;
        }
    }
#pragma warning restore CS1591
}
