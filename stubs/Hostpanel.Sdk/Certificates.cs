// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Certificates;

/// <summary>The hooks a certificate plugin gives the host; the host calls the plugin only through them.</summary>
public interface IProvisioningCertificatePlugin
{
    Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>> ListProductsAsync(CertificateCatalogContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(CertificateOrderContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindOrderAsync(CertificateFindContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(CertificateReissueContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RenewAsync(CertificateRenewContext context, CancellationToken ct);

    Task<PanelActionResult> CancelAsync(CertificateActionContext context, CancellationToken ct);

    Task<PanelActionResult> RevokeAsync(CertificateActionContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
}

/// <summary>The account whose products are listed.</summary>
public sealed record CertificateCatalogContext(PanelServerConnection Server);

/// <summary>A certificate order, as the customer placed it in the panel.</summary>
public sealed record CertificateOrderContext(
    PanelServerConnection Server,
    string ServiceReference,
    string ProductId,
    int TermMonths,
    string CsrPem,
    string CommonName,
    IReadOnlyList<string> Sans,
    CertificateDcvChoice Dcv,
    CertificateOrganizationContact? Organization);

/// <summary>The service whose order is looked for.</summary>
public sealed record CertificateFindContext(PanelServerConnection Server, string ServiceReference);

/// <summary>A reissue of the service's certificate under a new CSR.</summary>
public sealed record CertificateReissueContext(
    PanelServerConnection Server,
    PanelService Service,
    string CsrPem,
    string CommonName,
    IReadOnlyList<string> Sans,
    CertificateDcvChoice Dcv);

/// <summary>A renewal: the new order and the provisioning reference of the one it renews.</summary>
public sealed record CertificateRenewContext(CertificateOrderContext Order, string? PreviousProvisioningRef);

/// <summary>The account and the service an action runs for.</summary>
public sealed record CertificateActionContext(PanelServerConnection Server, PanelService Service);

/// <summary>The validation method the customer chose, with the approver address chosen for each name.</summary>
public sealed record CertificateDcvChoice(CertificateDcvMethod Method, IReadOnlyDictionary<string, string>? ApproverEmails = null)
{
    /// <summary>The approver address the customer chose for that name, or null.</summary>
    public string? ApproverEmailFor(string domain) =>
        ApproverEmails is not null && ApproverEmails.TryGetValue(domain, out var email) ? email : null;
}

/// <summary>The organization a certificate names, and its contact.</summary>
public sealed record CertificateOrganizationContact(
    string OrganizationName,
    string AddressLine,
    string City,
    string? Region,
    string? PostalCode,
    string CountryCode,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    string? GivenName = null,
    string? FamilyName = null);

/// <summary>A certificate product the account can order.</summary>
public sealed record CertificateProduct(
    string Id,
    string Name,
    CertificateValidationLevel Level,
    CertificateCoverage Coverage,
    int MaxDomains,
    IReadOnlyList<int> TermMonths)
{
    public decimal? Cost { get; init; }

    public string? Currency { get; init; }
}

/// <summary>One step the customer takes to prove control of a name.</summary>
public sealed record CertificateValidationStep(
    string? Domain,
    CertificateDcvMethod? Method,
    CertificateValidationStepStatus Status)
{
    public string? HttpUrl { get; init; }

    public string? HttpContent { get; init; }

    public string? CnameHost { get; init; }

    public string? CnameTarget { get; init; }
}

/// <summary>Where an order stands, with the validation steps it waits on.</summary>
public sealed record CertificateOrderState(
    string ProvisioningRef,
    CertificateStatus Status,
    IReadOnlyList<CertificateValidationStep> Steps)
{
    public DateTimeOffset? NotAfter { get; init; }
}

/// <summary>An issued certificate, its chain and its validity.</summary>
public sealed record IssuedCertificate(
    string CertificatePem,
    string ChainPem,
    string SerialNumber,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter);
