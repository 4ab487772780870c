// Part of a small working replacement of Sectigo's reseller API (stubs/ only): the replacement's own
// certificate authority, a root and an intermediate made when it starts, that signs the orders' CSRs.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sectigo.Replacement;

/// <summary>The replacement's own CA: a root and an intermediate, made when it starts.</summary>
internal sealed class ReplacementAuthority
{
    private readonly ECDsa _intermediateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X500DistinguishedName _intermediateName = new("CN=Replacement Intermediate CA, O=Sectigo API replacement");

    public ReplacementAuthority()
    {
        var now = DateTimeOffset.UtcNow;
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var root = new CertificateRequest("CN=Replacement Root CA, O=Sectigo API replacement", rootKey, HashAlgorithmName.SHA256);
        root.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        root.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var rootCertificate = root.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        RootDer = rootCertificate.RawData;

        var intermediate = new CertificateRequest(_intermediateName, _intermediateKey, HashAlgorithmName.SHA256);
        intermediate.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        intermediate.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var intermediateCertificate = intermediate.Create(rootCertificate, now.AddDays(-1), now.AddYears(19), Serial());
        IntermediateDer = intermediateCertificate.RawData;
    }

    /// <summary>The root certificate, DER.</summary>
    public byte[] RootDer { get; }

    /// <summary>The intermediate certificate, DER.</summary>
    public byte[] IntermediateDer { get; }

    /// <summary>Loads a CSR as a signed request, or null when it is not one.</summary>
    public static CertificateRequest? Load(string? csrPem)
    {
        try
        {
            return csrPem is null ? null : CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Issues a certificate for the request's key, naming the given names, valid for the given days.</summary>
    public X509Certificate2 Issue(CertificateRequest csr, IReadOnlyList<string> names, int days)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(names[0]);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        foreach (var name in names)
        {
            alternativeNames.AddDnsName(name);
        }

        var leaf = new CertificateRequest(subject.Build(), csr.PublicKey, HashAlgorithmName.SHA256);
        leaf.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        leaf.CertificateExtensions.Add(alternativeNames.Build());
        var now = DateTimeOffset.UtcNow;
        return leaf.Create(_intermediateName, X509SignatureGenerator.CreateForECDsa(_intermediateKey), now, now.AddDays(days), Serial());
    }

    private static byte[] Serial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        return serial;
    }
}
