/*
 * Admin API for the server license. Each action first checks the caller's EditSettings right from
 * the authorization token. Get reads the current license status and maps it to a view model. Check
 * validates a name and key pair without saving it and reports why it failed. Post stores either a
 * real license or an empty trial key.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly ClientSettingsRepository _licenseDataProvider;

        private readonly LicenseStatusProvider _licenseReader;

        private readonly LicensingSettingsUpdater _licenseWriter;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// All three license services are resolved from the container when the controller is built.
        /// A missing registration throws here rather than at first use.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<ClientSettingsRepository>();
            _licenseWriter = serviceProvider.GetRequiredService<LicensingSettingsUpdater>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            // Unauthorized callers get a null body instead of an error; Post differs by throwing.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return null;
            }

            var license = _licenseReader.GetLicenseStatus();

            if (license == null)
            {
                return null;
            }

            // A default license type means no license is stored, so a trial is reported with only
            // the user limit.
            if (license.LicenseAuthorization.LicenseType == default)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.LicenseSettings.UserLimit
                };
            }

            // LicenseName comes from the authorization Payload, LicenseKey from its Checksum and
            // LicenseKeyHash from the settings Plan. ExpiresOn is a date widened to a DateTime at
            // midnight.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.LicenseAuthorization.Payload,
                LicenseKey = license.LicenseAuthorization.Checksum,
                FreeUpgradeExpirationDate = license.LicenseSettings.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.LicenseSettings.UserLimit,
                LicenseKeyHash = license.LicenseSettings.Plan
            };
        }

        [Authorize]
        [HttpGet("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return LicenseCheckResult.Null;
            }

            try
            {
                // Both values are trimmed, with null kept as null, so pasted whitespace does not
                // fail the check.
                var r = _licenseDataProvider.CheckLicense(licenseName?.Trim(), licenseKey?.Trim());

                // A null result means the pair did not validate.
                if (r == null)
                {
                    return LicenseCheckResult.InvalidLicenseKey;
                }

                // A key that validates but is not enabled is reported as expired.
                if (!r.IsEnabled)
                {
                    return LicenseCheckResult.Expired;
                }

                // On success the error is null. For example, ExpiresOn 2025-03-01 becomes
                // 2025-03-01T00:00 beside the user limit.
                return new LicenseCheckResult(null, r.ExpiresOn?.ToDateTime(TimeOnly.MinValue), r.UserLimit);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            // This throws when the right is missing, so nothing is written.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey license;
            // Only "license" and "trial" are accepted; the match is case-sensitive.
            switch (viewModel.LicenseType)
            {
                case "license":
                    license = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    license = LicenseKey.Empty;
                    break;
                default:
                    // Any other type returns without error and leaves the stored license
                    // unchanged.
                    return;
            }

            await _licenseWriter.UpdateLicensingAsync(license, cancellationToken);
        }
    }
}
