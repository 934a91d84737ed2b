/*
 * Dialog for entering and activating a license key. RefreshUi runs on load and after each
 * activation attempt: it calls EnsureTrialClock, shows the status text, clears the error text and
 * pre-fills a stored key. Activate trims the key and disables its button while ActivateAsync runs.
 * A granted result closes the dialog with a true DialogResult, and a refusal or an exception shows
 * an error. The button is re-enabled in every case.
 */
using System;
using System.Windows;
using Talvinia.Client.Models;

namespace Talvinia.Tools.Route3D.UI;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshUi();
    }

    private void RefreshUi()
    {
        LicensingManager.EnsureTrialClock();
        TxtStatus.Text = LicensingManager.GetStatusText();
        TxtError.Text = string.Empty;
        var existingKey = LicensingManager.CurrentStatus?.Payload?.LicenseKey;
        // The stored key is filled in only when the box is empty, so a key the user typed survives
        // the refresh after a failed attempt.
        if (!string.IsNullOrWhiteSpace(existingKey) && string.IsNullOrWhiteSpace(TxtLicenseKey.Text))
            TxtLicenseKey.Text = existingKey;
    }

    /// <summary>
    /// This is async void, so the catch below keeps activation errors from escaping the event
    /// handler.
    /// </summary>
    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        var key = (TxtLicenseKey.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            TxtError.Text = "Enter the 3D Route license key.";
            return;
        }

        try
        {
            BtnActivate.IsEnabled = false;
            TxtStatus.Text = "Activating…";
            TxtError.Text = string.Empty;

            var result = await LicensingManager.ActivateAsync(key);
            RefreshUi();
            if (result.IsGranted)
            {
                DialogResult = true;
                Close();
                return;
            }

            // A refusal without a message falls back to a generic line.
            TxtError.Text = result.Message ?? "That license key could not be activated.";
        }
        catch (Exception ex)
        {
            // Licensing backend unavailable / indeterminate — never pretend success.
            TxtError.Text = "License activation failed. " + ex.Message;
            RefreshUi();
        }
        finally
        {
            BtnActivate.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
