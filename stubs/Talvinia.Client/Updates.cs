// Stand-in for the vendor's update client: the update checker finds no update, so nothing is
// downloaded or staged.
using System.Net.Http;
using System.Threading.Tasks;

namespace Talvinia.Client.Updates
{
    public class UpdateCheckResult
    {
        public bool UpdateAvailable { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ChecksumSha256 { get; set; }
    }

    public class UpdateChecker
    {
        public UpdateChecker(string apiBaseUrl, HttpClient? httpClient) { }

        public Task<UpdateCheckResult?> CheckAsync(string productCode, string pluginVersion, string? revitYear, string? netVersionUrlOverride)
            => Task.FromResult<UpdateCheckResult?>(new UpdateCheckResult { UpdateAvailable = false });
    }

    public class AutoUpdateManager
    {
        public AutoUpdateManager(HttpClient? httpClient = null) { }

        public Task<bool> DownloadAndStageUpdateAsync(string downloadUrl, string stagingDirectory, string? checksumSha256)
            => Task.FromResult(false);

        public void ScheduleApplyOnExit(int processId, string stagingDirectory, string pluginDirectory) { }
    }
}
