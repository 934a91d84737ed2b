using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Talvinia.AvoidMepClash.Revit;

/// <summary>
/// Solid geometry of elements and Boolean tests between solids, for clash detection.
/// </summary>
internal static class SolidIntersectionHelper
{
    /// <summary>Volumes at or below this (cubic feet) count as touching, not intersecting.</summary>
    const double VolumeTolerance = 1e-9;

    /// <summary>
    /// The element's own solids plus those of its insulation, so an obstacle's or a run's
    /// insulation counts as part of its host.
    /// </summary>
    public static IReadOnlyList<Solid> GetPhysicalSolids(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var solids = new List<Solid>();
        AddSolids(element.get_Geometry(new Options()), solids);
        if (element is Pipe or Duct or FamilyInstance)
            foreach (var id in InsulationLiningBase.GetInsulationIds(element.Document, element.Id))
                if (element.Document.GetElement(id) is { } insulation)
                    AddSolids(insulation.get_Geometry(new Options()), solids);
        return solids;
    }

    static void AddSolids(GeometryElement? geometry, List<Solid> solids)
    {
        if (geometry is null) return;
        foreach (GeometryObject item in geometry)
        {
            if (item is Solid solid && solid.Volume > VolumeTolerance)
                solids.Add(solid);
            else if (item is GeometryInstance instance)
                AddSolids(instance.GetInstanceGeometry(), solids);
        }
    }

    /// <summary>The axis-aligned box around all the solids, in their own coordinates.</summary>
    public static Outline GetOutline(IEnumerable<Solid> solids)
    {
        Outline? outline = null;
        foreach (var solid in solids)
        {
            var box = solid.GetBoundingBox();
            for (var i = 0; i < 8; i++)
            {
                var corner = box.Transform.OfPoint(new XYZ(
                    (i & 1) == 0 ? box.Min.X : box.Max.X,
                    (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (i & 4) == 0 ? box.Min.Z : box.Max.Z));
                if (outline is null) outline = new Outline(corner, corner);
                else outline.AddPoint(corner);
            }
        }
        return outline ?? throw new InvalidOperationException("No solid geometry to bound.");
    }

    public static string Describe(Element element)
        => $"{element.Category?.Name ?? "Element"}: {element.Name} [{element.Id.Value}]";

    public static bool SolidsIntersect(Solid a, Solid b) => GetIntersectionSolid(a, b) is not null;

    /// <summary>Null when the solids do not meet or only touch.</summary>
    public static Solid? GetIntersectionSolid(Solid a, Solid b)
    {
        var intersection = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
        return intersection is not null && intersection.Volume > VolumeTolerance ? intersection : null;
    }
}
