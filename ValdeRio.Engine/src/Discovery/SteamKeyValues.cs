using System.Text;

namespace ValdeRio.Engine.Discovery;

/// <summary>
/// Steam's plain-text key-value format, as <c>libraryfolders.vdf</c> and <c>appmanifest_*.acf</c>
/// are written: quoted keys, each followed by a quoted value or a braced block of more pairs.
/// </summary>
internal static class SteamKeyValues
{
    /// <summary>
    /// The pairs in <paramref name="text"/>; a value is a string or a nested block. Keys compare
    /// ignoring case, since Steam writes "SizeOnDisk" in one file and "appid" in the next.
    /// </summary>
    /// <exception cref="FormatException">The text is not well formed, so nothing in it is trusted.</exception>
    public static Dictionary<string, object> Parse(string text)
    {
        var position = 0;
        var pairs = ReadBlock(text, ref position);
        if (position < text.Length)
        {
            throw new FormatException("A closing brace has no block to close.");
        }

        return pairs;
    }

    private static Dictionary<string, object> ReadBlock(string text, ref int position)
    {
        var pairs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (SkipSpace(text, ref position) && text[position] != '}')
        {
            var key = ReadString(text, ref position);
            if (!SkipSpace(text, ref position))
            {
                throw new FormatException($"\"{key}\" has no value.");
            }

            if (text[position] == '{')
            {
                position++;
                pairs[key] = ReadBlock(text, ref position);
                if (position >= text.Length)
                {
                    throw new FormatException($"The block \"{key}\" is never closed.");
                }

                position++;
            }
            else
            {
                pairs[key] = ReadString(text, ref position);
            }
        }

        return pairs;
    }

    /// <summary>Moves past white space; false at the end of the text.</summary>
    private static bool SkipSpace(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }

        return position < text.Length;
    }

    /// <summary>A quoted token; a backslash keeps the next character as it is (paths are written "C:\\Steam").</summary>
    private static string ReadString(string text, ref int position)
    {
        if (text[position] != '"')
        {
            throw new FormatException($"Expected a quoted string at character {position}.");
        }

        var value = new StringBuilder();
        for (position++; position < text.Length; position++)
        {
            var c = text[position];
            if (c == '"')
            {
                position++;
                return value.ToString();
            }

            if (c == '\\' && position + 1 < text.Length)
            {
                c = text[++position];
            }

            value.Append(c);
        }

        throw new FormatException("A quoted string is never closed.");
    }
}
