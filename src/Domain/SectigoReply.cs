namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// What Sectigo said back, as its result code.
/// </summary>
public sealed record SectigoReply(int Code)
{
    /// <summary>A non-negative code is the only thing meaning it worked.</summary>
    public bool Succeeded => Code >= 0;
}

/// <summary>
/// A Sectigo answer that may carry a body.
/// </summary>
public sealed record SectigoReply<T>(int Code, T? Value) where T : class
{
    /// <summary>An accepted call, with the body that came with it, if any.</summary>
    public static SectigoReply<T> Accept(int code, T? value) => new(code, value);

    /// <summary>A refused or unintelligible call — no body, whatever was on the wire.</summary>
    public static SectigoReply<T> Fail(int code) => new(code, null);
}
