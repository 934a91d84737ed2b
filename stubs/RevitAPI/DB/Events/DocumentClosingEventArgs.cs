// Stand-in for the host's API: the document-closing event's arguments.
namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
