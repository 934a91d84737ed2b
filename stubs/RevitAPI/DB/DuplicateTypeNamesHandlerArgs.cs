// Stand-in for the host's API: the types whose names clash in a copy.
namespace Autodesk.Revit.DB
{
    public partial class DuplicateTypeNamesHandlerArgs
    {
    }
}
