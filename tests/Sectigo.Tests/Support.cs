/*
 * Test fixtures. Host joins the provisioning plugin to the Sectigo replacement through a
 * ReplacementTransport, with an empty configuration and an in-memory store. Its static helpers
 * build order and account contexts against one shared server connection. FixedAnswer is an HTTP
 * handler that returns a fixed status and body, or throws a set exception.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Sectigo.Application;
using Sectigo.Replacement;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Tests;

/// <summary>The host's part, joined as the example joins it: the plugin over the Sectigo replacement and an in-memory store.</summary>
internal sealed class Host
{
    public static readonly PanelServerConnection Server = new("secure.trust-provider.com", null, true, "reseller", "secret");

    public Host(string login = "reseller", string password = "secret")
    {
        Sectigo = new SectigoApiReplacement(login, password);
        // The builder has no sources, so the plugin gets a configuration with no keys.
        var configuration = new ConfigurationBuilder().Build();
        Plugin = new SectigoProvisioningProvider(
            configuration, NullLogger<SectigoProvisioningProvider>.Instance, new ReplacementTransport(Sectigo), Store);
    }

    public SectigoApiReplacement Sectigo { get; }

    /// <summary>
    /// The property initializer runs before the constructor body, so Store is already set when it
    /// is passed to the plugin.
    /// </summary>
    public MemoryPluginStore Store { get; } = new();

    public IProvisioningCertificatePlugin Plugin { get; }

    /// <summary>
    /// The period is always 12, and the product defaults to "1001".
    /// </summary>
    public static CertificateOrderContext Order(string reference, string commonName, CertificateDcvMethod method, string product = "1001", params string[] sans) =>
        new(Server, reference, product, 12, Csr(commonName), commonName, sans, new CertificateDcvChoice(method), null);

    public static PanelAccountContext Account(string provisioningRef) => new(Server, new PanelService(provisioningRef));

    /// <summary>A fresh certificate signing request for the name, as PEM.</summary>
    public static string Csr(string commonName)
    {
        // Each call makes a new key and disposes of it afterwards, so two requests for the same
        // name differ.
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
        // A set Failure takes precedence over the status and body.
        if (Failure is not null)
        {
            throw Failure;
        }

        // RequestMessage is a new POST to the given address, not the incoming request, so the
        // response reports that address as its origin.
        return Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(body),
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, address),
        });
    }
}
