using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaldaVik.App;

// TrackBar changes value when it receives wheel input even without keyboard focus. Leave that
// unfocused case to the panel so browsing settings never edits a slider accidentally.
internal sealed class FocusWheelTrackBar : TrackBar
{
    /// <summary>
    /// WM_MOUSEWHEEL.
    /// </summary>
    private const int WheelMessage = 0x020A;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WheelMessage && !SliderWheel.ShouldChangeValue(Focused))
        {
            // Forwarding to the parent lets an unfocused slider's wheel input scroll the
            // surrounding panel instead.
            if (Parent != null) SendMessage(Parent.Handle, m.Msg, m.WParam, m.LParam);
        }
        else base.WndProc(ref m);
    }
}
