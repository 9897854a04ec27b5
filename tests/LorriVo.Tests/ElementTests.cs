/*
 * UI tests for ConcreteUI elements and the app's controls, hosted in a small CoreWindow subclass
 * that renders a list of elements, lays them out with LayoutEngine, and feeds simulated clicks and
 * typed characters to the window's own mouse and key handlers. They cover layout variables, click
 * and focus routing, list box check modes and change events, and internal state of the server list
 * and the log view, read by reflection through Field. Tests that build text layouts or theme
 * resources read window.Handle first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ConcreteUI.Controls;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Window;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.Language;
using Xunit;
using Button = ConcreteUI.Controls.Button;
using Label = LorriVo.Windows.GUI.Controls.Label;
using ListBox = ConcreteUI.Controls.ListBox;
using TextBox = ConcreteUI.Controls.TextBox;

namespace LorriVo.Tests
{
    public class ElementTests
    {
        /// <summary>A window that shows the test's elements and takes pointer and key input from it.</summary>
        private sealed class ElementTestWindow : CoreWindow
        {
            /// <summary>
            /// Order only decides rendering; the layout test adds an element before the one it
            /// refers to.
            /// </summary>
            public readonly List<UIElement> Elements = new List<UIElement>();

            public ElementTestWindow() : base(null)
            {
            }

            protected override IEnumerable<UIElement?>? GetRenderingElements() => Elements;

            /// <summary>
            /// Each call builds a new LayoutEngine and computes every element's bounds from its
            /// layout variables inside pageRect.
            /// </summary>
            public void LayOut(Rect pageRect) => new LayoutEngine().RecalculateLayout(pageRect, Elements);

            /// <summary>
            /// A left press and release at the same point, which the window treats as one click.
            /// </summary>
            public void Click(Point point)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
            }

            /// <summary>
            /// Sends one KeyPress per character, in order.
            /// </summary>
            public void Type(string text)
            {
                foreach (char character in text)
                    OnKeyPress(new KeyPressEventArgs(character));
            }
        }

        [Fact]
        public void LayoutVariablesGiveTheBoundsTheyDescribe()
        {
            using var window = new ElementTestWindow();
            // Traced with page (0, 40, 500, 300): left = 0 + 6 = 6, top = 40 + 6 = 46, right = 6 +
            // 100 = 106, bottom = 46 + 30 = 76.
            var left = new Button(window).SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6)
                .SetLayoutVariable(LayoutProperty.Width, 100).SetLayoutVariable(LayoutProperty.Height, 30);
            // Traced: left = 106 + 6 = 112, top and bottom follow the first button (46 and 76),
            // right = 500 - 6 = 494.
            var right = new Button(window).SetLayoutVariable(LayoutProperty.Left, left.GetLayoutReference(LayoutProperty.Right) + 6)
                .SetLayoutVariable(LayoutProperty.Top, left.GetLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
                .SetLayoutVariable(LayoutProperty.Bottom, left.GetLayoutReference(LayoutProperty.Bottom));
            window.Elements.AddRange(new UIElement[] { right, left });

            window.LayOut(new Rect(0, 40, 500, 300));

            Assert.Equal(new Rect(6, 46, 106, 76), left.Bounds);
            Assert.Equal(new Rect(112, 46, 494, 76), right.Bounds);
        }

        [Fact]
        public void ClickingAButtonRaisesItsClickAndTypedTextReachesTheFocusedBox()
        {
            using var window = new ElementTestWindow();
            var button = new Button(window).SetLayoutVariable(LayoutProperty.Left, 10).SetLayoutVariable(LayoutProperty.Top, 10)
                .SetLayoutVariable(LayoutProperty.Width, 80).SetLayoutVariable(LayoutProperty.Height, 24);
            var box = new TextBox(window, null).SetLayoutVariable(LayoutProperty.Left, 10).SetLayoutVariable(LayoutProperty.Top, 50)
                .SetLayoutVariable(LayoutProperty.Width, 200).SetLayoutVariable(LayoutProperty.Height, 24);
            int clicks = 0;
            button.Click += (UIElement sender, in MouseInteractEventArgs e) => clicks++;
            window.Elements.AddRange(new UIElement[] { button, box });
            window.LayOut(new Rect(0, 0, 300, 100));

            // (40, 20) hits the button, (200, 20) hits nothing, and (50, 60) lands in the text
            // box, giving it focus so the typed text reaches it.
            window.Click(new Point(40, 20));
            window.Click(new Point(200, 20));
            window.Click(new Point(50, 60));
            window.Type("say hi");

            Assert.Equal(1, clicks);
            Assert.Equal("say hi", box.Text);
        }

        [Fact]
        public void SomeListsKeepEveryCheckedRowAndAnyListsOnlyThePick()
        {
            using var window = new ElementTestWindow();
            // In Some mode every checked row stays selected; in Any mode a new check replaces the
            // earlier one, so only "second" is kept.
            var hosts = new ListBox(window) { Mode = ListBoxMode.Some };
            var adapters = new ListBox(window) { Mode = ListBoxMode.Any };
            foreach (ListBox list in new[] { hosts, adapters })
            {
                list.Items.Add("first");
                list.Items.Add("second");
                list.SetChecked(0, true);
                list.SetChecked(1, true);
            }

            Assert.Equal(new[] { "first", "second" }, hosts.SelectedItems);
            Assert.Equal(new[] { "second" }, adapters.SelectedItems);
        }

        [Fact]
        public void OnlyARowTheUserClicksRaisesSelectedIndicesChanged()
        {
            using var window = new ElementTestWindow();
            var list = new ListBox(window) { Mode = ListBoxMode.Some }.SetLayoutVariable(LayoutProperty.Left, 0).SetLayoutVariable(LayoutProperty.Top, 0)
                .SetLayoutVariable(LayoutProperty.Width, 200).SetLayoutVariable(LayoutProperty.Height, 100);
            int changes = 0;
            list.SelectedIndicesChanged += (sender, e) => changes++;
            window.Elements.Add(list);
            window.LayOut(new Rect(0, 0, 200, 100));
            list.Items.Add("first");
            list.Items.Add("second");

            // Checking from code must not raise SelectedIndicesChanged; only the click on the
            // first row at (20, 8) counts.
            list.SetChecked(1, true);
            window.Click(new Point(20, 8));
            Assert.Equal(1, changes);
            Assert.Equal(new[] { "first", "second" }, list.SelectedItems);
            // Clearing the items empties the selection without raising the event again.
            list.Items.Clear();

            Assert.Equal(1, changes);
            Assert.Empty(list.SelectedIndices);
        }

        /// <summary>The value of <paramref name="owner"/>'s private field <paramref name="name"/>.</summary>
        internal static object? Field(object owner, string name)
            => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

        [Fact]
        public void ServerRowsShowANewNameAtOnce()
        {
            // Registers a localization provider for each built-in language; Initialize runs only
            // when registration succeeds, so a culture that is already registered is not loaded
            // twice.
            foreach (ResourcesData resource in Resources.GetLanguageResources())
            {
                var provider = new FileLocalizationProvider(resource.Culture);
                if (LocalizationProviders.RegisterProvider(provider, false))
                    provider.Initialize(resource.OpenResourceStream);
            }
            using var window = new ElementTestWindow();
            _ = window.Handle;
            var list = new ServerList(window);
            Server server = Server.CreateServer<JavaDedicated>(CoreTests.NewDirectory());
            list.Servers.Add(server);

            // The rename comes after the server is added, so the row's private text layout must
            // update without being rebuilt.
            server.ServerName = "Renamed";

            // _renderItems maps each server to its row object.
            object row = ((IDictionary)Field(list, "_renderItems")!)[server]!;
            Assert.Equal("Renamed", ((DWriteTextLayout)Field(row, "_serverNameLayout")!).Text);
        }

        [Fact]
        public void ClearingTheLogWhileItIsDrawnEndsTheDrawing()
        {
            using var window = new ElementTestWindow();
            _ = window.Handle;
            // The second constructor argument acts as the line limit; the next test passes 3 and
            // expects only 3 lines to remain.
            var log = new LogView(window, 100, false).SetLayoutVariable(LayoutProperty.Left, 0).SetLayoutVariable(LayoutProperty.Top, 0)
                .SetLayoutVariable(LayoutProperty.Width, 400).SetLayoutVariable(LayoutProperty.Height, 300);
            log.ApplyTheme(window.GetThemeResourceProvider()!);
            window.Elements.Add(log);
            window.LayOut(new Rect(0, 0, 400, 300));
            for (int i = 0; i < 5; i++)
                log.AddMessage(LogView.MessageType.Info, "line " + i);
            object store = Field(log, "_store")!;
            // Calls the private viewport enumerator for the range 0 to 300 and takes its first
            // item, leaving the enumeration open.
            var lines = (IEnumerable)store.GetType().GetMethod("EnumerateItemsInViewport")!.Invoke(store, new object[] { 0, 300 })!;
            IEnumerator drawing = lines.GetEnumerator();
            Assert.True(drawing.MoveNext());

            log.Clear();

            // After Clear, the open enumeration must end instead of producing stale lines.
            Assert.False(drawing.MoveNext());
        }

        [Fact]
        public void LogLinesStackAtTheLimitAndAfterAResizeAndOneStepDownRevealsTheCutLine()
        {
            using var window = new ElementTestWindow();
            _ = window.Handle;
            var log = new LogView(window, 3, false).SetLayoutVariable(LayoutProperty.Left, 0).SetLayoutVariable(LayoutProperty.Top, 0)
                .SetLayoutVariable(LayoutProperty.Width, 400).SetLayoutVariable(LayoutProperty.Height, 100);
            log.ApplyTheme(window.GetThemeResourceProvider()!);
            window.Elements.Add(log);
            window.LayOut(new Rect(0, 0, 400, 300));
            // Four lines with a limit of 3 drop "a"; the third line is long enough to wrap onto
            // several rows.
            foreach (string line in new[] { "a", "b", string.Join(" ", Enumerable.Repeat("wrapped", 40)), "c" })
                log.AddMessage(LogView.MessageType.Info, line);
            AssertLinesStack(log);

            // Narrowing the log to 200 px rewraps the long line, so the stacking is checked again
            // with new heights.
            log.SetLayoutVariable(LayoutProperty.Width, 200);
            window.LayOut(new Rect(0, 0, 400, 300));
            var (top, height) = AssertLinesStack(log).Last();
            int viewportHeight = log.ContentBounds.Height;
            // Scrolls so the viewport's bottom edge is 5 px into the last line; one step down must
            // then align the viewport bottom with that line's bottom, at top + height -
            // viewportHeight.
            log.ScrollingTo(top + 5 - viewportHeight);
            log.ScrollDownMessageListOnce();

            Assert.Equal(top + height - viewportHeight, log.ViewportPoint.Y);
        }

        /// <summary>Each line of the log starts 3 px under the one above it, as that one measures.</summary>
        private static List<(int Top, int Height)> AssertLinesStack(LogView log)
        {
            object store = Field(log, "_store")!;
            var lines = ((IEnumerable)store.GetType().GetMethod("EnumerateItemsInViewport")!.Invoke(store, new object[] { 0, 100000 })!).Cast<object>()
                .Select(pair => ((int)pair.GetType().GetProperty("Key")!.GetValue(pair)!, pair.GetType().GetProperty("Value")!.GetValue(pair)!))
                .Select(line => (line.Item1, (int)line.Item2.GetType().GetMethod("MeasureLayoutHeight")!.Invoke(line.Item2, null)!)).ToList();
            Assert.Equal(3, lines.Count);
            for (int i = 1; i < lines.Count; i++)
                Assert.Equal(lines[i - 1].Item1 + lines[i - 1].Item2 + 3, lines[i].Item1);
            return lines;
        }

        [Fact]
        public void LabelsTakeTheSizeOfTheirText()
        {
            using var window = new ElementTestWindow();
            var label = new Label(window) { Text = "Year:" }.SetLayoutVariable(LayoutProperty.Left, 6).SetLayoutVariable(LayoutProperty.Top, 6)
                .WithAutoWidth().WithAutoHeight();
            window.Elements.Add(label);

            window.LayOut(new Rect(0, 0, 300, 100));

            // The ranges are loose because the exact text size depends on the font's measurements.
            Assert.InRange(label.Bounds.Width, 20, 100);
            Assert.InRange(label.Bounds.Height, 10, 40);
        }
    }
}
