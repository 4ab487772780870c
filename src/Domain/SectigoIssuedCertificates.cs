using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Hostpanel.Sdk.Plugins.Certificates;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Splits the certificate-only response into what the sdk stores of it.
/// </summary>
/// <remarks>
/// The response carries bare base64, one blob per field. The chain is walked issuer by
/// issuer from the leaf rather than copied in the order it was given; certificates the
/// walk does not reach are appended after it.
/// </remarks>
public static class SectigoIssuedCertificates
{
    private const string CertificateLabel = "CERTIFICATE";

    /// <summary>
    /// Pairs the base64 fields as PEM, or <c>null</c> when the certificate or any chain
    /// certificate will not load.
    /// </summary>
    public static IssuedCertificate? Build(string certificate, IReadOnlyList<string> caCertificates)
    {
        byte[]? leaf = Decode(certificate);
        if (leaf is null)
        {
            return null;
        }

        List<byte[]> authorities = [];
        foreach (string text in caCertificates)
        {
            byte[]? authority = Decode(text);
            if (authority is null)
            {
                return null;
            }

            authorities.Add(authority);
        }

        // Both the leaf and every chain certificate are parsed inside this try, so any
        // CryptographicException from either one ends in null.
        try
        {
            using X509Certificate2 parsed = new(leaf);
            List<byte[]> chain = OrderChain(parsed, authorities);

            // NotBefore and NotAfter are read as local times, so they are converted to UTC before
            // the zero offset is attached.
            return new IssuedCertificate(
                Pem(leaf),
                string.Join("\n", chain.Select(Pem)),
                parsed.SerialNumber,
                new DateTimeOffset(parsed.NotBefore.ToUniversalTime(), TimeSpan.Zero),
                new DateTimeOffset(parsed.NotAfter.ToUniversalTime(), TimeSpan.Zero));
        }
        catch (CryptographicException)
        {
            // A field that decodes and still will not parse: the certificate cannot be
            // handed to anything.
            return null;
        }
    }

    // Whitespace is ignored; a blob that will not decode is dropped rather than coerced.
    private static byte[]? Decode(string text)
    {
        string compact = new(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // A blob that is only whitespace yields null, so Build fails as a whole rather than
        // skipping that chain entry.
        if (compact.Length == 0)
        {
            return null;
        }

        // Base64 decodes to at most three bytes per four characters, so a buffer of the text's
        // length always has room. For example, 8 characters give at most 6 bytes, and only the
        // written bytes are kept.
        byte[] buffer = new byte[compact.Length];
        return Convert.TryFromBase64String(compact, buffer, out int written)
            ? buffer[..written]
            : null;
    }

    private static List<byte[]> OrderChain(X509Certificate2 leaf, List<byte[]> authorities)
    {
        List<(byte[] Der, X509Certificate2 Parsed)> entries = [.. authorities
            .Select(der => (Der: der, Parsed: new X509Certificate2(der)))];
        try
        {
            List<(byte[] Der, X509Certificate2 Parsed)> remaining = [.. entries];
            List<byte[]> ordered = [];

            // Each step takes the certificate whose subject is the issuer the walk is
            // standing on. The chain stops at the root, where the issuer names itself.
            byte[] issuer = leaf.IssuerName.RawData;
            // The walk starts at the leaf's issuer. A chain given with no matching subject is
            // appended unordered.
            int next = remaining.FindIndex(entry => IsSubject(entry.Parsed, issuer));
            while (next >= 0)
            {
                (byte[] der, X509Certificate2 parsed) = remaining[next];
                // Each step removes its entry from remaining, so the walk ends after at most one
                // pass over the chain even if the issuers form a loop.
                remaining.RemoveAt(next);
                ordered.Add(der);

                byte[] signer = parsed.IssuerName.RawData;
                // A self-issued certificate is the root, and the walk stops there.
                if (IsSubject(parsed, signer))
                {
                    break;
                }

                issuer = signer;
                next = remaining.FindIndex(entry => IsSubject(entry.Parsed, issuer));
            }

            // Whatever did not fit the walk is kept rather than dropped, in the order it
            // was given in.
            ordered.AddRange(remaining.Select(entry => entry.Der));
            return ordered;
        }
        finally
        {
            // All parsed chain certificates are disposed here, whether or not the walk reached
            // them. Only the DER bytes leave this method.
            foreach ((_, X509Certificate2 parsed) in entries)
            {
                parsed.Dispose();
            }
        }
    }

    private static bool IsSubject(X509Certificate2 certificate, byte[] name) =>
        certificate.SubjectName.RawData.AsSpan().SequenceEqual(name);

    /// <summary>
    /// Emits the certificate as PEM from its decoded bytes.
    /// </summary>
    private static string Pem(byte[] der) =>
        new(PemEncoding.Write(CertificateLabel, der));
}
