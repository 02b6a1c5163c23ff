/*
 * Builds a list of payment-mediator entries from a parsed JSON object whose layout is not fixed.
 * ParseMediators has CollectMediatorArrays walk the whole tree for arrays that contain at least
 * one object with an id-like field. It then maps every object in those arrays with MapMediator and
 * keeps only the first entry for each Id, comparing Ids without regard to case. Field values are
 * found through Pick, which tries several alternative keys in a set order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrilaTro.Services.Pavo
{
    internal static class PavoMediatorParser
    {
        /// <summary>
        /// Never returns null; a null root gives an empty list. Arrays are processed in the order
        /// the walk found them, so when two arrays hold the same Id the entry from the earlier
        /// array is kept. Objects without a usable Id are dropped.
        /// </summary>
        internal static List<PavoMediatorItem> ParseMediators(Dictionary<string, object> root)
        {
            var list = new List<PavoMediatorItem>();
            if (root == null)
            {
                return list;
            }

            var arrays = new List<IList>();
            CollectMediatorArrays(root, arrays, 0);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arr in arrays)
            {
                foreach (var raw in arr)
                {
                    var dict = PavoRestJson.AsDictionary(raw);
                    if (dict == null)
                    {
                        continue;
                    }

                    var item = MapMediator(dict);
                    if (item == null || string.IsNullOrWhiteSpace(item.Id))
                    {
                        continue;
                    }

                    if (!seen.Add(item.Id))
                    {
                        continue;
                    }

                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Depth-first walk over arrays and objects, starting at depth 0; nodes deeper than depth 8
        /// are ignored. A matching array is recorded and its elements are still searched, so an
        /// array nested inside another matching array is collected too. Scalars end the walk.
        /// </summary>
        private static void CollectMediatorArrays(object node, List<IList> arrays, int depth)
        {
            if (node == null || depth > 8)
            {
                return;
            }

            var asList = PavoRestJson.AsList(node);
            if (asList != null)
            {
                if (ListLooksLikeMediators(asList))
                {
                    arrays.Add(asList);
                }
                foreach (var child in asList)
                {
                    CollectMediatorArrays(child, arrays, depth + 1);
                }
                return;
            }

            var asDict = PavoRestJson.AsDictionary(node);
            if (asDict == null)
            {
                return;
            }

            foreach (var pair in asDict)
            {
                CollectMediatorArrays(pair.Value, arrays, depth + 1);
            }
        }

        /// <summary>
        /// A single object with any of the id keys is enough for the whole array to qualify.
        /// Non-object elements are ignored, so an empty array or one with no objects never
        /// qualifies.
        /// </summary>
        private static bool ListLooksLikeMediators(IList list)
        {
            if (list == null || list.Count == 0)
            {
                return false;
            }

            var objectCount = 0;
            var idLikeCount = 0;
            foreach (var raw in list)
            {
                var dict = PavoRestJson.AsDictionary(raw);
                if (dict == null)
                {
                    continue;
                }

                objectCount++;
                if (!string.IsNullOrWhiteSpace(Pick(dict, "Id", "ID", "MediatorId", "PaymentMediatorId",
                        "Mediator", "Code")))
                {
                    idLikeCount++;
                }
            }

            return objectCount > 0 && idLikeCount > 0;
        }

        /// <summary>
        /// Returns null when no id key has a non-blank value. IsActive stays null when none of
        /// IsActive, Active or Enabled gives a boolean, while Status may hold those same fields as
        /// text. Extra copies every scalar field as invariant-culture text. It skips nulls, nested
        /// objects, arrays, blank values and keys already added under a different case.
        /// </summary>
        private static PavoMediatorItem MapMediator(Dictionary<string, object> dict)
        {
            var item = new PavoMediatorItem
            {
                Id = Pick(dict, "Id", "ID", "MediatorId", "PaymentMediatorId", "Mediator", "Code"),
                Name = Pick(dict, "Name", "Title", "Description", "MediatorName", "Text", "Caption"),
                Type = Pick(dict, "Type", "MediatorType", "PaymentType", "Kind"),
                Status = Pick(dict, "Status", "State", "IsActive", "Active", "Enabled"),
                IsActive = PavoRestJson.GetBool(dict, "IsActive") ?? PavoRestJson.GetBool(dict, "Active") ??
                           PavoRestJson.GetBool(dict, "Enabled"),
                PaymentTypeId = Pick(dict, "PaymentTypeId", "PaymentTypeID"),
                Extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };

            if (string.IsNullOrWhiteSpace(item.Id))
            {
                return null;
            }

            foreach (var pair in dict)
            {
                if (pair.Value == null ||
                    PavoRestJson.AsDictionary(pair.Value) != null ||
                    PavoRestJson.AsList(pair.Value) != null)
                {
                    continue;
                }

                var s = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(s) && !item.Extra.ContainsKey(pair.Key))
                {
                    item.Extra[pair.Key] = s;
                }
            }

            return item;
        }

        /// <summary>
        /// Returns the value of the first key whose string is not blank, or null when none is, so
        /// the key order sets the priority.
        /// </summary>
        private static string Pick(Dictionary<string, object> dict, params string[] keys)
        {
            if (dict == null || keys == null)
            {
                return null;
            }

            foreach (var k in keys)
            {
                var v = PavoRestJson.GetString(dict, k);
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v;
                }
            }

            return null;
        }
    }
}
