// Stand-in for the host's API: the idling event's arguments.
namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs { }
}
