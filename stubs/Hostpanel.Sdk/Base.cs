// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>
/// What every provisioning plugin derives from: its id, its configuration and its logger.
/// </summary>
public abstract class ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    private readonly string _pluginId = pluginId;
    private readonly IConfiguration _configuration = configuration;

    /// <summary>The logger, scoped to the plugin.</summary>
    public ILogger Logger { get; } = logger;

    /// <summary>A configuration value of the plugin, or null when it is not set.</summary>
    public string? GetConfig(string key) => _configuration[key];
}
