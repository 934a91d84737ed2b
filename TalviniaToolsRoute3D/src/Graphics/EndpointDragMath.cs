/*
 * Turns pointer movement into a segment length while an endpoint is dragged. The snapshot holds
 * the endpoint's screen position, the screen pixels moved per millimetre of length, the starting
 * length and the bounds. LengthAt projects the pointer offset onto that pixel vector.
 */
using System;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal sealed record EndpointDragSnapshot(
        CompassScreenPoint Endpoint,
        CompassScreenPoint PixelsPerMillimeter,
        double InitialLength,
        double MinimumLength,
        double MaximumLength)
    {
        /// <summary>
        /// A near-zero pixels-per-millimetre vector turns off both dragging and hit testing.
        /// </summary>
        public bool CanDrag => AxisSquared > 1e-6;
        private double AxisSquared => PixelsPerMillimeter.X * PixelsPerMillimeter.X +
                                      PixelsPerMillimeter.Y * PixelsPerMillimeter.Y;

        public bool Contains(CompassScreenPoint point) => CanDrag &&
            Math.Pow(point.X - Endpoint.X, 2) + Math.Pow(point.Y - Endpoint.Y, 2) <= 81.0;

        public double LengthAt(CompassScreenPoint pointer, CompassScreenPoint pressed)
        {
            if (!CanDrag) return InitialLength;
            // The offset is dotted with the axis and divided by the axis's squared length. For
            // example, with axis (2,0), a pointer 10 px right of the press gives 20/4 = 5 mm added
            // before bounding.
            var millimeters = ((pointer.X - pressed.X) * PixelsPerMillimeter.X +
                               (pointer.Y - pressed.Y) * PixelsPerMillimeter.Y) / AxisSquared;
            return NetMath.Clamp(InitialLength + millimeters, MinimumLength, MaximumLength);
        }
    }

    internal readonly record struct EndpointDragUpdate(double LengthMillimeters, EndpointDragPhase Phase);
}
