// Stand-in for the host's API: a link instance places another document (the linked model) in the
// host with its own transform.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance : Instance
    {
        private readonly Document? _linkDocument;

        /// <summary>Stand-in helper: links the document at the transform; a null document is an unloaded link.</summary>
        public RevitLinkInstance(Document? linkDocument, Transform transform)
        {
            _linkDocument = linkDocument;
            Placement = transform;
            if (linkDocument is not null) linkDocument.IsLinked = true;
        }

        public Document? GetLinkDocument() => _linkDocument;
    }
}
