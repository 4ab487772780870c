using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// The reference a Hostpanel certificate is known by, reduced to what Sectigo accepts as
/// <c>ForeignOrderNumber</c>: letters, digits, `.`, `-`, `_` and sixty-four characters
/// at most.
/// </summary>
public static class SectigoForeignOrderNumbers
{
    /// <summary>The longest reference Sectigo accepts.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// The Sectigo reference for a Hostpanel one. A reference that already fits is used
    /// verbatim, so it stays readable on the provider side as well. One that does not fit —
    /// or carries a character outside the permitted set — is replaced by a hash of itself.
    /// </summary>
    public static string From(string serviceReference)
    {
        // An empty reference is refused, not hashed.
        if (string.IsNullOrEmpty(serviceReference))
        {
            throw new ArgumentException("The service reference is empty.", nameof(serviceReference));
        }

        // A SHA-256 hash is 32 bytes, so its hex text is exactly 64 characters, all letters or
        // digits. The replacement therefore always meets the same rule the verbatim branch checks.
        return serviceReference.Length <= MaxLength && serviceReference.All(IsSafe)
            ? serviceReference
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serviceReference)))
                .ToLowerInvariant();
    }

    private static bool IsSafe(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_';
}
