/*
 * Orders rows by culture-aware name, then by descending quality among equal names.
 */
namespace ValheimUnified;

internal static class CraftOrdering
{
    internal static IEnumerable<T> ByName<T>(IEnumerable<T> rows, Func<T, string> name, Func<T, int> quality) => rows.OrderBy(name, StringComparer.CurrentCulture).ThenByDescending(quality);
}
