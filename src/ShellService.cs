using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026;

internal static class ShellService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHDefExtractIcon(string iconFile, int index, uint flags, out IntPtr large, IntPtr small, uint size);

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Loads one icon from "path,index"; a negative index is a resource id, and a location with no
    /// index takes the first icon. Null when the location names no icon.
    /// </summary>
    public static ImageSource? GetIconFromLocation(string? location)
    {
        var path = Environment.ExpandEnvironmentVariables(UndoSupport.IconPath(location));
        if (path.Length == 0) return null;
        var comma = location!.LastIndexOf(',');
        var index = comma > 1 && int.TryParse(location[(comma + 1)..].Trim(), out var value) ? value : 0;
        return SHDefExtractIcon(path, index, 0, out var icon, IntPtr.Zero, 48) == 0 && icon != IntPtr.Zero
            ? ToImageSource(icon)
            : null;
    }

    /// <summary>
    /// Takes over the icon handle and destroys it. The image is frozen, so an icon made on a pool
    /// thread can be shown on the UI thread.
    /// </summary>
    internal static ImageSource ToImageSource(IntPtr icon)
    {
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally { DestroyIcon(icon); }
    }

    /// <summary>
    /// SHCNE_ASSOCCHANGED tells Explorer to drop its cached icons and read them again.
    /// </summary>
    public static void RefreshIcons() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
}
