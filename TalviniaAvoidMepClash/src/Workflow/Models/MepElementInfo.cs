/*
 * Bundles a Revit element with data about it: its size values and whether it is rectangular, its
 * type, system type, level, workset and phase ids, its center line and its envelope radius.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace Talvinia.AvoidMepClash.Workflow.Models;

public class MepElementInfo
{
    public Element Element { get; set; } = null!;
    public double WidthOrDiameter { get; set; }
    public double Height { get; set; }
    public bool IsRectangular { get; set; }
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public Line? CenterLine { get; set; }
    public double EnvelopeRadius { get; set; }
    public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
    public ElementId PhaseId { get; set; } = ElementId.InvalidElementId;
}
