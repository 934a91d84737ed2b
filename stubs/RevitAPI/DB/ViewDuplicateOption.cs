// Stand-in for the host's API: how a view is duplicated.
namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }
}
