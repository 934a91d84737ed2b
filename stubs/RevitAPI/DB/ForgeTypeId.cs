// Stand-in for the host's API: identifiers of specs and units.
namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => obj is ForgeTypeId other && Equals(other);
        public override int GetHashCode() => TypeId.GetHashCode();
    }
}
