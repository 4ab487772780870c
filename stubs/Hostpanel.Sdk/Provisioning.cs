// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The server account a hook runs against, as the panel's form holds it.</summary>
public sealed record PanelServerConnection(string? Hostname, int? Port, bool UseSsl, string? Username, string? ApiToken);

/// <summary>The service a hook runs for.</summary>
public sealed record PanelService(string? ProvisioningRef);

/// <summary>The account and the service a hook runs for.</summary>
public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

/// <summary>The account a connection test runs against.</summary>
public sealed record PanelTestConnectionContext(PanelServerConnection Server);

/// <summary>The result of a connection test.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome)
{
    public static PanelConnectionTestResult Connected() => new(PanelConnectionOutcome.Connected);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}

/// <summary>The result of an action that carries no value.</summary>
public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Done, null);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);
}

/// <summary>The host's HTTP channel, scoped to the plugin.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}
