using System;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain
{
    /// <summary>
    /// A certificate request must carry a unique value. One is either derived from an order's
    /// foreign number, so the same order always gets the same value, or created at random.
    /// </summary>
    public static class SectigoUniqueValues
    {
        private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

        private const int Length = 16;

        private const string OrderPurpose = "sectigo-unique-value:";

        public static string ForOrder(string foreignOrderNumber)
        {
            var derived = SHA256.HashData(Encoding.UTF8.GetBytes(OrderPurpose + foreignOrderNumber));
            // Hex of a SHA-256 hash cut to 16 characters and lowercased, so the value uses only
            // 0-9 and a-f and repeats for the same foreign number.
            return Convert.ToHexString(derived)[..Length].ToLowerInvariant();
        }

        public static string Create() => RandomNumberGenerator.GetString(Alphabet, Length);
    }
}
