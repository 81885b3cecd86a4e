/*
 * Reads an optional From/To date pair from navigation parameters. For each bound it tries the
 * primary key first and then an alternate key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Plugin.Platform.Logger.Wpf.Views;

internal static class NavigationDateRange
{
    public static (DateTime? From, DateTime? To) Read(IReadOnlyDictionary<string, string> parameters)
    {
        DateTime? from = TryRead(parameters, "From");
        // "FromDate" is used only when "From" is missing or fails to parse; the same holds for
        // "ToDate" below.
        from ??= TryRead(parameters, "FromDate");
        DateTime? to = TryRead(parameters, "To");
        to ??= TryRead(parameters, "ToDate");
        return (from, to);
    }

    private static DateTime? TryRead(IReadOnlyDictionary<string, string> parameters, string key)
    {
        // A missing key yields a default pair whose Value is null, so TryParse fails and null is
        // returned. Keys match case-insensitively, and the first matching pair wins.
        if (!DateTime.TryParse(
                parameters.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out DateTime value))
        {
            return null;
        }

        return value;
    }
}
