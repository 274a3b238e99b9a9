/*
 * Parses icon locations written as path or path,index. It copies icons that live inside the data
 * folder into its Undo folder and returns the copy's location.
 */
using System.IO;

namespace IconChanger2026;

internal static class UndoSupport
{
    public static string PreserveIconLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return string.Empty;
        int comma = location.LastIndexOf(',');
        // The tail counts as an index only when the comma is past index 1 and the tail parses as
        // an integer; "C:\a,b.ico" keeps its whole text as the path.
        bool hasIndex = comma > 1 && int.TryParse(location[(comma + 1)..].Trim(), out _);
        string source = Environment.ExpandEnvironmentVariables((hasIndex ? location[..comma] : location).Trim().Trim('"'));
        try
        {
            string storeRoot = Path.GetFullPath(AppPaths.DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(source);
            // Missing files and locations outside the data folder come back unchanged; the
            // trailing separator on storeRoot keeps a sibling folder sharing the prefix from
            // matching.
            if (!full.StartsWith(storeRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return location;
            string folder = Path.Combine(AppPaths.DataRoot, "Undo");
            Directory.CreateDirectory(folder);
            string backup = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(full));
            File.Copy(full, backup, true);
            // A location without an index gets ",0" appended to the backup path.
            return backup + (hasIndex ? location[comma..] : ",0");
        }
        catch { return location; }
    }

    public static string IconPath(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return string.Empty;
        int comma = location.LastIndexOf(',');
        string raw = comma > 1 && int.TryParse(location[(comma + 1)..].Trim(), out _) ? location[..comma] : location;
        return raw.Trim().Trim('"');
    }
}
