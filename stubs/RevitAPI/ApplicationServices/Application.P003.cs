// Stand-in for the host's API: the application's creation API.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private Autodesk.Revit.Creation.Application? _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Stand-in for the host's creation API of the application: category sets and bindings.</summary>
    public partial class Application
    {
        public Autodesk.Revit.DB.CategorySet NewCategorySet() => new Autodesk.Revit.DB.CategorySet();
        public Autodesk.Revit.DB.InstanceBinding NewInstanceBinding(Autodesk.Revit.DB.CategorySet categories) => new Autodesk.Revit.DB.InstanceBinding(categories);
        public Autodesk.Revit.DB.TypeBinding NewTypeBinding(Autodesk.Revit.DB.CategorySet categories) => new Autodesk.Revit.DB.TypeBinding(categories);
    }
}
