using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// The Sectigo order number a Hostpanel order is handed back under, and the check that a
/// number is one before it gets onto a request path.
/// </summary>
/// <remarks>
/// A service reference may come from outside, so only what is unquestionably one of these
/// numbers is ever turned into one.
/// </remarks>
public static class SectigoOrderNumbers
{
    /// <summary>
    /// Eighteen digits are always below long.MaxValue, which has nineteen, so the parse below
    /// cannot overflow.
    /// </summary>
    private const int MaxDigits = 18;

    /// <summary>
    /// The reference read as an order number, or <c>null</c> when it is not one. Signed
    /// digits are refused as well: `NumberStyles.None` rejects the `+` and `-` that would
    /// otherwise parse.
    /// </summary>
    public static long? TryParse(string? reference)
    {
        // After this check the text is plain ASCII digits, so long.Parse cannot throw.
        if (string.IsNullOrEmpty(reference)
            || reference.Length > MaxDigits
            || !reference.All(char.IsAsciiDigit))
        {
            return null;
        }

        long value = long.Parse(reference, NumberStyles.None, CultureInfo.InvariantCulture);
        // A zero, including "000", is not an order number and yields null.
        return value > 0 ? value : null;
    }

    /// <summary>The decimal text of a number <see cref="TryParse"/> produced.</summary>
    public static string Format(long orderNumber) => orderNumber.ToString(CultureInfo.InvariantCulture);
}
