/*
 * Maps a screen click to a direction on the compass hemisphere. Each segment of
 * HemisphereGeometry.Lines is projected with the caller's function. The closest point on the
 * closest segment within tolerance is carried back to 3D by the same ratio and scaled to unit
 * length. The winning point becomes an angle from the forward axis and a bearing. Null means no
 * segment came within tolerance.
 */
using System;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal static class CompassLinePicker
    {
        /// <summary>Picks the nearest compass segment. A shared screen position prefers the point nearest the normal.</summary>
        public static CompassLinePick? Pick(
            CompassScreenPoint click,
            Func<CompassPoint, CompassScreenPoint> project,
            double tolerancePixels = 6.0)
        {
            // This compares squared distances, so no square roots are needed. The default 6 px
            // gives 36.
            var bestDistance = tolerancePixels * tolerancePixels;
            CompassPoint? best = null;

            foreach (var line in HemisphereGeometry.Lines)
            {
                var start = project(line.Start);
                var end = project(line.End);
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var lengthSquared = dx * dx + dy * dy;
                // Segments that project to a single screen point are skipped, which avoids
                // dividing by zero.
                if (lengthSquared < 1e-12) continue;

                // Ratio is where the click's perpendicular foot falls along the segment, bounded
                // to 0..1. For example, start (0,0), end (10,0) and click (15,3) give 1.5, which
                // is bounded to 1.
                var ratio = NetMath.Clamp(
                    ((click.X - start.X) * dx + (click.Y - start.Y) * dy) / lengthSquared,
                    0.0, 1.0);
                // In the example, the squared distance from (15,3) to (10,0) is 34, which is
                // inside the default 36.
                var distance = Math.Pow(click.X - start.X - ratio * dx, 2) +
                               Math.Pow(click.Y - start.Y - ratio * dy, 2);
                if (!NetMath.IsFinite(distance) || distance > bestDistance + 1e-9) continue;

                var point = new CompassPoint(
                    line.Start.Forward + ratio * (line.End.Forward - line.Start.Forward),
                    line.Start.Right + ratio * (line.End.Right - line.Start.Right),
                    line.Start.Up + ratio * (line.End.Up - line.Start.Up));
                var length = Math.Sqrt(point.Forward * point.Forward +
                                       point.Right * point.Right +
                                       point.Up * point.Up);
                // The centre, where the spokes start, has no direction and cannot be picked.
                if (length < 1e-9) continue;
                point = new CompassPoint(point.Forward / length, point.Right / length, point.Up / length);

                // On a tie within 1e-9, the earlier point is kept unless the new one has a larger
                // Forward, meaning it is nearer the normal.
                if (Math.Abs(distance - bestDistance) < 1e-9 &&
                    best is not null &&
                    point.Forward <= best.Value.Forward) continue;

                bestDistance = distance;
                best = point;
            }

            if (best is not { } pick) return null;

            // Forward 1 gives 0° and Forward 0 gives 90°. Bounding the value keeps Acos in range.
            var angle = Math.Acos(NetMath.Clamp(pick.Forward, 0.0, 1.0)) * 180.0 / Math.PI;
            // Bearing turns from the right axis toward up and is shifted into 0..360. For example,
            // Right 0 and Up -1 give -90 + 360 = 270.
            var bearing = (Math.Atan2(pick.Up, pick.Right) * 180.0 / Math.PI + 360.0) % 360.0;
            return new CompassLinePick(angle, bearing);
        }
    }
}
