// Stand-in for the host's API: options of a copy between documents, with the handler asked when
// copied types have names the destination already uses.
namespace Autodesk.Revit.DB
{
    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public partial class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(ICollection<ElementId> typeIds) { TypeIds = typeIds; }
        private ICollection<ElementId> TypeIds { get; }
        public ICollection<ElementId> GetTypeIds() => TypeIds;
    }

    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler? Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }
}
