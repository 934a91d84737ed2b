// Stand-in for the host's API: insulation and lining hosted by a pipe, duct or fitting. They go
// with their host when it is deleted; insulation's box is the host's grown by its thickness,
// lining sits inside the host.
namespace Autodesk.Revit.DB
{
    public abstract partial class InsulationLiningBase : Element
    {
        private double _thickness;

        public ElementId HostElementId { get; private set; } = ElementId.InvalidElementId;
        public double Thickness { get => _thickness; set { var old = _thickness; _thickness = value; Journal(() => _thickness = old); } }
        private bool IsLining => Category?.BuiltInCategory == BuiltInCategory.OST_DuctLinings;

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) => Hosted(document, hostElementId, false);
        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostElementId) => Hosted(document, hostElementId, true);

        private static ICollection<ElementId> Hosted(Document document, ElementId hostId, bool lining)
            => document.Elements.OfType<InsulationLiningBase>().Where(e => e.HostElementId == hostId && e.IsLining == lining).Select(e => e.Id).ToList();

        protected internal override bool IsDependentOn(Element host) => host.Id == HostElementId;

        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            var box = Document.GetElement(HostElementId)?.get_BoundingBox(view);
            if (box is null || IsLining) return box;
            var grow = new XYZ(Thickness, Thickness, Thickness);
            return new BoundingBoxXYZ { Min = box.Min - grow, Max = box.Max + grow, Transform = box.Transform };
        }

        protected static T Create<T>(Document document, T layer, BuiltInCategory category, ElementId hostId, ElementId typeId, double thickness) where T : InsulationLiningBase
        {
            // Only the host's existence is checked here. Revit's Create throws ArgumentException
            // when the host is not a pipe, duct or fitting, or when the type id is not a matching
            // insulation or lining type. This stub takes any element and any type id.
            var host = document.GetElement(hostId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The host element does not exist.");
            document.AddElement(layer);
            layer.Category = document.GetCategory(category);
            layer.HostElementId = hostId;
            layer.TypeId = typeId;
            layer.Thickness = thickness;
            layer.CreatedPhaseId = host.CreatedPhaseId;
            layer.DemolishedPhaseId = host.DemolishedPhaseId;
            return layer;
        }
    }
}
