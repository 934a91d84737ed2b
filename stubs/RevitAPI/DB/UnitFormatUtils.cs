// Stand-in for the host's API: formatting and parsing of lengths (kept in feet) in the project's
// length unit.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public static partial class UnitFormatUtils
    {
        /// <summary>
        /// Ignores forEditing and the unit's accuracy and symbol, which Revit's formatting applies.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
            => specTypeId.Equals(SpecTypeId.Angle) ? (value * 180 / Math.PI).ToString("0.####", CultureInfo.CurrentCulture) + "°"
                : (value * PerFoot(units, specTypeId)).ToString("0.####", CultureInfo.CurrentCulture);

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (!double.TryParse(stringToParse, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)) return false;
            value = parsed / PerFoot(units, specTypeId);
            return true;
        }

        private static double PerFoot(Units units, ForgeTypeId specTypeId) => UnitTypeId.Describe(units.GetFormatOptions(specTypeId).GetUnitTypeId()).PerFoot;
    }
}
