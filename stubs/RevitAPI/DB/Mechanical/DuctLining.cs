// Stand-in for the host's API: duct lining hosted by a duct or fitting.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctLining : InsulationLiningBase
    {
        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness)
            => Create(document, new DuctLining(), BuiltInCategory.OST_DuctLinings, ductOrContentElementId, ductLiningTypeId, thickness);
    }
}
