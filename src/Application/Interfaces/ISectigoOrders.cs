using Renrelia.Hostpanel.Plugins.Sectigo.Domain;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;

/// <summary>
/// The records the plugin keeps of the orders it placed, by order number.
/// </summary>
internal interface ISectigoOrders
{
    /// <summary>The record of an order, or <c>null</c> when none is kept.</summary>
    Task<SectigoOrderRecord?> FindAsync(long orderNumber, CancellationToken ct);

    /// <summary>Keeps the record, in place of any kept under its order number.</summary>
    Task SaveAsync(SectigoOrderRecord record, CancellationToken ct);

    /// <summary>Drops the record of an order.</summary>
    Task RemoveAsync(long orderNumber, CancellationToken ct);
}
