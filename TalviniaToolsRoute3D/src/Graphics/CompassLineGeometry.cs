/*
 * Plain value types for the compass: points on forward, right and up axes, screen points, toned
 * segments, pick results in degrees, and drag phases.
 */
namespace Talvinia.Tools.Route3D.Graphics
{
    internal readonly record struct CompassPoint(double Forward, double Right, double Up);
    internal readonly record struct CompassScreenPoint(double X, double Y);
    internal readonly record struct CompassLine(CompassPoint Start, CompassPoint End, int Tone);
    internal readonly record struct CompassLinePick(double AngleDegrees, double BearingDegrees);
    internal enum EndpointDragPhase { Move, Commit, Cancel }
}
