// Stand-in for the host's API: what the ProjectSetupTools windows read on sheets. The stand-in
// makes no placeholder sheets.
namespace Autodesk.Revit.DB
{
    public partial class ViewSheet
    {
        public bool IsPlaceholder { get; internal set; }
    }
}
