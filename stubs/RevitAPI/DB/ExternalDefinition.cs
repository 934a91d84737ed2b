// Stand-in for the host's API: shared parameter definitions.
namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinition : Definition
    {
        private readonly ForgeTypeId _groupTypeId;

        /// <summary>Stand-in helper: a shared parameter definition as a shared parameter file would give it.</summary>
        public ExternalDefinition(string name, Guid guid, StorageType storageType, ForgeTypeId? groupTypeId = null) : base(name)
        {
            GUID = guid;
            StorageType = storageType;
            _groupTypeId = groupTypeId ?? new ForgeTypeId("");
        }

        public Guid GUID { get; }
        public StorageType StorageType { get; }
        public ForgeTypeId GetGroupTypeId() => _groupTypeId;
    }
}
