using System.Globalization;
using System.Text.RegularExpressions;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Builds the certificate catalog offered for sale from the reseller's
/// priced product list. Sectigo's product id is carried verbatim as the
/// product key, so an order is always traceable back to the exact product
/// the reseller ordered.
/// </summary>
public static partial class SectigoCatalog
{
    /// <summary>Domain validated product type.</summary>
    public const string DomainValidated = "DV";

    /// <summary>Organization validated product type.</summary>
    public const string OrganizationValidated = "OV";

    /// <summary>Extended validation product type.</summary>
    public const string ExtendedValidated = "EV";

    private const string WildcardWord = "Wildcard";

    /// <summary>
    /// The priced products that describe a purchasable certificate.
    /// Malformed entries are dropped; duplicate product ids keep their
    /// first occurrence.
    /// </summary>
    /// <param name="prices">The reseller's priced product list.</param>
    /// <returns>The certificate products, in first-seen order.</returns>
    public static IReadOnlyList<CertificateProduct> Products(SectigoPriceList prices)
    {
        // The currency is kept only when it is exactly three uppercase letters. Otherwise it is
        // null, and every product is then listed with no cost and no currency.
        var currency = prices.Currency is not null && CurrencyPattern().IsMatch(prices.Currency)
            ? prices.Currency
            : null;

        var seen = new HashSet<int>();
        var products = new List<CertificateProduct>();
        foreach (var product in prices.Products)
        {
            var offered = ToProduct(product, currency);
            // The entry is converted before its id is recorded. A malformed entry therefore never
            // claims an id, and a later valid entry with the same id is still kept.
            if (offered is not null && seen.Add(product.ProductId))
            {
                products.Add(offered);
            }
        }

        return products;
    }

    /// <summary>
    /// The validation level a product type certifies, or <c>null</c> for
    /// an unrecognized type.
    /// </summary>
    /// <param name="productType">The Sectigo product type.</param>
    /// <returns>The validation level, or <c>null</c>.</returns>
    public static CertificateValidationLevel? LevelOf(string productType) => productType switch
    {
        DomainValidated => CertificateValidationLevel.DomainValidated,
        OrganizationValidated => CertificateValidationLevel.OrganizationValidated,
        ExtendedValidated => CertificateValidationLevel.ExtendedValidated,
        _ => null,
    };

    private static CertificateProduct? ToProduct(SectigoPricedProduct product, string? currency)
    {
        if (product.ProductId <= 0 || string.IsNullOrWhiteSpace(product.Name)
            || LevelOf(product.ProductType) is not { } level)
        {
            return null;
        }

        // Terms with a price of zero or less, or a day count MonthsOf cannot map, are ignored, and a
        // product left with no such term is dropped.
        var terms = product.Terms.Where(term => term.Price > 0 && SectigoTerms.MonthsOf(term.Days) is not null).ToList();
        if (terms.Count == 0)
        {
            return null;
        }

        var maxSeats = terms.Max(term => term.MaxSeats);
        // The seat count is checked before the name. A product whose name contains "Wildcard" but
        // allows more than one seat is classed as multi-domain.
        var coverage = maxSeats > 1
            ? CertificateCoverage.MultiDomain
            : product.Name.Contains(WildcardWord, StringComparison.OrdinalIgnoreCase)
                ? CertificateCoverage.Wildcard
                : CertificateCoverage.SingleDomain;

        var months = terms.Select(term => SectigoTerms.MonthsOf(term.Days).GetValueOrDefault())
            .Distinct()
            .Order()
            .ToList();
        // This picks the shortest term, then the fewest minimum seats, not the lowest price.
        var shortest = terms.OrderBy(term => term.Days)
            .ThenBy(term => term.MinSeats)
            .First();
        var priced = currency is not null && shortest.Price >= 0;

        return new CertificateProduct(
            product.ProductId.ToString(CultureInfo.InvariantCulture),
            product.Name.Trim(),
            level,
            coverage,
            coverage == CertificateCoverage.MultiDomain ? maxSeats : 0,
            months)
        {
            Cost = priced ? shortest.Price : null,
            Currency = priced ? currency : null,
        };
    }

    [GeneratedRegex("^[A-Z]{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex CurrencyPattern();
}
