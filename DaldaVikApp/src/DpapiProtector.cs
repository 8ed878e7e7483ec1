/*
 * Encrypts and decrypts stored strings with Windows DPAPI for the current user account and marks
 * encrypted values with a "dpapi:" prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Licensing = DaldaVik.Licensing;

namespace DaldaVik.App;

// Protects stored values with per-user DPAPI.
internal sealed class DpapiProtector : Licensing.IDataProtector
{
    /// <summary>
    /// The same entropy must be supplied for Protect and Unprotect, or decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("daldavik-local-v1");

    public string Protect(string plain)
    {
        byte[] sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return "dpapi:" + Convert.ToBase64String(sealedBytes);
    }

    public string Unprotect(string protectedValue)
    {
        // Values without the prefix are returned unchanged and treated as plain text.
        if (!protectedValue.StartsWith("dpapi:", StringComparison.Ordinal)) return protectedValue;
        byte[] sealedBytes = Convert.FromBase64String(protectedValue["dpapi:".Length..]);
        byte[] plain = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }
}
