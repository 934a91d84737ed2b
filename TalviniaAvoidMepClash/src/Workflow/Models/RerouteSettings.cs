/*
 * Keeps reroute options in a visible unit of millimeters or inches, and converts them to feet for
 * geometry. Nullable manual values in feet override the derived ones. ChangeUnits rescales the
 * visible lengths so their physical size is kept, and Validate rejects values the engines cannot
 * use. ManualOffsetDistance is excluded from JSON serialization.
 */
using System.Text.Json.Serialization;

namespace Talvinia.AvoidMepClash.Workflow.Models;

public class RerouteSettings
{
    public UnitType Unit { get; set; }

    /// <summary>
    /// Stated in the visible Unit, so 100 means millimeters or inches depending on Unit.
    /// </summary>
    public double Clearance { get; set; } = 100;
    /// <summary>
    /// Given in degrees; Validate accepts 1 to 90.
    /// </summary>
    public double TraceAngle { get; set; } = 45;

    public AvoidDirection AvoidDirection { get; set; } = AvoidDirection.Auto;

    public bool SearchHostModel { get; set; } = true;

    public bool SearchLinkedModels { get; set; } = true;

    public bool CopyMarkValue { get; set; } = true;

    public bool PreserveInsulationLining { get; set; } = true;

    public double MinimumStraightLength { get; set; } = 150;

    public MinimumLengthMode MinimumLengthMode { get; set; }

    /// <summary>
    /// Physical clearance in feet. Null derives it from Clearance.
    /// </summary>
    public double? ManualClearanceFeet { get; set; }

    /// <summary>
    /// Physical run length in feet. Null derives it from MinimumStraightLength.
    /// </summary>
    public double? ManualMinimumLengthFeet { get; set; }

    /// <summary>
    /// With millimeters, 100 gives 100 / 304.8 ≈ 0.328 ft; with inches, 12 gives 1 ft. A manual
    /// value is returned as it is.
    /// </summary>
    public double GetManualClearanceFeet() =>
        ManualClearanceFeet ?? Clearance / (Unit == UnitType.Inches ? 12.0 : 304.8);

    /// <summary>
    /// The default of 150 mm gives 150 / 304.8 ≈ 0.492 ft.
    /// </summary>
    public double GetManualMinimumLengthFeet() =>
        ManualMinimumLengthFeet
        ?? MinimumStraightLength / (Unit == UnitType.Inches ? 12.0 : 304.8);

    /// <summary>
    /// The manual offset stays in the visible unit like Clearance; 609.6 mm gives 2 ft.
    /// </summary>
    public double? GetManualOffsetFeet() =>
        ManualOffsetDistance / (Unit == UnitType.Inches ? 12.0 : 304.8);

    /// <summary>
    /// Because of JsonIgnore, settings read back from JSON have a null offset, and
    /// GetManualOffsetFeet then returns null.
    /// </summary>
    [JsonIgnore]
    public double? ManualOffsetDistance { get; set; }

    /// <summary>
    /// Every property is a value or a nullable value, so changing the copy leaves the original
    /// unchanged.
    /// </summary>
    public RerouteSettings Copy() => (RerouteSettings)MemberwiseClone();

    /// <summary>Converts visible numeric fields while preserving physical lengths.</summary>
    public void ChangeUnits(UnitType newUnit)
    {
        if (!Enum.IsDefined(Unit) || !Enum.IsDefined(newUnit))
            throw new ArgumentOutOfRangeException(nameof(newUnit), "Choose millimeters or inches.");
        if (newUnit == Unit)
            return;

        // 100 mm times 1/25.4 gives about 3.94 in, and times 25.4 gives back 100. The feet-based
        // manual values are not touched because they are already physical, and TraceAngle is not a
        // length.
        double factor = newUnit == UnitType.Inches ? 1.0 / 25.4 : 25.4;
        Clearance *= factor;
        MinimumStraightLength *= factor;
        // A null offset stays null, because nullable multiplication propagates null.
        ManualOffsetDistance = ManualOffsetDistance * factor;
        Unit = newUnit;
    }

    /// <summary>
    /// Validates the settings that the workflow engines will consume.
    /// </summary>
    public void Validate()
    {
        // With both flags off, FindClashes would search nothing and report no clashes.
        if (!SearchHostModel && !SearchLinkedModels)
            throw new ArgumentException("Enable Search Host Model or Search Linked Models.");
        if (!double.IsFinite(Clearance) || Clearance < 0)
            throw new ArgumentException("Clearance must be a finite number greater than or equal to zero.");
        if (!double.IsFinite(TraceAngle) || TraceAngle < 1 || TraceAngle > 90)
            throw new ArgumentException("Trace angle must be from 1° to 90°.");
        if (!double.IsFinite(MinimumStraightLength) || MinimumStraightLength <= 0)
            throw new ArgumentException("Minimum straight length must be a finite number greater than zero.");
        double? offset = ManualOffsetDistance;
        // An offset of zero is rejected, while clearance may be zero.
        if (offset.HasValue && (!double.IsFinite(offset.Value) || offset.Value <= 0))
            throw new ArgumentException("Manual offset must be a finite number greater than zero.");
        if (!Enum.IsDefined(Unit))
            throw new ArgumentException("Choose millimeters or inches.");
        if (!Enum.IsDefined(AvoidDirection))
            throw new ArgumentException("Choose a valid avoid direction.");
        if (!Enum.IsDefined(MinimumLengthMode))
            throw new ArgumentException("Choose Auto or Manual for minimum length.");

        // The feet overrides are checked separately because they bypass the visible-unit checks
        // above.
        if (ManualClearanceFeet is { } clearance &&
            (!double.IsFinite(clearance) || clearance < 0))
            throw new ArgumentException(
                "Manual clearance must be a finite physical length of zero or greater.");
        if (ManualMinimumLengthFeet is { } runLength &&
            (!double.IsFinite(runLength) || runLength <= 0))
            throw new ArgumentException(
                "Manual minimum length must be a finite physical length greater than zero.");
    }
}
