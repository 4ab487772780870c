using Hostpanel.Sdk.Plugins.Certificates;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain;

/// <summary>
/// Splits a contact name into the two mandatory name fields Sectigo
/// requires on an organization contact. A contact that carries both a
/// given and a family name uses them directly.
/// </summary>
public static class SectigoContactNames
{
    /// <summary>
    /// The first and second name of a contact.
    /// </summary>
    /// <param name="contact">The contact whose names to split.</param>
    /// <returns>The first name and the family name, each trimmed.</returns>
    public static (string FirstName, string SecondName) Of(CertificateOrganizationContact contact)
    {
        // The given and family names are used only when both are non-blank. If either is blank,
        // the whole contact name is split instead.
        if (!string.IsNullOrWhiteSpace(contact.GivenName)
            && !string.IsNullOrWhiteSpace(contact.FamilyName))
        {
            return (contact.GivenName.Trim(), contact.FamilyName.Trim());
        }

        return Split(contact.ContactName);
    }

    /// <summary>
    /// Splits one name on its spaces: every leading token is a first
    /// name and the final token is the family name, so names with
    /// multiple words land wholly within the two fields. A single-word
    /// name fills both fields, because both are mandatory. A blank name
    /// splits to two empty strings.
    /// </summary>
    /// <param name="contactName">The single name to split.</param>
    /// <returns>The first name and the family name, each trimmed.</returns>
    public static (string FirstName, string SecondName) Split(string contactName)
    {
        // Only the space character separates words. A tab between two words stays inside one
        // token, although each token's outer whitespace is trimmed.
        var tokens = contactName.Split(
            ' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // For example, "Ana Maria Ruiz" gives ("Ana Maria", "Ruiz"), and "Ruiz" alone gives
        // ("Ruiz", "Ruiz").
        return tokens.Length switch
        {
            0 => (string.Empty, string.Empty),
            1 => (tokens[0], tokens[0]),
            _ => (string.Join(' ', tokens[..^1]), tokens[^1]),
        };
    }
}
