/*
 * Derives a trial key tied to both this machine and the current Windows user. It reads the
 * registry MachineGuid and the user's SID, joins them under a versioned prefix and passes the
 * result to RecordSigner.KeyFor. If either read fails or comes back blank, it returns an empty key
 * instead of throwing.
 */
using System.Security.Principal;
using DaldaVik.Licensing;

namespace DaldaVik.App;

internal static class TrialBinding
{
    public static string Key()
    {
        var machine = ReadMachineGuid();
        var user = ReadUserSid();
        if (string.IsNullOrWhiteSpace(machine) || string.IsNullOrWhiteSpace(user))
        {
            return "";
        }

        return RecordSigner.KeyFor("trial-v2:" + machine.Trim() + ":" + user.Trim());
    }

    public static string MarkerPath()
    {
        // Uses per-user local app data, which does not roam with the user profile.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllToJPG", "trial-mark.json");
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static string ReadUserSid()
    {
        try
        {
            return WindowsIdentity.GetCurrent().User?.Value ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
