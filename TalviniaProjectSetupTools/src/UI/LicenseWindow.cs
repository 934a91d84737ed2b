/*
 * Lets the user enter and activate a license key. On load and after each activation attempt,
 * RefreshUi calls EnsureTrialClock, shows LicensingManager's status text and puts the stored key
 * in an empty key box. The Activate button is disabled while ActivateAsync is awaited. The dialog
 * closes with a true DialogResult only when the result is granted; otherwise the result's message
 * is shown.
 */
using System;
using System.Text.Json;
using Talvinia.Client;
using Talvinia.Client.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class LicenseWindow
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
            var currentKey = LicensingManager.CurrentStatus?.Payload?.LicenseKey;
            // The stored key is written only into a blank box, so a key the user typed, such as a
            // rejected one, is kept after a refresh.
            if (!string.IsNullOrWhiteSpace(currentKey) && string.IsNullOrWhiteSpace(TxtLicenseKey.Text))
                TxtLicenseKey.Text = currentKey;
        }

        private async void BtnActivate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var key = (TxtLicenseKey.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                TxtError.Text = "Enter the Project Setup Tools license key.";
                return;
            }

            try
            {
                BtnActivate.IsEnabled = false;
                TxtStatus.Text = "Activating…";
                TxtError.Text = string.Empty;
                var result = await LicensingManager.ActivateAsync(key);
                // RefreshUi clears TxtError, so the failure message must be set after this call
                // (below) or it would be wiped.
                RefreshUi();
                if (result.IsGranted)
                {
                    DialogResult = true;
                    Close();
                    return;
                }

                TxtError.Text = result.Message ?? "That license key could not be activated.";
            }
            catch (Exception ex)
            {
                TxtError.Text = "License activation failed. " + ex.Message;
                RefreshUi();
            }
            finally
            {
                // Runs on every path, including the granted close and the exception, so the button
                // is never left disabled.
                BtnActivate.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
