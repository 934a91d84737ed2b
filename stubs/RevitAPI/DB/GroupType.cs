// Stand-in for the host's API: group types and placed groups, phase filters.
namespace Autodesk.Revit.DB
{
    public partial class GroupType : ElementType { }

    public partial class Group : Element
    {
        public GroupType? GroupType => Document?.GetElement(GetTypeId()) as GroupType;
    }

    public partial class PhaseFilter : Element { }
}
