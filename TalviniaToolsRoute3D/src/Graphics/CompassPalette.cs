/*
 * Supplies the compass colours. There are four cardinal colours indexed 0 to 3, a solid brush for
 * one of them, and a frozen brush split between a cardinal and the next one. A ring colour is
 * found by angle, where each 90° span blends one cardinal linearly into the next.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal static class CompassPalette
    {
        public static readonly Color[] Cardinals =
        {
            Color.FromRgb(225, 65, 65), Color.FromRgb(30, 160, 100),
            Color.FromRgb(40, 135, 225), Color.FromRgb(255, 215, 0)
        };

        /// <summary>
        /// A quarter outside 0..3 makes the array index throw.
        /// </summary>
        public static Brush CardinalBrush(int quarter) => new SolidColorBrush(Cardinals[quarter]);

        public static Brush SplitBrush(int quarter)
        {
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(
                CardinalBrush(quarter), null, new RectangleGeometry(new Rect(0, 0, 0.5, 1))));
            group.Children.Add(new GeometryDrawing(
                CardinalBrush((quarter + 1) % 4), null, new RectangleGeometry(new Rect(0.5, 0, 0.5, 1))));
            // Stretch.Fill spreads the unit-square halves over the painted area: the left half is
            // quarter, and the right half is the next quarter, wrapping from 3 to 0.
            var brush = new DrawingBrush(group) { Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }

        public static Color RingColor(double degrees)
        {
            // The angle is folded into [0,360) even when negative, then divided into 90° spans.
            // For example, 135° gives 1.5, so start is 1 and blend is 0.5 between cardinals 1 and
            // 2.
            var position = ((degrees % 360.0) + 360.0) % 360.0 / 90.0;
            var start = (int)position;
            var blend = position - start;
            byte Mix(byte left, byte right) => (byte)Math.Round(left + (right - left) * blend);
            var first = Cardinals[start];
            var second = Cardinals[(start + 1) % 4];
            return Color.FromRgb(Mix(first.R, second.R), Mix(first.G, second.G), Mix(first.B, second.B));
        }
    }
}
