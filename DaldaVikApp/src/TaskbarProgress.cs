/*
 * Shows a progress bar on a window's taskbar button through the shell's ITaskbarList3 COM
 * interface. Set creates the COM object on first use and reuses it after that. The first failure
 * sets a flag that makes every later Set do nothing for the rest of the process; a failure is
 * either HrInit returning a negative HRESULT or any exception from a call. Progress is clamped so
 * that completed never exceeds total.
 */
using System.Runtime.InteropServices;

namespace DaldaVik.App;

internal static class TaskbarProgress
{
    private static ITaskbarList3? _list;
    private static bool _failed;

    public static void Set(nint window, ulong completed, ulong total, TaskbarProgressState state)
    {
        if (window == IntPtr.Zero || _failed)
        {
            return;
        }

        try
        {
            var list = List();
            if (list is null)
            {
                return;
            }

            list.SetProgressState(window, state);
            // A zero total is skipped because the bar would have no scale, and None clears the
            // bar, so no value is sent with it. Example: 12 of 10 is sent as 10 of 10.
            if (state != TaskbarProgressState.None && total > 0)
            {
                list.SetProgressValue(window, Math.Min(completed, total), total);
            }
        }
        catch (Exception)
        {
            // Taskbar progress is decorative.
            _failed = true;
        }
    }

    private static ITaskbarList3? List()
    {
        if (_list is not null)
        {
            return _list;
        }

        var instance = (ITaskbarList3)new TaskbarListCom();
        if (instance.HrInit() < 0)
        {
            _failed = true;
            return null;
        }

        _list = instance;
        return _list;
    }

    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarListCom;

    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        [PreserveSig]
        int HrInit();

        [PreserveSig]
        int AddTab(IntPtr hwnd);

        [PreserveSig]
        int DeleteTab(IntPtr hwnd);

        [PreserveSig]
        int ActivateTab(IntPtr hwnd);

        [PreserveSig]
        int SetActiveAlt(IntPtr hwnd);

        [PreserveSig]
        int MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

        [PreserveSig]
        int SetProgressValue(IntPtr hwnd, ulong completed, ulong total);

        [PreserveSig]
        int SetProgressState(IntPtr hwnd, TaskbarProgressState state);
    }
}

internal enum TaskbarProgressState
{
    None = 0x0,
    Indeterminate = 0x1,
    Normal = 0x2,
    Error = 0x4,
    Paused = 0x8,
}
