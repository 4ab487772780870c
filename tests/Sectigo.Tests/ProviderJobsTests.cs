using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Tests;

/// <summary>One test a job: each hook called as the host calls it, over the Sectigo replacement.</summary>
public sealed class ProviderJobsTests
{
    private readonly Host _host = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    private async Task<string> PlaceAsync(string reference = "svc-1", CertificateDcvMethod method = CertificateDcvMethod.Http)
    {
        var placed = await _host.Plugin.OrderAsync(Host.Order(reference, "shop.example.com", method), _ct);
        Assert.Equal(PanelOperationOutcome.Done, placed.Outcome);
        return placed.Value!.ProvisioningRef;
    }

    private async Task<string> IssueAsync()
    {
        var orderNumber = await PlaceAsync();
        Assert.True(_host.Sectigo.Validate(long.Parse(orderNumber)));
        return orderNumber;
    }

    [Fact]
    public async Task ListsTheProductsOfThePriceList()
    {
        var listed = await _host.Plugin.ListProductsAsync(new CertificateCatalogContext(Host.Server), _ct);

        Assert.Equal(["1001", "1002", "1003", "1004", "1005"], listed.Value!.Select(product => product.Id));
        Assert.Equal(CertificateCoverage.Wildcard, listed.Value![1].Coverage);
        Assert.Equal(100, listed.Value![2].MaxDomains);
        Assert.Equal(CertificateValidationLevel.ExtendedValidated, listed.Value![4].Level);
        Assert.Equal([12, 24], listed.Value![0].TermMonths);
    }

    [Fact]
    public async Task OrdersOnceAndAnswersARepeatWithTheSameOrder()
    {
        var orderNumber = await PlaceAsync();

        var repeated = await _host.Plugin.OrderAsync(Host.Order("svc-1", "shop.example.com", CertificateDcvMethod.Http), _ct);
        var other = await PlaceAsync("svc-2");

        Assert.Equal(PanelOperationOutcome.AlreadyDone, repeated.Outcome);
        Assert.Equal(orderNumber, repeated.Value!.ProvisioningRef);
        Assert.Equal(long.Parse(orderNumber) + 1, long.Parse(other));
    }

    [Fact]
    public async Task FindsAnOrderByItsServiceReference()
    {
        var orderNumber = await PlaceAsync();

        var found = await _host.Plugin.FindOrderAsync(new CertificateFindContext(Host.Server, "svc-1"), _ct);
        var missing = await _host.Plugin.FindOrderAsync(new CertificateFindContext(Host.Server, "svc-9"), _ct);

        Assert.Equal(orderNumber, found.Value!.ProvisioningRef);
        Assert.Equal(PanelOperationOutcome.NotFound, missing.Outcome);
    }

    [Fact]
    public async Task StatusShowsTheStepsOfEachMethod()
    {
        var http = await _host.Plugin.GetStatusAsync(Host.Account(await PlaceAsync("svc-1")), _ct);
        var dns = await _host.Plugin.GetStatusAsync(Host.Account(await PlaceAsync("svc-2", CertificateDcvMethod.Dns)), _ct);

        Assert.Equal(CertificateStatus.Incomplete, http.Value!.Status);
        var httpStep = Assert.Single(http.Value.Steps);
        Assert.Equal(CertificateValidationStepStatus.Pending, httpStep.Status);
        Assert.StartsWith("http://shop.example.com/.well-known/pki-validation/", httpStep.HttpUrl);
        Assert.Contains("\nsectigo.com\n", httpStep.HttpContent);
        var dnsStep = Assert.Single(dns.Value!.Steps);
        Assert.StartsWith("_", dnsStep.CnameHost);
        Assert.EndsWith(".sectigo.com", dnsStep.CnameTarget);
    }

    [Fact]
    public async Task StatusOfASeveralNameOrderShowsEachNamesStep()
    {
        var order = Host.Order("svc-1", "example.com", CertificateDcvMethod.Http, "1003", "shop.example.com", "mail.example.com");
        var orderNumber = (await _host.Plugin.OrderAsync(order, _ct)).Value!.ProvisioningRef;
        _host.Sectigo.Validate(long.Parse(orderNumber), "shop.example.com");

        var status = await _host.Plugin.GetStatusAsync(Host.Account(orderNumber), _ct);

        Assert.Equal(
            [CertificateValidationStepStatus.Pending, CertificateValidationStepStatus.Complete, CertificateValidationStepStatus.Pending],
            status.Value!.Steps.Select(step => step.Status));
    }

    [Fact]
    public async Task DownloadsTheIssuedCertificateWithItsChainFromTheLeaf()
    {
        var orderNumber = await PlaceAsync();
        var early = await _host.Plugin.DownloadAsync(Host.Account(orderNumber), _ct);
        _host.Sectigo.Validate(long.Parse(orderNumber));

        var status = await _host.Plugin.GetStatusAsync(Host.Account(orderNumber), _ct);
        var issued = (await _host.Plugin.DownloadAsync(Host.Account(orderNumber), _ct)).Value!;

        Assert.Equal(PanelRefusalReason.NotReady, early.Reason);
        Assert.Equal(CertificateStatus.Active, status.Value!.Status);
        using var leaf = X509Certificate2.CreateFromPem(issued.CertificatePem);
        Assert.Equal("CN=shop.example.com", leaf.Subject);
        var chain = new X509Certificate2Collection();
        chain.ImportFromPem(issued.ChainPem);
        Assert.Equal(leaf.Issuer, chain[0].Subject);
        Assert.Equal(chain[0].Issuer, chain[1].Subject);
        Assert.Equal(chain[1].Subject, chain[1].Issuer);
    }

    [Fact]
    public async Task ReissuesAnActiveOrderUnderANewCsr()
    {
        var orderNumber = await IssueAsync();
        var first = (await _host.Plugin.DownloadAsync(Host.Account(orderNumber), _ct)).Value!;
        var context = new CertificateReissueContext(
            Host.Server, new PanelService(orderNumber), Host.Csr("shop.example.com"), "shop.example.com", [], new CertificateDcvChoice(CertificateDcvMethod.Dns));

        var reissued = await _host.Plugin.ReissueAsync(context, _ct);
        var waiting = await _host.Plugin.GetStatusAsync(Host.Account(orderNumber), _ct);
        _host.Sectigo.Validate(long.Parse(orderNumber));
        var second = (await _host.Plugin.DownloadAsync(Host.Account(orderNumber), _ct)).Value!;

        Assert.Equal(CertificateStatus.Incomplete, reissued.Value!.Status);
        Assert.Equal(CertificateStatus.Active, waiting.Value!.Status);
        Assert.Equal(CertificateValidationStepStatus.Pending, Assert.Single(waiting.Value.Steps).Status);
        Assert.NotNull(waiting.Value.Steps[0].CnameHost);
        Assert.NotEqual(first.SerialNumber, second.SerialNumber);
    }

    [Fact]
    public async Task RenewsAsAFreshOrder()
    {
        var previous = await IssueAsync();

        var renewed = await _host.Plugin.RenewAsync(
            new CertificateRenewContext(Host.Order("svc-1-renewal", "shop.example.com", CertificateDcvMethod.Http), previous), _ct);

        Assert.Equal(PanelOperationOutcome.Done, renewed.Outcome);
        Assert.NotEqual(previous, renewed.Value!.ProvisioningRef);
        Assert.Equal(CertificateStatus.Incomplete, renewed.Value.Status);
    }

    [Fact]
    public async Task CancelsAnOrderNotIssued()
    {
        var orderNumber = await PlaceAsync();

        var cancelled = await _host.Plugin.CancelAsync(new CertificateActionContext(Host.Server, new PanelService(orderNumber)), _ct);
        var status = await _host.Plugin.GetStatusAsync(Host.Account(orderNumber), _ct);
        var again = await _host.Plugin.CancelAsync(new CertificateActionContext(Host.Server, new PanelService(orderNumber)), _ct);

        Assert.Equal(PanelOperationOutcome.Done, cancelled.Outcome);
        Assert.Equal(CertificateStatus.Cancelled, status.Value!.Status);
        Assert.Equal(PanelRefusalReason.InvalidState, again.Reason);
    }

    [Fact]
    public async Task RevokesAnIssuedCertificate()
    {
        var orderNumber = await IssueAsync();

        var cancelled = await _host.Plugin.CancelAsync(new CertificateActionContext(Host.Server, new PanelService(orderNumber)), _ct);
        var revoked = await _host.Plugin.RevokeAsync(new CertificateActionContext(Host.Server, new PanelService(orderNumber)), _ct);
        var status = await _host.Plugin.GetStatusAsync(Host.Account(orderNumber), _ct);

        Assert.Equal(PanelRefusalReason.InvalidState, cancelled.Reason);
        Assert.Equal(PanelOperationOutcome.Done, revoked.Outcome);
        Assert.Equal(CertificateStatus.Revoked, status.Value!.Status);
    }

    [Fact]
    public async Task TestsTheConnectionAndTellsWrongCredentials()
    {
        var wrong = new Host(password: "other");

        var connected = await _host.Plugin.TestServerConnectionAsync(new PanelTestConnectionContext(Host.Server), _ct);
        var refused = await wrong.Plugin.TestServerConnectionAsync(new PanelTestConnectionContext(Host.Server), _ct);
        var products = await wrong.Plugin.ListProductsAsync(new CertificateCatalogContext(Host.Server), _ct);

        Assert.Equal(PanelConnectionOutcome.Connected, connected.Outcome);
        Assert.Equal(PanelConnectionOutcome.CredentialsInvalid, refused.Outcome);
        Assert.Equal(PanelRefusalReason.CredentialsInvalid, products.Reason);
    }
}
