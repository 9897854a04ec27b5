/*
 * Small GUI extension helpers. They bring a window to the front from any thread, format a TimeSpan
 * as a fixed-width, colon-separated status string, test whether a point lies in a half-open
 * rectangle, and create a text layout with no size limit.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Window;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Windows.Structures;

namespace LorriVo.Windows.GUI.Utils {
    internal static partial class GenericExtensions {
        /// <summary>
        /// Can be called from any thread. Off the UI thread, the work is queued with BeginInvoke
        /// and this method returns before it runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ShortTopMostWindow(this CoreWindow _this) {
            if (_this.InvokeRequired)
                _this.BeginInvoke(new Action<CoreWindow>(ShortTopMostWindowCore), _this);
            else
                ShortTopMostWindowCore(_this);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ShortTopMostWindowCore(CoreWindow window) {
            // A window that is already TopMost is left alone, because the toggle below would end
            // by clearing its TopMost flag.
            if (window.TopMost)
                return;
            // Setting TopMost and then clearing it raises the window above the others without
            // leaving it pinned on top.
            window.TopMost = true;
            window.TopMost = false;
        }
        /// <summary>
        /// Produces days:hours:minutes:seconds. The day field is at least two digits wide, and the
        /// other fields are two digits each. For 1 day 2 h 3 min 4 s: hh=1, digits=2, and the
        /// result is "01:02:03:04".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static String ToStatusString(this in TimeSpan span) {
            long ticks = span.Ticks, hh, ss, mm, digits;
            // hh receives the whole-day count, and ticks keeps only the remainder within that day.
            hh = Math.DivRem(ticks, TimeSpan.TicksPerDay, out ticks);
            ticks /= TimeSpan.TicksPerSecond;
            // After these two DivRem steps, ss holds seconds, mm holds minutes, and ticks holds
            // the hours within the day.
            ticks = Math.DivRem(ticks, 60, out ss);
            ticks = Math.DivRem(ticks, 60, out mm);
            digits = hh < 100 ? 2 : MathHelper.Log10((uint)hh);
            // The length is the day field plus ":HH:MM:SS" (9 chars). The string is prefilled with
            // ':' so the separators never need to be written.
            string str = new String(':', (int)digits + 9);
            unsafe {
                fixed (char* ptr = str) {
                    // Day digits are written right to left, starting at the last position of the
                    // day field, by repeatedly taking the remainder of division by 10.
                    ushort* c = (ushort*)(ptr + digits - 1);
                    if (hh > 0) {
                        for (int i = 0; i < digits; i++) {
                            hh = Math.DivRem(hh, 10, out long num);
                            *(c--) = (ushort)(0x30 + num);
                        }
                    } else {
                        // A zero day count fills the whole day field with '0' characters.
                        for (int i = 0; i < digits; i++) {
                            *(c--) = 0x30;
                        }
                    }
                    // Starts just past the day field and its colon. Each bare d++ below steps over
                    // a prefilled colon.
                    ushort* d = (ushort*)(ptr + digits + 1);
                    *(d++) = (ushort)(ticks < 10 ? '0' : (0x30 + ticks / 10));
                    *(d++) = (ushort)(0x30 + ticks % 10);
                    d++;
                    *(d++) = (ushort)(mm < 10 ? '0' : (0x30 + mm / 10));
                    *(d++) = (ushort)(0x30 + mm % 10);
                    d++;
                    *(d++) = (ushort)(ss < 10 ? '0' : (0x30 + ss / 10));
                    *(d++) = (ushort)(0x30 + ss % 10);
                }
            }
            return str;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Contains(this Rectangle rectangle, in PointF point) {
            long left = rectangle.X, right = rectangle.Right, top = rectangle.Y, bottom = rectangle.Bottom;
            float x = point.X, y = point.Y;
            // Uses half-open bounds: the left and top edges are inside, the right and bottom edges
            // are outside. For X=0 and Width=10, x=9.5 is contained but x=10 is not.
            return left <= x && x < right && top <= y && y < bottom;
        }

        /// <summary>
        /// An infinite maximum width and height give a layout box that never constrains or wraps
        /// the text.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DWriteTextLayout CreateTextLayout(this DWriteFactory factory, StringBase str, DWriteTextFormat textFormat)
            => factory.CreateTextLayout(str, textFormat, float.PositiveInfinity, float.PositiveInfinity);
    }
}
