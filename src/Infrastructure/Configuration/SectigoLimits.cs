/*
 * Bundles a time deadline and a body-size cap; Default supplies 60 seconds and 2 × 1024 × 1024 =
 * 2,097,152 bytes.
 */
namespace Renrelia.Hostpanel.Plugins.Sectigo.Infrastructure.Configuration;

internal sealed record SectigoLimits(TimeSpan Deadline, int MaxBodyBytes)
{
    private const int DeadlineSeconds = 60;
    private const int BodyBytes = 2 * 1024 * 1024;

    public static SectigoLimits Default { get; } = new(
        TimeSpan.FromSeconds(DeadlineSeconds),
        MaxBodyBytes: BodyBytes);
}
