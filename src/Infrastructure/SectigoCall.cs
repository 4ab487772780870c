using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure;

/// <summary>
/// One call to Sectigo's HTTP API: which operation it is, where it is sent, and the fields that say what to do.
/// </summary>
/// <param name="Operation">The operation's name.</param>
/// <param name="Path">The operation's path beneath the API root.</param>
/// <param name="Fields">The fields of the request, in the order they are written; a repeated field appears twice.</param>
internal sealed record SectigoCall(string Operation, string Path, IReadOnlyList<KeyValuePair<string, string>> Fields)
{
    /// <inheritdoc />
    public override string ToString() => $"SectigoCall {{ Operation = {Operation}, Path = {Path}, Fields = [{string.Join(", ", Fields.Select(field => field.Key))}] }}";
}
