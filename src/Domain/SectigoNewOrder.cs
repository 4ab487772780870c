using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// An order as Sectigo describes it when it is placed. Lives apart from the transport
/// so it is exercised without one.
/// </summary>
/// <param name="ProductCode">
/// The account product. Passed raw, as Sectigo issued it.
/// </param>
/// <param name="Days">
/// Validity in days.
/// </param>
/// <param name="Csr">The certificate signing request.</param>
/// <param name="Domains">
/// Common name and SANs, deduplicated.
/// </param>
/// <param name="Method">
/// The DCV method — one per order.
/// </param>
/// <param name="Approvers">
/// The reachable contacts of the chosen method, in provider order.
/// </param>
/// <param name="UniqueValue">
/// The renewal-race guard.
/// </param>
/// <param name="ForeignOrderNumber">
/// The service reference in the provider's own format.
/// </param>
/// <param name="Organization">
/// The certificate's organization identity; null for a product that carries none.
/// </param>
/// <param name="Test">Test environment, not chargeable.</param>
public sealed record SectigoNewOrder(
    int ProductCode,
    int Days,
    SectigoCsr Csr,
    IReadOnlyList<string> Domains,
    CertificateDcvMethod Method,
    IReadOnlyList<string> Approvers,
    string UniqueValue,
    string ForeignOrderNumber,
    CertificateOrganizationContact? Organization,
    bool Test)
{
    /// <inheritdoc cref="SectigoDomainNames.IsSingle" />
    public bool IsSingle => SectigoDomainNames.IsSingle(Domains);

    // The CSR never reaches a rendered string. The fields below are listed rather than
    // delegated to, so a new one has to be looked at to be printed.
    public override string ToString() =>
        "SectigoNewOrder { ProductCode = "
            + ProductCode
            + ", Days = "
            + Days
            + ", Method = "
            + Method
            + ", Test = "
            + Test
            + ", Csr = *** }";
}
