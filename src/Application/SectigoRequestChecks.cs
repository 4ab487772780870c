using System.Text.RegularExpressions;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application;

/// <summary>
/// What an order or a reissue sends Sectigo can be rejected from that side anyway, but a CSR that does not parse
/// or a mixed model of validation is far cheaper to refuse here, before a request has been signed.
/// </summary>
internal static partial class SectigoRequestChecks
{
    /// <summary>
    /// Decides whether an order or reissue request is worth sending Sectigo.
    /// </summary>
    /// <param name="csrPem">
    /// The certificate signing request of the order, in its PEM form.
    /// </param>
    /// <param name="commonName">
    /// The certificate's common name.
    /// </param>
    /// <param name="sans">
    /// The subject alternative names of the order.
    /// </param>
    /// <param name="dcv">
    /// The domain control validation declared for the order.
    /// </param>
    /// <returns>
    /// The names every domain is validated against together with the CSR, or the refusal.
    /// </returns>
    public static SectigoRequestCheck Check(string csrPem, string commonName, IReadOnlyList<string> sans, CertificateDcvChoice dcv)
    {
        // A blank common name is refused before the names are combined or the CSR is parsed.
        if (string.IsNullOrWhiteSpace(commonName))
        {
            return SectigoRequestCheck.Refuse(PanelRefusalReason.DomainRejected);
        }

        // Every name on the certificate, the common name together with the further names.
        IReadOnlyList<string> domains = SectigoDomainNames.Of(commonName, sans);
        // One malformed name refuses the whole request. The pattern matches lowercase letters
        // only, needs at least one dot ("localhost" fails) and caps the whole name at 253
        // characters. It allows a wildcard only as the first label: "*.example.com" passes, but
        // "a.*.example.com" and "*example.com" fail.
        if (domains.Any(domain => !HostNamePattern().IsMatch(domain)))
        {
            return SectigoRequestCheck.Refuse(PanelRefusalReason.DomainRejected);
        }

        // The CSR is parsed only after every name has passed, and the parsed form is carried in
        // the accepted request.
        SectigoCsr? csr = SectigoCsr.TryParse(csrPem);
        if (csr is null)
        {
            return SectigoRequestCheck.Refuse(PanelRefusalReason.CsrRejected);
        }

        switch (dcv.Method)
        {
            case CertificateDcvMethod.Email:
                // There is one approver per domain, in the same order as domains. A domain with no
                // address becomes an empty entry, so the refusal below catches it.
                List<string> approvers = domains.Select(domain => dcv.ApproverEmailFor(domain)?.Trim() ?? string.Empty).ToList();
                // An empty approver, or one containing a comma, refuses the request with
                // DcvRejected.
                if (approvers.Any(approver => approver.Length == 0 || approver.Contains(',', StringComparison.Ordinal)))
                {
                    return SectigoRequestCheck.Refuse(PanelRefusalReason.DcvRejected);
                }

                return SectigoRequestCheck.Accept(new SectigoCheckedRequest(csr, domains, dcv.Method, approvers));

            case CertificateDcvMethod.Dns:
                // A wildcard is not validated this way, so it is refused here rather than by the CA.
                if (domains.Any(SectigoDomainNames.IsWildcard))
                {
                    return SectigoRequestCheck.Refuse(PanelRefusalReason.DcvRejected);
                }

                return SectigoRequestCheck.Accept(new SectigoCheckedRequest(csr, domains, dcv.Method, Array.Empty<string>()));

            // HTTP, unlike DNS, accepts wildcard names and sends no approvers.
            case CertificateDcvMethod.Http:
                return SectigoRequestCheck.Accept(new SectigoCheckedRequest(csr, domains, dcv.Method, Array.Empty<string>()));

            // Any other method is refused, including values added to the enum later.
            default:
                return SectigoRequestCheck.Refuse(PanelRefusalReason.DcvRejected);
        }
    }

    /// <summary>
    /// A host name which may come with a single leading wildcard label, and the rest of which is held to
    /// the shape Sectigo holds a name to anyway: labels of letters, digits and hyphens that neither start
    /// nor end with a hyphen. It validates nothing about the names themselves, only that nothing like
    /// <c>bad://host</c> or <c>host;rm -rf</c> is about to be placed in an action URL or a signature.
    /// </summary>
    /// <returns>
    /// The regular expression matching a host name.
    /// </returns>
    [GeneratedRegex(@"^(?=.{1,253}$)(\*\.)?([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant)]
    private static partial Regex HostNamePattern();
}

/// <summary>
/// The result of deciding whether an order or a reissue is worth sending Sectigo.
/// </summary>
/// <param name="Request">
/// The request for Sectigo, or <see langword="null"/> when it is refused.
/// </param>
/// <param name="Refusal">
/// The refusal, or <see langword="null"/> when the request is accepted.
/// </param>
internal sealed record SectigoRequestCheck(
    SectigoCheckedRequest? Request,
    PanelRefusalReason? Refusal)
{
    /// <summary>
    /// Decides that a request is worth sending.
    /// </summary>
    /// <param name="request">
    /// The request for Sectigo.
    /// </param>
    /// <returns>
    /// An accepted decision.
    /// </returns>
    public static SectigoRequestCheck Accept(SectigoCheckedRequest request)
    {
        return new SectigoRequestCheck(request, null);
    }

    /// <summary>
    /// Decides that a request is not worth sending.
    /// </summary>
    /// <param name="reason">
    /// Why the request is not worth sending.
    /// </param>
    /// <returns>
    /// A refused decision.
    /// </returns>
    public static SectigoRequestCheck Refuse(PanelRefusalReason reason)
    {
        return new SectigoRequestCheck(null, reason);
    }
}
