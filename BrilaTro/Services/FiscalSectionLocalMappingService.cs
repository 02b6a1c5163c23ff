/*
 * Reads the active product groups inside one transaction and collects the distinct VAT rates of
 * each group's active products. A group with exactly one rate is compared against a filtered,
 * ordered list of device sections to decide whether its section stays, changes, or is skipped with
 * a warning. Only remapped groups are written, and every update commits together at the end.
 * TryReconcileAfterCatalogSync supplies the cached BEKO X30 sections and logs the resulting
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Points each product group's fiscal section (ProductGroups.FiscalSectionNo) at a device
    /// section whose VAT equals the VAT of the group's products. Only the local mapping changes:
    /// product VAT, price and stock stay as they are.
    /// </summary>
    public static class FiscalSectionLocalMappingService
    {
        /// <summary>
        /// Each group that has at least one active product adds to exactly one of the four
        /// counters. Groups without active products are counted nowhere.
        /// </summary>
        public sealed class ReconcileResult
        {
            public int Remapped { get; set; }
            public int Unchanged { get; set; }
            public int SkippedMixedVat { get; set; }
            public int SkippedNoMatchingSection { get; set; }
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// A group whose active products share one VAT keeps its section when that section has the
        /// VAT, else it takes the lowest-numbered device section with it. Groups with mixed VAT or
        /// with no such section are left alone and named in Warnings; empty groups are skipped.
        /// </summary>
        public static ReconcileResult Reconcile(IEnumerable<FiscalDepartmentRow> deviceSections)
        {
            var result = new ReconcileResult();
            // Null rows and non-positive section numbers are dropped. Ordering by SectionNo is
            // what makes the later FirstOrDefault pick the lowest-numbered matching section. With
            // no usable section, no connection is opened and every counter stays zero.
            var sections = (deviceSections ?? Enumerable.Empty<FiscalDepartmentRow>())
                .Where(s => s != null && s.SectionNo > 0)
                .OrderBy(s => s.SectionNo)
                .ToList();
            if (sections.Count == 0)
                return result;

            // One transaction covers the reads and all updates, so an exception before Commit
            // leaves every group's mapping as it was.
            using (var conn = LocalDbContext.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                // Holds Id, Name (empty when NULL) and the current FiscalSectionNo (null when
                // unset). All groups are read before the loop so the reader is closed before the
                // per-group commands run.
                var groups = new List<Tuple<long, string, int?>>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT Id, Name, FiscalSectionNo FROM ProductGroups WHERE IsActive = 1 ORDER BY Id;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            groups.Add(Tuple.Create(r.GetInt64(0), r.IsDBNull(1) ? string.Empty : r.GetString(1),
                                r.IsDBNull(2) ? (int?)null : Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture)));
                }

                foreach (var g in groups)
                {
                    var rates = new List<decimal>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "SELECT DISTINCT VatRate FROM Products WHERE ProductGroupId = @Id AND IsActive = 1;";
                        cmd.Parameters.AddWithValue("@Id", g.Item1);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                rates.Add(Math.Round(Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture), 2));
                    }

                    // Rounding to two places can merge rates that SQL DISTINCT kept apart, so they
                    // are de-duplicated again. For example, 18 and 18.001 both become 18 and count
                    // as one rate.
                    rates = rates.Distinct().ToList();
                    // A group with no active products has no VAT to match, so it is left untouched
                    // and uncounted.
                    if (rates.Count == 0)
                        continue;
                    if (rates.Count > 1)
                    {
                        result.SkippedMixedVat++;
                        result.Warnings.Add(g.Item2 + ": ürünlerde farklı KDV oranları var ("
                            + string.Join(", ", rates.Select(v => "%" + v.ToString("0.##", CultureInfo.InvariantCulture))) + ").");
                        continue;
                    }

                    var vat = rates[0];
                    // Example: a group on section 3 whose products are all 10% stays put only if
                    // section 3 is 10%. If section 3 is 20% and sections 1 (20%) and 2 (10%)
                    // exist, it falls through and is remapped to 2.
                    if (g.Item3.HasValue && sections.Any(s => s.SectionNo == g.Item3.Value && s.VatRate == vat))
                    {
                        result.Unchanged++;
                        continue;
                    }

                    // Exact equality on the rounded rate, taking the first hit in ascending
                    // SectionNo order.
                    var match = sections.FirstOrDefault(s => s.VatRate == vat);
                    if (match == null)
                    {
                        result.SkippedNoMatchingSection++;
                        result.Warnings.Add(g.Item2 + ": yazarkasada %" + vat.ToString("0.##", CultureInfo.InvariantCulture) + " KDV'li kısım yok.");
                        continue;
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Besides the section number, this also writes the group's VatRate as a
                        // double and sets UpdatedAt to the current UTC time in round-trip format.
                        cmd.CommandText = "UPDATE ProductGroups SET FiscalSectionNo = @No, VatRate = @Vat, UpdatedAt = @Now WHERE Id = @Id;";
                        cmd.Parameters.AddWithValue("@No", match.SectionNo);
                        cmd.Parameters.AddWithValue("@Vat", (double)vat);
                        cmd.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@Id", g.Item1);
                        cmd.ExecuteNonQuery();
                    }

                    result.Remapped++;
                }

                tx.Commit();
            }

            return result;
        }

        /// <summary>After a catalog sync, with a BEKO X30 active and its sections cached, maps the new groups too.</summary>
        public static ReconcileResult TryReconcileAfterCatalogSync()
        {
            // Null, rather than an empty result, tells callers the reconcile did not run, either
            // because no BEKO X30 is active or because no sections are cached.
            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive())
                return null;
            var cached = FiscalDepartmentProvider.LoadCachedDepartments();
            if (cached == null || cached.Count == 0)
                return null;
            var result = Reconcile(cached);
            // Only the four counters are logged. Group names in Warnings stay in the returned
            // result.
            CatalogBootstrapFileLog.AppendLine("BEKO fiscal-map reconcile remapped=" + result.Remapped.ToString(CultureInfo.InvariantCulture)
                + " unchanged=" + result.Unchanged.ToString(CultureInfo.InvariantCulture)
                + " mixedVat=" + result.SkippedMixedVat.ToString(CultureInfo.InvariantCulture)
                + " noSection=" + result.SkippedNoMatchingSection.ToString(CultureInfo.InvariantCulture));
            return result;
        }
    }
}
