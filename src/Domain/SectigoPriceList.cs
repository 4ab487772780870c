namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>Sectigo's price list — every product it will sell us, with its prices, in
/// Sectigo's <c>Currency</c>.</summary>
public sealed record SectigoPriceList(string Currency, IReadOnlyList<SectigoPricedProduct> Products);
