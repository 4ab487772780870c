using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>A call's answer once it is parsed as fields.</summary>
internal sealed class SectigoFormReply
{
    /// <summary>
    /// Each name maps to all its values in arrival order, so a repeated field keeps every value and
    /// Text reads the first.
    /// </summary>
    private readonly Dictionary<string, List<string>> _fields;

    private SectigoFormReply(int code, Dictionary<string, List<string>> fields)
    {
        Code = code;
        _fields = fields;
    }

    /// <summary>Gets the status code every answer carries in the field "errorCode".</summary>
    /// <value>An integer; zero or greater means the call was accepted.</value>
    public int Code { get; }

    /// <inheritdoc />
    public override string ToString() => $"SectigoFormReply {{ Code = {Code}, Fields = [{string.Join(", ", _fields.Keys)}] }}";

    /// <summary>Parses the fields of one answer.</summary>
    /// <param name="operation">The call the answer belongs to, for an error message.</param>
    /// <param name="text">The answer's body.</param>
    /// <returns>The answer, with its status code.</returns>
    /// <exception cref="SectigoApiException">Thrown when the answer carries no status code.</exception>
    public static SectigoFormReply Parse(string operation, string text)
    {
        // Names match ordinally with exact case, so only a field spelled "errorCode" counts as the
        // status.
        var fields = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Empty pieces from "&&" or a trailing "&" are dropped. An empty body parses to no fields
        // and then fails the status check below.
        foreach (string piece in text.Trim().Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so "a=b=c" gives name "a" and value "b=c", and a piece
            // with no '=' keeps an empty value. Decoding comes after splitting, so an encoded '&'
            // or '=' stays inside its value.
            int separator = piece.IndexOf('=', StringComparison.Ordinal);
            string name = WebUtility.UrlDecode(separator < 0 ? piece : piece[..separator]);
            string value = separator < 0 ? string.Empty : WebUtility.UrlDecode(piece[(separator + 1)..]);
            if (!fields.TryGetValue(name, out List<string>? values))
            {
                values = new List<string>();
                fields[name] = values;
            }
            values.Add(value);
        }

        // The code must occur exactly once and be a plain integer with an optional sign. A
        // repeated or space-padded code is refused.
        if (!fields.TryGetValue("errorCode", out List<string>? code) || code.Count != 1
            || !int.TryParse(code[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int parsed))
        {
            throw new SectigoApiException(SectigoApiFailureKind.Unexpected, operation, "the answer has no status code");
        }

        return new SectigoFormReply(parsed, fields);
    }

    /// <summary>Gets the first value a field carries.</summary>
    /// <param name="name">The field's name.</param>
    /// <returns>The value, or null when the field is absent.</returns>
    public string? Text(string name) => _fields.TryGetValue(name, out List<string>? values) && values.Count > 0 ? values[0] : null;

    /// <summary>Gets every value a field repeats.</summary>
    /// <param name="name">The field's name.</param>
    /// <returns>The values in the order they came; empty when the field is absent.</returns>
    public IReadOnlyList<string> Texts(string name) => _fields.TryGetValue(name, out List<string>? values) ? values : new List<string>();

    /// <summary>Gets a field as a number.</summary>
    /// <param name="name">The field's name.</param>
    /// <returns>The number, or null when the field is absent or is not a number.</returns>
    public long? Number(string name) => long.TryParse(Text(name), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value) ? value : null;
}
