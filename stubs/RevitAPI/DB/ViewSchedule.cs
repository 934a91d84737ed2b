// Stand-in for the host's API: schedules.
namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule : View
    {
        public bool IsTitleblockRevisionSchedule { get; internal set; }
    }
}
