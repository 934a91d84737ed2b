using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Talvinia.Client;
using Talvinia.Client.Models;
using Talvinia.Client.Updates;

namespace Talvinia.Tools.Route3D
{
    internal static class LicensingManager
    {
        public const string ApiBaseUrl = "https://api.route-vendor.example";
        public const string ProductCode = "Route3D";
        public const int TrialDays = 15;

        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nYOUR_PUBLIC_KEY_HERE\n-----END PUBLIC KEY-----";

        private static TalviniaLicenseClient _client;
        private static UpdateChecker _updateChecker;
        private static AutoUpdateManager _autoUpdateManager;

        public static TalviniaLicenseClient Client =>
            _client ?? (_client = new TalviniaLicenseClient(
                ApiBaseUrl,
                PublicKeyPem,
                "1.0.0",
                null,
                null,
                ProductCode));

        public static UpdateChecker UpdateChecker =>
            _updateChecker ?? (_updateChecker = new UpdateChecker(ApiBaseUrl, null));

        public static AutoUpdateManager AutoUpdateManager =>
            _autoUpdateManager ?? (_autoUpdateManager = new AutoUpdateManager(null));

        public static LicenseValidationResult CurrentStatus { get; private set; }

        public static bool IsLicenseValid => CurrentStatus?.IsGranted == true;
        public static DateTimeOffset TrialStartedUtc { get; private set; }
        public static DateTimeOffset TrialEndsUtc => TrialStartedUtc.AddDays(TrialDays);
        public static bool IsInFreeTrial => DateTimeOffset.UtcNow < TrialEndsUtc;
        public static bool IsUsable
        {
            get
            {
                EnsureTrialClock();
                return IsLicenseValid || IsInFreeTrial;
            }
        }
        public static int TrialDaysRemaining
        {
            get
            {
                var remaining = (TrialEndsUtc - DateTimeOffset.UtcNow).TotalDays;
                return Math.Max(0, (int)Math.Ceiling(remaining));
            }
        }

        public static Task InitializeAsync()
        {
            EnsureTrialClock();
            _ = Task.Run(async () =>
            {
                try { CurrentStatus = await Client.InitializeLicenseAsync(); } catch { }
                try
                {
                    var version = typeof(LicensingManager).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
                    var revitYear = GuessRevitYear();
                    var manifestUrl = UseNet48Payload()
                        ? "https://route-vendor.example/downloads/Route3D-latest-net48.json"
                        : "https://route-vendor.example/downloads/Route3D-latest.json";
                    var update = await UpdateChecker.CheckAsync(ProductCode, version, revitYear, manifestUrl);
                    if (update?.DownloadUrl != null
                        && update.DownloadUrl.IndexOf("Route3D-update.zip", StringComparison.OrdinalIgnoreCase) >= 0
                        && update.DownloadUrl.IndexOf("net48", StringComparison.OrdinalIgnoreCase) < 0
                        && UseNet48Payload())
                    {
                        // net48 build active but manifest has net8-only update — skip
                        update = null;
                    }
                    if (update?.UpdateAvailable == true && !string.IsNullOrWhiteSpace(update.DownloadUrl))
                    {
                        var pluginDir = Path.GetDirectoryName(typeof(LicensingManager).Assembly.Location);
                        if (string.IsNullOrWhiteSpace(pluginDir))
                            return;
                        var stagingDir = Path.Combine(pluginDir, ".staging");
                        var staged = await AutoUpdateManager.DownloadAndStageUpdateAsync(
                            update.DownloadUrl, stagingDir, update.ChecksumSha256);
                        if (staged)
                        {
                            AutoUpdateManager.ScheduleApplyOnExit(
                                System.Diagnostics.Process.GetCurrentProcess().Id,
                                stagingDir,
                                pluginDir);
                        }
                    }
                }
                catch { }
            });
            return Task.CompletedTask;
        }

        public static bool EnsureLicense(bool showDialog = true)
        {
            EnsureTrialClock();
            if (IsLicenseValid) return true;
            try
            {
                var status = Client.InitializeLicenseAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                CurrentStatus = status;
                if (status?.IsGranted == true) return true;
            }
            catch { }

            if (IsInFreeTrial)
            {
                return true;
            }

            if (showDialog)
                Autodesk.Revit.UI.TaskDialog.Show("3D Route", "The 15-day trial has ended for 3D Route and Custom Elbow. Click License at the bottom of the 3D Route palette and paste your key.");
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
                var p = CurrentStatus.Payload;
                if (p == null) return "Licensed";
                if (string.Equals(p.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase))
                {
                    var remaining = p.ValidUntil - DateTimeOffset.UtcNow;
                    var trialDays = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
                    return $"License key ({trialDays} day{(trialDays == 1 ? "" : "s")} left)";
                }
                if (p.ExpiresAt.HasValue)
                {
                    var remaining = p.ExpiresAt.Value - DateTimeOffset.UtcNow;
                    var days = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
                    return $"Licensed ({days} days left)";
                }
                return "Licensed";
            }
            if (IsInFreeTrial)
            {
                var days = TrialDaysRemaining;
                return $"15-day trial · {days} day{(days == 1 ? "" : "s")} left";
            }
            return "Trial ended. Paste your 3D Route key.";
        }

        public static void EnsureTrialClock()
        {
            if (TrialStartedUtc != default(DateTimeOffset)) return;
            try
            {
                string path = TrialClockPath();
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                if (File.Exists(path) && DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), out var existing))
                {
                    TrialStartedUtc = existing.ToUniversalTime();
                    return;
                }
                TrialStartedUtc = DateTimeOffset.UtcNow;
                File.WriteAllText(path, TrialStartedUtc.ToString("o"));
            }
            catch
            {
                if (TrialStartedUtc == default(DateTimeOffset))
                    TrialStartedUtc = DateTimeOffset.UtcNow;
            }
        }

        private static string TrialClockPath()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(root, "Talvinia", "route3d-trial.txt");
        }

        private static bool UseNet48Payload()
        {
#if NET48
            return true;
#else
            return false;
#endif
        }

        private static string GuessRevitYear()
        {
            try
            {
                // Typical install: …\Autodesk\Revit 2025\Talvinia\Route3D — walk up for year
                var dir = Path.GetDirectoryName(typeof(LicensingManager).Assembly.Location);
                while (!string.IsNullOrEmpty(dir))
                {
                    // A year folder ("2025") or one named with the product and year ("Revit 2025") gives the year.
                    var name = Path.GetFileName(dir);
                    name = name.Length > 4 ? name.Substring(name.Length - 4) : name;
                    if (name.Length == 4 && int.TryParse(name, out var year) && year >= 2020 && year <= 2030)
                        return name;
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch { }
            return null;
        }
    }
}
