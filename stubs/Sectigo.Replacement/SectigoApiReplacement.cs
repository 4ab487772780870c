// A small working replacement of Sectigo's reseller API (stubs/ only), written from what the plugin's
// SectigoApiClient sends and reads. It is an HttpMessageHandler that answers the plugin's calls
// in-process, so no request leaves the machine. It holds one account, a price list read from
// prices.json beside it, and its orders in memory.
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Sectigo.Replacement;

/// <summary>Answers the Sectigo API calls of one account, in-process.</summary>
public sealed class SectigoApiReplacement : HttpMessageHandler
{
    private const int CredentialsRefused = -16;
    private const int MissingArgument = -3;
    private const int InvalidArgument = -4;
    private const int CsrRejected = -5;
    private const int ProductRefused = -26;
    private const int Refunded = -20;
    private const int Revoked = -21;

    private readonly string _loginName;
    private readonly string _password;
    private readonly string _priceList;
    private readonly HashSet<(int Product, int Days)> _offered;
    private readonly ReplacementAuthority _authority = new();
    private readonly Dictionary<long, ReplacementOrder> _orders = [];
    private readonly Lock _lock = new();
    private long _lastOrderNumber = 1_000_000;

    /// <summary>Creates the replacement, holding the one account that may call it.</summary>
    public SectigoApiReplacement(string loginName, string password)
    {
        _loginName = loginName;
        _password = password;
        using var data = Assembly.GetExecutingAssembly().GetManifestResourceStream("prices.json")!;
        _priceList = new StreamReader(data).ReadToEnd();
        using var prices = JsonDocument.Parse(_priceList);
        _offered = prices.RootElement.GetProperty("products").EnumerateArray()
            .SelectMany(entry => entry.GetProperty("productDetails").EnumerateArray().Select(term =>
                (entry.GetProperty("productID").GetInt32(), term.GetProperty("productTermDays").GetInt32())))
            .ToHashSet();
    }

    /// <summary>
    /// Proves control of one name of an order, or of all of them: the customer's act, not the
    /// plugin's. Once every name is proven, the certificate is issued.
    /// </summary>
    /// <returns>Whether the order is held, still open, and names the name.</returns>
    public bool Validate(long orderNumber, string? name = null)
    {
        lock (_lock)
        {
            if (!_orders.TryGetValue(orderNumber, out var order) || order.Refunded || order.Revoked
                || (name is not null && !order.Request.Names.Contains(name, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }

            var wasProven = order.AllProven;
            order.Proven.UnionWith(name is null ? order.Request.Names : [name]);
            if (!wasProven && order.AllProven)
            {
                order.Certificate = _authority.Issue(order.Request.Csr, order.Request.Names, order.Days);
            }

            return true;
        }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var piece in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = piece.IndexOf('=');
            fields[WebUtility.UrlDecode(separator < 0 ? piece : piece[..separator])] =
                separator < 0 ? string.Empty : WebUtility.UrlDecode(piece[(separator + 1)..]);
        }

        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        Console.WriteLine("sectigo-replacement: " + path + " " + string.Join(" ",
            fields.Where(field => field.Key is not ("loginPassword" or "csr")).Select(field => field.Key + "=" + field.Value)));

        var known = fields.GetValueOrDefault("loginName") == _loginName && fields.GetValueOrDefault("loginPassword") == _password;
        HttpResponseMessage response;
        lock (_lock)
        {
            response = path switch
            {
                "/products/!getAvailableProducts" => known
                    ? Answer(_priceList, "application/json")
                    : new HttpResponseMessage(HttpStatusCode.Unauthorized),
                "/products/!AutoRefund" => Answer((known ? Refund(fields) : CredentialsRefused).ToString(CultureInfo.InvariantCulture) + "\n"),
                _ when !known && path.StartsWith("/products/", StringComparison.Ordinal) => Form(Code(CredentialsRefused)),
                "/products/!AutoApplyOrder" => Form(Apply(fields)),
                "/products/!WebHostReport" => Form(Report(fields)),
                "/products/download/CollectSSL" => Form(Collect(fields)),
                "/products/!GetMDCDomainDetails" => Form(DomainDetails(fields)),
                "/products/!AutoReplaceSSL" => Form(Code(Replace(fields))),
                "/products/!AutoRevokeSSL" => Form(Code(Revoke(fields))),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        }

        response.RequestMessage = request;
        return response;
    }

    private static HttpResponseMessage Answer(string text, string mediaType = "text/plain") =>
        new(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8, mediaType) };

    private static HttpResponseMessage Form(List<(string Name, string Value)> fields) =>
        Answer(string.Join("&", fields.Select(field => WebUtility.UrlEncode(field.Name) + "=" + WebUtility.UrlEncode(field.Value))));

    private static List<(string, string)> Code(int code) => [("errorCode", code.ToString(CultureInfo.InvariantCulture))];

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    private List<(string, string)> Apply(Dictionary<string, string> fields)
    {
        if (!fields.TryGetValue("product", out var productText) || !fields.TryGetValue("days", out var daysText))
        {
            return Code(MissingArgument);
        }

        if (!int.TryParse(productText, out var product) || !int.TryParse(daysText, out var days) || !_offered.Contains((product, days)))
        {
            return Code(ProductRefused);
        }

        var (code, request) = ReadRequest(fields);
        if (request is null)
        {
            return Code(code);
        }

        var foreignOrderNumber = fields.GetValueOrDefault("foreignOrderNumber");
        if (fields.GetValueOrDefault("checkFONIsUnique") == "Y" && foreignOrderNumber is not null
            && _orders.Values.Any(order => order.ForeignOrderNumber == foreignOrderNumber))
        {
            return Code(InvalidArgument);
        }

        var number = ++_lastOrderNumber;
        _orders[number] = new ReplacementOrder(number, foreignOrderNumber, days, request);
        return [.. Code(0), ("orderNumber", Number(number))];
    }

    /// <summary>Reads the CSR, the names and how they are proven, as the plugin sends them for one name or several.</summary>
    private static (int Code, ReplacementRequest? Request) ReadRequest(Dictionary<string, string> fields)
    {
        if (ReplacementAuthority.Load(fields.GetValueOrDefault("csr")) is not { } csr)
        {
            return (CsrRejected, null);
        }

        string[] names;
        string method;
        string[] approvers = [];
        if (fields.TryGetValue("commonName", out var commonName))
        {
            names = [commonName];
            method = fields.GetValueOrDefault("dcvMethod") ?? string.Empty;
            if (method == "EMAIL")
            {
                approvers = [fields.GetValueOrDefault("dcvEmailAddress") ?? string.Empty];
            }
        }
        else if (fields.TryGetValue("domainNames", out var domainNames) && fields.TryGetValue("dcvEmailAddresses", out var addresses))
        {
            names = domainNames.Split(',');
            if (fields.GetValueOrDefault("primaryDomainName") != names[0])
            {
                return (InvalidArgument, null);
            }

            (method, approvers) = addresses switch
            {
                "ALLHTTPCSRHASH" => ("HTTP_CSR_HASH", approvers),
                "ALLCNAMECSRHASH" => ("CNAME_CSR_HASH", approvers),
                _ => ("EMAIL", addresses.Split(',')),
            };
        }
        else
        {
            return (MissingArgument, null);
        }

        var valid = names.All(name => name.Length > 0)
            && method is "EMAIL" or "HTTP_CSR_HASH" or "HTTPS_CSR_HASH" or "CNAME_CSR_HASH"
            && (method != "EMAIL" || (approvers.Length == names.Length && approvers.All(approver => approver.Contains('@'))));
        return valid
            ? (0, new ReplacementRequest(csr, names, method))
            : (InvalidArgument, null);
    }

    private List<(string, string)> Report(Dictionary<string, string> fields)
    {
        IEnumerable<ReplacementOrder> found = _orders.Values.OrderBy(order => order.Number);
        if (fields.TryGetValue("orderNumber", out var orderNumber))
        {
            found = found.Where(order => Number(order.Number) == orderNumber);
        }
        else if (fields.TryGetValue("foreignOrderNumber", out var foreignOrderNumber))
        {
            found = found.Where(order => order.ForeignOrderNumber == foreignOrderNumber);
        }
        else
        {
            var first = int.TryParse(fields.GetValueOrDefault("firstResultNo"), out var firstNo) ? firstNo : 1;
            var last = int.TryParse(fields.GetValueOrDefault("lastResultNo"), out var lastNo) ? lastNo : int.MaxValue;
            found = found.Skip(first - 1).Take(Math.Max(0, last - first + 1));
        }

        var answer = Code(0);
        var index = 0;
        foreach (var order in found)
        {
            index++;
            answer.Add(($"{index}_orderNumber", Number(order.Number)));
            answer.Add(($"{index}_foreignOrderNumber", order.ForeignOrderNumber ?? string.Empty));
        }

        answer.Add(("noOfResults", index.ToString(CultureInfo.InvariantCulture)));
        return answer;
    }

    private List<(string, string)> Collect(Dictionary<string, string> fields)
    {
        if (Find(fields, out var order) is { } refusal)
        {
            return Code(refusal);
        }

        var dcvStatus = order.AllProven ? "1" : "0";
        if (order.Certificate is not { } certificate)
        {
            return [.. Code(0), ("dcvStatus", dcvStatus)];
        }

        var withCertificate = fields.GetValueOrDefault("queryType") == "1";
        List<(string, string)> answer = [.. Code(withCertificate ? 2 : 1),
            ("notAfter", Number(new DateTimeOffset(certificate.NotAfter.ToUniversalTime()).ToUnixTimeSeconds())),
            ("dcvStatus", dcvStatus)];
        if (withCertificate)
        {
            // The chain is handed over root first, so a reader orders it from the leaf itself.
            answer.Add(("certificate", Convert.ToBase64String(certificate.RawData)));
            answer.Add(("caCertificate", Convert.ToBase64String(_authority.RootDer)));
            answer.Add(("caCertificate", Convert.ToBase64String(_authority.IntermediateDer)));
        }

        return answer;
    }

    private List<(string, string)> DomainDetails(Dictionary<string, string> fields)
    {
        if (Find(fields, out var order) is { } refusal)
        {
            return Code(refusal);
        }

        var answer = Code(0);
        for (var index = 1; index <= order.Request.Names.Count; index++)
        {
            var name = order.Request.Names[index - 1];
            answer.Add(($"{index}_domainName", name));
            answer.Add(($"{index}_dcvMethod", order.Request.Method));
            answer.Add(($"{index}_dcvStatus", order.Proven.Contains(name) ? "Validated" : "Not Validated"));
        }

        return answer;
    }

    private int Replace(Dictionary<string, string> fields)
    {
        if (Find(fields, out var order, issued: true) is { } refusal)
        {
            return refusal;
        }

        var (code, request) = ReadRequest(fields);
        if (request is null)
        {
            return code;
        }

        // Until control of the new names is proven, the old certificate is still the one collected.
        order.Request = request;
        order.Proven.Clear();
        return 0;
    }

    private int Revoke(Dictionary<string, string> fields)
    {
        if (Find(fields, out var order, issued: true) is { } refusal)
        {
            return refusal;
        }

        order.Revoked = true;
        return 0;
    }

    private int Refund(Dictionary<string, string> fields)
    {
        if (Find(fields, out var order, issued: false) is { } refusal)
        {
            return refusal;
        }

        order.Refunded = true;
        return 0;
    }

    /// <summary>
    /// Finds the order the fields name, or the code that refuses the call: not held, refunded,
    /// revoked, or (when <paramref name="issued"/> is given) not in that state.
    /// </summary>
    private int? Find(Dictionary<string, string> fields, out ReplacementOrder order, bool? issued = null)
    {
        order = null!;
        if (!long.TryParse(fields.GetValueOrDefault("orderNumber"), out var number) || !_orders.TryGetValue(number, out order!))
        {
            return InvalidArgument;
        }

        if (order.Refunded || order.Revoked)
        {
            return order.Refunded ? Refunded : Revoked;
        }

        return issued is { } wanted && (order.Certificate is not null) != wanted ? InvalidArgument : null;
    }
}
