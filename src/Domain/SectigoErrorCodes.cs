namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Sectigo's numeric result codes, named so the adapter classifies an error instead of
/// matching on a number.
/// </summary>
public static class SectigoErrorCodes
{
    public const int Success = 0;

    /// <summary>The order exists, was not canceled and either awaits payment or is now available.</summary>
    public const int AwaitingPaymentOrAvailable = 1;

    public const int CertificateAttached = 2;

    /// <summary>
    /// NotHttps, UnrecognisedArgument, MissingArgument and GetNotAllowed together make up
    /// IsMalformedRequest. InvalidArgument is not among them.
    /// </summary>
    public const int NotHttps = -1;

    public const int UnrecognisedArgument = -2;

    public const int MissingArgument = -3;

    public const int InvalidArgument = -4;

    /// <summary>
    /// The CSR range runs downward from -5 to -13. That is why IsCsrError tests &lt;= FirstCsrError
    /// and &gt;= LastCsrError.
    /// </summary>
    public const int FirstCsrError = -5;

    public const int LastCsrError = -13;

    public const int UnknownError = -14;

    public const int NotEnoughCredit = -15;

    public const int PermissionDenied = -16;

    public const int GetNotAllowed = -17;

    public const int Rejected = -20;

    public const int Revoked = -21;

    public const int AwaitingPayment = -22;

    public const int BeingIssuedWithoutReason = -23;

    public const int BeingIssued = -26;

    public const int CsrCommonNameNotAllowed = -35;

    public const int AlreadyExpired = -36;

    public const int CompromisedKey = -40;

    public const int CallLimitReached = -42;

    public const int RequestTokenNotUnique = -55;

    public const int InvalidEmail = -70;

    public const int VoucherDenied = -90;

    public const int AutoApplyDenied = -91;

    /// <summary>
    /// The internal range is -110 down to -113, and IsServerError tests it the same downward way.
    /// </summary>
    public const int FirstInternalError = -110;

    public const int LastInternalError = -113;

    /// <summary>
    /// The product range likewise runs downward, from -114 to -118.
    /// </summary>
    public const int FirstProductError = -114;

    public const int LastProductError = -118;

    public const int InternalError = -119;

    public const int ContextDenied = -150;

    public const int CsrDomainsNotListed = -162;

    /// <summary>Whether the code is a server fault rather than a problem with the request.</summary>
    public static bool IsServerError(int code) =>
        code is UnknownError
            || code is InternalError
            || (code <= FirstInternalError && code >= LastInternalError);

    /// <summary>Whether the code means the request itself was wrong.</summary>
    public static bool IsMalformedRequest(int code) =>
        code is GetNotAllowed or NotHttps or UnrecognisedArgument or MissingArgument;

    /// <summary>Whether the code is a problem with the CSR.</summary>
    public static bool IsCsrError(int code) =>
        code is <= FirstCsrError and >= LastCsrError
            || code is CsrDomainsNotListed or CompromisedKey or CsrCommonNameNotAllowed;
}
