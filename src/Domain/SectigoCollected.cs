namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// The certificate material Sectigo hands back once an order is validated
/// and issued. Any part may be absent: a partial result carries no
/// certificate.
/// </summary>
/// <param name="Certificate">The issued certificate, or <c>null</c>.</param>
/// <param name="CaCertificates">The intermediate chain, if returned.</param>
/// <param name="DcvStatus">The reported DCV status, or <c>null</c>.</param>
/// <param name="NotAfter">The certificate's expiry, or <c>null</c>.</param>
public sealed record SectigoCollected(
    string? Certificate,
    IReadOnlyList<string>? CaCertificates,
    int? DcvStatus,
    DateTimeOffset? NotAfter);
