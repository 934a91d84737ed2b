// Stand-in for the host's API: elevation markers; one holds up to four elevations, each drawn in
// a plan view.
namespace Autodesk.Revit.DB
{
    public partial class ElevationMarker : Element
    {
        private readonly ElementId?[] _views = new ElementId?[4];

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.Elevation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not an elevation type.");
            var marker = document.AddElement(new ElevationMarker { Location = new LocationPoint(origin) });
            marker.TypeId = viewFamilyTypeId;
            marker.Scale = initialViewScale;
            return marker;
        }

        public int Scale { get; private set; }

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (document.GetElement(viewPlanId) is not ViewPlan) throw new Autodesk.Revit.Exceptions.ArgumentException("The host view is not a plan view.");
            if (index < 0 || index > 3 || _views[index] is not null) throw new Autodesk.Revit.Exceptions.ArgumentException("The marker index is not free.");
            var elevation = NewElevation(document);
            _views[index] = elevation.Id;
            return elevation;
        }

        private ViewSection NewElevation(Document document)
        {
            var view = View.NewView(document, new ViewSection(), GetTypeId(), ViewType.Elevation, View.FreeName(document, ViewType.Elevation, "Elevation"));
            view.Scale = Scale;
            return view;
        }
    }
}
