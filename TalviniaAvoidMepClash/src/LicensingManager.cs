using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Talvinia.Client;
using Talvinia.Client.Models;
using Talvinia.Client.Storage;

namespace Talvinia.AvoidMepClash
{
    internal static class LicensingManager
    {
        public const string ApiBaseUrl = "https://api.vendor.example";
        public const string ProductCode = "AvoidMepClash";
        public const int TrialDays = 15;
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nYOUR_PUBLIC_KEY_HERE\n-----END PUBLIC KEY-----";

        private static TalviniaLicenseClient? _client;

        public static TalviniaLicenseClient Client => _client ??= new TalviniaLicenseClient(
            ApiBaseUrl,
            PublicKeyPem,
            "1.0.0",
            (HttpClient?)null,
            (LicenseCacheManager?)null,
            ProductCode);

        public static LicenseValidationResult? CurrentStatus { get; private set; }

        public static bool IsLicenseValid => CurrentStatus?.IsGranted == true;

        public static DateTimeOffset TrialStartedUtc { get; private set; }

        public static DateTimeOffset TrialEndsUtc => TrialStartedUtc.AddDays(TrialDays);

        public static bool IsInFreeTrial => DateTimeOffset.UtcNow < TrialEndsUtc;

        public static int TrialDaysRemaining
        {
            get
            {
                var remaining = TrialEndsUtc - DateTimeOffset.UtcNow;
                return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
            }
        }

        /// <summary>
        /// Gate for commands: the cached or server licence first, then the add-in's own trial.
        /// </summary>
        public static bool EnsureLicense(bool showDialog = true)
        {
            EnsureTrialClock();

            if (IsLicenseValid)
            {
                return true;
            }

            try
            {
                var result = Client.InitializeLicenseAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                CurrentStatus = result;
                if (result?.IsGranted == true)
                {
                    return true;
                }
            }
            catch
            {
                // Offline or invalid stored key.
            }

            if (IsInFreeTrial)
            {
                return true;
            }

            if (showDialog)
            {
                TaskDialog.Show(
                    "Avoid MEP Clash",
                    "The 15-day trial has ended for Avoid MEP Clash. Open Avoid MEP Clash Settings and paste your key.");
            }

            return false;
        }

        public static async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
        {
            var result = await Client.ActivateLicenseAsync(licenseKey.Trim());
            CurrentStatus = result;
            return result;
        }

        public static string GetStatusText()
        {
            EnsureTrialClock();

            if (CurrentStatus?.IsGranted == true)
            {
                var payload = CurrentStatus.Payload;
                if (payload == null)
                {
                    return "Licensed";
                }

                if (string.Equals(payload.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase))
                {
                    var remaining = payload.ValidUntil - DateTimeOffset.UtcNow;
                    var daysLeft = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
                    return $"License key ({daysLeft} day{(daysLeft == 1 ? "" : "s")} left)";
                }

                if (payload.ExpiresAt.HasValue)
                {
                    var remaining = payload.ExpiresAt.Value - DateTimeOffset.UtcNow;
                    var daysLeft = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
                    return $"Licensed ({daysLeft} days left)";
                }

                return "Licensed";
            }

            if (IsInFreeTrial)
            {
                var daysLeft = TrialDaysRemaining;
                return $"15-day trial · {daysLeft} day{(daysLeft == 1 ? "" : "s")} left";
            }

            return "Trial ended. Paste your Avoid MEP Clash key below.";
        }

        public static void EnsureTrialClock()
        {
            if (TrialStartedUtc != default)
            {
                return;
            }

            try
            {
                var path = TrialClockPath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path).Trim();
                    if (DateTimeOffset.TryParse(text, out var started))
                    {
                        TrialStartedUtc = started.ToUniversalTime();
                        return;
                    }
                }

                TrialStartedUtc = DateTimeOffset.UtcNow;
                File.WriteAllText(path, TrialStartedUtc.ToString("o"));
            }
            catch
            {
                if (TrialStartedUtc == default)
                {
                    TrialStartedUtc = DateTimeOffset.UtcNow;
                }
            }
        }

        private static string TrialClockPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Talvinia",
            "avoidmepclash-trial.txt");
    }
}
