namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Shaping of the requested names into the one domain-control request each shows at
/// most once. Lives apart from the adapter so it is exercised without a transport.
/// </summary>
public static class SectigoDomainNames
{
    /// <summary>
    /// A wildcard is authorized on the name under it, so "*.example.com" asks control of
    /// "example.com".
    /// </summary>
    private const string WildcardLabel = "*.";

    private const string WwwLabel = "www.";

    /// <summary>
    /// Every domain the order has to cover exactly once, lowercased and without
    /// surrounding whitespace.
    /// </summary>
    public static IReadOnlyList<string> Of(string commonName, IReadOnlyList<string> sans) =>
        [.. new[] { commonName }.Concat(sans)
            .Select(name => name.Trim().ToLowerInvariant())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Whether the names amount to a single name, or to the single `www.` / apex pairing.
    /// </summary>
    public static bool IsSingle(IReadOnlyList<string> names) => names.Count switch
    {
        1 => true,
        2 => names[1] == WwwLabel + names[0] || names[0] == WwwLabel + names[1],
        _ => false,
    };

    /// <summary>
    /// Whether a name is the `*.` wildcard.
    /// </summary>
    public static bool IsWildcard(string name) => name.StartsWith(WildcardLabel, StringComparison.Ordinal);

    /// <summary>What control for a name is asked of: a wildcard asks the domain itself.</summary>
    public static string AuthorizationDomain(string name) =>
        IsWildcard(name) ? name[WildcardLabel.Length..] : name;
}
