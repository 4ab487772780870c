namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>One product Sectigo prices, with its priced terms.</summary>
public sealed record SectigoPricedProduct(int ProductId, string Name, string ProductType, IReadOnlyList<SectigoPricedTerm> Terms);
