// Stand-in for the host's API: pipes; the diameter is their RBS_PIPE_DIAMETER_PARAM.
namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        public bool IsPlaceholder { get; set; }
        protected override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var pipe = Create(document, new Pipe(), BuiltInCategory.OST_PipeCurves, pipeTypeId, levelId, startPoint, endPoint);
            pipe.AddParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId, systemTypeId);
            // Every new pipe gets a fixed diameter of 0.1. Revit takes the size from the pipe
            // type's settings.
            pipe.AddParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, 0.1);
            return pipe;
        }
    }
}
