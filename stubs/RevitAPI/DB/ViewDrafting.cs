// Stand-in for the host's API: drafting views.
namespace Autodesk.Revit.DB
{
    public partial class ViewDrafting : View { }
}
