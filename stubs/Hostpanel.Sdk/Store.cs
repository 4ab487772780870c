// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The plugin's scoped document store.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
