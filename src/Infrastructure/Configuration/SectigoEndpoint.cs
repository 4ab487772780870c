using System.Linq;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;

public sealed class SectigoEndpoint
{
    /// <summary>Sectigo's documented API address, fixed by the product, never server-chosen.</summary>
    private static readonly Uri ApiAddress = new UriBuilder(
        Uri.UriSchemeHttps, "secure.trust-provider.com", 443).Uri;

    /// <summary>
    /// The accepted value range of the login and password fields. Credentials leave the panel as
    /// ordinary form fields, so these bound what a registration can carry and keep one oversized
    /// value from being sent on every request the plugin makes.
    /// </summary>
    private const int MaxLoginNameLength = 64;
    private const int MaxPasswordLength = 128;

    /// <summary>
    /// The credentials are held only here. ToString prints the login name but masks the password.
    /// </summary>
    private readonly string _loginName;
    private readonly string _password;

    private SectigoEndpoint(
        string loginName,
        string password) => (_loginName, _password) = (loginName, password);

    /// <summary>The product's single API address.</summary>
    public Uri BaseAddress => ApiAddress;

    /// <summary>
    /// Builds the endpoint from the server's panel form, or null when it is not usable. The login
    /// name and password are the endpoint; the remaining admin fields are not read, so a partially
    /// filled form can never send a request by guesswork. Only the documented API address is
    /// reachable: an encrypted connection to its API host on its documented API port, because the
    /// credentials travel with each request and are sent as ordinary form fields.
    /// </summary>
    public static SectigoEndpoint? TryCreate(
        PanelServerConnection server) => server.UseSsl
        && IsUsable(server.Username, MaxLoginNameLength)
        && IsUsable(server.ApiToken, MaxPasswordLength)
        && IsApiServer(server)
            ? new SectigoEndpoint(server.Username ?? string.Empty, server.ApiToken ?? string.Empty)
            : null;

    /// <summary>The address of an operation's documented path, with no query or credentials attached.</summary>
    /// <param name="path">The operation path, which is the whole path of the address.</param>
    public Uri Resolve(
        string path) => new UriBuilder(BaseAddress) { Path = path }.Uri;

    /// <summary>The panel-account credentials carried with each operation.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> LoginFields() =>
    [
        new("loginName", _loginName),
        new("loginPassword", _password),
    ];

    /// <summary>A one-line text form with the password concealed.</summary>
    public override string ToString() =>
        $"SectigoEndpoint {{ BaseAddress = {BaseAddress}, LoginName = {_loginName}, Password = *** }}";

    /// <summary>
    /// Rejects null, blank and overlong values, and any control character such as a line break,
    /// before the value becomes a form field. Length counts UTF-16 chars, so a login name may have
    /// at most 64.
    /// </summary>
    private static bool IsUsable(
        string? value,
        int maxLength) => !string.IsNullOrWhiteSpace(value)
        && value.Length <= maxLength
        && !value.Any(char.IsControl);

    /// <summary>
    /// The host must match the API host, ignoring case. An absent port counts as 443, and any other
    /// explicit port rejects the server. The HTTPS requirement is checked separately in TryCreate
    /// through UseSsl.
    /// </summary>
    private static bool IsApiServer(
        PanelServerConnection server) => string.Equals(
            server.Hostname, ApiAddress.Host, StringComparison.OrdinalIgnoreCase)
        && (!server.Port.HasValue || server.Port.GetValueOrDefault() == ApiAddress.Port);
}
