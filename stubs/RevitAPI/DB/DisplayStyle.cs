// Stand-in for the host's API: a view's display style.
namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors }
}
