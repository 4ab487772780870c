namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// A still outstanding domain-control validation, one row of NOTOK_DCV.
/// </summary>
/// <param name="Domain">
/// The identifier the row is about: on an email row the authorized domain, not the
/// recipient address.
/// </param>
/// <param name="Method">
/// The method the prefix names.
/// </param>
/// <param name="Status">
/// The status the row reports; <see cref="ValidatedWord"/> marks a domain already
/// control-validated.
/// </param>
public sealed record SectigoDomainDcv(string Domain, string Method, string Status)
{
    /// <summary>
    /// Status a row carries once the domain has no further validation pending.
    /// </summary>
    public const string ValidatedWord = "Validated";

    /// <summary>
    /// Whether this row reports a domain already validated. Kept beside the word so the
    /// reading of the field has exactly one home.
    /// </summary>
    public bool IsValidated => string.Equals(Status, ValidatedWord, StringComparison.Ordinal);
}
