/*
 * Shows a scrollable, Direct2D-drawn list of online modpacks from a provider, with a page
 * navigation bar under the rows. A search, a category or provider change, re-enabling, or a
 * navigation click all go through LoadPage. LoadPage cancels the previous load, shows a loading
 * text, and on a background task fetches a browsing session, measures the page bar slots and wraps
 * each modpack so its icon downloads on its own task. Results are published through shared fields
 * (_session, _modpacks, the page range and the slot widths) that RenderContent and OnMouseMove
 * read, and all three rebuild the same left, middle and right slot order, so they must stay in
 * step. OnMouseMove records the hovered row or bar entry, and OnMouseUp turns it into an
 * ItemClicked event or another page load.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using LorriVo.PrivateComLib.Localization;
using LorriVo.PrivateComLib.Utils;
using LorriVo.Windows.Graphics;
using LorriVo.Windows.Graphics.Extensions;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Servers.Modpacks;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed class OnlineModpackBrowser : ScrollableElementBase, IMouseEvents, ICursorPredicator
    {
        private const int ItemGap = 6;
        private const int PageNumberGap = 6;
        private const int ItemIconHeight = 48;
        private const int QuestionMarkFontSize = 24;

        /// <summary>
        /// Codes kept in selectedPageIndex for the bar's arrow and end entries. They sit below -1
        /// because -1 means nothing clickable is hovered, and values from 1 up are 1-based page
        /// numbers.
        /// </summary>
        private const int NavigateBarSpecialNumber_Back = -2;
        private const int NavigateBarSpecialNumber_Forward = -3;
        private const int NavigateBarSpecialNumber_Home = -4;
        private const int NavigateBarSpecialNumber_End = -5;

        private readonly DWriteTextFormat _modpackTitleFormat;
        private readonly DWriteTextFormat _modpackDescriptionFormat;
        private readonly DWriteTextFormat _pageNumberFormat;
        private readonly DWriteTextFormat _pageNumberFormatBold;
        private readonly DWriteTextLayout _questionMarkLayout;
        private readonly DWriteTextLayout _loadingStringLayout;

        /// <summary>
        /// Wrappers of the shown page. Null after StopLoading until a load finishes, and an empty
        /// array when the session could not be fetched. The array is replaced as a whole, never
        /// edited in place.
        /// </summary>
        private ProvidedModpackInfoWrapper[] _modpacks;
        /// <summary>
        /// Session of the last finished load, null when that load failed or timed out. Its
        /// PageIndex is zero-based, and its navigation methods start the following loads.
        /// </summary>
        private IModpackProviderBrowsingSession _session;
        private IModpackProvider _provider;

        /// <summary>
        /// Token source of the newest LoadPage. StopLoading swaps in a new one and cancels the old
        /// one, which is how a running load learns it is stale.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        
        /// <summary>
        /// Hand while a clickable bar entry is hovered, otherwise null. Exposed through
        /// PredicatedCursor and reset at every load.
        /// </summary>
        private Cursor cursor;
        
        /// <summary>
        /// 一個項目的高度。
        /// </summary>
        private float itemHeight;

        /// <summary>
        /// 一個項目的標題高度。
        /// </summary>
        private float itemTitleHeight;

        /// <summary>
        /// 一個項目的敘述的高度。
        /// </summary>
        private float itemDescriptionHeight;

        /// <summary>
        /// 一個頁數文字的高度。
        /// </summary>
        private float pageNumberHeight;

        /// <summary>
        /// 一個頁數文字的寬度。
        /// </summary>
        private float pageNumberWidth;

        /// <summary>
        /// 分頁區塊每個文字項目的寬度。
        /// </summary>
        private float[] pageNumberWidthPerNumber;

        /// <summary>
        /// 正在讀取的中途。
        /// </summary>
        private bool loading;

        /// <summary>
        /// 目前被選擇的項目的位置。
        /// </summary>
        private int selectedIndex;

        /// <summary>
        /// 目前被選擇的頁數的位置。
        /// </summary>
        private int selectedPageIndex;

        /// <summary>
        /// 目前在視窗中的分頁最前面的頁數。
        /// </summary>
        private int currentMinPageIndex;

        /// <summary>
        /// 目前在視窗中的分頁最後面的頁數。
        /// </summary>
        private int currentMaxPageIndex;

        /// <summary>
        /// Set by a press inside the content area and cleared by the next release, so only a press
        /// that began inside can click.
        /// </summary>
        private bool isPressed;

        private IModpackCategory category;
        /// <summary>
        /// Updated only when a DoSearch load completes, so a superseded search does not replace the
        /// text that the Provider and Category setters and re-enabling reuse.
        /// </summary>
        private string searchString;

        public IModpackProvider Provider
        {
            get => _provider;
            set
            {
                // Assigning a different provider reruns the current search against it; assigning
                // the same instance does nothing.
                if (_provider == value)
                    return;
                _provider = value;
                DoSearch(searchString);
            }
        }

        public IModpackCategory Category
        {
            get => category;
            set
            {
                // Same pattern as Provider: a different category reloads using the last completed
                // search text.
                if (category == value)
                    return;
                category = value;
                DoSearch(searchString);
            }
        }

        /// <summary>
        /// Background of a row; the hovered row (selectedIndex) uses ItemBackHoveredBrush instead.
        /// A row brush that is not a solid color with full alpha makes that row draw its text with
        /// grayscale antialiasing.
        /// </summary>
        public D2D1Brush ItemBackBrush { get; set; }

        public D2D1Brush ItemBackHoveredBrush { get; set; }

        public D2D1Brush ItemForeBrush { get; set; }

        public D2D1Brush ItemForeDescriptionBrush { get; set; }

        /// <summary>
        /// Fills the icon square while a row has no icon; the question mark on it is drawn with
        /// BackBrush.
        /// </summary>
        public D2D1Brush ItemImageNothingBrush { get; set; } 

        /// <summary>
        /// Default color of bar entries. The current page uses NaviBarSelectedForeBrush in bold,
        /// and the hovered clickable entry uses NaviBarHoveredForeBrush.
        /// </summary>
        public D2D1Brush NaviBarForeBrush { get; set; }

        public D2D1Brush NaviBarSelectedForeBrush { get; set; }

        public D2D1Brush NaviBarHoveredForeBrush { get; set; }

        /// <summary>
        /// Read by the host to choose the pointer cursor; it changes only in OnMouseMove and
        /// LoadPage.
        /// </summary>
        public Cursor PredicatedCursor => cursor;

        public delegate void ModpackEventHandler(object sender, ModpackEventArgs e);

        /// <summary>
        /// Raised from OnMouseUp when a left press and release happen while a row is hovered, no
        /// bar entry is hovered, and no load is running.
        /// </summary>
        public event ModpackEventHandler ItemClicked;

        /// <summary>
        /// Builds the text formats once and measures the fixed row and bar heights that layout,
        /// drawing and hit testing all share.
        /// </summary>
        public OnlineModpackBrowser(IRenderer renderer) : base(renderer)
        {
            ILocalizationProvider lang = LocalizationProviders.GetCurrentProvider();
            DWriteFactory factory = StaticResources.writeFactory;
            string fontFamilyName = StaticResources.CaptionFontFamilyName;
            DWriteTextFormat modpackTitleFormat = factory.CreateTextFormat(fontFamilyName, 16F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat modpackDescriptionFormat = factory.CreateTextFormat(fontFamilyName, 14F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormat = factory.CreateTextFormat(fontFamilyName, 15F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormatBold = factory.CreateTextFormat(fontFamilyName, 15F, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat loadingFormat = factory.CreateTextFormat(fontFamilyName, 24F, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat questionMarkFormat = factory.CreateTextFormat(fontFamilyName, QuestionMarkFontSize, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            modpackTitleFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            modpackDescriptionFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            pageNumberFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            pageNumberFormatBold.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            loadingFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            questionMarkFormat.WordWrapping = DWriteWordWrapping.NoWrap;

            // The sample "Ty" covers ascender and descender, so the measured height fits any
            // single title line. The description sample has two lines, so each row leaves room for
            // two description lines.
            float modpackTitleLayoutSizeY = itemTitleHeight = GraphicsUtils.MeasureTextHeight("Ty", modpackTitleFormat);
            float modpackDescriptionLayoutSizeY = itemDescriptionHeight = GraphicsUtils.MeasureTextHeight("Ty\r\nTy", modpackDescriptionFormat);
            // Rows are at least tall enough for the icon plus one gap above and one below (48 + 12
            // = 60), and taller text makes them taller. For example, text heights 21 and 38 give
            // max(60, 71) = 71.
            itemHeight = Math.Max(ItemIconHeight + (ItemGap * 2), modpackTitleLayoutSizeY + modpackDescriptionLayoutSizeY + (ItemGap * 2));

            // The sample holds every character the bar can show (arrows, dots and digits), so the
            // one height fits each slot.
            pageNumberHeight = GraphicsUtils.MeasureTextHeight("<...0123456789...>", pageNumberFormat);

            _modpackTitleFormat = modpackTitleFormat;
            _modpackDescriptionFormat = modpackDescriptionFormat;
            _pageNumberFormat = pageNumberFormat;
            _pageNumberFormatBold = pageNumberFormatBold;
            // Created with no size limits. RenderContent sets MaxWidth and MaxHeight to the
            // content rectangle each frame, so the centered text lands in the middle.
            _loadingStringLayout = factory.CreateTextLayout(lang["modpack_browser.loading"], loadingFormat, float.PositiveInfinity, float.PositiveInfinity);
            unsafe
            {
                // The layout is built from a pointer and a length of one, so the single character
                // lives on the stack inside the unsafe block.
                char questionMarkChar = '?';
                _questionMarkLayout = factory.CreateTextLayout(&questionMarkChar, 1, questionMarkFormat, ItemIconHeight, ItemIconHeight);
            }
            // Only the formats behind the two prebuilt layouts are released now. The other four
            // are used on every frame and are released in DisposeCore.
            loadingFormat.Dispose();
            questionMarkFormat.Dispose();
            ScrollBarType = ScrollBarType.AutoVertial;
        }

        /// <summary>
        /// Drops the shown page and supersedes any running load. Interlocked.Exchange hands the old
        /// array and the old token source to exactly one caller. Wrappers are unhooked before
        /// disposal so a late icon no longer triggers a redraw, and disposing them cancels their
        /// downloads. Passing null, as DisposeCore does, leaves no token source behind.
        /// </summary>
        public void StopLoading(CancellationTokenSource newTokenSource)
        {
            var lastModpacks = Interlocked.Exchange(ref _modpacks, null);
            if (lastModpacks is not null)
            {
                for (int i = 0, length = lastModpacks.Length; i < length; i++)
                {
                    ProvidedModpackInfoWrapper wrapper = lastModpacks[i];
                    wrapper.IconLoaded -= ModpackWrapper_IconLoaded;
                    wrapper.Dispose();
                }
            }
            if(Interlocked.Exchange(ref _tokenSource, newTokenSource) is not CancellationTokenSource lastSource)
            {
                return;
            }
            lastSource.Cancel(true);
            lastSource.Dispose();
        }

        /// <summary>
        /// Runs on an icon download task, not on the UI thread. It only asks for a redraw;
        /// RenderContent picks up the bitmap through Icon.
        /// </summary>
        private void ModpackWrapper_IconLoaded(object sender, EventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Re-enabling reloads with the last completed search, because DoSearch ignores requests
        /// while the control is disabled. Disabling keeps the current page.
        /// </summary>
        protected override void OnEnableChanged(bool enable)
        {
            base.OnEnableChanged(enable);
            if (!enable)
            {
                return;
            }
            DoSearch(searchString);
        }

        /// <summary>
        /// Starts a load of search results for searchString. The category field is read only when
        /// the provider call runs on the background task, and the text is stored only by the
        /// success callback.
        /// </summary>
        public void DoSearch(string searchString)
        {
            if(!Enabled)
            {
                return;
            }
            LoadPage(p => p.GetModpacksAsync(category, searchString), () => this.searchString = searchString);
        }

        /// <summary>
        /// Shared entry point for every load. It reads the provider once, cancels the previous load
        /// through StopLoading, clears the hover and cursor, and shows the loading text on an empty
        /// surface. It then runs the fetch on a long-running task. sessionFunc decides which page
        /// is fetched: either a search, or a navigation call on the current session that ignores
        /// its provider argument.
        /// </summary>
        private void LoadPage(Func<IModpackProvider, Task<IModpackProviderBrowsingSession>> sessionFunc, Action whenLoadedSuccessfully = null)
        {
            IModpackProvider provider = _provider;
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            StopLoading(tokenSource);
            cursor = null;
            selectedIndex = -1;
            loading = true;
            SurfaceSize = Point.Empty;
            Update();
            CancellationToken token = tokenSource.Token;
            // The token cancels the task if it has not started yet. Once it is running, the task
            // checks the token and drops its results when a newer LoadPage has started.
            _ = Task.Factory.StartNew(() => {
                // Blocks this worker for at most 15 seconds. A timeout or an error yields null,
                // and the page then shows as empty.
                IModpackProviderBrowsingSession session = LoadPage(provider, sessionFunc);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Published before the bar fields and wrappers. RenderContent and OnMouseMove read
                // these fields without locks.
                _session = session;
                int length;
                if (session is not null)
                {
                    // The bar works with 1-based page numbers, so one is added to the session's
                    // zero-based PageIndex.
                    int currentPageIndexPlusOne = session.PageIndex + 1;
                    int pageCount = session.PageCount;
                    // The middle run starts as up to four pages on each side of the current page,
                    // clamped to 1..pageCount. It is then narrowed to at most five numbers by
                    // trimming the longer side, or both sides when they are balanced. Example: 20
                    // pages with current page 10 gives 6..14 (length 8); both deltas are 4, so 2
                    // come off each side, leaving 8..12. Current page 2 gives 1..6; the right side
                    // is longer, so it loses 1, leaving 1..5.
                    int midLeft = Math.Max(1, currentPageIndexPlusOne - 4);
                    int midRight = Math.Min(pageCount, currentPageIndexPlusOne + 4);
                    int midLength = midRight - midLeft;
                    if(midLength > 4)
                    {
                        int midLeftDelta = currentPageIndexPlusOne - midLeft;
                        int midRightDelta = midRight - currentPageIndexPlusOne;
                        if (midLeftDelta > midRightDelta)
                        {
                            midLeft += midLength - 4;
                        }
                        else if (midLeftDelta < midRightDelta)
                        {
                            midRight -= midLength - 4;
                        }
                        else
                        {
                            int ajusted = (midLength - 4) / 2;
                            midLeft += ajusted;
                            midRight -= ajusted + (midLength % 2);
                        }
                    }
                    // Stored for RenderContent and OnMouseMove, which rebuild the same slot order
                    // from these two numbers.
                    currentMinPageIndex = midLeft;
                    currentMaxPageIndex = midRight;
                    float totalWidthOfPageNumber = 0;
                    // Left slots are "<", "1", "..." in that order, as many as midLeft allows up
                    // to 3: midLeft 1 keeps only "<", and midLeft 2 adds "1". Right slots mirror
                    // this from the end: ">", the last page number, "...". With 20 pages and 8..12
                    // in the middle, that is 3 + 5 + 3 = 11 slots.
                    int leftCount = midLeft > 3 ? 3 : midLeft;
                    int rightCount = pageCount - midRight + 1;
                    rightCount = rightCount > 3 ? 3 : rightCount;
                    int widthCount = midRight - midLeft + 1 + leftCount + rightCount;
                    float[] widths = pageNumberWidthPerNumber;
                    // The width array is reused when the slot count matches and replaced
                    // otherwise. Its length is the slot count that the other methods iterate over.
                    if (widths is null || widths.Length != widthCount)
                    {
                        pageNumberWidthPerNumber = widths = new float[widthCount];
                    }
                    int i = 0;
                    for (; i < leftCount; i++)
                    {
                        string tempString;
                        switch (i)
                        {
                            case 0:
                                tempString = "<";
                                break;
                            case 1:
                                tempString = "1";
                                break;
                            case 2:
                                tempString = "...";
                                break;
                            default:
                                tempString = string.Empty;
                                break;
                        }
                        // Each width is rounded up, and one gap is added after it in the running
                        // total.
                        float tempWidth = widths[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(tempString, _pageNumberFormat));
                        totalWidthOfPageNumber += tempWidth + PageNumberGap;
                    }
                    for (int j = midLeft; j <= midRight; j++)
                    {
                        // The current page is measured in bold because RenderContent draws it in
                        // bold.
                        float tempWidth = widths[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(j.ToString(), 
                            j == currentPageIndexPlusOne ? _pageNumberFormatBold : _pageNumberFormat));
                        totalWidthOfPageNumber += tempWidth + PageNumberGap;
                        i++;
                    }
                    for (; i < widthCount; i++)
                    {
                        string tempString;
                        // Right slots are picked by their distance from the end, so the last slot
                        // is ">" and, when there are two or more right slots, the one before it is
                        // the page count.
                        switch (widthCount - i - 1)
                        {
                            case 0:
                                tempString = ">";
                                break;
                            case 1:
                                tempString = pageCount.ToString();
                                break;
                            case 2:
                                tempString = "...";
                                break;
                            default:
                                tempString = string.Empty;
                                break;
                        }
                        float tempWidth = widths[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(tempString, _pageNumberFormat));
                        totalWidthOfPageNumber += tempWidth + PageNumberGap;
                    }
                    // No gap follows the last slot. For example, slot widths 8, 8 and 14 sum to
                    // 30; adding three gaps of 6 gives 48, and removing one gap gives 42.
                    totalWidthOfPageNumber -= PageNumberGap;
                    pageNumberWidth = totalWidthOfPageNumber;
                    IProvidedModpackInfo[] modpacks = session.Modpacks;
                    int modpacksLength = modpacks.Length;
                    // A result with no modpacks shares Array.Empty, so the page shows the bar and
                    // no rows.
                    ProvidedModpackInfoWrapper[] wrappers = modpacksLength > 0 ? new ProvidedModpackInfoWrapper[modpacksLength] : 
                        Array.Empty<ProvidedModpackInfoWrapper>();
                    // Each wrapper starts its own icon download right away, using the provider's
                    // HttpClient and this renderer's device context. IconLoaded triggers a repaint
                    // as each icon arrives.
                    var context = Renderer.GetDeviceContext();
                    HttpClient client = provider.HttpClient;
                    for (i = 0; i < modpacksLength; i++)
                    {
                        ProvidedModpackInfoWrapper wrapper = new ProvidedModpackInfoWrapper(modpacks[i]);
                        wrapper.IconLoaded += ModpackWrapper_IconLoaded;
                        wrapper.LoadIconAsync(client, context);
                        wrappers[i] = wrapper;
                    }
                    // If a newer load began while the wrappers were being created, they are
                    // unhooked and disposed here instead of published. Disposing them also cancels
                    // their downloads.
                    if (token.IsCancellationRequested)
                    {
                        for (i = 0; i < modpacksLength; i++)
                        {
                            wrappers[i].IconLoaded -= ModpackWrapper_IconLoaded;
                            wrappers[i].Dispose();
                        }
                        return;
                    }
                    _modpacks = wrappers;
                    length = wrappers.Length;
                }
                else
                {
                    _modpacks = Array.Empty<ProvidedModpackInfoWrapper>();
                    length = 0;
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Surface height is each row with its gap above, two more gaps, the bar line, and
                // a final gap. For example, 3 rows of 64 with gap 6 and bar height 20 give 3*70 +
                // 12 + 20 + 6 = 248.
                float surfaceHeight = length * (ItemGap + itemHeight) + (ItemGap * 2) + pageNumberHeight + ItemGap;
                // Rounds up to a whole number. Below 32768, subtracting from 32768 and truncating
                // gives the ceiling: 248.3 becomes 32768 - 32519 = 249. Larger values add just
                // under one and are then truncated.
                SurfaceSize = new Point(0, !(surfaceHeight > 32768f) ? (32768 - (int)(32768f - surfaceHeight)) : (int)(surfaceHeight + 0.999999f));
                // The view returns to the top before the callback runs and before loading is
                // cleared, so the first frame of the new page starts at its first row.
                ScrollToStart();
                whenLoadedSuccessfully?.Invoke();
                loading = false;
                Update();
            }, tokenSource.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, 
                TaskScheduler.Default).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs sessionFunc and waits up to 15 seconds for its session. An exception (including the
        /// AggregateException from a faulted task), a timeout or a null result makes it return
        /// null, which LoadPage shows as an empty page.
        /// </summary>
        private IModpackProviderBrowsingSession LoadPage(IModpackProvider provider,
            Func<IModpackProvider, Task<IModpackProviderBrowsingSession>> sessionFunc)
        {
            using (var source = new CancellationTokenSource())
            {
                try
                {
                    var task = sessionFunc(provider);
                    if (task.Wait(15000, source.Token) && task.Result is IModpackProviderBrowsingSession session)
                    {
                        source.Dispose();
                        return session;
                    }
                }
                catch (Exception)
                {
                }
                source.Cancel(true);
                return null;
            }
        }

        /// <summary>
        /// Marks the whole content area dirty and repaints all of it. While a load runs it draws
        /// the loading text; otherwise it draws only the rows inside the viewport, plus the bar
        /// once the last row is in view.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush backBrush = BackBrush;
            D2D1Brush foreBrush = ItemForeBrush;
            D2D1Brush nothingBrush = ItemImageNothingBrush;
            Rect rect = ContentBounds;
            collector.MarkAsDirty(rect);
            GraphicsUtils.ClearAndFill(context, backBrush, in StaticResources.clearDCColor, false);
            // ClearType needs an opaque background. So when ClearType is on and the back brush is
            // not a solid color with full alpha, text uses grayscale antialiasing for this frame
            // and switches back to ClearType at the end.
            bool useAliased = StaticResources.enableClearType &&
                              backBrush is not D2D1SolidColorBrush { Color.A: >= 1F };
            if (useAliased)
            {
                context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
            }
            if (loading)
            {
                DWriteTextLayout loadingLayout = _loadingStringLayout;
                // The layout is resized to the content rectangle each frame, and its centered
                // alignment places the text in the middle.
                loadingLayout.MaxWidth = rect.Width;
                loadingLayout.MaxHeight = rect.Height;
                context.DrawTextLayout(rect.Location, loadingLayout, foreBrush, D2D1DrawTextOptions.None);
            }
            else
            {
                ProvidedModpackInfoWrapper[] modpacks = _modpacks;
                int modpacksCount = modpacks?.Length ?? 0;
                if (modpacksCount > 0)
                {
                    D2D1Brush itemBackBrush = ItemBackBrush;
                    D2D1Brush itemBackHoveredBrush = ItemBackHoveredBrush;
                    D2D1Brush itemDescriptionBrush = ItemForeDescriptionBrush;

                    D2D1Brush naviBarForeBrush = NaviBarForeBrush;
                    D2D1Brush naviBarHoveredForeBrush = NaviBarHoveredForeBrush;
                    D2D1Brush naviBarSelectedForeBrush = NaviBarSelectedForeBrush;

                    DWriteTextFormat titleFormat = _modpackTitleFormat;
                    DWriteTextFormat descriptionFormat = _modpackDescriptionFormat;
                    DWriteTextFormat pageNumberFormat = _pageNumberFormat;
                    DWriteTextFormat pageNumberFormatBold = _pageNumberFormatBold;
                    DWriteTextLayout questionMarkLayout = _questionMarkLayout;

                    float viewportY = (float)ViewportPoint.Y;

                    float itemHeight = this.itemHeight, itemTitleHeight = this.itemTitleHeight, itemDescriptionHeight = this.itemDescriptionHeight;
                    float totalItemHeight = ItemGap + itemHeight;

                    // Finds the first and last visible rows from the scroll offset. The first is
                    // floored: below 32768, adding and then removing 32768 truncates downward, so
                    // 2.7 gives 2; negative values subtract one after truncating. The last is
                    // rounded up the same way as the surface height, so 5.2 gives 6.
                    float firstIndexValue = viewportY / totalItemHeight;
                    int firstPerRenderIndex = !(firstIndexValue < 32768f) ? (int)firstIndexValue :
                        !(firstIndexValue < 0f) ? (int)(firstIndexValue + 32768f) - 32768 : (int)firstIndexValue - 1;
                    float lastIndexValue = (viewportY + Size.Height) / totalItemHeight;
                    int lastPerRenderIndex = !(lastIndexValue > 32768f) ? 32768 - (int)(32768f - lastIndexValue) : (int)(lastIndexValue + 0.999999f);

                    float tempX = rect.X + 3;
                    // Top of the first visible row's slot in control coordinates. It lies above
                    // rect.Y when that row is partly scrolled out.
                    float tempY = rect.Y + unchecked(firstPerRenderIndex * totalItemHeight - viewportY);
                    float width = rect.Right - 3;


                    int i;

                    for (i = firstPerRenderIndex; i <= lastPerRenderIndex && i < modpacksCount; i++)
                    {
                        tempY += ItemGap;
                        D2D1Brush itemBrush = i == selectedIndex ? itemBackHoveredBrush : itemBackBrush;
                        // A row switches to grayscale only if the frame did not already do so, and
                        // it switches back to ClearType after the row is drawn.
                        bool itemUseAliased = !useAliased && StaticResources.enableClearType && itemBrush is not D2D1SolidColorBrush { Color.A: >= 1F };
                        if (itemUseAliased)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.Grayscale;
                        }
                        // Rows span from 3 inside the left edge to 3 inside the right edge. The
                        // clip keeps the icon and text inside the row.
                        RectF itemRect = new RectF(tempX, tempY, 
                            width, tempY + itemHeight);
                        context.PushAxisAlignedClip(itemRect, D2D1AntialiasMode.Aliased);
                        GraphicsUtils.ClearAndFill(context, itemBrush, in StaticResources.clearDCColor, false);
                        ProvidedModpackInfoWrapper modpackInfo = modpacks[i];
                        D2D1Bitmap icon = modpackInfo.Icon;
                        // The icon sits one ItemGap below the row top, matching the minimum row
                        // height of icon plus two gaps.
                        RectF iconRect = RectF.FromXYWH(tempX, tempY + ItemGap, ItemIconHeight, ItemIconHeight);
                        if (icon is not null)
                        {
                            context.DrawBitmap(icon, iconRect, 1.0F, D2D1InterpolationMode.Linear);
                        } else
                        {
                            context.FillRectangle(iconRect, nothingBrush);
                            // Without an icon, the row shows a filled square with a "?" centered
                            // in it by the prebuilt icon-sized layout.
                            context.DrawTextLayout(iconRect.Location, questionMarkLayout, backBrush, 
                                D2D1DrawTextOptions.None);
                        }

                        float contentX = iconRect.Right + ItemGap;
                        float contentY = iconRect.Top;
                        // The title takes one measured line to the right of the icon. The
                        // description gets its measured two-line height, starting 3 below the
                        // title, and is clipped to that box.
                        RectF contentRect = new RectF(contentX, contentY, width, contentY + itemTitleHeight);
                        context.DrawText(modpackInfo.Name, titleFormat, contentRect, foreBrush, D2D1DrawTextOptions.None);

                        contentRect.Y = contentRect.Bottom + 3;
                        contentRect.Bottom += itemDescriptionHeight + 3;
                        context.DrawText(modpackInfo.Description, descriptionFormat, contentRect, itemDescriptionBrush, D2D1DrawTextOptions.Clip);
                        context.PopAxisAlignedClip();
                        tempY += itemHeight;
                        if (itemUseAliased)
                        {
                            context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
                        }
                    }

                    IModpackProviderBrowsingSession session = _session;
                    // The loop reaches modpacksCount only when the last row was drawn. So the bar
                    // appears only when the end of the list is in view and its top is above the
                    // bottom edge.
                    if (i == modpacksCount)
                    {
                        tempY += ItemGap;
                        if (tempY < rect.Bottom && session is not null)
                        {
                            int currentPageIndex = session.PageIndex + 1;

                            int selectedPageIndex = this.selectedPageIndex;
                            int leftPageIndex = currentMinPageIndex;
                            int rightPageIndex = currentMaxPageIndex;
                            int pageCount = session.PageCount;

                            float[] widths = pageNumberWidthPerNumber;
                            // The bar is right aligned: it starts its total width plus 6 to the
                            // left of rect.Right. Each slot's rectangle is its stored width plus
                            // one gap, so positions match the widths measured in LoadPage.
                            float tempX2 = width - pageNumberWidth - 3;
                            float tempHeight = pageNumberHeight;

                            // Slot counts are rebuilt from currentMinPageIndex exactly as in
                            // LoadPage. The right slots are whatever remains of the widths array.
                            int leftCount = leftPageIndex > 3 ? 3 : leftPageIndex;
                            int elementNumber;
                            int widthsLength = widths.Length;
                            for (elementNumber = 0; elementNumber < leftCount; elementNumber++)
                            {
                                int tempValue;
                                string tempString;
                                switch (elementNumber)
                                {
                                    case 0:
                                        tempValue = NavigateBarSpecialNumber_Back;
                                        tempString = "<";
                                        break;
                                    case 1:
                                        tempValue = NavigateBarSpecialNumber_Home;
                                        tempString = "1";
                                        break;
                                    case 2:
                                        tempValue = -1;
                                        tempString = "...";
                                        break;
                                    default:
                                        tempValue = -1;
                                        tempString = string.Empty;
                                        break;
                                }
                                float tempX3 = tempX2 + widths[elementNumber] + PageNumberGap;
                                DWriteTextFormat tempFormat = pageNumberFormat;
                                // Arrow and end entries use the hovered brush only when they hold
                                // the hovered code. "..." has value -1 and never highlights.
                                D2D1Brush tempBrush = tempValue < -1 && tempValue == selectedPageIndex ?
                                    naviBarHoveredForeBrush : naviBarForeBrush;
                                context.DrawText(tempString, tempFormat, new(tempX2, tempY, tempX3, tempY + tempHeight + 1F), tempBrush, D2D1DrawTextOptions.None);
                                tempX2 = tempX3;
                            }

                            for (int j = leftPageIndex; j <= rightPageIndex; j++)
                            {
                                float tempX3 = tempX2 + widths[elementNumber] + PageNumberGap;

                                DWriteTextFormat tempFormat;
                                D2D1Brush tempBrush;

                                // The current page is bold in the selected brush and is never
                                // drawn as hovered. Other numbers highlight when hovered.
                                if (j == currentPageIndex)
                                {
                                    tempFormat = pageNumberFormatBold;
                                    tempBrush = naviBarSelectedForeBrush;
                                }
                                else
                                {
                                    tempFormat = pageNumberFormat;
                                    if(j == selectedPageIndex)
                                    {
                                        tempBrush = naviBarHoveredForeBrush;
                                    }
                                    else
                                    {
                                        tempBrush = naviBarForeBrush;
                                    }
                                }

                                context.DrawText(j.ToString(), tempFormat, new(tempX2, tempY, tempX3, tempY + tempHeight + 1F), tempBrush, D2D1DrawTextOptions.None);
                                tempX2 = tempX3;
                                elementNumber++;
                            }

                            for (; elementNumber < widthsLength; elementNumber++)
                            {
                                int tempValue;
                                string tempString;
                                switch (widthsLength - elementNumber - 1)
                                {
                                    case 0:
                                        tempValue = NavigateBarSpecialNumber_Forward;
                                        tempString = ">";
                                        break;
                                    case 1:
                                        tempValue = NavigateBarSpecialNumber_End;
                                        tempString = pageCount.ToString();
                                        break;
                                    case 2:
                                        tempValue = -1;
                                        tempString = "...";
                                        break;
                                    default:
                                        tempValue = -1;
                                        tempString = string.Empty;
                                        break;
                                }
                                float tempX3 = tempX2 + widths[elementNumber] + PageNumberGap;
                                DWriteTextFormat tempFormat = pageNumberFormat;
                                D2D1Brush tempBrush = tempValue < -1 && tempValue == selectedPageIndex ?
                                    naviBarHoveredForeBrush : naviBarForeBrush;
                                context.DrawText(tempString, tempFormat, new(tempX2, tempY, tempX3, tempY + tempHeight + 1F), tempBrush, D2D1DrawTextOptions.None);
                                tempX2 = tempX3;
                            }
                        }
                    }
                }
            }

            if (useAliased)
            {
                context.TextAntialiasMode = D2D1TextAntialiasMode.ClearType;
            }
            return true;
        }

        /// <summary>
        /// The arrow buttons scroll by a fixed step of 12, negative for the up button.
        /// </summary>
        protected override void OnScrollBarUpButtonClicked()
        {
            Scrolling(-12);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling(12);
        }

        /// <summary>
        /// Works out which row or bar entry is under the pointer. Every exit path jumps to Next
        /// with -1 for whatever was not hit, so leaving the area or starting a load clears the
        /// hover.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(args);
            if (!Enabled)
            {
                return;
            }
            int newSelectedIndex = -1;
            int newSelectedPageIndex = -1;
            IModpackProviderBrowsingSession session = _session;
            if (loading || session is null)
            {
                goto Next;
            }

            Rect bounds = ContentBounds;
            PointF location = args.Location;
            if (!bounds.Contains(location))
            {
                goto Next;
            }

            int length = _modpacks?.Length ?? 0;
            PointF viewport = ViewportPoint;
            // Converts the pointer to surface coordinates: relative to the content area, with the
            // scroll offset added to Y.
            float actualY = (args.Y + viewport.Y) - bounds.Y;
            float actualX = location.X - bounds.X;
            PointF actual = new PointF(actualX, actualY);
            float itemRealHeight = itemHeight + ItemGap;
            // Each row owns its height plus the gap above it, and a point in that gap selects
            // nothing. For example, with rows of 64 and gap 6 (a slot of 70), Y 150 is row 2, 10
            // into its slot, so row 2 is hovered. Y 142 is only 2 into the slot, still in the gap.
            newSelectedIndex = (int)(actualY / itemRealHeight);
            if (newSelectedIndex < length)
            {
                if (newSelectedIndex > -1 && actualY % itemRealHeight <= ItemGap)
                {
                    newSelectedIndex = -1;
                }
                goto Next;
            }

            // Below the rows only the bar can be hit. Its box is rebuilt from the surface height
            // and the stored total width, ending 6 left of the content edge as it is drawn.
            newSelectedIndex = -1;
            float totalWidthOfPageNumber = pageNumberWidth;
            float currentLineX = bounds.Width - totalWidthOfPageNumber - PageNumberGap;
            float currentLineHeight = pageNumberHeight;
            float currentLineY = SurfaceSize.Y - ItemGap - currentLineHeight;
            RectF tempRect = RectF.FromXYWH(currentLineX, currentLineY, totalWidthOfPageNumber, currentLineHeight);
            if (!tempRect.Contains(actual))
            {
                goto Next;
            }

            float[] widths = pageNumberWidthPerNumber;
            int currentMinIndex = currentMinPageIndex;
            int currentMaxIndex = currentMaxPageIndex;
            int pageCount = session.PageCount;
            int leftCount = currentMinIndex > 3 ? 3 : currentMinIndex;
            int rightCount = pageCount - currentMaxIndex + 1;
            rightCount = rightCount > 3 ? 3 : rightCount;
            float tempX1 = tempRect.X;
            int widthsLength = widths.Length;
            // k walks the page numbers alongside the slot index j. It starts leftCount below the
            // first middle page, so inside the middle run k equals the number shown in slot j.
            int tempIndex = currentMinIndex - leftCount;
            int tempMaxIndex = currentMaxIndex + rightCount;
            int j = 0;
            int k = tempIndex;
            int currentIndex = session.PageIndex + 1;
            for (; j < widthsLength && k <= tempMaxIndex; j++, k++)
            {
                float tempWidth = widths[j];
                RectF tempRect1 = RectF.FromXYWH(tempX1, currentLineY, tempWidth, currentLineHeight);
                if (tempRect1.Contains(actual))
                {
                    // Left slots map by position: "<" to Back, "1" to Home, and "..." to nothing.
                    if (j < leftCount)
                    {
                        switch (j)
                        {
                            case 0:
                                newSelectedPageIndex = NavigateBarSpecialNumber_Back;
                                break;
                            case 1:
                                newSelectedPageIndex = NavigateBarSpecialNumber_Home;
                                break;
                            case 2:
                                newSelectedPageIndex = -1;
                                break;
                        }
                        goto Next;
                    }

                    // Right slots map by distance from the end: the last is Forward, the one
                    // before it is End, and the third from the end is nothing.
                    if (j >= widthsLength - rightCount)
                    {
                        switch (widthsLength - j)
                        {
                            case 1:
                                newSelectedPageIndex = NavigateBarSpecialNumber_Forward;
                                break;
                            case 2:
                                newSelectedPageIndex = NavigateBarSpecialNumber_End;
                                break;
                            case 3:
                                newSelectedPageIndex = -1;
                                break;
                        }
                        goto Next;
                    }

                    // The current page is not clickable, so hovering it sets no code and keeps the
                    // normal cursor.
                    if (k == currentIndex)
                    {
                        newSelectedPageIndex = -1;
                        break;
                    }

                    newSelectedPageIndex = k;
                    break;
                }
                tempX1 = tempRect1.Right + PageNumberGap;
            }

            // State and a redraw change only when the hovered row or entry changes, so moving
            // within one target does no work.
            Next:
            if (selectedPageIndex != newSelectedPageIndex || selectedIndex != newSelectedIndex)
            {
                cursor = newSelectedPageIndex != -1 ? Cursors.Hand : null;
                selectedPageIndex = newSelectedPageIndex;
                selectedIndex = newSelectedIndex;
                Update();
            }
        }

        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(args);
            if (!Enabled)
            {
                return;
            }
            // Only a press inside the content area arms the click that OnMouseUp completes.
            if (ContentBounds.Contains(args.Location))
            {
                isPressed = true;
            }
        }

        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(args);
            if (!Enabled || !isPressed)
            {
                return;
            }

            isPressed = false;
            // Other buttons and clicks during a load are ignored, but the press is still consumed.
            if (args.Button != MouseButtons.Left || loading)
            {
                return;
            }
            var selectedPageIndex = this.selectedPageIndex;
            // A hovered bar code takes precedence. With none, a click on the hovered row raises
            // ItemClicked with that row's wrapper.
            if (selectedPageIndex == -1)
            {
                if (ItemClicked is ModpackEventHandler handler && selectedIndex is int modpackIndex && modpackIndex != -1)
                {
                    ProvidedModpackInfoWrapper wrapper = _modpacks[modpackIndex];
                    handler.Invoke(this, new ModpackEventArgs(wrapper));
                }
            } else
            {
                if (_session is IModpackProviderBrowsingSession session)
                {
                    // Navigation entries load only when they would move the page. Back and Home
                    // need a page before the current one, and Forward and End need one after it.
                    // Otherwise the switch breaks, and the page check below skips them because
                    // their codes are negative.
                    int currentIndex = session.PageIndex;
                    int maxIndex = session.PageCount - 1;
                    switch (selectedPageIndex)
                    {
                        case NavigateBarSpecialNumber_Back:
                            if(currentIndex <= 0)
                            {
                                break;
                            }
                            // Navigation loads go through the current session and pass no success
                            // callback, so the stored search text stays unchanged.
                            LoadPage(_ => session.PreviousPageAsync());
                            return;
                        case NavigateBarSpecialNumber_Forward:
                            if (currentIndex >= maxIndex)
                            {
                                break;
                            }
                            LoadPage(_ => session.NextPageAsync());
                            return;
                        case NavigateBarSpecialNumber_Home:
                            if (currentIndex <= 0)
                            {
                                break;
                            }
                            LoadPage(_ => session.FirstPageAsync());
                            return;
                        case NavigateBarSpecialNumber_End:
                            if (currentIndex >= maxIndex)
                            {
                                break;
                            }
                            LoadPage(_ => session.LastPageAsync());
                            return;
                    }
                    // Page numbers are 1-based on the bar and zero-based in the session, hence the
                    // minus one. Clicking the current page does not reload it.
                    if (selectedPageIndex > -1 && selectedPageIndex - 1 != currentIndex)
                    {
                        LoadPage(_ => session.GoToPageAsync(selectedPageIndex - 1));
                    }
                }
            }
        }

        /// <summary>
        /// Stops any load and disposes the shown wrappers first, then disposes the formats and
        /// layouts built in the constructor.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            StopLoading(null);
            _modpackTitleFormat.Dispose();
            _modpackDescriptionFormat.Dispose();
            _pageNumberFormat.Dispose();
            _pageNumberFormatBold.Dispose();
            _loadingStringLayout.Dispose();
            _questionMarkLayout.Dispose();
        }

        /// <summary>
        /// Carries the clicked row's wrapper. The browser still owns it and disposes it in
        /// StopLoading when the next load starts.
        /// </summary>
        public sealed class ModpackEventArgs : EventArgs
        {
            public ProvidedModpackInfoWrapper Modpack { get; }

            public ModpackEventArgs(ProvidedModpackInfoWrapper modpackInfo)
            {
                Modpack = modpackInfo;
            }
        }

        /// <summary>
        /// Pairs one modpack's data with its downloaded icon. Each wrapper owns a token source that
        /// disposal cancels, which stops an icon download at its next check. A finalizer runs the
        /// same cleanup if Dispose is never called.
        /// </summary>
        public sealed class ProvidedModpackInfoWrapper : IDisposable
        {
            private readonly IProvidedModpackInfo _data;
            private readonly CancellationTokenSource _tokenSource;

            private bool _disposed;

            private D2D1Bitmap _icon;

            public event EventHandler IconLoaded;

            public ProvidedModpackInfoWrapper(IProvidedModpackInfo info)
            {
                _data = info;
                _tokenSource = new CancellationTokenSource();
            }

            public string Name => _data.Name;

            public string Description => _data.Description;

            public IProvidedModpackInfo Data => _data;

            public D2D1Bitmap Icon => _icon;

            /// <summary>
            /// Returns at once; the download and decode run on a long-running task. The icon is
            /// stored and IconLoaded raised on that task only when a bitmap was produced, so a
            /// failed download leaves Icon null and the placeholder shown.
            /// </summary>
            public void LoadIconAsync(HttpClient client, D2D1DeviceContext context)
            {
                string url = _data.IconUrl;
                Task.Factory.StartNew(() =>
                {
                    if(LoadIconCore(client, context, url, _tokenSource.Token) is not D2D1Bitmap icon)
                    {
                        return;
                    }
                    _icon = icon;
                    IconLoaded?.Invoke(this, EventArgs.Empty);
                }, TaskCreationOptions.LongRunning);
            }

            /// <summary>
            /// Blocking sequence run on the icon task: fetch, read, decode, then load through the
            /// device context. Each stage returns null on an error, a timeout, a non-success
            /// status, empty data or cancellation.
            /// </summary>
            private static D2D1Bitmap LoadIconCore(HttpClient client, D2D1DeviceContext context, string iconUrl,
                CancellationToken token)
            {
                HttpResponseMessage response;
                try
                {
                    var messageTask = client.GetAsync(iconUrl);
                    // Waits at most 15 seconds. Cancellation makes Wait throw
                    // OperationCanceledException, which the catch below treats as a failure.
                    if (!messageTask.Wait(15000, token) || !messageTask.IsCompleted)
                    {
                        return null;
                    }
                    response = messageTask.Result;
                }
                catch (Exception)
                {
                    return null;
                }
                if (token.IsCancellationRequested || response is null || !response.IsSuccessStatusCode)
                {
                    return null;
                }
                var content = response.Content;
                byte[] data;
                try
                {
                    var readTask = content.ReadAsByteArrayAsync();
                    // This wait has no timeout, so only cancellation ends a stalled read early.
                    readTask.Wait(token);
                    data = readTask.Result;
                }
                catch (Exception)
                {
                    content.Dispose();
                    response.Dispose();
                    return null;
                }
                content.Dispose();
                response.Dispose();
                if (token.IsCancellationRequested || data is null || data.Length <= 0)
                {
                    return null;
                }
                // A GDI+ image decoded from a stream needs that stream open for the image's
                // lifetime, so the stream is closed only on the failure paths.
                var stream = new MemoryStream(data, false);
                Image image;
                try
                {
                    image = Image.FromStream(stream);
                }
                catch (Exception)
                {
                    stream.Close();
                    return null;
                }
                if (image is null || token.IsCancellationRequested)
                {
                    stream.Close();
                    return null;
                }
                // An image that is not a Bitmap, such as a metafile, is copied into a new Bitmap
                // and the original is released.
                Bitmap bitmap = image as Bitmap;
                if (bitmap is null)
                {
                    bitmap = new Bitmap(image);
                    image.Dispose();
                }
                // The device context may have been disposed while the download ran, and
                // cancellation may have come in meanwhile; in either case nothing is loaded.
                if(context.IsDisposed || token.IsCancellationRequested)
                {
                    bitmap.Dispose();
                    stream.Close();
                    return null;
                }
                return context.LoadBitmap(bitmap);
            }

            public bool IsDisposed => _disposed;

            ~ProvidedModpackInfoWrapper()
            {
                DisposeCore();
            }

            public void Dispose()
            {
                DisposeCore();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Repeated calls do nothing because of the flag. Cancelling before disposing the
            /// source lets a running download see the token and stop.
            /// </summary>
            private void DisposeCore()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _tokenSource.Cancel();
                _tokenSource.Dispose();
                DisposeUtils.SwapDispose(ref _icon, null);
            }
        }
    }
}
