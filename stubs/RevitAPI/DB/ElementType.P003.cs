// Stand-in for the host's API: types interchangeable with a type (same class and family).
namespace Autodesk.Revit.DB
{
    public partial class ElementType
    {
        public ICollection<ElementId> GetSimilarTypes()
            => Document.Elements.OfType<ElementType>().Where(t => t.GetType() == GetType() && t.FamilyName == FamilyName).Select(t => t.Id).ToList();
    }
}
