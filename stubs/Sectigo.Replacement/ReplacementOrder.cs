// Part of a small working replacement of Sectigo's reseller API (stubs/ only): one order it holds, in memory.
using System.Security.Cryptography.X509Certificates;

namespace Sectigo.Replacement;

/// <summary>What a placed order or a replacement asks for: the CSR, the names, how they are proven and the unique value.</summary>
internal sealed record ReplacementRequest(
    CertificateRequest Csr,
    IReadOnlyList<string> Names,
    string Method,
    IReadOnlyList<string> Approvers,
    string? UniqueValue);

/// <summary>One order the replacement holds.</summary>
internal sealed class ReplacementOrder(long number, string? foreignOrderNumber, int product, int days, bool test, ReplacementRequest request)
{
    public long Number { get; } = number;

    public string? ForeignOrderNumber { get; } = foreignOrderNumber;

    public int Product { get; } = product;

    public int Days { get; } = days;

    public bool Test { get; } = test;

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
