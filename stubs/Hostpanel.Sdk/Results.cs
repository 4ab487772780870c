// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The result of an operation that carries a value when it succeeds.</summary>
public sealed record ValueResult<T, TReason>(PanelOperationOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, null, reason);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, null, null);
}
