// Stand-in for the host's API: the types whose names clash in a copy.
namespace Autodesk.Revit.DB
{
    public partial class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(ICollection<ElementId> typeIds) { TypeIds = typeIds; }
        private ICollection<ElementId> TypeIds { get; }
        public ICollection<ElementId> GetTypeIds() => TypeIds;
    }
}
