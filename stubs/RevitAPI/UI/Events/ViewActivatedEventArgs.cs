// Stand-in for the host's API: the view-activated event's arguments.
namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        /// <summary>
        /// This constructor is public here, whereas in Revit only Revit constructs these arguments.
        /// </summary>
        public ViewActivatedEventArgs(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View? previousActiveView, Autodesk.Revit.DB.View currentActiveView)
        {
            Document = document; PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView;
        }

        public Autodesk.Revit.DB.Document Document { get; }
        public Autodesk.Revit.DB.View? PreviousActiveView { get; }
        public Autodesk.Revit.DB.View CurrentActiveView { get; }
    }
}
