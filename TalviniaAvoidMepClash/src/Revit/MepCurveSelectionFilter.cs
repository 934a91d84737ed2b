/*
 * Restricts interactive picking to non-placeholder pipes, ducts, cable trays and conduits whose
 * location is a bounded straight line, so curved or unbound runs are never offered, and refuses
 * every reference pick.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;

namespace Talvinia.AvoidMepClash.Revit;

public sealed class MepCurveSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element element)
    {
        return element switch
        {
            Pipe pipe => !pipe.IsPlaceholder,
            Duct duct => !duct.IsPlaceholder,
            CableTray => true,
            Conduit => true,
            _ => false
        } && element.Location is LocationCurve { Curve: Line line } && line.IsBound;
    }

    public bool AllowReference(Reference reference, XYZ position) => false;
}
