/*
 * Builds the wireframe of a unit hemisphere around the forward axis once, at type initialization,
 * as short straight segments. It holds the rim, a circle at 45° from forward, four meridian
 * half-circles at 45° bearing steps, eight rim ticks and four spokes from the centre. Each segment
 * carries a tone number for its group. The picker tests clicks against this same array.
 */
using System;
using System.Collections.Generic;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal static class HemisphereGeometry
    {
        public static readonly CompassLine[] Lines = Build();

        private static CompassLine[] Build()
        {
            var lines = new List<CompassLine>();
            // Each circle is 192 chords of π/96 (1.875°). Rim chords (forward 0) get tones 8 to
            // 199 by index, and other circles get the given tone.
            void Circle(double forward, double radius, int tone)
            {
                for (var i = 0; i < 192; i++)
                    lines.Add(new CompassLine(
                        Parallel(i * Math.PI / 96.0, forward, radius),
                        Parallel((i + 1) * Math.PI / 96.0, forward, radius), forward == 0 ? 8 + i : tone));
            }

            Circle(0, 1, 0);
            // Forward and radius both equal to √0.5 put this circle on the unit sphere at 45° from
            // forward.
            Circle(Math.Sqrt(0.5), Math.Sqrt(0.5), 1);
            for (var bearingIndex = 0; bearingIndex < 4; bearingIndex++)
            {
                var bearing = bearingIndex * Math.PI / 4.0;
                for (var i = 0; i < 96; i++)
                {
                    // Bearings 0° and 90° get tone 4 or 5, plus 2 on the first half (i < 48).
                    // Bearings 45° and 135° get tone 1.
                    var tone = bearingIndex % 2 == 0
                        ? 4 + bearingIndex / 2 + (i < 48 ? 2 : 0)
                        : 1;
                    // Latitude runs from -90° to 90° in 96 steps. Each meridian crosses the
                    // forward pole at latitude 0 and meets the rim at both the given bearing and
                    // the opposite one.
                    lines.Add(new CompassLine(
                        Meridian(-Math.PI / 2.0 + i * Math.PI / 96.0, bearing),
                        Meridian(-Math.PI / 2.0 + (i + 1) * Math.PI / 96.0, bearing), tone));
                }
            }

            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI / 4.0;
                const double Inner = 0.94;
                // Ticks run from radius 0.94 to the rim. Ticks every 90° get tones 4 to 7 and add
                // a spoke from the centre; the 45° ticks get tone 0.
                lines.Add(new CompassLine(
                    new CompassPoint(0, Math.Cos(angle) * Inner, Math.Sin(angle) * Inner),
                    new CompassPoint(0, Math.Cos(angle), Math.Sin(angle)),
                    i % 2 == 0 ? 4 + i / 2 : 0));
                if (i % 2 == 0) lines.Add(new CompassLine(
                    new CompassPoint(0, 0, 0), new CompassPoint(0, Math.Cos(angle), Math.Sin(angle)), 4 + i / 2));
            }
            return lines.ToArray();
        }

        private static CompassPoint Meridian(double latitude, double bearing) => new(
            Math.Max(0, Math.Cos(latitude)), Math.Sin(latitude) * Math.Cos(bearing),
            Math.Sin(latitude) * Math.Sin(bearing));

        private static CompassPoint Parallel(double angle, double forward, double radius) =>
            new(forward, radius * Math.Cos(angle), radius * Math.Sin(angle));
    }
}
