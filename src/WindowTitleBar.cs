/*
 * Switches a WPF window's native title bar between dark and light through DWM window attributes
 * and reads the setting back, swallowing any failure.
 */
using System.Runtime.InteropServices;

namespace IconChanger2026;

internal static class WindowTitleBar
{
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    public static void Apply(System.Windows.Window window, bool dark)
    {
        try
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // A window whose native handle is not yet created has a zero handle and is left
            // unchanged.
            if (handle == IntPtr.Zero) return;
            int value = dark ? 1 : 0;
            // When setting attribute 20 returns a nonzero HRESULT, the same value is tried with
            // attribute 19.
            if (DwmSetWindowAttribute(handle, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref value, sizeof(int));
        }
        catch { }
    }

    // Reads the native title-bar rendering back from DWM.
    internal static bool IsDark(System.Windows.Window window)
    {
        try
        {
            // True only when the read succeeds and returns exactly 1. Only attribute 20 is read,
            // so a window set through 19 reads as false.
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            return handle != IntPtr.Zero
                   && DwmGetWindowAttribute(handle, 20, out int value, sizeof(int)) == 0 && value == 1;
        }
        catch { return false; }
    }
}
