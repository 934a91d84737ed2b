// Stand-in for the host's API: display names of units.
namespace Autodesk.Revit.DB
{
    public static partial class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTypeId.Describe(unitTypeId).Label;
    }
}
