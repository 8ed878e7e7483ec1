using System;
using System.IO;

namespace DaldaVik.App;

/// <summary>
/// Appends one timestamped line per call; once the file passes 300,000 bytes it is cut to its last
/// 120,000 characters at most, so the newest entries survive.
/// </summary>
internal static class AppLog
{
    public static void Write(string root, string message)
    {
        try
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "log.txt");
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            var info = new FileInfo(path);
            if (info.Length > 300_000)
            {
                string all = File.ReadAllText(path);
                // The cut can start mid-line; only the oldest partial line is affected.
                File.WriteAllText(path, all[^Math.Min(all.Length, 120_000)..]);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
