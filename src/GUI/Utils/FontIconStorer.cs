/*
 * Picks an installed icon font once and prebuilds one DirectWrite text layout per button glyph,
 * then draws those glyphs with theme brushes on request. A single shared instance is built by the
 * static field. The constructor searches the system font collection, Initialize creates layouts
 * sized to each button box, and ApplyBrush fetches the brushes, again on every
 * Program.ThemeChanged. The Draw methods choose a brush for the hover or press state and draw the
 * cached layout at the given point, clipped to its box. When only the FontPriority_Last family is
 * found, a glyph the font lacks is swapped for a fallback character in FontPriority_Last2.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

using LorriVo.PrivateComLib.Helpers;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils.Stylers;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Brushes;
using LorriVo.Windows.Graphics.Native.DirectWrite;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Utils
{
    /// <summary>
    /// Owns the cached layouts and the dropdown text format. Brushes are fetched from other stores
    /// in ApplyBrush and are not released here.
    /// </summary>
    internal sealed class FontIconStorer : IDisposable
    {
        /// <summary>
        /// Layout box for the caption buttons and for the about and server start, stop and restart
        /// glyphs. Formats center text on both axes, so drawing at the top-left corner of a box
        /// this size puts the glyph in its middle.
        /// </summary>
        internal static readonly SizeF TitleBarButtonSize = new SizeF(36F, 22F);
        /// <summary>
        /// Layout box for the play, setting, open-folder, update and modify glyphs.
        /// </summary>
        internal static readonly SizeF ServerListButtonSize = new SizeF(34, 34);
        internal static readonly SizeF RemoveButtonSize = new SizeF(24, 24);
        /// <summary>
        /// FontPriority_1 and FontPriority_2 are tried in that order by the constructor.
        /// FontPriority_Last is used only if neither is found. FontPriority_Last2 is used only for
        /// per-glyph fallbacks and for the information glyph in that branch.
        /// </summary>
        internal const string FontPriority_1 = "Segoe Fluent Icons";
        internal const string FontPriority_2 = "Segoe MDL2 Assets";
        internal const string FontPriority_Last = "Segoe UI Symbol";
        internal const string FontPriority_Last2 = "Webdings";
        /// <summary>
        /// Search order for the constructor. It holds the constants themselves, so a name taken
        /// from it is the same string reference as the constant, which the reference comparisons in
        /// Initialize rely on.
        /// </summary>
        internal static readonly string[] FontNames = {
            FontPriority_1, FontPriority_2
        };
        /// <summary>
        /// Created by the static initializer when the class is first used, so the font search and
        /// all layout building happen then. An exception from the constructor reaches callers
        /// wrapped in a TypeInitializationException.
        /// </summary>
        private static readonly FontIconStorer _instance = new FontIconStorer();
        public static FontIconStorer Instance
        {
            get => _instance;
        }
        /// <summary>
        /// Family the constructor settled on, either an entry of FontNames or FontPriority_Last. It
        /// is assigned after Initialize returns, so it is still null while Initialize runs.
        /// </summary>
        public string FontName { get; }
        /// <summary>
        /// Format at size 14.5 in the chosen font. Only DrawDropDownButton uses it, together with
        /// comboBoxDropdownButtonChar.
        /// </summary>
        private DWriteTextFormat comboBoxFormat = null;
        /// <summary>
        /// Single-glyph layouts built once by Initialize and drawn by the matching Draw method.
        /// Each has its button box as its maximum size.
        /// </summary>
        private DWriteTextLayout closeButtonLayout = null;
        private DWriteTextLayout maxButtonLayout = null;
        private DWriteTextLayout restoreButtonLayout = null;
        private DWriteTextLayout minButtonLayout = null;
        private DWriteTextLayout playButtonLayout = null;
        private DWriteTextLayout settingButtonLayout = null;
        private DWriteTextLayout openFolderButtonLayout = null;
        private DWriteTextLayout updateButtonLayout = null;
        private DWriteTextLayout modifyButtonLayout = null;
        private DWriteTextLayout removeButtonLayout = null;
        private DWriteTextLayout informationButtonLayout = null;
        private DWriteTextLayout startServerButtonLayout = null;
        private DWriteTextLayout stopServerButtonLayout = null;
        private DWriteTextLayout restartServerButtonLayout = null;
        private DWriteTextLayout scrollBarUpButtonLayout = null;
        private DWriteTextLayout scrollBarDownButtonLayout = null;
        /// <summary>
        /// One-character string filled in place by Initialize and drawn by DrawDropDownButton.
        /// </summary>
        private string comboBoxDropdownButtonChar = null;
        /// <summary>
        /// Brushes stored by ApplyBrush and replaced on each theme change. The Draw methods read
        /// them at draw time, so they pick up the current theme.
        /// </summary>
        private D2D1Brush titleBarButtonBrush = null;
        private D2D1Brush titleBarButtonHoverBrush = null;
        private D2D1Brush closeButtonHoverBrush = null;
        private D2D1Brush serverListButtonBrush = null;
        private D2D1Brush serverListButtonHoverBrush = null;
        private D2D1Brush serverListButtonPressBrush = null;
        private D2D1Brush removeButtonBrush = null;
        private D2D1Brush removeButtonHoverBrush = null;
        private D2D1Brush removeButtonPressBrush = null;
        /// <summary>
        /// Makes Dispose(bool) release the layouts only once, even if Dispose is called more than
        /// once.
        /// </summary>
        private bool disposedValue = false;
        private FontIconStorer()
        {
            // The shared factory from StaticResources is used for the font collection, every
            // format and every layout.
            DWriteFactory writeFactory = StaticResources.writeFactory;
            DWriteFont font = null;
            string fontName = null;
            DWriteFontCollection collection = writeFactory.GetSystemFontCollection(false);
            // The first family in FontNames that yields a normal weight, stretch and style font
            // wins. A family that exists but yields null moves the search on to the next name.
            foreach (string name in FontNames)
            {
                if (collection.FindFamilyName(name, out uint index))
                {
                    font = collection[index].GetFirstMatchingFont(DWriteFontWeight.Normal, DWriteFontStretch.Normal, DWriteFontStyle.Normal);
                    if (font != null)
                    {
                        fontName = name;
                        break;
                    }
                }
            }
            // Neither preferred family was usable, so FontPriority_Last becomes required. The two
            // exceptions tell a missing family apart from a family with no matching font.
            if (font is null)
            {
                fontName = FontPriority_Last;
                if (!collection.FindFamilyName(fontName, out uint index))
                    throw new Exception("Cannot initialize FontIconStorer!, Reason: Cannot find any font in the symbol font list [BP0]");
                font = collection[index].GetFirstMatchingFont(DWriteFontWeight.Normal, DWriteFontStretch.Normal, DWriteFontStyle.Normal);
                if (font is null)
                    throw new Exception("Cannot initialize FontIconStorer!, Reason: Cannot find any font in the symbol font list [BP1]");
            }
            // The collection is released once a font is picked. The font object itself is kept and
            // passed to Initialize, which asks it which glyphs it has.
            collection.Dispose();
            Initialize(writeFactory, font, fontName);
            FontName = fontName;
        }
        /// <summary>
        /// Creates a normal-weight format centered horizontally and vertically with wrapping off,
        /// so a one-character layout sits in the middle of its box and never breaks. The caller
        /// owns the returned format and must dispose it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe static DWriteTextFormat GenerateTextFormat(DWriteFactory factory, string font, float fontSize)
        {
            DWriteTextFormat result = factory.CreateTextFormat(font, fontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            result.ParagraphAlignment = DWriteParagraphAlignment.Center;
            result.TextAlignment = DWriteTextAlignment.Center;
            result.WordWrapping = DWriteWordWrapping.NoWrap;
            return result;
        }
        /// <summary>
        /// Builds a one-glyph layout, either the preferred glyph in the chosen font or the fallback
        /// glyph in FontPriority_Last2. The preferred glyph is used only when font is non-null,
        /// unicodeValue is non-zero and the font has that glyph. Both formats are passed by ref,
        /// created on first need, and reused by later calls that pass the same variables. The size
        /// arguments therefore matter only in the call that creates a format. The caller disposes
        /// both formats.
        /// </summary>
        private unsafe static DWriteTextLayout GenerateTextLayout(DWriteFactory factory, DWriteFont font, string fontName, float fontSize, ref DWriteTextFormat format, ref DWriteTextFormat fallbackFormat, uint unicodeValue, uint fallbackUnicodeValue,
            float fallbackFontSize = 0.0F, float width = float.PositiveInfinity, float height = float.PositiveInfinity)
        {
            if (font is null || unicodeValue == 0 || !font.HasCharacter(unicodeValue))
            {
                if (fallbackFormat is null)
                {
                    // A fallbackFontSize of 0 means the fallback uses fontSize. For example, the
                    // remove glyph passes 0 with fontSize 14.5, so its fallback format is also
                    // 14.5.
                    fallbackFormat = GenerateTextFormat(factory, FontPriority_Last2, fallbackFontSize == 0.0F ? fontSize : fallbackFontSize);
                }
                // Values from 0x10000 upward need a surrogate pair, which CreateTextLayoutForUTF32
                // builds.
                if (fallbackUnicodeValue >= 0x10000)
                {
                    return CreateTextLayoutForUTF32(factory, fallbackUnicodeValue, fallbackFormat, width, height);
                }
                // The cast passes the first two bytes of the uint. On little-endian hardware those
                // are its low 16 bits, so a value below 0x10000, such as 0xF052, becomes one
                // UTF-16 unit.
                return factory.CreateTextLayout((char*)&fallbackUnicodeValue, 1, fallbackFormat, width, height);
            }
            if (format is null)
            {
                format = GenerateTextFormat(factory, fontName, fontSize);
            }
            if (unicodeValue >= 0x10000)
            {
                return CreateTextLayoutForUTF32(factory, unicodeValue, format, width, height);
            }
            return factory.CreateTextLayout((char*)&unicodeValue, 1, format, width, height);
        }

        /// <summary>
        /// Same as the single-value overload, but it tries several candidate glyphs and takes the
        /// first one the font contains. Array.Find returns the uint default 0 when no candidate
        /// matches, including for an empty array. That 0 sends the call to the fallback, so 0
        /// cannot serve as a real candidate.
        /// </summary>
        private unsafe static DWriteTextLayout GenerateTextLayout(DWriteFactory factory, DWriteFont font, string fontName, float fontSize, ref DWriteTextFormat format, ref DWriteTextFormat fallbackFormat, uint[] unicodeValues, uint fallbackUnicodeValue,
            float fallbackFontSize = 0.0F, float width = float.PositiveInfinity, float height = float.PositiveInfinity)
        {
            uint unicodeValue;
            // The assignment inside the condition runs only when font is non-null. When font is
            // null, the fallback branch returns before unicodeValue is ever read.
            if (font is null || (unicodeValue = Array.Find(unicodeValues, font.HasCharacter)) == 0)
            {
                if (fallbackFormat is null)
                {
                    fallbackFormat = GenerateTextFormat(factory, FontPriority_Last2, fallbackFontSize == 0.0F ? fontSize : fallbackFontSize);
                }
                if (fallbackUnicodeValue >= 0x10000)
                {
                    return CreateTextLayoutForUTF32(factory, fallbackUnicodeValue, fallbackFormat, width, height);
                }
                return factory.CreateTextLayout((char*)&fallbackUnicodeValue, 1, fallbackFormat, width, height);
            }
            if (format is null)
            {
                format = GenerateTextFormat(factory, fontName, fontSize);
            }
            if (unicodeValue >= 0x10000)
            {
                return CreateTextLayoutForUTF32(factory, unicodeValue, format, width, height);
            }
            return factory.CreateTextLayout((char*)&unicodeValue, 1, format, width, height);
        }
        /// <summary>
        /// Fills every layout field and the dropdown character, then loads the brushes and
        /// subscribes to theme changes. With the fallback family, each glyph is checked and may
        /// come from FontPriority_Last2. With a FontNames family, every glyph is laid out directly
        /// from formats created up front.
        /// </summary>
        private unsafe void Initialize(DWriteFactory writeFactory, DWriteFont font, string fontName)
        {
            // fontName is always one of the string constants, either from FontNames or assigned
            // FontPriority_Last. Identical C# literals are interned, so this reference comparison
            // is true exactly when the fallback family was chosen.
            bool isIcons1FontUsed = (object)fontName == FontPriority_Last;
            // The dropdown format and character are set up the same way in both branches.
            comboBoxFormat = GenerateTextFormat(writeFactory, fontName, 14.5F);
            // The new string is written in place through a fixed pointer with one UTF-16 unit. It
            // must have length 1 for that write to stay inside it.
            comboBoxDropdownButtonChar = StringHelper.AllocateRawString(1);
            fixed (char* ptr = comboBoxDropdownButtonChar)
            {
                *(ushort*)ptr = 0xE017; // ChevronDownSmall
            }
            // Each run of calls shares one format and one fallback format. Between runs both are
            // disposed and reset to null, so the next run creates its own at its own sizes.
            if (isIcons1FontUsed)
            {
                DWriteTextFormat format = null;
                DWriteTextFormat fallbackFormat = null;
                closeButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 13.5F, ref format, ref fallbackFormat, 0x1F5B1, 0xF052,
                    13.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                maxButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 13.5F, ref format, ref fallbackFormat, 0x1F5B2, 0xF0D1,
                    13.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                restoreButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 13.5F, ref format, ref fallbackFormat, 0x1F5B3, 0xF0D2,
                    13.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                // Passing 0 as the preferred value skips the font check, so the minimize glyph
                // always comes from the fallback font.
                minButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 13.5F, ref format, ref fallbackFormat, 0, 0xF050,
                    13.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                startServerButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 15.5F, ref format, ref fallbackFormat, 0x23FB, 0xF0D4,
                    15.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                stopServerButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 15.5F, ref format, ref fallbackFormat, 0x23FF, 0xF0DC,
                    15.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                restartServerButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 15.5F, ref format, ref fallbackFormat, 0x1f541, 0xF0D1,
                    15.5F, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                format?.Dispose();
                format = null;
                fallbackFormat?.Dispose();
                fallbackFormat = null;
                // The server-list glyphs pass 0 as fallbackFontSize, so their fallback format uses
                // the primary size of 20. Each array lists its candidates in order of preference.
                playButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 20F, ref format, ref fallbackFormat,
                    new uint[] { 0xE102 /* Play */, 0x235F /* DiamondFilled */ }, 0x50 /* P */, 0,
                    ServerListButtonSize.Width, ServerListButtonSize.Height);
                settingButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 20F, ref format, ref fallbackFormat,
                    new uint[] { 0xE115 /* Setting */, 0x1F527 /* Wrench */ }, 0x53 /* S */, 0,
                    ServerListButtonSize.Width, ServerListButtonSize.Height);
                openFolderButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 20F, ref format, ref fallbackFormat,
                    new uint[] { 0xE168 /* FolderOpen */, 0x1F4C2 /* OpenFolder */ }, 0x4F /* O */, 0,
                    ServerListButtonSize.Width, ServerListButtonSize.Height);
                updateButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 20F, ref format, ref fallbackFormat,
                    new uint[] { 0xE199 /* Download */, 0x1F4E4 /* Inbox */, 0x1F4E5 /* Outbox */ }, 0x55 /* U */, 0,
                    ServerListButtonSize.Width, ServerListButtonSize.Height);
                modifyButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 20F, ref format, ref fallbackFormat,
                    new uint[] { 0xE104 /* Edit */ }, 0x4D /* M */, 0,
                    ServerListButtonSize.Width, ServerListButtonSize.Height);
                format?.Dispose();
                format = null;
                fallbackFormat?.Dispose();
                fallbackFormat = null;
                // The remove glyph gets its own format pair at 14.5 and the smaller
                // RemoveButtonSize box.
                removeButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 14.5F, ref format, ref fallbackFormat, 0xe032, 0xF052,
                    0, RemoveButtonSize.Width, RemoveButtonSize.Height);
                format?.Dispose();
                format = null;
                fallbackFormat?.Dispose();
                fallbackFormat = null;
                // The information glyph ignores the chosen font. It is laid out directly in
                // FontPriority_Last2 at 15.5, and that format is disposed right after.
                format = GenerateTextFormat(writeFactory, FontPriority_Last2, 15.5F);
                char informationChar = '\uF069';
                informationButtonLayout = writeFactory.CreateTextLayout(
                    &informationChar, 1, format, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                format?.Dispose();
                format = null;
                // The scroll arrows use a 14 by 14 box. fallbackFormat was reset to null above, so
                // this call creates it at the smaller fallback size, and the down arrow reuses it.
                scrollBarUpButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 12.124355F, ref format, ref fallbackFormat,
                    0x1F5BA /* ArrowCircleUp*/, 0xF451 /* ArrowCircleUpFilled*/, 9.899495F,
                    14F, 14F);
                scrollBarDownButtonLayout = GenerateTextLayout(writeFactory, font, fontName, 12.124355F, ref format, ref fallbackFormat,
                    0x1F5BB /* ArrowCircleDown */, 0xF452 /* ArrowCircleDownFilled */, 9.899495F,
                    14F, 14F);
                format?.Dispose();
                format = null;
                fallbackFormat?.Dispose();
                fallbackFormat = null;
            }
            else
            {
                // One format is created per size before the layouts are built, and all five are
                // disposed once every layout exists.
                DWriteTextFormat @string = GenerateTextFormat(writeFactory, fontName, 10F);
                DWriteTextFormat format = GenerateTextFormat(writeFactory, fontName, 20F);
                DWriteTextFormat cct = GenerateTextFormat(writeFactory, fontName, 14.5F);
                DWriteTextFormat format2 = GenerateTextFormat(writeFactory, fontName, 15.5F);
                DWriteTextFormat smallDDArrowFormat = GenerateTextFormat(writeFactory, fontName, 9.899495F);
                // Every value in this branch is below 0x10000, so CreateTextLayoutForUTF32 takes
                // its single-unit path. No glyph check is made here.
                closeButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE8BB /*ChromeClose*/, @string, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                maxButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE922 /*Maximize*/, @string, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                restoreButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE923 /*ChromeRestore*/, @string, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                minButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE921 /*ChromeMinimize*/, @string, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                playButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xF3B0 /*Play*/, format, ServerListButtonSize.Width, ServerListButtonSize.Height);
                settingButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xF8B7 /*Setting*/, format, ServerListButtonSize.Width, ServerListButtonSize.Height);
                openFolderButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xEDA8, format, ServerListButtonSize.Width, ServerListButtonSize.Height);
                updateButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE9F9, format, ServerListButtonSize.Width, ServerListButtonSize.Height);
                modifyButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE8C7, format, ServerListButtonSize.Width, ServerListButtonSize.Height);
                removeButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE8BB, cct, RemoveButtonSize.Width, RemoveButtonSize.Height);
                informationButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE946 /*Info*/, format2, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                startServerButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xF3B0 /*Play*/, format2, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                // This reference comparison works for the same reason as isIcons1FontUsed.
                // FontPriority_1 gets one stop glyph, and the other FontNames entry gets a
                // different one.
                if ((object)fontName == FontPriority_1)
                    stopServerButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xEE6F /*StopMedium*/, format2, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                else
                    stopServerButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE71A /* Stop, Fluent icons 2 */, format2, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                restartServerButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xE8BB /* CrossSymbol */, format2, TitleBarButtonSize.Width, TitleBarButtonSize.Height);
                scrollBarUpButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xEE0C /* UpArrowShapeRegularCircle */, smallDDArrowFormat, 14F, 14F);
                scrollBarDownButtonLayout = CreateTextLayoutForUTF32(writeFactory, 0xEE0D /* DownArrowShapeRegularCircle */, smallDDArrowFormat, 14F, 14F);
                @string.Dispose();
                format.Dispose();
                cct.Dispose();
                format2.Dispose();
                smallDDArrowFormat.Dispose();
            }
            // Brushes are loaded only after all layouts exist. The subscription refreshes them on
            // later theme changes.
            ApplyBrush();
            Program.ThemeChanged += GlobalBitmaps_ThemeChanged;
        }
        /// <summary>
        /// Lays out one code point, as a single UTF-16 unit below 0x10000 or as a surrogate pair
        /// otherwise. The caller owns the returned layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe static DWriteTextLayout CreateTextLayoutForUTF32(DWriteFactory factory, uint unicodeValue, DWriteTextFormat textFormat, float maxWidth, float maxHeight)
        {
            if (unicodeValue < 0x10000U)
            {
                char single = (char)unicodeValue;
                return factory.CreateTextLayout(&single, 1, textFormat, maxWidth, maxHeight);
            }
            char* chars = stackalloc char[2];
            // Encodes a code point above the Basic Multilingual Plane as a UTF-16 surrogate pair.
            // Example: 0x1F5B1 - 0x10000 = 0xF5B1. High unit = (0xF5B1 >> 10) + 0xD800 = 0x3D +
            // 0xD800 = 0xD83D. Low unit = (0xF5B1 & 0x3FF) + 0xDC00 = 0x1B1 + 0xDC00 = 0xDDB1. The
            // subtraction assumes the value is at least 0x10000. Smaller values are written
            // above as a single UTF-16 unit instead.
            unicodeValue -= 0x10000U;
            *(ushort*)(chars + 0) = (ushort)((unicodeValue >> 10) + 0xD800);
            *(ushort*)(chars + 1) = (ushort)((unicodeValue & 0x3FFU) + 0xDC00);
            return factory.CreateTextLayout(chars, 2, textFormat, maxWidth, maxHeight);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void GlobalBitmaps_ThemeChanged(object sender, EventArgs e)
        {
            ApplyBrush();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ApplyBrush()
        {
            titleBarButtonBrush = Program.brushStorer["app.title.fore.deactive"];
            titleBarButtonHoverBrush = Program.brushStorer["app.title.fore.active"];
            closeButtonHoverBrush = Program.brushStorer["app.title.closeButton.active"];
            ServerListStyler serverListStyler = Stylers.Stylers.ServerListStyler;
            serverListButtonBrush = serverListStyler.ButtonBrush;
            serverListButtonHoverBrush = serverListStyler.ButtonHoveredBrush;
            serverListButtonPressBrush = serverListStyler.ButtonPressedBrush;
            removeButtonBrush = serverListStyler.RemoveButtonBrush;
            removeButtonHoverBrush = serverListStyler.RemoveButtonHoveredBrush;
            removeButtonPressBrush = serverListStyler.RemoveButtonPressedBrush;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawCloseButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, closeButtonLayout,
                hovered ? closeButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawMaximizeButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, maxButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawRestoreButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, restoreButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawMinimizeButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, minButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawAboutButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, informationButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawStartButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, startServerButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawStopButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, stopServerButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawRestartButton(D2D1DeviceContext context, PointF point, bool hovered)
        {
            context.DrawTextLayout(point, restartServerButtonLayout,
                hovered ? titleBarButtonHoverBrush : titleBarButtonBrush,
                D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawPlayButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = serverListButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = serverListButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = serverListButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, playButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawSettingButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = serverListButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = serverListButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = serverListButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, settingButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawOpenFolderButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = serverListButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = serverListButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = serverListButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, openFolderButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawUpdateButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = serverListButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = serverListButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = serverListButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, updateButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawModifyButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = serverListButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = serverListButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = serverListButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, modifyButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawRemoveButton(D2D1DeviceContext context, PointF point, ButtonTriState state)
        {
            D2D1Brush brush;
            switch (state)
            {
                default:
                    return;
                case ButtonTriState.None:
                    brush = removeButtonBrush;
                    break;
                case ButtonTriState.Hovered:
                    brush = removeButtonHoverBrush;
                    break;
                case ButtonTriState.Pressed:
                    brush = removeButtonPressBrush;
                    break;
            }
            context.DrawTextLayout(point, removeButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawDropDownButton(D2D1DeviceContext context, RectF rect, D2D1Brush brush)
        {
            if (brush is null)
            {
                return;
            }
            // The aliased clip bounds the glyph to rect. This Push must stay paired with the Pop
            // below, or later drawing on this context stays clipped.
            context.PushAxisAlignedClip(rect, D2D1AntialiasMode.Aliased);
            context.DrawText(comboBoxDropdownButtonChar, comboBoxFormat, rect, brush, D2D1DrawTextOptions.Clip, DWriteMeasuringMode.Natural);
            context.PopAxisAlignedClip();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawScrollBarUpButton(D2D1DeviceContext context, PointF point, D2D1Brush brush)
        {
            context.DrawTextLayout(point, scrollBarUpButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DrawScrollBarDownButton(D2D1DeviceContext context, PointF point, D2D1Brush brush)
        {
            context.DrawTextLayout(point, scrollBarDownButtonLayout, brush, D2D1DrawTextOptions.Clip);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                closeButtonLayout?.Dispose();
                maxButtonLayout?.Dispose();
                restoreButtonLayout?.Dispose();
                minButtonLayout?.Dispose();
                playButtonLayout?.Dispose();
                settingButtonLayout?.Dispose();
                openFolderButtonLayout?.Dispose();
                updateButtonLayout?.Dispose();
                modifyButtonLayout?.Dispose();
                removeButtonLayout?.Dispose();
                informationButtonLayout?.Dispose();
                startServerButtonLayout?.Dispose();
                stopServerButtonLayout?.Dispose();
                restartServerButtonLayout?.Dispose();
                scrollBarUpButtonLayout?.Dispose();
                scrollBarDownButtonLayout?.Dispose();
                comboBoxFormat?.Dispose();
                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~FontIconStorer()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Releases the native layouts now and removes the object from the finalizer queue.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
