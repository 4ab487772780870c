using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// A certificate signing request, as accepted by Sectigo. Sectigo wants
/// the public request as PEM text and never wants a certificate request
/// that carries a private key: the key must remain exclusively with
/// Hostpanel.
/// </summary>
public sealed class SectigoCsr
{
    private const string RequestLabel = "CERTIFICATE REQUEST";
    private const string LegacyRequestLabel = "NEW CERTIFICATE REQUEST";
    private const string PrivateKeyMarker = "PRIVATE KEY";
    private const int MaxLength = 32_767;

    private readonly byte[] _der;

    private SectigoCsr(byte[] der, string pem)
    {
        _der = der;
        Pem = pem;
    }

    /// <summary>
    /// The request as PEM text, normalized to the standard label and
    /// wrapping.
    /// </summary>
    public string Pem { get; }

    /// <summary>
    /// Parse and validate a PEM certificate signing request.
    /// </summary>
    /// <param name="text">The candidate PEM text.</param>
    /// <returns>The request, or <c>null</c> when the text is not a valid request.</returns>
    public static SectigoCsr? TryParse(string? text)
    {
        // These checks run before any parsing. Oversized text is rejected, and so is any text
        // mentioning PRIVATE KEY anywhere, including a key block placed beside the request.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLength
            || text.Contains(PrivateKeyMarker, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!PemEncoding.TryFind(text.AsSpan(), out var fields))
        {
            return null;
        }

        // Both the standard and the legacy label are accepted, but the stored PEM always uses the
        // standard one.
        var label = text.AsSpan()[fields.Label];
        if (!label.Equals(RequestLabel, StringComparison.Ordinal)
            && !label.Equals(LegacyRequestLabel, StringComparison.Ordinal))
        {
            return null;
        }

        // Text holding a second PEM block after the request is rejected, so exactly one block is
        // ever taken.
        if (PemEncoding.TryFind(text.AsSpan()[fields.Location.End..], out _))
        {
            return null;
        }

        var der = new byte[fields.DecodedDataLength];
        var base64 = text.AsSpan()[fields.Base64Data];
        // The decoded size must equal the length PEM reported, so base64 that decodes short is
        // rejected.
        if (!Convert.TryFromBase64Chars(base64, der, out var written) || written != der.Length)
        {
            return null;
        }

        try
        {
            // This is used only as a check. It throws CryptographicException when the bytes are
            // not a well-formed request with a valid signature, and the loaded request is
            // discarded.
            CertificateRequest.LoadSigningRequest(
                der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default);
        }
        catch (CryptographicException)
        {
            return null;
        }

        // The PEM is rebuilt from the DER, which drops any surrounding text and normalizes the
        // label and line wrapping.
        return new SectigoCsr(der, new string(PemEncoding.Write(RequestLabel, der)));
    }

    /// <summary>
    /// The challenge token proving control of this request. Binding it to
    /// the request means each request draws its own DCV document.
    /// </summary>
    /// <param name="uniqueValue">The certificate record's unique value.</param>
    /// <returns>The token.</returns>
    public SectigoDcvToken Token(string uniqueValue) => SectigoDcvToken.Create(_der, uniqueValue);

    /// <summary>
    /// The request text is masked so that logging the object never prints it.
    /// </summary>
    public override string ToString() => "SectigoCsr { Pem = *** }";
}
