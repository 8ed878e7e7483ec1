/*
 * Adds a comparison-aware Replace overload that builds the result in one pass over the text. A
 * null newValue appends nothing, so matches are simply removed.
 */
namespace DaldaVik;

/// <summary>String members that .NET Framework 4.8 lacks.</summary>
public static class StringExtensions
{
    /// <summary>Replaces every occurrence of <paramref name="oldValue"/>, matched with <paramref name="comparison"/>.</summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (string.IsNullOrEmpty(oldValue))
            throw new ArgumentException("The value to replace can't be empty.", nameof(oldValue));
        var result = new System.Text.StringBuilder(text.Length);
        var start = 0;
        // Each search resumes after the previous match, so replacing "aa" in "aaa" matches once at
        // 0, leaves the last "a", and never rescans inserted text.
        for (var found = text.IndexOf(oldValue, comparison); found >= 0; found = text.IndexOf(oldValue, start, comparison))
        {
            result.Append(text, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}
