using System;
using System.Drawing;
using System.Windows.Forms;

using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;

using LorriVo.Common.Text;

namespace LorriVo.Windows.GUI.Controls
{
    partial class LogView
    {
        /// <summary>The kind of a message; its value picks the fore brush after "fore" in the brush list.</summary>
        public enum MessageType
        {
            Info = 0,
            Warning = 1,
            Error = 2,
        }

        /// <summary>A message line the view measures, draws and selects, ordered by its id.</summary>
        private interface IRenderedItem : IComparable<IRenderedItem>, IDisposable
        {
            ulong Id { get; }
            StringBase Message { get; }
            MessageType Type { get; }

            bool IsInitialized();
            int InitializeAndMeasure(DWriteTextFormat format, DWriteTextFormat timeFormat, int currentWidth);
            int SetLayoutWidthAndMeasure(int currentWidth);
            int MeasureLayoutHeight();
            void Render(D2D1DeviceContext context, PointF location, D2D1Brush foreBrush, D2D1Brush selectionBackBrush, D2D1Brush selectionForeBrush);
            void MarkSelection(PointF startPoint, PointF endPoint);
            Cursor? OnMouseMove(float x, float y);
            void AppendSelectionText(ref StringBuilderTiny builder);
        }

        partial class RenderedItem : IRenderedItem { }

        partial class SimpleRenderedItem : IRenderedItem { }
    }
}
