// Stand-in for the vendor's licence client. Its licence server always refuses: no key, cache or
// setting grants a licence here.
using System.Net.Http;
using System.Threading.Tasks;
using Talvinia.Client.Models;
using Talvinia.Client.Storage;

namespace Talvinia.Client
{
    public class TalviniaLicenseClient
    {
        private readonly string _productCode;

        public TalviniaLicenseClient(string apiBaseUrl, string publicKeyPem, string clientVersion, HttpClient? http, LicenseCacheManager? cache, string productCode)
        {
            _productCode = productCode;
        }

        public Task<LicenseValidationResult> InitializeLicenseAsync() => Task.FromResult(Refused());

        public Task<LicenseValidationResult> ActivateLicenseAsync(string key) => Task.FromResult(Refused());

        private LicenseValidationResult Refused() => new LicenseValidationResult
        {
            IsGranted = false,
            Message = $"The licence server refused {_productCode}: no licence can be granted in this build."
        };
    }
}
