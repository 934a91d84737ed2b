/*
 * Builds a replacement segment of the same class as a pipe, duct, conduit or cable tray, running
 * between two given points. It reuses the source's type and reference level, plus the system type
 * for pipes and ducts. Create picks the matching Revit Create call by class. It then forces the
 * source's cross-section onto the new element through SetSize, which throws rather than leave a
 * different size. CopyMetadata then copies the writable parameters, and the mark is either copied
 * or blanked according to copyMark. Every call changes the document, so it needs an open
 * transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Talvinia.AvoidMepClash.Revit;

/// <summary>Create a new run of the same MEP class and copy its dimensions and parameters.</summary>
internal static class MepCurveFactory
{
    public static MEPCurve Create(Document doc, MEPCurve source, XYZ start, XYZ end, bool copyMark)
    {
        // ReferenceLevel is preferred and LevelId is the fallback when it is null; an id that does
        // not resolve to a Level stops here, before any element is made.
        var levelId = source.ReferenceLevel?.Id ?? source.LevelId;
        if (doc.GetElement(levelId) is not Level)
            throw new InvalidOperationException("The source run has no valid reference level. Assign a level before rerouting.");
        // The new run is created with the source's element type id, so both share one type.
        var typeId = source.GetTypeId();

        MEPCurve result;
        switch (source)
        {
            case Pipe pipe:
                result = Pipe.Create(
                    doc,
                    SystemType(source, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM),
                    typeId,
                    levelId,
                    start,
                    end);
                // The size is set after creation so the new pipe's diameter equals the source's,
                // whatever the type would give; SetSize throws if it cannot.
                SetSize(result, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, pipe.Diameter);
                break;
            case Duct:
                result = Duct.Create(
                    doc,
                    SystemType(source, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM),
                    typeId,
                    levelId,
                    start,
                    end);
                // Duct sizing depends on the connector profile, so it is handled separately.
                CopyDuctSize(source, result);
                break;
            case Conduit conduit:
                // Conduit and cable tray creation take no system type, and the level comes after
                // the points here.
                result = Conduit.Create(doc, typeId, start, end, levelId);
                SetSize(result, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, conduit.Diameter);
                break;
            case CableTray tray:
                result = CableTray.Create(doc, typeId, start, end, levelId);
                // Trays need both width and height applied, each checked on its own.
                SetSize(result, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, tray.Width);
                SetSize(result, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, tray.Height);
                break;
            default:
                throw new InvalidOperationException("Select a pipe, duct, conduit, or cable tray.");
        }

        CopyMetadata(source, result, copyMark);
        // When the mark is not carried over, a writable mark on the new element is cleared to an
        // empty string; a read-only or absent mark is left as it is.
        if (!copyMark && result.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) is { IsReadOnly: false } mark)
            mark.Set("");
        return result;
    }

    /// <summary>Copy the dimensions that match the profile of the source duct's end connector.</summary>
    private static void CopyDuctSize(MEPCurve source, Element target)
    {
        // The first End connector decides the profile for the whole duct.
        var endConnector = source.ConnectorManager.Connectors.Cast<Connector>()
            .First(c => c.ConnectorType == ConnectorType.End);
        // Round ducts carry only a diameter, while any other profile copies width and height.
        if (endConnector.Shape == ConnectorProfileType.Round)
        {
            CopySize(source, target, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            return;
        }
        CopySize(source, target, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        CopySize(source, target, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
    }

    private static ElementId SystemType(MEPCurve source, BuiltInParameter parameter)
    {
        // Tries the run's own system-type parameter first, then the type of the system it belongs
        // to; null and InvalidElementId both count as missing.
        var id = source.get_Parameter(parameter)?.AsElementId();
        if (id is null || id == ElementId.InvalidElementId)
            id = source.MEPSystem?.GetTypeId();
        if (id is null || id == ElementId.InvalidElementId)
            throw new InvalidOperationException("The source run has no valid system type. Assign its pipe/duct system type before rerouting.");
        return id;
    }

    private static void CopySize(Element source, Element target, BuiltInParameter parameter)
        => SetSize(target, parameter, source.get_Parameter(parameter)?.AsDouble() ?? 0);

    private static void SetSize(Element target, BuiltInParameter parameter, double value)
    {
        var size = target.get_Parameter(parameter);
        // NaN, infinity, zero and negative sizes are refused, as is a target parameter that is
        // absent or not stored as a double.
        if (!double.IsFinite(value) || value <= 0 ||
            size is not { StorageType: StorageType.Double })
            throw new InvalidOperationException("Cannot reproduce the source run's cross-section dimensions.");

        /* Only mutate values which require a change; a size that already matches is accepted
        even when its parameter is read-only. */
        if (Math.Abs(size.AsDouble() - value) <= 1e-8)
            return;
        // A Set that returns false is handled like a read-only parameter.
        if (size.IsReadOnly || !size.Set(value))
            throw new InvalidOperationException("Cannot apply the source run's cross-section dimensions to the new segment.");
    }

    private static void CopyMetadata(Element source, Element target, bool copyMark)
    {
        // Only parameters that hold a value and are writable on the source are considered.
        foreach (var original in source.Parameters.Cast<Parameter>().Where(p => p.HasValue && !p.IsReadOnly))
        {
            // Negative ids mark built-in parameters; of those only string ones are copied, so
            // built-in numbers and ids are left to the sizing code and creation.
            var builtIn = original.Id.Value < 0L;
            if (builtIn && original.StorageType != StorageType.String)
                continue;
            if (!copyMark && original.Id == new ElementId(BuiltInParameter.ALL_MODEL_MARK))
                continue;

            // Shared parameters are matched by GUID, built-in ones by their enum value, and any
            // others by an equal parameter id on the target.
            var destination = original.IsShared ? target.get_Parameter(original.GUID) :
                builtIn ? target.get_Parameter((BuiltInParameter)original.Id.Value) :
                target.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == original.Id);
            // A missing, read-only or differently stored destination is skipped quietly; only a
            // failed Set is an error.
            if (destination is null || destination.IsReadOnly || destination.StorageType != original.StorageType)
                continue;
            var copied = original.StorageType switch
            {
                StorageType.String => destination.Set(original.AsString() ?? ""),
                StorageType.Integer => destination.Set(original.AsInteger()),
                StorageType.Double => destination.Set(original.AsDouble()),
                StorageType.ElementId => destination.Set(original.AsElementId()),
                _ => true
            };
            // Any storage type outside the four handled ones counts as copied without writing
            // anything.
            if (!copied)
                throw new InvalidOperationException($"Could not copy the source's {original.Definition.Name} parameter to the new segment.");
        }
    }
}
