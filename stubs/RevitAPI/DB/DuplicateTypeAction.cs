// Stand-in for the host's API: what a copy does with types whose names already exist.
namespace Autodesk.Revit.DB
{
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }
}
