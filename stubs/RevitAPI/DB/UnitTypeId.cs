// Stand-in for the host's API: the length units the stand-in knows, with how many of each make a
// foot.
namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");

        /// <summary>Stand-in table: the unit's name and how many of it make a foot.</summary>
        internal static (string Label, double PerFoot) Describe(ForgeTypeId unit)
            => unit.Equals(Inches) ? ("Inches", 12.0) : ("Millimeters", 304.8);
    }
}
