// Stand-in for the host's API: how a spec is shown: its unit.
namespace Autodesk.Revit.DB
{
    public partial class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        private ForgeTypeId UnitTypeId { get; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }
}
