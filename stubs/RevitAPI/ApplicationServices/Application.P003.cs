// Stand-in for the host's API: the application's creation API.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private Autodesk.Revit.Creation.Application? _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();

        /// <summary>Stand-in: the definitions in the shared parameter file the application uses; null when none is set.</summary>
        internal List<Autodesk.Revit.DB.ExternalDefinition>? SharedParameterFile { get; set; }

        public Autodesk.Revit.DB.DefinitionFile? OpenSharedParameterFile()
            => SharedParameterFile == null ? null : new Autodesk.Revit.DB.DefinitionFile(SharedParameterFile);
    }
}
