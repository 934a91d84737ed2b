// Stand-in for the host's API: sections and elevations; a section keeps the box it cuts.
namespace Autodesk.Revit.DB
{
    public partial class ViewSection : View
    {
        public BoundingBoxXYZ? CropBox { get; set; }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if ((document.GetElement(viewFamilyTypeId) as ViewFamilyType)?.ViewFamily != ViewFamily.Section)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a section type.");
            var section = NewView(document, new ViewSection(), viewFamilyTypeId, ViewType.Section, FreeName(document, ViewType.Section, "Section"));
            section.CropBox = sectionBox;
            return section;
        }
    }
}
