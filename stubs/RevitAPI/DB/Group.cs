// Stand-in for the host's API: placed groups.
namespace Autodesk.Revit.DB
{
    public partial class Group : Element
    {
        public GroupType? GroupType => Document?.GetElement(GetTypeId()) as GroupType;
    }
}
