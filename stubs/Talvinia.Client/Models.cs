// Stand-in for the vendor's licence client: the result and payload shapes its callers read.
namespace Talvinia.Client.Models
{
    public class LicenseValidationResult
    {
        public bool IsGranted { get; set; }
        public string? Message { get; set; }
        public LicensePayload? Payload { get; set; }
    }

    public class LicensePayload
    {
        public string? LicenseKey { get; set; }
        public string? LicenseType { get; set; }
        public DateTimeOffset ValidUntil { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}

namespace Talvinia.Client.Storage
{
    /// <summary>Stand-in for the vendor's licence cache; the callers only pass null.</summary>
    public class LicenseCacheManager
    {
    }
}
