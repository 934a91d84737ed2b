// Stand-in for the host's API: workset ids.
namespace Autodesk.Revit.DB
{
    public partial class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        /// <summary>
        /// There is no == operator here, so == compares references, unlike in Revit's WorksetId.
        /// </summary>
        public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object? obj) => obj is WorksetId other && Equals(other);
        public override int GetHashCode() => IntegerValue;
    }
}
