using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// Reading a placed order back, the hooks the host calls after the purchase: the status the host
/// polls on and the certificate it hands over once the order is issued. Their share of the order
/// handling lives in the <see cref="SectigoOrderReader"/>, kept apart from the order and the
/// cancellation operations of <see cref="SectigoTerminationOperations"/>.
/// </summary>
internal sealed class SectigoStatusOperations
{
    /// <summary>
    /// Reads back the orders a plugin has placed, to resume polling an order across restarts and to match an
    /// order number to its search term.
    /// </summary>
    private readonly ISectigoOrders _orders;

    /// <summary>
    /// The operation that reads a placed order back, shared with the other operations.
    /// </summary>
    private readonly SectigoOrderReader _reader;

    /// <summary>
    /// Initializes a new instance of <see cref="SectigoStatusOperations"/>, over the records
    /// the order operation filed and the shared order reading.
    /// </summary>
    /// <param name="orders">
    /// Reads back the orders a plugin has placed, matching an order number to its search term.
    /// </param>
    /// <param name="reader">
    /// The operation that reads a placed order back.
    /// </param>
    public SectigoStatusOperations(ISectigoOrders orders, SectigoOrderReader reader)
    {
        _orders = orders;
        _reader = reader;
    }

    /// <summary>
    /// Reads the state of an ordered certificate through the shared order reading.
    /// </summary>
    /// <param name="api">
    /// The API the order is read back through.
    /// </param>
    /// <param name="service">
    /// The service whose order is read, by the order number written back when it was placed.
    /// </param>
    /// <param name="ct">
    /// A token that cancels the request.
    /// </param>
    /// <returns>
    /// The state of the certificate, or not found when the service carries no order number.
    /// </returns>
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(ISectigoApi api, PanelService service, CancellationToken ct)
    {
        // A reference that does not parse as an order number returns NotFound without any call to
        // Sectigo.
        if (SectigoOrderNumbers.TryParse(service.ProvisioningRef) is not { } orderNumber)
        {
            return Task.FromResult(ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound());
        }

        return _reader.ReadAsync(api, orderNumber, ct);
    }

    /// <summary>
    /// Hands over the issued certificate, collected through <c>collect</c> once the order is issued.
    /// </summary>
    /// <param name="api">
    /// The API the certificate is collected through.
    /// </param>
    /// <param name="service">
    /// The service whose issued certificate is wanted, by the order number written back on order.
    /// </param>
    /// <param name="ct">
    /// A token that cancels the collection.
    /// </param>
    /// <returns>
    /// The certificate and its chain, refused when the certificate is not ready yet or the order is in
    /// another state, and not found when the service carries no order reference.
    /// </returns>
    public async Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(ISectigoApi api, PanelService service, CancellationToken ct)
    {
        if (SectigoOrderNumbers.TryParse(service.ProvisioningRef) is not { } orderNumber)
        {
            return ValueResult<IssuedCertificate, PanelRefusalReason>.NotFound();
        }

        // The certificate is collected before the order record is read. StatusOf decides from
        // both, and the record may be null when no record is filed for this number.
        SectigoReply<SectigoCollected> collected = await api.CollectAsync(orderNumber, true, ct);
        SectigoOrderRecord? placed = await _orders.FindAsync(orderNumber, ct);
        switch (_reader.StatusOf(collected, placed))
        {
            // When no status can be read from the reply, the reader builds the result from the
            // reply's code and may query the API again.
            case null:
                    return await _reader.ExplainAsync<IssuedCertificate>(api, orderNumber, collected.Code, ct);

            // Expired still hands over the certificate it was issued with.
            case CertificateStatus.Active:
            case CertificateStatus.Expired:
                    // A certificate handed over as nothing is storage behaving, not a result, and a certificate-less
                    // result would be filed as one that had expired when it had never arrived.
                    IssuedCertificate? issued = collected.Value?.Certificate is { } pem
                        ? SectigoIssuedCertificates.Build(pem, collected.Value.CaCertificates)
                        : null;
                    // An issued order without a decodable certificate is raised as an unexpected
                    // API failure rather than returned as a refusal.
                    return issued is null
                        ? throw new SectigoApiException(SectigoApiFailureKind.Unexpected, "collect certificate", "the certificate of an issued order is missing or does not decode")
                        : ValueResult<IssuedCertificate, PanelRefusalReason>.Done(issued);

            // Pending orders get NotReady, not InvalidState, because they may still issue.
            case CertificateStatus.Incomplete:
            case CertificateStatus.Pending:
                    return ValueResult<IssuedCertificate, PanelRefusalReason>.Refused(PanelRefusalReason.NotReady);

            // Every other status refuses the download with InvalidState.
            default:
                    return ValueResult<IssuedCertificate, PanelRefusalReason>.Refused(PanelRefusalReason.InvalidState);
        }
    }
}
