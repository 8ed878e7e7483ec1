using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DaldaVik.Licensing;

/// <summary>
/// Signs the local licence and trial records, so a record edited by hand no longer verifies.
/// </summary>
public static class RecordSigner
{
    /// <summary>
    /// The record version is part of every key, so records written under another version never
    /// verify.
    /// </summary>
    public static string KeyFor(string seed) =>
        Convert.ToHexString(Hmac(StoreConfig.LocalRecordVersion, seed ?? ""));

    public static string Sign(string key, string payload) => Convert.ToBase64String(Hmac(key, payload));

    /// <summary>
    /// Compares every byte whatever the first difference, so the time taken tells nothing about
    /// how close a forged signature came. A missing signature never matches.
    /// </summary>
    public static bool Matches(string key, string payload, string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature)) return false;
        var expected = Encoding.ASCII.GetBytes(Sign(key, payload));
        var actual = Encoding.ASCII.GetBytes(signature);
        var difference = expected.Length ^ actual.Length;
        for (var i = 0; i < expected.Length; i++)
            difference |= expected[i] ^ (i < actual.Length ? actual[i] : 0);
        return difference == 0;
    }

    /// <summary>UTC round-trip text, read back with DateTimeStyles.RoundtripKind.</summary>
    public static string Timestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static byte[] Hmac(string key, string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
    }
}
