/*
 * Builds the control trees for the DDNS and advanced sub-pages of the settings tab, and chooses
 * which element list the tabbed window renders for a page. Each Initialize method creates controls
 * and anchors their edges with layout variables tied to PageReference or to sibling controls. It
 * nests them under placeholders and group boxes, then stores only the top-level roots in
 * settingPageElements at the slot for its SettingPage value. GetRenderingElements reads those
 * slots, so each Initialize method must have filled its slot before the settings tab shows that
 * sub-page.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Layout;
using ConcreteUI.Native;
using ConcreteUI.Theme;
using ConcreteUI.Window;
using LorriVo.Core;
using LorriVo.Core.Servers;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Native;
using Placeholder = LorriVo.Windows.GUI.Controls.Placeholder;
namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// Lays out the DDNS page: a status box across the top with 6 px margins, and below it a
        /// master placeholder filling the rest of the page. The master area is split vertically
        /// into a No-IP box and a CloudFlare box. Each of those is split horizontally into a login
        /// column on the left and a domain list on the right.
        /// </summary>
        private void InitializeDDNSSettingPageElements()
        {
            // Read once into a local and used for every string lookup in this method.
            var localizationProvider = _localizationProvider;
            // Only Left, Top and Right are anchored, with no Bottom or Height set here. The master
            // placeholder's Top follows this box's Bottom, so everything below moves when this
            // box's height changes.
            ddnsStatusBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.ddns_status_box"],
                Text = localizationProvider["main_window.ddns_status_box.default"]
            }
            .SetLayoutVariable(LayoutProperty.Left, PageReference.Left + 6)
            .SetLayoutVariable(LayoutProperty.Top, PageReference.Top + 6)
            .SetLayoutVariable(LayoutProperty.Right, PageReference.Right - 6);
            var ddnsMasterPlaceholder = new Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, PageReference.Left + 6)
            .SetLayoutVariable(LayoutProperty.Top, ddnsStatusBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, PageReference.Right - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, PageReference.Bottom - 6);

            // Height is half the master height minus 3. The CloudFlare box starts 6 px lower and
            // runs to the master bottom, which gives both boxes the same height. With a master
            // height of 400, this box is 197 tall, the gap is 6 and the CloudFlare box is 400 -
            // 197 - 6 = 197.
            noIPSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.no_ip_box"]
            }
            .SetLayoutVariable(LayoutProperty.Left, ddnsMasterPlaceholder.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, ddnsMasterPlaceholder.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, ddnsMasterPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Height, ddnsMasterPlaceholder.GetLayoutReference(LayoutProperty.Height) / 2 - 3);
            // Left column of the No-IP box: its Right is content Left + content Width / 2 - 3. The
            // list placeholder starts 6 px after that. With a content width of 500, the left
            // column is 247 wide, the gap is 6 and the list column is 500 - 253 = 247 wide.
            var noIPSettingPlaceholder = new Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Left) + noIPSettingBox.GetContentLayoutReference(LayoutProperty.Width) / 2 - 3)
            .SetLayoutVariable(LayoutProperty.Bottom, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Bottom));
            var noIPDomainListBoxPlaceholder = new Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, noIPSettingPlaceholder.GetLayoutReference(LayoutProperty.Right) + 6)
            .SetLayoutVariable(LayoutProperty.Top, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, noIPSettingBox.GetContentLayoutReference(LayoutProperty.Bottom));

            // Only Top and Right are anchored to the left column, and height comes from
            // WithAutoHeight rather than an explicit Bottom. The next controls stack off this
            // box's Bottom, so reordering them changes the whole column.
            noIPUsernameBox = new TextBox(this, ime)
            {
                FontSize = 13f,
                Watermark = localizationProvider["main_window.no_ip_username.watermark"],
                Alignment = TextAlignment.MiddleLeft
            }
            .SetLayoutVariable(LayoutProperty.Top, noIPSettingPlaceholder.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // PasswordChar masks the typed text and IMEEnabled is off for this field. Top is the
            // username box's Bottom + 6, which stacks it directly under the username field.
            noIPPasswordBox = new TextBox(this, ime)
            {
                FontSize = 13f,
                Watermark = localizationProvider["main_window.no_ip_password.watermark"],
                PasswordChar = '*',
                IMEEnabled = false,
                Alignment = TextAlignment.MiddleLeft
            }
            .SetLayoutVariable(LayoutProperty.Top, noIPUsernameBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Placed 6 px below the password box and aligned to the column's right edge, with its
            // width left to the control.
            noIPLoginButton = new Button(this)
            {
                Text = localizationProvider["main_window.no_ip_login"]
            }
            .SetLayoutVariable(LayoutProperty.Top, noIPPasswordBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Shares Top with the login button, so both sit on one row. Left follows the password
            // box's left edge and Right stops 6 px before the button's Left. The check box
            // therefore fills the space left of the button, and it shrinks as the button's width
            // grows.
            noIPAutoLoginCheckBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.no_ip_auto_login"]
            }
            .SetLayoutVariable(LayoutProperty.Top, noIPLoginButton.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Left, noIPPasswordBox.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Right, noIPLoginButton.GetLayoutReference(LayoutProperty.Left) - 6)
            .WithAutoHeight();
            // The four login controls become children of the left column placeholder, whose edges
            // all their layout references point at.
            noIPSettingPlaceholder.AddChildren(noIPUsernameBox, noIPPasswordBox, noIPLoginButton, noIPAutoLoginCheckBox);

            // Fills the right column's Top, Right and Bottom. No Left is set here.
            noIPDomainListBox = new ListBox(this)
            {
                Mode = ListBoxMode.Some
            }
            .SetLayoutVariable(LayoutProperty.Top, noIPDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, noIPDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, noIPDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Bottom));
            noIPDomainListBoxPlaceholder.AddChild(noIPDomainListBox);
            // Both column placeholders go under the No-IP group box, and that box is later placed
            // under the master placeholder, so the nesting is built from the innermost level
            // outward.
            noIPSettingBox.AddChildren(noIPSettingPlaceholder, noIPDomainListBoxPlaceholder);

            // Mirrors the No-IP box. Its Left and Right come from the No-IP box and its Bottom
            // from the master placeholder, so it takes whatever height remains below the No-IP box
            // and the 6 px gap.
            cloudFlareSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.cloudflare_box"]
            }
            .SetLayoutVariable(LayoutProperty.Left, noIPSettingBox.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, noIPSettingBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, noIPSettingBox.GetLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, ddnsMasterPlaceholder.GetLayoutReference(LayoutProperty.Bottom));
            // Same half-width split as the No-IP section: the left column ends at content Left +
            // Width / 2 - 3, and the list column starts 6 px later.
            var cloudFlareSettingPlaceholder = new Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Left) + cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Width) / 2 - 3)
            .SetLayoutVariable(LayoutProperty.Bottom, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Bottom));
            var cloudFlareDomainListBoxPlaceholder = new Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, cloudFlareSettingPlaceholder.GetLayoutReference(LayoutProperty.Right) + 6)
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, cloudFlareSettingBox.GetContentLayoutReference(LayoutProperty.Bottom));

            cloudFlareUsernameBox = new TextBox(this, ime)
            {
                FontSize = 13f,
                Watermark = localizationProvider["main_window.cloudflare_username.watermark"],
                Alignment = TextAlignment.MiddleLeft
            }
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareSettingPlaceholder.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // IME input is off for the API key field. It stacks 6 px below the CloudFlare username
            // box.
            cloudFlareAPIKeyBox = new TextBox(this, ime)
            {
                FontSize = 13f,
                Watermark = localizationProvider["main_window.cloudflare_api_key.watermark"],
                IMEEnabled = false,
                Alignment = TextAlignment.MiddleLeft
            }
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareUsernameBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            cloudFlareLoginButton = new Button(this)
            {
                Text = localizationProvider["main_window.cloudflare_login"]
            }
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareAPIKeyBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareSettingPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Same row pattern as the No-IP auto-login box: it shares the button's Top and ends 6
            // px before the button's Left.
            cloudFlareAutoLoginCheckBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.cloudflare_auto_login"]
            }
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareLoginButton.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Left, cloudFlareAPIKeyBox.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareLoginButton.GetLayoutReference(LayoutProperty.Left) - 6)
            .WithAutoHeight();
            cloudFlareSettingPlaceholder.AddChildren(cloudFlareUsernameBox, cloudFlareAPIKeyBox, cloudFlareLoginButton, cloudFlareAutoLoginCheckBox);

            cloudFlareDomainListBox = new ListBox(this)
            {
                Mode = ListBoxMode.Some
            }
            .SetLayoutVariable(LayoutProperty.Top, cloudFlareDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, cloudFlareDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, cloudFlareDomainListBoxPlaceholder.GetLayoutReference(LayoutProperty.Bottom));
            cloudFlareDomainListBoxPlaceholder.AddChild(cloudFlareDomainListBox);
            cloudFlareSettingBox.AddChildren(cloudFlareSettingPlaceholder, cloudFlareDomainListBoxPlaceholder);

            // Only the status box and the master placeholder go into the page array. Every other
            // DDNS control sits somewhere beneath the master placeholder as a child.
            ddnsMasterPlaceholder.AddChildren(noIPSettingBox, cloudFlareSettingBox);
            // The slot index is the SettingPage enum value cast to int, and the same index is read
            // in GetRenderingElements through _settingPage.
            settingPageElements[(int)SettingPage.DDNS] = new UIElement[]
            {
                ddnsStatusBox,
                ddnsMasterPlaceholder
            };
        }

        /// <summary>
        /// Lays out the advanced page as two stacked group boxes, display and experimental. Each
        /// box's Bottom is bound to the Bottom of its last child, so its height follows its
        /// content.
        /// </summary>
        private void InitializeAdvancedSettingPageElements()
        {
            var localizationProvider = _localizationProvider;
            displaySettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.display"]
            }
            .SetLayoutVariable(LayoutProperty.Left, PageReference.Left + 6)
            .SetLayoutVariable(LayoutProperty.Top, PageReference.Top + 6)
            .SetLayoutVariable(LayoutProperty.Right, PageReference.Right - 6);
            // No items are added to the combo box here. It is anchored to the top-right of the
            // display box's content area, with height from WithAutoHeight.
            graphicsAccelerationModeBox = new ComboBox(this)
            {
                FontSize = 13f
            }
            .SetLayoutVariable(LayoutProperty.Top, displaySettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, displaySettingBox.GetContentLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Sits 12 px below the combo box and spans the content width. Only Left, Top and Right
            // are set, and no content is attached here.
            var graphicsAccelerationModeBoxDescription = new LorriVo.Windows.GUI.Controls.Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, displaySettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, graphicsAccelerationModeBox.GetLayoutReference(LayoutProperty.Bottom) + 12)
            .SetLayoutVariable(LayoutProperty.Right, displaySettingBox.GetContentLayoutReference(LayoutProperty.Right));
            // Set after construction because it refers to the description placeholder, which
            // itself refers to this box's content edges and so could only be created once the box
            // existed. The box's Bottom equals the placeholder's outer Bottom, so the box ends
            // where the description ends.
            displaySettingBox.SetLayoutVariable(LayoutProperty.Bottom, graphicsAccelerationModeBoxDescription.GetLayoutReference(LayoutProperty.Bottom));
            displaySettingBox.AddChildren(graphicsAccelerationModeBox, graphicsAccelerationModeBoxDescription);

            // Starts 6 px below the display box, so its position depends on the display box's
            // content-driven height.
            experimentalSettingBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.experiment"]
            }
            .SetLayoutVariable(LayoutProperty.Left, PageReference.Left + 6)
            .SetLayoutVariable(LayoutProperty.Top, displaySettingBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, PageReference.Right - 6);
            // Checked copies the bool from StaticResources once, when the page is built. Later
            // changes to that static field do not update this box through this line.
            enableTerminateAllActiveServersWhenCrashBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.experiment.terminate_servers_when_crash"],
                Checked = StaticResources.terminateAllActiveServersWhenCrash
            }
            .SetLayoutVariable(LayoutProperty.Left, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Right, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Same pattern as above, placed 6 px below the terminate-on-crash check box.
            enableServerConsoleStringCompressBox = new CheckBox(this)
            {
                Text = localizationProvider["main_window.experiment.compress_strings_for_server_console"],
                Checked = StaticResources.enableServerConsoleStringCompress
            }
            .SetLayoutVariable(LayoutProperty.Left, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, enableTerminateAllActiveServersWhenCrashBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Right))
            .WithAutoHeight();
            // Description area 12 px below the compression check box, spanning the content width.
            // It is the last child, so it fixes the box's bottom edge.
            var enableServerConsoleStringCompressBoxDescription = new LorriVo.Windows.GUI.Controls.Placeholder(this)
            .SetLayoutVariable(LayoutProperty.Left, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, enableServerConsoleStringCompressBox.GetLayoutReference(LayoutProperty.Bottom) + 12)
            .SetLayoutVariable(LayoutProperty.Right, experimentalSettingBox.GetContentLayoutReference(LayoutProperty.Right));
            // Set after construction for the same reason as the display box: the placeholder must
            // exist before the box's Bottom can point at it.
            experimentalSettingBox.SetLayoutVariable(LayoutProperty.Bottom, enableServerConsoleStringCompressBoxDescription.GetLayoutReference(LayoutProperty.Bottom));
            experimentalSettingBox.AddChildren(
                enableTerminateAllActiveServersWhenCrashBox,
                enableServerConsoleStringCompressBox,
                enableServerConsoleStringCompressBoxDescription);
            // Both group boxes are the only roots for the advanced sub-page, and every other
            // control is a child of one of them.
            settingPageElements[(int)SettingPage.Advanced] = new UIElement[]
            {
                displaySettingBox, experimentalSettingBox
            };
        }

        /// <summary>
        /// Returns the element list for a tab page. For every page except Setting it returns
        /// pageElements at that index. For the Setting page it returns the list for the current
        /// _settingPage, so changing _settingPage switches the visible sub-page while the tab stays
        /// the same. Neither index is range-checked here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex)
        {
            if (pageIndex != (int)Page.Setting)
                return pageElements[pageIndex];
            return settingPageElements[(int)_settingPage];
        }
    }
}
