// Stand-in for the host's API: 3D views.
namespace Autodesk.Revit.DB
{
    public partial class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a 3D type.");
            return NewView(document, new View3D(), viewFamilyTypeId, ViewType.ThreeD, FreeName(document, ViewType.ThreeD, "3D View"));
        }
    }
}
