using System.Text;

namespace LanmeFen.CryoRadio;

/// <summary>
/// Valve's KeyValues text (quoted keys and values with backslash escapes, braces, // comments),
/// edited in place: only the entry that changes is rewritten, so every other key, value, comment
/// and the order stay as they were. Keys compare case-insensitively, as Steam does.
/// </summary>
internal static class VdfText
{
    internal static string? Find(string text, IReadOnlyList<string> keys) =>
        Locate(text, keys, out _)?.Value;

    internal static string Set(string text, IReadOnlyList<string> keys, string value)
    {
        var entry = Locate(text, keys, out var parent);
        if (entry is not null)
        {
            if (entry.Value is null)
                throw new InvalidDataException(keys[keys.Count - 1] + " is a section, not a value.");
            return text.Substring(0, entry.ValueStart) + Quote(value) + text.Substring(entry.End);
        }

        // The missing sections and the value are added before the closing brace of the deepest
        // section that exists, one tab deeper than that brace.
        if (parent.Depth == 0)
            throw new InvalidDataException("The file has no " + keys[0] + " section.");
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var close = parent.Close;
        var lineStart = text.LastIndexOf('\n', close - 1) + 1;
        var ownLine = text.Substring(lineStart, close - lineStart).Trim().Length == 0;
        var indent = ownLine ? text.Substring(lineStart, close - lineStart) : string.Empty;
        var added = new StringBuilder(ownLine ? string.Empty : newline);
        var depth = indent + "\t";
        for (var index = parent.Depth; index < keys.Count - 1; index++)
        {
            added.Append(depth).Append(Quote(keys[index])).Append(newline).Append(depth).Append('{').Append(newline);
            depth += "\t";
        }
        added.Append(depth).Append(Quote(keys[keys.Count - 1])).Append("\t\t").Append(Quote(value)).Append(newline);
        for (var index = parent.Depth; index < keys.Count - 1; index++)
        {
            depth = depth.Substring(1);
            added.Append(depth).Append('}').Append(newline);
        }
        var at = ownLine ? lineStart : close;
        return text.Substring(0, at) + added + text.Substring(at);
    }

    /// <summary>
    /// Removes the entry, with its line when nothing else stands on it.
    /// </summary>
    internal static string Remove(string text, IReadOnlyList<string> keys)
    {
        var entry = Locate(text, keys, out _);
        if (entry is null)
            return text;
        var start = entry.Start;
        var end = entry.End;
        var lineStart = text.LastIndexOf('\n', Math.Max(start - 1, 0)) + 1;
        var lineEnd = text.IndexOf('\n', end);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd + 1;
        if (text.Substring(lineStart, start - lineStart).Trim().Length == 0 && text.Substring(end, lineEnd - end).Trim().Length == 0)
        {
            start = lineStart;
            end = lineEnd;
        }
        return text.Substring(0, start) + text.Substring(end);
    }

    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Returns the entry at the path, or null with the deepest section on the path that exists
    /// (Depth 0 is the file itself).
    /// </summary>
    private static Entry? Locate(string text, IReadOnlyList<string> keys, out Section parent)
    {
        var position = 0;
        parent = new Section(0, text.Length, ParseEntries(text, ref position, nested: false, out _));
        for (var index = 0; index < keys.Count; index++)
        {
            var entry = parent.Entries.FirstOrDefault(candidate => string.Equals(candidate.Key, keys[index], StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return null;
            if (index == keys.Count - 1)
                return entry;
            if (entry.Children is null)
                throw new InvalidDataException(keys[index] + " is a value, not a section.");
            parent = new Section(index + 1, entry.End - 1, entry.Children);
        }
        return null;
    }

    private static List<Entry> ParseEntries(string text, ref int position, bool nested, out int close)
    {
        var entries = new List<Entry>();
        while (true)
        {
            var key = NextToken(text, ref position);
            if (key is null)
            {
                if (nested)
                    throw new InvalidDataException("A section is not closed.");
                close = text.Length;
                return entries;
            }
            if (key.Kind == '}')
            {
                if (!nested)
                    throw new InvalidDataException("Unexpected closing brace at " + key.Start + ".");
                close = key.Start;
                return entries;
            }
            if (key.Kind == '{')
                throw new InvalidDataException("Unexpected opening brace at " + key.Start + ".");
            var value = NextToken(text, ref position) ?? throw new InvalidDataException("Key " + key.Text + " has no value.");
            if (value.Kind == '{')
            {
                var children = ParseEntries(text, ref position, nested: true, out var sectionClose);
                entries.Add(new Entry(key.Text, key.Start, sectionClose + 1, value.Start, null, children));
            }
            else if (value.Kind == '}')
                throw new InvalidDataException("Key " + key.Text + " has no value.");
            else
                entries.Add(new Entry(key.Text, key.Start, value.End, value.Start, value.Text, null));
        }
    }

    /// <summary>
    /// Kind is '{', '}', '"' for a quoted string or 'a' for an unquoted one.
    /// </summary>
    private static Token? NextToken(string text, ref int position)
    {
        while (position < text.Length)
        {
            var character = text[position];
            if (char.IsWhiteSpace(character))
            {
                position++;
            }
            else if (character == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                var lineEnd = text.IndexOf('\n', position);
                position = lineEnd < 0 ? text.Length : lineEnd + 1;
            }
            else if (character is '{' or '}')
            {
                position++;
                return new Token(character, position - 1, position, character.ToString());
            }
            else if (character == '"')
            {
                var start = position++;
                var value = new StringBuilder();
                while (true)
                {
                    if (position >= text.Length)
                        throw new InvalidDataException("A quoted string is not closed.");
                    var next = text[position++];
                    if (next == '"')
                        return new Token('"', start, position, value.ToString());
                    if (next == '\\' && position < text.Length)
                    {
                        var escaped = text[position++];
                        value.Append(escaped switch
                        {
                            'n' => "\n",
                            't' => "\t",
                            '\\' => "\\",
                            '"' => "\"",
                            _ => "\\" + escaped
                        });
                    }
                    else
                    {
                        value.Append(next);
                    }
                }
            }
            else
            {
                var start = position;
                while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('{' or '}' or '"'))
                    position++;
                return new Token('a', start, position, text.Substring(start, position - start));
            }
        }
        return null;
    }

    private sealed record Token(char Kind, int Start, int End, string Text);

    /// <summary>
    /// Start is the key's first character and End the position after the value or closing brace;
    /// ValueStart is where the value's token (or the opening brace) begins.
    /// </summary>
    private sealed record Entry(string Key, int Start, int End, int ValueStart, string? Value, List<Entry>? Children);

    /// <summary>
    /// Close is the position of the section's closing brace.
    /// </summary>
    private sealed record Section(int Depth, int Close, List<Entry> Entries);
}
