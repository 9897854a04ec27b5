/*
 * Builds the main window's four pages and turns window material values into localized display
 * names. Each Initialize method creates its controls, stores the ones needed later in fields, and
 * anchors each edge with a layout expression tied to the page, a container or a sibling. It then
 * stores the page's top-level elements in pageElements at a fixed index: 0 for status, 1 for
 * servers, 2 for modpack servers and 3 for scheduled tasks. All text comes from
 * _localizationProvider by key, so the shown controls depend on that field and on ime and ToolTip
 * being ready.
 */
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Layout;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// Returns one localized name per material, in the input order, so a list of names can be
        /// matched to the material array by position.
        /// </summary>
        private string[] GetMaterialNames(WindowMaterial[] materials)
        {
            int length = materials.Length;
            // An empty input returns the shared Array.Empty instance instead of allocating a new
            // zero-length array.
            if (length <= 0)
            {
                return Array.Empty<string>();
            }
            string[] result = new string[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = GetMaterialName(materials[i]);
            }
            return result;
        }

        /// <summary>
        /// Looks up the localized name under the key "material." plus a suffix chosen per material,
        /// so the lookup happens in one place after the switch.
        /// </summary>
        private string GetMaterialName(WindowMaterial material)
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            string materialKey;
            switch (material)
            {
                case WindowMaterial.MicaAlt:
                    materialKey = "mica_alt";
                    break;
                case WindowMaterial.Mica:
                    materialKey = "mica";
                    break;
                case WindowMaterial.Acrylic:
                    materialKey = "acrylic";
                    break;
                case WindowMaterial.Gaussian:
                    // Gaussian uses the "gaussian.legacy" suffix when SystemHelper.IsWindows11()
                    // returns true, and "gaussian" otherwise.
                    materialKey = SystemHelper.IsWindows11() ? "gaussian.legacy" : "gaussian";
                    break;
                case WindowMaterial.Integrated:
                    // Integrated uses the "integrated.aero" suffix when either IsWindows7() or
                    // IsWindows8() returns true, and plain "integrated" on any other result.
                    materialKey = SystemHelper.IsWindows7() || SystemHelper.IsWindows8() ? "integrated.aero" : "integrated";
                    break;
                case WindowMaterial.None:
                    materialKey = "none";
                    break;
                default:
                    materialKey = string.Empty;
                    break;
            }
            return localizationProvider["material." + materialKey];
        }

        /// <summary>
        /// Builds page 0: an outer group box across the top half of the page, split into two
        /// side-by-side inner boxes.
        /// </summary>
        private void InitializeStatusPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            GroupBox statusPanel = new GroupBox(this)
            {
                Title = localizationProvider["main_window.system_box"]
            };
            // The outer panel is inset 6 from the page's left, top and right edges.
            statusPanel.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            statusPanel.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            statusPanel.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            // The outer panel's bottom is half of the page's bottom value, so with a page bottom
            // of 600 it ends at 300.
            statusPanel.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) / 2);
            this.systemBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.system_box_inner"],
                Text = localizationProvider["main_window.system_box_inner.default"]
            };
            // The inner system box starts at the panel's content area, not its outer edge.
            systemBox.SetLayoutVariable(LayoutProperty.Left, statusPanel.GetContentLayoutReference(LayoutProperty.Left));
            systemBox.SetLayoutVariable(LayoutProperty.Top, statusPanel.GetContentLayoutReference(LayoutProperty.Top));
            // The right edge is the panel's horizontal midpoint minus 3. With a panel left of 6
            // and a width of 588, the midpoint is 300 and the right edge is 297.
            systemBox.SetLayoutVariable(LayoutProperty.Right, statusPanel.GetLayoutReference(LayoutProperty.Left) + statusPanel.GetLayoutReference(LayoutProperty.Width) / 2 - 3);
            // The bottom is measured from the panel's outer bottom minus 12, unlike the network
            // box, which uses the content bottom.
            systemBox.SetLayoutVariable(LayoutProperty.Bottom, statusPanel.GetLayoutReference(LayoutProperty.Bottom) - 12);
            this.networkBox = new GroupBox(this)
            {
                Title = localizationProvider["main_window.network_box"]
            };
            // The network box starts 6 to the right of the system box. In the example above it
            // starts at 303, leaving a 6-wide gap centred on the midpoint at 300.
            networkBox.SetLayoutVariable(LayoutProperty.Left, systemBox.GetLayoutReference(LayoutProperty.Right) + 6);
            networkBox.SetLayoutVariable(LayoutProperty.Top, statusPanel.GetContentLayoutReference(LayoutProperty.Top));
            networkBox.SetLayoutVariable(LayoutProperty.Right, statusPanel.GetContentLayoutReference(LayoutProperty.Right));
            networkBox.SetLayoutVariable(LayoutProperty.Bottom, statusPanel.GetContentLayoutReference(LayoutProperty.Bottom));
            // Both inner boxes become children of the outer panel, so only the panel is listed as
            // the page's element.
            statusPanel.AddChildren(new UIElement[] { systemBox, networkBox });
            pageElements[0] = new UIElement[] { statusPanel };
        }

        /// <summary>
        /// Builds page 1: a search box and two square icon buttons in a row at the top, with the
        /// server list filling the rest of the page.
        /// </summary>
        private void InitializeServerListPageElements()
        {
            ToolTip toolTip = this.ToolTip;
            ILocalizationProvider localizationProvider = _localizationProvider;
            this.searchBox = new TextBox(this, ime)
            {
                Watermark = localizationProvider["main_window.server_search_box.watermark"],
                Alignment = TextAlignment.MiddleLeft
            };
            searchBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            searchBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            // The result of WithAutoHeight is stored back into the field, so later references and
            // the page list use the returned box.
            searchBox = searchBox.WithAutoHeight();
            this.serverImportButton = new FontIconButton(this);
            // The row is laid out from right to left. The import button sits at the page's right
            // edge minus 6.
            serverImportButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            serverImportButton.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            // The width and height both follow the search box's height, so the button stays square
            // and matches the row height.
            serverImportButton.SetLayoutVariable(LayoutProperty.Width, searchBox.GetLayoutReference(LayoutProperty.Height));
            serverImportButton.SetLayoutVariable(LayoutProperty.Height, searchBox.GetLayoutReference(LayoutProperty.Height));
            this.serverCreatingButton = new FontIconButton(this);
            serverCreatingButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            // The create button sits 6 to the left of the import button. With a page right of 800
            // and a height of 28, the import button spans 766 to 794 and the create button spans
            // 732 to 760.
            serverCreatingButton.SetLayoutVariable(LayoutProperty.Right, serverImportButton.GetLayoutReference(LayoutProperty.Left) - 6);
            serverCreatingButton.SetLayoutVariable(LayoutProperty.Width, searchBox.GetLayoutReference(LayoutProperty.Height));
            serverCreatingButton.SetLayoutVariable(LayoutProperty.Height, searchBox.GetLayoutReference(LayoutProperty.Height));
            // The search box's right edge can only be set here, after the create button exists,
            // because it refers to that button's left edge. In the example it ends at 726.
            searchBox.SetLayoutVariable(LayoutProperty.Right, serverCreatingButton.GetLayoutReference(LayoutProperty.Left) - 6);
            this.serverList = new ServerList(this);
            serverList.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left));
            // The list starts 6 below the search box and fills the page to its left, right and
            // bottom edges without any inset.
            serverList.SetLayoutVariable(LayoutProperty.Top, searchBox.GetLayoutReference(LayoutProperty.Bottom) + 6);
            serverList.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right));
            serverList.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom));
            toolTip.SetToolTip(serverImportButton, localizationProvider["main_window.import_server_button.tooltip"]);
            toolTip.SetToolTip(serverCreatingButton, localizationProvider["main_window.create_server_button.tooltip"]);
            // The order in this array is the order in which the page's elements are stored for
            // page 1.
            pageElements[1] = new UIElement[] { searchBox, serverImportButton, serverCreatingButton, serverList };
        }

        /// <summary>
        /// Builds page 2 with the same row-and-list layout as page 1, but with its own fields and
        /// localization keys for modpack servers.
        /// </summary>
        private void InitializeModpackServerListPageElements()
        {
            ToolTip toolTip = this.ToolTip;
            ILocalizationProvider localizationProvider = _localizationProvider;
            this.modpackSearchBox = new TextBox(this, ime)
            {
                Watermark = localizationProvider["main_window.modpack_server_search_box.watermark"],
                Alignment = TextAlignment.MiddleLeft
            };
            modpackSearchBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            modpackSearchBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            // As on page 1, the box returned by WithAutoHeight replaces the field before the
            // buttons take their size from its height.
            modpackSearchBox = modpackSearchBox.WithAutoHeight();
            this.modpackServerImportButton = new FontIconButton(this);
            modpackServerImportButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            modpackServerImportButton.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            modpackServerImportButton.SetLayoutVariable(LayoutProperty.Width, modpackSearchBox.GetLayoutReference(LayoutProperty.Height));
            modpackServerImportButton.SetLayoutVariable(LayoutProperty.Height, modpackSearchBox.GetLayoutReference(LayoutProperty.Height));
            this.modpackServerCreatingButton = new FontIconButton(this);
            modpackServerCreatingButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            // The create button is chained 6 to the left of the import button, and the search box
            // is then chained 6 to the left of the create button.
            modpackServerCreatingButton.SetLayoutVariable(LayoutProperty.Right, modpackServerImportButton.GetLayoutReference(LayoutProperty.Left) - 6);
            modpackServerCreatingButton.SetLayoutVariable(LayoutProperty.Width, modpackSearchBox.GetLayoutReference(LayoutProperty.Height));
            modpackServerCreatingButton.SetLayoutVariable(LayoutProperty.Height, modpackSearchBox.GetLayoutReference(LayoutProperty.Height));
            // This line has to follow the creation of the create button because it reads that
            // button's left edge.
            modpackSearchBox.SetLayoutVariable(LayoutProperty.Right, modpackServerCreatingButton.GetLayoutReference(LayoutProperty.Left) - 6);
            this.modpackServerList = new ServerList(this);
            modpackServerList.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left));
            // The list's top follows the import button's bottom plus 6. Because the button's
            // height equals the search box's height and both tops are at 6, this gives the same
            // position as on page 1.
            modpackServerList.SetLayoutVariable(LayoutProperty.Top, modpackServerImportButton.GetLayoutReference(LayoutProperty.Bottom) + 6);
            modpackServerList.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right));
            modpackServerList.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom));
            toolTip.SetToolTip(modpackServerImportButton, localizationProvider["main_window.import_modpack_server_button.tooltip"]);
            toolTip.SetToolTip(modpackServerCreatingButton, localizationProvider["main_window.create_modpack_server_button.tooltip"]);
            // These elements fill slot 2, the modpack server page.
            pageElements[2] = new UIElement[] { modpackSearchBox, modpackServerImportButton, modpackServerCreatingButton, modpackServerList };
        }

        /// <summary>
        /// Builds page 3 for scheduled tasks, using the same right-to-left button row and a
        /// ScheduledTaskList below it.
        /// </summary>
        private void InitializeScheduledTaskListPageElements()
        {
            ToolTip toolTip = this.ToolTip;
            ILocalizationProvider localizationProvider = _localizationProvider;
            this.scheduledTaskSearchBox = new TextBox(this, ime)
            {
                Watermark = localizationProvider["main_window.scheduled_task_search_box.watermark"],
                Alignment = TextAlignment.MiddleLeft
            };
            scheduledTaskSearchBox.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6);
            scheduledTaskSearchBox.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            // The box returned by WithAutoHeight replaces the field, so the button sizes and page
            // list below use that box.
            scheduledTaskSearchBox = scheduledTaskSearchBox.WithAutoHeight();
            this.scheduledTaskImportButton = new FontIconButton(this);
            scheduledTaskImportButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            scheduledTaskImportButton.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            scheduledTaskImportButton.SetLayoutVariable(LayoutProperty.Width, scheduledTaskSearchBox.GetLayoutReference(LayoutProperty.Height));
            scheduledTaskImportButton.SetLayoutVariable(LayoutProperty.Height, scheduledTaskSearchBox.GetLayoutReference(LayoutProperty.Height));
            this.scheduledTaskCreatingButton = new FontIconButton(this);
            scheduledTaskCreatingButton.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
            scheduledTaskCreatingButton.SetLayoutVariable(LayoutProperty.Right, scheduledTaskImportButton.GetLayoutReference(LayoutProperty.Left) - 6);
            scheduledTaskCreatingButton.SetLayoutVariable(LayoutProperty.Width, scheduledTaskSearchBox.GetLayoutReference(LayoutProperty.Height));
            scheduledTaskCreatingButton.SetLayoutVariable(LayoutProperty.Height, scheduledTaskSearchBox.GetLayoutReference(LayoutProperty.Height));
            // The search box's right edge is set last in the row, once the create button it
            // depends on exists.
            scheduledTaskSearchBox.SetLayoutVariable(LayoutProperty.Right, scheduledTaskCreatingButton.GetLayoutReference(LayoutProperty.Left) - 6);
            this.scheduledTaskList = new ScheduledTaskList(this);
            scheduledTaskList.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left));
            // The list starts 6 below the import button, which lines up with the search box's
            // bottom because both share the same top and height.
            scheduledTaskList.SetLayoutVariable(LayoutProperty.Top, scheduledTaskImportButton.GetLayoutReference(LayoutProperty.Bottom) + 6);
            scheduledTaskList.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right));
            scheduledTaskList.SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom));
            toolTip.SetToolTip(scheduledTaskImportButton, localizationProvider["main_window.import_scheduled_task_button.tooltip"]);
            toolTip.SetToolTip(scheduledTaskCreatingButton, localizationProvider["main_window.create_scheduled_task_button.tooltip"]);
            // These elements fill slot 3 of pageElements.
            pageElements[3] = new UIElement[] { scheduledTaskSearchBox, scheduledTaskImportButton, scheduledTaskCreatingButton, scheduledTaskList };
        }
    }
}
