/*
 * Shared event handlers for attaching to controls: one cancels every cancelable event it receives,
 * the other lets a text change through only when the new text is empty or parses as an int.
 */
using ConcreteUI.Controls;

namespace LorriVo.Windows.GUI.Utils {
    internal static class GlobalEventHandlers {
        public static void CancelableEventHandler_Cancel(object sender, CancelableEventArgs e) {
            e.Cancel();
        }

        public static void TextChangingEventHandler_JustNumericsOrEmpty(object sender, TextChangingEventArgs e) {
            // Null or empty text is allowed so the user can clear the field.
            if (string.IsNullOrEmpty(e.Text))
                return;
            // int.TryParse with the default style accepts surrounding whitespace and a leading
            // sign, such as " -12". It rejects values outside the Int32 range, such as
            // "3000000000".
            if (!int.TryParse(e.Text, out _))
                e.Cancel();
        }
    }
}
