using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Talvinia.Client;
using Talvinia.Client.Models;
using Talvinia.Client.Storage;
using Talvinia.Client.Updates;
using Autodesk.Revit.UI;

namespace Talvinia.ProjectSetupTools
{
    internal static class LicensingManager
    {
        public const string ApiBaseUrl = "https://api.vendor.example";
        public const string ProductCode = "ProjectSetupTools";
        public const int TrialDays = 15;
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0Hf8aMkNF3xvChyRR6Zl\neScGi9JzYqc0Ap0IkuNB194E1xUDzaZrFcILFkVycnu6mpsrFF2D4gi1hFwUnUIX\n6NXeEBpFqma9Rd5tLHf08zAccKStBtOh0phsnkoP0Nz5FiqrB/63/chCxM3qWrHH\nMihZ0HQ27qkJYzKmNsci3vMTzNBTZVBYJDjzOR9Bqc24o4d63BibriDOxUdlkkN0\n+s25UwQka+bBUMBTx1bKLgeyd7FgmMFXtG+JYc6rBBrbLFvYLmfNoPgpMjBbfoM2\nLFrFZ/qqCKnA6ZpWR0OBdH/VdkXXT574zwlDNNQfb6xillUj2egldQvTrpPIG51z\nHQIDAQAB\n-----END PUBLIC KEY-----";

        private static TalviniaLicenseClient? _client;
        private static UpdateChecker? _updateChecker;
        private static AutoUpdateManager? _autoUpdateManager;

        public static TalviniaLicenseClient Client => _client ??= new TalviniaLicenseClient(
            ApiBaseUrl,
            PublicKeyPem,
            "1.0.0",
            (HttpClient?)null,
            (LicenseCacheManager?)null,
            ProductCode);

        public static UpdateChecker UpdateChecker => _updateChecker ??= new UpdateChecker(
            ApiBaseUrl,
            httpClient: null);

        public static AutoUpdateManager AutoUpdateManager => _autoUpdateManager ??= new AutoUpdateManager();

        public static LicenseValidationResult? CurrentStatus { get; private set; }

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
                var remaining = TrialEndsUtc - DateTimeOffset.UtcNow;
                return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
            }
        }

        /// <summary>
        /// Me: Run at plugin startup.
        /// </summary>
        public static Task InitializeAsync()
        {
            EnsureTrialClock();

            _ = Task.Run(async () =>
            {
                try
                {
                    CurrentStatus = await Client.InitializeLicenseAsync();
                }
                catch
                {
                    // Trial / block UI handles failures.
                }

                try
                {
                    var pluginVersion = typeof(LicensingManager).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
                    var revitYear = GuessRevitYear();
                    var useNet48 = UseNet48Payload();
                    var netVersionUrl = useNet48
                        ? "https://vendor.example/downloads/ProjectSetupTools-latest-net48.json"
                        : "https://vendor.example/downloads/ProjectSetupTools-latest.json";

                    var update = await UpdateChecker.CheckAsync(
                        productCode: ProductCode,
                        pluginVersion: pluginVersion,
                        revitYear: revitYear,
                        netVersionUrlOverride: netVersionUrl);

                    // Ignore launcher zip until full Pro-era hosted asset is published.
                    if (update?.DownloadUrl is { } u
                        && u.IndexOf("ProjectSetupTools-update.zip", StringComparison.OrdinalIgnoreCase) >= 0
                        && u.IndexOf("net48", StringComparison.OrdinalIgnoreCase) < 0
                        && UseNet48Payload())
                    {
                        update = null;
                    }

                    if (update?.UpdateAvailable == true && !string.IsNullOrWhiteSpace(update.DownloadUrl))
                    {
                        var pluginDir = Path.GetDirectoryName(typeof(LicensingManager).Assembly.Location);
                        if (string.IsNullOrWhiteSpace(pluginDir))
                        {
                            return;
                        }

                        var stagingDir = Path.Combine(pluginDir, ".staging");
                        var staged = await AutoUpdateManager.DownloadAndStageUpdateAsync(
                            update.DownloadUrl,
                            stagingDir,
                            update.ChecksumSha256);

                        if (staged)
                        {
                            AutoUpdateManager.ScheduleApplyOnExit(
                                Process.GetCurrentProcess().Id,
                                stagingDir,
                                pluginDir);
                        }
                    }
                }
                catch
                {
                    // Silently ignore update check failures.
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Me: Gate commands — checks cached/server license first, then Talvinia plugin trial.
        /// </summary>
        /// <remarks>
        /// OUTPUT: true if the user may run.
        /// NOTE: If showDialog is true and trial ended, shows purchase dialog.
        /// </remarks>
        /// <param name="showDialog">Show purchase dialog when unlicensed and trial ended.</param>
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
                    "Project Setup Tools",
                    "The 15-day trial has ended for Project Setup and Create Views and Sheets. Open Project Setup and click License to paste your key.");
            }

            return false;
        }

        /// <summary>
        /// Me: Activate a license key from the tabbed License panel (Revit-hosted UI).
        /// </summary>
        /// <param name="licenseKey">User license key.</param>
        public static async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
        {
            var result = await Client.ActivateLicenseAsync(licenseKey.Trim());
            CurrentStatus = result;
            return result;
        }

        /// <summary>
        /// Me: Human-readable status for the UI and messages.
        /// </summary>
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

            return "Trial ended. Paste your Project Setup Tools key below.";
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
            "projectsetuptools-trial.txt");

        private static bool UseNet48Payload() =>
#if NETFRAMEWORK
            true;
#else
            false;
#endif

        private static string? GuessRevitYear()
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(LicensingManager).Assembly.Location);
                while (!string.IsNullOrEmpty(dir))
                {
                    var name = Path.GetFileName(dir);
                    if (name.Length == 4 && int.TryParse(name, out var year) && year >= 2020 && year <= 2030)
                    {
                        return name;
                    }

                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch
            {
            }

            return null;
        }

    }
}
