/*
 * Brings a form to the foreground through several Win32 steps, each tried only if the one before
 * did not make the window the foreground window. A form that still fails to come forward is
 * flashed until it does. Any exception is swallowed, so the call never fails outward.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaldaVik.App;

internal static class ForegroundWindow
{
    /// <summary>
    /// Sequential layout matches the native FLASHWINFO structure that FlashWindowEx expects. cbSize
    /// must hold its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>Places an already-visible window in front, including the Windows foreground exception.</summary>
    public static void Bring(Form form)
    {
        try
        {
            IntPtr hwnd = form.Handle;
            ShowWindow(hwnd, form.WindowState == FormWindowState.Minimized ? 9 : 5);   // SW_RESTORE / SW_SHOW
            // Switching TopMost on and straight off lifts the window to the top of the z-order
            // without leaving it always-on-top.
            form.TopMost = true; form.TopMost = false;
            form.BringToFront(); form.Activate();
            SetForegroundWindow(hwnd);
            // Foreground is checked again after each attempt, so the heavier steps run only when
            // needed.
            if (GetForegroundWindow() != hwnd)
            {
                // Windows may refuse the activation request; temporarily attaching to the
                // foreground thread's input lets it through.
                uint from = GetCurrentThreadId();
                // Passing IntPtr.Zero skips the process id output and returns only the owning
                // thread id.
                uint to = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                bool attached = false;
                // The input queues are attached only for this call, and finally detaches them only
                // if attaching succeeded.
                try { attached = AttachThreadInput(from, to, true); BringWindowToTop(hwnd); SetForegroundWindow(hwnd); }
                finally { if (attached) AttachThreadInput(from, to, false); }
            }
            if (GetForegroundWindow() != hwnd)
            {
                var flash = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = hwnd,
                    dwFlags = 0x00000F, uCount = uint.MaxValue   // caption+taskbar, until foreground
                };
                FlashWindowEx(ref flash);
            }
        }
        catch (Exception) { }
    }
}
