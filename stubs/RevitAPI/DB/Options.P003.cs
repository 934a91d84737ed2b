// Stand-in for the host's API: geometry options (the view geometry is asked for).
namespace Autodesk.Revit.DB
{
    public partial class Options
    {
        public View? View { get; set; }
        public bool ComputeReferences { get; set; }
    }
}
