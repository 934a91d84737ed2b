/*
 * Dialog that asks for a trace angle, an offset and an avoid direction, prefilled from the
 * constructor's defaults. Apply checks each input in turn and stops at the first bad one with a
 * message. Only when every input passes does it set the result properties and close with
 * DialogResult true. Callers should read Angle, Offset and Direction only when Success is true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Talvinia.AvoidMepClash.Workflow.Models;

namespace Talvinia.AvoidMepClash.Workflow.UI;

public partial class ManualBypassWindow : Window
{
    public ManualBypassWindow(
        double defaultAngle,
        double defaultOffset,
        AvoidDirection defaultDirection = AvoidDirection.Up)
    {
        InitializeComponent();
        AngleTextBox.Text = defaultAngle.ToString("0.########", CultureInfo.CurrentCulture);
        OffsetTextBox.Text = defaultOffset.ToString("0.########", CultureInfo.CurrentCulture);
        // A direction whose numeric value is outside 0–3 falls back to the first combo item.
        DirectionComboBox.SelectedIndex = (int)defaultDirection is >= 0
            and <= 3
            ? (int)defaultDirection
            : 0;
    }

    public double Angle { get; private set; }
    public AvoidDirection Direction { get; private set; }
    public double Offset { get; private set; }
    public bool Success { get; private set; }

    private void ShowValidation(string message, Control control)
    {
        txtValidation.Text = message;
        control.Focus();
        if (control is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Parsing matches the settings window: current culture first, then invariant, with
        // non-finite values rejected; 90 is accepted, 0.5 is not.
        if (!SettingsWindow.TryFiniteNumber(AngleTextBox.Text, out var angle) ||
            angle is < 1 or > 90)
        {
            ShowValidation("Trace angle must be from 1° to 90°.", AngleTextBox);
            return;
        }

        if (!SettingsWindow.TryFiniteNumber(OffsetTextBox.Text, out var offset) || offset <= 0)
        {
            ShowValidation("Offset must be a finite number greater than zero.", OffsetTextBox);
            return;
        }

        var directionIndex = DirectionComboBox.SelectedIndex;
        // The selected index is cast straight to AvoidDirection, so the combo's item order must
        // match the enum values.
        if (directionIndex is < 0 or > 3)
        {
            ShowValidation("Choose Up, Down, Left, or Right.", DirectionComboBox);
            return;
        }

        Angle = angle;
        Offset = offset;
        Direction = (AvoidDirection)DirectionComboBox.SelectedIndex;
        Success = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Success = false;
        DialogResult = false;
    }
}
