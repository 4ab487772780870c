namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;

/// <summary>
/// What kind of failure a call to the Sectigo API ended in.
/// </summary>
public enum SectigoApiFailureKind
{
    /// <summary>An answer the plugin does not expect, or a request Sectigo calls malformed.</summary>
    Unexpected,

    /// <summary>Sectigo's call limit is reached.</summary>
    RateLimited,

    /// <summary>Sectigo failed on its side.</summary>
    ServerError,

    /// <summary>No answer came within the deadline.</summary>
    TimedOut,

    /// <summary>The service could not be reached.</summary>
    Unreachable,
}
