using System;
using System.Drawing;
using System.Windows.Forms;

using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;
using ConcreteUI.Graphics.Native.DirectWrite;

using ConcreteUI.Window;

using LorriVo.Common.Collections;
using LorriVo.Windows.Collections;
using LorriVo.Common.Text;

namespace LorriVo.Windows.GUI.Controls
{
    partial class LogView
    {
        /// <summary>What the view keeps in place when old messages drop off the top.</summary>
        public enum ScrollBehaviors
        {
            KeepItem = 0,
            KeepScrollBar = 1,
        }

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

        private static readonly string[] _brushNames;

        public ScrollBehaviors ScrollBehavior { get; set; }

        private readonly D2D1Brush[] _brushes;
        private readonly CoreWindow _window;
        private readonly ItemStore _store;
        private UnwrappableList<IRenderedItem> _selectedItems;
        private IRenderedItem? _hoveredItem;
        private Cursor? _cursor;
        private bool _isPressing;
        private PointF _pressingPoint;
        private PointF _recordedPoint;

        partial class ItemStore
        {
            private const float FontSize = 14.0f;

            private readonly object _syncLock;
            private readonly bool _allowTimeField;
            private readonly IBigList<int> _sortedItemMapping_Keys;
            private readonly IBigList<IRenderedItem> _sortedItemMapping_Values;
            private string _fontName;
            private int _itemWidth;
            private ulong _idCounter;
        }

        partial class RenderedItem : IRenderedItem
        {
            /// <summary>The widest time field measured so far; every item lines its message up after it.</summary>
            private static float _maxTimeFieldWidth;

            private readonly ulong _id;
            private readonly MessageType _type;
            private readonly StringBase _time;
            private readonly StringBase _message;
            private DWriteTextLayout? _layout;
            private DWriteTextLayout? _timeLayout;
            private PointF _selectionStartPoint;
            private PointF _selectionEndPoint;
            private bool _disposed;
        }

        partial class SimpleRenderedItem : IRenderedItem
        {
            private readonly ulong _id;
            private readonly MessageType _type;
            private readonly StringBase _message;
            private DWriteTextLayout? _layout;
            private PointF _selectionStartPoint;
            private PointF _selectionEndPoint;
            private bool _disposed;
        }
    }
}
