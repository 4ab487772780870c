/*
 * Turns the Sectigo API's price list and login check into panel results. A returned catalog
 * becomes a product list. An access-denied code becomes a credentials refusal or outcome. Other
 * failures either throw or report a general error. Neither method keeps state, and the api is
 * passed in on each call.
 */
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application
{
    internal sealed class SectigoCatalogOperations
    {
        /// <summary>
        /// Both methods treat this code, and only this code, as a sign of bad credentials.
        /// </summary>
        private const int AccessDenied = SectigoErrorCodes.PermissionDenied;

        public async Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>>
            ListProductsAsync(ISectigoApi api, CancellationToken ct)
        {
            var priceList = await api.GetPriceListAsync(ct);
            // A present Value counts as success whatever the Code says, and SectigoCatalog builds
            // the product list from it.
            if (priceList.Value is { } catalog)
                return ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>
                    .Done(SectigoCatalog.Products(catalog));

            // When there is no catalog, any code other than access denied is thrown as an
            // unexpected API failure rather than refused, and the code is put into the message.
            if (priceList.Code != AccessDenied)
                throw new SectigoApiException(
                    SectigoApiFailureKind.Unexpected, "available products", $"error code {priceList.Code}");

            return ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>
                .Refused(PanelRefusalReason.CredentialsInvalid);
        }

        public async Task<PanelConnectionTestResult> TestConnectionAsync(ISectigoApi api, CancellationToken ct)
        {
            try
            {
                var login = await api.CheckLoginAsync(ct);
                if (login.Succeeded)
                    return PanelConnectionTestResult.Connected();
                // A failed login splits two ways: access denied means the credentials are invalid,
                // and any other code means a general error.
                return PanelConnectionTestResult.Failed(
                    login.Code == AccessDenied
                        ? PanelConnectionOutcome.CredentialsInvalid
                        : PanelConnectionOutcome.Error);
            }
            catch (SectigoApiException)
            {
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Error);
            }
        }
    }
}
