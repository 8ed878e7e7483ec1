using DaldaVik.Conversion;
using DaldaVik.Licensing;

namespace DaldaVik.App;

internal readonly record struct RawInboxItem(string Path, OutputFormat? Format);

/// <summary>
/// The RAW files that processes started from Explorer hand to the running tray or to the headless
/// RAW batch: one "format TAB path" line per file in the data root, the format empty when the
/// file takes the saved one. Several processes write at once, so both calls hold the lock file.
/// </summary>
internal static class RawInbox
{
    private static string FileIn(string root) => Path.Combine(root, "raw-inbox.txt");

    public static void Add(string root, IEnumerable<RawInboxItem> items)
    {
        Directory.CreateDirectory(root);
        var lines = items.Select(item => item.Format + "\t" + item.Path).ToList();
        JsonAppStore.WithLock(FileIn(root), () =>
        {
            File.AppendAllLines(FileIn(root), lines);
            return lines.Count;
        });
    }

    /// <summary>Everything added so far, in order; the inbox is empty afterwards.</summary>
    public static IReadOnlyList<RawInboxItem> Take(string root)
    {
        var path = FileIn(root);
        if (!Directory.Exists(root)) return [];
        return JsonAppStore.WithLock(path, () =>
        {
            if (!File.Exists(path)) return new List<RawInboxItem>();
            var items = new List<RawInboxItem>();
            foreach (var line in File.ReadAllLines(path))
            {
                var tab = line.IndexOf('\t');
                if (tab < 0 || tab == line.Length - 1) continue;
                OutputFormat? format = Enum.TryParse(line[..tab], out OutputFormat parsed) ? parsed : null;
                items.Add(new RawInboxItem(line[(tab + 1)..], format));
            }
            File.Delete(path);
            return items;
        });
    }
}
