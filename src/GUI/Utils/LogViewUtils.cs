/*
 * Supplies the context-menu handler for LogView controls. Menu items are built once per window
 * with localized text, cached in a concurrent dictionary keyed by that window, and dropped when
 * the window closes. All LogViews in a window share the same items, so each request stores the
 * requesting view in the items' Tag. The click handler then runs the item's action on whatever
 * view the Tag holds.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using ConcreteUI.Controls;
using ConcreteUI.Controls.ContextMenu;
using ConcreteUI.Window;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;

namespace LorriVo.Windows.GUI.Utils {
    /// <summary>日志检视类的工具类，提供一些事件处理器实现</summary>
    internal static class LogViewUtils {
        /// <summary>
        /// Must not exceed the lengths of MenuItemNames and MenuItemActions, which are parallel
        /// arrays read at the same index.
        /// </summary>
        private const int MenuItemCount = 1;
        private static readonly ConcurrentDictionary<CoreWindow, ContextMenuItem[]> _contextMenuItemsDict = new ConcurrentDictionary<CoreWindow, ContextMenuItem[]>();
        private static readonly string[] MenuItemNames = new string[] {
            "copy_selection"
        };
        private static readonly Action<LogView>[] MenuItemActions = new Action<LogView>[] {
            (view) => view.CopySelectionText()
        };
        private static ContextMenuItem[] CreateButtons(ILocalizationProvider provider) {
            ContextMenuItem[] buttons = new ContextMenuItem[MenuItemCount];
            for (int i = 0; i < MenuItemCount; i++) {
                // Text is looked up under "logview.context_menu." plus the item name, for example
                // "logview.context_menu.copy_selection".
                buttons[i] = CreateButton(provider["logview.context_menu." + MenuItemNames[i]], MenuItemActions[i]);
            }
            return buttons;
        }
        private static ContextMenuItem CreateButton(string text, Action<LogView> action) {
            ContextMenuItem button = new ContextMenuItem(text);
            button.Click += (obj, _) => {
                // A click does nothing if the item's Tag is not a LogView.
                if ((obj as ContextMenuItem)?.Tag is LogView view)
                    action(view);
            };
            return button;
        }
        /// <summary>
        /// <para>设置显示上下文菜单时与内容复制有关的事件处理器实现</para>
        /// <para>然而，若下列条件 (a OR b OR c) 任意条件满足:
        /// (a) 发送者不为日志检视组件 (b) 日志检视组件的渲染器不为窗口 (c) 尚未选择日志检视组件的内容
        /// 则不会开启上下文菜单</para>
        /// </summary>
        /// <param name="sender">
        /// 日志检视组件
        /// </param>
        /// <param name="e">
        /// 触发上下文菜单事件的鼠标交互事件参数
        /// </param>
        public static void LogView_RequestContextMenu(UIElement sender, in MouseInteractEventArgs e) {
            if (!(sender is LogView view) || !(view.Renderer is CoreWindow form) || !view.HasSelection)
                return;
            ContextMenuItem[] buttons = _contextMenuItemsDict.GetOrAdd(form, GenerateContextMenuItems);
            // The shared items are retargeted to this view before the menu opens, so the click
            // acts on the view that asked for it.
            for (int i = 0; i < MenuItemCount; i++)
                buttons[i].Tag = sender;
            PointF pointf = e.Location;
            // Floor maps a fractional location to the pixel that contains it; for example, (3.7,
            // -0.2) becomes (3, -1).
            form.OpenContextMenu(buttons, new Point((int)Math.Floor(pointf.X), (int)Math.Floor(pointf.Y)));
        }
        private static ContextMenuItem[] GenerateContextMenuItems(CoreWindow window) {
            // The close handler is subscribed when a window's items are first built, so the cache
            // entry is tied to that window's lifetime.
            window.FormClosed += Window_FormClosed;
            return CreateButtons(LocalizationProviders.GetCurrentProvider());
        }
        private static void Window_FormClosed(object sender, FormClosedEventArgs e) {
            if (sender is CoreWindow window) {
                // Removing the entry and unsubscribing means the static dictionary no longer holds
                // the closed window or its items.
                _contextMenuItemsDict.TryRemove(window, out _);
                window.FormClosed -= Window_FormClosed;
            }
        }
    }
}
