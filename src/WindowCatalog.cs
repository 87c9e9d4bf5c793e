/*
 * Looks up the process that owns a window and compares its lowercase name against a fixed set of
 * browser process names.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Tells whether a window belongs to a common web browser process.
/// </summary>
internal static class WindowCatalog {
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    public static bool IsBrowser(IntPtr hwnd) {
        try {
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            using (Process proc = Process.GetProcessById((int)pid)) {
                string n = proc.ProcessName.ToLowerInvariant();
                return n == "chrome" || n == "msedge" || n == "brave"
                    || n == "firefox" || n == "opera";
            }
        } catch {
            return false;
        }
    }
}
