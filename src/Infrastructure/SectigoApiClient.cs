/*
 * Wraps the Sectigo Partner API behind ISectigoApi: each public method builds a SectigoCall of
 * name-value fields and hands it to one shared SectigoSender. Most methods send a form and read
 * its numeric code. Negative codes come back as a Fail reply. Codes above the expected ceiling, or
 * answers missing a required number, throw SectigoApiException of kind Unexpected. The price list
 * instead reads JSON and branches on the HTTP status, and refund returns whatever SendLinesAsync
 * yields. Private helpers build the domain and validation fields shared by orders and
 * replacements, and parse numbered result rows, capped at MaxResults.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>The Partner API client: one method per Sectigo call.</summary>
internal sealed class SectigoApiClient : ISectigoApi
{
    /// <summary>
    /// Upper bound for the numbered-row loops in GetDomainValidationAsync and ReadReport; rows past
    /// 50 are never read, even when the reply reports more.
    /// </summary>
    private const int MaxResults = 50;
    /// <summary>
    /// Joins several domain names, and several approver addresses, into a single form value.
    /// </summary>
    private const string NameSeparator = ",";

    /// <summary>
    /// The client keeps no other state, so every call goes through this one sender.
    /// </summary>
    private readonly SectigoSender _sender;

    public SectigoApiClient(
        HttpClient http,
        SectigoEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        SectigoLimits limits)
    {
        // Built once per client; the HTTP client, endpoint, logger, limits and time provider are
        // all passed straight through to it.
        _sender = new SectigoSender(http, endpoint, logger, limits, time);
    }

    /// <inheritdoc />
    public async Task<SectigoReply<SectigoPriceList>> GetPriceListAsync(CancellationToken ct)
    {
        // The same text serves as the call name and as the operation named in any exception below.
        const string operation = "available products";
        // Uses the raw SendAsync rather than the form path, because this answer is JSON read by
        // its HTTP status; no fields are sent.
        var reply = await _sender.SendAsync(
            new SectigoCall(operation, "/products/!getAvailableProducts", Array.Empty<KeyValuePair<string, string>>()), ct);
        // Only a 200 is parsed; ReadPriceList throws Unexpected if the body is not the expected
        // JSON.
        if (reply.Status == HttpStatusCode.OK)
        {
            return SectigoReply<SectigoPriceList>.Accept(SectigoErrorCodes.Success, ReadPriceList(reply.Text));
        }

        // Bad or refused credentials become a normal PermissionDenied reply instead of an
        // exception, so callers can report them.
        if (reply.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return SectigoReply<SectigoPriceList>.Fail(SectigoErrorCodes.PermissionDenied);
        }

        // Every other status throws, with the failure kind chosen by SectigoSender.KindOf from the
        // status code.
        throw new SectigoApiException(
            SectigoSender.KindOf(reply.Status), operation, $"HTTP {(int)reply.Status}");
    }

    /// <inheritdoc />
    public async Task<SectigoReply> CheckLoginAsync(CancellationToken ct)
    {
        // Asks the report for a single row (results 1 to 1) as a light request; only the returned
        // code is kept.
        var form = await _sender.SendFormAsync(Report(Field("firstResultNo", "1"), Field("lastResultNo", "1")), ct);
        return new SectigoReply(form.Code);
    }

    /// <inheritdoc />
    public async Task<SectigoReply<IReadOnlyList<SectigoReportEntry>>> FindByForeignOrderNumberAsync(
        string foreignOrderNumber, CancellationToken ct)
        => ReadReport(await _sender.SendFormAsync(Report(Field("foreignOrderNumber", foreignOrderNumber)), ct));

    /// <inheritdoc />
    public async Task<SectigoReply<IReadOnlyList<SectigoReportEntry>>> FindByOrderNumberAsync(
        long orderNumber, CancellationToken ct)
        => ReadReport(await _sender.SendFormAsync(
            Report(Field("orderNumber", SectigoOrderNumbers.Format(orderNumber))), ct));

    /// <inheritdoc />
    public async Task<SectigoReply<SectigoPlacedOrder>> PlaceOrderAsync(
        SectigoNewOrder order, CancellationToken ct)
    {
        // Numbers are formatted with the invariant culture so that form values do not depend on
        // the server's locale.
        var fields = new List<KeyValuePair<string, string>>
        {
            Field("product", order.ProductCode.ToString(CultureInfo.InvariantCulture)),
            Field("days", order.Days.ToString(CultureInfo.InvariantCulture)),
            Field("csr", order.Csr.Pem),
            Field("serverSoftware", "-1"),
            Field("isCustomerValidated", "N"),
            Field("uniqueValue", order.UniqueValue),
            Field("foreignOrderNumber", order.ForeignOrderNumber),
            Field("checkFONIsUnique", "Y"),
            Field("test", order.Test ? "Y" : "N"),
            Field("responseFormat", "1"),
        };
        // May throw ArgumentException before any request is sent; see NameFields.
        fields.AddRange(NameFields(order.Domains, order.IsSingle, order.Method, order.Approvers));

        var contact = order.Organization;
        // Organization fields are added only when a contact is given; without one the order
        // carries none of them.
        if (contact is not null)
        {
            // The representative's first name and surname come from SectigoContactNames.Of, not
            // from separate contact fields.
            var (firstName, lastName) = SectigoContactNames.Of(contact);
            fields.Add(Field("organizationName", contact.OrganizationName));
            fields.Add(Field("streetAddress1", contact.AddressLine));
            fields.Add(Field("localityName", contact.City));
            AddWhenPresent(fields, "stateOrProvinceName", contact.Region);
            AddWhenPresent(fields, "postalCode", contact.PostalCode);
            fields.Add(Field("countryName", contact.CountryCode));
            fields.Add(Field("appRepEmailAddress", contact.ContactEmail));
            fields.Add(Field("appRepForename", firstName));
            fields.Add(Field("appRepSurname", lastName));
            fields.Add(Field("appRepTelephone", contact.ContactPhone));
        }

        const string operation = "place order";
        var call = new SectigoCall(operation, "/products/!AutoApplyOrder", fields);
        var form = await _sender.SendFormAsync(call, ct);
        // Negative codes are API errors and are returned as a failed reply rather than thrown.
        if (form.Code < 0)
        {
            return SectigoReply<SectigoPlacedOrder>.Fail(form.Code);
        }

        // Codes from 0 up to AwaitingPaymentOrAvailable are accepted, but only with a positive
        // orderNumber; anything else is treated as a malformed answer.
        if (form.Code > SectigoErrorCodes.AwaitingPaymentOrAvailable
            || form.Number("orderNumber") is not { } orderNumber
            || orderNumber <= 0)
        {
            throw new SectigoApiException(
                SectigoApiFailureKind.Unexpected, operation, "the answer of a placed order has no order number");
        }

        // The flag is true only when the code equals AwaitingPaymentOrAvailable exactly; lower
        // non-negative codes give false.
        return SectigoReply<SectigoPlacedOrder>.Accept(form.Code,
            new SectigoPlacedOrder(orderNumber, form.Code == SectigoErrorCodes.AwaitingPaymentOrAvailable));
    }

    /// <inheritdoc />
    public async Task<SectigoReply<SectigoCollected>> CollectAsync(
        long orderNumber, bool withCertificate, CancellationToken ct)
    {
        // queryType is "1" when the certificate itself is wanted and "0" for status only.
        var fields = new List<KeyValuePair<string, string>>
        {
            Field("orderNumber", SectigoOrderNumbers.Format(orderNumber)),
            Field("queryType", withCertificate ? "1" : "0"),
            Field("showValidityPeriod", "Y"),
            Field("showStatusDetails", "Y"),
            Field("responseFormat", "1"),
        };
        // The response type and encoding fields are sent only with a certificate request.
        if (withCertificate)
        {
            fields.Add(Field("responseType", "3"));
            fields.Add(Field("responseEncoding", "0"));
        }

        const string operation = "collect certificate";
        var form = await _sender.SendFormAsync(new SectigoCall(operation, "/products/download/CollectSSL", fields), ct);
        // Negative codes are returned as a failed reply, as in PlaceOrderAsync.
        if (form.Code < 0)
        {
            return SectigoReply<SectigoCollected>.Fail(form.Code);
        }

        // Non-negative codes up to CertificateAttached are accepted; a higher code throws.
        if (form.Code > SectigoErrorCodes.CertificateAttached)
        {
            throw new SectigoApiException(
                SectigoApiFailureKind.Unexpected, operation, $"status code {form.Code}");
        }

        // notAfter is read as Unix seconds; when it is absent, the expiry is null.
        var expiresAt = form.Number("notAfter") is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : (DateTimeOffset?)null;
        // dcvStatus is narrowed from the parsed number to int by a plain cast.
        var dcvStatus = form.Number("dcvStatus") is { } status ? (int?)(int)status : null;
        // Without a certificate request, the certificate stays null and the chain is empty,
        // whatever the answer holds.
        var certificate = withCertificate ? form.Text("certificate") : null;
        var chain = withCertificate ? form.Texts("caCertificate") : Array.Empty<string>();
        return SectigoReply<SectigoCollected>.Accept(form.Code,
            new SectigoCollected(certificate, chain, dcvStatus, expiresAt));
    }

    /// <inheritdoc />
    public async Task<SectigoReply<IReadOnlyList<SectigoDomainDcv>>> GetDomainValidationAsync(
        long orderNumber, CancellationToken ct)
    {
        const string operation = "domain validation details";
        // Asks for the per-domain validation details of one order.
        var request = new SectigoCall(operation, "/products/!GetMDCDomainDetails", new[]
        {
            Field("orderNumber", SectigoOrderNumbers.Format(orderNumber)),
            Field("responseFormat", "1"),
        });
        var form = await _sender.SendFormAsync(request, ct);
        if (form.Code < 0)
        {
            return SectigoReply<IReadOnlyList<SectigoDomainDcv>>.Fail(form.Code);
        }

        // Numbered 1..N; read until the first missing name.
        var result = new List<SectigoDomainDcv>();
        // For example, if 1_domainName and 2_domainName are present and 3_domainName is missing,
        // two entries are returned.
        for (var index = 1; index <= MaxResults; index++)
        {
            var prefix = index.ToString(CultureInfo.InvariantCulture);
            var domain = form.Text(prefix + "_domainName");
            if (domain is null)
            {
                break;
            }

            // Domains are trimmed and lower-cased; the method and status are passed as sent and
            // may be null.
            result.Add(new SectigoDomainDcv(
                domain.Trim().ToLowerInvariant(),
                form.Text(prefix + "_dcvMethod"),
                form.Text(prefix + "_dcvStatus")));
        }

        return SectigoReply<IReadOnlyList<SectigoDomainDcv>>.Accept(form.Code, result);
    }

    /// <inheritdoc />
    public async Task<SectigoReply> ReplaceAsync(SectigoReplacement replacement, CancellationToken ct)
    {
        // Uses the same name and validation fields as a new order, so the same ArgumentException
        // rules apply.
        var fields = new List<KeyValuePair<string, string>>
        {
            Field("orderNumber", SectigoOrderNumbers.Format(replacement.OrderNumber)),
            Field("csr", replacement.Csr.Pem),
            Field("serverSoftware", "-1"),
            Field("uniqueValue", replacement.UniqueValue),
            Field("responseFormat", "1"),
        };
        fields.AddRange(NameFields(replacement.Domains, replacement.IsSingle, replacement.Method, replacement.Approvers));

        var form = await _sender.SendFormAsync(new SectigoCall("replace certificate", "/products/!AutoReplaceSSL", fields), ct);
        // Only the code is returned, negative or not; nothing here throws on the code.
        return new SectigoReply(form.Code);
    }

    /// <inheritdoc />
    public async Task<SectigoReply> RevokeAsync(long orderNumber, string comment, CancellationToken ct)
    {
        // The caller's comment goes out as the revocation reason text, while codeReason is always
        // the fixed "5".
        var call = new SectigoCall("revoke certificate", "/products/!AutoRevokeSSL", new[]
        {
            Field("orderNumber", SectigoOrderNumbers.Format(orderNumber)),
            Field("revocationReason", comment),
            Field("codeReason", "5"),
            Field("responseFormat", "1"),
        });
        var form = await _sender.SendFormAsync(call, ct);
        return new SectigoReply(form.Code);
    }

    /// <inheritdoc />
    public Task<SectigoReply> RefundAsync(long orderNumber, CancellationToken ct)
        => _sender.SendLinesAsync(new SectigoCall("refund order", "/products/!AutoRefund", new[]
        {
            Field("orderNumber", SectigoOrderNumbers.Format(orderNumber)),
            Field("refundReasonCode", "11"),
        }), ct);

    /// <summary>
    /// Shorthand for one form field.
    /// </summary>
    private static KeyValuePair<string, string> Field(string name, string value) => new(name, value);

    private static void AddWhenPresent(List<KeyValuePair<string, string>> fields, string name, string? value)
    {
        // Null, empty and whitespace-only values are skipped, so optional fields are omitted
        // rather than sent blank.
        if (!string.IsNullOrWhiteSpace(value))
        {
            fields.Add(Field(name, value));
        }
    }

    /// <summary>
    /// Builds one of two field shapes: a single commonName when single is set, or a comma-joined
    /// domain list otherwise.
    /// </summary>
    private static List<KeyValuePair<string, string>> NameFields(
        IReadOnlyList<string> domains, bool single, CertificateDcvMethod method, IReadOnlyList<string> approvers)
    {
        var byEmail = method == CertificateDcvMethod.Email;
        // Checked before either shape is built, because both pair approvers with domains by index.
        if (byEmail && approvers.Count != domains.Count)
        {
            throw new ArgumentException("E-mail validation needs an approver for every name.", nameof(approvers));
        }

        // Only domains[0] is used here; any further entries in domains are ignored.
        if (single)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                Field("commonName", domains[0]),
                Field("dcvMethod", SectigoDcvMethods.WordOf(method)),
            };
            if (byEmail)
            {
                fields.Add(Field("dcvEmailAddress", approvers[0]));
            }

            return fields;
        }

        // E-mail validation joins the approvers in domain order; other methods send one token for
        // all names, and a method without such a token throws.
        var approverList = byEmail
            ? string.Join(NameSeparator, approvers)
            : SectigoDcvMethods.AllTokenOf(method)
              ?? throw new ArgumentException("The method has no token for several names.", nameof(method));

        // For example, domains [a.example, b.example] give domainNames "a.example,b.example" and
        // primaryDomainName "a.example".
        return new List<KeyValuePair<string, string>>(3)
        {
            Field("domainNames", string.Join(NameSeparator, domains)),
            Field("primaryDomainName", domains[0]),
            Field("dcvEmailAddresses", approverList),
        };
    }

    /// <summary>
    /// Every report call gets showStatusesOnly=Y added after the caller's filters.
    /// </summary>
    private static SectigoCall Report(params KeyValuePair<string, string>[] filters)
        => new("web host report", "/products/!WebHostReport", filters.Append(Field("showStatusesOnly", "Y")).ToArray());

    private static SectigoReply<IReadOnlyList<SectigoReportEntry>> ReadReport(SectigoFormReply form)
    {
        // Negative codes are returned as a failed reply, and no rows are read.
        if (form.Code < 0)
        {
            return SectigoReply<IReadOnlyList<SectigoReportEntry>>.Fail(form.Code);
        }

        // A missing noOfResults counts as 0 and gives an empty list. For example, noOfResults 70
        // reads rows 1 to 50 only.
        var shown = form.Number("noOfResults") ?? 0;
        var entries = new List<SectigoReportEntry>();
        for (var index = 1; index <= Math.Min(shown, MaxResults); index++)
        {
            var prefix = index.ToString(CultureInfo.InvariantCulture);
            // A single row without a positive order number makes the whole report throw, not just
            // that row.
            if (form.Number(prefix + "_orderNumber") is not { } orderNumber || orderNumber <= 0)
            {
                throw new SectigoApiException(
                    SectigoApiFailureKind.Unexpected, "web host report", "a result has no order number");
            }

            // An empty foreign order number is stored as null.
            var foreignOrderNumber = form.Text(prefix + "_foreignOrderNumber");
            entries.Add(new SectigoReportEntry(orderNumber,
                string.IsNullOrEmpty(foreignOrderNumber) ? null : foreignOrderNumber));
        }

        return SectigoReply<IReadOnlyList<SectigoReportEntry>>.Accept(form.Code, entries);
    }

    private static SectigoPriceList ReadPriceList(string text)
    {
        SectigoPriceListWire? wire;
        try
        {
            // A parse failure is folded into null, so it reaches the same exception as a body
            // without products.
            wire = JsonSerializer.Deserialize<SectigoPriceListWire>(text, SectigoJson.Options);
        }
        catch (JsonException)
        {
            wire = null;
        }

        // Both a null document and a missing Products list throw Unexpected.
        var products = wire?.Products
                       ?? throw new SectigoApiException(
                           SectigoApiFailureKind.Unexpected, "available products", "the answer is not the expected JSON");
        // Products without an id are dropped. The name falls back from the powered name to the
        // default name, then to empty. Terms without days are dropped, missing seat counts become
        // 1, and a missing price becomes 0.
        var items = products
            .Where(product => product.ProductId is not null)
            .Select(product => new SectigoPricedProduct(
                product.ProductId!.Value,
                product.PoweredProductName ?? product.DefaultProductName ?? string.Empty,
                product.ProductType,
                (product.ProductDetails ?? Array.Empty<SectigoProductDetailWire>())
                    .Where(detail => detail.ProductTermDays is not null)
                    .Select(detail => new SectigoPricedTerm(
                        detail.ProductTermDays!.Value,
                        detail.MinSeats ?? 1,
                        detail.MaxSeats ?? 1,
                        detail.Price ?? 0m))
                    .ToList()))
            .ToList();
        // wire cannot be null here, since products was read from it above.
        return new SectigoPriceList(wire!.PricingBandCurrency, items);
    }
}
