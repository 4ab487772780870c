using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// How an order is read back: its status, the validation step each domain waits on and when the
/// certificate runs out, and what the account's report says about an order that cannot be collected.
/// Placing and reissuing are <see cref="SectigoOrderOperations" />.
/// </summary>
internal sealed class SectigoOrderReader(ISectigoOrders orders, TimeProvider time)
{
    private readonly ISectigoOrders _orders = orders;
    private readonly TimeProvider _time = time;

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReadAsync(
        ISectigoApi api, long orderNumber, CancellationToken ct)
    {
        var collected = await api.CollectAsync(orderNumber, false, ct);
        // No record exists for an order this plugin never stored or one already issued and
        // removed.
        var record = await _orders.FindAsync(orderNumber, ct);

        var status = StatusOf(collected, record);
        if (status is not { } known)
        {
            // A status that cannot be told is explained through the account's report.
            return await ExplainAsync<CertificateOrderState>(api, orderNumber, collected.Code, ct);
        }

        var dcvStatus = collected.Value?.DcvStatus;

        // While a replacement waits for its domains to be validated again, the order still reads as
        // active, so its steps are shown as incomplete.
        var reissuing = record is { Reissuing: true }
            && known == CertificateStatus.Active
            && !SectigoValidationSteps.IsComplete(dcvStatus);
        var stepsStatus = reissuing ? CertificateStatus.Incomplete : known;
        // Per-domain validation is fetched only for incomplete orders covering more than one
        // domain.
        var dcvNames = await NamesAsync(api, orderNumber, record?.Dcv, stepsStatus, ct);
        var steps = SectigoValidationSteps.Build(record?.Dcv, stepsStatus, dcvStatus, dcvNames);

        // The stored record is dropped once the order is issued, unless a replacement is still
        // waiting for its domains.
        if (record is not null && SectigoStatuses.WasIssued(known) && !reissuing)
        {
            // Once removed, later reads build steps without a plan and treat the order as not
            // cancelled.
            await _orders.RemoveAsync(orderNumber, ct);
        }

        return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(new CertificateOrderState(
            SectigoOrderNumbers.Format(orderNumber), known, steps)
        {
            NotAfter = collected.Value?.NotAfter,
        });
    }

    /// <summary>The order's status from the collect reply and the stored record; <c>null</c> when it cannot be told.</summary>
    public CertificateStatus? StatusOf(SectigoReply<SectigoCollected> collected, SectigoOrderRecord? record)
    {
        // Expiry is compared with the injected clock's current UTC time. With no record, the order
        // counts as not cancelled.
        return SectigoStatuses.Of(collected.Code, collected.Value?.NotAfter, record?.Cancelled ?? false, _time.GetUtcNow());
    }

    /// <summary>
    /// Says why <paramref name="code" /> came back: -16 makes the order unavailable, an order the
    /// account's report does not list is not found, and anything else is an error.
    /// </summary>
    public async Task<ValueResult<T, PanelRefusalReason>> ExplainAsync<T>(
        ISectigoApi api, long orderNumber, int code, CancellationToken ct) where T : class
    {
        if (code == SectigoErrorCodes.PermissionDenied)
        {
            return ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.Unavailable);
        }

        var report = await api.FindByOrderNumberAsync(orderNumber, ct);
        if (report.Code == SectigoErrorCodes.PermissionDenied)
        {
            return ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.Unavailable);
        }

        // Only a report that lists nothing means not found. A report with no value, or one that
        // lists the order, ends in an exception.
        if (report.Value is { Count: 0 })
        {
            return ValueResult<T, PanelRefusalReason>.NotFound();
        }

        throw new SectigoApiException(SectigoApiFailureKind.Unexpected, "collect certificate", $"error code {code} for an order the account holds");
    }

    /// <summary>
    /// The validation each domain waits on, for an order that covers more than one domain and is
    /// still incomplete.
    /// </summary>
    private static async Task<IReadOnlyList<SectigoDomainDcv>> NamesAsync(
        ISectigoApi api, long orderNumber, SectigoDcvPlan? plan, CertificateStatus status, CancellationToken ct)
    {
        if (plan is null || SectigoDomainNames.IsSingle(plan.Domains) || status != CertificateStatus.Incomplete)
        {
            return [];
        }

        var validation = await api.GetDomainValidationAsync(orderNumber, ct);
        // A failed lookup shows no per-domain steps instead of failing the read.
        return validation.Value ?? [];
    }
}
