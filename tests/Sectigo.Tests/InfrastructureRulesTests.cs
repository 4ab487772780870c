using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Storage;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Tests;

/// <summary>The rules the jobs rest on: answers, the sender, the endpoint and the order store.</summary>
public sealed class InfrastructureRulesTests
{
    private static SectigoApiClient Client(HttpMessageHandler handler) => new(
        new HttpClient(handler), SectigoEndpoint.TryCreate(Host.Server)!, TimeProvider.System, NullLogger.Instance, SectigoLimits.Default);

    [Fact]
    public void FormReplyDecodesFieldsAfterSplittingThem()
    {
        var reply = SectigoFormReply.Parse("call", "errorCode=-3&text=a%3Db%26c&text=second&plus=x+y&bare&&");

        Assert.Equal(-3, reply.Code);
        Assert.Equal("a=b&c", reply.Text("text"));
        Assert.Equal(["a=b&c", "second"], reply.Texts("text"));
        Assert.Equal("x y", reply.Text("plus"));
        Assert.Equal(string.Empty, reply.Text("bare"));
        Assert.Null(reply.Number("text"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("orderNumber=1")]
    [InlineData("errorCode=0&errorCode=1")]
    [InlineData("errorCode=%200")]
    [InlineData("ErrorCode=0")]
    public void FormReplyWithoutOneStatusCodeIsUnexpected(string text)
    {
        var failure = Assert.Throws<SectigoApiException>(() => SectigoFormReply.Parse("call", text));

        Assert.Equal(SectigoApiFailureKind.Unexpected, failure.Kind);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "errorCode=-42", SectigoApiFailureKind.RateLimited)]
    [InlineData(HttpStatusCode.OK, "errorCode=-14", SectigoApiFailureKind.ServerError)]
    [InlineData(HttpStatusCode.OK, "errorCode=-111", SectigoApiFailureKind.ServerError)]
    [InlineData(HttpStatusCode.OK, "errorCode=-2", SectigoApiFailureKind.Unexpected)]
    [InlineData(HttpStatusCode.TooManyRequests, "", SectigoApiFailureKind.RateLimited)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", SectigoApiFailureKind.ServerError)]
    [InlineData(HttpStatusCode.NoContent, "errorCode=0", SectigoApiFailureKind.Unexpected)]
    [InlineData(HttpStatusCode.Found, "errorCode=0", SectigoApiFailureKind.Unexpected)]
    public async Task SenderTurnsFailingAnswersIntoTheirKind(HttpStatusCode status, string body, SectigoApiFailureKind kind)
    {
        var failure = await Assert.ThrowsAsync<SectigoApiException>(() => Client(new FixedAnswer(status, body)).CheckLoginAsync(default));

        Assert.Equal(kind, failure.Kind);
    }

    [Fact]
    public async Task SenderTurnsTransportFaultsIntoTheirKind()
    {
        var elsewhere = new FixedAnswer(HttpStatusCode.OK, "errorCode=0", "https://other.example.com/");
        var tooLarge = new FixedAnswer(HttpStatusCode.OK, "errorCode=0&x=" + new string('a', SectigoLimits.Default.MaxBodyBytes));
        var down = new FixedAnswer(HttpStatusCode.OK, "") { Failure = new HttpRequestException("down") };

        Assert.Equal(SectigoApiFailureKind.Unexpected, (await Assert.ThrowsAsync<SectigoApiException>(() => Client(elsewhere).CheckLoginAsync(default))).Kind);
        Assert.Equal(SectigoApiFailureKind.Unexpected, (await Assert.ThrowsAsync<SectigoApiException>(() => Client(tooLarge).CheckLoginAsync(default))).Kind);
        Assert.Equal(SectigoApiFailureKind.Unreachable, (await Assert.ThrowsAsync<SectigoApiException>(() => Client(down).CheckLoginAsync(default))).Kind);
    }

    [Fact]
    public async Task SenderPassesOnCodesTheCallerDecides()
    {
        var refused = await Client(new FixedAnswer(HttpStatusCode.OK, "errorCode=-16")).CheckLoginAsync(default);
        var refunded = await Client(new FixedAnswer(HttpStatusCode.OK, "-20\r\nalready refunded")).RefundAsync(5, default);
        var unauthorized = await Client(new FixedAnswer(HttpStatusCode.Unauthorized, "")).GetPriceListAsync(default);

        Assert.Equal(-16, refused.Code);
        Assert.Equal(-20, refunded.Code);
        Assert.Equal(-16, unauthorized.Code);
        await Assert.ThrowsAsync<SectigoApiException>(() => Client(new FixedAnswer(HttpStatusCode.OK, "")).RefundAsync(5, default));
    }

    [Theory]
    [InlineData("secure.trust-provider.com", null, true, "reseller", "secret", true)]
    [InlineData("SECURE.trust-provider.com", 443, true, "reseller", "secret", true)]
    [InlineData("secure.trust-provider.com", 8443, true, "reseller", "secret", false)]
    [InlineData("secure.trust-provider.com", null, false, "reseller", "secret", false)]
    [InlineData("other.example.com", null, true, "reseller", "secret", false)]
    [InlineData("secure.trust-provider.com", null, true, " ", "secret", false)]
    [InlineData("secure.trust-provider.com", null, true, "reseller", "sec\nret", false)]
    public void EndpointNeedsTheApiServerOverHttpsAndUsableCredentials(
        string host, int? port, bool useSsl, string login, string password, bool usable)
    {
        var endpoint = SectigoEndpoint.TryCreate(new PanelServerConnection(host, port, useSsl, login, password));

        Assert.Equal(usable, endpoint is not null);
    }

    [Fact]
    public void EndpointRefusesAnOverlongLoginName()
    {
        Assert.Null(SectigoEndpoint.TryCreate(Host.Server with { Username = new string('a', 65) }));
    }

    [Fact]
    public async Task OrderStoreKeepsARecordWholeOrWithoutItsPlan()
    {
        var host = new Host();
        var store = new SectigoOrderStore(host.Store);
        var plan = new SectigoDcvPlan(CertificateDcvMethod.Dns, ["example.com"], new SectigoDcvToken("AB", "cd", "unique"));

        await store.SaveAsync(new SectigoOrderRecord(41, plan, Cancelled: true, Reissuing: true), default);
        await store.SaveAsync(new SectigoOrderRecord(42, null), default);
        var whole = await store.FindAsync(41, default);
        var bare = await store.FindAsync(42, default);
        await host.Store.SetAsync("order:43", "{not json", default);
        await host.Store.SetAsync("order:44", (await host.Store.GetAsync("order:42", default))!, default);

        Assert.Equal(plan.Token, whole!.Dcv!.Token);
        Assert.Equal(["example.com"], whole.Dcv.Domains);
        Assert.Equal(CertificateDcvMethod.Dns, whole.Dcv.Method);
        Assert.True(whole.Cancelled && whole.Reissuing);
        Assert.Null(bare!.Dcv);
        Assert.Null(await store.FindAsync(43, default));
        Assert.Null(await store.FindAsync(44, default));
        await store.RemoveAsync(41, default);
        Assert.Null(await store.FindAsync(41, default));
    }
}
