/*
 * Records that System.Text.Json fills from a price-list payload: a currency and a list of
 * products, each with two names, an id, a type and its detail entries. Every member is nullable,
 * so an absent or null JSON property arrives as null instead of failing deserialization.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Dtos;

internal sealed record SectigoPriceListWire(
    [property: JsonPropertyName("pricingBandCurrency")] string? PricingBandCurrency,
    [property: JsonPropertyName("products")] IReadOnlyList<SectigoProductWire>? Products);

internal sealed record SectigoProductWire(
    [property: JsonPropertyName("defaultProductName")] string? DefaultProductName,
    [property: JsonPropertyName("poweredProductName")] string? PoweredProductName,
    [property: JsonPropertyName("productID")] int? ProductId,
    [property: JsonPropertyName("productType")] string? ProductType,
    [property: JsonPropertyName("productDetails")] IReadOnlyList<SectigoProductDetailWire>? ProductDetails);

/// <summary>
/// One priced option of a product: a term in days, a minimum and maximum seat count, and the price.
/// </summary>
internal sealed record SectigoProductDetailWire(
    [property: JsonPropertyName("productTermDays")] int? ProductTermDays,
    [property: JsonPropertyName("minSeats")] int? MinSeats,
    [property: JsonPropertyName("maxSeats")] int? MaxSeats,
    [property: JsonPropertyName("price")] decimal? Price);
