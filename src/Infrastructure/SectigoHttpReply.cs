using System.Net;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>What came back from one call to Sectigo: its status and its body.</summary>
/// <param name="Status">The status the service answered with.</param>
/// <param name="Text">The body, read as UTF-8.</param>
internal sealed record SectigoHttpReply(HttpStatusCode Status, string Text)
{
    /// <inheritdoc />
    public override string ToString() => $"SectigoHttpReply {{ Status = {(int)Status}, Text = *** }}";
}
