using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// How control of the names on a certificate is to be proven.
/// </summary>
/// <param name="Method">The validation method.</param>
/// <param name="Domains">The domains using it.</param>
/// <param name="Token">The challenge token.</param>
public sealed record SectigoDcvPlan(
    CertificateDcvMethod Method,
    IReadOnlyList<string> Domains,
    SectigoDcvToken Token);
