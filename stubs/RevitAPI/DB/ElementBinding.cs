// Stand-in for the host's API: a parameter binding to the elements of some categories.
namespace Autodesk.Revit.DB
{
    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }
}
