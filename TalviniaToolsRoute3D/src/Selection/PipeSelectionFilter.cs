/*
 * Lets a selection prompt accept only pipe elements; every reference passes, so the filtering
 * rests on the element check.
 */
namespace Talvinia.Tools.Route3D.Selection;

internal sealed class PipeSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
{
    public bool AllowElement(Autodesk.Revit.DB.Element elem) => elem is Autodesk.Revit.DB.Plumbing.Pipe;
    public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position) => true;
}
