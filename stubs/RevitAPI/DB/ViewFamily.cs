// Stand-in for the host's API: the families a view type belongs to.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, StructuralPlan, AreaPlan, Section, Elevation, Drafting, Legend, Schedule, Sheet }
}
