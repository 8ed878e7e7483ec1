using System.Runtime.InteropServices;

namespace DaldaVik.App;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();
}

internal enum TaskbarProgressState
{
    NoProgress = 0x0,
    Indeterminate = 0x1,
    Normal = 0x2,
    Error = 0x4,
    Paused = 0x8
}
