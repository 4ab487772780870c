using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>Turns a Sectigo answer into the reason we refuse an order in, or null if it means nothing
/// against the order at all.</summary>
public static class SectigoRefusals
{
    /// <summary>The reason an order refused with the given code is refused for.</summary>
    public static PanelRefusalReason? OfOrder(int code) => code switch
    {
        // The certificate request is not one the CA will sign.
        _ when SectigoErrorCodes.IsCsrError(code) => PanelRefusalReason.InvalidCsr,
        >= -118 and <= -114 => PanelRefusalReason.AccessDenied,
        -15 => PanelRefusalReason.TemporarilyUnavailable,
        -16 or -90 or -91 or -150 => PanelRefusalReason.WaitForResolution,
        -4 or -36 => PanelRefusalReason.InvalidRequest,
        -70 => PanelRefusalReason.RejectedByAuthority,
        -26 => PanelRefusalReason.UnsupportedProduct,
        _ => null,
    };
}
