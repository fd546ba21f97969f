namespace ELNERIA.Licensing.Format
{
    /// <summary>
    /// Base64url ohne Padding, wie in JWT und JWS (RFC 7515). Lizenzschlüssel sind kurze Zeichenketten,
    /// die in Verträgen, Tickets und Konfigurationsdateien vorkommen; ein Schlüssel mit „+“, „/“ oder
    /// „=“ zu kopieren geht dagegen erfahrungsgemäß schief.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(ReadOnlySpan<byte> bytes)
        {
            return Convert.ToBase64String(bytes)
                          .TrimEnd('=')
                          .Replace('+', '-')
                          .Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // Standard-alphabet characters and padding are refused, so a key pasted as plain
            // Base64 fails instead of decoding.
            if (text.Contains('=') || text.Contains('+') || text.Contains('/'))
            {
                throw new FormatException("Kein Base64url ohne Padding.");
            }
            // No byte count encodes to a remainder of 1.
            if (text.Length % 4 == 1)
            {
                throw new FormatException("Ungültige Länge.");
            }
            var standard = text.Replace('-', '+').Replace('_', '/');
            // Example: 6 characters get (4 - 2) % 4 = 2 "=" to reach 8. 8 characters get none.
            return Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
        }
    }
}
