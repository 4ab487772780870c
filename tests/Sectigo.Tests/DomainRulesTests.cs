using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Application;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Tests;

/// <summary>The rules the jobs rest on: request checks, statuses, refusals, the catalog and the CSR.</summary>
public sealed class DomainRulesTests
{
    private static readonly string Csr = Host.Csr("example.com");

    [Theory]
    [InlineData(" ", CertificateDcvMethod.Http, PanelRefusalReason.DomainRejected)]
    [InlineData("localhost", CertificateDcvMethod.Http, PanelRefusalReason.DomainRejected)]
    [InlineData("bad://host.com", CertificateDcvMethod.Http, PanelRefusalReason.DomainRejected)]
    [InlineData("a.*.example.com", CertificateDcvMethod.Http, PanelRefusalReason.DomainRejected)]
    [InlineData("*.example.com", CertificateDcvMethod.Dns, PanelRefusalReason.DcvRejected)]
    [InlineData("example.com", (CertificateDcvMethod)99, PanelRefusalReason.DcvRejected)]
    [InlineData("*.example.com", CertificateDcvMethod.Http, null)]
    [InlineData("Example.COM", CertificateDcvMethod.Dns, null)]
    public void RequestChecksNamesAndMethods(string commonName, CertificateDcvMethod method, PanelRefusalReason? refusal)
    {
        var check = SectigoRequestChecks.Check(Csr, commonName, [], new CertificateDcvChoice(method));

        Assert.Equal(refusal, check.Refusal);
        Assert.Equal(refusal is null, check.Request is not null);
    }

    [Fact]
    public void RequestChecksRefuseACsrThatDoesNotParse()
    {
        var check = SectigoRequestChecks.Check(Csr.Replace("MII", "MIJ"), "example.com", [], new CertificateDcvChoice(CertificateDcvMethod.Http));

        Assert.Equal(PanelRefusalReason.CsrRejected, check.Refusal);
    }

    [Theory]
    [InlineData("admin@example.com", "hostmaster@example.com", null)]
    [InlineData("admin@example.com", null, PanelRefusalReason.DcvRejected)]
    [InlineData("admin@example.com", " ", PanelRefusalReason.DcvRejected)]
    [InlineData("a@example.com,b@example.com", "hostmaster@example.com", PanelRefusalReason.DcvRejected)]
    public void RequestChecksWantOneApproverForEveryName(string first, string? second, PanelRefusalReason? refusal)
    {
        var approvers = new Dictionary<string, string> { ["example.com"] = first };
        if (second is not null)
        {
            approvers["shop.example.com"] = second;
        }

        var check = SectigoRequestChecks.Check(Csr, "example.com", ["Shop.example.com"], new CertificateDcvChoice(CertificateDcvMethod.Email, approvers));

        Assert.Equal(refusal, check.Refusal);
        if (refusal is null)
        {
            Assert.Equal([first, second!], check.Request!.Approvers);
        }
    }

    [Theory]
    [InlineData(0, null, false, CertificateStatus.Incomplete)]
    [InlineData(-22, null, false, CertificateStatus.Pending)]
    [InlineData(-20, null, true, CertificateStatus.Cancelled)]
    [InlineData(-20, null, false, CertificateStatus.TransactionFailed)]
    [InlineData(-21, null, false, CertificateStatus.Revoked)]
    [InlineData(1, null, false, CertificateStatus.Active)]
    [InlineData(2, 1, false, CertificateStatus.Active)]
    [InlineData(2, 0, false, CertificateStatus.Expired)]
    [InlineData(1, -1, false, CertificateStatus.Expired)]
    [InlineData(-4, null, false, null)]
    public void StatusesReadEachCodeAgainstTheClock(int code, int? secondsLeft, bool cancelled, CertificateStatus? expected)
    {
        var now = new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(expected, SectigoStatuses.Of(code, secondsLeft is { } left ? now.AddSeconds(left) : null, cancelled, now));
    }

    [Theory]
    [InlineData(-5, PanelRefusalReason.InvalidCsr)]
    [InlineData(-162, PanelRefusalReason.InvalidCsr)]
    [InlineData(-116, PanelRefusalReason.AccessDenied)]
    [InlineData(-15, PanelRefusalReason.TemporarilyUnavailable)]
    [InlineData(-150, PanelRefusalReason.WaitForResolution)]
    [InlineData(-36, PanelRefusalReason.InvalidRequest)]
    [InlineData(-70, PanelRefusalReason.RejectedByAuthority)]
    [InlineData(-26, PanelRefusalReason.UnsupportedProduct)]
    [InlineData(-14, null)]
    public void RefusalsNameTheReasonForACode(int code, PanelRefusalReason? reason)
    {
        Assert.Equal(reason, SectigoRefusals.OfOrder(code));
    }

    [Fact]
    public void CatalogKeepsOnlyPurchasableProducts()
    {
        var prices = new SectigoPriceList("EUR",
        [
            new(7, "Basic", "DV", [new(730, 1, 1, 20m), new(365, 1, 1, 12m), new(1095, 1, 1, 0m)]),
            new(7, "Basic again", "DV", [new(365, 1, 1, 1m)]),
            new(8, "Wildcard Many", "OV", [new(365, 1, 5, 30m)]),
            new(9, "Free", "DV", [new(365, 1, 1, 0m)]),
            new(10, "Odd", "XV", [new(365, 1, 1, 5m)]),
            new(0, "No id", "EV", [new(365, 1, 1, 5m)]),
        ]);

        var products = SectigoCatalog.Products(prices);

        Assert.Equal(["7", "8"], products.Select(product => product.Id));
        Assert.Equal("Basic", products[0].Name);
        Assert.Equal([12, 24], products[0].TermMonths);
        Assert.Equal(12m, products[0].Cost);
        Assert.Equal(CertificateCoverage.MultiDomain, products[1].Coverage);
        Assert.Equal(5, products[1].MaxDomains);
        Assert.Null(SectigoCatalog.Products(prices with { Currency = "eur" })[0].Cost);
    }

    [Fact]
    public void CsrParsesOnlyOneSignedRequestWithoutAKey()
    {
        var legacy = Csr.Replace("CERTIFICATE REQUEST", "NEW CERTIFICATE REQUEST");

        Assert.Equal(Csr.Trim(), SectigoCsr.TryParse("text before\n" + legacy)!.Pem.Trim());
        Assert.Null(SectigoCsr.TryParse(Csr + "\n-----BEGIN PRIVATE KEY-----\nAA==\n-----END PRIVATE KEY-----"));
        Assert.Null(SectigoCsr.TryParse(Csr + Csr));
        Assert.Null(SectigoCsr.TryParse(Csr.Replace("CERTIFICATE REQUEST", "CERTIFICATE")));
        Assert.Null(SectigoCsr.TryParse("-----BEGIN CERTIFICATE REQUEST-----\nAAAA\n-----END CERTIFICATE REQUEST-----"));
    }
}
