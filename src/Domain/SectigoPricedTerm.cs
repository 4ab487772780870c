namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>One (term, seat-range) combination Sectigo holds a price for.</summary>
public sealed record SectigoPricedTerm(int Days, int MinSeats, int MaxSeats, decimal Price);
