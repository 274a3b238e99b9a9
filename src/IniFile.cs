using System.IO;
using System.Text;

namespace IconChanger2026;

/// <summary>
/// Reads and edits the key=value lines of one section, as in desktop.ini and .url files.
/// </summary>
internal static class IniFile
{
    public static string? Read(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        var inSection = false;
        foreach (var line in File.ReadLines(path, Encoding.Latin1))
        {
            var text = line.Trim();
            if (text.StartsWith('[')) inSection = text.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
            else if (inSection && KeyOf(text).Equals(key, StringComparison.OrdinalIgnoreCase)) return text[(text.IndexOf('=') + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Sets each key of the section, or removes it where the value is null; every other line stays.
    /// The file keeps its encoding (a file with no byte-order mark is ANSI) and its attributes, which
    /// are cleared while it is written because Windows refuses to overwrite a hidden file. A new file
    /// is Unicode, which Windows reads for any path.
    /// </summary>
    public static void Write(string path, string section, Dictionary<string, string?> values)
    {
        var lines = new List<string>();
        Encoding encoding = Encoding.Unicode;
        var attributes = FileAttributes.Normal;
        if (File.Exists(path))
        {
            using (var reader = new StreamReader(path, Encoding.Latin1, true))
            {
                while (reader.ReadLine() is { } line) lines.Add(line);
                encoding = reader.CurrentEncoding;
            }
            attributes = File.GetAttributes(path);
            File.SetAttributes(path, FileAttributes.Normal);
        }
        var start = lines.FindIndex(line => line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            lines.Add("[" + section + "]");
            start = lines.Count - 1;
        }
        var end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        for (var i = end - 1; i > start; i--)
        {
            if (values.Keys.Any(key => key.Equals(KeyOf(lines[i]), StringComparison.OrdinalIgnoreCase)))
            {
                lines.RemoveAt(i);
                end--;
            }
        }
        lines.InsertRange(end, values.Where(x => x.Value is not null).Select(x => x.Key + "=" + x.Value));
        File.WriteAllLines(path, lines, encoding);
        File.SetAttributes(path, attributes);
    }

    static string KeyOf(string line)
    {
        var index = line.IndexOf('=');
        return index > 0 ? line[..index].Trim() : "";
    }
}
