/*
 * Finds the user's Downloads folder through the shell's known-folder API. If that call fails or
 * returns an empty path, it falls back to a Downloads folder under the profile directory.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DaldaVik.App;

// Downloads is a user-movable shell folder, not %USERPROFILE%+"\Downloads".
internal static class KnownFolders
{
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    public static string Downloads()
    {
        Guid id = DownloadsId;
        // A zero HRESULT means success. The returned buffer is allocated by the shell and must be
        // released with FreeCoTaskMem, which the finally block does.
        if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out IntPtr raw) == 0 && raw != IntPtr.Zero)
        {
            try
            {
                string? value = Marshal.PtrToStringUni(raw);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            finally { Marshal.FreeCoTaskMem(raw); }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
}
