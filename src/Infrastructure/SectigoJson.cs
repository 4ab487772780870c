using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>
/// The single JSON profile the plugin reads and writes with.
/// </summary>
internal static class SectigoJson
{
    /// <summary>
    /// Gets the options the plugin reads and writes with: the serializer's defaults.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new();
}
