/*
 * Exposes the Win32 counter that changes on each clipboard update.
 */
using System.Runtime.InteropServices;

namespace DaldaVik.App;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();
}
