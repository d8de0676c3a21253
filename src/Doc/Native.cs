using System.Runtime.InteropServices;

namespace AssetLibrary.Doc;

/// <summary>Win32 bits for the drag prototype: cursor polling (no MouseMove reaches our panel
/// while Rhino owns the drag) and window identification for the drop test.</summary>
internal static class Native
{
    public const int VK_LBUTTON = 0x01, VK_ESCAPE = 0x1B;

    private const uint GA_PARENT = 1;

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    public static extern nint WindowFromPoint(POINT p);

    [DllImport("user32.dll")]
    public static extern bool ScreenToClient(nint hwnd, ref POINT p);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT r);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags); // GA_PARENT

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>True while the given virtual key is held (high bit = down).</summary>
    public static bool KeyDown(int vk) => GetAsyncKeyState(vk) < 0;

    /// <summary>True when `hwnd` is `ancestor` or nested anywhere inside it.</summary>
    public static bool IsSelfOrDescendant(nint hwnd, nint ancestor)
    {
        // Stops at the top-level window, where GetAncestor returns zero.
        for (var h = hwnd; h != nint.Zero; h = GetAncestor(h, GA_PARENT))
            if (h == ancestor) return true;
        return false;
    }

    public struct POINT { public int X, Y; }

    public struct RECT { public int Left, Top, Right, Bottom; }
}
