using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Sectigo's domain control validation token, derived from a certificate
/// signing request. Every location Sectigo checks is derived here from the
/// one signal the plugin returns: the request itself.
/// </summary>
/// <param name="Md5">The hex MD5 of the request's DER bytes.</param>
/// <param name="Sha256">The lower hex SHA-256 of the same bytes.</param>
/// <param name="UniqueValue">The certificate record's unique value.</param>
public sealed record SectigoDcvToken(string Md5, string Sha256, string UniqueValue)
{
    /// <summary>The fixed second line of the HTTP document.</summary>
    public const string TokenDomain = "sectigo.com";

    private const string ValidationFolder = "/.well-known/pki-validation/";
    /// <summary>
    /// This is half of the 64-character hex SHA-256. CnameTarget splits the hash into two
    /// 32-character labels, keeping each within DNS's 63-character label limit.
    /// </summary>
    private const int HalfHashLength = 32;

    /// <summary>
    /// Derive the token from certificate signing request bytes.
    /// </summary>
    /// <param name="der">The request's DER bytes.</param>
    /// <param name="uniqueValue">The certificate record's unique value.</param>
    /// <returns>The token.</returns>
    public static SectigoDcvToken Create(byte[] der, string uniqueValue)
    {
        // Convert.ToHexString yields uppercase. The MD5 stays uppercase in the HTTP file name and
        // is lowercased only for the CNAME host.
        var md5 = Convert.ToHexString(MD5.HashData(der));
        // This is 64 lowercase hex characters, written as the first line of the HTTP document and
        // split in two for the CNAME target.
        var sha256 = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
        return new SectigoDcvToken(md5, sha256, uniqueValue);
    }

    /// <summary>
    /// The plain HTTP URL the token document must be served at.
    /// </summary>
    /// <param name="authorizationDomain">The protected domain.</param>
    /// <returns>The URL.</returns>
    public string HttpUrl(string authorizationDomain) =>
        "http://" + authorizationDomain + ValidationFolder + Md5 + ".txt";

    /// <summary>
    /// The three-line document content: the CSR hash, the Sectigo domain,
    /// and the unique value.
    /// </summary>
    /// <returns>The document content.</returns>
    public string HttpContent() => Sha256 + "\n" + TokenDomain + "\n" + UniqueValue;

    /// <summary>
    /// The host to create the CNAME record at.
    /// </summary>
    /// <param name="authorizationDomain">The protected domain.</param>
    /// <returns>The host.</returns>
    public string CnameHost(string authorizationDomain) =>
        "_" + Md5.ToLowerInvariant() + "." + authorizationDomain;

    /// <summary>
    /// The target of the CNAME record.
    /// </summary>
    /// <returns>The record target.</returns>
    public string CnameTarget() =>
        Sha256[..HalfHashLength] + "." + Sha256[HalfHashLength..] + "." + UniqueValue + "." + TokenDomain;
}
