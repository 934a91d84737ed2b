/*
 * Turns obstacles, whether picked by the user or reported by a clash check, into axis-aligned
 * boxes in host-model coordinates, and measures how far a selected run's outer surface reaches
 * from its axis. FromReference and FromClash resolve the element and pick a transform: the link's
 * total transform for linked elements, identity otherwise. GetObstacleBounds applies that
 * transform to every corner of the element's model box and widens the box by any associated
 * insulation. GetEnvelopeRadius reads size parameters through PositiveParameter, adds insulation
 * for pipes and ducts, and passes the result to RequireRadius, which throws instead of returning a
 * fallback. ProjectLengthUnits supplies the project's own length label, formatting and parsing.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Talvinia.AvoidMepClash.Workflow.Models;
using Vec = Talvinia.AvoidMepClash.Core.Vec3;
using Bounds = Talvinia.AvoidMepClash.Core.Bounds3;

namespace Talvinia.AvoidMepClash.Revit;

/// <summary>
/// A selected obstacle, expressed in the host model's coordinate space. Linked elements may be
/// transformed by their link instance and by a non-default shared position, including rotation.
/// </summary>
public sealed record Obstacle(string Label, ElementId HostId, ElementId? LinkedElementId, Bounds Bounds);

public static class ObstacleGeometry
{
    public static Obstacle FromReference(Document host, Reference reference)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(reference);

        // A null element means the reference no longer points at anything in the host.
        var selected = host.GetElement(reference.ElementId)
            ?? throw new InvalidOperationException("The selected obstacle no longer exists. Select it again.");
        // A pick inside a link returns the link instance in the host; the real element is then
        // found in the link's document through LinkedElementId.
        if (selected is RevitLinkInstance link)
        {
            // InvalidElementId here means the link instance itself was picked, not an element
            // inside it.
            if (reference.LinkedElementId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Select a face or edge of an element inside the link, rather than the whole linked model.");
            var linkDoc = link.GetLinkDocument()
                ?? throw new InvalidOperationException("The selected linked model is unloaded or unavailable. Load the link and select an element again.");
            var element = linkDoc.GetElement(reference.LinkedElementId)
                ?? throw new InvalidOperationException("The selected element is unavailable in the linked model. Select it again.");
            if (element is RevitLinkInstance)
                throw new InvalidOperationException("Select an individual obstacle in a directly linked model. Nested link instances are not supported.");
            // The total transform maps link coordinates into host coordinates, so all obstacles
            // end up in one space.
            var bounds = GetObstacleBounds(element, link.GetTotalTransform());
            // HostId holds the link instance and LinkedElementId the element inside it; host
            // obstacles below leave LinkedElementId null.
            return new Obstacle($"{Describe(element)} — {link.Name}", link.Id, element.Id, bounds);
        }
        return new Obstacle(
            Describe(selected),
            selected.Id,
            null,
            GetObstacleBounds(selected, Transform.Identity));
    }

    /// <summary>
    /// The obstacle of an automatic clash; a linked one is moved into host space by its link.
    /// </summary>
    public static Obstacle FromClash(Document host, ClashResult clash)
    {
        var element = clash.ClashingElement
            ?? throw new InvalidOperationException("A clashing element is unavailable. Run the check again.");
        // The link's transform is used only when the clash is marked linked and its LinkInstanceId
        // resolves to a link; otherwise the element's own coordinates are taken as host
        // coordinates.
        if (clash.IsLinked && host.GetElement(clash.LinkInstanceId) is RevitLinkInstance link)
            return new Obstacle($"{Describe(element)} — {link.Name}", link.Id, element.Id,
                GetObstacleBounds(element, link.GetTotalTransform()));
        return new Obstacle(Describe(element), element.Id, null, GetObstacleBounds(element, Transform.Identity));
    }

    /// <summary>
    /// Up and Down are vertical; Left and Right are horizontal and square to the run, seen along
    /// its direction. Auto and Manual name no direction of their own.
    /// </summary>
    public static Vec OffsetDirection(AvoidDirection direction, Vec along) => direction switch
    {
        AvoidDirection.Up => new Vec(0, 0, 1),
        AvoidDirection.Down => new Vec(0, 0, -1),
        AvoidDirection.Left => new Vec(-along.Y, along.X, 0).Normalized(),
        AvoidDirection.Right => new Vec(along.Y, -along.X, 0).Normalized(),
        _ => throw new ArgumentOutOfRangeException(nameof(direction), "Choose Up, Down, Left, or Right.")
    };

    public static Bounds GetBounds(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Identity transform, with no insulation added: the plain model box in the element's own
        // document coordinates.
        return TransformBounds(GetModelBox(element), Transform.Identity);
    }

    /// <summary>
    /// Outside envelope around a selected run, including installed insulation. Rectangular ducts and
    /// cable trays are measured by half of their cross-section diagonal.
    /// </summary>
    public static double GetEnvelopeRadius(MEPCurve source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The thickest insulation layer, which is zero for conduit and cable tray.
        var insulation = GetInsulationThickness(source);
        switch (source)
        {
            case Pipe:
            {
                // Envelope radius is the largest positive actual cross-section dimension.
                var size = Math.Max(
                    PositiveParameter(source, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER),
                    PositiveParameter(source, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
                // The larger of outer and nominal diameter is used, so a missing outer diameter
                // falls back to the nominal one. Example: outer 0.2 with insulation 0.05 gives 0.1
                // + 0.05 = 0.15.
                return RequireRadius(size / 2 + insulation, size > 0);
            }
            case Conduit:
            {
                var size = Math.Max(
                    PositiveParameter(source, BuiltInParameter.RBS_CONDUIT_OUTER_DIAMETER),
                    PositiveParameter(source, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM));
                // Conduit gets no insulation term.
                return RequireRadius(size / 2, size > 0);
            }
            case CableTray:
            {
                var width = PositiveParameter(source, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                var height = PositiveParameter(source, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                // Half the diagonal is the radius of the circle through the corners: width 0.4 and
                // height 0.3 give √0.25 / 2 = 0.25.
                return RequireRadius(Math.Sqrt(width * width + height * height) / 2, width > 0 && height > 0);
            }
            case Duct:
            {
                var dimension = PositiveParameter(source, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                var width = PositiveParameter(source, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var height = PositiveParameter(source, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                // Both width and height present means a rectangular duct. Insulation lines every
                // side, so each dimension grows by twice its thickness. For example, 0.4 × 0.3
                // with 0.05 becomes 0.5 × 0.4, a radius of about 0.32.
                if (width > 0 && height > 0)
                {
                    width += 2 * insulation;
                    height += 2 * insulation;
                    return RequireRadius(Math.Sqrt(width * width + height * height) / 2, true);
                }
                // Without width and height the duct is treated as round; if the diameter is also
                // missing, RequireRadius throws.
                return RequireRadius(dimension / 2 + insulation, dimension > 0);
            }
            default:
                throw new InvalidOperationException("Select a straight pipe, duct, cable tray, or conduit.");
        }
    }

    /// <summary>
    /// Coordinates are copied unchanged, with no unit or transform conversion.
    /// </summary>
    public static Vec ToVec(XYZ point) => new(point.X, point.Y, point.Z);
    public static XYZ ToXyz(Vec point) => new(point.X, point.Y, point.Z);

    private static Bounds GetObstacleBounds(Element element, Transform modelToHost)
    {
        var bounds = TransformBounds(GetModelBox(element), modelToHost);
        // Elements that cannot carry insulation keep their plain box.
        if (!CanHostInsulation(element))
            return bounds;

        /* Every associated insulation element is part of the physical obstacle. */
        foreach (var insulationId in InsulationLiningBase.GetInsulationIds(element.Document, element.Id))
        {
            // Insulation ids are resolved in the element's own document, which for a linked
            // obstacle is the link document.
            var insulation = element.Document.GetElement(insulationId)
                ?? throw new InvalidOperationException("An obstacle's insulation is unavailable. Reload the model and select it again.");
            // Insulation goes through the same link transform as its host element, so both boxes
            // share one space.
            var outside = TransformBounds(GetModelBox(insulation), modelToHost);
            // The running box is replaced by the union of itself and the insulation box.
            bounds = new Bounds(
                new Vec(Math.Min(bounds.Min.X, outside.Min.X), Math.Min(bounds.Min.Y, outside.Min.Y), Math.Min(bounds.Min.Z, outside.Min.Z)),
                new Vec(Math.Max(bounds.Max.X, outside.Max.X), Math.Max(bounds.Max.Y, outside.Max.Y), Math.Max(bounds.Max.Z, outside.Max.Z)));
        }
        return bounds;
    }

    /// <summary>
    /// Non-placeholder pipes and ducts, plus pipe and duct fittings and accessories, are the
    /// elements whose insulation gets looked up.
    /// </summary>
    private static bool CanHostInsulation(Element element) => element switch
    {
        Pipe pipe => !pipe.IsPlaceholder,
        Duct duct => !duct.IsPlaceholder,
        FamilyInstance when element.Category is { } category && (BuiltInCategory)category.Id.Value is
            BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_PipeFitting or
            BuiltInCategory.OST_DuctAccessory or BuiltInCategory.OST_DuctFitting => true,
        _ => false
    };

    private static BoundingBoxXYZ GetModelBox(Element element)
    {
        // Passing a null view asks Revit for the model box rather than a view-specific one.
        var box = element.get_BoundingBox(null);
        if (box is null || !box.Enabled)
            throw new InvalidOperationException($"{Describe(element)} has no usable model bounding box. Select a physical model element.");
        return box;
    }

    /// <summary>Convert all eight bounding-box corners; a link transform can rotate the AABB.</summary>
    private static Bounds TransformBounds(BoundingBoxXYZ box, Transform modelToHost)
    {
        // The box's own transform takes Min and Max into the element's document coordinates, and
        // modelToHost then carries them into host space.
        var transform = modelToHost.Multiply(box.Transform);
        var min = new Vec(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var max = new Vec(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        // Bits 0, 1 and 2 of i choose Min or Max on X, Y and Z. For example, i = 5 (binary 101)
        // gives (Max.X, Min.Y, Max.Z), and the eight values of i cover every corner.
        for (var i = 0; i < 8; i++)
        {
            var corner = transform.OfPoint(new XYZ(
                (i & 1) == 0 ? box.Min.X : box.Max.X,
                (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                (i & 4) == 0 ? box.Min.Z : box.Max.Z));
            if (!double.IsFinite(corner.X) || !double.IsFinite(corner.Y) || !double.IsFinite(corner.Z))
                throw new InvalidOperationException("The obstacle has invalid geometry bounds. Select another element.");
            // Min and max start at opposite infinities, so the first corner sets both.
            min = new Vec(Math.Min(min.X, corner.X), Math.Min(min.Y, corner.Y), Math.Min(min.Z, corner.Z));
            max = new Vec(Math.Max(max.X, corner.X), Math.Max(max.Y, corner.Y), Math.Max(max.Z, corner.Z));
        }
        return new(min, max);
    }

    private static double GetInsulationThickness(MEPCurve source)
    {
        // Only pipes and ducts have their insulation counted.
        if (source is not Pipe and not Duct)
            return 0;
        var insulation = 0d;
        foreach (var id in InsulationLiningBase.GetInsulationIds(source.Document, source.Id))
            if (source.Document.GetElement(id) is InsulationLiningBase layer)
            {
                /* Pipe insulation can have a valid zero thickness; treating that as unavailable creates
                a false exception. A negative or non-finite value is, however, corrupt model data. */
                if (!double.IsFinite(layer.Thickness) || layer.Thickness < 0)
                    throw new InvalidOperationException("The selected run has invalid insulation thickness.");
                // Layers are not summed; the thickest one is used.
                insulation = Math.Max(insulation, layer.Thickness);
            }
        return insulation;
    }

    /// <summary>
    /// Missing and non-positive parameters mean "use another dimension", not "the run is invalid".
    /// </summary>
    private static double PositiveParameter(Element element, BuiltInParameter parameterId)
    {
        var parameter = element.get_Parameter(parameterId);
        // An absent or non-double parameter counts as 0, as does NaN, infinity or a non-positive
        // value below.
        if (parameter is not { StorageType: StorageType.Double })
            return 0;
        var value = parameter.AsDouble();
        return double.IsFinite(value) && value > 0 ? value : 0;
    }

    /// <summary>Do not turn an invalid dimensions query into a default radius and silently reroute it.</summary>
    private static double RequireRadius(double radius, bool hasDimensions)
    {
        // hasDimensions lets a caller reject a case where a positive radius came only from
        // insulation.
        if (!hasDimensions || !double.IsFinite(radius) || radius <= 0)
            throw new InvalidOperationException("Cannot determine the selected run's outside dimensions. Check its type and size before routing.");
        return radius;
    }

    private static string Describe(Element element)
        => $"{element.Category?.Name ?? "Element"}: {element.Name} [{element.Id.Value}]";
}

internal static class ProjectLengthUnits
{
    public static LengthDisplay For(Document document)
    {
        // Label, formatter and parser all read the same Units object, so shown and typed lengths
        // agree; values in and out are internal feet, and a parse failure gives null rather than
        // an exception.
        var units = document.GetUnits();
        /* Preserve each project's own user-selected formatting. */
        return new(
            LabelUtils.GetLabelForUnit(units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId()),
            feet => UnitFormatUtils.Format(units, SpecTypeId.Length, feet, true),
            text => UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out var feet) ? feet : null);
    }
}
