// Stand-in for the host's API: a family instance's geometry, kept as it is given.
namespace Autodesk.Revit.DB
{
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }
}
