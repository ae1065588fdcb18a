/*
 * Runs a WQL SELECT against a WMI scope and turns each returned object into a dictionary keyed by
 * property name without regard to case. Any failure while connecting or enumerating returns the
 * rows collected so far, possibly none, instead of throwing. TryGetFirstString builds on Query to
 * pick out the first non-blank string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace SytaRio.Services.SystemDiagnostics.Utilities;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WmiHelper
{
    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scopePath, string className, params string[] propertyNames)
    {
        // With no property names the query selects "*", but the copy loop then adds no keys, so
        // each row is an empty dictionary.
        string columns = propertyNames is { Length: > 0 } ? string.Join(", ", propertyNames) : "*";
        string query = $"SELECT {columns} FROM {className}";

        var result = new List<IReadOnlyDictionary<string, object?>>();
        try
        {
            var scope = new ManagementScope(scopePath);
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            using var collection = searcher.Get();
            foreach (ManagementBaseObject item in collection)
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (string propertyName in propertyNames)
                {
                    row[propertyName] = item[propertyName];
                }
                result.Add(row);
            }
        }
        catch
        {
            // Returns the rows gathered before the failure; callers cannot tell a failure apart
            // from an empty result.
            return result;
        }

        return result;
    }

    public static string? TryGetFirstString(string scopePath, string className, string propertyName)
    {
        // Returns null when the query fails, yields no rows, or every value is null or blank.
        return Query(scopePath, className, propertyName)
            .Select(row => row.TryGetValue(propertyName, out object? value) ? value?.ToString() : null)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
}
