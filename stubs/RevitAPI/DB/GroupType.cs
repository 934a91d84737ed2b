// Stand-in for the host's API: group types.
namespace Autodesk.Revit.DB
{
    public partial class GroupType : ElementType { }
}
