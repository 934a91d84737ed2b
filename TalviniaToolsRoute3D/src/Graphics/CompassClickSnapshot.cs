/*
 * Holds the visible screen rectangle, a projection and marker positions, and turns a click point
 * into a compass line pick when it is inside the view and away from every marker.
 */
using System.Windows;
using Talvinia.Tools.Route3D.UI;

namespace Talvinia.Tools.Route3D.Graphics;

internal sealed record CompassClickSnapshot(double Left, double Top, double Right, double Bottom,
    Func<CompassPoint, CompassScreenPoint> Project, CompassScreenPoint[] Markers)
{
    public bool InView(CompassScreenPoint point)
    {
        return point.X >= Left && point.X <= Right && point.Y >= Top && point.Y <= Bottom;
    }

    public CompassLinePick? Pick(CompassScreenPoint point)
    {
        // A click outside the view, or within 9 units of any marker (squared distance up to 81),
        // gives no pick; otherwise the picker uses a tolerance of 6.
        if (!InView(point) || Markers.Any(p => Math.Pow(point.X - p.X, 2) + Math.Pow(point.Y - p.Y, 2) <= 81))
            return null;
        return CompassLinePicker.Pick(point, Project, 6);
    }
}
