/*
 * Builds the controls of the Java settings page and links their positions through layout
 * references rather than fixed coordinates. A top group box holds two stacked buttons. Below it,
 * two equal-width group boxes sit side by side, each holding two text boxes and a pair of buttons.
 * Each group box's bottom edge comes from its lowest child, so its height follows its contents.
 * Finally, the three group boxes are stored as this page's entry in settingPageElements.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Window;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Windows.Forms;
using LorriVo.Common;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Core.Utils;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;

using Button = ConcreteUI.Controls.Button;
using GroupBox = LorriVo.Windows.GUI.Controls.GroupBox;
using TextBox = ConcreteUI.Controls.TextBox;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        ///<summary>
        ///Java 環境的設定介面
        ///</summary> 
        private void InitializeJavaEnvSettingPageElements()
        {
            // The provider is read once into a local, and every title and button label below is
            // looked up from it by key.
            ILocalizationProvider localization = _localizationProvider;
            javaVersionBox = new GroupBox(this)
            {
                Title = localization["main_window.java_version_box"],
                Text = localization["main_window.java_version_box.default"]
            };
            // Left, top and right follow the page with a 6-unit margin. The bottom edge can only
            // be set further down, once the buttons it depends on exist.
            javaVersionBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            javaVersionBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            javaVersionBox.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            javaSelectButton = new Button(this)
                { Text = localization["main_window.java_select_button"] };
            // Both buttons hang from the content area's top-right corner, and the reset button is
            // stacked 6 units under this one.
            javaSelectButton.SetLayoutVariable(LayoutProperty.Top, javaVersionBox.GetContentLayoutReference(LayoutProperty.Top));
            javaSelectButton.SetLayoutVariable(LayoutProperty.Right, javaVersionBox.GetContentLayoutReference(LayoutProperty.Right));
            // The result of WithAutoHeight is assigned back, so the field holds the element that
            // call returns.
            javaSelectButton = javaSelectButton.WithAutoHeight();

            javaResetButton = new Button(this)
                { Text = localization["main_window.java_reset_button"] };
            javaResetButton.SetLayoutVariable(LayoutProperty.Top, javaSelectButton.GetLayoutReference(LayoutProperty.Bottom) + 6);
            javaResetButton.SetLayoutVariable(LayoutProperty.Right, javaVersionBox.GetContentLayoutReference(LayoutProperty.Right));
            javaResetButton = javaResetButton.WithAutoHeight();

            // The box ends 12 units below the reset button, the lower of its two buttons, so its
            // height grows with them.
            javaVersionBox.SetLayoutVariable(LayoutProperty.Bottom, javaResetButton.GetLayoutReference(LayoutProperty.Bottom) + 12);
            javaVersionBox.AddChildren(javaSelectButton, javaResetButton);

            javaSettingBox = new GroupBox(this)
            {
                Title = localization["main_window.java_setting_box.server"]
            };
            javaSettingBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            // Both lower boxes start 6 units under the version box, so their tops line up.
            javaSettingBox.SetLayoutVariable(LayoutProperty.Top, javaVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            // Taking half the version box width minus 3 fits two boxes under it with a 6-unit gap
            // between them. For example, a 600-unit version box gives two 297-unit boxes, and 297
            // + 6 + 297 = 600, matching the page margins on both sides.
            javaSettingBox.SetLayoutVariable(LayoutProperty.Width, javaVersionBox.GetLayoutReference(LayoutProperty.Width) / 2 - 3);

            // The text boxes take typed input with the input method editor off, at font size 12,
            // with text placed middle-left.
            memMaxBox = new TextBox(this, ime)
                { FontSize = 12f, IMEEnabled = false, Alignment = TextAlignment.MiddleLeft };
            // memMaxBox sits at the content area's top-right and memMinBox 6 units below it. Only
            // their top and right edges are set here.
            memMaxBox.SetLayoutVariable(LayoutProperty.Top, javaSettingBox.GetContentLayoutReference(LayoutProperty.Top));
            memMaxBox.SetLayoutVariable(LayoutProperty.Right, javaSettingBox.GetContentLayoutReference(LayoutProperty.Right));
            memMaxBox = memMaxBox.WithAutoHeight();

            memMinBox = new TextBox(this, ime)
                { FontSize = 12f, IMEEnabled = false, Alignment = TextAlignment.MiddleLeft };
            memMinBox.SetLayoutVariable(LayoutProperty.Top, memMaxBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            memMinBox.SetLayoutVariable(LayoutProperty.Right, javaSettingBox.GetContentLayoutReference(LayoutProperty.Right));
            memMinBox = memMinBox.WithAutoHeight();

            javaArgsCheckButton = new Button(this)
                { Text = localization["main_window.java_argument_apply_button"] };
            // The apply button sits 6 units under the lower text box at the right edge. The edit
            // button then takes its top and is placed 6 units to its left, and both size to their
            // own text.
            javaArgsCheckButton.SetLayoutVariable(LayoutProperty.Top, memMinBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            javaArgsCheckButton.SetLayoutVariable(LayoutProperty.Right, javaSettingBox.GetContentLayoutReference(LayoutProperty.Right));
            javaArgsCheckButton = javaArgsCheckButton.WithAutoWidth().WithAutoHeight();

            javaArgsEditButton = new Button(this)
                { Text = localization["main_window.java_argument_edit_button"] };
            javaArgsEditButton.SetLayoutVariable(LayoutProperty.Top, javaArgsCheckButton.GetLayoutReference(LayoutProperty.Top));
            javaArgsEditButton.SetLayoutVariable(LayoutProperty.Right, javaArgsCheckButton.GetLayoutReference(LayoutProperty.Left) - 6);
            javaArgsEditButton = javaArgsEditButton.WithAutoWidth().WithAutoHeight();

            // The bottom edge follows the edit button plus 12. This works because the edit button
            // shares the apply button's top line.
            javaSettingBox.SetLayoutVariable(LayoutProperty.Bottom, javaArgsEditButton.GetLayoutReference(LayoutProperty.Bottom) + 12);
            javaSettingBox.AddChildren(memMinBox, memMaxBox, javaArgsEditButton, javaArgsCheckButton);

            // This box mirrors javaSettingBox but is anchored to the page's right edge instead of
            // its left.
            javaSettingBox2 = new GroupBox(this)
            {
                Title = localization["main_window.java_setting_box.modpack_server"]
            };
            javaSettingBox2.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            javaSettingBox2.SetLayoutVariable(LayoutProperty.Top, javaVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            // The width is tied to javaSettingBox, which keeps both halves equal, so
            // javaSettingBox must already be assigned when this runs.
            javaSettingBox2.SetLayoutVariable(LayoutProperty.Width, javaSettingBox.GetLayoutReference(LayoutProperty.Width));

            memMaxBox2 = new TextBox(this, ime)
                { FontSize = 12f, IMEEnabled = false, Alignment = TextAlignment.MiddleLeft };
            memMaxBox2.SetLayoutVariable(LayoutProperty.Top, javaSettingBox2.GetContentLayoutReference(LayoutProperty.Top));
            memMaxBox2.SetLayoutVariable(LayoutProperty.Right, javaSettingBox2.GetContentLayoutReference(LayoutProperty.Right));
            memMaxBox2 = memMaxBox2.WithAutoHeight();

            memMinBox2 = new TextBox(this, ime)
                { FontSize = 12f, IMEEnabled = false, Alignment = TextAlignment.MiddleLeft };
            memMinBox2.SetLayoutVariable(LayoutProperty.Top, memMaxBox2.GetLayoutReference(LayoutProperty.Bottom) + 6);
            memMinBox2.SetLayoutVariable(LayoutProperty.Right, javaSettingBox2.GetContentLayoutReference(LayoutProperty.Right));
            memMinBox2 = memMinBox2.WithAutoHeight();

            javaArgsCheckButton2 = new Button(this)
                { Text = javaArgsCheckButton.Text };
            javaArgsCheckButton2.SetLayoutVariable(LayoutProperty.Top, memMinBox2.GetLayoutReference(LayoutProperty.Bottom) + 6);
            javaArgsCheckButton2.SetLayoutVariable(LayoutProperty.Right, javaSettingBox2.GetContentLayoutReference(LayoutProperty.Right));
            javaArgsCheckButton2 = javaArgsCheckButton2.WithAutoWidth().WithAutoHeight();

            javaArgsEditButton2 = new Button(this)
                { Text = javaArgsEditButton.Text };
            javaArgsEditButton2.SetLayoutVariable(LayoutProperty.Top, javaArgsCheckButton2.GetLayoutReference(LayoutProperty.Top));
            javaArgsEditButton2.SetLayoutVariable(LayoutProperty.Right, javaArgsCheckButton2.GetLayoutReference(LayoutProperty.Left) - 6);
            javaArgsEditButton2 = javaArgsEditButton2.WithAutoWidth().WithAutoHeight();
            javaSettingBox2.SetLayoutVariable(LayoutProperty.Bottom, javaArgsEditButton2.GetLayoutReference(LayoutProperty.Bottom) + 12);
            javaSettingBox2.AddChildren(memMinBox2, memMaxBox2, javaArgsEditButton2, javaArgsCheckButton2);

            // Slot 2 of settingPageElements receives only the three top-level group boxes. Their
            // buttons and text boxes were attached as children through AddChildren.
            settingPageElements[2] = new UIElement[] { javaVersionBox, javaSettingBox, javaSettingBox2 };
        }
    }
}
