/*
 * Builds a check-mark shape once and caches it in the caller's field. Later calls return the
 * cached resource even when the bounds or stroke style differ. The mark is an open path of two
 * segments scaled to the bounds. If the context is a D2D1DeviceContext1, the path becomes a
 * stroked realization and is disposed; otherwise the path itself is cached.
 */
using System.Numerics;
using LorriVo.Windows.Graphics.Native.Direct2D;
using LorriVo.Windows.Graphics.Native.Direct2D.Geometry;
using LorriVo.Windows.Graphics.Native.Direct3D;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Controls {
    static class ControlHelper {
        public static unsafe D2D1Resource GetOrCreateCheckSign(ref D2D1Resource? checkSign, D2D1DeviceContext context, D2D1StrokeStyle strokeStyle, in Rect drawingBounds) {
            if (checkSign is not null) {
                return checkSign;
            }
            D2D1PathGeometry checkSignGeometry = context.GetFactory().CreatePathGeometry();
            D2D1GeometrySink checkSignGeometrySink = checkSignGeometry.Open();
            // The mark sits on a 7-unit grid inset by 1. For width 16, factor is 2, giving points
            // (3,7), (7,11) and (13,5).
            float factor = (drawingBounds.Width - 2) / 7F;
            checkSignGeometrySink.BeginFigure(new(1 + factor * 1, 1 + factor * 3), D2D1FigureBegin.Filled);
            checkSignGeometrySink.AddLine(new(1 + factor * 3, 1 + factor * 5));
            checkSignGeometrySink.AddLine(new(1 + factor * 6, 1 + factor * 2));
            checkSignGeometrySink.EndFigure(D2D1FigureEnd.Open);
            checkSignGeometrySink.Close();
            if (context is D2D1DeviceContext1 d2d1dc1) {
                Matrix3x2 transform = Matrix3x2.Identity * Matrix3x2.CreateScale(96F / 96F, 96F / 96F);
                checkSign = d2d1dc1.CreateStrokedGeometryRealization(
                    checkSignGeometry, 0.25F / (4 * D2D1.D2D1ComputeMaximumScaleFactor(&transform)), 2F, strokeStyle);
                checkSignGeometry.Dispose();
            } else {
                checkSign = checkSignGeometry;
            }
            return checkSign;
        }
    }
}
