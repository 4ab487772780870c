// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
// The helper does its small work for real, because the plugin's error translation rests on it.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What went wrong with a call the host's HTTP helper made.</summary>
public enum PluginHttpFault
{
    AnswerTooLarge,
    RedirectToOtherHost,
    Timeout,
    NetworkError,
}

/// <summary>A call the host's HTTP helper could not complete.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"HTTP call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>The host's HTTP helper: a send and a read, each bounded by a deadline on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private readonly TimeProvider _time = time;

    /// <summary>Sends the request and returns once the answer's headers are in.</summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan deadline, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(deadline, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.NetworkError, ex);
        }
    }

    /// <summary>Reads the answer's body, refusing one longer than <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.AnswerTooLarge);
        }

        using var timer = new CancellationTokenSource(deadline, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.AnswerTooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException ex) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, ex);
        }
        catch (IOException ex)
        {
            throw new PluginHttpException(PluginHttpFault.NetworkError, ex);
        }
    }

    /// <summary>Refuses an answer whose request address is not on the base address's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != baseAddress.Port)
        {
            throw new PluginHttpException(PluginHttpFault.RedirectToOtherHost);
        }
    }
}
