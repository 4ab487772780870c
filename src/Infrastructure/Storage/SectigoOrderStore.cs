/*
 * Persists order records as JSON text in the plugin key-value store, one entry per order under
 * "order:" plus the order number. SaveAsync maps a record to its wire shape before serializing it.
 * FindAsync parses an entry back and returns null for a missing, empty, malformed or mismatched
 * entry instead of throwing. A DCV plan that fails validation on read is dropped, so the record
 * loads without a plan.
 */
using System.Globalization;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Storage;

internal sealed class SectigoOrderStore(IPluginStore store) : ISectigoOrders
{
    private const string KeyPrefix = "order:";

    private readonly IPluginStore _store = store;

    /// <summary>
    /// The order number inside the stored JSON must equal the requested one; an entry naming a
    /// different order counts as absent.
    /// </summary>
    public async Task<SectigoOrderRecord?> FindAsync(
        long orderNumber,
        CancellationToken ct) => Read(await _store.GetAsync(KeyOf(orderNumber), ct)) is { } stored
        && stored.OrderNumber == orderNumber ? stored : null;

    public Task SaveAsync(
        SectigoOrderRecord record,
        CancellationToken ct) => _store.SetAsync(
        KeyOf(record.OrderNumber), JsonSerializer.Serialize(Write(record), SectigoJson.Options), ct);

    public async Task RemoveAsync(
        long orderNumber,
        CancellationToken ct) => await _store.RemoveAsync(KeyOf(orderNumber), ct);

    /// <summary>
    /// Invariant culture keeps the digits the same under any locale, so order 1234 always maps to
    /// "order:1234".
    /// </summary>
    private static string KeyOf(
        long orderNumber) => KeyPrefix
        + orderNumber.ToString(CultureInfo.InvariantCulture);

    private static SectigoOrderRecord? Read(
        string? text)
    {
        // A null or empty value means nothing is stored under the key.
        if (string.IsNullOrEmpty(text)) { return null; }
        SectigoOrderRecordWire? wire;
        // Only JsonException is caught, so unparseable text reads as no record.
        try { wire = JsonSerializer.Deserialize<SectigoOrderRecordWire>(text, SectigoJson.Options); }
        catch (JsonException) { return null; }
        return wire is null
            ? null
            : new SectigoOrderRecord(wire.OrderNumber, ReadPlan(wire.Dcv), wire.Cancelled, wire.Reissuing);
    }

    /// <summary>
    /// The plan is rebuilt only if it lists at least one domain, has all three token values and its
    /// method number is a defined CertificateDcvMethod member.
    /// </summary>
    private static SectigoDcvPlan? ReadPlan(
        SectigoDcvPlanWire? wire) => wire is
        {
            Domains.Count: > 0,
            Md5: { } md5,
            Sha256: { } sha256,
            UniqueValue: { } uniqueValue,
        }
        && Enum.IsDefined(
            typeof(CertificateDcvMethod),
            wire.Method)
            ? new SectigoDcvPlan(
                (CertificateDcvMethod)wire.Method,
                wire.Domains,
                new SectigoDcvToken(md5, sha256, uniqueValue))
            : null;

    private static SectigoOrderRecordWire Write(
        SectigoOrderRecord record)
    {
        var plan = record.Dcv;
        // The DCV method is stored as its integer value, which ReadPlan checks with Enum.IsDefined
        // when the record is read back.
        return new SectigoOrderRecordWire(
            record.OrderNumber,
            plan is null
                ? null
                : new SectigoDcvPlanWire(
                    (int)plan.Method,
                    plan.Domains,
                    plan.Token.Md5,
                    plan.Token.Sha256,
                    plan.Token.UniqueValue),
            record.Cancelled,
            record.Reissuing);
    }
}
