namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>What Sectigo tells the plugin once an order is accepted — its number, and whether payment
/// is still outstanding.</summary>
public sealed record SectigoPlacedOrder(long OrderNumber, bool AwaitingPayment);
