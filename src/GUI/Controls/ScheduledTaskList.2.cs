/*
 * A Direct2D-drawn, scrollable list of scheduled-task cards. Each card shows a name, a description
 * and up to three action buttons, and the list can be filtered by a search string.
 * ScheduledTaskCollection raises TaskListChanged on edits, which re-runs the filter and resizes
 * the scroll surface. Mouse handlers hit-test the cards and buttons and record the hovered item
 * and button. They then raise a refresh level that RenderContent reads to choose between
 * repainting only the hovered card's buttons and redrawing every visible card. Mouse-up turns a
 * completed click into one of the Request events, carrying the task under the cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

using LorriVo.PrivateComLib.Collections;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Helpers;
using LorriVo.Windows.Native;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed class ScheduledTaskList : ScrollableElementBase
    {
        /// <summary>
        /// Card geometry in pixels. Each row takes ITEM_HEIGHT + BORDER_HEIGHT = 87, and a final
        /// border closes the surface, so 3 tasks need 3 * 87 + 9 = 270.
        /// </summary>
        private const int ITEM_HEIGHT = 78;
        private const int PADDING_WIDTH = 9;
        private const int BORDER_HEIGHT = 9;

        #region Private Fields

        /// <summary>
        /// Filtered view shown in place of Tasks. Null means no filter is active and the whole
        /// collection is shown. An empty array means a filter matched nothing, which renders as a
        /// blank list.
        /// </summary>
        private ScheduledTask[] searchResult;
        private bool needRecalculateHeight;
        private string _searchString;
        private ScheduledTaskListRefreshState _refreshState;
        /// <summary>
        /// Indexed by (int)ScheduledTaskEventType, so slot order must match that enum. A button is
        /// drawn and hit-tested only while its slot has a subscriber.
        /// </summary>
        private ScheduledTaskEventHandler[] eventHandlers = new ScheduledTaskEventHandler[]
        {
            null, // RequestTaskRemove
            null, // RequestTaskModify
            null, // RequestTaskReload
        };
        private DWriteTextFormat taskNameFormat;
        private DWriteTextFormat taskDescriptionFormat;
        /// <summary>
        /// Index into eventHandlers of the button under the cursor, or -1 when there is none.
        /// </summary>
        private int buttonIndex = -1;
        /// <summary>
        /// Index of the hovered card within the array currently displayed (searchResult or Tasks),
        /// or -1 when no card is hovered.
        /// </summary>
        private int itemIndex = -1;
        /// <summary>
        /// Set by a press inside the content area and cleared on release. While set, the hovered
        /// button draws as Pressed instead of Mousedown.
        /// </summary>
        private bool buttonPressed = false;
        /// <summary>
        /// Holds localization keys until the constructor overwrites each entry with its translated
        /// text. Entry 0 is the format passed to GetAutoGeneratedDescription.
        /// </summary>
        private readonly string[] localizedStrings = new string[]
        {
            "scheduled_task_list.task_description.format"
        };

        #endregion

        #region 一般建構函式

        public ScheduledTaskList(IRenderer renderer) : base(renderer)
        {
            this.Tasks = new ScheduledTaskCollection();
            // Any edit to the collection re-filters, resizes and repaints the list.
            this.Tasks.TaskListChanged += this.Servers_ServerListChanged;
            // The name font is 18 and the description font is 13. Both are vertically centred and
            // single-line, so long text is cut by the Clip option in RenderContent rather than
            // wrapped.
            this.taskNameFormat = StaticResources.writeFactory.CreateTextFormat(StaticResources.CaptionFontFamilyName, 18,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            this.taskNameFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            this.taskNameFormat.TextAlignment = DWriteTextAlignment.Leading;
            this.taskNameFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            this.taskDescriptionFormat = StaticResources.writeFactory.CreateTextFormat(StaticResources.CaptionFontFamilyName, 13,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            this.taskDescriptionFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            this.taskDescriptionFormat.TextAlignment = DWriteTextAlignment.Leading;
            this.taskDescriptionFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            this.ScrollBarType = ScrollBarType.AutoVertial;
            this.UseRawScrollBarBackBrush = true;
            string[] localizedStrings = this.localizedStrings;
            int length = localizedStrings.Length;
            ILocalizationProvider localizationProvider = LocalizationProviders.GetCurrentProvider();
            for (int i = 0; i < length; ++i)
                localizedStrings[i] = localizationProvider[localizedStrings[i]];
        }

        #endregion

        #region 屬性與事件

        public D2D1ColorF BackColor { get; set; }
        public D2D1Brush ItemBackBrush { get; set; }
        public D2D1Brush ItemForeBrush { get; set; }
        public D2D1Brush ItemDescriptionBrush { get; set; }
        public ScheduledTaskCollection Tasks { get; }

        /// <summary>
        /// Write-only escalation. Because the enum orders None &lt; OnlySelectedItemButtonBar &lt;
        /// Full, a write only takes effect when it asks for more repainting than is already
        /// pending, and only then calls Update. RenderContent resets the level to None after
        /// painting.
        /// </summary>
        private ScheduledTaskListRefreshState RefreshState
        {
            set
            {
                if (this._refreshState < value)
                {
                    this._refreshState = value;
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Add and remove go through the indexed delegate slot, so DrawButtons and the hit test can
        /// check the slot for a subscriber.
        /// </summary>
        public event ScheduledTaskEventHandler RequestTaskRemove
        {
            add { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskRemove] += value; }
            remove { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskRemove] -= value; }
        }
        public event ScheduledTaskEventHandler RequestTaskModify
        {
            add { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskModify] += value; }
            remove { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskModify] -= value; }
        }
        public event ScheduledTaskEventHandler RequestTaskReload
        {
            add { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskReload] += value; }
            remove { this.eventHandlers[(int)ScheduledTaskEventType.RequestTaskReload] -= value; }
        }
        /// <summary>
        /// Raised on a right-button release over a card when no action button is hovered.
        /// </summary>
        public event ScheduledTaskEventHandler RequestTaskContextMenu;

        #endregion

        #region 公開方法

        public void Refresh()
        {
            this.RefreshState = ScheduledTaskListRefreshState.Full;
        }

        /// <summary>
        /// Applies a new filter and recomputes the surface height from the filtered count.
        /// Scrolling goes back to the top because the old offset may lie past the end of the
        /// shorter list.
        /// </summary>
        public void Search(string searchString)
        {
            this._searchString = searchString;
            this.DoSearch();
            this.RecalulateHeight();
            this.ScrollToStart();
            this.Refresh();
        }

        /// <summary>
        /// Drops the filter so the full collection is shown again. Unlike Search, it leaves the
        /// scroll position unchanged.
        /// </summary>
        public void EndSearch()
        {
            this._searchString = null;
            this.searchResult = null;
            this.RecalulateHeight();
            this.Refresh();
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Re-running the filter here keeps searchResult from holding tasks that were removed or
        /// replaced in the collection.
        /// </summary>
        private void Servers_ServerListChanged(object sender, EventArgs e)
        {
            this.DoSearch();
            this.RecalulateHeight();
            this.Refresh();
        }

        private void DoSearch()
        {
            string searchString = this._searchString;
            if (string.IsNullOrEmpty(searchString))
            {
                this.searchResult = null;
                return;
            }
            searchString = searchString.Trim();
            if (string.IsNullOrEmpty(searchString))
            {
                this.searchResult = null;
                return;
            }
            (ScheduledTask[] taskArray, int count) = this.Tasks.UnwrapAndCount();
            if (count > 0)
            {
                List<ScheduledTask> result = new List<ScheduledTask>(count / 2);
                string descriptionFormat = localizedStrings[0];
                for (int index = 0; index < count; ++index)
                {
                    ScheduledTask task = taskArray[index];
                    if (task.Name.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(task);
                        continue;
                    }
                    string description = task.Description;
                    if (string.IsNullOrEmpty(description))
                        description = ScheduledTaskHelper.GetAutoGeneratedDescription(task, descriptionFormat);
                    if (description.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(task);
                        continue;
                    }
                }
                if (result.Count > 0)
                    this.searchResult = result.ToArray();
                else
                    this.searchResult = Array.Empty<ScheduledTask>();
            }
            else
                this.searchResult = null;
        }

        /// <summary>
        /// Only the height is meaningful; width 0 is passed because the scroll type is vertical
        /// only.
        /// </summary>
        private void RecalulateHeight()
        {
            int itemCount = this.searchResult?.Length ?? this.Tasks.Count;
            this.SurfaceSize = new Point(0, itemCount * (ITEM_HEIGHT + BORDER_HEIGHT) + BORDER_HEIGHT);
        }

        /// <summary>
        /// Works out which rows fall inside the viewport. Either it repaints just the hovered
        /// card's button bar, or it clears the control and draws every visible card, according to
        /// the pending refresh level.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext deviceContext = this.Renderer.GetDeviceContext();
            ScheduledTask[] taskArray = this.searchResult;
            int count;
            if (taskArray == null)
                (taskArray, count) = this.Tasks.UnwrapAndCount();
            else
                count = taskArray.Length;
            // With nothing to show, the control is cleared to the back colour and any pending
            // refresh is dropped.
            if (count <= 0)
            {
                deviceContext.Clear(this.BackColor);
                this._refreshState = ScheduledTaskListRefreshState.None;
                return true;
            }
            if (this.needRecalculateHeight)
            {
                this.RecalulateHeight();
                this.needRecalculateHeight = false;
                this._refreshState = ScheduledTaskListRefreshState.Full;
            }
            DWriteTextFormat descriptionTextFormat = this.taskDescriptionFormat;
            // Example: with a scroll offset of 200, the first visible row is 200 / 87 = 2. That
            // row starts at 2 * 87 - 200 = -26, partly above the view.
            int point = this.ViewportPoint.Y;
            int originIndex = point / (ITEM_HEIGHT + BORDER_HEIGHT);
            int originY = originIndex * (ITEM_HEIGHT + BORDER_HEIGHT) - point;
            int contentDown = point + this.Size.Height;
            int lastIndex;
            {
                // Ceiling division. With a 300-pixel-high view at offset 200, contentDown is 500,
                // and 500 / 87 = 5 remainder 65, giving lastIndex 6. The draw loop also stops at
                // count, so lastIndex may exceed the number of tasks.
                int temp = Math.DivRem(contentDown, ITEM_HEIGHT + BORDER_HEIGHT, out int remainder);
                if (remainder > 0)
                    ++temp;
                else if (remainder < 0)
                    --temp;
                lastIndex = temp;
            }
            ButtonTriState buttonDarkState = this.buttonPressed
                ? ButtonTriState.Pressed : ButtonTriState.Mousedown;
            int contentBasedY = Location.Y + originY;
            bool enableClearType = StaticResources.enableClearType;
            string[] localizedStrings = this.localizedStrings;
            switch (this._refreshState)
            {
                // The cheap path repaints only the hovered card's buttons. It falls back to a full
                // redraw when the collector cannot track partial areas or no card is hovered. Note
                // that point is reused to hold itemIndex.
                case ScheduledTaskListRefreshState.OnlySelectedItemButtonBar:
                    if (collector.IsEmptyInstance || (point = this.itemIndex) == -1)
                        goto case ScheduledTaskListRefreshState.None;
                    // Moves from the first visible row to the hovered row, then past its top
                    // border, so contentBasedY lands on the top edge of that card.
                    contentBasedY += (point - originIndex) * (ITEM_HEIGHT + BORDER_HEIGHT) + BORDER_HEIGHT;
                    // Buttons are drawn with grayscale antialiasing, with ClearType restored
                    // afterwards, in both paint paths.
                    if (enableClearType)
                        deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                    this.DrawButtons(deviceContext, contentBasedY, buttonDarkState, true, collector);
                    if (enableClearType)
                        deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                    break;
                case ScheduledTaskListRefreshState.None:
                case ScheduledTaskListRefreshState.Full:
                    bool needDisableClearType;
                    // ClearType is avoided when the back colour or the card fill is not an opaque
                    // solid colour. Any card brush that is not a D2D1SolidColorBrush counts as not
                    // opaque.
                    if (enableClearType)
                        needDisableClearType = this.BackColor.A < 1 ||
                            (enableClearType && (this.ItemBackBrush is not D2D1SolidColorBrush brush ||
                            brush.Color.A < 1));
                    else
                        needDisableClearType = false;
                    if (needDisableClearType)
                        deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                    Rect contentBounds = this.ContentBounds;
                    this._refreshState = ScheduledTaskListRefreshState.None;
                    deviceContext.Clear(this.BackColor);
                    // From here on, enableClearType means ClearType is active for this pass. This
                    // allows the per-card switch to grayscale for the buttons, and back, only when
                    // it is needed.
                    enableClearType &= !needDisableClearType;
                    string descriptionFormat = localizedStrings[0];
                    int itemIndex = this.itemIndex;
                    for (; originIndex <= lastIndex && originIndex < count; ++originIndex)
                    {
                        ScheduledTask task = taskArray[originIndex];
                        // Each row begins with its top border, so the card body starts 9 pixels
                        // down. The card is inset by PADDING_WIDTH on both sides.
                        contentBasedY += BORDER_HEIGHT;
                        deviceContext.FillRectangle(new
                            RectangleF(Location.X + PADDING_WIDTH, contentBasedY, contentBounds.Width - (PADDING_WIDTH * 2), ITEM_HEIGHT),
                            this.ItemBackBrush);
                        // Name in a 25-pixel band at the card top, then the description in an
                        // 18-pixel band under it. Both are shifted 5 pixels right of the card
                        // edge.
                        deviceContext.DrawText(task.Name,
                            this.taskNameFormat, new RectangleF(Location.X + PADDING_WIDTH + 5, contentBasedY, contentBounds.Width - (PADDING_WIDTH * 2), 25),
                            this.ItemForeBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                        string description = task.Description;
                        if (string.IsNullOrEmpty(description))
                            description = ScheduledTaskHelper.GetAutoGeneratedDescription(task, descriptionFormat);
                        deviceContext.DrawText(description,
                            descriptionTextFormat, new RectangleF(Location.X + PADDING_WIDTH + 5, contentBasedY + 25, contentBounds.Width - (PADDING_WIDTH * 2) - 10, 18),
                            this.ItemForeBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                        if (enableClearType)
                            deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                        // Only the hovered card gets a hover or pressed button state; every other
                        // card draws its buttons normally. The collector is null here because the
                        // whole content area is marked dirty after the loop.
                        this.DrawButtons(deviceContext, contentBasedY, itemIndex == originIndex ? buttonDarkState : ButtonTriState.None, false, null);
                        if (enableClearType)
                            deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                        contentBasedY += ITEM_HEIGHT;
                    }
                    if (needDisableClearType)
                        deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                    collector.MarkAsDirty(contentBounds);
                    break;
            }
            this._refreshState = ScheduledTaskListRefreshState.None;
            return true;
        }

        /// <summary>
        /// Draws one card's buttons. The remove button is a 24-pixel icon in the top-right corner.
        /// Modify and reload are 36-pixel slots along the bottom right, with modify nearest the
        /// edge. The positions must stay in step with the rectangles OnMouseMove hit-tests. In
        /// standalone mode, each clipped region is cleared and refilled with the card background
        /// before drawing, and only the touched rectangles are reported to the collector.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DrawButtons(D2D1DeviceContext context, float pointY, ButtonTriState buttonState, bool isStandalone, DirtyAreaCollector collector)
        {
            D2D1ColorF backColor = this.BackColor;
            // The button row sits 9 + 30 pixels above the card bottom, which is 39 pixels up from
            // pointY + ITEM_HEIGHT.
            float buttonY = pointY + ITEM_HEIGHT - 9 - 30;
            int buttonIndex = this.buttonIndex;
            ScheduledTaskEventHandler[] eventHandlers = this.eventHandlers;
            if (eventHandlers[0] != null)
            {
                RectF buttonRect = RectF.FromXYWH(
                    ContentBounds.Right - PADDING_WIDTH - 24 - 2, pointY + 2, 24, 24);
                context.PushAxisAlignedClip(buttonRect, D2D1AntialiasMode.Aliased);
                if (isStandalone)
                {
                    context.Clear(backColor);
                    context.FillRectangle(buttonRect, this.ItemBackBrush);
                }
                FontIconStorer.Instance.DrawRemoveButton(context, buttonRect.TopLeft,
                    buttonIndex == (int)ScheduledTaskEventType.RequestTaskRemove ? buttonState : ButtonTriState.None);
                context.PopAxisAlignedClip();
                collector?.MarkAsDirty((Rect)buttonRect);
            }
            // Left edge of a four-slot group. Modify is drawn in slot 3 (Right - PADDING - 36) and
            // reload in slot 2 (Right - PADDING - 72).
            float buttonX = ContentBounds.Right - PADDING_WIDTH - 36 * 4;
            RectF groupRect = new RectF(
                buttonX, buttonY, ContentBounds.Right - PADDING_WIDTH - 36 + 34, buttonY + 34);
            context?.PushAxisAlignedClip(groupRect, D2D1AntialiasMode.Aliased);
            if (isStandalone)
            {
                context.Clear(backColor);
                context.FillRectangle(groupRect, this.ItemBackBrush);
            }
            FontIconStorer fontIconStorer = FontIconStorer.Instance;
            if (eventHandlers[(int)ScheduledTaskEventType.RequestTaskModify] != null)
            {
                fontIconStorer.DrawModifyButton(context, new PointF(buttonX + 36 * 3, buttonY),
                    buttonIndex == (int)ScheduledTaskEventType.RequestTaskModify ? buttonState : ButtonTriState.None);
            }
            if (eventHandlers[(int)ScheduledTaskEventType.RequestTaskReload] != null)
            {
                fontIconStorer.DrawUpdateButton(context, new PointF(buttonX + 36 * 2, buttonY),
                    buttonIndex == (int)ScheduledTaskEventType.RequestTaskReload ? buttonState : ButtonTriState.None);
            }
            context.PopAxisAlignedClip();
            collector?.MarkAsDirty((Rect)groupRect);
        }

        /// <summary>
        /// Hit-tests the cursor against the cards and then the buttons of the hovered card. It
        /// picks the smallest refresh that shows the change: the button bar alone when only the
        /// hovered button changed, or Full when the hovered card changed too.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);
            ScheduledTaskListRefreshState refreshState = ScheduledTaskListRefreshState.None;
            int itemIndex;

            PointF mouseLoc = args.Location;
            Rect contentBounds = this.ContentBounds;

            int itemCount;
            if (this.searchResult == null)
                itemCount = this.Tasks.Count;
            else
                itemCount = this.searchResult.Length;
            float pointY = this.ViewportPoint.Y;
            if (contentBounds.Contains(mouseLoc))
            {
                // Converts to a position on the scrolled surface. Example: relativeY = 90 gives
                // row 1, but 90 % 87 = 3 falls within the 9-pixel border above that card, so
                // nothing is hovered. relativeY = 100 hovers card 1.
                float relativeY = args.Y + pointY - contentBounds.Y;
                itemIndex = (int)(relativeY / (ITEM_HEIGHT + BORDER_HEIGHT));
                if (itemIndex >= itemCount)
                    itemIndex = -1;
                else if (relativeY % (ITEM_HEIGHT + BORDER_HEIGHT) <= BORDER_HEIGHT)
                    itemIndex = -1;
            }
            else
                itemIndex = -1;
            int buttonIndex = this.buttonIndex;
            if (itemIndex < 0)
            {
                if (buttonIndex > -1)
                {
                    this.buttonIndex = -1;
                    refreshState = ScheduledTaskListRefreshState.OnlySelectedItemButtonBar;
                }
            }
            else
            {
                // Top of the hovered row on screen, including its border. The button rectangles
                // below add BORDER_HEIGHT to reach the card body.
                float itemY = itemIndex * (ITEM_HEIGHT + BORDER_HEIGHT) + contentBounds.Y - pointY;
                ScheduledTaskEventHandler[] events = this.eventHandlers;
                float itemDown = contentBounds.Right - PADDING_WIDTH;
                bool flag = true;
                int length = events.Length;
                for (int index = 0; index < length; ++index)
                {
                    if (events[index] == null)
                        continue;
                    RectF eventButtonRect;
                    // Slot 0 is the top-right remove icon. Slot n is a 34-pixel button placed 36 *
                    // n pixels left of the right padding, which matches where DrawButtons puts
                    // modify (1) and reload (2).
                    if (index == 0)
                        eventButtonRect = RectF.FromXYWH(
                            itemDown - 24 - 2, itemY + BORDER_HEIGHT + 2, 24, 24);
                    else
                        eventButtonRect = RectF.FromXYWH(
                            itemDown - (36 * index), itemY + ITEM_HEIGHT + BORDER_HEIGHT - 9 - 30, 34, 34);
                    if (eventButtonRect.Contains(mouseLoc))
                    {
                        flag = false;
                        if (buttonIndex == index)
                            break;
                        this.buttonIndex = index;
                        refreshState = ScheduledTaskListRefreshState.OnlySelectedItemButtonBar;
                        break;
                    }
                }
                // The cursor is on a card but on none of its buttons, so a previous button
                // highlight is cleared.
                if (flag && buttonIndex != -1)
                {
                    this.buttonIndex = -1;
                    refreshState = ScheduledTaskListRefreshState.OnlySelectedItemButtonBar;
                }
            }
            // A change of hovered card needs the old card's buttons repainted as well. The partial
            // path only repaints the new card, so a pending partial refresh is promoted to Full.
            if (this.itemIndex != itemIndex)
            {
                this.itemIndex = itemIndex;
                if (refreshState == ScheduledTaskListRefreshState.OnlySelectedItemButtonBar)
                    refreshState = ScheduledTaskListRefreshState.Full;
            }
            this.RefreshState = refreshState;
        }

        /// <summary>
        /// Presses outside the content area, such as on the scroll bar, do not arm a click.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);
            if (this.ContentBounds.Contains(args.Location))
            {
                this.buttonPressed = true;
                if (this.buttonIndex > -1)
                    this.RefreshState = ScheduledTaskListRefreshState.OnlySelectedItemButtonBar;
            }
        }

        /// <summary>
        /// A click fires only when the press began inside the content area. A left release over a
        /// button invokes that button's handler for the hovered task. A right release away from any
        /// button raises RequestTaskContextMenu. The index is checked against the currently
        /// displayed array because the list may have changed since the hover.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);
            if (this.buttonPressed)
            {
                this.buttonPressed = false;
                int buttonIndex = this.buttonIndex;
                if (buttonIndex > -1)
                {
                    this.RefreshState = ScheduledTaskListRefreshState.OnlySelectedItemButtonBar;
                    if (args.Button == MouseButtonFlags.Left)
                    {
                        int itemIndex = this.itemIndex;
                        (ScheduledTask[] taskArray, int itemCount) = this.searchResult == null
                            ? this.Tasks.UnwrapAndCount() : (this.searchResult, this.searchResult.Length);
                        if (itemIndex >= 0 && itemIndex < itemCount)
                        {
                            ScheduledTask task = taskArray[itemIndex];
                            ScheduledTaskEventHandler[] eventHandlers = this.eventHandlers;
                            if (buttonIndex < eventHandlers.Length)
                                eventHandlers[buttonIndex]?.Invoke(this, task);
                        }
                    }
                }
                else if (args.Button == MouseButtonFlags.Right && buttonIndex == -1)
                {
                    int itemIndex = this.itemIndex;
                    (ScheduledTask[] taskArray, int itemCount) = this.searchResult == null
                        ? this.Tasks.UnwrapAndCount() : (this.searchResult, this.searchResult.Length);
                    if (itemIndex >= 0 && itemIndex < itemCount)
                    {
                        ScheduledTask task = taskArray[itemIndex];
                        this.RequestTaskContextMenu?.Invoke(this, task);
                    }
                }
            }
        }

        #endregion

        public delegate void ScheduledTaskEventHandler(ScheduledTaskList sender, ScheduledTask task);

        /// <summary>
        /// Ordered by increasing repaint cost; the RefreshState setter relies on that order.
        /// </summary>
        private enum ScheduledTaskListRefreshState
        {
            None,
            OnlySelectedItemButtonBar,
            Full
        }
        /// <summary>
        /// Every mutating member raises TaskListChanged, which the owning list uses to
        /// re-filter and resize.
        /// </summary>
        public class ScheduledTaskCollection : IList<ScheduledTask>
        {
            /// <summary>
            /// Methods that only read (IndexOf, Contains, Find, CopyTo, enumeration) raise no
            /// event.
            /// </summary>
            private readonly UnwrappableList<ScheduledTask> _list = new UnwrappableList<ScheduledTask>(4);

            public int Count => this._list.Count;
            public bool IsReadOnly => ((IList<ScheduledTask>)this._list).IsReadOnly;

            public event EventHandler TaskListChanged;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ScheduledTask[] Unwrap() => this._list.Unwrap();

            public void Insert(int index, ScheduledTask item)
            {
                this._list.Insert(index, item);
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            public void Add(ScheduledTask item)
            {
                this._list.Add(item);
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// Adds every item first and then raises a single change event, instead of one per
            /// item.
            /// </summary>
            public void AddRange(IList<ScheduledTask> collection)
            {
                int count = collection.Count;
                for (int index = 0; index < count; ++index)
                    this._list.Add(collection[index]);
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// The change event is raised even when the item was not found.
            /// </summary>
            public bool Remove(ScheduledTask item)
            {
                bool result = this._list.Remove(item);
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
                return result;
            }
            public void RemoveAt(int index)
            {
                // Reads the index through the indexer before removing; the value is discarded.
                _ = this[index];
                this._list.RemoveAt(index);
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// When oldTask is not in the list, nothing changes and no event is raised.
            /// </summary>
            public void Replace(ScheduledTask oldTask, ScheduledTask task)
            {
                int index = this._list.IndexOf(oldTask);
                if (index < 0)
                    return;
                this._list[index] = task;
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            public void Replace(int index, ScheduledTask task)
            {
                _ = this._list[index];
                this._list[index] = task;
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }

            public int IndexOf(ScheduledTask item) => this._list.IndexOf(item);
            public void Clear()
            {
                this._list.Clear();
                this.TaskListChanged?.Invoke(this, EventArgs.Empty);
            }
            public bool Contains(ScheduledTask item) => this._list.Contains(item);
            public void CopyTo(ScheduledTask[] array, int arrayIndex) => this._list.CopyTo(array, arrayIndex);
            public IEnumerator<ScheduledTask> GetEnumerator() => this._list.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)this._list).GetEnumerator();

            /// <summary>
            /// Returns the backing array together with the live count. Callers must bound loops by
            /// the count, because the array may hold more slots than items.
            /// </summary>
            public (ScheduledTask[] taskArray, int count) UnwrapAndCount()
            {
                return (this._list.Unwrap(), this._list.Count);
            }

            public ScheduledTask this[int index]
            {
                get => this._list[index];
                set
                {
                    this._list[index] = value;
                    this.TaskListChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            public ScheduledTask Find(Predicate<ScheduledTask> predicate) => this._list.Find(predicate);
        }
    }
}
