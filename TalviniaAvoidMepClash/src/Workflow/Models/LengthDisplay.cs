/*
 * Converts lengths between internal feet values and display text. It uses a label plus a pair of
 * format and parse delegates, so callers work in feet while users see their chosen unit.
 */
using System;
using System.Globalization;

namespace Talvinia.AvoidMepClash.Workflow.Models;

public sealed class LengthDisplay
{
    private readonly Func<double, string> _format;
    private readonly Func<string, double?> _parse;

    public LengthDisplay(
        string label,
        Func<double, string> format,
        Func<string, double?> parse)
    {
        _format = format;
        _parse = parse;
        Label = label;
    }

    public string Label { get; }

    public string Format(double feet) => _format(feet);

    public bool TryParse(string? text, out double feet)
    {
        var parsed = _parse(text!);
        feet = parsed ?? 0;
        return parsed.HasValue && double.IsFinite(feet);
    }

    /// <summary>
    /// Builds a display scaled by unitsPerFoot: with 304.8, 1 foot formats as "304.8" and "25.4"
    /// parses to about 0.0833 feet. Parsing tries the current culture first, then the invariant
    /// one.
    /// </summary>
    public static LengthDisplay Decimal(string label, double unitsPerFoot)
    {
        return new LengthDisplay(
            label,
            feet => (feet * unitsPerFoot).ToString("0.########", CultureInfo.CurrentCulture),
            text =>
            {
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
                    !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }

                return value / unitsPerFoot;
            });
    }
}
