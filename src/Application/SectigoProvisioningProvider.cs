using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// The Sectigo module: issues certificates from the CA directly, never via a panel. It implements the
/// certificate hooks - listing products, ordering, finding an order, status, download, reissue, renewal,
/// cancellation, revocation and the connection test - against the Sectigo API.
/// </summary>
/// <remarks>
/// <para>
/// Every hook builds the client for the account it runs against through <see cref="OnAccountAsync{TResult}"/>,
/// and returns a refusal when the account's credentials do not identify a Sectigo endpoint.
/// </para>
/// </remarks>
public sealed class SectigoProvisioningProvider : ProvisioningProviderBase, IProvisioningCertificatePlugin
{
    /// <summary>
    /// The plugin code Sectigo registers under.
    /// </summary>
    public const string PluginId = "sectigo";

    /// <summary>
    /// The configuration value a switch holds when it is on.
    /// </summary>
    private const string SwitchedOn = "true";

    /// <summary>
    /// The host's HTTP channel, scoped to this plugin.
    /// </summary>
    private readonly IPanelTransport _transport;

    /// <summary>
    /// Provides the time the API client works with.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// The operations that order, find, reissue and renew a certificate.
    /// </summary>
    private readonly SectigoOrderOperations _ordering;

    /// <summary>
    /// The operation that reads a placed order back, the status and the issued certificate alike.
    /// </summary>
    private readonly SectigoStatusOperations _status;

    /// <summary>
    /// The operations that cancel an order and revoke a certificate.
    /// </summary>
    private readonly SectigoTerminationOperations _termination;

    /// <summary>
    /// The operations that list the products and test the connection.
    /// </summary>
    private readonly SectigoCatalogOperations _catalog;

    /// <summary>
    /// Initializes a new instance of <see cref="SectigoProvisioningProvider"/>.
    /// </summary>
    /// <param name="configuration">
    /// The configuration the plugin exposes its values through.
    /// </param>
    /// <param name="logger">
    /// The logger, scoped to this plugin.
    /// </param>
    /// <param name="transport">
    /// The host's HTTP channel to the Sectigo API, already scoped to this plugin.
    /// </param>
    /// <param name="store">
    /// The plugin's scoped document store, where the record of each placed order lives.
    /// </param>
    public SectigoProvisioningProvider(
        IConfiguration configuration,
        ILogger<SectigoProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SectigoProvisioningProvider"/> class, with the clock
    /// supplied rather than read from the host.
    /// </summary>
    /// <param name="configuration">
    /// The configuration the plugin exposes its values through.
    /// </param>
    /// <param name="logger">
    /// The logger, scoped to this plugin.
    /// </param>
    /// <param name="transport">
    /// The host's HTTP channel to the Sectigo API.
    /// </param>
    /// <param name="store">
    /// The plugin's scoped document store.
    /// </param>
    /// <param name="time">
    /// The clock the API client and the order reading work with.
    /// </param>
    internal SectigoProvisioningProvider(
        IConfiguration configuration,
        ILogger<SectigoProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        // The transport is kept rather than a client because OnAccountAsync creates a fresh HTTP
        // client on every call and binds it to that call's account.
        _transport = transport;
        _time = time;

        // A single order store is shared by the reader and by every operation, so the record the
        // order operation files is the one that status, download, cancel and revoke read back.
        SectigoOrderStore orders = new(store);
        // The reader is built once and handed to ordering, status and termination, so all three
        // read a placed order the same way and on the same clock.
        SectigoOrderReader reader = new(orders, time);
        _ordering = new SectigoOrderOperations(logger, orders, reader);
        _status = new SectigoStatusOperations(orders, reader);
        _termination = new SectigoTerminationOperations(logger, orders, reader);
        // Listing products and testing the connection need neither the order records nor the
        // logger.
        _catalog = new SectigoCatalogOperations();
    }

    /// <summary>
    /// Lists the certificate products the account can order.
    /// </summary>
    /// <param name="context">
    /// The account the products are listed for.
    /// </param>
    /// <param name="ct">
    /// A token that cancels the request when the host shuts down.
    /// </param>
    /// <returns>
    /// The products, or a refusal when they cannot be listed.
    /// </returns>
    public Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>> ListProductsAsync(
        CertificateCatalogContext context,
        CancellationToken ct)
    {
        // An unusable account gets a refusal without any request to Sectigo.
        return OnAccountAsync(context.Server, Denied<IReadOnlyList<CertificateProduct>>(), (ISectigoApi api) =>
            _catalog.ListProductsAsync(api, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(
        CertificateOrderContext context,
        CancellationToken ct)
    {
        // The test-order switch is read when the hook is called, so a change applies from the next
        // order on.
        return OnAccountAsync(context.Server, Denied<CertificateOrderState>(), (ISectigoApi api) =>
            _ordering.OrderAsync(api, context, TestOrders(), ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindOrderAsync(
        CertificateFindContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, Denied<CertificateOrderState>(), (ISectigoApi api) =>
            _ordering.FindOrderAsync(api, context, ct));
    }

    /// <summary>
    /// Reads the state of an ordered certificate.
    /// </summary>
    /// <param name="context">
    /// The account, the service and the order reference.
    /// </param>
    /// <param name="ct">
    /// A token that cancels provisioning when the host shuts down.
    /// </param>
    /// <returns>
    /// The certificate state, or a refusal when it cannot be read.
    /// </returns>
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, Denied<CertificateOrderState>(), (ISectigoApi api) =>
            _status.GetStatusAsync(api, context.Service, ct));
    }

    /// <summary>
    /// Collects the issued certificate and its intermediates from the Sectigo API, by order number.
    /// The order number is the service's <c>ProvisioningRef</c>, written back when the order was placed.
    /// </summary>
    /// <param name="context">
    /// The account and the service whose certificate is wanted.
    /// </param>
    /// <param name="ct">
    /// A token that cancels provisioning when the host shuts down.
    /// </param>
    /// <returns>
    /// The issued certificate, or a refusal when the certificate is not available.
    /// </returns>
    public Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, Denied<IssuedCertificate>(), (ISectigoApi api) =>
            _status.DownloadAsync(api, context.Service, ct));
    }

    /// <summary>
    /// Re-issues the ordered certificate under a new CSR.
    /// </summary>
    /// <param name="context">
    /// The account and the re-issued product's new CSR.
    /// </param>
    /// <param name="ct">
    /// A token that cancels provisioning when the host shuts down.
    /// </param>
    /// <returns>
    /// The state of the re-issued certificate, or a refusal when the request is not accepted.
    /// </returns>
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(
        CertificateReissueContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, Denied<CertificateOrderState>(), (ISectigoApi api) =>
            _ordering.ReissueAsync(api, context, ct));
    }

    /// <summary>
    /// Renews the certificate, against the account of the order being renewed.
    /// </summary>
    /// <param name="context">
    /// The certificate being renewed, the CSR taken on the way into the new certificate and the days it
    /// now spans.
    /// </param>
    /// <param name="ct">
    /// A token that cancels provisioning when the host shuts down.
    /// </param>
    /// <returns>
    /// The state of the renewed certificate, or a refusal when the request is not accepted.
    /// </returns>
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RenewAsync(
        CertificateRenewContext context,
        CancellationToken ct)
    {
        // Renewal runs against the server on the order being renewed, not against a server on the
        // renewal context itself.
        return OnAccountAsync(context.Order.Server, Denied<CertificateOrderState>(), (ISectigoApi api) =>
            _ordering.RenewAsync(api, context, TestOrders(), ct));
    }

    /// <summary>
    /// Cancels a certificate that was ordered but never used.
    /// </summary>
    public Task<PanelActionResult> CancelAsync(
        CertificateActionContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, DeniedAction(), (ISectigoApi api) =>
            _termination.CancelAsync(api, context, ct));
    }

    /// <summary>
    /// Revokes a certificate that has already been issued.
    /// </summary>
    public Task<PanelActionResult> RevokeAsync(
        CertificateActionContext context,
        CancellationToken ct)
    {
        return OnAccountAsync(context.Server, DeniedAction(), (ISectigoApi api) =>
            _termination.RevokeAsync(api, context, ct));
    }

    /// <summary>
    /// Verifies that the configured API credentials of the account are accepted.
    /// </summary>
    /// <param name="context">
    /// The account the check is run against.
    /// </param>
    /// <param name="ct">
    /// A token that cancels the request when the server shuts down.
    /// </param>
    /// <returns>
    /// Success when the API is reachable and the credentials are accepted, or a classified failure
    /// otherwise.
    /// </returns>
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context,
        CancellationToken ct)
    {
        // An account that names no endpoint reports CredentialsRefused, because the connection
        // test carries its own outcome type rather than a refusal reason.
        return OnAccountAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.CredentialsRefused), (ISectigoApi api) =>
            _catalog.TestConnectionAsync(api, ct));
    }

    /// <summary>
    /// The refused action result for a product that is not attached to an account.
    /// </summary>
    /// <returns>
    /// A refused action result.
    /// </returns>
    private static PanelActionResult DeniedAction()
    {
        // UnsupportedMode is the one reason every action hook gives when the account cannot be
        // used.
        return PanelActionResult.Refused(PanelRefusalReason.UnsupportedMode);
    }

    /// <summary>
    /// The refused result for a product that is not attached to an account.
    /// </summary>
    /// <typeparam name="T">
    /// The value the operation carries.
    /// </typeparam>
    /// <returns>
    /// A refused result.
    /// </returns>
    private static ValueResult<T, PanelRefusalReason> Denied<T>()
        where T : class
    {
        // The class constraint limits this to hooks whose results carry a reference type.
        return ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.UnsupportedMode);
    }

    /// <summary>
    /// Whether the certificates are ordered as test orders. Read on every call so that a change of the
    /// switch in configuration takes effect without restarting the host.
    /// </summary>
    private bool TestOrders()
    {
        // Surrounding spaces and case are ignored, so " TRUE " turns test orders on. A missing
        // value, or any other text such as "yes" or "1", leaves them off.
        return string.Equals(this.GetConfig("testOrders")?.Trim(), SwitchedOn, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the Sectigo client for the account being operated against - endpoint and signing, both bound
    /// from its credentials - and runs the operation, or returns <paramref name="unusable"/> when the
    /// credentials are incomplete and the endpoint cannot be constructed.
    /// </summary>
    /// <typeparam name="TResult">
    /// The outcome the operation reports.
    /// </typeparam>
    /// <param name="server">
    /// Account the operation runs against.
    /// </param>
    /// <param name="unusable">
    /// The outcome returned when the account does not identify the Sectigo endpoint.
    /// </param>
    /// <param name="run">
    /// The operation run against a configured client, so it never needs to check the credentials itself.
    /// </param>
    /// <returns>
    /// The outcome of the operation, or <paramref name="unusable"/>.
    /// </returns>
    private Task<TResult> OnAccountAsync<TResult>(PanelServerConnection server, TResult unusable, Func<ISectigoApi, Task<TResult>> run)
    {
        // TryCreate gives null when the account's credentials do not identify a Sectigo endpoint.
        // In that case the operation never runs, and no HTTP client or API client is created.
        SectigoEndpoint? endpoint = SectigoEndpoint.TryCreate(server);
        // A new client is built on every call from this account's endpoint, so nothing built for
        // one account is reused for another. Exceptions thrown by the operation are not caught
        // here and reach the caller.
        return endpoint is null
            ? Task.FromResult(unusable)
            : run(new SectigoApiClient(_transport.CreateClient(), endpoint, _time, Logger, SectigoLimits.Default));
    }
}
