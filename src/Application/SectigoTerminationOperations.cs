using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// How an order ends before its time: an order that was placed and never issued is cancelled and
/// refunded, and an issued certificate is revoked. Both read the order back through the
/// <see cref="SectigoOrderReader" /> first, so neither acts on an order in the wrong state.
/// </summary>
internal sealed class SectigoTerminationOperations(ILogger logger, ISectigoOrders orders, SectigoOrderReader reader)
{
    /// <summary>
    /// The reason Sectigo is given for a revocation the panel asks for.
    /// </summary>
    private const string RevocationComment = "Revoked at the request of the certificate's holder.";

    private readonly ILogger _logger = logger;
    private readonly ISectigoOrders _orders = orders;
    private readonly SectigoOrderReader _reader = reader;

    /// <summary>
    /// Cancels an order that was placed and not issued, and marks its record cancelled so later
    /// reads say Cancelled.
    /// </summary>
    public async Task<PanelActionResult> CancelAsync(ISectigoApi api, CertificateActionContext context, CancellationToken ct)
    {
        var (orderNumber, current, ended) = await ReadAsync(api, context.Service, ct);
        if (current is null)
        {
            return ended!;
        }

        // An issued order has a certificate to revoke instead, and an ended one has nothing left
        // to cancel.
        if (SectigoStatuses.WasIssued(current.Status) || SectigoStatuses.EndedWithoutCertificate(current.Status))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidState);
        }

        var refunded = await api.RefundAsync(orderNumber, ct);
        if (!refunded.Succeeded)
        {
            return Refused(refunded.Code, orderNumber, "refund order");
        }

        // The plan is kept, so the cancelled order still shows the names it covered.
        var record = await _orders.FindAsync(orderNumber, ct) ?? new SectigoOrderRecord(orderNumber, null);
        await _orders.SaveAsync(record with { Cancelled = true }, ct);
        _logger.LogInformation("Sectigo order {OrderNumber} cancelled.", orderNumber);
        return PanelActionResult.Done();
    }

    /// <summary>
    /// Revokes the certificate of an active order.
    /// </summary>
    public async Task<PanelActionResult> RevokeAsync(ISectigoApi api, CertificateActionContext context, CancellationToken ct)
    {
        var (orderNumber, current, ended) = await ReadAsync(api, context.Service, ct);
        if (current is null)
        {
            return ended!;
        }

        // As with a reissue, an expired certificate counts as an invalid request and any other
        // status means not issued.
        if (current.Status != CertificateStatus.Active)
        {
            return PanelActionResult.Refused(
                current.Status == CertificateStatus.Expired
                    ? PanelRefusalReason.InvalidRequest
                    : PanelRefusalReason.NotIssued);
        }

        var revoked = await api.RevokeAsync(orderNumber, RevocationComment, ct);
        if (!revoked.Succeeded)
        {
            return Refused(revoked.Code, orderNumber, "revoke certificate");
        }

        _logger.LogInformation("Sectigo order {OrderNumber} revoked.", orderNumber);
        return PanelActionResult.Done();
    }

    /// <summary>
    /// Reads back the order the service names. When there is no state to act on, the result that
    /// ends the action comes back instead: not found for a reference that is no order number, with
    /// no call, or the refusal or not found of a read that gave no state.
    /// </summary>
    private async Task<(long OrderNumber, CertificateOrderState? Current, PanelActionResult? Ended)> ReadAsync(
        ISectigoApi api, PanelService service, CancellationToken ct)
    {
        if (SectigoOrderNumbers.TryParse(service.ProvisioningRef) is not { } orderNumber)
        {
            return (0, null, PanelActionResult.NotFound());
        }

        var read = await _reader.ReadAsync(api, orderNumber, ct);
        var ended = read.Reason is { } reason ? PanelActionResult.Refused(reason) : PanelActionResult.NotFound();
        return (orderNumber, read.Value, read.Value is null ? ended : null);
    }

    /// <summary>
    /// The refusal Sectigo names for the code; any other code is an error.
    /// </summary>
    private PanelActionResult Refused(int code, long orderNumber, string operation)
    {
        if (SectigoRefusals.OfOrder(code) is { } reason)
        {
            _logger.LogWarning("Sectigo refused to {Operation} {OrderNumber} (error code {Code}).", operation, orderNumber, code);
            return PanelActionResult.Refused(reason);
        }

        throw new SectigoApiException(SectigoApiFailureKind.Unexpected, operation, $"error code {code}");
    }
}
