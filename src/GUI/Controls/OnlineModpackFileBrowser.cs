/*
 * Shows one modpack's header (icon, name, description) above a scrollable three-column table of
 * its files (name, release date, download count) and a page selector. Setting Modpack or Provider
 * calls LoadPage, which cancels any earlier load, sets loading, and asks the provider for a
 * browsing session on a worker task. That task stores the session, the 1-based page window, the
 * per-item pager widths and the download column width, then sizes the surface and calls Update.
 * RenderContent draws from those fields. OnMouseMove hit-tests rows and pager items into
 * selectedIndex and selectedPageIndex, which OnMouseUp then turns into an ItemClicked event or a
 * new page load. The text formats and size metrics used by all of these come from ApplyThemeCore.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;

using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Servers.Modpacks;

using Direct2DExtensions = ConcreteUI.Graphics.ResourceCloneExtensions;


namespace LorriVo.Windows.GUI.Controls
{
    internal sealed partial class OnlineModpackFileBrowser
    {
        /// <summary>
        /// The order of these names fixes the brush indices used everywhere else: RenderContent and
        /// the GetBack/GetBorder overrides read _brushes by position, so inserting or reordering a
        /// name shifts every brush.
        /// </summary>
        private static readonly string[] _brushNames = new string[] {
            "back", "back.disabled", "border", "fore", "fore.description", "item.back", "item.back.hovered", "item.fore", "item.image.nothing", "navibar.fore", "navibar.fore.hovered", "navibar.fore.selected" };

        /// <summary>
        /// Measured text width of each pager item in display order: the left special items ("&lt;",
        /// "1", "..."), then the page numbers of the window, then the right special items ("...",
        /// last page, "&gt;"). RenderContent and OnMouseMove walk it in that same order.
        /// </summary>
        private int[] pageNumberWidthPerNumber;

        /// <summary>
        /// Lower bound for the download-count column: the width of its header text plus 6, set in
        /// ApplyThemeCore.
        /// </summary>
        private int downloadCountWidthTemplate;

        /// <summary>
        /// Total pager width: the sum of the item widths plus a 6-pixel gap between neighbours. It
        /// is used to right-align the pager when drawing and hit-testing.
        /// </summary>
        private int pageNumberWidth;

        /// <summary>
        /// Width of the rightmost column: the widest download count of the current page plus 10,
        /// but never less than downloadCountWidthTemplate.
        /// </summary>
        private int downloadCountWidth;

        /// <summary>
        /// Height of two description lines. Each table row, header row included, is this plus 2
        /// pixels tall.
        /// </summary>
        private int itemDescriptionHeight;

        /// <summary>
        /// True from the start of LoadPage until its worker task finishes. While it is set, the
        /// table and pager are replaced by the loading text and mouse input is ignored.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Belongs to the most recent load. Each new load cancels and replaces it, so a superseded
        /// request stops waiting for the provider.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        private readonly D2D1Brush[] _brushes;
        private DWriteTextFormat _modpackTitleFormat;
        private DWriteTextFormat _modpackDescriptionFormat;
        private DWriteTextFormat _modpackFileListFormat;
        private DWriteTextFormat _pageNumberFormat;
        private DWriteTextFormat _pageNumberFormatBold;
        private DWriteTextLayout _fileNameHeaderLayout;
        private DWriteTextLayout _releaseDateHeaderLayout;
        private DWriteTextLayout _downloadCountHeaderLayout;
        private DWriteTextLayout _questionMarkLayout;
        private DWriteTextLayout _loadingStringLayout;

        private Cursor _cursor;

        /// <summary>
        /// The wrapper shown in the header. DisposeCore disposes it.
        /// </summary>
        private OnlineModpackBrowser.ProvidedModpackInfoWrapper _modpackInfo;
        /// <summary>
        /// Header height: title plus description plus 12 padding, at least 60 so the 48-pixel icon
        /// fits with margins.
        /// </summary>
        private int itemHeight;
        private int itemTitleHeight;
        private int pageNumberHeight;
        private int releaseDateWidth;

        /// <summary>
        /// Index of the hovered file in session.Files, counted without the header row, or -1 when
        /// no file is hovered.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Hovered pager target: a 1-based page number, or a code: -2 previous, -3 next, -4 first,
        /// -5 last, -1 nothing clickable (an ellipsis, the current page, or no hover).
        /// </summary>
        private int selectedPageIndex = -1;

        /// <summary>
        /// Inclusive 1-based page numbers of the numbered window, normally at most 5 pages around
        /// the current page.
        /// </summary>
        private int currentMinPageIndex;
        private int currentMaxPageIndex;

        /// <summary>
        /// Latest session returned by the provider. It is null after a timeout or failed request,
        /// which then renders as an empty table.
        /// </summary>
        private IModpackProviderBrowsingFilesSession session;
        private IModpackProvider provider;

        /// <summary>
        /// Set only by a press inside the content, so OnMouseUp reacts only to clicks that also
        /// started here.
        /// </summary>
        private bool isPressed;

        /// <summary>
        /// Raised on left-button release over a file row, with the provider and the file info of
        /// that row.
        /// </summary>
        public event ModpackEventHandler ItemClicked;

        /// <summary>
        /// A null modpack leaves the current state untouched. Otherwise the first page of the
        /// modpack's versions is requested from the provider passed in by LoadPage.
        /// </summary>
        private void UpdateModpackFilesInformation(OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackInfo)
        {
            if (modpackInfo == null)
                return;
            LoadPage((provider) => provider.GetModpackVersionsAsync(modpackInfo.Data));
        }

        /// <summary>
        /// Starts an asynchronous page load. sessionFunc receives the current provider field and
        /// returns the session task to wait for.
        /// </summary>
        private void LoadPage(Func<IModpackProvider, Task<IModpackProviderBrowsingFilesSession>> sessionFunc)
        {
            // The earlier load is cancelled before its source is replaced. A worker still waiting
            // on the old token then throws out of Wait and never writes the shared fields.
            CancellationTokenSource cts = cancellationTokenSource;
            if (cts != null)
            {
                cts.Cancel(true);
                cts.Dispose();
            }
            cancellationTokenSource = cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            // The row indices of the old page no longer apply, so the file hover is cleared and
            // the loading text is drawn at once.
            selectedIndex = -1;
            loading = true;
            Update();
            // The provider field is passed as task state. When it is null, the type test below
            // fails, nothing is loaded and loading stays true.
            Task.Factory.StartNew((obj) =>
            {
                if (obj is IModpackProvider provider)
                {
                    // This blocks the worker thread for up to 15 seconds. The task is created
                    // LongRunning for that reason.
                    IModpackProviderBrowsingFilesSession session = LoadPage(provider, sessionFunc, token);
                    this.session = session;
                    int itemCount;
                    if (session != null)
                    {
                        // The session's PageIndex is 0-based. The pager works with 1-based page
                        // numbers.
                        int pageIndex = session.PageIndex + 1;
                        int pageCount = session.PageCount;
                        // Take up to 4 pages on each side of the current page, clamped to
                        // 1..pageCount. If that spans more than 5 pages, trim it back to 5, taking
                        // pages from the side that has more of them.
                        int minStartIndex = pageIndex - 4;
                        int startIndex = Math.Max(minStartIndex, 1);
                        int minEndIndex = pageIndex + 4;
                        int endIndex = Math.Min(minEndIndex, pageCount);
                        int diff = endIndex - startIndex;
                        if (diff > 4)
                        {
                            int ceDiff = pageIndex - startIndex;
                            int uDiff = endIndex - pageIndex;
                            // Example with 20 pages, current page 2: start 1, end 6, diff 5.
                            // ceDiff 1 is less than uDiff 4, so end drops by 1 and the window is
                            // 1..5. For current page 19 the start moves up instead, giving 16..20.
                            if (ceDiff > uDiff)
                            {
                                startIndex += diff - 4;
                            }
                            else if (ceDiff < uDiff)
                            {
                                endIndex -= diff - 4;
                            }
                            else
                            {
                                // Both sides are equal, so trim evenly. Example with 20 pages,
                                // current page 10: start 6, end 14, diff 8, centerModify 2, window
                                // 8..12. The diff % 2 term takes the odd leftover from the end.
                                int centerModify = (diff - 4) / 2;
                                startIndex += centerModify;
                                endIndex -= centerModify + (diff % 2);
                            }
                        }
                        currentMinPageIndex = startIndex;
                        currentMaxPageIndex = endIndex;
                        int pageNumberWidth = 0;
                        // With startIndex 1 only "<" is shown. With 2 the items are "<" and "1".
                        // With 3 or more they are "<", "1" and "..." before the window.
                        int leftSpecialItemCount = Math.Min(startIndex, 3);
                        // Mirrors the left side: when the window ends at pageCount only ">" is
                        // shown; one page short adds the last page number; further away also adds
                        // "...". Example: window 8..12 of 20 gives 3 + 5 + 3 = 11 items.
                        int rightSpecialItemCount = Math.Min(pageCount - endIndex + 1, 3);
                        itemCount = endIndex - startIndex + 1 + leftSpecialItemCount + rightSpecialItemCount;
                        int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                        // The width array is reused when the item count is unchanged and
                        // reallocated otherwise. Every slot is rewritten below.
                        if (pageNumberWidthPerNumber == null || pageNumberWidthPerNumber.Length != itemCount)
                        {
                            pageNumberWidthPerNumber = this.pageNumberWidthPerNumber = new int[itemCount];
                        }
                        int index = 0;
                        // The switch uses the same positions as RenderContent and OnMouseMove:
                        // index 0 is "<", 1 is the first page, 2 is the ellipsis.
                        for (; index < leftSpecialItemCount; index++)
                        {
                            string str;
                            switch (index)
                            {
                                case 0:
                                    str = "<";
                                    break;
                                case 1:
                                    str = "1";
                                    break;
                                case 2:
                                    str = "...";
                                    break;
                                default:
                                    str = string.Empty;
                                    break;
                            }
                            pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(str, _pageNumberFormat);
                            pageNumberWidth += pageNumberWidthPerNumber[index] + 6;
                        }
                        // The current page is measured in the bold format because RenderContent
                        // draws it bold. Measuring it plain would misalign the items that follow.
                        for (int i = startIndex; i <= endIndex; i++)
                        {
                            pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(i.ToString(), i == pageIndex ? _pageNumberFormatBold : _pageNumberFormat);
                            pageNumberWidth += pageNumberWidthPerNumber[index] + 6;
                            index++;
                        }
                        // Right-side items are chosen by their distance from the end: the last
                        // slot is ">", the one before is the page count, the one before that is
                        // "...".
                        for (; index < itemCount; index++)
                        {
                            string str;
                            switch (itemCount - index - 1)
                            {
                                case 0:
                                    str = ">";
                                    break;
                                case 1:
                                    str = pageCount.ToString();
                                    break;
                                case 2:
                                    str = "...";
                                    break;
                                default:
                                    str = string.Empty;
                                    break;
                            }
                            pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(str, _pageNumberFormat);
                            pageNumberWidth += pageNumberWidthPerNumber[index] + 6;
                        }
                        // Only gaps between items count, so the trailing 6 added by the last item
                        // is removed.
                        pageNumberWidth -= 6;
                        this.pageNumberWidth = pageNumberWidth;
                        var files = session.Files;
                        // Largest download count on this page. Its digit width sets the right
                        // column. With no files it stays 0 and the header template width wins.
                        int maxDownloadCount = 0;
                        int fileCount = files.Length;
                        for (int i = 0; i < fileCount; i++)
                        {
                            int downloadCount = files[i].DownloadCount;
                            if (downloadCount > maxDownloadCount)
                                maxDownloadCount = downloadCount;
                        }
                        // Uses the description format, while RenderContent draws the numbers with
                        // the file list format. Both are created at size 14 with the same font.
                        downloadCountWidth = Math.Max(GraphicsUtils.MeasureTextWidthAsInt(maxDownloadCount.ToString(), _modpackDescriptionFormat) + 10, downloadCountWidthTemplate);
                    }
                    // Surface height: header plus 9 spacing, one row per file plus the column
                    // header row, then the pager and 18 spacing. With no session this is the
                    // header, one row and the pager.
                    SurfaceSize = new Size(0, itemHeight + 9 + (((session?.Files?.Length ?? 0) + 1) * (itemDescriptionHeight + 2)) + pageNumberHeight + 18);
                    // A new page always starts scrolled to the top, because the old offset may lie
                    // past the new, shorter list.
                    ScrollToStart();
                    loading = false;
                    Update();
                }
            }, provider, cts.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits at most 15 seconds for the provider. A timeout or a failed request returns null,
        /// which the caller shows as an empty list; a cancelled token makes Wait throw instead of
        /// returning.
        /// </summary>
        private IModpackProviderBrowsingFilesSession LoadPage(IModpackProvider provider, Func<IModpackProvider, Task<IModpackProviderBrowsingFilesSession>> sessionFunc, CancellationToken cancellationToken)
        {
            // The request is started here on the worker thread. Its own faults surface only when
            // it is waited on.
            Task<IModpackProviderBrowsingFilesSession> task = sessionFunc.Invoke(provider);
            try
            {
                // A result that is null or not a session falls through to the null return, just
                // like a timeout.
                if (task.Wait(15000, cancellationToken))
                    if (task.Result is IModpackProviderBrowsingFilesSession files)
                        return files;
            }
            catch (AggregateException)
            {
            }
            return null;
        }

        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            // An empty collector appears to mean a full redraw: only then is the header drawn, and
            // only then is the whole content marked dirty instead of just the lower area.
            bool collectorIsEmptyInstance = collector.IsEmptyInstance;
            D2D1DeviceContext deviceContext = Renderer.GetDeviceContext();
            D2D1Brush[] brushesRef = _brushes;
            D2D1Brush backBrush = brushesRef[0];
            // If the theme has no border brush, item.fore is used for lines instead.
            D2D1Brush borderBrush = brushesRef[2] ?? brushesRef[7];
            D2D1Brush textBrush = brushesRef[3];
            D2D1Brush textSubBrush = brushesRef[4];
            D2D1Brush textSelectedBrush = brushesRef[7];
            D2D1Brush itemBackBrush = brushesRef[5];
            D2D1Brush itemBackSelectedBrush = brushesRef[6];
            D2D1Brush itemNoImageBackBrush = brushesRef[8];
            D2D1Brush pageNumberForeBrush = brushesRef[9];
            D2D1Brush pageNumberHoveredForeBrush = brushesRef[10];
            D2D1Brush pageNumberSelectedForeBrush = brushesRef[11];
            DWriteTextFormat modpackTitleFormat = _modpackTitleFormat;
            DWriteTextFormat modpackDescriptionFormat = _modpackDescriptionFormat;
            DWriteTextFormat modpackFileListFormat = _modpackFileListFormat;
            DWriteTextFormat pageNumberFormat = _pageNumberFormat;
            DWriteTextFormat pageNumberFormatBold = _pageNumberFormatBold;
            DWriteTextLayout questionMarkLayout = _questionMarkLayout;
            Rect rect = ContentBounds, backgroundBounds = rect;
            OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackInfo = _modpackInfo;
            // No modpack means nothing is drawn. The whole area is still marked dirty so the base
            // background clears it.
            if (modpackInfo == null)
            {
                collector.MarkAsDirty(rect);
                return true;
            }
            int left = rect.X + 6;
            int top = rect.Y + 3;
            int right = rect.Right - 6;
            int itemHeight = this.itemHeight;
            int itemTitleHeight = this.itemTitleHeight;
            int itemDescriptionHeight = this.itemDescriptionHeight;
            int pageNumberHeight = this.pageNumberHeight;
            float baseLineWidth = Renderer.GetBaseLineWidth();
            if (collectorIsEmptyInstance)
            {
                Rect itemRectangle = new Rect(left, top, right, top + itemHeight);
                deviceContext.PushAxisAlignedClip(itemRectangle, D2D1AntialiasMode.Aliased);
                D2D1Bitmap icon = modpackInfo.Icon;
                // The icon is a fixed 48x48 square, 6 pixels below the top. itemHeight's minimum
                // of 60 is what leaves room for it.
                RectF iconBounds = RectF.FromXYWH(left, top + 6, 48, 48);
                if (icon != null)
                {
                    deviceContext.DrawBitmap(icon, iconBounds, 1);
                }
                else
                {
                    deviceContext.FillRectangle(iconBounds, itemNoImageBackBrush);
                    // A missing icon shows as a filled square with a "?" layout that
                    // ApplyThemeCore built 48x48 and centered.
                    deviceContext.DrawTextLayout(iconBounds.Location, questionMarkLayout, backBrush, D2D1DrawTextOptions.None);
                }
                float textX = iconBounds.Right + 6, textY = iconBounds.Top;
                RectF titleBounds = new RectF(textX, textY, right, textY + itemTitleHeight);
                deviceContext.DrawText(modpackInfo.Name, modpackTitleFormat, titleBounds, textBrush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                // The same rectangle is moved down under the title for the description. The Clip
                // option keeps long descriptions inside it.
                titleBounds.Y = titleBounds.Bottom + 3;
                titleBounds.Bottom += itemDescriptionHeight + 3;
                deviceContext.DrawText(modpackInfo.Description, modpackDescriptionFormat, titleBounds, textSubBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                deviceContext.PopAxisAlignedClip();
                // Rounding up and adding 0.5 puts the separator on a pixel center, so a one-pixel
                // line is not smeared over two pixel rows.
                float lineheight = (float)Math.Ceiling(itemRectangle.Bottom + 3.0F) + 0.5F;
                deviceContext.DrawLine(new PointF(left, lineheight), new PointF(right, lineheight), borderBrush, baseLineWidth);
            }
            // Everything below here is the table and pager area. Its position does not depend on
            // the scroll offset.
            top += itemHeight + 6;
            Rect searchBounds = new Rect(left, top, right, rect.Bottom);
            top = searchBounds.Top;
            if (loading)
            {
                DWriteTextLayout loadingStringLayout = _loadingStringLayout;
                loadingStringLayout.MaxWidth = searchBounds.Width;
                loadingStringLayout.MaxHeight = searchBounds.Height;
                deviceContext.PushAxisAlignedClip(searchBounds, D2D1AntialiasMode.Aliased);
                deviceContext.DrawTextLayout(searchBounds.Location, loadingStringLayout, textSelectedBrush, D2D1DrawTextOptions.Clip);
                deviceContext.PopAxisAlignedClip();
                // A partial redraw only touches the lower area, so only that area is handed back
                // as dirty.
                if (!collectorIsEmptyInstance)
                {
                    backgroundBounds = searchBounds;
                }
            }
            else
            {
                IProvidedModpackFileInfo[] files = session?.Files;
                int fileCount = files == null ? 0 : files.Length;
                if (fileCount > 0)
                {
                    // The table starts 6 pixels below the header separator.
                    searchBounds.Y = top += 6;
                    deviceContext.PushAxisAlignedClip(searchBounds, D2D1AntialiasMode.Aliased);
                    if (!collectorIsEmptyInstance)
                    {
                        backgroundBounds = searchBounds;
                    }
                    Point viewportPoint = ViewportPoint;
                    // Row 0 is the column header and row k is file k-1. Each row is
                    // itemDescriptionHeight + 2 tall, matching the SurfaceSize calculation in
                    // LoadPage.
                    int and = itemDescriptionHeight + 2, viewportY = viewportPoint.Y;
                    // First visible row and its top offset, which is zero or negative. Example:
                    // row height 40, scroll 100 gives startIndex 2 and startRem -20, so row 2
                    // starts 20 pixels above the table top and is clipped.
                    int startIndex = viewportY / and, startRem = startIndex * and - viewportY;
                    // Last row to draw is the ceiling of the visible bottom divided by the row
                    // height, capped at fileCount, which is the last file row.
                    double shouldEnd = (viewportY + searchBounds.Height - 6) * 1.0 / and;
                    int shouldEndInt = (int)shouldEnd + ((shouldEnd > (int)shouldEnd) ? 1 : 0);
                    int endIndex = Math.Min(fileCount, shouldEndInt);
                    int selectedIndex = this.selectedIndex;
                    int innerLeft = left + 1, innerRight = right - 1;
                    // Bottom of the drawn rows. It also ends the row background and the column
                    // divider lines, so they stop at the last drawn row.
                    int innerTop = top + startRem, innerBottom = innerTop + (endIndex - startIndex + 1) * and;
                    RectF backgroundItemSearchBounds = new RectF(innerLeft, top, innerRight, innerBottom);
                    RectF backgroundItemSearchBorderBounds = GraphicsUtils.AdjustRectangleFAsBorderBounds(backgroundItemSearchBounds, baseLineWidth);
                    deviceContext.PushAxisAlignedClip(backgroundItemSearchBorderBounds, D2D1AntialiasMode.Aliased);
                    deviceContext.FillRectangle(backgroundItemSearchBorderBounds, itemBackBrush);
                    deviceContext.PopAxisAlignedClip();
                    // Columns are laid out from the right: the download column takes
                    // downloadCountWidth, the release date column sits left of it, and the file
                    // name takes the rest.
                    int top2 = top, bottom = innerBottom, lineRight = innerRight - downloadCountWidth, lineLeft = lineRight - releaseDateWidth;
                    deviceContext.DrawLine(new PointF(lineLeft, top2), new PointF(lineLeft, bottom), borderBrush, baseLineWidth);
                    deviceContext.DrawLine(new PointF(lineRight, top2), new PointF(lineRight, bottom), borderBrush, baseLineWidth);
                    // Each row gets its own clip so text cannot overflow into the next row, and a
                    // top border is drawn after the clip is released.
                    for (int i = startIndex; i <= endIndex; i++)
                    {
                        float currentTop = innerTop, currentBottom = innerTop + and;
                        RectF currentBounds = new RectF(innerLeft, currentTop, innerRight, currentBottom);
                        deviceContext.PushAxisAlignedClip(currentBounds, D2D1AntialiasMode.Aliased);
                        // The header layouts are resized to their column widths on every draw,
                        // minus 6 for padding, so they follow changes in column width.
                        if (i == 0)
                        {
                            DWriteTextLayout fileNameHeaderLayout = _fileNameHeaderLayout;
                            DWriteTextLayout releaseDateHeaderLayout = _releaseDateHeaderLayout;
                            DWriteTextLayout downloadCountHeaderLayout = _downloadCountHeaderLayout;
                            fileNameHeaderLayout.MaxWidth = lineLeft - innerLeft - 6;
                            fileNameHeaderLayout.MaxHeight = and;
                            releaseDateHeaderLayout.MaxWidth = lineRight - lineLeft - 6;
                            releaseDateHeaderLayout.MaxHeight = and;
                            downloadCountHeaderLayout.MaxWidth = innerRight - lineRight - 6;
                            downloadCountHeaderLayout.MaxHeight = and;
                            deviceContext.DrawTextLayout(new PointF(innerLeft + 3, currentTop), fileNameHeaderLayout, textSelectedBrush, D2D1DrawTextOptions.Clip);
                            deviceContext.DrawTextLayout(new PointF(lineLeft + 3, currentTop), releaseDateHeaderLayout, textSelectedBrush, D2D1DrawTextOptions.Clip);
                            deviceContext.DrawTextLayout(new PointF(lineRight + 3, currentTop), downloadCountHeaderLayout, textSelectedBrush, D2D1DrawTextOptions.Clip);
                        }
                        else if (i > 0)
                        {
                            // The row index is shifted by one to skip the header row.
                            int fileIndex = i - 1;
                            if (selectedIndex == fileIndex)
                            {
                                deviceContext.FillRectangle(currentBounds, itemBackSelectedBrush);
                                deviceContext.DrawLine(new PointF(innerLeft, currentTop), new PointF(innerLeft, currentBottom), borderBrush, baseLineWidth);
                                deviceContext.DrawLine(new PointF(lineLeft, currentTop), new PointF(lineLeft, currentBottom), borderBrush, baseLineWidth);
                                deviceContext.DrawLine(new PointF(lineRight, currentTop), new PointF(lineRight, currentBottom), borderBrush, baseLineWidth);
                            }
                            IProvidedModpackFileInfo file = files[fileIndex];
                            deviceContext.DrawText(file.Name, modpackFileListFormat, new RectF(innerLeft + 3, currentTop, lineLeft - 3, currentBottom), textSelectedBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                            // Dates are formatted with a fixed year/month/day pattern.
                            // releaseDateWidth is measured from a text of that length.
                            deviceContext.DrawText(file.ReleaseDate.ToString("yyyy/MM/dd"), modpackFileListFormat, new RectF(lineLeft + 3, currentTop, lineRight - 3, currentBottom), textSelectedBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                            deviceContext.DrawText(file.DownloadCount.ToString(), modpackFileListFormat, new RectF(lineRight + 3, currentTop, innerRight - 3, currentBottom), textSelectedBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                        }
                        deviceContext.PopAxisAlignedClip();
                        deviceContext.DrawLine(currentBounds.TopLeft, currentBounds.TopRight, borderBrush, baseLineWidth);
                        innerTop += and;
                    }
                    // The outer border is drawn last so the row fills do not cover it.
                    deviceContext.DrawRectangle(backgroundItemSearchBorderBounds, borderBrush, baseLineWidth);
                    top = innerBottom + 6;
                    deviceContext.PopAxisAlignedClip();
                    // The pager is drawn only if there is vertical room left below the table.
                    if (rect.Bottom > top)
                    {
                        IModpackProviderBrowsingFilesSession session = this.session;
                        if (session != null)
                        {
                            int pageIndex = session.PageIndex + 1, selectedPageIndex = this.selectedPageIndex, firstPageIndex = this.currentMinPageIndex, lastPageIndex = this.currentMaxPageIndex, maxPageIndex = session.PageCount;
                            int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                            // The pager is right-aligned with a 3-pixel inset. LoadPage built
                            // pageNumberWidth from the same item widths and gaps.
                            int currentX = right - pageNumberWidth - 3;
                            // Recomputes the left special item count exactly as LoadPage did, so
                            // the loops below line up with pageNumberWidthPerNumber.
                            int leftSpecialItemCount = firstPageIndex.Min(3);
                            int length = pageNumberWidthPerNumber.Length, index = 0;
                            for (; index < leftSpecialItemCount; index++)
                            {
                                int currentEndX, displayIndex;
                                string str;
                                switch (index)
                                {
                                    case 0:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -2;
                                        str = "<";
                                        break;
                                    case 1:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -4;
                                        str = "1";
                                        break;
                                    case 2:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -1;
                                        str = "...";
                                        break;
                                    default:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -1;
                                        str = string.Empty;
                                        break;
                                }
                                DWriteTextFormat currentFormat = pageNumberFormat;
                                // Only the navigation codes (below -1) can show the hover brush.
                                // Ellipses carry -1 and never highlight.
                                D2D1Brush currentBrush = displayIndex < -1 && displayIndex == selectedPageIndex ? pageNumberHoveredForeBrush : pageNumberForeBrush;
                                deviceContext.DrawText(str, currentFormat, new RectF(currentX, top, currentEndX, top + pageNumberHeight + 1), currentBrush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                                currentX = currentEndX;
                            }
                            for (int i = firstPageIndex; i <= lastPageIndex; i++)
                            {
                                int currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                DWriteTextFormat currentFormat;
                                D2D1Brush currentBrush;
                                // The current page is drawn bold in the selected brush.
                                // OnMouseMove never gives it a hover code, so it does not
                                // highlight.
                                if (i == pageIndex)
                                {
                                    currentFormat = pageNumberFormatBold;
                                    currentBrush = pageNumberSelectedForeBrush;
                                }
                                else
                                {
                                    currentFormat = pageNumberFormat;
                                    currentBrush = i == selectedPageIndex ? pageNumberHoveredForeBrush : pageNumberForeBrush;
                                }
                                deviceContext.DrawText(i.ToString(), currentFormat, new RectF(currentX, top, currentEndX, top + pageNumberHeight + 1), currentBrush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                                currentX = currentEndX;
                                index++;
                            }
                            for (; index < length; index++)
                            {
                                int currentEndX, displayIndex;
                                string str;
                                // Position counted from the end, matching the layout in LoadPage:
                                // 0 is ">" (next), 1 is the last page number, 2 is the ellipsis.
                                switch (length - index - 1)
                                {
                                    case 0:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -3;
                                        str = ">";
                                        break;
                                    case 1:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -5;
                                        str = maxPageIndex.ToString();
                                        break;
                                    case 2:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -1;
                                        str = "...";
                                        break;
                                    default:
                                        currentEndX = currentX + pageNumberWidthPerNumber[index] + 6;
                                        displayIndex = -1;
                                        str = string.Empty;
                                        break;
                                }
                                DWriteTextFormat currentFormat = pageNumberFormat;
                                D2D1Brush currentBrush = displayIndex < -1 && displayIndex == selectedPageIndex ? pageNumberHoveredForeBrush : pageNumberForeBrush;
                                deviceContext.DrawText(str, currentFormat, new RectF(currentX, top, currentEndX, top + pageNumberHeight + 1), currentBrush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                                currentX = currentEndX;
                            }
                        }
                    }
                }
            }
            // The full content rectangle on a full redraw, otherwise only the table area, so the
            // header is left as already drawn.
            collector.MarkAsDirty(backgroundBounds);
            return true;
        }

        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(args);
            int selectedIndex;
            int selectedPageIndex = -1;
            // While loading, all hover state is cleared and no hit-testing is done.
            if (!loading)
            {
                int itemDescriptionHeight = this.itemDescriptionHeight;
                Rect backgroundItemSearchBorderBounds;
                PointF location = args.Location;
                {
                    Rect rect = ContentBounds;
                    // The hit area begins below the header and below the column header row, so row
                    // index 0 of this area maps to file 0.
                    backgroundItemSearchBorderBounds = new Rect(rect.Left + 6, rect.Top + itemHeight + 6 + 6 + itemDescriptionHeight, rect.Right - 6, rect.Bottom);
                }
                if (backgroundItemSearchBorderBounds.Contains(location))
                {
                    int fileCount = session?.Files?.Length ?? 0;
                    Rect bounds = ContentBounds;
                    PointF viewportPoint = ViewportPoint;
                    // The first value is the pointer's y within the scrolled surface. The second
                    // is its offset from the first file row, used to pick the row.
                    float lastRelativeY = args.Y + viewportPoint.Y - bounds.Y, lastRelativeY2 = args.Y + viewportPoint.Y - backgroundItemSearchBorderBounds.Y;
                    PointF newRelativePoint = new PointF(location.X - bounds.X, lastRelativeY);
                    // Example: row height 40 and offset 95 gives file index 2. Any index past the
                    // last file falls through to the pager test.
                    selectedIndex = (int)(lastRelativeY2 / (itemDescriptionHeight + 2));
                    if (selectedIndex >= fileCount)
                    {
                        selectedIndex = -1;
                        // The pager rectangle is rebuilt in surface coordinates: right-aligned
                        // like RenderContent and placed 6 pixels above the surface bottom, which
                        // LoadPage set through SurfaceSize.
                        int currentWidth = pageNumberWidth, currentX = bounds.Width - currentWidth - 6 - 3, currentHeight = pageNumberHeight;
                        // This assumes the pager sits at the end of the surface, the place
                        // LoadPage reserved for it.
                        int currentY = SurfaceSize.Height - 6 - currentHeight;
                        RectF pageNumberBound = RectF.FromXYWH(currentX, currentY, currentWidth, currentHeight);
                        IModpackProviderBrowsingFilesSession session = this.session;
                        if (pageNumberBound.Contains(newRelativePoint) && session != null)
                        {
                            int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                            int startIndex = currentMinPageIndex, endIndex = currentMaxPageIndex;
                            int pageCount = session.PageCount;
                            int leftSpecialItemCount = startIndex.Min(3);
                            int rightSpecialItemCount = (pageCount - endIndex + 1).Min(3);
                            float currentX2 = pageNumberBound.X;
                            int length = pageNumberWidthPerNumber.Length;
                            // pageNumber runs in step with index, starting from startIndex minus
                            // the left special count, so it equals a real page number once past
                            // the left specials.
                            int index = 0, pageNumber = startIndex - leftSpecialItemCount, lastPageNumber = endIndex + rightSpecialItemCount, currentIndex = session.PageIndex + 1;
                            for (; index < length && pageNumber <= lastPageNumber; index++, pageNumber++)
                            {
                                RectF currentBounds = RectF.FromXYWH(currentX2, currentY, pageNumberWidthPerNumber[index], currentHeight);
                                if (currentBounds.Contains(newRelativePoint))
                                {
                                    // Left slots map to the same codes RenderContent uses: 0
                                    // previous (-2), 1 first (-4), 2 ellipsis (-1).
                                    if (index < leftSpecialItemCount)
                                    {
                                        selectedPageIndex = index switch
                                        {
                                            0 => -2,
                                            1 => -4,
                                            2 => -1,
                                            _ => -1,
                                        };
                                    }
                                    else if (index >= length - rightSpecialItemCount)
                                    {
                                        // Right slots are matched by distance from the end: last
                                        // is next (-3), one before is last page (-5), then the
                                        // ellipsis (-1).
                                        selectedPageIndex = (length - index) switch
                                        {
                                            1 => -3,
                                            2 => -5,
                                            3 => -1,
                                            _ => -1,
                                        };
                                    }
                                    else if (pageNumber == currentIndex)
                                    {
                                        // The current page is not a target, so hovering it gives
                                        // no hand cursor and a click does nothing.
                                        selectedPageIndex = -1;
                                    }
                                    else
                                    {
                                        selectedPageIndex = pageNumber;
                                    }
                                    break;
                                }
                                // The next item starts after the 6-pixel gap that LoadPage added
                                // between items.
                                currentX2 = currentBounds.Right + 6;
                            }
                        }
                    }
                }
                else
                {
                    selectedIndex = -1;
                    selectedPageIndex = -1;
                }
                // The cursor is changed and a redraw requested only when a hover value changes, so
                // plain moves cause no repaint.
                if (this.selectedPageIndex != selectedPageIndex || this.selectedIndex != selectedIndex)
                {
                    // A hand cursor is shown only over pager targets. File rows keep the default
                    // cursor.
                    if (selectedPageIndex != -1)
                    {
                        _cursor = Cursors.Hand;
                    }
                    else
                    {
                        _cursor = null;
                    }
                    this.selectedPageIndex = selectedPageIndex;
                    this.selectedIndex = selectedIndex;
                    Update();
                }
            }
            else
            {
                // selectedPageIndex is already -1 here, from its initializer above.
                selectedIndex = -1;
                if (this.selectedPageIndex != selectedPageIndex || this.selectedIndex != selectedIndex)
                {
                    _cursor = null;
                    this.selectedPageIndex = selectedPageIndex;
                    this.selectedIndex = selectedIndex;
                    Update();
                }
            }
        }

        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(args);
            if (!Enabled)
                return;
            // A press counts only if it starts inside the content. A release then acts on the
            // hover state from the last mouse move rather than testing the position again.
            if (ContentBounds.Contains(args.Location))
            {
                isPressed = true;
            }
        }

        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            // isPressed is cleared before the button and loading checks, so a rejected release
            // still ends the press.
            if (!Enabled || !isPressed)
                return;
            isPressed = false;
            // Only the left button clicks, and nothing acts while a page is loading.
            if (args.Button != MouseButtons.Left || loading)
            {
                return;
            }
            int selectedPageIndex = this.selectedPageIndex;
            var session = this.session;
            // No pager target is hovered, so the click goes to the hovered file row, if any, and
            // only when someone listens and a session exists.
            if (selectedPageIndex == -1)
            {
                ModpackEventHandler itemClicked = ItemClicked;
                if (itemClicked != null)
                    if (session != null)
                    {
                        // selectedIndex was computed from this session's file count, so it is in
                        // range unless a newer load replaced the session since the last mouse
                        // move.
                        int idx = selectedIndex;
                        if (idx != -1)
                        {
                            IProvidedModpackFileInfo fileInfo = session.Files[idx];
                            itemClicked.Invoke(this, new ModpackFileEventArgs(provider, fileInfo));
                        }
                    }
            }
            else
            {
                // The session is re-read so the lambdas below capture it. They ignore the provider
                // argument and page through the session itself.
                if ((session = this.session) != null)
                {
                    // Bounds are 0-based here. Each navigation code is ignored at the edge it
                    // would pass, such as previous or first on page 0.
                    int currentIndex = session.PageIndex, maxIndex = session.PageCount - 1;
                    switch (selectedPageIndex)
                    {
                        case -2:
                            if (currentIndex > 0)
                            {
                                LoadPage((provider) => session.PreviousPageAsync());
                            }
                            return;
                        case -3:
                            if (currentIndex < maxIndex)
                            {
                                LoadPage((provider) => session.NextPageAsync());
                            }
                            return;
                        case -4:
                            if (currentIndex > 0)
                            {
                                LoadPage((provider) => session.FirstPageAsync());
                            }
                            return;
                        case -5:
                            if (currentIndex < maxIndex)
                            {
                                LoadPage((provider) => session.LastPageAsync());
                            }
                            return;
                    }
                    // Positive codes are 1-based page numbers, so the current page is skipped and
                    // GoToPageAsync gets the 0-based index.
                    if (selectedPageIndex > -1 && selectedPageIndex != currentIndex + 1)
                    {
                        LoadPage((provider) => session.GoToPageAsync(selectedPageIndex - 1));
                    }
                }
            }
        }

        protected override void OnScrollBarUpButtonClicked()
        {
            // Scrolls two-thirds of a row. Example: row height 42 gives 42 / 3 * 2 = 28 pixels.
            // The minus sign is applied before the integer division.
            Scrolling(-(itemDescriptionHeight + 2) / 3 * 2);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling((itemDescriptionHeight + 2) / 3 * 2);
        }

        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            // The source is taken out atomically, so a pending load is cancelled once and no later
            // code finds a disposed source.
            CancellationTokenSource cts = Interlocked.Exchange(ref cancellationTokenSource, null);
            if (cts != null)
            {
                cts.Cancel(true);
                cts.Dispose();
            }
            // The control disposes the wrapper assigned to Modpack at this moment, after unhooking
            // its icon handler.
            var modpackInfo = _modpackInfo;
            if (modpackInfo != null)
            {
                modpackInfo.IconLoaded -= ModpackWrapper_IconLoaded;
                modpackInfo.Dispose();
            }
            // Text formats, layouts and brushes are released only on explicit disposal. The brush
            // array is cleared in both cases.
            if (disposing)
            {
                DisposeHelper.SwapDisposeInterlocked(ref _modpackTitleFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _modpackDescriptionFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _modpackFileListFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormatBold, null);
                DisposeHelper.SwapDisposeInterlocked(ref _loadingStringLayout, null);
                DisposeHelper.SwapDisposeInterlocked(ref _fileNameHeaderLayout, null);
                DisposeHelper.SwapDisposeInterlocked(ref _releaseDateHeaderLayout, null);
                DisposeHelper.SwapDisposeInterlocked(ref _downloadCountHeaderLayout, null);
                DisposeHelper.SwapDisposeInterlocked(ref _questionMarkLayout, null);
                DisposeHelper.DisposeAll(_brushes);
            }
            SequenceHelper.Clear(_brushes);
        }

        internal partial class ModpackFileEventArgs : EventArgs
        {
            /// <summary>
            /// The provider that was current when the click was handled, so a handler can act on
            /// the file with the same source.
            /// </summary>
            public IModpackProvider Provider { get; }
            public IProvidedModpackFileInfo ModpackFile { get; }

            public ModpackFileEventArgs(IModpackProvider provider, IProvidedModpackFileInfo modpackFileInfo) : base()
            {
                Provider = provider;
                ModpackFile = modpackFileInfo;
            }
        }

        /// <summary>
        /// Signature of ItemClicked. The sender is the browser control.
        /// </summary>
        public delegate void ModpackEventHandler(object sender, ModpackFileEventArgs e);
    }

    partial class OnlineModpackFileBrowser : ScrollableElementBase, IMouseEvents, ICursorPredicator
    {
        /// <summary>
        /// The string passed to the base constructor is used as the theme key prefix for the brush
        /// names.
        /// </summary>
        public OnlineModpackFileBrowser(IRenderer renderer) : base(renderer, "app.modpackFileBrowser")
        {
            // One slot per name in _brushNames. ApplyThemeCore fills the slots, and missing theme
            // entries stay null.
            _brushes = new D2D1Brush[_brushNames.Length];
            ScrollBarType = ScrollBarType.AutoVertial;
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            string[] brushNames = _brushNames;
            int brushCount = brushNames.Length;
            string themePrefix = ThemePrefix;
            for (int i = 0; i < brushCount; i++)
            {
                ref D2D1Brush brushRef = ref _brushes[i];
                string fullBrushName = themePrefix + "." + brushNames[i];
                // Each theme brush is cloned when possible, so the control owns its copy. A brush
                // missing from the theme becomes null.
                D2D1Brush brush = provider.TryGetBrush(fullBrushName, out D2D1Brush tempBrush) ? (Direct2DExtensions.CloneOrNull(tempBrush) ?? tempBrush) : null;
                // SwapDispose releases the brush from the previous theme when the new one is
                // stored.
                DisposeHelper.SwapDispose(ref brushRef, brush);
            }
            ILocalizationProvider localization = LocalizationProviders.GetCurrentProvider();
            var factory = SharedResources.DWriteFactory;
            string fontFamily = provider.FontName;
            DWriteTextFormat modpackTitleFormat;
            DWriteTextFormat modpackDescriptionFormat;
            DWriteTextFormat modpackFileListFormat;
            DWriteTextFormat pageNumberFormat;
            DWriteTextFormat pageNumberFormatBold;
            DWriteTextFormat loadingFormat;
            DWriteTextFormat questionMarkFormat;
            modpackTitleFormat = factory.CreateTextFormat(fontFamily, 16, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            modpackDescriptionFormat = factory.CreateTextFormat(fontFamily, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            modpackFileListFormat = factory.CreateTextFormat(fontFamily, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            pageNumberFormat = factory.CreateTextFormat(fontFamily, 15, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            pageNumberFormatBold = factory.CreateTextFormat(fontFamily, 15, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            loadingFormat = factory.CreateTextFormat(fontFamily, 24, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            questionMarkFormat = factory.CreateTextFormat(fontFamily, 24, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            modpackTitleFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            modpackDescriptionFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            modpackDescriptionFormat.ParagraphAlignment = DWriteParagraphAlignment.Near;
            modpackFileListFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            modpackFileListFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            pageNumberFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            pageNumberFormatBold.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            loadingFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            questionMarkFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            // "Ty" covers ascender and descender height, so the title height fits any single line
            // of text.
            itemTitleHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty", modpackTitleFormat);
            // Two lines are measured because the description area is sized for two lines. Table
            // rows reuse this height.
            itemDescriptionHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty\r\nTy", modpackDescriptionFormat);
            // Example: a title of 21 and a description of 38 give ceil(71) = 71. Smaller fonts are
            // raised to 60 so the 48-pixel icon keeps its padding.
            itemHeight = Math.Max((int)Math.Ceiling(itemTitleHeight + itemDescriptionHeight + 12.0F), 60);
            // A sample with every pager symbol gives a height that fits any pager item.
            pageNumberHeight = GraphicsUtils.MeasureTextHeightAsInt("<...0123456789...>", pageNumberFormat);
            DisposeHelper.SwapDispose(ref _fileNameHeaderLayout, factory.CreateTextLayout(localization["modpack_file_browser.file_name.header"], modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity));
            DisposeHelper.SwapDispose(ref _releaseDateHeaderLayout, factory.CreateTextLayout(localization["modpack_file_browser.release_date.header"], modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity));
            DisposeHelper.SwapDispose(ref _downloadCountHeaderLayout, factory.CreateTextLayout(localization["modpack_file_browser.download_count.header"], modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity));
            // The date column fits both a sample date of that length and its header, plus 6
            // padding. The header layout must already be created here.
            releaseDateWidth = Math.Max(GraphicsUtils.MeasureTextWidthAsInt("9999/99/99", pageNumberFormat), (int)Math.Ceiling(_releaseDateHeaderLayout.GetMetrics().Width)) + 6;
            // Stored as the floor for downloadCountWidth, which LoadPage recomputes from the data
            // of each page.
            downloadCountWidthTemplate = (int)Math.Ceiling(_downloadCountHeaderLayout.GetMetrics().Width) + 6;
            // New formats replace the old ones only after all measuring is done. SwapDispose
            // disposes the formats being replaced.
            DisposeHelper.SwapDispose(ref _modpackTitleFormat, modpackTitleFormat);
            DisposeHelper.SwapDispose(ref _modpackDescriptionFormat, modpackDescriptionFormat);
            DisposeHelper.SwapDispose(ref _modpackFileListFormat, modpackFileListFormat);
            DisposeHelper.SwapDispose(ref _pageNumberFormat, pageNumberFormat);
            DisposeHelper.SwapDispose(ref _pageNumberFormatBold, pageNumberFormatBold);
            DisposeHelper.SwapDispose(ref _loadingStringLayout, factory.CreateTextLayout(localization["modpack_file_browser.loading"], loadingFormat, float.PositiveInfinity, float.PositiveInfinity));
            DisposeHelper.SwapDispose(ref _questionMarkLayout, factory.CreateTextLayout("?", questionMarkFormat, 48, 48));
            // These two formats were only needed to build the loading and "?" layouts, so they are
            // not kept.
            loadingFormat.Dispose();
            questionMarkFormat.Dispose();
        }

        /// <summary>
        /// These return slots 0, 1 and 2, which follow the order of _brushNames.
        /// </summary>
        protected override D2D1Brush GetBackBrush() => _brushes[0];
        protected override D2D1Brush GetBackDisabledBrush() => _brushes[1];

        protected override D2D1Brush GetBorderBrush() => _brushes[2];
        /// <summary>
        /// Hand over a pager target, otherwise null, as set by OnMouseMove.
        /// </summary>
        public Cursor PredicatedCursor => _cursor;

        public OnlineModpackBrowser.ProvidedModpackInfoWrapper Modpack
        {
            get => _modpackInfo;
            set
            {
                // Assigning the same wrapper again does nothing, which avoids a redundant reload.
                OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackInfo = _modpackInfo;
                if (modpackInfo == value)
                    return;
                if (modpackInfo != null)
                {
                    modpackInfo.IconLoaded -= ModpackWrapper_IconLoaded;
                }
                if (value != null)
                {
                    // IconLoaded is watched only while the icon is missing, so a late icon
                    // triggers a redraw.
                    if (value.Icon == null)
                    {
                        value.IconLoaded += ModpackWrapper_IconLoaded;
                    }
                    _modpackInfo = value;
                    // Stored before loading, because RenderContent reads _modpackInfo for the
                    // header while the load runs.
                    UpdateModpackFilesInformation(value);
                }
                else
                {
                    // Clearing the modpack leaves the old session in place. RenderContent returns
                    // early when no modpack is set, so it is not shown.
                    _modpackInfo = null;
                    Update();
                }
            }
        }

        public IModpackProvider Provider
        {
            get => provider;
            set
            {
                // A new provider reloads the current modpack's files. With no modpack set the call
                // returns at once.
                if (provider != value)
                {
                    provider = value;
                    UpdateModpackFilesInformation(_modpackInfo);
                }
            }
        }

        /// <summary>
        /// Only requests a redraw. RenderContent reads the icon from the wrapper on the next full
        /// pass.
        /// </summary>
        private void ModpackWrapper_IconLoaded(object sender, EventArgs e)
        {
            Update();
        }
    }
}
