// Stand-in for the host's API: pipe insulation hosted by a pipe or fitting.
namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeInsulation : InsulationLiningBase
    {
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness)
            => Create(document, new PipeInsulation(), BuiltInCategory.OST_PipeInsulations, pipeOrContentElementId, pipeInsulationTypeId, thickness);
    }
}
