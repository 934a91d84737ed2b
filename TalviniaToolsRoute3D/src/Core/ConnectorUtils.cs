/*
 * Reads a Revit pipe's connectors and geometry. It collects unconnected end connectors and picks
 * the one closest to a point, optionally only within a tolerance. It also derives the outward
 * direction at the active end and resolves a level id. Both finders build on GetOpenEndConnectors,
 * so they return null when no end is open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Talvinia.Tools.Route3D.Core;

internal static class ConnectorUtils
{
    public static IReadOnlyList<Connector> GetOpenEndConnectors(Pipe pipe)
    {
        var connectors = new List<Connector>();
        foreach (Connector c in pipe.ConnectorManager.Connectors)
        {
            // Only End-type connectors that are not connected count.
            if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                connectors.Add(c);
        }
        return connectors;
    }

    public static Connector? FindNearestOpenEndConnector(Pipe pipe, XYZ point)
    {
        return GetOpenEndConnectors(pipe)
            .OrderBy(c => c.Origin.DistanceTo(point))
            .FirstOrDefault();
    }

    /// <summary>Finds the open end that is literally near an expected endpoint.
    /// Unlike FindNearestOpenEndConnector, this never silently swaps the moved
    /// connector with the stationary connector of the same pipe.</summary>
    public static Connector? FindOpenEndNear(Pipe pipe, XYZ expectedOrigin, double toleranceFeet = 0.0001)
    {
        Connector? nearest = GetOpenEndConnectors(pipe)
            .OrderBy(c => c.Origin.DistanceTo(expectedOrigin))
            .FirstOrDefault();

        // An end 0.001 ft away with the default 0.0001 tolerance is rejected, giving null.
        return nearest is not null && nearest.Origin.DistanceTo(expectedOrigin) <= toleranceFeet
            ? nearest
            : null;
    }

    public static XYZ GetOutwardDirection(Pipe pipe, XYZ activeConnectorOrigin)
    {
        if (pipe.Location is not LocationCurve loc)
            throw new InvalidOperationException("The selected pipe does not expose a valid LocationCurve.");

        Curve curve = loc.Curve;
        XYZ p0 = curve.GetEndPoint(0);
        XYZ p1 = curve.GetEndPoint(1);
        // When both endpoints are equally far, the start is chosen.
        bool startIsActive = activeConnectorOrigin.DistanceTo(p0) <= activeConnectorOrigin.DistanceTo(p1);

        XYZ tangent = curve.ComputeDerivatives(startIsActive ? 0 : 1, true).BasisX.Normalize();
        // At the start, the tangent runs into the pipe, so it is negated to point outward.
        return startIsActive ? tangent.Negate() : tangent;
    }

    public static ElementId? GetReferenceLevelId(Document doc, Pipe pipe, XYZ origin)
    {
        if (pipe.ReferenceLevel is not null)
            return pipe.ReferenceLevel.Id;

        // Falls back to the level nearest the point's elevation.
        return Level.GetNearestLevelId(doc, origin.Z);
    }
}
