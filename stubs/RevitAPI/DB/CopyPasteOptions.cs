// Stand-in for the host's API: options of a copy between documents.
namespace Autodesk.Revit.DB
{
    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler? Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }
}
