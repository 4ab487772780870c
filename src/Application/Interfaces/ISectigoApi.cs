using Renrelia.Hostpanel.Plugins.Sectigo.Domain;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;

/// <summary>
/// The Sectigo calls the operations make, one method per call.
/// </summary>
internal interface ISectigoApi
{
    /// <summary>The account's price list; code -16 when the credentials are refused.</summary>
    Task<SectigoReply<SectigoPriceList>> GetPriceListAsync(CancellationToken ct);

    /// <summary>Whether the account's credentials are accepted.</summary>
    Task<SectigoReply> CheckLoginAsync(CancellationToken ct);

    /// <summary>The orders the account's report lists under a foreign order number.</summary>
    Task<SectigoReply<IReadOnlyList<SectigoReportEntry>>> FindByForeignOrderNumberAsync(string foreignOrderNumber, CancellationToken ct);

    /// <summary>The orders the account's report lists under an order number.</summary>
    Task<SectigoReply<IReadOnlyList<SectigoReportEntry>>> FindByOrderNumberAsync(long orderNumber, CancellationToken ct);

    /// <summary>Places a new order.</summary>
    Task<SectigoReply<SectigoPlacedOrder>> PlaceOrderAsync(SectigoNewOrder order, CancellationToken ct);

    /// <summary>Collects an order's state, and its certificate when asked for.</summary>
    Task<SectigoReply<SectigoCollected>> CollectAsync(long orderNumber, bool withCertificate, CancellationToken ct);

    /// <summary>The validation each name of an order stands at.</summary>
    Task<SectigoReply<IReadOnlyList<SectigoDomainDcv>>> GetDomainValidationAsync(long orderNumber, CancellationToken ct);

    /// <summary>Replaces the certificate of an issued order.</summary>
    Task<SectigoReply> ReplaceAsync(SectigoReplacement replacement, CancellationToken ct);

    /// <summary>Revokes the certificate of an issued order.</summary>
    Task<SectigoReply> RevokeAsync(long orderNumber, string comment, CancellationToken ct);

    /// <summary>Refunds an order that was not issued.</summary>
    Task<SectigoReply> RefundAsync(long orderNumber, CancellationToken ct);
}
