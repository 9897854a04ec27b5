/*
 * Builds the controls for two pages of the main window's settings view and positions them with
 * layout variables instead of fixed coordinates. Each group box is inset 6 from the page on the
 * left, top and right, and its bottom follows its last child plus a margin, so its height tracks
 * its content. Inside a group, each control's top refers to the bottom of the control before it,
 * which gives a vertical stack with fixed gaps. A control therefore has to be created before any
 * later control refers to it. Each method stores its page's top-level group boxes in
 * settingPageElements, page 0 and page 1.
 */
using ConcreteUI.Controls;
using ConcreteUI.Layout;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using static ConcreteUI.Layout.LayoutVariable;

namespace LorriVo.Windows.GUI.Forms
{
    partial class MainWindow
    {
        /// <summary>
        /// Fills page 0 with two stacked groups. The first holds the theme, blur and language combo
        /// boxes plus a placeholder. The second holds three checkboxes and a button that opens the
        /// app location.
        /// </summary>
        private void InitializeGenericsSettingPageElements()
        {
            // Copied to a local once so every title below reads its localized text through the
            // same provider reference.
            var localizationProvider = _localizationProvider;
            // Left, top and right are set here. The bottom is set at the end, once the placeholder
            // it depends on exists.
            UILookBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.ui_look_box"]
            }
                .SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6)
                .SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            // Only top and right are pinned, so each combo box hugs the right edge of the group's
            // content area. WithAutoHeight supplies the height, and no left edge or width is set
            // for it here.
            UIThemeBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Top, UILookBox.GetContentLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, UILookBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // Its top is the theme box's bottom plus 6. If the theme box grows taller, this box
            // and everything below it shift down.
            UIBlurBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Top, UIThemeBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, UILookBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            UILanguageBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Top, UIBlurBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, UILookBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // The placeholder spans the full content width and sits 12 below the language box. The
            // group's bottom is measured from the placeholder, not from the language box.
            Placeholder UILookBoxPlaceholder = new Placeholder(this)
                .SetLayoutVariable(LayoutProperty.Left, UILookBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, UILanguageBox.GetLayoutReference(LayoutProperty.Bottom) + 12)
                .SetLayoutVariable(LayoutProperty.Right, UILookBox.GetContentLayoutReference(LayoutProperty.Right));
            // The bottom is the placeholder's bottom plus 6. For example, a placeholder ending at
            // 180 puts the group's bottom at 186. AddChildren makes the four controls children of
            // this group.
            UILookBox
                .SetLayoutVariable(LayoutProperty.Bottom, UILookBoxPlaceholder.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .AddChildren(UIThemeBox, UIBlurBox, UILanguageBox, UILookBoxPlaceholder);
            // Its top is the look group's bottom plus 6, so this group moves down whenever the
            // look group grows. It is held only in a local because it is used only within this
            // method.
            GroupBox genericMiscSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.generic_misc_setting_box"]
            }
                .SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, UILookBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            // Each checkbox spans the full content width between the group's content left and
            // right edges and gets its height from WithAutoHeight.
            sendServerFileToRecycleBinBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.should_send_removed_server_to_recycle_bin"]
            }
                .SetLayoutVariable(LayoutProperty.Left, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // Stacked 6 below the previous checkbox. Moving a checkbox means updating the Top
            // reference of the one after it too.
            sendTaskFileToRecycleBinBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.should_send_removed_task_to_recycle_bin"]
            }
                .SetLayoutVariable(LayoutProperty.Left, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, sendServerFileToRecycleBinBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            enableServerPropertiesGeneratingBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.pregenerate_server_properties"]
            }
                .SetLayoutVariable(LayoutProperty.Left, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, sendTaskFileToRecycleBinBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // The button pins only its left and top edges, so it is left-aligned. Its width is
            // assigned separately because the expression has to refer to the button itself.
            Button openAppLocationButton = new Button(this)
            {
                Text = localizationProvider["main_window.open_app_location"]
            }
                .SetLayoutVariable(LayoutProperty.Left, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, enableServerPropertiesGeneratingBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .WithAutoHeight();
            // The width is the smaller of the button's auto width and the group's content width,
            // so a long label is capped to the group. For example, an auto width of 300 and a
            // content width of 250 give 250. SetLayoutVariable returns the button, which is why
            // the Click subscription can end the chain.
            openAppLocationButton
                .SetLayoutVariable(LayoutProperty.Width, LayoutVariable.Min(openAppLocationButton.AutoWidthReference, genericMiscSettingBox.GetContentLayoutReference(LayoutProperty.Width)))
                .Click += cb_openAppDir;
            // The bottom margin here is 12, not the 6 used by the look group. The four controls
            // become this group's children.
            genericMiscSettingBox
                .SetLayoutVariable(LayoutProperty.Bottom, openAppLocationButton.GetLayoutReference(LayoutProperty.Bottom) + 12)
                .AddChildren(sendServerFileToRecycleBinBox, sendTaskFileToRecycleBinBox, enableServerPropertiesGeneratingBox, openAppLocationButton);
            // Only the two group boxes are stored for the page. Their inner controls are attached
            // to them through AddChildren rather than listed here.
            settingPageElements[0] = new UIElement[]
            {
                UILookBox,
                genericMiscSettingBox,
            };
        }
        /// <summary>
        /// Fills page 1 with two stacked groups. The first holds five checkboxes for the server
        /// creation wizard. The second holds three console checkboxes, a scrolling-behavior combo
        /// box and a text box for the maximum history count.
        /// </summary>
        private void InitializeWindowSettingPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            // Kept in a local, whereas the console group below is assigned to the field
            // serverConsoleSettingBox.
            GroupBox serverCreateWizardSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.server_create_wizard_setting_box"]
            }
                .SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, PageReference(LayoutProperty.Top) + 6)
                .SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            // This is the first link of a five-checkbox chain. Each later checkbox sets its top 6
            // below the bottom of the one before it.
            showVanillaUnstableVersionBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.show_unstable_vanilla"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            showOldForgeVersionBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.show_older_forge"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, showVanillaUnstableVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            showOldNeoForgeVersionBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.show_older_neoforge"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, showOldForgeVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            showFabricLoaderVersionBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.show_non_latest_fabric_loader"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, showOldNeoForgeVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            showQuiltLoaderVersionBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.show_non_latest_quilt_loader"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, showFabricLoaderVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverCreateWizardSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // The group's bottom follows the last checkbox in the chain plus 12. If another
            // checkbox is appended, this reference has to point at the new last one.
            serverCreateWizardSettingBox
                .SetLayoutVariable(LayoutProperty.Bottom, showQuiltLoaderVersionBox.GetLayoutReference(LayoutProperty.Bottom) + 12)
                .AddChildren(showVanillaUnstableVersionBox, showOldForgeVersionBox, showOldNeoForgeVersionBox, showFabricLoaderVersionBox, showQuiltLoaderVersionBox);
            // Its top is the wizard group's bottom plus 6, so its position depends on how many
            // checkboxes the wizard group contains.
            serverConsoleSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.server_console_setting_box"]
            }
                .SetLayoutVariable(LayoutProperty.Left, PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, serverCreateWizardSettingBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, PageReference(LayoutProperty.Right) - 6);
            // Like the wizard checkboxes, the console checkboxes span the content width and stack
            // with 6 gaps.
            clearServerConsoleMessageWhenRestartBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.server_console_clear_message_list_when_restart"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            autoRestartWhenShutdownFromServerBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.server_console_auto_restart_when_shutdown_from_server"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, clearServerConsoleMessageWhenRestartBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            showPlayerListInServerConsoleBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.server_console_enable_player_list"]
            }
                .SetLayoutVariable(LayoutProperty.Left, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, autoRestartWhenShutdownFromServerBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // Font size 13, with only top and right pinned, the same right-aligned placement used
            // by the combo boxes on page 0.
            serverConsoleScrollingBehaviorBox = new ComboBox(this)
            {
                FontSize = 13.0F
            }
                .SetLayoutVariable(LayoutProperty.Top, showPlayerListInServerConsoleBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // The text box is constructed with the window's ime object, yet input method
            // composition is turned off for it. It shows a localized watermark, uses font size 13,
            // and aligns its text middle-left.
            serverConsoleMaxHistoryCountBox = new TextBox(this, ime)
            {
                Watermark = localizationProvider["main_window.server_console_max_history.watermark"],
                FontSize = 13.0F,
                IMEEnabled = false,
                Alignment = TextAlignment.MiddleLeft
            }
                .SetLayoutVariable(LayoutProperty.Top, serverConsoleScrollingBehaviorBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, serverConsoleSettingBox.GetContentLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            // The group's bottom follows the text box, the last control in the stack, plus 12. All
            // five controls are added as children.
            serverConsoleSettingBox
                .SetLayoutVariable(LayoutProperty.Bottom, serverConsoleMaxHistoryCountBox.GetLayoutReference(LayoutProperty.Bottom) + 12)
                .AddChildren(
                    clearServerConsoleMessageWhenRestartBox,
                    autoRestartWhenShutdownFromServerBox,
                    showPlayerListInServerConsoleBox,
                    serverConsoleScrollingBehaviorBox,
                    serverConsoleMaxHistoryCountBox);
            // Slot 1 receives the two groups, in the same way slot 0 receives page 0's groups.
            settingPageElements[1] = new UIElement[]
            {
                serverCreateWizardSettingBox,
                serverConsoleSettingBox
            };
        }
    }
}
