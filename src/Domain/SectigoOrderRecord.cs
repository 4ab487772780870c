namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// What Hostpanel keeps of a Sectigo order between calls: the Sectigo number to ask
/// about it again with, the DCV choice it was placed with, and the flags that turn
/// a status answer into the one certificate state the SDK knows.
/// </summary>
/// <param name="OrderNumber">The order number the order was answered with.</param>
/// <param name="Dcv">The validation choice the order was placed with.</param>
/// <param name="Cancelled">
/// Set once the order was cancelled, so it reports cancelled without asking Sectigo.
/// </param>
/// <param name="Reissuing">
/// Set while a reissue is in progress.
/// </param>
public sealed record SectigoOrderRecord(
    long OrderNumber,
    SectigoDcvPlan? Dcv,
    bool Cancelled = false,
    bool Reissuing = false);
