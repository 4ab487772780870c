using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Sectigo.Application;
using Sectigo.Replacement;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Tests;

/// <summary>The host's part, as the example plays it: the plugin over the Sectigo replacement and an in-memory store.</summary>
internal sealed class Host : IPanelTransport, IPluginStore
{
    public static readonly PanelServerConnection Server = new("secure.trust-provider.com", null, true, "reseller", "secret");

    public readonly ConcurrentDictionary<string, string> Entries = new();

    public Host(string login = "reseller", string password = "secret", bool testOrders = false)
    {
        Sectigo = new SectigoApiReplacement(login, password);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["testOrders"] = testOrders ? "true" : "false" })
            .Build();
        Plugin = new SectigoProvisioningProvider(configuration, NullLogger<SectigoProvisioningProvider>.Instance, this, this);
    }

    public SectigoApiReplacement Sectigo { get; }

    public IProvisioningCertificatePlugin Plugin { get; }

    public HttpClient CreateClient() => new(Sectigo, disposeHandler: false);

    public Task<string?> GetAsync(string key, CancellationToken ct) => Task.FromResult(Entries.GetValueOrDefault(key));

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        Entries[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        Entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public static CertificateOrderContext Order(string reference, string commonName, CertificateDcvMethod method, string product = "1001", params string[] sans) =>
        new(Server, reference, product, 12, Csr(commonName), commonName, sans, new CertificateDcvChoice(method), null);

    public static PanelAccountContext Account(string provisioningRef) => new(Server, new PanelService(provisioningRef));

    /// <summary>A fresh certificate signing request for the name, as PEM.</summary>
    public static string Csr(string commonName)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }
}

/// <summary>A test's own HTTP answer: the status, the body and the address it claims to come from.</summary>
internal sealed class FixedAnswer(HttpStatusCode status, string body, string address = "https://secure.trust-provider.com/") : HttpMessageHandler
{
    public Exception? Failure { get; init; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Failure is not null)
        {
            throw Failure;
        }

        return Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(body),
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, address),
        });
    }
}
