// Stand-in for the host's API: a binding to types.
namespace Autodesk.Revit.DB
{
    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }
}
