/*
 * Renders one modpack's header (icon, name, description) above a scrollable, paged table of its
 * files (name, release date, download count), followed by a page-number bar, all drawn with
 * Direct2D and DirectWrite. Setting Modpack or Provider starts LoadPage, which cancels any earlier
 * load and runs a background task. That task waits for a browsing session and then fills the
 * shared layout fields (session, page window, column widths, surface size) before requesting a
 * redraw. RenderContent only reads that state. OnMouseMove turns the pointer position into
 * selectedIndex and selectedPageIndex, and OnMouseUp reads those two values either to raise
 * ItemClicked or to start another page load through the session's navigation methods.
 */
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.GUI.Interfaces;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Servers.Modpacks;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorriVo.Windows.GUI.Controls
{
    /// <summary>
    /// Acts as its own cursor source: PredicatedCursor returns whatever OnMouseMove last put into
    /// _cursor.
    /// </summary>
    internal sealed class OnlineModpackFileBrowser : ScrollableElementBase, IMouseEvents, ICursorPredicator
    {
        /// <summary>
        /// Shared spacing in pixels for the content margin, the gap below the header, column text
        /// padding and the slot padding in the page bar.
        /// </summary>
        private const int Gap = 6;
        /// <summary>
        /// Gap added after each page-bar entry when the total bar width is measured. It equals Gap,
        /// which RenderContent and OnMouseMove use to step between entries, so the measured and
        /// drawn widths agree.
        /// </summary>
        private const int PageNumberGap = 6;
        /// <summary>
        /// Side length of the square icon cell, also used as the layout box that centres the
        /// placeholder question mark.
        /// </summary>
        private const int ItemIconHeight = 48;
        private const int QuestionMarkFontSize = 24;

        /// <summary>
        /// Codes for the navigation entries that are not page numbers. They sit below -1 because -1
        /// means "nothing selected" and real page numbers are 1 or higher, so selectedPageIndex can
        /// hold any of these kinds of value without collisions.
        /// </summary>
        private const int NavigateBarSpecialNumber_Back = -2;
        private const int NavigateBarSpecialNumber_Forward = -3;
        private const int NavigateBarSpecialNumber_Home = -4;
        private const int NavigateBarSpecialNumber_End = -5;

        /// <summary>
        /// Formats kept for the control's lifetime because RenderContent and the background layout
        /// pass keep using them. They are released in DisposeCore.
        /// </summary>
        private readonly DWriteTextFormat _modpackTitleFormat;
        private readonly DWriteTextFormat _modpackDescriptionFormat;
        private readonly DWriteTextFormat _modpackFileListFormat;
        private readonly DWriteTextFormat _pageNumberFormat;
        private readonly DWriteTextFormat _pageNumberFormatBold;
        /// <summary>
        /// Prebuilt layouts for the column headings and fixed strings. They are created at infinite
        /// size, and RenderContent resizes their MaxWidth and MaxHeight to the current column or
        /// area before each draw.
        /// </summary>
        private readonly DWriteTextLayout _fileNameHeaderLayout;
        private readonly DWriteTextLayout _releaseDateHeaderLayout;
        private readonly DWriteTextLayout _downloadCountHeaderLayout;
        private readonly DWriteTextLayout _questionMarkLayout;
        private readonly DWriteTextLayout _loadingStringLayout;

        private Cursor _cursor;

        /// <summary>
        /// The modpack being shown. Its IconLoaded subscription is managed by the Modpack setter
        /// and removed in DisposeCore, which also disposes the wrapper.
        /// </summary>
        private OnlineModpackBrowser.ProvidedModpackInfoWrapper _modpackInfo;
        /// <summary>
        /// Header block height in pixels: at least 60, or the title line plus two description lines
        /// plus 12 when that is taller.
        /// </summary>
        private int itemHeight;
        private int itemTitleHeight;
        /// <summary>
        /// Height of two description lines. Plus 2, it gives the height of every row in the file
        /// table, including the column header row.
        /// </summary>
        private int itemDescriptionHeight;
        private int pageNumberHeight;
        /// <summary>
        /// Total pixel width of the page bar: every entry's width with one PageNumberGap between
        /// neighbours, and none after the last entry.
        /// </summary>
        private int pageNumberWidth;
        /// <summary>
        /// Width of the release-date column, including Gap. It is fixed in the constructor from the
        /// wider of a sample date and the column heading.
        /// </summary>
        private int releaseDateWidth;
        /// <summary>
        /// Width of the download-count column, recomputed for each loaded page. It is never
        /// narrower than downloadCountWidthTemplate, which is the heading width plus Gap.
        /// </summary>
        private int downloadCountWidth;
        private int downloadCountWidthTemplate;
        /// <summary>
        /// Measured text width of each page-bar entry, in on-screen order (for example "&lt;", "1",
        /// "...", window pages, "...", last page, "&gt;"). The array is reallocated only when the
        /// entry count changes.
        /// </summary>
        private int[] pageNumberWidthPerNumber;
        /// <summary>
        /// True from the start of LoadPage until the background task finishes. While it is set,
        /// RenderContent shows the loading text instead of the table, and mouse input clears the
        /// selection and is otherwise ignored.
        /// </summary>
        private bool loading;

        /// <summary>
        /// 0-based index into session.Files of the hovered file row, or -1 when no row is hovered.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Hovered page-bar target: a 1-based page number, one of the NavigateBarSpecialNumber
        /// codes, or -1 when there is nothing clickable.
        /// </summary>
        private int selectedPageIndex = -1;

        /// <summary>
        /// Despite the names, these hold 1-based page numbers: the first and last page of the
        /// numbered window shown between the fixed entries of the page bar.
        /// </summary>
        private int currentMinPageIndex;
        private int currentMaxPageIndex;

        /// <summary>
        /// The most recent session returned by a load, or null if that load failed or timed out. It
        /// supplies the files, the page index and the page count.
        /// </summary>
        private IModpackProviderBrowsingFilesSession session;
        private IModpackProvider provider;

        /// <summary>
        /// Owned by the most recent LoadPage call. It is cancelled and disposed when a newer load
        /// starts or when the control is disposed.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Set by a mouse-down inside the content and cleared on mouse-up, so a click only counts
        /// when the button went down over this control.
        /// </summary>
        private bool isPressed;

        /// <summary>
        /// Raised on a left click over a file row, carrying the provider and the clicked file.
        /// </summary>
        public event ModpackEventHandler ItemClicked;
        #region Brushes

        /// <summary>
        /// Brush properties are read once at the start of each RenderContent call. BorderBrush from
        /// the base class falls back to ItemForeBrush when it is null.
        /// </summary>
        public D2D1Brush ForeBrush { get; set; }
        public D2D1Brush ForeDescriptionBrush { get; set; }
        public D2D1Brush ItemBackBrush { get; set; }
        public D2D1Brush ItemBackHoveredBrush { get; set; }
        public D2D1Brush ItemForeBrush { get; set; }
        public D2D1Brush ItemImageNothingBrush { get; set; }
        public D2D1Brush NaviBarForeBrush { get; set; }
        public D2D1Brush NaviBarSelectedForeBrush { get; set; }
        public D2D1Brush NaviBarHoveredForeBrush { get; set; }

        #endregion

        /// <summary>
        /// Marked unsafe only because the question-mark layout is created from a pointer to a local
        /// char. Text metrics are measured here once, so row heights and column widths are fixed
        /// for the control's lifetime.
        /// </summary>
        public unsafe OnlineModpackFileBrowser(IRenderer renderer) : base(renderer)
        {
            ILocalizationProvider localizationProvider = LocalizationProviders.GetCurrentProvider();

            DWriteFactory factory = StaticResources.writeFactory;
            string captionFontFamilyName = StaticResources.CaptionFontFamilyName;
            // The title, description and file-list formats share one font family at different
            // sizes. The page bar has a regular and a bold format, and the bold one marks the
            // current page.
            DWriteTextFormat modpackTitleFormat = factory.CreateTextFormat(captionFontFamilyName,
                16.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat modpackDescriptionFormat = factory.CreateTextFormat(captionFontFamilyName,
                14.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat modpackFileListFormat = factory.CreateTextFormat(captionFontFamilyName,
                14.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormat = factory.CreateTextFormat(captionFontFamilyName,
                15.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormatBold = factory.CreateTextFormat(captionFontFamilyName,
                15.0f,
                DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat loadingStringFormat = factory.CreateTextFormat(StaticResources.CaptionFontFamilyName,
                24.0f,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat questionMarkFormat = factory.CreateTextFormat(StaticResources.CaptionFontFamilyName,
                24.0f,
                DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);

            // Titles never wrap. Descriptions and file cells use EmergencyBreak so that a long
            // word without spaces is still split inside its box rather than overflowing it.
            modpackTitleFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            modpackDescriptionFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            modpackDescriptionFormat.ParagraphAlignment = DWriteParagraphAlignment.Near;
            modpackFileListFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            modpackFileListFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            pageNumberFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            pageNumberFormatBold.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingStringFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingStringFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            loadingStringFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            questionMarkFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            // "Ty" covers both a tall capital and a descender, so the measured height fits any
            // single line. The two-line sample sets the space reserved for descriptions.
            float itemTitleHeight = this.itemTitleHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty", modpackTitleFormat);
            float itemDescriptionHeight = this.itemDescriptionHeight = GraphicsUtils.MeasureTextHeightAsInt("Ty\r\nTy", modpackDescriptionFormat);
            float itemHeightFP = itemTitleHeight + itemDescriptionHeight + 12.0f;
            // Example: a 20 px title and a 36 px description give 68, which is above the 60
            // minimum, so itemHeight is 68. Values too large for an int are clamped before the
            // Ceiling cast so the conversion cannot overflow.
            this.itemHeight = Math.Max(60, itemHeightFP > int.MaxValue ? int.MaxValue : (int)Math.Ceiling(itemHeightFP));
            // The sample string holds every glyph the page bar can draw, so one height fits all of
            // its entries.
            pageNumberHeight = GraphicsUtils.MeasureTextHeightAsInt("<...0123456789...>", pageNumberFormat);
            // Column headings come from the current localization provider. They are laid out
            // unbounded here so that their natural widths can be measured next.
            _fileNameHeaderLayout = factory.CreateTextLayout(localizationProvider["modpack_file_browser.file_name.header"],
                modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity);
            _releaseDateHeaderLayout = factory.CreateTextLayout(localizationProvider["modpack_file_browser.release_date.header"],
                modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity);
            _downloadCountHeaderLayout = factory.CreateTextLayout(localizationProvider["modpack_file_browser.download_count.header"],
                modpackFileListFormat, float.PositiveInfinity, float.PositiveInfinity);
            // The column must fit both a formatted date and its heading, whichever is wider. The
            // date sample is measured with the page-number format.
            int releaseDateWidthTemplate = GraphicsUtils.MeasureTextWidthAsInt("9999/99/99", pageNumberFormat);
            float releaseDateTitleWidthFP = _releaseDateHeaderLayout.GetMetrics().Width;
            int releaseDateTitleWidth = releaseDateTitleWidthFP > int.MaxValue ? int.MaxValue : (int)Math.Ceiling(releaseDateTitleWidthFP);
            this.releaseDateWidth = Math.Max(releaseDateWidthTemplate, releaseDateTitleWidth) + Gap;
            float downloadCountWidthTemplateFP = _downloadCountHeaderLayout.GetMetrics().Width;
            // This is only a minimum. LoadPage widens the column when the largest download count
            // on a page needs more room.
            this.downloadCountWidthTemplate = (downloadCountWidthTemplateFP > int.MaxValue ? int.MaxValue : (int)Math.Ceiling(downloadCountWidthTemplateFP)) + Gap;

            _modpackTitleFormat = modpackTitleFormat;
            _modpackDescriptionFormat = modpackDescriptionFormat;
            _modpackFileListFormat = modpackFileListFormat;
            _pageNumberFormat = pageNumberFormat;
            _pageNumberFormatBold = pageNumberFormatBold;
            // Unlike the other fixed layouts, the loading text keeps only this layout, so its
            // format can be released right after creation.
            _loadingStringLayout = factory.CreateTextLayout(localizationProvider["modpack_file_browser.loading"],
                loadingStringFormat, float.PositiveInfinity, float.PositiveInfinity);
            char questionMark = '?';
            // The 48 x 48 box, together with centred text and paragraph alignment, places the "?"
            // in the middle of the icon placeholder.
            _questionMarkLayout = factory.CreateTextLayout(&questionMark, 1u,
                questionMarkFormat, ItemIconHeight, ItemIconHeight);
            // These two formats are only needed to build their layouts, so they are released here
            // instead of in DisposeCore.
            loadingStringFormat.Dispose();
            questionMarkFormat.Dispose();

            // The vertical scroll bar appears automatically once SurfaceSize, set after each load,
            // is taller than the viewport.
            ScrollBarType = ScrollBarType.AutoVertial;
        }

        /// <summary>
        /// Hand while a page-bar target is hovered, otherwise null, as set in OnMouseMove.
        /// </summary>
        public Cursor PredicatedCursor => _cursor;

        /// <summary>
        /// Assigning the same instance does nothing. Assigning a new modpack moves the IconLoaded
        /// subscription to it and starts loading its files, and assigning null just clears the view
        /// without loading.
        /// </summary>
        public OnlineModpackBrowser.ProvidedModpackInfoWrapper Modpack
        {
            get => _modpackInfo;
            set
            {
                OnlineModpackBrowser.ProvidedModpackInfoWrapper obw = _modpackInfo;
                if (obw == value)
                {
                    return;
                }
                // Unsubscribing from the old wrapper stops its late icon arrivals from triggering
                // redraws of a different modpack.
                if (obw != null)
                {
                    obw.IconLoaded -= ModpackWrapper_IconLoaded;
                }
                if (value != null)
                {
                    // The control subscribes only when the icon is still missing. An icon that is
                    // already loaded is drawn on the next render without waiting for an event.
                    if (value.Icon == null)
                    {
                        value.IconLoaded += ModpackWrapper_IconLoaded;
                    }
                    _modpackInfo = value;
                    // Loading needs a Provider. The background step does nothing when none is set
                    // at call time.
                    UpdateModpackFilesInformation(value);
                }
                else
                {
                    // The loaded session is left in place, but RenderContent returns early while
                    // there is no modpack, so the stale file list is never drawn.
                    _modpackInfo = null;
                    Update();
                }
            }
        }

        /// <summary>
        /// Changing the provider reloads the current modpack's files from the new source. Assigning
        /// the same provider does nothing.
        /// </summary>
        public IModpackProvider Provider
        {
            get => provider;
            set
            {
                if (provider != value)
                {
                    provider = value;
                    UpdateModpackFilesInformation(_modpackInfo);
                }
            }
        }

        #region BrushesHandling

        /// <summary>
        /// Redraws once the wrapper's icon arrives, so the "?" placeholder is replaced by the real
        /// image.
        /// </summary>
        private void ModpackWrapper_IconLoaded(object sender, EventArgs e)
        {
            Update();
        }

        #endregion

        /// <summary>
        /// Starts the first load for a modpack by asking the provider for its versions. Nothing
        /// happens for null.
        /// </summary>
        private void UpdateModpackFilesInformation(OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackInfo)
        {
            if (modpackInfo == null)
            {
                return;
            }
            LoadPage((provider) => provider.GetModpackVersionsAsync(modpackInfo.Data));
        }

        /// <summary>
        /// Every load, whether for the first page or a later navigation, goes through here.
        /// sessionFunc receives the provider, and the navigation calls ignore it and use the
        /// session they captured instead. The UI shows loading immediately, and a background task
        /// later replaces session and all derived layout fields before requesting a redraw.
        /// </summary>
        private void LoadPage(Func<IModpackProvider, Task<IModpackProviderBrowsingFilesSession>> sessionFunc)
        {
            // Cancelling the previous token source stops a load that is still waiting, so only the
            // newest request continues.
            CancellationTokenSource oldCTS = cancellationTokenSource;
            if (oldCTS != null)
            {
                oldCTS.Cancel(true);
                oldCTS.Dispose();
            }
            cancellationTokenSource = oldCTS = new CancellationTokenSource();
            // loading is set and a redraw is requested before the task starts, so the loading text
            // appears at once.
            loading = true;
            Update();
            // The task is started and not awaited. Its only outputs are the fields it sets and its
            // final Update call.
            Task.Factory.StartNew((obj) =>
            {
                // The provider is passed in as the state object. When it is null, none of the body
                // runs.
                if (obj is IModpackProvider provider)
                {
                    // This blocks the background thread for up to 15 seconds while the session is
                    // fetched.
                    IModpackProviderBrowsingFilesSession newSession = LoadPage(provider, sessionFunc);
                    session = newSession;
                    int length;
                    if (newSession != null)
                    {
                        // The numbered window starts as up to four pages on each side of the
                        // current 1-based page, clamped to the range 1 to pageCount.
                        int currentPageNumber = newSession.PageIndex + 1;
                        int pageCount = newSession.PageCount;
                        int currentMinPage = Math.Max(1, currentPageNumber - 4);
                        int currentMaxPage = Math.Min(pageCount, currentPageNumber + 4);
                        int pagesCount = currentMaxPage - currentMinPage;
                        // The window is trimmed to at most five page numbers by cutting from its
                        // longer side. Example with 20 pages: current page 3 gives 1..7, which is
                        // trimmed to 1..5, and current page 18 gives 14..20, which is trimmed to
                        // 16..20.
                        if (pagesCount > 4)
                        {
                            int leftWidth = currentPageNumber - currentMinPage;
                            int rightWidth = currentMaxPage - currentPageNumber;
                            if (leftWidth > rightWidth)
                            {
                                currentMinPage += pagesCount - 4;
                            }
                            else if (leftWidth < rightWidth)
                            {
                                currentMaxPage -= pagesCount - 4;
                            }
                            else
                            {
                                // When both sides are equal, both are cut. Example: current page
                                // 10 gives 6..14 and pagesCount 8, so widthRight is 2 and the
                                // window becomes 8..12.
                                int widthRight = (pagesCount - 4) / 2;
                                currentMinPage += widthRight;
                                currentMaxPage -= widthRight + (pagesCount % 2);
                            }
                        }
                        // These bounds are read later by RenderContent and OnMouseMove, which
                        // rebuild the same entry order from them.
                        currentMinPageIndex = currentMinPage;
                        currentMaxPageIndex = currentMaxPage;

                        int pageNumberWidth = 0;
                        // Leading entries: "<" is always shown, "1" is added once the window
                        // starts at page 2 or later, and "..." is added from page 3 on. Example:
                        // window 8..12 gives 3 entries.
                        int firstPageNumberCount = Math.Min(3, currentMinPage);
                        // Trailing entries mirror the leading ones from the end: ">" always, then
                        // the last page number if the window stops before it, then "..." if the
                        // gap is at least two pages. With 20 pages and window 8..12 this is min(3,
                        // 9), which is 3.
                        int lastPageNumberCount = (pageCount - currentMaxPage + 1);
                        lastPageNumberCount = lastPageNumberCount > 3 ? 3 : lastPageNumberCount;
                        // Example: 5 window pages plus 3 leading and 3 trailing entries gives 11
                        // entries, shown as < 1 ... 8 9 10 11 12 ... 20 >. With pageCount 0 the
                        // window is empty and only "<" and ">" remain.
                        int pageCountPerPage = currentMaxPage - currentMinPage + 1 +
                            firstPageNumberCount + lastPageNumberCount;
                        int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                        // The width array is reused when its length still fits the new entry
                        // count.
                        if (pageNumberWidthPerNumber == null || pageNumberWidthPerNumber.Length != pageCountPerPage) {
                            this.pageNumberWidthPerNumber = pageNumberWidthPerNumber = new int[pageCountPerPage];
                        }
                        int index = 0;
                        // The switch picks the text for leading slot 0, 1 or 2, matching the order
                        // RenderContent draws.
                        for (; index < firstPageNumberCount; index++)
                        {
                            string text = string.Empty;
                            switch (index)
                            {
                                case 0:
                                    text = "<";
                                    break;
                                case 1:
                                    text = "1";
                                    break;
                                case 2:
                                    text = "...";
                                    break;
                            }
                            int width = pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(text, _pageNumberFormat);
                            pageNumberWidth += width + PageNumberGap;
                        }
                        // The current page is measured with the bold format because that is how it
                        // will be drawn.
                        for (int page = currentMinPage; page <= currentMaxPage; page++)
                        {
                            int width = pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(page.ToString(),
                                page == currentPageNumber ? _pageNumberFormatBold : _pageNumberFormat);
                            pageNumberWidth += width + PageNumberGap;
                            index++;
                        }
                        for (; index < pageCountPerPage; index++)
                        {
                            string text = string.Empty;
                            // Trailing slots are labelled by their distance from the end, so ">"
                            // is always last whatever the entry count.
                            switch (pageCountPerPage - index - 1)
                            {
                                case 0:
                                    text = ">";
                                    break;
                                case 1:
                                    text = pageCount.ToString();
                                    break;
                                case 2:
                                    text = "...";
                                    break;
                            }
                            int width = pageNumberWidthPerNumber[index] = GraphicsUtils.MeasureTextWidthAsInt(text, _pageNumberFormat);
                            pageNumberWidth += width + PageNumberGap;
                        }
                        // Removes the gap counted after the final entry, so the width covers the
                        // entries and the gaps between them only.
                        pageNumberWidth -= PageNumberGap;
                        this.pageNumberWidth = pageNumberWidth;
                        // The download column is sized to the largest count on this page (digits
                        // plus 10 px padding) but never narrower than its heading.
                        IProvidedModpackFileInfo[] fileInfos = newSession.Files;
                        int maxDownloadCount = 0;
                        length = fileInfos.Length;
                        for (int i = 0; i < length; i++)
                        {
                            int downloadCount = fileInfos[i].DownloadCount;
                            if (downloadCount > maxDownloadCount) {
                                maxDownloadCount = downloadCount;
                            }
                        }
                        this.downloadCountWidth = Math.Max(
                            GraphicsUtils.MeasureTextWidthAsInt(maxDownloadCount.ToString(), _modpackDescriptionFormat) + 10,
                            downloadCountWidthTemplate);
                    }
                    else
                    {
                        // A failed or timed-out load leaves an empty table.
                        length = 0;
                    }
                    // Surface height: the header block, 9 px of spacing, one row per file plus the
                    // column header row, the page bar, and 18 px of margin. Example: itemHeight
                    // 68, 10 files, 20 px rows and a 20 px bar give 68 + 9 + 220 + 20 + 18, which
                    // is 335.
                    SurfaceSize = new Point(0, itemHeight + 9 + ((length + 1) * (itemDescriptionHeight + 2)) + pageNumberHeight + 18);
                    // Each new page is shown from the top, because the old scroll offset refers to
                    // a different list.
                    ScrollToStart();
                    loading = false;
                    Update();
                }
            }, provider, oldCTS.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the session request and waits for it on the calling thread. It returns the session
        /// only when the task finishes within 15 seconds with a non-null result, and null
        /// otherwise.
        /// </summary>
        private IModpackProviderBrowsingFilesSession LoadPage(IModpackProvider provider, Func<IModpackProvider, Task<IModpackProviderBrowsingFilesSession>> sessionFunc)
        {
            Task<IModpackProviderBrowsingFilesSession> task = sessionFunc.Invoke(provider);
            try
            {
                // A result that is null fails the pattern test and is treated like a timeout.
                if (task.Wait(15000, cancellationTokenSource.Token) && task.Result is IModpackProviderBrowsingFilesSession session)
                {
                    return session;
                }
            }
            catch (AggregateException)
            {
            }
            // A faulted request surfaces as AggregateException from Wait or Result. It is
            // swallowed here, so the caller sees the same null as for a timeout.
            return null;
        }

        /// <summary>
        /// Draws the whole view, or only the file area, from the state left by the last load and
        /// the last mouse move. It clears the header block and draws it only when the collector is
        /// the empty instance. Otherwise it repaints only the file area and reports that area as
        /// dirty.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            // The empty collector means the full content is being repainted, so the header is
            // drawn. Partial updates such as hover changes leave the header as it was.
            bool isEmptyCollector = collector.IsEmptyInstance;
            D2D1DeviceContext deviceContext = Renderer.GetDeviceContext();
            D2D1Brush backBrush = BackBrush;
            D2D1Brush borderBrush = BorderBrush ?? ItemForeBrush;
            D2D1Brush foreBrush = ForeBrush;
            D2D1Brush foreDescriptionBrush = ForeDescriptionBrush;
            D2D1Brush itemForeBrush = ItemForeBrush;
            D2D1Brush itemBackBrush = ItemBackBrush;
            D2D1Brush itemBackHoveredBrush = ItemBackHoveredBrush;
            D2D1Brush itemImageNothingBrush = ItemImageNothingBrush;
            D2D1Brush naviBarForeBrush = NaviBarForeBrush;
            D2D1Brush naviBarHoveredForeBrush = NaviBarHoveredForeBrush;
            D2D1Brush naviBarSelectedForeBrush = NaviBarSelectedForeBrush;
            DWriteTextFormat modpackTitleFormat = _modpackTitleFormat;
            DWriteTextFormat modpackDescriptionFormat = _modpackDescriptionFormat;
            DWriteTextFormat modpackFileListFormat = _modpackFileListFormat;
            DWriteTextFormat pageNumberFormat = _pageNumberFormat;
            DWriteTextFormat pageNumberFormatBold = _pageNumberFormatBold;
            DWriteTextLayout questionMarkLayout = _questionMarkLayout;
            Rect contentBounds = ContentBounds;
            // ClearType needs an opaque background. When the back brush is not an opaque solid
            // colour, text is drawn in grayscale and ClearType is restored before returning.
            bool redirectToGrayscale = StaticResources.enableClearType &&
                !(backBrush is D2D1SolidColorBrush solidColorBrush && solidColorBrush.Color.A >= 1.0f);
            // With no modpack there is nothing to draw. This return happens before the antialias
            // mode is changed, so nothing needs to be restored.
            if (!(_modpackInfo is OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackWrapper))
            {
                collector.MarkAsDirty(contentBounds);
                return true;
            }
            if (redirectToGrayscale)
            {
                deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
            }
            Rect dirtyRect = contentBounds;
            int left = contentBounds.Left + Gap;
            // Only half a Gap is used above the header, so the header sits closer to the top edge
            // than to the sides.
            int top = contentBounds.Top + Gap / 2;
            int right = contentBounds.Right - Gap;
            int itemHeight = this.itemHeight;
            int itemTitleHeight = this.itemTitleHeight;
            int itemDescriptionHeight = this.itemDescriptionHeight;
            int pageNumberHeight = this.pageNumberHeight;
            float baseLineWidth = Renderer.GetBaseLineWidth();

            if (isEmptyCollector)
            {
                Rect itemContentBounds = new Rect(left, top, right, top + itemHeight);
                GraphicsUtils.ClearAndFill(deviceContext, backBrush, StaticResources.clearDCColor, false);
                // The clip keeps a long title or description inside the header block.
                deviceContext.PushAxisAlignedClip(itemContentBounds, D2D1AntialiasMode.Aliased);
                D2D1Bitmap modpackIcon = modpackWrapper.Icon;
                // The icon cell sits Gap below the block top. Its top is also used as the top of
                // the title text.
                RectF modpackIconBounds = RectF.FromXYWH(left, top + Gap, ItemIconHeight, ItemIconHeight);
                if (modpackIcon != null)
                {
                    deviceContext.DrawBitmap(modpackIcon, modpackIconBounds, 1.0f, D2D1InterpolationMode.Linear);
                }
                else
                {
                    // When the icon has not loaded yet, a filled square with a "?" drawn in the
                    // background brush stands in for it.
                    deviceContext.FillRectangle(modpackIconBounds, itemImageNothingBrush);
                    deviceContext.DrawTextLayout(modpackIconBounds.Location, questionMarkLayout, backBrush, D2D1DrawTextOptions.None);
                }
                float numberX = modpackIconBounds.Right + Gap;
                float topF = modpackIconBounds.Top;
                RectF descriptionBounds = new RectF(numberX, topF, right, topF + itemTitleHeight);
                deviceContext.DrawText(modpackWrapper.Name, modpackTitleFormat, descriptionBounds, foreBrush);
                // The description box starts 3 px below the title and is exactly two description
                // lines tall. The Clip option cuts off any third line.
                descriptionBounds.Y = descriptionBounds.Bottom + 3;
                descriptionBounds.Bottom += itemDescriptionHeight + 3;
                deviceContext.DrawText(modpackWrapper.Description, modpackDescriptionFormat, descriptionBounds, foreDescriptionBrush, D2D1DrawTextOptions.Clip);
                deviceContext.PopAxisAlignedClip();
                // Adding half a pixel to a whole-pixel Y centres a thin line on a pixel row, so it
                // is drawn sharply.
                float lineY = (float)Math.Ceiling(itemContentBounds.Bottom + 3) + 0.5f;
                deviceContext.DrawLine(new PointF(left, lineY), new PointF(right, lineY), borderBrush, baseLineWidth, null);
            }
            // The file area starts one Gap below the header block. The page bar is drawn inside it
            // after the table.
            top += itemHeight + Gap;
            Rect fileDrawingBounds = new Rect(left, top, right, contentBounds.Bottom);
            top = fileDrawingBounds.Top;
            if (loading)
            {
                DWriteTextLayout loadingStringLayout = _loadingStringLayout;
                // The loading text is centred in whatever space is left below the header.
                loadingStringLayout.MaxWidth = fileDrawingBounds.Width;
                loadingStringLayout.MaxHeight = fileDrawingBounds.Height;
                deviceContext.PushAxisAlignedClip(fileDrawingBounds, D2D1AntialiasMode.Aliased);
                // During a partial update the old table must be erased before the loading text is
                // drawn over it, and only that area is reported as dirty.
                if (!isEmptyCollector)
                {
                    GraphicsUtils.ClearAndFill(deviceContext, backBrush, StaticResources.clearDCColor, false);
                }
                deviceContext.DrawTextLayout(fileDrawingBounds.Location, loadingStringLayout, itemForeBrush, D2D1DrawTextOptions.Clip);
                deviceContext.PopAxisAlignedClip();
                if (!isEmptyCollector)
                {
                    dirtyRect = fileDrawingBounds;
                }
            }
            else
            {
                IProvidedModpackFileInfo[] modpackFiles = session?.Files;
                int modpackFilesLength = modpackFiles == null ? 0 : modpackFiles.Length;
                // With no files (no session, a failed load or an empty page) nothing is drawn
                // below the header, including the page bar.
                if (modpackFilesLength > 0)
                {
                    fileDrawingBounds.Y = top += Gap;
                    deviceContext.PushAxisAlignedClip(fileDrawingBounds, D2D1AntialiasMode.Aliased);
                    if (!isEmptyCollector)
                    {
                        GraphicsUtils.ClearAndFill(deviceContext, backBrush, StaticResources.clearDCColor, false);
                        dirtyRect = fileDrawingBounds;
                    }
                    int index;
                    Point viewportPoint = ViewportPoint;
                    int viewportPointValue = viewportPoint.Y;
                    // Height of one table row. The name does not match its use.
                    int itemHeightStartX = itemDescriptionHeight + 2;
                    // First visible row from the vertical scroll offset. yOffset is zero or
                    // negative, so a partly scrolled-off row starts above the area's top. Example:
                    // 20 px rows and offset 45 give row 2 and yOffset -5.
                    int firstDisplayIndexStartY = viewportPointValue / itemHeightStartX;
                    int yOffset = firstDisplayIndexStartY * itemHeightStartX - viewportPointValue;
                    // Last visible row, rounded up and capped at the file count. Row 0 is the
                    // column header, so row n is file n - 1 and the file count is also the last
                    // valid row number.
                    int lastDisplayIndexStartYD = (int)Math.Ceiling((viewportPointValue + fileDrawingBounds.Height - 6) * 1.0 / itemHeightStartX);
                    int lastDisplayIndexStartY = (lastDisplayIndexStartYD) > modpackFilesLength ? modpackFilesLength : lastDisplayIndexStartYD;
                    // Copied once so that every row compares against the same hovered index during
                    // this draw.
                    int lastDisplayIndexValue = selectedIndex;
                    int clipRectLeft = left + 1, clipRectRight = right - 1;
                    // bottomStart is the lower edge of the last drawn row. It ends the table
                    // border and marks where the page bar begins.
                    int topStart = top + yOffset, bottomStart = topStart + ((lastDisplayIndexStartY - firstDisplayIndexStartY + 1) * itemHeightStartX);
                    RectF connectorDrawingBounds = new RectF(clipRectLeft, top, clipRectRight, bottomStart);
                    float halfLineWidth = baseLineWidth * 0.5f;
                    // The border rectangle is snapped outward to whole pixels and then inset by
                    // half the line width, so its stroke stays inside the table area.
                    RectF borderBounds = new RectF(
                        (float)Math.Floor(connectorDrawingBounds.Left) + halfLineWidth,
                        (float)Math.Floor(connectorDrawingBounds.Top) + halfLineWidth,
                        (float)Math.Ceiling(connectorDrawingBounds.Right) - halfLineWidth,
                        (float)Math.Ceiling(connectorDrawingBounds.Bottom) - halfLineWidth);
                    // The table background is filled only inside the border, leaving the area
                    // around it in the control's background.
                    deviceContext.PushAxisAlignedClip(borderBounds, D2D1AntialiasMode.Aliased);
                    GraphicsUtils.ClearAndFill(deviceContext, itemBackBrush, StaticResources.clearDCColor, false);
                    deviceContext.PopAxisAlignedClip();
                    // Column layout from the right edge: the download column is downloadCountWidth
                    // wide, the date column sits to its left, and the name column takes the
                    // remaining space.
                    int borderTopStart = top, borderBottomStart = bottomStart, lastColumnStart = clipRectRight - downloadCountWidth, firstColumnStart = lastColumnStart - releaseDateWidth;
                    deviceContext.DrawLine(new PointF(firstColumnStart, borderTopStart), new PointF(firstColumnStart, borderBottomStart), borderBrush, baseLineWidth);
                    deviceContext.DrawLine(new PointF(lastColumnStart, borderTopStart), new PointF(lastColumnStart, borderBottomStart), borderBrush, baseLineWidth);
                    // Rows are drawn top to bottom. Each row is clipped to its own rectangle and
                    // gets a top separator line.
                    for (index = firstDisplayIndexStartY; index <= lastDisplayIndexStartY; index++)
                    {
                        float top2F = topStart, bottom2F = topStart + itemHeightStartX;
                        RectF drawingRect = new RectF(clipRectLeft, top2F, clipRectRight, bottom2F);
                        deviceContext.PushAxisAlignedClip(drawingRect, D2D1AntialiasMode.Aliased);
                        // Row 0 is the column header. It appears only when scrolled into view, so
                        // the headings scroll with the table.
                        if (index == 0)
                        {
                            DWriteTextLayout fileNameHeaderLayout = _fileNameHeaderLayout, releaseDateHeaderLayout = _releaseDateHeaderLayout, downloadCountHeaderLayout = _downloadCountHeaderLayout;
                            // Each heading is limited to its column width minus Gap and drawn 3 px
                            // in from the column edge, matching the file cells below.
                            fileNameHeaderLayout.MaxWidth = firstColumnStart - clipRectLeft - Gap;
                            fileNameHeaderLayout.MaxHeight = itemHeightStartX;
                            releaseDateHeaderLayout.MaxWidth = lastColumnStart - firstColumnStart - Gap;
                            releaseDateHeaderLayout.MaxHeight = itemHeightStartX;
                            downloadCountHeaderLayout.MaxWidth = clipRectRight - lastColumnStart - Gap;
                            downloadCountHeaderLayout.MaxHeight = itemHeightStartX;
                            deviceContext.DrawTextLayout(new PointF(clipRectLeft + 3, top2F), fileNameHeaderLayout, itemForeBrush, D2D1DrawTextOptions.Clip);
                            deviceContext.DrawTextLayout(new PointF(firstColumnStart + 3, top2F), releaseDateHeaderLayout, itemForeBrush, D2D1DrawTextOptions.Clip);
                            deviceContext.DrawTextLayout(new PointF(lastColumnStart + 3, top2F), downloadCountHeaderLayout, itemForeBrush, D2D1DrawTextOptions.Clip);
                        }
                        else if (index > 0)
                        {
                            int fileIndex = index - 1;
                            // Under the row clip the hover fill covers only this row. It also
                            // paints over the column separators drawn earlier, so they are redrawn
                            // for this row.
                            if (lastDisplayIndexValue == fileIndex)
                            {
                                GraphicsUtils.ClearAndFill(deviceContext, itemBackHoveredBrush, StaticResources.clearDCColor, false);
                                deviceContext.DrawLine(new PointF(clipRectLeft, top2F), new PointF(clipRectLeft, bottom2F), borderBrush, baseLineWidth);
                                deviceContext.DrawLine(new PointF(firstColumnStart, top2F), new PointF(firstColumnStart, bottom2F), borderBrush, baseLineWidth);
                                deviceContext.DrawLine(new PointF(lastColumnStart, top2F), new PointF(lastColumnStart, bottom2F), borderBrush, baseLineWidth);
                            }
                            IProvidedModpackFileInfo modpackFileInfo = modpackFiles[fileIndex];
                            deviceContext.DrawText(modpackFileInfo.Name, modpackFileListFormat, new RectF(clipRectLeft + 3, top2F, firstColumnStart - 3, bottom2F),
                                itemForeBrush, D2D1DrawTextOptions.Clip);
                            // Dates always use the yyyy/MM/dd pattern, the same shape as the
                            // sample the date column was sized for.
                            deviceContext.DrawText(modpackFileInfo.ReleaseDate.ToString("yyyy/MM/dd"), modpackFileListFormat, new RectF(firstColumnStart + 3, top2F, lastColumnStart - 3, bottom2F), 
                                itemForeBrush, D2D1DrawTextOptions.Clip);
                            deviceContext.DrawText(modpackFileInfo.DownloadCount.ToString(), modpackFileListFormat, new RectF(lastColumnStart + 3, top2F, clipRectRight - 3, bottom2F), 
                                itemForeBrush, D2D1DrawTextOptions.Clip);
                        }
                        deviceContext.PopAxisAlignedClip();
                        // Each row's separator line is drawn after its clip is removed, so the
                        // line is not cut off at the row edge.
                        deviceContext.DrawLine(drawingRect.TopLeft, drawingRect.TopRight, borderBrush, baseLineWidth);
                        topStart += itemHeightStartX;
                    }
                    // The outer border is stroked last so that row fills cannot cover it.
                    deviceContext.DrawRectangle(borderBounds, borderBrush, baseLineWidth);
                    // The page bar sits one Gap below the last drawn row.
                    top = bottomStart + Gap;
                    deviceContext.PopAxisAlignedClip();
                    IModpackProviderBrowsingFilesSession session = this.session;
                    // The page bar is skipped when the table already reaches the bottom of the
                    // content area.
                    if (contentBounds.Bottom > top && session != null)
                    {
                        // Draw page numbers.
                        int currentPage = session.PageIndex + 1, selectedPageIndex = this.selectedPageIndex, currentMinPageIndex = this.currentMinPageIndex, currentMaxPageIndex = this.currentMaxPageIndex, pageCount = session.PageCount;
                        int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                        // The bar is right-aligned, 3 px in from the content's right margin.
                        int pageNumberLeft = right - pageNumberWidth - 3;
                        // This recomputes the leading-entry count with the same rule LoadPage
                        // used, so index2 lines up with pageNumberWidthPerNumber.
                        int firstDisplayPage = currentMinPageIndex > 3 ? 3 : currentMinPageIndex;
                        int index2 = 0, pageNumberAmount = pageNumberWidthPerNumber.Length;
                        for (; index2 < firstDisplayPage; index2++)
                        {
                            int pageNumberValue;
                            string text;
                            switch (index2)
                            {
                                case 0:
                                    pageNumberValue = NavigateBarSpecialNumber_Back;
                                    text = "<";
                                    break;
                                case 1:
                                    pageNumberValue = NavigateBarSpecialNumber_Home;
                                    text = "1";
                                    break;
                                case 2:
                                    pageNumberValue = -1;
                                    text = "...";
                                    break;
                                default:
                                    pageNumberValue = -1;
                                    text = string.Empty;
                                    break;
                            }
                            int right2 = pageNumberLeft + pageNumberWidthPerNumber[index2] + Gap;
                            // A leading or trailing entry is highlighted only when it is a
                            // navigation code (below -1) and is the hovered one. "..." entries
                            // never highlight.
                            D2D1Brush color = pageNumberValue < -1 && pageNumberValue == selectedPageIndex ? naviBarHoveredForeBrush : naviBarForeBrush;
                            deviceContext.DrawText(text, pageNumberFormat, new RectF(pageNumberLeft, top, right2, top + pageNumberHeight + 1), color);
                            pageNumberLeft = right2;
                        }
                        // The current page is drawn bold in the selected brush and is never shown
                        // as hovered. Other pages use the hovered brush when the pointer is over
                        // them.
                        for (int page = currentMinPageIndex; page <= currentMaxPageIndex; page++)
                        {
                            int right2 = pageNumberLeft + pageNumberWidthPerNumber[index2] + Gap;
                            DWriteTextFormat textFormat;
                            D2D1Brush color;
                            if (page == currentPage)
                            {
                                textFormat = pageNumberFormatBold;
                                color = naviBarSelectedForeBrush;
                            }
                            else
                            {
                                textFormat = pageNumberFormat;
                                color = page == selectedPageIndex ? naviBarHoveredForeBrush : naviBarForeBrush;
                            }
                            deviceContext.DrawText(page.ToString(), textFormat, new RectF(pageNumberLeft, top, right2, top + pageNumberHeight + 1), color);
                            pageNumberLeft = right2;
                            index2++;
                        }
                        for (; index2 < pageNumberAmount; index2++)
                        {
                            int pageNumberValue;
                            string text;
                            // Trailing entries are again chosen by their distance from the array's
                            // end, matching the order measured in LoadPage.
                            switch (pageNumberAmount - index2 - 1)
                            {
                                case 0:
                                    pageNumberValue = NavigateBarSpecialNumber_Forward;
                                    text = ">";
                                    break;
                                case 1:
                                    pageNumberValue = NavigateBarSpecialNumber_End;
                                    text = pageCount.ToString();
                                    break;
                                case 2:
                                    pageNumberValue = -1;
                                    text = "...";
                                    break;
                                default:
                                    pageNumberValue = -1;
                                    text = string.Empty;
                                    break;
                            }
                            int right2 = pageNumberLeft + pageNumberWidthPerNumber[index2] + Gap;
                            D2D1Brush color = pageNumberValue < -1 && pageNumberValue == selectedPageIndex ? naviBarHoveredForeBrush : naviBarForeBrush;
                            deviceContext.DrawText(text, pageNumberFormat, new RectF(pageNumberLeft, top, right2, top + pageNumberHeight + 1), color);
                            pageNumberLeft = right2;
                        }
                    }
                }
            }
            // Restores the default text mode so that other elements drawn with this device context
            // are not left in grayscale.
            if (redirectToGrayscale)
            {
                deviceContext.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
            }
            // A full repaint reports the whole content. A partial repaint reports the file area
            // when it drew the loading text or the table, and the whole content otherwise.
            collector.MarkAsDirty(dirtyRect);
            return true;
        }

        /// <summary>
        /// Hit-tests the pointer against file rows and page-bar entries, then stores the result in
        /// selectedIndex and selectedPageIndex, which OnMouseUp and RenderContent read. A redraw is
        /// requested only when either value changes.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);
            int lastSelectedIndex;
            // Starts as "no page target". It keeps that value whenever the pointer is over a file
            // row or outside the page bar.
            int lastSelectedPageIndex = -1;
            if (!loading)
            {
                int modpackDescriptionHeight = itemDescriptionHeight;
                Rect contentBounds = ContentBounds;
                // The top of this test area is one extra row-text height below the header block.
                // That lets the row number computed below be used directly as a 0-based index into
                // Files instead of counting the column header row.
                Rect fileDrawingBounds = new Rect(contentBounds.Left + Gap, contentBounds.Top + itemHeight + Gap + Gap + modpackDescriptionHeight, contentBounds.Right - Gap, contentBounds.Bottom);
                PointF location = args.Location;
                if (fileDrawingBounds.Contains(location))
                {
                    int modpackFilesLength = session?.Files?.Length ?? 0;
                    PointF offset = ViewportPoint;
                    // Adding the viewport offset converts the pointer Y into scrolled surface
                    // coordinates, so the row and page-bar tests work at any scroll position.
                    float eventArgsY = args.Y + offset.Y;
                    PointF localCoord = new PointF(location.X - contentBounds.X, eventArgsY - contentBounds.Y);
                    int rowListY2 = (int)((eventArgsY - fileDrawingBounds.Y) / (modpackDescriptionHeight + 2));
                    // A row number past the last file means the pointer is below the table, where
                    // the page bar may be.
                    if (rowListY2 >= modpackFilesLength)
                    {
                        lastSelectedIndex = -1;
                        int pageNumberWidth = this.pageNumberWidth;
                        // These mirror the page-bar position used in RenderContent, expressed
                        // relative to the content origin: right-aligned Gap plus 3 px from the
                        // right edge, with the top derived from the surface height.
                        int pageNumberLeft = contentBounds.Width - pageNumberWidth - Gap - 3;
                        int pageNumberHeight = this.pageNumberHeight;
                        int pageNumberTop = SurfaceSize.Y - Gap - pageNumberHeight;
                        RectF pageNumberRect = RectF.FromXYWH(pageNumberLeft, pageNumberTop, pageNumberWidth, pageNumberHeight);
                        IModpackProviderBrowsingFilesSession session = this.session;
                        if (pageNumberRect.Contains(localCoord) && session != null)
                        {
                            int[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                            int currentMinPageIndex = this.currentMinPageIndex, currentMaxPageIndex = this.currentMaxPageIndex, pageCount = session.PageCount;
                            // The entry layout is rebuilt exactly as in LoadPage. Example: window
                            // 8..12 of 20 pages gives firstDisplayPage 3 and firstIndex 5, so the
                            // entry at index 3 is page 8.
                            int firstDisplayPage = currentMinPageIndex > 3 ? 3 : currentMinPageIndex;
                            int lastDisplayPage = pageCount - currentMaxPageIndex + 1;
                            lastDisplayPage = lastDisplayPage > 3 ? 3 : lastDisplayPage;
                            float startX = pageNumberRect.X;
                            int pageNumberWidthPerNumberLength = pageNumberWidthPerNumber.Length;
                            int firstIndex = currentMinPageIndex - firstDisplayPage;
                            int maxIndex = currentMaxPageIndex + lastDisplayPage;
                            int index = 0, page = firstIndex, currentPage = session.PageIndex + 1;
                            // The loop walks the entries left to right, advancing by each entry's
                            // width plus Gap, and stops at the first one that contains the
                            // pointer.
                            for (; index < pageNumberWidthPerNumberLength && page <= maxIndex; index++, page++)
                            {
                                RectF pageRect = RectF.FromXYWH(startX, pageNumberTop, pageNumberWidthPerNumber[index], pageNumberHeight);
                                if (pageRect.Contains(localCoord))
                                {
                                    // Leading entries map to Back or Home. The "..." entry maps to
                                    // -1, so it is not clickable.
                                    if (index < firstDisplayPage)
                                    {
                                        switch (index)
                                        {
                                            case 0:
                                                lastSelectedPageIndex = NavigateBarSpecialNumber_Back;
                                                break;
                                            case 1:
                                                lastSelectedPageIndex = NavigateBarSpecialNumber_Home;
                                                break;
                                            // Left '...' of pageNumberBar is considered as the current page.
                                            case 2:
                                                lastSelectedPageIndex = -1;
                                                break;
                                        }
                                    }
                                    else if (index >= pageNumberWidthPerNumberLength - lastDisplayPage)
                                    {
                                        // Trailing entries are identified by their distance from
                                        // the end: 1 is Forward, 2 is End, and 3 is the "..."
                                        // entry.
                                        switch (pageNumberWidthPerNumberLength - index)
                                        {
                                            case 1:
                                                lastSelectedPageIndex = NavigateBarSpecialNumber_Forward;
                                                break;
                                            case 2:
                                                lastSelectedPageIndex = NavigateBarSpecialNumber_End;
                                                break;
                                            // Right '...' of pageNumberBar is considered as the current page.
                                            case 3:
                                                lastSelectedPageIndex = -1;
                                                break;
                                        }
                                    }
                                    else if (page == currentPage)
                                    {
                                        // Disable jump to the current page.
                                        lastSelectedPageIndex = -1;
                                    }
                                    else
                                    {
                                        // Any other window entry targets its own 1-based page
                                        // number.
                                        lastSelectedPageIndex = page;
                                    }
                                    break;
                                }
                                startX = pageRect.Right + Gap;
                            }
                        }
                    }
                    else
                    {
                        lastSelectedIndex = rowListY2;
                    }
                }
                else
                {
                    lastSelectedIndex = -1;
                    lastSelectedPageIndex = -1;
                }
                // Only a change in hover state updates the cursor and triggers a redraw, so moving
                // within the same row or entry costs nothing.
                if (selectedPageIndex != lastSelectedPageIndex || selectedIndex != lastSelectedIndex)
                {
                    // The hand cursor appears only over page-bar targets, not over file rows.
                    if (lastSelectedPageIndex != -1)
                    {
                        _cursor = Cursors.Hand;
                    }
                    else
                    {
                        _cursor = null;
                    }
                    selectedPageIndex = lastSelectedPageIndex;
                    selectedIndex = lastSelectedIndex;
                    Update();
                }
            }
            else
            {
                // While loading, any existing hover state is cleared once and the cursor is reset.
                lastSelectedIndex = -1;
                if (selectedPageIndex != lastSelectedPageIndex || selectedIndex != lastSelectedIndex)
                {
                    _cursor = null;
                    selectedPageIndex = lastSelectedPageIndex;
                    selectedIndex = lastSelectedIndex;
                    Update();
                }
            }
        }

        /// <summary>
        /// Only records that a press began inside the content. The action itself happens on
        /// mouse-up.
        /// </summary>
        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);
            if (!Enabled)
            {
                return;
            }
            if (ContentBounds.Contains(args.Location))
            {
                isPressed = true;
            }
        }

        /// <summary>
        /// Completes a click that started inside this control. It acts on the hover state from the
        /// last OnMouseMove, not on the release position.
        /// </summary>
        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);
            if (!Enabled || !isPressed)
            {
                return;
            }
            isPressed = false;
            // Right and middle clicks, and clicks during loading, only end the press.
            if (args.Button != MouseButtons.Left || loading)
            {
                return;
            }
            int index = selectedPageIndex;
            IModpackProviderBrowsingFilesSession session = this.session;
            // With no page target selected, the click goes to the hovered file row, if there is
            // one, and only if something handles ItemClicked.
            if (index == -1)
            {
                if (ItemClicked is ModpackEventHandler itemEvent && session != null)
                {
                    int selectedItemIndex = selectedIndex;
                    if (selectedItemIndex != -1)
                    {
                        // selectedIndex was computed against this session's Files, and both are
                        // cleared or replaced together when a load runs.
                        IProvidedModpackFileInfo modpack = session.Files[selectedItemIndex];
                        itemEvent.Invoke(this, new ModpackFileEventArgs(provider, modpack));
                    }
                }
            }
            else if (session != null)
            {
                // pageCount here holds the last 0-based page index, so Forward and End are ignored
                // on the last page, and Back and Home on the first.
                int currentIndex = session.PageIndex, pageCount = session.PageCount - 1;
                switch (index)
                {
                    case NavigateBarSpecialNumber_Back:
                        if (currentIndex > 0)
                        {
                            // The lambdas capture the local session, so navigation starts from the
                            // session the user saw, even if the field changes before the task
                            // runs.
                            LoadPage((_) => session.PreviousPageAsync());
                        }
                        break;
                    case NavigateBarSpecialNumber_Forward:
                        if (currentIndex < pageCount)
                        {
                            LoadPage((_) => session.NextPageAsync());
                        }
                        break;
                    case NavigateBarSpecialNumber_Home:
                        if (currentIndex > 0)
                        {
                            LoadPage((_) => session.FirstPageAsync());
                        }
                        break;
                    case NavigateBarSpecialNumber_End:
                        if (currentIndex < pageCount)
                        {
                            LoadPage((_) => session.LastPageAsync());
                        }
                        break;
                    default:
                        // Page numbers are 1-based and the session uses 0-based indices. Clicking
                        // the current page does nothing.
                        if (index > -1 && index != currentIndex + 1)
                        {
                            LoadPage((_) => session.GoToPageAsync(index - 1));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Each arrow click scrolls two thirds of a row, using integer division. Example: 20 px
        /// rows give 20 / 3 * 2, which is 12 px.
        /// </summary>
        protected override void OnScrollBarUpButtonClicked() {
            Scrolling(-(itemDescriptionHeight + 2) / 3 * 2);
        }

        protected override void OnScrollBarDownButtonClicked() {
            Scrolling((itemDescriptionHeight + 2) / 3 * 2);
        }

        /// <summary>
        /// Cancels any pending load and releases the modpack wrapper together with every
        /// DirectWrite object the control still holds.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            // Exchanging the field with null means only this call cancels and disposes the token
            // source.
            CancellationTokenSource cts = Interlocked.Exchange(ref cancellationTokenSource, null);
            if (cts != null)
            {
                cts.Cancel(true);
                cts.Dispose();
            }
            OnlineModpackBrowser.ProvidedModpackInfoWrapper modpackInfo = _modpackInfo;
            if (modpackInfo != null)
            {
                modpackInfo.IconLoaded -= ModpackWrapper_IconLoaded;
                // The control disposes the wrapper it was given, so callers must not keep using it
                // after the control is disposed.
                modpackInfo.Dispose();
            }
            // The loading-text and question-mark formats are not listed here because the
            // constructor already disposed them.
            _modpackTitleFormat.Dispose();
            _modpackDescriptionFormat.Dispose();
            _modpackFileListFormat.Dispose();
            _pageNumberFormat.Dispose();
            _pageNumberFormatBold.Dispose();
            _loadingStringLayout.Dispose();
            _fileNameHeaderLayout.Dispose();
            _releaseDateHeaderLayout.Dispose();
            _downloadCountHeaderLayout.Dispose();
            _questionMarkLayout.Dispose();
        }

        /// <summary>
        /// Payload of ItemClicked: the provider active at click time and the file that was clicked.
        /// </summary>
        internal class ModpackFileEventArgs : EventArgs
        {
            public IModpackProvider Provider { get; }
            public IProvidedModpackFileInfo ModpackFile { get; }
            public ModpackFileEventArgs(IModpackProvider provider, IProvidedModpackFileInfo modpackFileInfo)
            {
                Provider = provider;
                ModpackFile = modpackFileInfo;
            }
        }

        /// <summary>
        /// Handler signature for ItemClicked.
        /// </summary>
        public delegate void ModpackEventHandler(object sender, ModpackFileEventArgs e);
    }
}
