/*
 * Every entry point takes the foreign order number from the panel's service reference and checks
 * the CSR, names and DCV choice through SectigoRequestChecks. Placing and reissuing store a
 * SectigoOrderRecord with the DCV plan in ISectigoOrders, and SectigoOrderReader later reads that
 * record to build the validation steps. Codes that SectigoRefusals names become panel refusals,
 * and other codes raise SectigoApiException. Renewing places a fresh order and only logs which
 * order it follows.
 */
using System.Globalization;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// What Sectigo's SSL/TLS API turns the panel's calls into: place an order, find one again by its
/// foreign order number, renew it, or replace the certificate of an issued one. An order Sectigo
/// already holds under the foreign order number is read back instead of being placed twice.
/// Collecting an order is <see cref="SectigoOrderReader" />.
/// </summary>
internal sealed class SectigoOrderOperations(ILogger logger, ISectigoOrders orders, SectigoOrderReader reader)
{
    private readonly ILogger _logger = logger;
    private readonly ISectigoOrders _orders = orders;
    private readonly SectigoOrderReader _reader = reader;

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(
        ISectigoApi api, CertificateOrderContext context, bool test, CancellationToken ct)
    {
        // The foreign order number is the lookup key, is sent with the order, and seeds the unique
        // value through SectigoUniqueValues.ForOrder, whereas ReissueAsync creates a new one.
        var foreignOrderNumber = SectigoForeignOrderNumbers.From(context.ServiceReference);
        var check = SectigoRequestChecks.Check(context.CsrPem, context.CommonName, context.Sans, context.Dcv);
        // The plan is built only when the check yields a request, but a failed check still goes on
        // to the lookup, so an order already placed is reported even if this request would now be
        // refused.
        var plan = check.Request is { } requested
            ? new SectigoDcvPlan(requested.Method, requested.Domains, requested.Csr.Token(SectigoUniqueValues.ForOrder(foreignOrderNumber)))
            : null;

        var existing = await FindAsync(api, foreignOrderNumber, plan, ct);
        // Anything but NotFound ends here: a found order becomes AlreadyDone, and a refusal such
        // as Unavailable is passed on unchanged.
        if (existing.Outcome != PanelOperationOutcome.NotFound)
        {
            return existing.Value is { } found
                ? ValueResult<CertificateOrderState, PanelRefusalReason>.AlreadyDone(found)
                : existing;
        }

        // NumberStyles.None accepts digits only, so "12" passes while " 12" and "-3" fail; zero is
        // rejected separately. The product is checked before the request, so an unsupported
        // product wins over an invalid request.
        if (!int.TryParse(context.ProductId, NumberStyles.None, CultureInfo.InvariantCulture, out var certificateTypeId) || certificateTypeId <= 0
            || SectigoTerms.DaysOf(context.TermMonths) is not { } validityDays)
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(PanelRefusalReason.UnsupportedProduct);
        }

        // The plan is null exactly when the check gave no request; both are tested so both are
        // non-null below.
        if (check.Request is not { } checkedRequest || plan is null)
        {
            // When the check names no reason, InvalidRequest is used.
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(check.Refusal ?? PanelRefusalReason.InvalidRequest);
        }

        var order = new SectigoNewOrder(
            certificateTypeId,
            validityDays,
            checkedRequest.Csr,
            checkedRequest.Domains,
            checkedRequest.Method,
            checkedRequest.Approvers,
            plan.Token.UniqueValue,
            foreignOrderNumber,
            context.Organization,
            test);

        var placed = await api.PlaceOrderAsync(order, ct);
        if (placed.Value is not { } accepted)
        {
            // A failed placement looks once more for an order under the foreign order number
            // before it refuses or throws.
            return await AfterFailedOrderAsync(api, foreignOrderNumber, plan, placed.Code, ct);
        }

        // The plan is stored under Sectigo's order number so the reader can later build the steps
        // from it.
        await _orders.SaveAsync(new SectigoOrderRecord(accepted.OrderNumber, plan), ct);
        _logger.LogInformation("Sectigo placed order {OrderNumber} (status code {Code}).", accepted.OrderNumber, placed.Code);

        // An order awaiting payment is Pending; otherwise it waits on domain validation and is
        // Incomplete.
        var status = accepted.AwaitingPayment ? CertificateStatus.Pending : CertificateStatus.Incomplete;
        return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(new CertificateOrderState(
            SectigoOrderNumbers.Format(accepted.OrderNumber),
            status,
            SectigoValidationSteps.Build(plan, status)));
    }

    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindOrderAsync(
        ISectigoApi api, CertificateFindContext context, CancellationToken ct)
    {
        // With no plan, this lookup only reads and never stores a record.
        return FindAsync(api, SectigoForeignOrderNumbers.From(context.ServiceReference), plan: null, ct);
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RenewAsync(
        ISectigoApi api, CertificateRenewContext context, bool test, CancellationToken ct)
    {
        // A renewal is a new order from the renewal's order context; an unparsable previous
        // reference only skips the log line.
        var renewed = await OrderAsync(api, context.Order, test, ct);
        if (renewed.Outcome == PanelOperationOutcome.Done && renewed.Value is { } state
            && SectigoOrderNumbers.TryParse(context.PreviousProvisioningRef) is { } previous)
        {
            _logger.LogInformation(
                "Sectigo order {OrderNumber} renews order {PreviousOrderNumber}.",
                state.ProvisioningRef, previous);
        }

        return renewed;
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(
        ISectigoApi api, CertificateReissueContext context, CancellationToken ct)
    {
        // A provisioning reference that does not parse as an order number gives NotFound without
        // any API call.
        if (SectigoOrderNumbers.TryParse(context.Service.ProvisioningRef) is not { } orderNumber)
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();
        }

        var check = SectigoRequestChecks.Check(context.CsrPem, context.CommonName, context.Sans, context.Dcv);
        if (check.Request is not { } request)
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(check.Refusal ?? PanelRefusalReason.InvalidRequest);
        }

        // When the reader returns no state, its refusal or NotFound is passed on as it is.
        var existing = await _reader.ReadAsync(api, orderNumber, ct);
        if (existing.Value is not { } current)
        {
            return existing;
        }

        // Only an active certificate can be replaced: Expired becomes InvalidRequest, and every
        // other status becomes NotIssued.
        if (current.Status != CertificateStatus.Active)
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(
                current.Status == CertificateStatus.Expired
                    ? PanelRefusalReason.InvalidRequest
                    : PanelRefusalReason.NotIssued);
        }

        var plan = new SectigoDcvPlan(request.Method, request.Domains, request.Csr.Token(SectigoUniqueValues.Create()));
        // The record is saved with Reissuing before the call so the reader shows incomplete steps
        // while the order still reads as active. A named refusal removes it again, but a throw
        // leaves it in place.
        await _orders.SaveAsync(new SectigoOrderRecord(orderNumber, plan, Reissuing: true), ct);
        var replacement = new SectigoReplacement(
            orderNumber,
            request.Csr,
            request.Domains,
            request.Method,
            request.Approvers,
            plan.Token.UniqueValue);

        var replaced = await api.ReplaceAsync(replacement, ct);
        if (replaced.Succeeded)
        {
            _logger.LogInformation("Sectigo reissue of order {OrderNumber} accepted.", orderNumber);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(new CertificateOrderState(
                SectigoOrderNumbers.Format(orderNumber),
                CertificateStatus.Incomplete,
                SectigoValidationSteps.Build(plan, CertificateStatus.Incomplete)));
        }

        // A code SectigoRefusals does not map falls through to the exception below.
        if (SectigoRefusals.OfOrder(replaced.Code) is { } reason)
        {
            await _orders.RemoveAsync(orderNumber, ct);
            _logger.LogWarning("Sectigo refused the reissue of order {OrderNumber} (error code {Code}).", orderNumber, replaced.Code);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(reason);
        }

        throw new SectigoApiException(SectigoApiFailureKind.Unexpected, "replace certificate", $"error code {replaced.Code}");
    }

    /// <summary>
    /// Finds the order placed under the foreign order number, or else one the report lists without
    /// any. When a plan is given and nothing is stored for that order yet, the plan is stored with it.
    /// </summary>
    private async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindAsync(
        ISectigoApi api, string foreignOrderNumber, SectigoDcvPlan? plan, CancellationToken ct)
    {
        var report = await api.FindByForeignOrderNumberAsync(foreignOrderNumber, ct);
        // A permission error on the report means the account cannot see orders, so the panel gets
        // Unavailable instead of an error.
        if (report.Code == SectigoErrorCodes.PermissionDenied)
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(PanelRefusalReason.Unavailable);
        }

        // Any other reply without entries is an error.
        if (report.Value is not { } entries)
        {
            throw new SectigoApiException(SectigoApiFailureKind.Unexpected, "web host report", $"error code {report.Code}");
        }

        // An exact match wins; otherwise the first entry without a foreign order number is taken.
        // With entries A ("X") and B (none), looking up "Y" gives B.
        var entry = entries.FirstOrDefault(order => order.ForeignOrderNumber == foreignOrderNumber)
            ?? entries.FirstOrDefault(order => order.ForeignOrderNumber is null);
        if (entry is not { })
        {
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();
        }

        // The plan is stored only when no record exists, so an existing record, such as one from a
        // reissue, is not overwritten.
        if (plan is not null && await _orders.FindAsync(entry.OrderNumber, ct) is null)
        {
            await _orders.SaveAsync(new SectigoOrderRecord(entry.OrderNumber, plan), ct);
        }

        // The reader can itself refuse or report NotFound for the entry it was given.
        return await _reader.ReadAsync(api, entry.OrderNumber, ct);
    }

    /// <summary>
    /// Turns a refused placement into the result the panel gets told: unless the code is -16, an order
    /// already held under the foreign order number is reported as already done; otherwise a refusal
    /// Sectigo names for the code is passed on, and everything else stays an error.
    /// </summary>
    private async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> AfterFailedOrderAsync(
        ISectigoApi api, string foreignOrderNumber, SectigoDcvPlan plan, int code, CancellationToken ct)
    {
        // With a permission error, no lookup is tried and the code goes straight to the refusal
        // mapping.
        if (code != SectigoErrorCodes.PermissionDenied)
        {
            // Only a found state counts; a refusal or NotFound from the lookup is dropped and the
            // code decides the result.
            var recovered = (await FindAsync(api, foreignOrderNumber, plan, ct)).Value;
            if (recovered is not null)
            {
                return ValueResult<CertificateOrderState, PanelRefusalReason>.AlreadyDone(recovered);
            }
        }

        // InvalidArgument always throws, even when SectigoRefusals would map it.
        if (code != SectigoErrorCodes.InvalidArgument && SectigoRefusals.OfOrder(code) is { } reason)
        {
            _logger.LogWarning("Sectigo refused an order (error code {Code}).", code);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(reason);
        }

        throw new SectigoApiException(SectigoApiFailureKind.Unexpected, "place order", $"error code {code}");
    }
}
