// Part of a small working replacement of Sectigo's reseller API (stubs/ only): one order it holds, in memory.
using System.Security.Cryptography.X509Certificates;

namespace Sectigo.Replacement;

/// <summary>What a placed order or a replacement asks for: the CSR, the names and how they are proven.</summary>
internal sealed record ReplacementRequest(
    CertificateRequest Csr,
    IReadOnlyList<string> Names,
    string Method);

/// <summary>One order the replacement holds.</summary>
internal sealed class ReplacementOrder(long number, string? foreignOrderNumber, int days, ReplacementRequest request)
{
    public long Number { get; } = number;

    public string? ForeignOrderNumber { get; } = foreignOrderNumber;

    public int Days { get; } = days;

    /// <summary>The request domain control is being proven for: the order's own, or a replacement's.</summary>
    public ReplacementRequest Request { get; set; } = request;

    /// <summary>The names of <see cref="Request"/> whose control is proven.</summary>
    public HashSet<string> Proven { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The certificate issued last, or null before the first issue.</summary>
    public X509Certificate2? Certificate { get; set; }

    public bool Refunded { get; set; }

    public bool Revoked { get; set; }

    /// <summary>Whether every name of <see cref="Request"/> is proven.</summary>
    public bool AllProven => Request.Names.All(Proven.Contains);
}
