// Stand-in for the host's API: a binding to instances.
namespace Autodesk.Revit.DB
{
    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }
}
