// Stand-in for the host's API: plan views, each on a level.
namespace Autodesk.Revit.DB
{
    public partial class ViewPlan : View
    {
        private ElementId _levelId = ElementId.InvalidElementId;

        public Level? GenLevel => Document?.GetElement(_levelId) as Level;

        /// <summary>The plan takes its type's view family and is named after its level.</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            // Area plan types are accepted here; Revit's Create rejects them, and area plans are
            // made through CreateAreaPlan with an area scheme.
            var viewType = type?.ViewFamily switch
            {
                ViewFamily.FloorPlan => ViewType.FloorPlan,
                ViewFamily.CeilingPlan => ViewType.CeilingPlan,
                ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
                ViewFamily.AreaPlan => ViewType.AreaPlan,
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a plan type.")
            };
            if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The level does not exist.");
            var plan = new ViewPlan { _levelId = levelId };
            return NewView(document, plan, viewFamilyTypeId, viewType, FreeName(document, viewType, level.Name));
        }
    }
}
