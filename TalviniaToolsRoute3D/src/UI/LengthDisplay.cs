/*
 * Converts route lengths, held in millimeters, to and from text in a display unit, and builds the
 * Custom Elbow dialog that edits a bend angle, an axial rotation and a length. LengthDisplay pairs
 * a unit label with a format delegate and a parse delegate. Millimeters uses plain culture-aware
 * numbers, while FromProject converts through the document's length format options.
 * CustomElbowWindow receives a session and a LengthDisplay. The Loaded event and every text edit
 * call Preview, which sends settings to the session only when all three fields parse and the
 * length is positive. OK then calls the session's Commit.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Talvinia.Tools.Route3D.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfColor = System.Windows.Media.Color;
using WpfThickness = System.Windows.Thickness;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfStackPanel = System.Windows.Controls.StackPanel;

namespace Talvinia.Tools.Route3D.UI;

/// <summary>Display unit for route lengths.</summary>
internal sealed record LengthDisplay(string Label, Func<double, string> Format, Func<string, double?> Parse)
{
    /// <summary>
    /// Formatting keeps up to eight decimals and drops trailing zeros, so 12.5 shows as "12.5".
    /// Parsing returns null when the text does not parse or when NetMath.IsFinite rejects the
    /// value.
    /// </summary>
    public static LengthDisplay Millimeters { get; } = new(
        "mm",
        v => v.ToString("0.########", CultureInfo.CurrentCulture),
        s => double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) && NetMath.IsFinite(d)
            ? d
            : null);

    /// <summary>
    /// Derive the display unit from the host document's length format options.
    /// Unrecognized units use the host's own unit label.
    /// </summary>
    public static LengthDisplay FromProject(Document document)
    {
        var units = document.GetUnits();
        var unitId = units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();

        // Inches and FractionalInches both map to "in". Any unit not listed falls back to the
        // label the host supplies for that unit id.
        string label;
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
            // Millimeters are converted to internal units first, because UnitFormatUtils formats
            // internal values under the project's own Units settings.
            var internalFt = UnitUtils.ConvertToInternalUnits(valueMm, UnitTypeId.Millimeters);
            return UnitFormatUtils.Format(units, SpecTypeId.Length, internalFt, true);
        }

        double? Parse(string text)
        {
            // Text the project rules cannot read gives null, the same failure contract as
            // Millimeters. In a meter project where "1.5" reads as 1.5 m, the result is 1500.
            if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out var internalFt))
                return null;
            return UnitUtils.ConvertFromInternalUnits(internalFt, UnitTypeId.Millimeters);
        }

        // Both local functions capture the units object read at the start of this method.
        return new LengthDisplay(label, Format, Parse);
    }
}

/// <summary>
/// The Custom Elbow dialog, built in code: bend, axial rotation and length in project units. Each
/// change previews through the session and shows its message; OK commits, while Cancel or closing
/// leaves the rollback to the session's Dispose.
/// </summary>
internal sealed class CustomElbowWindow : System.Windows.Window
{
    private readonly CustomElbowSession _session;
    private readonly LengthDisplay _lengthDisplay;
    private readonly WpfTextBox _bend = new() { Margin = new WpfThickness(4) };
    private readonly WpfTextBox _axial = new() { Margin = new WpfThickness(4) };
    private readonly WpfTextBox _length = new() { Margin = new WpfThickness(4) };
    private readonly System.Windows.Controls.TextBlock _status = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new WpfThickness(4),
        Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(26, 122, 116))
    };

    public CustomElbowWindow(CustomElbowSession session, LengthDisplay lengthDisplay)
    {
        _session = session;
        _lengthDisplay = lengthDisplay;
        // The length default goes through the display format, so the text in the box round-trips
        // through the same Parse that Preview uses.
        var defaults = new CustomElbowSettings();
        _bend.Text = defaults.BendAngle.ToString(CultureInfo.CurrentCulture);
        _axial.Text = defaults.AxialRotation.ToString(CultureInfo.CurrentCulture);
        _length.Text = lengthDisplay.Format(defaults.LengthMillimeters);
        Title = "Talvinia · Custom Elbow";
        Width = 300;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var panel = new WpfStackPanel { Margin = new WpfThickness(12) };
        // TextChanged is hooked only after the initial texts are set, so filling the boxes does
        // not trigger Preview.
        foreach (var (label, box) in new[] { ("Bend angle (5–90°)", _bend), ("Axial rotation (0–360°)", _axial),
            ("Pipe length (" + lengthDisplay.Label + ")", _length) })
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Margin = new WpfThickness(4, 4, 4, 0) });
            panel.Children.Add(box);
            box.TextChanged += (_, _) => Preview();
        }
        panel.Children.Add(_status);
        var buttons = new WpfStackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var ok = new WpfButton { Content = "OK", MinWidth = 80, Margin = new WpfThickness(4), IsDefault = true };
        ok.Click += (_, _) => Commit();
        buttons.Children.Add(ok);
        // Cancel has no click handler. IsCancel closes the dialog without a true DialogResult.
        buttons.Children.Add(new WpfButton { Content = "Cancel", MinWidth = 80, Margin = new WpfThickness(4), IsCancel = true });
        panel.Children.Add(buttons);
        Content = panel;
        // This runs the first preview with the default values. Calls made before the window is
        // loaded return early.
        Loaded += (_, _) => Preview();
    }

    private void Preview()
    {
        if (!IsLoaded) return;
        var length = _lengthDisplay.Parse(_length.Text);
        // A null, zero, negative or NaN length all fail "is not > 0". For example, "0" or "abc" in
        // the length box both show the prompt text and send nothing to the session.
        if (!double.TryParse(_bend.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var bend) ||
            !double.TryParse(_axial.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var axial) ||
            length is not > 0)
        {
            _status.Text = "Enter a bend angle, an axial rotation and a positive length.";
            return;
        }
        _status.Text = _session.Preview(new CustomElbowSettings(bend, axial, length.Value)).Message;
    }

    private void Commit()
    {
        try
        {
            // An InvalidOperationException keeps the dialog open and shows its message. Other
            // exceptions are not caught here.
            _session.Commit();
            DialogResult = true;
        }
        catch (InvalidOperationException ex)
        {
            _status.Text = ex.Message;
        }
    }
}
