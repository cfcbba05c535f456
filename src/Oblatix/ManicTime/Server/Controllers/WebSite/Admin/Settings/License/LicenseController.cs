/*
 * Serves the admin license settings API under ui-api/license. It reads the license in effect,
 * checks a typed name and key without calling the writer, and saves either a license or a switch
 * back to trial. Every action first needs the EditSettings operation on the request's
 * authorization token. Get and Check return null or the all-null result quietly when that
 * operation is missing, while Post throws through AssertAuthorized. The three license services are
 * taken from the service provider in the constructor, and GetRequiredService throws if any one of
 * them is not registered.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseCatalog _licenseDataProvider;
        private readonly LicenseResolver _licenseReader;
        private readonly LicenseWriter _licenseWriter;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseCatalog>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();

            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // Without the permission, a signed-in user gets an empty result instead of an error.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return null;

            var licenseSettings = _licenseReader.Resolve();

            // A null from Resolve gives the same empty response as a missing permission.
            if (licenseSettings == null)
                return null;

            // A trial reports only its seat count. The name, key, expiry and hash stay null.
            if (licenseSettings.Info.Kind == LicenseKind.Trial)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = licenseSettings.Key.MaxSeats,
                };
            }

            // Info supplies the entered name (Key) and key (Value), and the parsed Key supplies
            // expiry, seats and Tier, which fills LicenseKeyHash. The expiry date becomes a
            // DateTime at 00:00 of that day via TimeOnly.MinValue.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = licenseSettings.Info.Key,
                LicenseKey = licenseSettings.Info.Value,
                FreeUpgradeExpirationDate = licenseSettings.Key.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = licenseSettings.Key.MaxSeats,
                LicenseKeyHash = licenseSettings.Key.Tier,
            };
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return LicenseCheckResult.Null;

            try
            {
                // Trimming stops pasted spaces from failing the lookup, and ?. passes a missing
                // query value on as null.
                var licenseSettings = _licenseDataProvider.CheckLicenseKey(licenseName?.Trim(), licenseKey?.Trim());

                // A null lookup result means the key is invalid. Otherwise a disabled entitlement
                // gives the Expired result and an enabled one a success that carries the expiry and
                // seat count.
                return licenseSettings != null
                    ? !licenseSettings.IsEnabled
                        ? LicenseCheckResult.Expired
                        : new LicenseCheckResult(null,
                            licenseSettings.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                            licenseSettings.MaxSeats)
                    : LicenseCheckResult.InvalidLicenseKey;
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // This one exception type becomes its own result code. Any other exception
                // propagates.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            // Unlike the GET actions, a missing permission here throws instead of returning
            // quietly.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            // A LicenseType other than "license" or "trial" matches no case, so nothing is saved
            // and the request still completes.
            switch (viewModel.LicenseType)
            {
                case "license":
                {
                    // The name and key are saved as sent. They are not trimmed, and Check is not
                    // run on them first.
                    var newLicense = LicenseInfo.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    await _licenseWriter.SaveLicenseInfoAsync(newLicense, cancellationToken).ConfigureAwait(false);
                    break;
                }
                case "trial":
                {
                    // Switching to trial stores LicenseInfo.Empty in place of a name and key.
                    await _licenseWriter.SaveLicenseInfoAsync(LicenseInfo.Empty, cancellationToken).ConfigureAwait(false);
                    break;
                }
            }
        }
    }
}
