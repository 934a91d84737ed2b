using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

/// <summary>
/// The small model a command runs on: a level, an insulated 20 ft pipe with its type and system,
/// a duct crossing it, and a linked model holding a wall that the pipe also crosses.
/// </summary>
internal static class SmallModel
{
    public static (Document Document, Reference Pick) Build()
    {
        var document = new Document("Example");
        var level = Level.Create(document, 0);
        level.Name = "Level 1";
        var pipeType = document.AddElement(new ElementType { Name = "Standard" });
        var system = document.AddElement(new ElementType { Name = "Domestic Cold Water" });
        var pipe = Pipe.Create(document, system.Id, pipeType.Id, level.Id, new XYZ(0, 0, 10), new XYZ(20, 0, 10));
        pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)!.Set(0.25);
        PipeInsulation.Create(document, pipe.Id, document.AddElement(new ElementType { Name = "Fibreglass" }).Id, 0.08);

        var ductType = document.AddElement(new DuctType { Name = "Rectangular Duct" });
        var duct = Duct.Create(document, system.Id, ductType.Id, level.Id, new XYZ(7, -5, 10), new XYZ(7, 5, 10));
        duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.Set(1.0);
        duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.Set(1.0);

        // The linked model is placed 10 ft along X; its wall stands 3 ft from its origin, so at 13 ft in the host.
        var linked = new Document("Linked Architecture");
        linked.AddElement(new Element
        {
            Name = "Basic Wall",
            Category = linked.GetCategory(BuiltInCategory.OST_Walls),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(3, -5, 8), Max = new XYZ(3.5, 5, 12) }
        });
        document.AddElement(new RevitLinkInstance(linked, Transform.CreateTranslation(new XYZ(10, 0, 0))) { Name = "Linked Architecture.rvt" });

        return (document, new Reference(pipe) { GlobalPoint = new XYZ(0.5, 0, 10) });
    }

    public static string Describe(Element element)
    {
        var type = element.Document.GetElement(element.GetTypeId())?.Name;
        var text = $"{element.Id} {element.GetType().Name} '{type ?? element.Name}' ({element.Category?.Name ?? "no category"})";
        return element.Location is LocationCurve curve ? $"{text} {curve.Curve.GetEndPoint(0)} -> {curve.Curve.GetEndPoint(1)}" : text;
    }
}
