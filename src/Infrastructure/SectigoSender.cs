using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>
/// Sends one call to Sectigo's HTTP API and gives the answer back, checked for an error and translated into the
/// plugin's own terms.
/// </summary>
internal sealed class SectigoSender
{
    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly SectigoEndpoint _endpoint;
    private readonly ILogger _logger;
    private readonly SectigoLimits _limits;

    /// <summary>Initializes a new instance of the <see cref="SectigoSender"/> class.</summary>
    /// <param name="client">The client to send with.</param>
    /// <param name="endpoint">The API's address and the account that sends the calls.</param>
    /// <param name="logger">The log to record a call Sectigo refused.</param>
    /// <param name="limits">How long a call may take and how long an answer may be.</param>
    /// <param name="time">The clock that bounds one call by its deadline.</param>
    public SectigoSender(HttpClient client, SectigoEndpoint endpoint, ILogger logger, SectigoLimits limits, TimeProvider time)
    {
        _client = client;
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    /// <summary>Sends a call and reads its answer as fields.</summary>
    /// <param name="call">What to send.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The answer.</returns>
    /// <exception cref="SectigoApiException">Thrown when the service cannot be reached, did not answer, or refused the call.</exception>
    public async Task<SectigoFormReply> SendFormAsync(SectigoCall call, CancellationToken ct)
    {
        SectigoHttpReply reply = await SendAsync(call, ct).ConfigureAwait(false);
        // Only 200 counts. Any other status, 204 included, fails before the body is parsed and is
        // mapped by KindOf: 429 to RateLimited, 503 to ServerError, 404 to Unexpected.
        if (reply.Status != HttpStatusCode.OK)
        {
            throw new SectigoApiException(KindOf(reply.Status), call.Operation, $"HTTP {(int)reply.Status}");
        }

        SectigoFormReply answer = SectigoFormReply.Parse(call.Operation, reply.Text);
        // Check throws for the refused codes it recognises. Other negative codes are only logged,
        // and the answer still goes back so the caller decides.
        Check(call, answer.Code);
        return answer;
    }

    /// <summary>Sends a call and reads its answer as line-oriented text.</summary>
    /// <param name="call">What to send.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The answer.</returns>
    /// <exception cref="SectigoApiException">Thrown when the service cannot be reached, did not answer, or refused the call.</exception>
    public async Task<SectigoReply> SendLinesAsync(SectigoCall call, CancellationToken ct)
    {
        SectigoHttpReply reply = await SendAsync(call, ct).ConfigureAwait(false);
        if (reply.Status != HttpStatusCode.OK)
        {
            throw new SectigoApiException(KindOf(reply.Status), call.Operation, $"HTTP {(int)reply.Status}");
        }

        // Only the first line holds the code. Splitting at most once leaves the rest whole, and
        // Trim strips the '\r' of a CRLF ending. An empty body fails the parse and is Unexpected.
        if (!int.TryParse(reply.Text.Split('\n', 2)[0].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int code))
        {
            throw new SectigoApiException(SectigoApiFailureKind.Unexpected, call.Operation, "the answer has no status code");
        }

        Check(call, code);
        // Only the code is passed on. The rest of the body is dropped.
        return new SectigoReply(code);
    }

    /// <summary>Sends a call and gives back its raw status and body, for the calls whose answer is neither.</summary>
    /// <param name="call">What to send.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The status and the body.</returns>
    /// <exception cref="SectigoApiException">Thrown when the service cannot be reached or did not answer.</exception>
    public async Task<SectigoHttpReply> SendAsync(SectigoCall call, CancellationToken ct)
    {
        using HttpRequestMessage message = BuildMessage(call);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct).ConfigureAwait(false);
        }
        catch (PluginHttpException ex)
        {
            // Known transport faults leave this class only as SectigoApiException, so callers
            // catch one type.
            throw Translate(call, ex);
        }

        // The response is disposed on every path, including the throws below.
        using (response)
        {
            try
            {
                var status = response.StatusCode;
                // A 3xx that arrives here is refused without reading its body, whatever its
                // target.
                if ((int)status >= 300 && (int)status < 400)
                {
                    throw new SectigoApiException(SectigoApiFailureKind.Unexpected, call.Operation, "the service answered with a redirect");
                }
                // The host is checked before the body is read, so a failing check reads no bytes
                // from another address. Its fault is translated like a send fault.
                PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
                // The same deadline value is given again for reading. A body over MaxBodyBytes
                // surfaces as AnswerTooLarge and becomes Unexpected.
                var body = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct).ConfigureAwait(false);
                return new SectigoHttpReply(response.StatusCode, Encoding.UTF8.GetString(body));
            }
            catch (PluginHttpException ex)
            {
                throw Translate(call, ex);
            }
        }
    }

    /// <summary>
    /// -42 is tested first so it is always RateLimited, whatever the two code tables say of it.
    /// Codes of zero or above pass silently.
    /// </summary>
    private void Check(SectigoCall call, int code)
    {
        if (code == SectigoErrorCodes.CallLimitReached)
        {
            throw new SectigoApiException(SectigoApiFailureKind.RateLimited, call.Operation, "the call limit is reached");
        }
        if (SectigoErrorCodes.IsServerError(code))
        {
            throw new SectigoApiException(SectigoApiFailureKind.ServerError, call.Operation, $"error code {code}");
        }
        if (SectigoErrorCodes.IsMalformedRequest(code))
        {
            throw new SectigoApiException(SectigoApiFailureKind.Unexpected, call.Operation, $"error code {code}");
        }
        if (code < 0)
        {
            _logger.LogWarning("Sectigo {Operation} answered error code {Code}.", call.Operation, code);
        }
    }

    /// <summary>Maps the status the service answered with to the kind of failure it stands for.</summary>
    /// <param name="status">The status the service answered with.</param>
    /// <returns>The kind of failure.</returns>
    public static SectigoApiFailureKind KindOf(HttpStatusCode status) => (int)status switch
    {
        413 or 429 => SectigoApiFailureKind.RateLimited,
        >= 500 => SectigoApiFailureKind.ServerError,
        _ => SectigoApiFailureKind.Unexpected,
    };

    /// <summary>
    /// A fault not listed here throws InvalidOperationException from inside the switch, so the
    /// caller's "throw Translate" raises that instead of SectigoApiException.
    /// </summary>
    private static SectigoApiException Translate(SectigoCall call, PluginHttpException exception) => exception.Fault switch
    {
        PluginHttpFault.AnswerTooLarge => new SectigoApiException(SectigoApiFailureKind.Unexpected, call.Operation, "the answer is larger than the plugin reads"),
        PluginHttpFault.RedirectToOtherHost => new SectigoApiException(SectigoApiFailureKind.Unexpected, call.Operation, "the answer did not come from the service's address"),
        PluginHttpFault.Timeout => new SectigoApiException(SectigoApiFailureKind.TimedOut, call.Operation, "the service did not answer within the deadline"),
        PluginHttpFault.NetworkError => new SectigoApiException(SectigoApiFailureKind.Unreachable, call.Operation, "the service could not be reached"),
        _ => throw new InvalidOperationException("Unknown HTTP fault."),
    };

    private HttpRequestMessage BuildMessage(SectigoCall call)
    {
        // The account's login fields go before the call's own fields. All of them travel in the
        // POST body, never in the address.
        return new HttpRequestMessage(HttpMethod.Post, _endpoint.Resolve(call.Path))
        {
            Content = new FormUrlEncodedContent(_endpoint.LoginFields().Concat(call.Fields)),
        };
    }
}
