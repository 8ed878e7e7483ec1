using System.Collections.Generic;
using System.Linq;

namespace DaldaVik.Conversion;

/// <summary>
/// Batch picker helper: appends incoming items whose key isn't already in the list.
/// </summary>
public static class RawJobMerge
{
    /// <summary>
    /// Existing entries win over incoming duplicates. Equality is OrdinalIgnoreCase on the
    /// selected key, matching the picker's, RawSession's and RecentOutputs' model.
    /// </summary>
    public static void Merge<T>(
        List<T> list,
        IEnumerable<T> incoming,
        Func<T, string> path)
    {
        // The set is seeded from the existing list, so an incoming item with an existing key is
        // skipped. Duplicates within the incoming items are skipped as well, and the first one
        // kept.
        var seen = new HashSet<string>(list.Select(path), StringComparer.OrdinalIgnoreCase);

        foreach (T item in incoming)
        {
            if (seen.Add(path(item)))
                list.Add(item);
        }
    }
}
