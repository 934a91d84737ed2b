// Stand-in for the host's API: a document's units, and formatting and parsing of lengths (kept
// in feet inside the model) in the project's length unit.
using System.Globalization;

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

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");

        /// <summary>Stand-in table: the unit's name and how many of it make a foot.</summary>
        internal static (string Label, double PerFoot) Describe(ForgeTypeId unit)
            => unit.Equals(Inches) ? ("Inches", 12.0) : ("Millimeters", 304.8);
    }

    public partial class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        private ForgeTypeId UnitTypeId { get; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }

    /// <summary>Stand-in: lengths only, in millimetres unless set otherwise.</summary>
    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTypeId.Millimeters);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    public partial class Document
    {
        private readonly Units _units = new Units();
        public Units GetUnits() => _units;
    }

    public static partial class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTypeId.Describe(unitTypeId).Label;
    }

    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
            => (value * PerFoot(units, specTypeId)).ToString("0.####", CultureInfo.CurrentCulture);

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
