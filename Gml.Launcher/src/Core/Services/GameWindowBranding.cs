/*
 * Keeps the visible top-level windows of a launched process retitled and given the launcher
 * executable's icon, on Windows only. Start runs a background loop that loads the icons once into
 * shared static handles and then calls Apply repeatedly until the process exits. Apply enumerates
 * all top-level windows, filters them by owning process and visibility, and changes the title or
 * icons only when they differ. Any exception ends the loop silently.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Gml.Launcher.Core.Services;

public static class GameWindowBranding
{
    private const int WmGetIcon = 0x007F;
    private const int WmSetIcon = 0x0080;
    private const int IconSmall = 0;
    private const int IconBig = 1;
    private const int GclpHIcon = -14;
    private const int GclpHIconSm = -34;
    /// <summary>
    /// Loaded once and shared by every Start call; a nonzero big handle marks the icons as already
    /// loaded.
    /// </summary>
    private static nint _iconBig;
    private static nint _iconSmall;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, System.Text.StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(nint hwnd, string text);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern nint SetClassLongPtr64(nint hwnd, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
    private static extern int SetClassLong32(nint hwnd, int index, int value);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint[] large, nint[] small, uint count);

    public static void Start(Process process)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var title = "IxmeRix";

        // Fire-and-forget, so Start returns at once and the caller never sees failures.
        _ = Task.Run(async () =>
        {
            try
            {
                LoadIcons();
                var started = DateTime.UtcNow;
                while (!process.HasExited)
                {
                    Apply(process.Id, title);
                    var elapsed = DateTime.UtcNow - started;
                    // For example, at 90 s elapsed the loop waits 300 ms; at 4 minutes it waits
                    // 2000 ms.
                    await Task.Delay(elapsed < TimeSpan.FromMinutes(3) ? 300 : 2000).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
        });
    }

    private static void LoadIcons()
    {
        if (_iconBig != nint.Zero)
            return;

        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return;

        var big = new nint[1];
        var small = new nint[1];
        // Extracts only icon index 0 in both sizes. A zero count leaves the handles zero, so Apply
        // skips all icon work.
        var count = ExtractIconEx(path, 0, big, small, 1);
        if (count <= 0)
            return;

        _iconBig = big[0];
        _iconSmall = small[0];
    }

    private static void Apply(int processId, string title)
    {
        _ = EnumWindows((hwnd, lParam) =>
        {
            _ = GetWindowThreadProcessId(hwnd, out var owner);
            // Returning true continues enumeration, so windows of other processes, hidden windows
            // and untitled windows are skipped rather than stopping the walk.
            if (owner != processId || !IsWindowVisible(hwnd))
                return true;

            var len = GetWindowTextLength(hwnd);
            if (len <= 0)
                return true;

            // len + 1 leaves room for the terminating null that GetWindowText writes.
            var existing = new System.Text.StringBuilder(len + 1);
            _ = GetWindowText(hwnd, existing, existing.Capacity);
            if (existing.ToString() != title)
                _ = SetWindowText(hwnd, title);

            if (_iconBig != nint.Zero)
            {
                var currentBig = SendMessage(hwnd, WmGetIcon, IconBig, nint.Zero);
                var currentSmall = SendMessage(hwnd, WmGetIcon, IconSmall, nint.Zero);
                // Falls back to the big icon when no small one was extracted.
                var small = _iconSmall != nint.Zero ? _iconSmall : _iconBig;
                // The comparison avoids resending icons on every poll once they are in place.
                if (currentBig != _iconBig || currentSmall != small)
                {
                    _ = SendMessage(hwnd, WmSetIcon, IconBig, _iconBig);
                    _ = SendMessage(hwnd, WmSetIcon, IconSmall, small);
                    // Sets the window class icons as well as the per-window icons.
                    SetClassLongPtr(hwnd, GclpHIcon, _iconBig);
                    SetClassLongPtr(hwnd, GclpHIconSm, small);
                }
            }

            return true;
        }, nint.Zero);
    }

    private static void SetClassLongPtr(nint hwnd, int index, nint value)
    {
        // Pointer size picks the entry point; in a 32-bit process the handle is passed through
        // SetClassLongW as an int.
        if (nint.Size == 8)
        {
            _ = SetClassLongPtr64(hwnd, index, value);
            return;
        }

        _ = SetClassLong32(hwnd, index, value.ToInt32());
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
}
