// The start: does the host's part and no more. It loads the plugin with configuration from the
// command line, a console logger, an in-memory store and a transport over the Sectigo API
// replacement in stubs/, then calls one hook per line of standard input and prints the result.
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Sectigo.Application;
using Sectigo.Replacement;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
// Both keys must be present; if either is missing, the usage line goes to standard error and the
// program exits with code 2 before anything is built.
if (configuration["login"] is not { } login || configuration["password"] is not { } password)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- login=NAME password=SECRET [testOrders=true]");
    return 2;
}

using var logging = LoggerFactory.Create(builder => builder.AddSimpleConsole(console => console.SingleLine = true));
// This one instance is both the transport's message handler and the target of the validate
// command, so names proven through Validate are seen by the plugin's later calls.
var sectigo = new SectigoApiReplacement(login, password);
// The plugin and its in-memory store are built once and kept for the whole input, so order records
// survive between commands but are lost at exit.
IProvisioningCertificatePlugin plugin = new SectigoProvisioningProvider(
    configuration,
    logging.CreateLogger<SectigoProvisioningProvider>(),
    new ReplacementTransport(sectigo),
    new MemoryPluginStore());

// Web defaults read and write camelCase names and match them case-insensitively; enums travel as
// their names.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) {
    Converters = { new JsonStringEnumConverter() },
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
var ct = CancellationToken.None;
while (Console.ReadLine() is { } line)
{
    // The line is split at its first space only, so the JSON may hold spaces: "find
    // {\"serviceReference\": \"7\"}" gives "find" and the JSON. A blank line gives one empty part,
    // which the switch maps to null.
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
    // With no JSON part, "{}" is read, so every context parameter takes its default.
    var text = parts.Length > 1 ? parts[1] : "{}";
    // The ! only silences the compiler; the JSON text null still yields a null context.
    T Context<T>() => JsonSerializer.Deserialize<T>(text, json)!;
    try
    {
        object? result = parts[0] switch
        {
            "" => null,
            "products" => await plugin.ListProductsAsync(Context<CertificateCatalogContext>(), ct),
            "order" => await plugin.OrderAsync(Context<CertificateOrderContext>(), ct),
            "find" => await plugin.FindOrderAsync(Context<CertificateFindContext>(), ct),
            "status" => await plugin.GetStatusAsync(Context<PanelAccountContext>(), ct),
            "download" => await plugin.DownloadAsync(Context<PanelAccountContext>(), ct),
            "reissue" => await plugin.ReissueAsync(Context<CertificateReissueContext>(), ct),
            "renew" => await plugin.RenewAsync(Context<CertificateRenewContext>(), ct),
            "cancel" => await plugin.CancelAsync(Context<CertificateActionContext>(), ct),
            "revoke" => await plugin.RevokeAsync(Context<CertificateActionContext>(), ct),
            "test" => await plugin.TestServerConnectionAsync(Context<PanelTestConnectionContext>(), ct),
            "validate" => new { Validated = Validate(text) },
            _ => new { Error = "unknown hook " + parts[0] },
        };
        // Only a blank line leaves the result null, and then nothing is printed.
        if (result is not null)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, json));
        }
    }
    catch (Exception exception) when (exception is JsonException or InvalidOperationException or Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions.SectigoApiException)
    {
        // These three kinds of failure are printed as an Error object and the loop goes on; any
        // other exception ends the program.
        Console.WriteLine(JsonSerializer.Serialize(new { Error = exception.Message }, json));
    }
}

return 0;

// "validate ORDER [NAME]" proves control of one name of the order, or of all of them.
bool Validate(string arguments)
{
    var words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return words.Length > 0 && long.TryParse(words[0], out var order) && sectigo.Validate(order, words.ElementAtOrDefault(1));
}

/// <summary>The host's HTTP channel, here over the Sectigo API replacement.</summary>
public sealed class ReplacementTransport(HttpMessageHandler handler) : IPanelTransport
{
    /// <summary>
    /// The handler is not disposed with the client, so every client shares it.
    /// </summary>
    public HttpClient CreateClient() => new(handler, disposeHandler: false);
}

/// <summary>The host's document store, here in memory.</summary>
public sealed class MemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _entries = new();

    /// <summary>
    /// A missing key yields null.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken ct) => Task.FromResult(_entries.GetValueOrDefault(key));

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _entries[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        // Removing an absent key does nothing.
        _entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
