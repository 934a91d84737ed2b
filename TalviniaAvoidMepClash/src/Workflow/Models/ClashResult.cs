/*
 * Records one clash between a main element and another element: their ids, category, clash point,
 * and, for linked models, the link instance and model name.
 */
using Autodesk.Revit.DB;

namespace Talvinia.AvoidMepClash.Workflow.Models;

public class ClashResult
{
    public ElementId MainElementId { get; set; } = ElementId.InvalidElementId;
    public ElementId ClashingElementId { get; set; } = ElementId.InvalidElementId;
    public string CategoryName { get; set; } = "Unknown";
    public Element? ClashingElement { get; set; }
    public XYZ ClashPoint { get; set; } = XYZ.Zero;
    public ElementId? LinkInstanceId { get; set; }
    public bool IsLinked { get; set; }
    public string LinkedModelName { get; set; } = "";
}
