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
        >= SectigoErrorCodes.LastProductError and <= SectigoErrorCodes.FirstProductError => PanelRefusalReason.AccessDenied,
        SectigoErrorCodes.NotEnoughCredit => PanelRefusalReason.TemporarilyUnavailable,
        SectigoErrorCodes.PermissionDenied or SectigoErrorCodes.VoucherDenied
            or SectigoErrorCodes.AutoApplyDenied or SectigoErrorCodes.ContextDenied => PanelRefusalReason.WaitForResolution,
        SectigoErrorCodes.InvalidArgument or SectigoErrorCodes.AlreadyExpired => PanelRefusalReason.InvalidRequest,
        SectigoErrorCodes.InvalidEmail => PanelRefusalReason.RejectedByAuthority,
        SectigoErrorCodes.BeingIssued => PanelRefusalReason.UnsupportedProduct,
        _ => null,
    };
}
