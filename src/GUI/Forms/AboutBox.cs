/*
 * Shows a fixed-size about window with the product name, version and credit lists drawn as
 * DirectWrite text in a two-column grid, plus an OK button that closes it. The constructor sets
 * the window properties, and InitializeElements creates the button. ApplyThemeCore then rebuilds
 * the text brush and all six text layouts from the theme font and localized labels.
 * RecalculatePageLayout places the layouts using their measured heights, and RenderOnceContent
 * draws them at those points. Both later steps dereference the layouts and brush unconditionally,
 * so the theme must be applied before layout or rendering.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Windows.Structures;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Language;
using static ConcreteUI.Window.CoreWindow;
using Button = ConcreteUI.Controls.Button;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed class AboutBox : CoreWindow
    {
        private readonly ILocalizationProvider _localizationProvider;
        private Button okButton;
        private D2D1Brush? foreBrush;
        /// <summary>
        /// Six text layouts paired by number with the aboutRect fields; odd numbers sit in the left
        /// column and even numbers in the right.
        /// </summary>
        private DWriteTextLayout? aboutLayout1, aboutLayout2, aboutLayout3, aboutLayout4, aboutLayout5, aboutLayout6;

        /// <summary>
        /// Top-left drawing origins for the matching layouts, recomputed in RecalculatePageLayout.
        /// </summary>
        private PointF aboutRect1;
        private PointF aboutRect2;
        private PointF aboutRect3;
        private PointF aboutRect4;
        private PointF aboutRect5;
        private PointF aboutRect6;

        public AboutBox(CoreWindow? parent, ILocalizationProvider localizationProvider) : base(parent)
        {
            this._localizationProvider = localizationProvider;
            InitializeBaseInformation();
            ResizeRedraw = false;
        }

        private void InitializeBaseInformation()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Name = "AboutBox";
            MaximizeBox = false;
            MinimizeBox = false;
            // Client size and minimum size are equal, and together with the fixed border and
            // disabled maximize box the window keeps a 500x350 client area.
            ClientSize = new Size(500, 350);
            MinimumSize = new Size(500, 350);
            // The localized title is a format string that receives the product name as its first
            // argument.
            Text = string.Format(this._localizationProvider["about_box"], "LorriVo");
            StartPosition = FormStartPosition.CenterScreen;
            Icon = StaticResources.appIcon;
            // The title text is shown only when the window material is Integrated.
            ShowTitle = WindowMaterial == ConcreteUI.WindowMaterial.Integrated;
        }

        private void OkButton_Click(UIElement sender, in MouseInteractEventArgs args) => Close();

        [MemberNotNull(nameof(okButton))]
        protected override void InitializeElements()
        {
            ILocalizationProvider lp = this._localizationProvider;
            // The button is anchored 6 px inside the page's bottom-right corner and sized to its
            // text.
            okButton = new Button(this)
            {
                FontSize = 14,
                Text = lp["about_box.ok_button"]
            }.WithLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6)
             .WithLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
             .WithAutoWidth().WithAutoHeight();
            this.okButton!.Click += this.OkButton_Click;
        }

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            okButton.ApplyTheme(provider);
            // Takes the theme's "app.control.fore" brush, using a clone when CloneOrNull returns
            // one and otherwise the provider's own brush; a missing key leaves the field null.
            DisposeHelper.SwapDispose(ref foreBrush, provider.TryGetBrush("app.control.fore", out D2D1Brush? resource) ? resource.CloneOrNull() ?? resource : null);
            // The size-16 text format below uses the theme's font name, and the using declaration
            // releases it when this method returns, after every layout has been built from it.
            ILocalizationProvider lp = this._localizationProvider;
            using DWriteTextFormat format = ConcreteUI.Utils.SharedResources.DWriteFactory.CreateTextFormat(provider.FontName, 16,
                DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal);
            // An infinite maximum width means the text never wraps, so lines break only at the
            // '\n' characters.
            DisposeHelper.SwapDispose(ref aboutLayout1, GraphicsUtils.CreateCustomTextLayout(
                "LorriVo for Windows",
                format, float.PositiveInfinity));
            // A fixed version string is inserted into the localized version label.
            DisposeHelper.SwapDispose(ref aboutLayout2, GraphicsUtils.CreateCustomTextLayout(
                string.Format(lp["about_box.version.label"], "1.8.4 alpha 2"), format,
                float.PositiveInfinity));
            // This localized prefix is placed before every list entry to indent it under its
            // label.
            string indentation = lp["indentation"];
            DisposeHelper.SwapDispose(ref aboutLayout3, CreateLabeledListLayout(lp["about_box.developers.label"], indentation, Developers, format));
            DisposeHelper.SwapDispose(ref aboutLayout4, CreateLabeledListLayout(lp["about_box.testers.label"], indentation, Testers, format));
            DisposeHelper.SwapDispose(ref aboutLayout5, CreateLabeledListLayout(lp["about_box.reference_libraries.label"], indentation, ReferenceLibrariesLeftSide, format));
            // The right column continues the reference libraries under an empty label, so its
            // first line is blank and its entries line up with the left list's rows.
            DisposeHelper.SwapDispose(ref aboutLayout6, CreateLabeledListLayout(string.Empty, indentation, ReferenceLibrariesRightSide, format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe DWriteTextLayout CreateLabeledListLayout(string label, string indentation, string[] texts, DWriteTextFormat format)
        {
            // The builder writes into stack memory and is disposed in the finally block whether or
            // not layout creation throws.
            StringBuilderTiny builder = default;
            try
            {
                char* buffer = stackalloc char[2048 << 1];

                builder.SetStartPointer(buffer, 2048);

                builder.Append(label);
                builder.Append('\n');

#pragma warning disable CS8073
                // Converts the array length to uint, mapping a negative value to zero.
                uint length = texts.Length is var trustedLen && trustedLen >= 0 ? (uint)trustedLen : 0U;
#pragma warning restore CS8073

                // For Testers (3 entries), length becomes 2, the loop writes entries 0 and 1 each
                // followed by '\n', and entry 2 is written without one. This avoids a trailing
                // empty line that would add to the layout height. An empty array yields only the
                // label and its newline.
                if (length > 1)
                {
                    length--;
                    for (uint i = 0; i < length; i++)
                    {
                        builder.Append(indentation, texts[i], '\n');
                    }
                    builder.Append(indentation, texts[length]);
                }
                else if (length == 1)
                {
                    builder.Append(indentation, texts[0]);
                }

                // ToString produces the text before the finally block disposes the builder's
                // storage.
                return GraphicsUtils.CreateCustomTextLayout(builder.ToString(), format, float.PositiveInfinity);
            }
            finally
            {
                builder.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override IEnumerable<UIElement>? GetRenderingElements()
        {
            // Only the button is a child element; all other text is drawn directly in
            // RenderOnceContent.
            yield return okButton;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override unsafe void RenderPageBackground(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            // Clears the page and fills it with the title background brush so the page matches the
            // title bar.
            GraphicsUtils.ClearAndFill(deviceContext, GetBrush(Brush.TitleBackBrush), in _clearDCColor);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void RenderOnceContent(D2D1DeviceContext deviceContext, DirtyAreaCollector collector, in RectF pageRect)
        {
            // Uses the brush and layouts built in ApplyThemeCore, drawing each at the origin
            // computed by RecalculatePageLayout.
            D2D1Brush brush = foreBrush!;
            deviceContext.DrawTextLayout(aboutRect1, aboutLayout1!, brush);
            deviceContext.DrawTextLayout(aboutRect2, aboutLayout2!, brush);
            deviceContext.DrawTextLayout(aboutRect3, aboutLayout3!, brush);
            deviceContext.DrawTextLayout(aboutRect4, aboutLayout4!, brush);
            deviceContext.DrawTextLayout(aboutRect5, aboutLayout5!, brush);
            deviceContext.DrawTextLayout(aboutRect6, aboutLayout6!, brush);
        }

        protected override void RecalculatePageLayout(in LorriVo.Common.Windows.Structures.Rect pageRect)
        {
            base.RecalculatePageLayout(pageRect);
            // Places the button 6 px from the right edge and 30 px above the bottom, using its
            // current auto width.
            okButton!.Location =
                new Point((int)(pageRect.Right - okButton.Width - 6), (int)(pageRect.Bottom - 30));
            // Columns are floored and offset by half a pixel. With X=0 and Width=500, col1 is 10.5
            // and col2 is floor(10.5+240)+0.5 = 250.5.
            float col1 = (float)Math.Floor(pageRect.X + 10f) + 0.5f;
            float col2 = (float)Math.Floor(col1 + (pageRect.Width - 20) / 2f) + 0.5f;
            float row1 = (float)Math.Floor(pageRect.Y + 8f);
            // Each row starts 6 px below the taller layout of the row above, so neither column
            // overlaps the next row.
            float row2 = (float)Math.Floor(row1 + Math.Max(aboutLayout1!.MaxHeight, aboutLayout2!.MaxHeight) + 6);
            float row3 = (float)Math.Floor(row2 + Math.Max(aboutLayout3!.MaxHeight, aboutLayout4!.MaxHeight) + 6);
            aboutRect1 = new PointF(col1, row1);
            aboutRect2 = new PointF(col2, row1);
            aboutRect3 = new PointF(col1, row2);
            aboutRect4 = new PointF(col2, row2);
            aboutRect5 = new PointF(col1, row3);
            aboutRect6 = new PointF(col2, row3);
        }

        /// <summary>
        /// Each entry becomes one indented line under its localized label.
        /// </summary>
        private static readonly string[] Developers = new string[]
        {
            "DevAlpha",
        };
        private static readonly string[] Testers = new string[]
        {
            "TesterOne",
            "TesterTwo",
            "TesterThree",
        };
        /// <summary>
        /// The reference library credits are split across two arrays so the list fills both columns
        /// of the bottom row.
        /// </summary>
        private static readonly string[] ReferenceLibrariesLeftSide = new string[]
        {
            "Absence.Fody",
            "Costura.Fody",
            "InlineMethod.Fody",
            "InlineIL.Fody",
            "LocalsInit.Fody",
            "Fody",
            "YamlDotNet",
            "System.Text.Json",
            "System.Threading.Tasks.Extensions",
        };
        /// <summary>
        /// Drawn in the right column under an empty label line, level with the left list.
        /// </summary>
        private static readonly string[] ReferenceLibrariesRightSide = new string[]
        {
            "PolySharp",
            "ProDotNetZip",
            "LorriVo.Core",
            "LorriVo.Core.Servers",
            "Microsoft.Automata.SRM",
            "Microsoft.CSharp",
            "NETStandard.Library",
            "System.Numerics.Vectors",
        };
    }
}
