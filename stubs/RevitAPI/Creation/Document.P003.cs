// Stand-in for the host's creation API: detail lines and groups. A group is placed in the active
// view when it is a detail group, as in the host.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var curve = Owner.AddElement(new DetailCurve { OwnerViewId = view.Id });
            curve.Category = Owner.GetCategory(BuiltInCategory.OST_Lines);
            curve.Location = new LocationCurve(geometryCurve);
            return curve;
        }

        public Group PlaceGroup(XYZ location, GroupType groupType)
        {
            var group = Owner.AddElement(new Group { Location = new LocationPoint(location) });
            group.Category = groupType.Category;
            group.TypeId = groupType.Id;
            group.Name = groupType.Name;
            if (groupType.Category?.BuiltInCategory == BuiltInCategory.OST_IOSDetailGroups)
                group.OwnerViewId = Owner.ActiveView?.Id ?? ElementId.InvalidElementId;
            return group;
        }
    }
}
