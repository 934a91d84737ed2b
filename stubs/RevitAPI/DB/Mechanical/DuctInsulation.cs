// Stand-in for the host's API: duct insulation hosted by a duct or fitting.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctInsulation : InsulationLiningBase
    {
        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness)
            => Create(document, new DuctInsulation(), BuiltInCategory.OST_DuctInsulations, ductOrContentElementId, ductInsulationTypeId, thickness);
    }
}
