using System.Security.Cryptography;

namespace ValdeRio.Licensing;

/// <summary>
/// The shape of a license key: <c>GH-XXXXX-XXXXX-XXXXX-XXXXX</c>. Nineteen characters of
/// payload plus one check character, so a mistyped key is rejected on the form before any
/// network is involved. Ambiguous characters (O/0, I/1/L) never appear in new keys.
/// </summary>
public static class LicenseKeyFormat
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Groups = 4;
    private const int GroupLength = 5;

    public static string Generate()
    {
        // Nineteen random bytes, one per payload character; the twentieth slot holds the check
        // character.
        Span<byte> bytes = stackalloc byte[Groups * GroupLength - 1];
        RandomNumberGenerator.Fill(bytes);

        var chars = new char[Groups * GroupLength];
        for (var i = 0; i < chars.Length - 1; i++)
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        chars[^1] = CheckCharacter(chars.AsSpan(0, chars.Length - 1));

        return Format(new string(chars));
    }

    /// <summary>
    /// Accepts what a person actually types: dashes or not, lower case, stray whitespace,
    /// and the GH- prefix optional. Returns null when the shape is wrong.
    /// </summary>
    public static string? Normalize(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Dropping everything but letters and digits removes dashes, spaces and other separators
        // in one step.
        var raw = new string(input.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // The prefix is stripped before the length check, so a key typed with or without GH gives
        // the same 20 characters.
        if (raw.Length == Groups * GroupLength + 2 && raw.StartsWith("GH", StringComparison.Ordinal))
            raw = raw[2..];
        raw = raw.Replace('O', '0').Replace('I', '1').Replace('L', '1');

        if (raw.Length != Groups * GroupLength || raw.Any(c => Alphabet.IndexOf(c) < 0))
            return null;

        // Returns the canonical GH-XXXXX-... form, so the server always receives one spelling.
        return CheckCharacter(raw.AsSpan(0, raw.Length - 1)) == raw[^1] ? Format(raw) : null;
    }

    private static string Format(string raw) =>
        "GH-" + string.Join('-', Enumerable.Range(0, Groups).Select(
            group => raw.Substring(group * GroupLength, GroupLength)));

    private static char CheckCharacter(ReadOnlySpan<char> body)
    {
        var sum = 0;
        foreach (var c in body)
            sum = (sum * 33 + Alphabet.IndexOf(c)) % 1000003;
        return Alphabet[sum % Alphabet.Length];
    }
}
