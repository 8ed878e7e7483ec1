/*
 * Tells the Windows shell through SHChangeNotify, with no item pointers, that file associations
 * changed, so open Explorer windows can refresh their icons and handlers.
 */
using System.Runtime.InteropServices;

namespace DaldaVik.App;

internal static class ShellNotify
{
    private const int ShcneAssocchanged = 0x08000000;
    private const uint ShcnfIdlist = 0x0000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static void AssociationsChanged()
    {
        SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, IntPtr.Zero, IntPtr.Zero);
    }
}
