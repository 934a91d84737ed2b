using System;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfRgbColor = System.Windows.Media.Color;
using WpfSystemFonts = System.Windows.SystemFonts;
using WpfThickness = System.Windows.Thickness;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfStackPanel = System.Windows.Controls.StackPanel;

namespace Talvinia.Tools.Route3D.UI;

/// <summary>Display unit for route lengths.</summary>
internal sealed record LengthDisplay(string Label, Func<double, string> Format, Func<string, double?> Parse)
{
    /// <summary>
    /// Lengths are held in millimetres, so this unit formats and parses the value unchanged.
    /// Parsing rejects NaN and infinities, and input that does not parse gives null.
    /// </summary>
    public static LengthDisplay Millimeters { get; } = new(
        "mm",
        v => v.ToString("0.########", CultureInfo.CurrentCulture),
        s => double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) && NetMath.IsFinite(d)
            ? d
            : (double?)null);

    /// <summary>
    /// Derive the display unit from the host document's length format options.
    /// Unrecognized units use the host's own unit label.
    /// </summary>
    public static LengthDisplay FromProject(Document document)
    {
        // The Units object is captured by the closures below, so later formatting and parsing use
        // this snapshot of the project's settings.
        var units = document.GetUnits();
        var unitId = units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();

        string label;
        // Known units get short labels. Any other unit falls through to the label the host
        // supplies.
        if (unitId.Equals(UnitTypeId.Millimeters))
            label = "mm";
        else if (unitId.Equals(UnitTypeId.Meters))
            label = "m";
        else if (unitId.Equals(UnitTypeId.Centimeters))
            label = "cm";
        else if (unitId.Equals(UnitTypeId.Feet))
            label = "ft";
        else if (unitId.Equals(UnitTypeId.FeetFractionalInches))
            label = "ft/in";
        else if (unitId.Equals(UnitTypeId.Inches) || unitId.Equals(UnitTypeId.FractionalInches))
            label = "in";
        else
            label = LabelUtils.GetLabelForUnit(unitId);

        // internal (ft) ↔ mm, using the project's own formatting/parsing rules
        string Format(double valueMm)
        {
            // The host formats only internal units (feet), so the millimetre value is converted
            // first. For example, 304.8 mm becomes 1.0 ft.
            var internalFt = UnitUtils.ConvertToInternalUnits(valueMm, UnitTypeId.Millimeters);
            // The final argument marks the value as a length for display, so it is shown in the
            // project's own unit and rounding.
            return UnitFormatUtils.Format(units, SpecTypeId.Length, internalFt, true);
        }

        double? Parse(string text)
        {
            // Text the project's rules cannot read gives null, the same way the millimetre parser
            // handles bad input.
            if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out var internalFt))
                return null;
            // Parsed values come back in feet and are converted to millimetres. For example, 1.0
            // ft becomes 304.8 mm.
            return UnitUtils.ConvertFromInternalUnits(internalFt, UnitTypeId.Millimeters);
        }

        return new LengthDisplay(label, Format, Parse);
    }
}
