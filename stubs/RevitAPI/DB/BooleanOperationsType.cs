// Stand-in for the host's API: the Boolean operations the parts use.
namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Intersect }
}
