// Stand-in for the host's API: the kinds of views.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan, ThreeD, Section, Elevation, DraftingView, Legend, Schedule, DrawingSheet }
}
