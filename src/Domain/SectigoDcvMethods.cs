using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Naming for Sectigo's domain control validation methods.
/// </summary>
public static class SectigoDcvMethods
{
    /// <summary>Email challenge method.</summary>
    public const string Email = "EMAIL";

    /// <summary>HTTP document challenge method, as used on the wire.</summary>
    public const string HttpCsrHash = "HTTP_CSR_HASH";

    /// <summary>HTTPS document challenge method.</summary>
    public const string HttpsCsrHash = "HTTPS_CSR_HASH";

    /// <summary>DNS record challenge method.</summary>
    public const string CnameCsrHash = "CNAME_CSR_HASH";

    /// <summary>The every-domain DCV token for the HTTP method.</summary>
    public const string AllHttpCsrHash = "ALLHTTPCSRHASH";

    /// <summary>The every-domain DCV token for the DNS method.</summary>
    public const string AllCnameCsrHash = "ALLCNAMECSRHASH";

    /// <summary>
    /// The wire word of a method.
    /// </summary>
    public static string WordOf(CertificateDcvMethod method) => method switch
    {
        CertificateDcvMethod.Email => Email,
        CertificateDcvMethod.Http => HttpCsrHash,
        CertificateDcvMethod.Dns => CnameCsrHash,
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown validation method."),
    };

    /// <summary>
    /// The single token that validates every domain of a method, or
    /// <c>null</c> when the method has none.
    /// </summary>
    public static string? AllTokenOf(CertificateDcvMethod method) => method switch
    {
        CertificateDcvMethod.Http => AllHttpCsrHash,
        CertificateDcvMethod.Dns => AllCnameCsrHash,
        _ => null,
    };

    /// <summary>
    /// The method a wire word names. The HTTPS variant counts as HTTP, and
    /// a word holding an email address is an email challenge.
    /// </summary>
    public static CertificateDcvMethod? Parse(string? word) => word switch
    {
        Email => CertificateDcvMethod.Email,
        HttpCsrHash or HttpsCsrHash => CertificateDcvMethod.Http,
        CnameCsrHash => CertificateDcvMethod.Dns,
        { } other when other.Contains('@', StringComparison.Ordinal) => CertificateDcvMethod.Email,
        _ => null,
    };
}
