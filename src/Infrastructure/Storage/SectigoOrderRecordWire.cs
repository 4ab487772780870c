using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Storage;

/// <summary>
/// One record as the plugin writes it to the order's data.
/// </summary>
internal sealed record SectigoOrderRecordWire(
    [property: JsonPropertyName("orderNumber")] long OrderNumber,
    [property: JsonPropertyName("dcv")] SectigoDcvPlanWire Dcv,
    [property: JsonPropertyName("cancelled")] bool Cancelled,
    [property: JsonPropertyName("reissuing")] bool Reissuing);
