using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Storage;

/// <summary>One validation entry as the plugin writes it to the order's data.</summary>
internal sealed record SectigoDcvPlanWire(
    [property: JsonPropertyName("method")] int Method,
    [property: JsonPropertyName("domains")] IReadOnlyList<string> Domains,
    [property: JsonPropertyName("md5")] string Md5,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("uniqueValue")] string UniqueValue);
