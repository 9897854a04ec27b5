/*
 * Shows a scrollable, paged list of modpacks from a pluggable provider, drawn with Direct2D and
 * DirectWrite, with a numbered pager row under the last item. Setting Provider or Category,
 * re-enabling the control, or calling DoSearch goes through LoadPage. LoadPage cancels the
 * previous load, shows a loading text and fetches the page on a background task; the per-load
 * CancellationTokenSource in _tokenSource decides which task may publish its results. Each result
 * is wrapped in ProvidedModpackInfoWrapper, which downloads its own icon and raises IconLoaded to
 * trigger a redraw. Mouse moves record the hovered item or pager slot, and mouse up either raises
 * ItemClicked or loads another page of the same browsing session.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Graphics.Native.WIC;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Threading;
using LorriVo.Common.Windows.Helpers;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Servers.Modpacks;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed class OnlineModpackBrowser : ScrollableElementBase, IMouseEvents, ICursorPredicator
    {
        public delegate void ModpackEventHandler(object sender, ModpackEventArgs e);

        /// <summary>
        /// Theme keys in the same order as the brushes in _brushes: 0 back, 1 back.disabled, 2
        /// border, 3 item.back, 4 item.back.hovered, 5 item.fore, 6 item.fore.description, 7
        /// item.image.nothing, 8 navibar.fore, 9 navibar.fore.hovered, 10 navibar.fore.selected.
        /// RenderContent and the Get*Brush overrides pick brushes by these indices, so reordering
        /// this list changes which part gets which colour.
        /// </summary>
        private static readonly string[] _brushNames =
        {
            "back", "back.disabled", "border",
            "item.back", "item.back.hovered", "item.fore", "item.fore.description", "item.image.nothing",
            "navibar.fore", "navibar.fore.hovered", "navibar.fore.selected"
        };

        /// <summary>
        /// Wrappers for the page on screen. The field is null after StopLoading and an empty array
        /// when no session came back. The loading task replaces the whole array rather than editing
        /// it, so readers take a local copy first.
        /// </summary>
        private ProvidedModpackInfoWrapper[] _modpacks;
        /// <summary>
        /// Session of the last loaded page. Pager drawing, hit testing and navigation read its
        /// zero-based PageIndex and its PageCount.
        /// </summary>
        private IModpackProviderBrowsingSession _session;
        private IModpackProvider _provider;
        private IModpackCategory category;
        /// <summary>
        /// Last search text whose load ran to the end. Only LoadPage's completion callback writes
        /// it, so Provider, Category and re-enabling repeat that search.
        /// </summary>
        private string searchString;
        private DWriteTextFormat _modpackTitleFormat;
        private DWriteTextFormat _modpackDescriptionFormat;
        private DWriteTextFormat _pageNumberFormat;
        private DWriteTextFormat _pageNumberFormatBold;
        /// <summary>
        /// Localised loading text, centred in the content area while a load is running.
        /// </summary>
        private DWriteTextLayout _loadingStringLayout;
        /// <summary>
        /// Centred '?' drawn over the placeholder square of an item that has no icon.
        /// </summary>
        private DWriteTextLayout _questionMarkLayout;
        /// <summary>
        /// Row height of one item without its 6-pixel gap. It is written with Interlocked because
        /// the loading task reads it.
        /// </summary>
        private float itemHeight;
        private float itemTitleHeight;
        private float itemDescriptionHeight;
        private float pageNumberHeight;
        /// <summary>
        /// Token source of the newest load. A loading task publishes results only while this field
        /// still holds the source it was started with, so any later LoadPage or StopLoading
        /// supersedes it.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        private bool loading;
        private bool isPressed;
        /// <summary>
        /// Index into _modpacks of the hovered item, or -1 when the pointer is over a gap, the
        /// pager or nothing.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Hovered pager slot: a 1-based page number, or -2 previous, -3 next, -4 first page, -5
        /// last page, and -1 for none, the current page or an ellipsis.
        /// </summary>
        private int selectedPageIndex = -1;
        /// <summary>
        /// First and last 1-based page numbers shown as numbered slots, between the '&lt;', '1',
        /// '...' prefix and the '...', last page, '&gt;' postfix.
        /// </summary>
        private int currentMinPageIndex;
        private int currentMaxPageIndex;
        /// <summary>
        /// Whole pager width and each slot's width from left to right, prefix first. The loading
        /// task computes them, and RenderContent and OnMouseMove both use them so drawing and hit
        /// testing line up.
        /// </summary>
        private float pageNumberWidth;
        private float[] pageNumberWidthPerNumber;
        /// <summary>
        /// Hand while a clickable pager slot is hovered, otherwise null; exposed through
        /// PredicatedCursor.
        /// </summary>
        private Cursor cursor;

        private readonly D2D1Brush[] _brushes = new D2D1Brush[11];

        public event ModpackEventHandler ItemClicked;

        public Cursor PredicatedCursor => cursor;

        public IModpackProvider Provider
        {
            get
            {
                return _provider;
            }
            set
            {
                if (_provider != value)
                {
                    _provider = value;
                    // Reloads with the last completed search text. DoSearch returns at once while
                    // the control is disabled.
                    DoSearch(searchString);
                }
            }
        }

        public IModpackCategory Category
        {
            get
            {
                return category;
            }
            set
            {
                if (category != value)
                {
                    category = value;
                    // Same reload as the Provider setter, keeping the current search text.
                    DoSearch(searchString);
                }
            }
        }

        public OnlineModpackBrowser(IRenderer renderer) : base(renderer, "app.modpackBrowser")
        {
            ScrollBarType = ScrollBarType.AutoVertial;
        }

        protected override unsafe void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            string[] brushNames = _brushNames;
            string themePrefix = ThemePrefix;
            // Each brush name is the theme prefix, a dot and a key from _brushNames. A found brush
            // is cloned when CloneOrNull allows it; otherwise the provider's own instance is kept.
            // A missing brush leaves null in its slot. SwapDispose stores the new brush in place
            // of the old one.
            for (int i = 0; i < 11; i++)
            {
                ref D2D1Brush brushRef = ref _brushes[i];
                string brushName = string.Concat(themePrefix, ".", brushNames[i]);
                D2D1Brush newBrush;
                if (!provider.TryGetBrush(brushName, out D2D1Brush brush))
                {
                    newBrush = null;
                }
                else
                {
                    newBrush = brush.CloneOrNull() ?? brush;
                }
                DisposeHelper.SwapDispose(ref brushRef, newBrush);
            }
            DWriteFactory dWriteFactory = SharedResources.DWriteFactory;
            string fontName = provider.FontName;
            // Titles use size 16 without wrapping. Descriptions use size 14 with emergency breaks,
            // so a long word still wraps. Pager numbers use size 15 in normal and bold. The
            // loading text and the placeholder use size 24.
            DWriteTextFormat textFormat = dWriteFactory.CreateTextFormat(fontName, 16, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat smallTextFormat = dWriteFactory.CreateTextFormat(fontName, 14, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormat = dWriteFactory.CreateTextFormat(fontName, 15, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat pageNumberFormatBold = dWriteFactory.CreateTextFormat(fontName, 15, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat loadingFormat = dWriteFactory.CreateTextFormat(fontName, 24, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            DWriteTextFormat questionMarkFormat = dWriteFactory.CreateTextFormat(fontName, 24, DWriteFontWeight.Bold, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            textFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            smallTextFormat.WordWrapping = DWriteWordWrapping.EmergencyBreak;
            pageNumberFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            pageNumberFormatBold.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            loadingFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            loadingFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.TextAlignment = DWriteTextAlignment.Center;
            questionMarkFormat.ParagraphAlignment = DWriteParagraphAlignment.Center;
            questionMarkFormat.WordWrapping = DWriteWordWrapping.NoWrap;
            // 'Ty' holds a capital and a descender, so its measured height is one full line; the
            // two-line sample sizes the description area to two lines. itemHeight is the larger of
            // 60 and both heights plus 12: a 21 title and a 38 description give 71.
            float height = itemTitleHeight = GraphicsUtils.MeasureTextHeight("Ty", textFormat);
            float height1 = itemDescriptionHeight = GraphicsUtils.MeasureTextHeight("Ty\r\nTy", smallTextFormat);
            Interlocked.Exchange(ref itemHeight, Math.Max(60f, height + height1 + 12f));
            // The sample holds every glyph the pager can draw, so one height fits all slots.
            Interlocked.Exchange(ref pageNumberHeight, GraphicsUtils.MeasureTextHeight("<...0123456789...>", pageNumberFormat));
            // The formats are swapped in with the interlocked helper because RenderContent takes
            // them out of these same fields while it draws.
            DisposeHelper.SwapDisposeInterlocked(ref _modpackTitleFormat, textFormat);
            DisposeHelper.SwapDisposeInterlocked(ref _modpackDescriptionFormat, smallTextFormat);
            DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormat, pageNumberFormat);
            DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormatBold, pageNumberFormatBold);
            // The layout has no bounds here. RenderContent sets its maximum width and height to
            // the content area on each frame, so the centre alignment centres the text in the
            // control.
            DisposeHelper.SwapDisposeInterlocked(ref _loadingStringLayout, dWriteFactory.CreateTextLayout(LocalizationProviders.GetCurrentProvider()["modpack_browser.loading"], loadingFormat, float.PositiveInfinity, float.PositiveInfinity));
            char questionMark = '?';
            // A one-character layout in a 48 by 48 box, the icon size, so the centred '?' fills
            // the placeholder square.
            DisposeHelper.SwapDisposeInterlocked(ref _questionMarkLayout, dWriteFactory.CreateTextLayout(&questionMark, 1u, questionMarkFormat, 48, 48));
            // Only the layouts need these two formats, and a DirectWrite layout keeps its own copy
            // of the format settings, so the formats are released here.
            loadingFormat.Dispose();
            questionMarkFormat.Dispose();
        }

        protected override D2D1Brush GetBackBrush()
        {
            return _brushes[0];
        }

        protected override D2D1Brush GetBackDisabledBrush()
        {
            return _brushes[1];
        }

        protected override D2D1Brush GetBorderBrush()
        {
            return _brushes[2];
        }

        /// <summary>
        /// Drops the current page and installs newTokenSource, cancelling the previous load. Each
        /// handler is removed before its wrapper is disposed, so an icon that finishes late no
        /// longer calls Update. DisposeCore passes null, and then no loading task can publish,
        /// because each task compares _tokenSource with its own source.
        /// </summary>
        public void StopLoading(CancellationTokenSource newTokenSource)
        {
            ProvidedModpackInfoWrapper[] oldModpacks = Interlocked.Exchange(ref _modpacks, null);
            if (oldModpacks != null)
            {
                for (int i = 0, length = oldModpacks.Length; i < length; i++)
                {
                    ProvidedModpackInfoWrapper modpack = oldModpacks[i];
                    modpack.IconLoaded -= ModpackWrapper_IconLoaded;
                    modpack.Dispose();
                }
            }
            CancellationTokenSource oldToken = Interlocked.Exchange(ref _tokenSource, newTokenSource);
            if (oldToken == null)
            {
                return;
            }
            oldToken.Cancel(true);
            oldToken.Dispose();
        }

        /// <summary>
        /// Raised on the icon download task, not the UI thread. Update makes the control redraw,
        /// and RenderContent then reads the wrapper's new Icon.
        /// </summary>
        private void ModpackWrapper_IconLoaded(object sender, EventArgs e)
        {
            Update();
        }

        protected override void OnEnableChanged(bool enable)
        {
            base.OnEnableChanged(enable);
            // Re-enabling repeats the last completed search. DoSearch does nothing while the
            // control is disabled, so Provider or Category changes made in the meantime are only
            // loaded now.
            if (enable)
            {
                DoSearch(searchString);
            }
        }

        public void DoSearch(string searchString)
        {
            if (!Enabled)
            {
                return;
            }
            // The lambda captures the parameter. The field takes the new text only when the load
            // finishes, so searchString keeps naming the search whose load last completed.
            LoadPage((provider) => provider.GetModpacksAsync(category, searchString), () => this.searchString = searchString);
        }

        /// <summary>
        /// Starts a load on a long-running background task. sessionFunc builds the request from the
        /// provider: either a new search or a move within the current session.
        /// whenLoadedSuccessfully runs on that task just before loading is cleared, both when a
        /// session came back and when none did.
        /// </summary>
        private void LoadPage(Func<IModpackProvider, Task<IModpackProviderBrowsingSession>> sessionFunc, Action whenLoadedSuccessfully = null)
        {
            // The provider is read once here, so a later Provider change cannot mix two providers
            // in one load.
            IModpackProvider provider = _provider;
            CancellationTokenSource newTokenSource = new CancellationTokenSource();
            // The previous load is cancelled first, so its task fails the _tokenSource check.
            // Hover state and cursor are reset because the old indices would point into the
            // discarded page. An empty SurfaceSize and Update then show the loading text.
            StopLoading(newTokenSource);
            cursor = null;
            selectedIndex = -1;
            loading = true;
            SurfaceSize = Size.Empty;
            Update();
            Task.Factory.StartNew(() =>
            {
                // Blocks this task for up to 15 seconds. A null result stands for a timeout, a
                // failed request or a null session alike.
                IModpackProviderBrowsingSession session = LoadPage(provider, sessionFunc);
                // A newer LoadPage or StopLoading replaced the token source during the wait, so
                // this result is dropped.
                if (_tokenSource != newTokenSource)
                {
                    return;
                }
                _session = session;
                int length;
                if (session != null)
                {
                    // Page numbers from here on are 1-based; pageIndex is the current page as the
                    // pager shows it.
                    int pageIndex = session.PageIndex + 1;
                    int pageCount = session.PageCount;
                    const int pageToShowAfterSelection = 4;
                    const int firstPageIndex = 1;
                    int maxIndex;
                    // The numbered window starts at four pages either side of the current one and
                    // is clamped to 1..pageCount with sign masks. x & (x >> 31) is x when x is
                    // negative and 0 otherwise, so minIndex becomes max(1, pageIndex - 4) and
                    // maxIndex becomes min(pageCount, pageIndex + 4).
                    int minIndex = pageIndex - pageToShowAfterSelection;
                    int minIndexDelta = firstPageIndex - minIndex;
                    minIndex = firstPageIndex - (minIndexDelta & (minIndexDelta >> 31));
                    maxIndex = pageIndex + pageToShowAfterSelection;
                    int maxIndexOverflow = pageCount - maxIndex;
                    maxIndex += maxIndexOverflow & (maxIndexOverflow >> 31);
                    // If the window spans more than four steps, it is trimmed back to five pages.
                    // The side with more pages beside the current one loses the excess; equal
                    // sides each lose half. Page 10 of 20: 6..14, span 8, sides 4 and 4, so both
                    // move in by 2 to 8..12. Page 2 of 20: 1..6, the right side is longer, so
                    // maxIndex drops by 1 to 1..5.
                    int pageShownCount = maxIndex - minIndex;
                    if (pageShownCount > pageToShowAfterSelection)
                    {
                        int deltaPrefix = pageIndex - minIndex;
                        int deltaPostfix = maxIndex - pageIndex;
                        if (deltaPrefix > deltaPostfix)
                        {
                            minIndex += pageShownCount - pageToShowAfterSelection;
                        }
                        else if (deltaPrefix < deltaPostfix)
                        {
                            maxIndex -= pageShownCount - pageToShowAfterSelection;
                        }
                        else
                        {
                            int maxIndexDelta = (pageShownCount - pageToShowAfterSelection) >> 1;
                            minIndex += maxIndexDelta;
                            maxIndex -= maxIndexDelta + (pageShownCount & 1);
                        }
                    }
                    currentMinPageIndex = minIndex;
                    currentMaxPageIndex = maxIndex;
                    float width = 0;
                    // Up to three fixed slots sit on each side. With minIndex 1 there is only '<',
                    // because page 1 is already numbered; with 2 there are '<' and '1'; from 3 on
                    // there are '<', '1', '...'. The postfix mirrors this against pageCount. Page
                    // 10 of 20 gives 3 + 5 + 3 = 11 slots.
                    int prefix = minIndex > 3 ? 3 : minIndex;
                    int postfix = pageCount - maxIndex + 1;
                    postfix = postfix > 3 ? 3 : postfix;
                    length = maxIndex - minIndex + 1 + prefix + postfix;
                    float[] pageNumberWidthPerNumber = this.pageNumberWidthPerNumber;
                    // The width array is reused while the slot count stays the same.
                    if (pageNumberWidthPerNumber == null || pageNumberWidthPerNumber.Length != length)
                    {
                        this.pageNumberWidthPerNumber = pageNumberWidthPerNumber = new float[length];
                    }
                    int i = 0;
                    for (; i < prefix; i++)
                    {
                        string text;
                        switch (i)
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
                            default:
                                text = string.Empty;
                                break;
                        }
                        // A slot's width is its measured text rounded up, plus a 6-pixel gap; the
                        // trailing gap is removed after the loops. The current page is measured in
                        // bold, the format it is drawn in.
                        float num = pageNumberWidthPerNumber[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(text, _pageNumberFormat));
                        width += num + 6;
                    }
                    for (int item = minIndex; item <= maxIndex; item++)
                    {
                        float num = pageNumberWidthPerNumber[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(item.ToString(), item == pageIndex ? _pageNumberFormatBold : _pageNumberFormat));
                        width += num + 6;
                        i++;
                    }
                    for (; i < length; i++)
                    {
                        string text;
                        // length - i - 1 counts from the right end. The last slot is '>', the one
                        // before it is the last page number, and the third from the end is the
                        // ellipsis, whatever the number of postfix slots.
                        switch (length - i - 1)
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
                            default:
                                text = string.Empty;
                                break;
                        }
                        float num = pageNumberWidthPerNumber[i] = (float)Math.Ceiling(GraphicsUtils.MeasureTextWidth(text, _pageNumberFormat));
                        width += num + 6;
                    }
                    width -= 6;
                    pageNumberWidth = width;
                    IProvidedModpackInfo[] modpacks = session.Modpacks;
                    int newLength = modpacks.Length;
                    // Each modpack gets one wrapper, which starts its icon download at once
                    // through the provider's HttpClient. The icon bitmap is created on the
                    // renderer's device context.
                    ProvidedModpackInfoWrapper[] wrappedList = newLength > 0 ? new ProvidedModpackInfoWrapper[newLength] : Array.Empty<ProvidedModpackInfoWrapper>();
                    D2D1DeviceContext context = Renderer.GetDeviceContext();
                    HttpClient httpClient = provider.HttpClient;
                    for (int j = 0; j < newLength; j++)
                    {
                        ProvidedModpackInfoWrapper wrapper = new ProvidedModpackInfoWrapper(modpacks[j]);
                        wrapper.IconLoaded += ModpackWrapper_IconLoaded;
                        wrapper.LoadIconAsync(httpClient, context);
                        wrappedList[j] = wrapper;
                    }
                    // Checked again because building the wrappers takes time. If this load was
                    // superseded, the new wrappers are unhooked and disposed, which cancels their
                    // downloads, and nothing is published.
                    if (_tokenSource != newTokenSource)
                    {
                        for (int j = 0; j < newLength; j++)
                        {
                            wrappedList[j].IconLoaded -= ModpackWrapper_IconLoaded;
                            wrappedList[j].Dispose();
                        }
                        return;
                    }
                    _modpacks = wrappedList;
                    length = wrappedList.Length;
                }
                else
                {
                    // With no session the page is empty. The pager is not drawn either, since
                    // RenderContent draws it only when there is at least one item.
                    _modpacks = Array.Empty<ProvidedModpackInfoWrapper>();
                    length = 0;
                }
                // length now holds the item count, not the number of pager slots. The height
                // covers each item with its 6-pixel gap, plus margins and the pager row. For
                // example, 20 items of height 60 with a pager 20 high give 20 * 66 + 12 + 20 + 6 =
                // 1358.
                SurfaceSize = new Size(0, (int)Math.Ceiling(length * (6 + itemHeight) + 12 + pageNumberHeight + 6));
                ScrollToStart();
                whenLoadedSuccessfully?.Invoke();
                loading = false;
                Update();
            }, newTokenSource.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs sessionFunc and waits synchronously up to 15 seconds for the session. A timeout, a
        /// faulted task (Wait rethrows, and the exception is caught below) and a null result all
        /// return null, so the caller treats them alike.
        /// </summary>
        private IModpackProviderBrowsingSession LoadPage(IModpackProvider provider, Func<IModpackProvider, Task<IModpackProviderBrowsingSession>> sessionFunc)
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            Task<IModpackProviderBrowsingSession> modpacklistTask = sessionFunc.Invoke(provider);
            bool completed;
            try
            {
                completed = modpacklistTask.Wait(15000, tokenSource.Token);
            }
            catch (Exception)
            {
                completed = false;
            }
            if (completed)
            {
                IModpackProviderBrowsingSession result;
                if ((result = modpacklistTask.Result) != null)
                {
                    tokenSource.Dispose();
                    return result;
                }
            }
            tokenSource.Cancel(true);
            tokenSource.Dispose();
            return null;
        }

        /// <summary>
        /// Marks the whole content area dirty and redraws it. While loading, only the centred
        /// loading text is drawn. Otherwise the visible items are drawn, and the pager row too once
        /// the end of the list is on screen.
        /// </summary>
        protected override bool RenderContent(DirtyAreaCollector collector)
        {
            D2D1DeviceContext context = Renderer.GetDeviceContext();
            D2D1Brush[] brushes = _brushes;
            D2D1Brush backBrush = brushes[0];
            D2D1Brush foreBrush = brushes[5];
            D2D1Brush imageFallbackTextBrush = brushes[7];
            Rect contentBounds = ContentBounds;
            collector.MarkAsDirty(in contentBounds);
            if (loading)
            {
                // The layout is taken out of its field while it is drawn, so a theme change that
                // swaps this field meanwhile finds null there instead of the layout in use. The
                // helper call after drawing puts it back.
                DWriteTextLayout loadingString = Interlocked.Exchange(ref _loadingStringLayout, null);
                loadingString.MaxWidth = contentBounds.Width;
                loadingString.MaxHeight = contentBounds.Height;
                context.DrawTextLayout(contentBounds.Location, loadingString, foreBrush, D2D1DrawTextOptions.None);
                DisposeHelper.NullSwapOrDispose(ref _loadingStringLayout, loadingString);
            }
            else
            {
                ProvidedModpackInfoWrapper[] modpacks = _modpacks;
                int length = modpacks == null ? 0 : modpacks.Length;
                if (length > 0)
                {
                    D2D1Brush itemBackBrush = brushes[3];
                    D2D1Brush itemBackBrushHovered = brushes[4];
                    D2D1Brush itemDescriptionBrush = brushes[6];
                    D2D1Brush pageNumberForeBrush = brushes[8];
                    D2D1Brush pageNumberForeHoveredBrush = brushes[9];
                    D2D1Brush pageNumberForeSelectedBrush = brushes[10];
                    // Same take-and-return pattern as the loading layout, applied to every format
                    // and layout used below.
                    DWriteTextFormat modpackTitleFormat = Interlocked.Exchange(ref _modpackTitleFormat, null);
                    DWriteTextFormat modpackDescriptionFormat = Interlocked.Exchange(ref _modpackDescriptionFormat, null);
                    DWriteTextFormat pageNumberFormat = Interlocked.Exchange(ref _pageNumberFormat, null);
                    DWriteTextFormat pageNumberFormatBold = Interlocked.Exchange(ref _pageNumberFormatBold, null);
                    DWriteTextLayout imageFallbackTextLayout = Interlocked.Exchange(ref _questionMarkLayout, null);
                    float offsetY = ViewportPoint.Y;
                    float itemHeight = this.itemHeight;
                    float titleHeight = itemTitleHeight;
                    float descriptionHeight = itemDescriptionHeight;
                    float totalItemHeight = 6 + itemHeight;
                    // Only rows that can be visible are drawn. With 66-pixel rows (60 plus the 6
                    // gap) and a scroll offset of 100, startIndex is 1 and refOffsetY is -34, so
                    // row 1 begins 34 pixels above the top. With a height of 500, endIndex is
                    // ceil(600 / 66) = 10.
                    int startIndex = (int)Math.Floor(offsetY / totalItemHeight);
                    float refOffsetY = -(offsetY - startIndex * totalItemHeight);
                    // titleWidth holds the scroll offset here and, further down, the pager row
                    // height.
                    float titleWidth = offsetY;
                    int endIndex = (int)Math.Ceiling((titleWidth + Size.Height) / totalItemHeight);
                    float xOffset = contentBounds.X + 3;
                    float yOffset = contentBounds.Y + refOffsetY;
                    float parentWidth = contentBounds.Right - 3;
                    int actualEndIndex = startIndex;
                    int selectedIndex = this.selectedIndex;
                    while (actualEndIndex <= endIndex && actualEndIndex < length)
                    {
                        // Each row is a 6-pixel gap followed by the item. The hovered item gets
                        // the hovered back brush.
                        yOffset += 6;
                        D2D1Brush itemBrush = actualEndIndex == selectedIndex ? itemBackBrushHovered : itemBackBrush;
                        RectF itemBounds = new RectF(xOffset, yOffset, parentWidth, yOffset + itemHeight);
                        // The aliased clip keeps icon and text inside the row rectangle until it
                        // is popped after the description.
                        context.PushAxisAlignedClip(in itemBounds, D2D1AntialiasMode.Aliased);
                        context.FillRectangle(in itemBounds, itemBrush);
                        ProvidedModpackInfoWrapper item = modpacks[actualEndIndex];
                        D2D1Bitmap bitmap = item.Icon;
                        RectF imageBounds = RectF.FromXYWH(xOffset, yOffset + 6, 48, 48);
                        // Until the download finishes, or when it fails, a filled 48 by 48 square
                        // with a centred '?' in the back brush stands in for the icon.
                        if (bitmap != null)
                        {
                            context.DrawBitmap(bitmap, in imageBounds, 1f, D2D1InterpolationMode.Linear);
                        }
                        else
                        {
                            context.FillRectangle(in imageBounds, imageFallbackTextBrush);
                            context.DrawTextLayout(imageBounds.Location, imageFallbackTextLayout, backBrush, D2D1DrawTextOptions.None);
                        }
                        // Title and description start 6 pixels right of the icon. The title is one
                        // line high; the description sits 3 pixels below it and is clipped to its
                        // two-line height.
                        float xOffset2 = imageBounds.Right + 6;
                        float yOffset2 = imageBounds.Top;
                        RectF textBounds = new RectF(xOffset2, yOffset2, parentWidth, yOffset2 + titleHeight);
                        context.DrawText(item.Name, modpackTitleFormat, in textBounds, foreBrush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                        textBounds.Y = textBounds.Bottom + 3;
                        textBounds.Bottom += descriptionHeight + 3;
                        context.DrawText(item.Description, modpackDescriptionFormat, in textBounds, itemDescriptionBrush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
                        context.PopAxisAlignedClip();
                        yOffset += itemHeight;
                        actualEndIndex++;
                    }
                    yOffset += 6;
                    IModpackProviderBrowsingSession session = _session;
                    // The pager is drawn only when the loop reached the last item, that row ended
                    // above the bottom edge and a session exists. The row is right-aligned 3
                    // pixels inside the item column.
                    if (actualEndIndex == length && yOffset < contentBounds.Bottom && session is not null)
                    {
                        int sessionPageIndex = session.PageIndex + 1;
                        int selectedPageIndex = this.selectedPageIndex;
                        int minIndex = currentMinPageIndex, maxIndex = currentMaxPageIndex, pageCount = session.PageCount;
                        float[] numberWiths = pageNumberWidthPerNumber;
                        xOffset = parentWidth - pageNumberWidth - 3;
                        titleWidth = pageNumberHeight;
                        int prefix = minIndex > 3 ? 3 : minIndex;
                        int j = 0;
                        int numberWidthsLength = numberWiths.Length;
                        // The fixed slots carry the same sentinels that OnMouseMove stores: -2
                        // previous, -4 first page, -1 ellipsis. Only sentinels below -1 can match
                        // selectedPageIndex, so an ellipsis never lights up.
                        for (; j < prefix; j++)
                        {
                            float width = numberWiths[j];
                            int index;
                            string text;
                            switch (j)
                            {
                                case 0:
                                    index = -2;
                                    text = "<";
                                    break;
                                case 1:
                                    index = -4;
                                    text = "1";
                                    break;
                                case 2:
                                    index = -1;
                                    text = "...";
                                    break;
                                default:
                                    index = -1;
                                    text = string.Empty;
                                    break;
                            }
                            float xOffset3 = xOffset + width + 6;
                            DWriteTextFormat textFormat = pageNumberFormat;
                            D2D1Brush brush;
                            if (index < -1 && index == selectedPageIndex)
                            {
                                brush = pageNumberForeHoveredBrush;
                            }
                            else
                            {
                                brush = pageNumberForeBrush;
                            }
                            context.DrawText(text, textFormat, new RectF(xOffset, yOffset, xOffset3, yOffset + titleWidth + 1), brush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                            xOffset = xOffset3;
                        }
                        for (int k = minIndex; k <= maxIndex; k++, j++)
                        {
                            float width = numberWiths[j];
                            float xOffset3 = xOffset + width + 6;
                            DWriteTextFormat textFormat;
                            D2D1Brush brush;
                            // The current page is bold in the selected brush and never shows
                            // hover. Any other page uses the hovered brush when its number equals
                            // selectedPageIndex.
                            if (k == sessionPageIndex)
                            {
                                textFormat = pageNumberFormatBold;
                                brush = pageNumberForeSelectedBrush;
                            }
                            else
                            {
                                textFormat = pageNumberFormat;
                                if (k == selectedPageIndex)
                                {
                                    brush = pageNumberForeHoveredBrush;
                                }
                                else
                                {
                                    brush = pageNumberForeBrush;
                                }
                            }
                            context.DrawText(k.ToString(), textFormat, new RectF(xOffset, yOffset, xOffset3, yOffset + titleWidth + 1), brush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                            xOffset = xOffset3;
                        }
                        for (; j < numberWidthsLength; j++)
                        {
                            float width = numberWiths[j];
                            int index;
                            string text;
                            // Counted from the right end, as in the measuring loop: -3 next, -5
                            // last page, -1 ellipsis.
                            switch (numberWidthsLength - j - 1)
                            {
                                case 0:
                                    index = -3;
                                    text = ">";
                                    break;
                                case 1:
                                    index = -5;
                                    text = pageCount.ToString();
                                    break;
                                case 2:
                                    index = -1;
                                    text = "...";
                                    break;
                                default:
                                    index = -1;
                                    text = string.Empty;
                                    break;
                            }
                            float xOffset3 = xOffset + width + 6;
                            DWriteTextFormat textFormat = pageNumberFormat;
                            D2D1Brush brush;
                            if (index < -1 && index == selectedPageIndex)
                            {
                                brush = pageNumberForeHoveredBrush;
                            }
                            else
                            {
                                brush = pageNumberForeBrush;
                            }
                            context.DrawText(text, textFormat, new RectF(xOffset, yOffset, xOffset3, yOffset + titleWidth + 1), brush, D2D1DrawTextOptions.None, DWriteMeasuringMode.Natural);
                            xOffset = xOffset3;
                        }
                    }
                    // Returns the formats and layout taken out at the start.
                    DisposeHelper.NullSwapOrDispose(ref _modpackTitleFormat, modpackTitleFormat);
                    DisposeHelper.NullSwapOrDispose(ref _modpackDescriptionFormat, modpackDescriptionFormat);
                    DisposeHelper.NullSwapOrDispose(ref _pageNumberFormat, pageNumberFormat);
                    DisposeHelper.NullSwapOrDispose(ref _pageNumberFormatBold, pageNumberFormatBold);
                    DisposeHelper.NullSwapOrDispose(ref _questionMarkLayout, imageFallbackTextLayout);
                }
            }
            return true;
        }

        protected override void OnScrollBarUpButtonClicked()
        {
            // Each scroll arrow click moves 12 pixels.
            Scrolling(-12);
        }

        protected override void OnScrollBarDownButtonClicked()
        {
            Scrolling(12);
        }

        /// <summary>
        /// Works out the hovered item or pager slot in content coordinates, with the scroll offset
        /// added to Y. It redraws only when either one changes.
        /// </summary>
        public override void OnMouseMove(in MouseInteractEventArgs args)
        {
            base.OnMouseMove(in args);
            if (!Enabled)
            {
                return;
            }
            int refSelectedIndex;
            int refSelectedPageIndex = -1;
            IModpackProviderBrowsingSession session = _session;
            if (!loading && session != null)
            {
                Rect bounds = ContentBounds;
                PointF location = args.Location;
                if (bounds.Contains(location))
                {
                    int length = _modpacks?.Length ?? 0;
                    PointF viewportPoint = ViewportPoint;
                    float refLocationY = args.Y + viewportPoint.Y - bounds.Y;
                    PointF contentLocation = new PointF(location.X - bounds.X, refLocationY);
                    float totalItemHeight = itemHeight + 6;
                    // Rows repeat every itemHeight + 6 pixels with the gap on top, so a remainder
                    // of 6 or less falls in a gap. With 66-pixel rows, Y 100 gives row 1 with
                    // remainder 34, which is item 1; Y 70 gives row 1 with remainder 4, which is
                    // no item.
                    refSelectedIndex = (int)(refLocationY / totalItemHeight);
                    if (refSelectedIndex < length)
                    {
                        if (refSelectedIndex > -1 && refLocationY % totalItemHeight <= 6)
                        {
                            refSelectedIndex = -1;
                        }
                    }
                    else
                    {
                        // Below the last item, the pager band is placed from the surface height
                        // and the stored widths, right-aligned like the drawn row.
                        refSelectedIndex = -1;
                        float width = pageNumberWidth;
                        float offsetX = bounds.Width - width - 6;
                        float height = pageNumberHeight;
                        float offsetY = SurfaceSize.Height - 6 - height;
                        RectF firstPageNumberBounds = RectF.FromXYWH(offsetX, offsetY, width, height);
                        if (firstPageNumberBounds.Contains(contentLocation))
                        {
                            float[] numberWiths = pageNumberWidthPerNumber;
                            int minIndex = currentMinPageIndex, maxIndex = currentMaxPageIndex, pageCount = session.PageCount;
                            int prefix = minIndex > 3 ? 3 : minIndex;
                            int postfix = pageCount - maxIndex + 1;
                            postfix = postfix > 3 ? 3 : postfix;
                            float currentOffsetX = firstPageNumberBounds.X;
                            int numberWidthsLength = numberWiths.Length;
                            // refCurrentPageIndex starts prefix steps below minIndex. At the first
                            // numbered slot it equals minIndex, and from then on it is the page
                            // under the slot. Slots are walked left to right with the same 6-pixel
                            // gaps used in drawing.
                            int refCurrentPageIndex = minIndex - prefix;
                            int endIndex = maxIndex + postfix;
                            int sessionIndex = session.PageIndex + 1;
                            int i = 0;
                            for (; i < numberWidthsLength && refCurrentPageIndex <= endIndex; i++, refCurrentPageIndex++)
                            {
                                float width2 = numberWiths[i];
                                RectF bounds2 = RectF.FromXYWH(currentOffsetX, offsetY, width2, height);
                                if (bounds2.Contains(contentLocation))
                                {
                                    // Fixed slots map to sentinels: '<' to -2, '1' to -4 and '...'
                                    // to -1 on the left; '>' to -3, the last page to -5 and '...'
                                    // to -1 on the right. The current page also maps to -1,
                                    // because clicking it would reload the same page.
                                    if (i < prefix)
                                    {
                                        switch (i)
                                        {
                                            case 0:
                                                refSelectedPageIndex = -2;
                                                break;
                                            case 1:
                                                refSelectedPageIndex = -4;
                                                break;
                                            case 2:
                                                refSelectedPageIndex = -1;
                                                break;
                                        }
                                    }
                                    else if (i >= numberWidthsLength - postfix)
                                    {
                                        switch (numberWidthsLength - i)
                                        {
                                            case 1:
                                                refSelectedPageIndex = -3;
                                                break;
                                            case 2:
                                                refSelectedPageIndex = -5;
                                                break;
                                            case 3:
                                                refSelectedPageIndex = -1;
                                                break;
                                        }
                                    }
                                    else if (refCurrentPageIndex == sessionIndex)
                                    {
                                        refSelectedPageIndex = -1;
                                    }
                                    else
                                    {
                                        refSelectedPageIndex = refCurrentPageIndex;
                                    }
                                    break;
                                }
                                currentOffsetX = bounds2.Right + 6;
                            }
                        }
                    }
                    if (selectedPageIndex != refSelectedPageIndex || selectedIndex != refSelectedIndex)
                    {
                        // Only pager slots other than -1 get the hand cursor; items keep the
                        // default cursor.
                        if (refSelectedPageIndex != -1)
                        {
                            cursor = Cursors.Hand;
                        }
                        else
                        {
                            cursor = null;
                        }
                        selectedPageIndex = refSelectedPageIndex;
                        selectedIndex = refSelectedIndex;
                        Update();
                    }
                    return;
                }
                else
                {
                    refSelectedIndex = -1;
                }
            }
            else
            {
                refSelectedIndex = -1;
            }
            // Outside the content, while loading, or with no session, all hover state is cleared.
            if (selectedPageIndex != refSelectedPageIndex || selectedIndex != refSelectedIndex)
            {
                cursor = null;
                selectedPageIndex = refSelectedPageIndex;
                selectedIndex = refSelectedIndex;
                Update();
            }
        }

        public override void OnMouseDown(in MouseInteractEventArgs args)
        {
            base.OnMouseDown(in args);
            if (!Enabled)
            {
                return;
            }
            // A release counts as a click only after a press inside the content area.
            if (ContentBounds.Contains(args.Location))
            {
                isPressed = true;
            }
        }

        public override void OnMouseUp(in MouseInteractEventArgs args)
        {
            base.OnMouseUp(in args);
            if (!Enabled || !isPressed)
            {
                return;
            }
            isPressed = false;
            // Only the left button acts, and nothing happens during a load, when the hover indices
            // may belong to the page being replaced.
            if (args.Button != MouseButtons.Left || loading)
            {
                return;
            }
            // Copied to a local because the navigation lambdas run later on the loading task. They
            // must see the slot that was clicked, not a later hover.
            int selectedPageIndex = this.selectedPageIndex;
            if (selectedPageIndex == -1)
            {
                // With no pager slot selected, the hovered item raises ItemClicked with its
                // wrapper. With no handlers, or no hovered item, nothing happens.
                ModpackEventHandler itemClicked = ItemClicked;
                if (itemClicked != null)
                {
                    int selectedIndex = this.selectedIndex;
                    if (selectedIndex != -1)
                    {
                        ProvidedModpackInfoWrapper wrapper = _modpacks[selectedIndex];
                        itemClicked.Invoke(this, new ModpackEventArgs(wrapper));
                        return;
                    }
                }
            }
            else
            {
                IModpackProviderBrowsingSession session;
                if ((session = _session) != null)
                {
                    // currentPageIndex is zero-based, and pageCount becomes the last zero-based
                    // index. Previous and first need a page before the current one, next and last
                    // a page after it; otherwise the click is ignored.
                    int currentPageIndex = session.PageIndex;
                    int pageCount = session.PageCount - 1;
                    switch (selectedPageIndex)
                    {
                        case -2:
                            if (currentPageIndex > 0)
                            {
                                // Navigation goes through the captured session, not the provider,
                                // so it stays within the current search.
                                LoadPage((provider) => session.PreviousPageAsync());
                            }
                            return;
                        case -3:
                            if (currentPageIndex < pageCount)
                            {
                                LoadPage((provider) => session.NextPageAsync());
                            }
                            return;
                        case -4:
                            if (currentPageIndex > 0)
                            {
                                LoadPage((provider) => session.FirstPageAsync());
                            }
                            return;
                        case -5:
                            if (currentPageIndex < pageCount)
                            {
                                LoadPage((provider) => session.LastPageAsync());
                            }
                            return;
                        default:
                            // A numbered slot holds a 1-based page, which is made zero-based for
                            // GoToPageAsync. The current page is skipped.
                            if (selectedPageIndex > -1 && selectedPageIndex - 1 != currentPageIndex)
                            {
                                LoadPage((provider) => session.GoToPageAsync(selectedPageIndex - 1));
                            }
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// StopLoading runs on both paths, so pending loads are cancelled and the page wrappers
        /// released. Formats, layouts and brushes are disposed only when disposing, but the brush
        /// slots are cleared in every case.
        /// </summary>
        protected override void DisposeCore(bool disposing)
        {
            base.DisposeCore(disposing);
            StopLoading(null);
            if (disposing)
            {
                DisposeHelper.SwapDisposeInterlocked(ref _modpackTitleFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _modpackDescriptionFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormat, null);
                DisposeHelper.SwapDisposeInterlocked(ref _pageNumberFormatBold, null);
                DisposeHelper.SwapDisposeInterlocked(ref _loadingStringLayout, null);
                DisposeHelper.SwapDisposeInterlocked(ref _questionMarkLayout, null);
                DisposeHelper.DisposeAll(_brushes);
            }
            SequenceHelper.Clear(_brushes);
        }

        /// <summary>
        /// Carries the clicked item's wrapper to ItemClicked handlers. The browser owns that
        /// wrapper and disposes it when the page is replaced.
        /// </summary>
        public sealed class ModpackEventArgs : EventArgs
        {
            public ModpackEventArgs(ProvidedModpackInfoWrapper modpackInfo)
            {
                Modpack = modpackInfo;
            }

            public ProvidedModpackInfoWrapper Modpack { get; }
        }

        /// <summary>
        /// Pairs one modpack entry with its icon, which it downloads and decodes itself. Its own
        /// CancellationTokenSource lets Dispose stop a download still in flight. IconLoaded fires
        /// on the download task once Icon is set.
        /// </summary>
        public sealed class ProvidedModpackInfoWrapper : IDisposable
        {
            public event EventHandler IconLoaded;

            /// <summary>
            /// One WIC imaging factory shared by every wrapper, created on first use.
            /// </summary>
            private static readonly LazyTiny<WICImagingFactory> _factoryLazy = new LazyTiny<WICImagingFactory>(() => WICImagingFactory.Create(true));

            private readonly CancellationTokenSource _tokenSource;
            private readonly IProvidedModpackInfo _data;
            private D2D1Bitmap _icon;
            private bool _disposed;

            public ProvidedModpackInfoWrapper(IProvidedModpackInfo info)
            {
                _data = info;
                _tokenSource = new CancellationTokenSource();
            }

            public string Name
            {
                get
                {
                    return _data.Name;
                }
            }

            public string Description
            {
                get
                {
                    return _data.Description;
                }
            }

            public IProvidedModpackInfo Data
            {
                get
                {
                    return _data;
                }
            }

            public D2D1Bitmap Icon
            {
                get
                {
                    return _icon;
                }
            }

            /// <summary>
            /// Returns at once. On success the icon is stored and IconLoaded fires; on failure Icon
            /// stays null, no event fires and the placeholder remains.
            /// </summary>
            public void LoadIconAsync(HttpClient client, D2D1DeviceContext context)
            {
                string iconUrl = _data.IconUrl;
                Task.Factory.StartNew(() =>
                {
                    D2D1Bitmap icon = LoadIconCore(client, context, iconUrl, _tokenSource.Token);
                    if (icon == null)
                    {
                        return;
                    }
                    _icon = icon;
                    IconLoaded?.Invoke(this, EventArgs.Empty);
                }, TaskCreationOptions.LongRunning);
            }

            /// <summary>
            /// Returns a Direct2D bitmap of the icon, or null on a timeout, cancellation, error
            /// status, out-of-range length or decode failure.
            /// </summary>
            private static D2D1Bitmap LoadIconCore(HttpClient client, D2D1DeviceContext context, string iconUrl, CancellationToken token)
            {
                HttpResponseMessage response;
                try
                {
                    Task<HttpResponseMessage> requestTask = client.GetAsync(iconUrl, token);
                    // The request and the wait both honour the wrapper's token, and the wait gives
                    // up after 15 seconds.
                    if (!requestTask.Wait(15000, token) || !requestTask.IsCompleted)
                    {
                        return null;
                    }
                    response = requestTask.Result;
                }
                catch (Exception)
                {
                    return null;
                }
                if (token.IsCancellationRequested || response == null || !response.IsSuccessStatusCode)
                {
                    return null;
                }
                HttpContent content = response.Content;
                // The declared Content-Length must be between 1 and int.MaxValue bytes.
                long bytes = content.Headers.ContentLength.Value;
                if (bytes <= 0 || bytes > int.MaxValue)
                {
                    return null;
                }
                Task<Stream> contentReadTask = content.ReadAsStreamAsync();
                try
                {
                    contentReadTask.Wait(token);
                }
                catch (Exception)
                {
                    content.Dispose();
                    response.Dispose();
                    return null;
                }
                Stream stream = contentReadTask.Result;
                WICBitmapSource source = null;
                try
                {
                    // Only the first frame of the image is decoded.
                    using (WICBitmapDecoder decoder = _factoryLazy.Value.CreateDecoderFromStream(stream.ToWin32Stream(), WICDecodeOptions.CacheMetadataOnDemand))
                    {
                        source = decoder[0];
                        if (source == null)
                        {
                            return null;
                        }
                        // Converts to 32-bit premultiplied BGRA before creating the Direct2D
                        // bitmap. If the conversion yields null, the decoded frame is used as is.
                        // SwapDispose replaces source with the converted bitmap, so the finally
                        // block releases whichever one is left.
                        WICBitmapSource converted = WIC.WICConvertBitmapSource(source, in WICPixelFormatGuids.WICPixelFormat32bppPBGRA);
                        if (converted != null)
                        {
                            DisposeHelper.SwapDispose(ref source, converted);
                        }
                        return context.CreateBitmapFromWicBitmap(source, null);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Runs on every exit from the try, including the successful return, after the
                    // Direct2D bitmap has been created from source.
                    stream.Close();
                    content.Dispose();
                    response.Dispose();
                    if (source != null)
                    {
                        source.Dispose();
                    }
                }
            }

            public bool IsDisposed
            {
                get
                {
                    return _disposed;
                }
            }

            ~ProvidedModpackInfoWrapper()
            {
                // Shares DisposeCore with Dispose; Dispose suppresses this finalizer once it has
                // run.
                DisposeCore();
            }

            public void Dispose()
            {
                DisposeCore();
                GC.SuppressFinalize(this);
            }

            private void DisposeCore()
            {
                // _disposed turns every call after the first into a no-op.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // Cancelling stops a pending icon download. The icon bitmap is then released and
                // its field set to null.
                _tokenSource.Cancel();
                _tokenSource.Dispose();
                DisposeHelper.SwapDispose(ref _icon, null);
            }
        }
    }
}
