using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>What the plugin works out for a reissue-and-replace of a certificate.</summary>
public sealed record SectigoReplacement(
    long OrderNumber,
    SectigoCsr Csr,
    IReadOnlyList<string> Domains,
    CertificateDcvMethod Method,
    IReadOnlyList<string> Approvers,
    string UniqueValue)
{
    /// <summary>A single-domain replacement.</summary>
    public bool IsSingle => SectigoDomainNames.IsSingle(Domains);

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member; only the order
    /// number and method are shown, never the CSR.
    /// </summary>
    public override string ToString() => $"SectigoReplacement {{ OrderNumber = {OrderNumber}, Method = {Method}, Csr = *** }}";
}
