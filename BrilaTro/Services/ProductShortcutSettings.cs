/*
 * Converts product id lists to and from a JSON string array. Parsing yields a trimmed set compared
 * by ordinal rules, and serializing yields a trimmed list without duplicates, so the output of one
 * can be read back by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    public static class ProductShortcutSettings
    {
        public static HashSet<string> ParseIdSet(string? jsonOrNull)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(jsonOrNull)) return set;
            try
            {
                // Malformed JSON throws here and is caught below, so the method returns an empty
                // set instead of failing; JSON null also ends as an empty set.
                var list = JsonConvert.DeserializeObject<List<string>>(jsonOrNull);
                if (list == null) return set;
                foreach (var x in list)
                {
                    var t = (x ?? string.Empty).Trim();
                    if (t.Length > 0) set.Add(t);
                }
            }
            catch
            {
                /* ignore */
            }
            return set;
        }

        public static string SerializeOrdered(IEnumerable<string> idsInOrder)
        {
            // For example, [" a", "a", "", null] serializes to ["a"].
            var list = (idsInOrder ?? Enumerable.Empty<string>())
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return JsonConvert.SerializeObject(list);
        }
    }
}
