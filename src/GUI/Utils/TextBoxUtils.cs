/*
 * Provides two helpers for text boxes: a right-click context menu with cut, copy, paste, select
 * all and delete, and text-changing handlers that keep only ASCII digits. Menu items are built
 * from the current localization provider the first time a window needs them, and stay cached for
 * that window until its FormClosed event fires. Each time the menu opens, every item is retagged
 * with the requesting text box, so one item set serves all boxes in that window. Numeric handlers
 * are cached by fixed length, so callers asking for the same length share one delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using ConcreteUI.Controls;
using ConcreteUI.Window;
using LorriVo.Common.Text;
using LorriVo.PrivateComLib.Localization;
using ContextMenuItem = ConcreteUI.Controls.ContextMenu.ContextMenuItem;
using FormClosedEventArgs = System.Windows.Forms.FormClosedEventArgs;
using FormClosedEventHandler = System.Windows.Forms.FormClosedEventHandler;

namespace LorriVo.Windows.GUI.Utils
{
    internal static class TextBoxUtils
    {
        /// <summary>
        /// This count must match the lengths of MenuItemNames and MenuItemActions. The menu code
        /// relies on their order: 0 cut, 1 copy, 2 paste, 3 select all, 4 delete.
        /// </summary>
        private const int MenuItemCount = 5;

        private static readonly ConcurrentDictionary<CoreWindow, ContextMenuItem[]> _contextMenuItemDict =
            new ConcurrentDictionary<CoreWindow, ContextMenuItem[]>();

        private static readonly ConcurrentDictionary<int, TextChangingEventHandler> _numericTextChangingHandlerDict =
            new ConcurrentDictionary<int, TextChangingEventHandler>();

        private static readonly string[] MenuItemNames = new string[] { "cut", "copy", "paste", "select_all", "delete" };

        private static readonly Action<TextBox>[] MenuItemActions = new Action<TextBox>[]
        {
            box => box.Cut(),
            box => box.Copy(),
            box => box.Paste(),
            box => box.SelectAll(),
            box => box.RemoveSelection()
        };

        private static ContextMenuItem[] CreateButtons(ILocalizationProvider provider)
        {
            ContextMenuItem[] items = new ContextMenuItem[MenuItemCount];
            for (int i = 0; i < MenuItemCount; i++)
            {
                // The localization key is the prefix plus the name, for example
                // "textbox.context_menu.select_all".
                items[i] = CreateButton(provider["textbox.context_menu." + MenuItemNames[i]], MenuItemActions[i]);
            }
            return items;
        }

        private static ContextMenuItem CreateButton(string text, Action<TextBox> action)
        {
            ContextMenuItem item = new ContextMenuItem(text);
            // The target box is read from the clicked item's Tag at click time, because the items
            // are shared by every text box in the window. An item whose Tag is not a TextBox does
            // nothing.
            item.Click += (obj, _) =>
            {
                if ((obj as ContextMenuItem)?.Tag is TextBox textBox)
                {
                    action.Invoke(textBox);
                }
            };
            return item;
        }

        public static void TextBox_RequestContextMenu(UIElement sender, in MouseInteractEventArgs e)
        {
            // Only text boxes rendered by a CoreWindow get a menu.
            if (!(sender is TextBox textBox) || !(textBox.Renderer is CoreWindow window))
            {
                return;
            }

            ContextMenuItem[] items = _contextMenuItemDict.GetOrAdd(window, GenerateContextMenuItems);
            for (int i = 0; i < MenuItemCount; i++)
            {
                // Retagging here makes later clicks act on this box and not on the last box that
                // opened the menu.
                items[i].Tag = sender;
            }

            // Cut, copy and delete need a selection. Paste needs text on the clipboard. Select all
            // needs non-empty text.
            bool hasSelection = textBox.HasSelection;
            items[0].Enabled = hasSelection;
            items[1].Enabled = hasSelection;
            items[4].Enabled = hasSelection;
            items[2].Enabled = window.Clipboard_ContainsText();
            items[3].Enabled = !string.IsNullOrEmpty(textBox.Text);

            PointF location = e.Location;
            // Coordinates are floored rather than truncated, so (10.7, -0.2) becomes (10, -1).
            window.OpenContextMenu(items, new Point((int)Math.Floor(location.X), (int)Math.Floor(location.Y)));
        }

        public static TextChangingEventHandler GetNumericOnlyTextChangingHandler(int fixedLength = 0)
        {
            // A length of zero or less means no length cap; a positive length truncates the result
            // to that many characters.
            return _numericTextChangingHandlerDict.GetOrAdd(fixedLength,
                length => new TextChangingEventHandler(new NumericOnlyTextChangingDelegateHandler(length).OnTextChanging));
        }

        private static ContextMenuItem[] GenerateContextMenuItems(CoreWindow window)
        {
            // Subscribing here ties the cache entry's lifetime to the window.
            window.FormClosed += Window_FormClosed;
            return CreateButtons(LocalizationProviders.GetCurrentProvider());
        }

        private static void Window_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sender is CoreWindow window)
            {
                // Removing the entry and unsubscribing lets a closed window drop out of the static
                // cache.
                _contextMenuItemDict.TryRemove(window, out _);
                window.FormClosed -= new FormClosedEventHandler(Window_FormClosed);
            }
        }

        private sealed class NumericOnlyTextChangingDelegateHandler
        {
            private readonly int _length;

            public NumericOnlyTextChangingDelegateHandler(int length)
            {
                _length = length;
            }

            /// <summary>
            /// Walks the pinned string up to its terminating null character, so a string that
            /// contains '\0' is only scanned up to it. An empty string returns at once with no
            /// change.
            /// </summary>
            public unsafe void OnTextChanging(object sender, TextChangingEventArgs e)
            {
                int length = _length;
                string text = e.Text;
                fixed (char* start = text)
                {
                    char c = *start;
                    if (c == '\0')
                    {
                        return;
                    }

                    char* ptr = start;
                    while (c != '\0')
                    {
                        if (c < '0' || c > '9')
                        {
                            break;
                        }
                        ptr++;
                        c = *ptr;
                    }

                    // If the text is all digits, it is truncated only when a positive length is
                    // exceeded. For example, length 4 turns "123456" into "1234".
                    if (c == '\0')
                    {
                        if (length <= 0 || text.Length < length)
                        {
                            return;
                        }
                        e.Text = text.Substring(0, length);
                        return;
                    }

                    // Otherwise the digit prefix is copied in one step and only the digits after
                    // it are appended. For example, "12a3b" becomes "123".
                    StringBuilderTiny builder = default(StringBuilderTiny);
                    // The stack buffer is sized from the input length but holds at most 2048
                    // characters.
                    int capacity = Math.Min(text.Length, 2048);
                    char* buffer = stackalloc char[capacity];
                    builder.SetStartPointer(buffer, capacity);
                    builder.Append(start, (int)(ptr - start));
                    while (c != '\0')
                    {
                        if (c >= '0' && c <= '9')
                        {
                            builder.Append(c);
                        }
                        ptr++;
                        c = *ptr;
                    }

                    if (length > 0)
                    {
                        // With length 2, "1a234" gives the builder "1234", and the result is "12".
                        e.Text = builder.ToString(0, Math.Min(length, builder.Length));
                    }
                    else
                    {
                        e.Text = builder.ToString();
                    }
                    builder.Dispose();
                }
            }
        }
    }
}
