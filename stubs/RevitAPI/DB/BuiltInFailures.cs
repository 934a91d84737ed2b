// Stand-in for the host's API: the built-in failure definitions the parts test for.
namespace Autodesk.Revit.DB
{
    public static partial class BuiltInFailures
    {
        public static partial class PipingFailures
        {
            public static FailureDefinitionId DuctPipeModified { get; } = new FailureDefinitionId(new Guid("3f1ec3a2-6d0e-4c1a-9a42-0d4c1e5b7a10"));
        }
    }
}
