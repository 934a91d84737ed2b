/*
 * Settings dialog that edits a working copy of RerouteSettings, showing manual lengths in the
 * given LengthDisplay unit while storing them in feet. The constructor fills the controls before
 * hooking the mode combo, so setup does not run ModeChanged. Switching mode saves any valid manual
 * lengths into the working copy and then redraws the length boxes. Save runs TryCollectSettings,
 * persists the resulting candidate through SettingsService, and closes only if that succeeds. A
 * license section activates keys through LicensingManager and shows its status.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Talvinia.AvoidMepClash.Workflow.Core;
using Talvinia.AvoidMepClash.Workflow.Models;

namespace Talvinia.AvoidMepClash.Workflow.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Working copy taken from initial.Copy(). ModeChanged writes manual lengths into it, and
    /// TryCollectSettings copies it again for each candidate.
    /// </summary>
    private readonly RerouteSettings _settings;
    private readonly LengthDisplay _units;
    private readonly string _loadWarning;
    /// <summary>
    /// Text last written into each length box. TryManualLengths reparses a box only when its text
    /// differs, so an untouched box keeps the stored feet value rather than a rounded re-parse of
    /// the formatted string.
    /// </summary>
    private string _lastClearanceText = "";
    private string _lastMinimumText = "";

    /// <summary>
    /// Defaults to a millimeter display at 304.8 units per foot, with no load warning.
    /// </summary>
    public SettingsWindow(RerouteSettings initial) : this(initial, LengthDisplay.Decimal("Millimeters", 304.8), null) { }

    public SettingsWindow(RerouteSettings initial, LengthDisplay units, string? loadWarning = null)
    {
        ArgumentNullException.ThrowIfNull(initial);
        ArgumentNullException.ThrowIfNull(units);

        InitializeComponent();
        _settings = initial.Copy();
        _units = units;
        _loadWarning = loadWarning ?? "";
        txtValidation.Text = _loadWarning;
        txtProjectUnits.Text = units.Label;
        cmbAvoidDirection.ItemsSource = Enum.GetValues<AvoidDirection>();
        cmbAvoidDirection.SelectedItem = _settings.AvoidDirection;
        txtAngle.Text = _settings.TraceAngle.ToString("0.########", CultureInfo.CurrentCulture);
        cmbMinimumLengthMode.ItemsSource = Enum.GetValues<MinimumLengthMode>();
        cmbMinimumLengthMode.SelectedItem = _settings.MinimumLengthMode;
        UpdateLengthDisplay();
        // Subscribed only after the initial selection and UpdateLengthDisplay, so filling the form
        // does not trigger ModeChanged.
        cmbMinimumLengthMode.SelectionChanged += ModeChanged;
        chkHost.IsChecked = _settings.SearchHostModel;
        chkLinks.IsChecked = _settings.SearchLinkedModels;
        chkCopyMark.IsChecked = _settings.CopyMarkValue;
        chkPreserveInsulation.IsChecked = _settings.PreserveInsulationLining;
        RefreshLicenseUi();
    }

    /// <summary>
    /// The trial clock is ensured before the status text is read. The stored key is copied into the
    /// box only when the box is empty, so text the user has typed is not overwritten.
    /// </summary>
    private void RefreshLicenseUi()
    {
        LicensingManager.EnsureTrialClock();
        txtLicenseStatus.Text = LicensingManager.GetStatusText();
        var key = LicensingManager.CurrentStatus?.Payload?.LicenseKey;
        if (!string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(txtLicenseKey.Text))
            txtLicenseKey.Text = key;
    }

    /// <summary>
    /// Async void event handler: the catch keeps a failed activation from escaping to the
    /// dispatcher and shows the exception message instead.
    /// </summary>
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = (txtLicenseKey.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowValidation("Enter the Avoid MEP Clash key from your Contoso account.");
            return;
        }

        try
        {
            // Placeholder status shown while awaiting; RefreshLicenseUi replaces it with the real
            // status on every outcome.
            txtLicenseStatus.Text = "Activating…";
            var result = await LicensingManager.ActivateAsync(key);
            RefreshLicenseUi();
            if (result.IsGranted)
            {
                txtValidation.Text = "";
                txtLicenseStatus.Text = LicensingManager.GetStatusText();
            }
            else
            {
                ShowValidation(result.Message ?? "That license key could not be activated.");
            }
        }
        catch (Exception ex)
        {
            ShowValidation($"License activation failed. {ex.Message}");
            RefreshLicenseUi();
        }
    }

    private void LicenseHelp_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system's default handler open the link, and marking the event
        // handled stops it from routing further.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true,
        });
        e.Handled = true;
    }

    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // txtClearance.IsEnabled still reflects the previous mode here, so values typed in Manual
        // are kept when leaving it. Unparsable text is dropped and the stored values remain.
        if (txtClearance.IsEnabled && TryManualLengths(out var clearance, out var minimum))
        {
            _settings.ManualClearanceFeet = clearance;
            _settings.ManualMinimumLengthFeet = minimum;
        }

        UpdateLengthDisplay();
        txtValidation.Text = _loadWarning;
    }

    private void UpdateLengthDisplay()
    {
        var isManual = cmbMinimumLengthMode.SelectedItem is MinimumLengthMode mode &&
                       mode == MinimumLengthMode.Manual;

        txtClearance.IsEnabled = isManual;
        txtMinimumLength.IsEnabled = isManual;
        _lastClearanceText = _units.Format(_settings.GetManualClearanceFeet());
        _lastMinimumText = _units.Format(_settings.GetManualMinimumLengthFeet());
        txtClearance.Text = isManual ? _lastClearanceText : "Calculated";
        txtMinimumLength.Text = isManual ? _lastMinimumText : "Calculated";
    }

    /// <summary>
    /// Starts from the stored feet values and parses only boxes whose text changed. With
    /// millimeters, stored 0.5 ft shows "152.4", and typing "200" gives 200 / 304.8 ≈ 0.656 ft.
    /// Clearance may be zero; the minimum must be above zero.
    /// </summary>
    private bool TryManualLengths(out double clearance, out double minimum)
    {
        clearance = _settings.GetManualClearanceFeet();
        minimum = _settings.GetManualMinimumLengthFeet();
        if (txtClearance.Text != _lastClearanceText && !_units.TryParse(txtClearance.Text, out clearance))
            return false;
        if (txtMinimumLength.Text != _lastMinimumText && !_units.TryParse(txtMinimumLength.Text, out minimum))
            return false;

        return double.IsFinite(clearance) &&
               clearance >= 0 &&
               double.IsFinite(minimum) &&
               minimum > 0;
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one, so "1.5" is still read where a
    /// comma is the decimal mark. NaN and infinities parse but are rejected.
    /// </summary>
    internal static bool TryFiniteNumber(string? text, out double number)
    {
        return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) &&
               double.IsFinite(number);
    }

    private void ShowValidation(string message, Control? control = null)
    {
        txtValidation.Text = message;
        control?.Focus();
        if (control is TextBox textBox)
            textBox.SelectAll();
    }

    internal bool TryCollectSettings(out RerouteSettings candidate)
    {
        // The candidate starts as a copy of the working settings, so fields not set below, such as
        // manual lengths in Auto mode, keep their working values. The first failing check shows
        // its message and returns false.
        candidate = _settings.Copy();
        if (!(chkHost.IsChecked == true || chkLinks.IsChecked == true))
        {
            ShowValidation("Enable Search Host Model or Search Linked Models.", chkHost);
            return false;
        }

        if (!TryFiniteNumber(txtAngle.Text, out var angle) || angle is < 1 or > 90)
        {
            ShowValidation("Trace angle must be from 1° to 90°.", txtAngle);
            return false;
        }

        AvoidDirection avoidDirection;
        if (cmbAvoidDirection.SelectedItem is AvoidDirection selectedDirection)
            avoidDirection = selectedDirection;
        else
        {
            ShowValidation("Choose an avoid direction.", cmbAvoidDirection);
            return false;
        }

        MinimumLengthMode mode;
        if (cmbMinimumLengthMode.SelectedItem is MinimumLengthMode selectedMode)
            mode = selectedMode;
        else
        {
            ShowValidation("Choose Auto or Manual for clearance and minimum length.", cmbMinimumLengthMode);
            return false;
        }

        if (mode == MinimumLengthMode.Manual)
        {
            if (!TryManualLengths(out var clearance, out var minimum))
            {
                ShowValidation("Enter a valid clearance of zero or greater and a minimum length greater than zero in project units.", txtClearance);
                return false;
            }

            candidate.ManualClearanceFeet = clearance;
            candidate.ManualMinimumLengthFeet = minimum;
        }

        candidate.MinimumLengthMode = mode;
        candidate.TraceAngle = angle;
        candidate.AvoidDirection = avoidDirection;
        candidate.SearchHostModel = chkHost.IsChecked == true;
        candidate.SearchLinkedModels = chkLinks.IsChecked == true;
        candidate.CopyMarkValue = chkCopyMark.IsChecked == true;
        candidate.PreserveInsulationLining = chkPreserveInsulation.IsChecked == true;
        candidate.ManualOffsetDistance = null;
        return true;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryCollectSettings(out var candidate))
            return;

        try
        {
            // The dialog closes with DialogResult true only after saving succeeds. If Save throws,
            // the window stays open and shows the error.
            SettingsService.Save(candidate);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowValidation($"Settings were not saved. {ex.Message}");
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
