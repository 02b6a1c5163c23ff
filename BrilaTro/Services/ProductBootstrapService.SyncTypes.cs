/*
 * Pulls the product catalog from a cloud API into the local SQLite store, writes a diagnostic log
 * file for the run, and reports the outcome with product-group warnings.
 * ProductCatalogSyncService.SyncFromCloudAsync is the entry point: it first tries an incremental
 * product sync and falls back to a full catalog pull, and both paths then run related account,
 * go-live, customer and fiscal-mapping steps. ProductBootstrapResult carries counts and the
 * missing or ambiguous group names, and ProductGroupSyncAlert turns those names into one
 * user-facing warning, shown at most once per distinct set for background runs. The DTO classes
 * describe the JSON the sync endpoints send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Models;
using Microsoft.Data.Sqlite;

namespace BrilaTro.Services
{
    /// <summary>
    /// Appends timestamped sections to a single catalog-bootstrap log file under the user's local
    /// application data folder, and never lets a logging failure reach the caller.
    /// </summary>
    internal static class CatalogBootstrapFileLog
    {
        /// <summary>
        /// Serializes writers within this process, so concurrent sync steps do not interleave their
        /// text in the file.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// Recomputed on every access rather than cached, because the folder comes from the
        /// environment at call time.
        /// </summary>
        private static string LogFilePath
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "BrilaTro", "logs", "catalog-bootstrap.log");
            }
        }

        public static void AppendRunStart(string cloudBaseUrl, string tenantId, string firmaId, string sinceIso)
        {
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            // Starts with an empty line so each run's header stands apart from the previous run in
            // the same file.
            sb.AppendLine();
            sb.AppendLine("========== BOOTSTRAP START " + ts + " ==========");
            sb.AppendLine("CloudBaseUrl=" + (cloudBaseUrl ?? string.Empty));
            sb.AppendLine("TenantId=" + (tenantId ?? string.Empty));
            sb.AppendLine("FirmaId=" + (firmaId ?? string.Empty));
            // Fixed text describing the auth headers; no key or header value is written to the
            // log.
            sb.AppendLine("Auth=X-Api-Key + X-Tenant-Id + X-Firma-Id (firma API)");
            sb.AppendLine("Since(log)=" + (sinceIso ?? string.Empty));
            AppendRaw(sb.ToString());
        }

        public static void AppendLine(string line)
        {
            AppendRaw(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + line + Environment.NewLine);
        }

        /// <summary>
        /// Writes the URL, status code and response body as one block, so a failed request can be
        /// read back from the file in full.
        /// </summary>
        public static void AppendHttpError(string url, int statusCode, string body)
        {
            var sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | HTTP ERROR");
            sb.AppendLine("URL=" + (url ?? string.Empty));
            sb.AppendLine("StatusCode=" + statusCode.ToString(CultureInfo.InvariantCulture));
            string b = body ?? string.Empty;
            // Caps the body at 500000 characters so one huge error page cannot bloat the log;
            // longer bodies keep that prefix plus a truncation marker.
            if (b.Length > 500000)
            {
                b = b.Substring(0, 500000) + "\n… (truncated)";
            }

            sb.AppendLine("Body=" + b);
            AppendRaw(sb.ToString());
        }

        public static void AppendException(string title, Exception ex)
        {
            // A null exception writes nothing at all, not even the title.
            if (ex == null)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | EXCEPTION " + title);
            int i = 0;
            // Walks the InnerException chain, numbering each level from 0, so a wrapped failure
            // shows every cause and not just the outer message.
            for (Exception e = ex; e != null; e = e.InnerException, i++)
            {
                sb.AppendLine("[" + i.ToString(CultureInfo.InvariantCulture) + "] " + e.GetType().FullName + ": " + e.Message);
            }

            // Only the outermost exception's stack trace is written; inner exceptions contribute
            // their type and message only.
            sb.AppendLine("StackTrace=" + (ex.StackTrace ?? string.Empty));
            AppendRaw(sb.ToString());
        }

        /// <summary>
        /// Logs a JSON payload as one log line, cut to maxLen characters with an ellipsis added
        /// when it was longer.
        /// </summary>
        public static void AppendJsonSnippet(string label, string json, int maxLen)
        {
            string j = json ?? string.Empty;
            if (j.Length > maxLen)
            {
                j = j.Substring(0, maxLen) + "…";
            }

            // Carriage returns and newlines become spaces so the snippet stays on the single
            // timestamped line AppendLine writes.
            AppendLine(label + "=" + j.Replace("\r", " ").Replace("\n", " "));
        }

        /// <summary>
        /// Dumps every counter from a persist run, one line each, and then one line per product
        /// that was routed because its API category id was unknown.
        /// </summary>
        public static void AppendPersistSummary(CatalogPersistMetrics m)
        {
            if (m == null)
            {
                return;
            }

            AppendLine("SQLite categories inserted=" + m.CategoriesInserted.ToString(CultureInfo.InvariantCulture));
            // The extra PRODUCT_GROUP_SYNC line appears only when at least one category was
            // inserted, which makes inserted groups easy to search for.
            if (m.CategoriesInserted > 0)
            {
                AppendLine("PRODUCT_GROUP_SYNC INSERT_MISSING count=" + m.CategoriesInserted.ToString(CultureInfo.InvariantCulture));
            }
            AppendLine("SQLite categories updated=" + m.CategoriesUpdated.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite categories matchedByCloudId=" + m.CategoriesMatchedByCloudId.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite categories reconciledByName=" + m.CategoriesReconciledByName.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite categories missing=" + m.CategoriesMissing.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite categories ambiguous=" + m.CategoriesAmbiguous.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite categories skipped(empty id)=" + m.SkippedCategoriesEmptyId.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products inserted=" + m.ProductsInserted.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products updated=" + m.ProductsUpdated.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products skipped(unchanged)=" + m.ProductsSkippedUnchanged.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products skipped total=" + m.TotalProductsSkipped.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products skipped(empty productId)=" + m.SkippedProductsEmptyId.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products skipped(no real group)=" + m.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products routed(null API categoryId)=" + m.ProductsRoutedNullApiCategory.ToString(CultureInfo.InvariantCulture));
            AppendLine("SQLite products routed(unknown API categoryId)=" + m.ProductsRoutedUnknownApiCategory.ToString(CultureInfo.InvariantCulture));
            foreach (var row in m.UnknownCategoryRoutedRows)
            {
                AppendLine("ROUTED_UNKNOWN_CATEGORY productId=" + (row.ProductId ?? string.Empty)
                    + " productName=" + (row.ProductName ?? string.Empty).Replace("\r", " ").Replace("\n", " ")
                    + " categoryId=" + (row.CategoryId ?? string.Empty));
            }
        }

        /// <summary>
        /// Common sink for every other Append method; callers pass text that already holds its own
        /// line breaks.
        /// </summary>
        public static void AppendRaw(string text)
        {
            lock (FileLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // Creates the logs folder on first use; CreateDirectory does nothing if
                        // the folder already exists.
                        Directory.CreateDirectory(dir);
                    }

                    // Any failure here, from the folder or the write, is swallowed by the empty
                    // catch below, so logging can never break a sync.
                    SafeFileLogger.AppendText(LogFilePath, text, Encoding.UTF8);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Immutable outcome of a catalog sync; only the factory methods and MergeGroupWarnings set its
    /// properties.
    /// </summary>
    public sealed class ProductBootstrapResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public int CategoryCount { get; private set; }
        public int ProductCount { get; private set; }
        public int AlternativeBarcodeCount { get; private set; }
        public IReadOnlyList<string> MissingProductGroups { get; private set; }
        public IReadOnlyList<string> AmbiguousProductGroups { get; private set; }
        public string GroupSyncWarning { get; private set; }

        public static ProductBootstrapResult Ok(int categoryCount, int productCount)
        {
            return Ok(categoryCount, productCount, null);
        }

        /// <summary>
        /// Takes a snapshot of the metrics' group lists with ToList, so later changes to the
        /// metrics object do not alter this result.
        /// </summary>
        internal static ProductBootstrapResult Ok(int categoryCount, int productCount, CatalogPersistMetrics metrics)
        {
            IReadOnlyList<string> missing = metrics != null
                ? (IReadOnlyList<string>)metrics.MissingProductGroups.ToList()
                : Array.Empty<string>();
            IReadOnlyList<string> ambiguous = metrics != null
                ? (IReadOnlyList<string>)metrics.AmbiguousProductGroups.ToList()
                : Array.Empty<string>();
            // GroupSyncWarning is built from the same group lists, so it is empty when metrics is
            // null or both lists are empty.
            return new ProductBootstrapResult
            {
                Success = true,
                CategoryCount = categoryCount,
                ProductCount = productCount,
                AlternativeBarcodeCount = metrics != null ? metrics.AlternativeBarcodesSynced : 0,
                Message = string.Empty,
                MissingProductGroups = missing,
                AmbiguousProductGroups = ambiguous,
                GroupSyncWarning = ProductGroupSyncAlert.BuildMessage(
                    metrics != null ? metrics.MissingProductGroups : null,
                    metrics != null ? metrics.AmbiguousProductGroups : null)
            };
        }

        /// <summary>
        /// Failure results always have empty group lists and an empty warning; a null message is
        /// replaced by a fixed default text.
        /// </summary>
        public static ProductBootstrapResult Fail(string message)
        {
            return new ProductBootstrapResult
            {
                Success = false,
                Message = message ?? "Bilinmeyen hata.",
                MissingProductGroups = Array.Empty<string>(),
                AmbiguousProductGroups = Array.Empty<string>(),
                GroupSyncWarning = string.Empty
            };
        }

        /// <summary>
        /// Adds group names from a later metrics object, such as a category sync after the product
        /// sync, to this result and rebuilds the warning text.
        /// </summary>
        internal void MergeGroupWarnings(CatalogPersistMetrics metrics)
        {
            if (metrics == null)
            {
                return;
            }

            // Works on copies, so the lists this result exposed until now are not modified in
            // place.
            var missing = new List<string>(MissingProductGroups ?? Array.Empty<string>());
            var ambiguous = new List<string>(AmbiguousProductGroups ?? Array.Empty<string>());
            // Adds a name only if no entry already matches it ignoring case; for example, existing
            // Drinks plus incoming DRINKS and Bakery gives Drinks, Bakery, in that order.
            foreach (string x in metrics.MissingProductGroups)
            {
                bool dup = false;
                foreach (string mx in missing)
                {
                    if (string.Equals(mx, x, StringComparison.OrdinalIgnoreCase))
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                {
                    missing.Add(x);
                }
            }

            foreach (string x in metrics.AmbiguousProductGroups)
            {
                bool dup = false;
                foreach (string ax in ambiguous)
                {
                    if (string.Equals(ax, x, StringComparison.OrdinalIgnoreCase))
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                {
                    ambiguous.Add(x);
                }
            }

            MissingProductGroups = missing;
            AmbiguousProductGroups = ambiguous;
            // BuildMessage trims, de-duplicates and sorts again, so the warning text does not
            // depend on the merge order.
            GroupSyncWarning = ProductGroupSyncAlert.BuildMessage(missing, ambiguous);
        }
    }

    /// <summary>
    /// Generic JSON wrapper the sync endpoints use: a success flag, a message and an array of items
    /// of type T.
    /// </summary>
    [DataContract]
    internal sealed class PosSyncEnvelope<T>
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "data")]
        public T[] Data { get; set; }
    }

    /// <summary>
    /// A category record from the cloud; only members with DataMember attributes are read by the
    /// data contract serializer.
    /// </summary>
    [DataContract]
    internal sealed class CategoryChangeDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Code has no DataMember attribute, so deserialization leaves it null unless code sets it
        /// afterwards.
        /// </summary>
        public string Code { get; set; }

        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; }

        [DataMember(Name = "displayOrder")]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Like Code, not part of the data contract, so it stays null after deserialization.
        /// </summary>
        public int? FiscalSectionNo { get; set; }

        [DataMember(Name = "updatedAt")]
        public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// One product change record from the cloud, including price levels, VAT, stock, scale flags,
    /// alternative barcodes and a deleted flag.
    /// </summary>
    [DataContract]
    internal sealed class ProductChangeDto
    {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }

        [DataMember(Name = "productName")]
        public string ProductName { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "categoryId")]
        public string CategoryId { get; set; }

        [DataMember(Name = "salePrice")]
        public decimal SalePrice { get; set; }

        [DataMember(Name = "salePrice2")]
        public decimal SalePrice2 { get; set; }

        [DataMember(Name = "salePrice3")]
        public decimal SalePrice3 { get; set; }

        [DataMember(Name = "vatRate")]
        public decimal VatRate { get; set; }

        [DataMember(Name = "stockQuantity")]
        public decimal StockQuantity { get; set; }

        [DataMember(Name = "isActive")]
        public bool IsActive { get; set; }

        [DataMember(Name = "isScaleProduct")]
        public bool IsScaleProduct { get; set; }

        [DataMember(Name = "autoScaleEnabled")]
        public bool AutoScaleEnabled { get; set; }

        /// <summary>
        /// Unit, ImageUrl and ImageBytes carry no DataMember attribute, so the serializer does not
        /// fill them from the JSON.
        /// </summary>
        public string Unit { get; set; }

        [DataMember(Name = "alternativeBarcodes")]
        public List<PosSyncAlternativeBarcodeDto> AlternativeBarcodes { get; set; }

        [DataMember(Name = "isDeleted")]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "updatedAt")]
        public string UpdatedAt { get; set; }

        public string ImageUrl { get; set; }

        public byte[] ImageBytes { get; set; }
    }

    /// <summary>Ürün grubu eşleştirme uyarıları (Tanımlamalar &gt; Ürün Grupları yönlendirmesi).</summary>
    internal static class ProductGroupSyncAlert
    {
        /// <summary>
        /// Guards _lastShownSignature, since background syncs and the UI can both show warnings.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Signature of the last warning shown; static, so it lasts for the life of the process.
        /// </summary>
        private static string _lastShownSignature = string.Empty;

        /// <summary>
        /// Produces an empty string when there is nothing to report, a one-sentence message for
        /// exactly one missing or one ambiguous group, and otherwise a multi-line list.
        /// </summary>
        public static string BuildMessage(IEnumerable<string> missing, IEnumerable<string> ambiguous)
        {
            var missingNames = DistinctNames(missing);
            var ambiguousNames = DistinctNames(ambiguous);
            if (missingNames.Count == 0 && ambiguousNames.Count == 0)
            {
                return string.Empty;
            }

            // Example: missing ["Drinks"], ambiguous [] gives the short single-group sentence;
            // missing ["Drinks"] with ambiguous ["Bakery"] goes on to the combined list format.
            if (missingNames.Count == 1 && ambiguousNames.Count == 0)
            {
                return missingNames[0] + " ürün grubu bulunamadı. Lütfen Tanımlamalar > Ürün Grupları ekranından bu grubu ekleyin.";
            }

            if (missingNames.Count == 0 && ambiguousNames.Count == 1)
            {
                return ambiguousNames[0] + " için birden fazla ürün grubu bulundu. Lütfen Ürün Grupları ekranından kayıtları kontrol edin.";
            }

            // Combined format: a heading line, then a bullet section for each non-empty list, then
            // a closing instruction line.
            var sb = new StringBuilder();
            sb.AppendLine("Ürün senkronizasyonu tamamlanamadı.");
            if (missingNames.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Aşağıdaki ürün grupları yerel sistemde bulunamadı:");
                foreach (string name in missingNames)
                {
                    sb.AppendLine("• " + name);
                }
            }

            if (ambiguousNames.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Aşağıdaki ürün grupları için birden fazla yerel kayıt bulundu:");
                foreach (string name in ambiguousNames)
                {
                    sb.AppendLine("• " + name);
                }
            }

            sb.AppendLine();
            sb.Append("Lütfen Tanımlamalar > Ürün Grupları ekranından eksik grupları ekleyip / kayıtları kontrol edip senkronizasyonu tekrar çalıştırın.");
            return sb.ToString();
        }

        /// <summary>
        /// Identifies a warning by its cleaned, sorted names, so the same groups in another order
        /// or casing give the same signature.
        /// </summary>
        public static string Signature(IEnumerable<string> missing, IEnumerable<string> ambiguous)
        {
            var m = DistinctNames(missing);
            var a = DistinctNames(ambiguous);
            if (m.Count == 0 && a.Count == 0)
            {
                return string.Empty;
            }

            // Example: missing [" drinks", "Bakery"], ambiguous [] gives "M:Bakery|drinks#A:".
            return "M:" + string.Join("|", m) + "#A:" + string.Join("|", a);
        }

        /// <summary>
        /// Records a warning as already seen without showing it; an empty signature leaves the
        /// stored value unchanged.
        /// </summary>
        public static void RememberShown(IEnumerable<string> missing, IEnumerable<string> ambiguous)
        {
            string sig = Signature(missing, ambiguous);
            if (sig.Length == 0)
            {
                return;
            }

            lock (Gate)
            {
                _lastShownSignature = sig;
            }
        }

        /// <summary>Arka plan senk: aynı uyarıyı aynı oturumda sadece bir kez göster.</summary>
        public static void ShowBackground(IEnumerable<string> missing, IEnumerable<string> ambiguous)
        {
            string text = BuildMessage(missing, ambiguous);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The signature is computed outside the lock; only the compare-and-store must be
            // atomic.
            string sig = Signature(missing, ambiguous);
            lock (Gate)
            {
                // An identical set of names was already shown in this process, so a repeated
                // background sync stays silent.
                if (string.Equals(_lastShownSignature, sig, StringComparison.Ordinal))
                {
                    return;
                }

                _lastShownSignature = sig;
            }

            // Called outside the lock, so a modal dialog does not hold the gate while it is open.
            ShowOnUiThread(text);
        }

        /// <summary>Kullanıcı &quot;Kataloğu Çek&quot; ile başlattı — her zaman gösterilir.</summary>
        public static void ShowForeground(IWin32Window owner, IEnumerable<string> missing, IEnumerable<string> ambiguous)
        {
            string text = BuildMessage(missing, ambiguous);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Marks this set as shown, so a later background sync with the same groups will not
            // repeat it.
            RememberShown(missing, ambiguous);
            DevExpress.XtraEditors.XtraMessageBox.Show(owner, text, "Ürün grupları", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shows a warning from a possibly non-UI thread, using the first visible form with a
        /// handle as owner; every exception is swallowed.
        /// </summary>
        private static void ShowOnUiThread(string msg)
        {
            try
            {
                // Application.OpenForms is read from the calling thread, which may be a background
                // thread.
                Form target = null;
                foreach (Form f in Application.OpenForms)
                {
                    if (f != null && f.IsHandleCreated && f.Visible)
                    {
                        target = f;
                        break;
                    }
                }

                Action show = () =>
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        target,
                        msg,
                        "Ürün grupları",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                };
                // BeginInvoke posts the dialog to the form's UI thread without waiting for it; on
                // the UI thread itself the dialog is shown directly.
                if (target != null && target.InvokeRequired)
                {
                    target.BeginInvoke(show);
                }
                else if (target != null)
                {
                    show();
                }
                else
                {
                    // No suitable form is open, so the box is shown with no owner on the current
                    // thread.
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        msg,
                        "Ürün grupları",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleans a name list: trims, drops empty entries and a lone dash, keeps the first spelling
        /// of case-insensitive duplicates, and returns an empty list for null.
        /// </summary>
        private static List<string> DistinctNames(IEnumerable<string> names)
        {
            var list = new List<string>();
            if (names == null)
            {
                return list;
            }

            // Example: [" Drinks", "drinks", null, "Bakery"] keeps "Drinks" and "Bakery"; the sort
            // below then orders them Bakery, Drinks.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in names)
            {
                string t = (raw ?? string.Empty).Trim();
                if (t.Length == 0 || t == "—")
                {
                    continue;
                }

                if (seen.Add(t))
                {
                    list.Add(t);
                }
            }

            // Sorted with the current culture, so the order users see follows local alphabet rules
            // and signatures are stable.
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
    }

    /// <summary>
    /// Coordinates one full catalog refresh from the cloud, choosing between the incremental and
    /// the full path and running the related follow-up syncs.
    /// </summary>
    public sealed class ProductCatalogSyncService
    {
        private readonly AppSettingsService _settings;

        /// <summary>
        /// With no settings passed, a new AppSettingsService is created.
        /// </summary>
        public ProductCatalogSyncService(AppSettingsService settings = null)
        {
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// Evaluated on every access, so settings changed after construction are seen.
        /// </summary>
        public bool CanSync => PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings);

        public Task<ProductBootstrapResult> SyncFromCloudAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return SyncFromCloudAsync(false, cancellationToken);
        }

        /// <summary>fullCategoryReplaceIfEmpty (first connection): a full catalog pull with prune instead of the delta.</summary>
        public async Task<ProductBootstrapResult> SyncFromCloudAsync(bool fullCategoryReplaceIfEmpty, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Caller-requested full pull; the migration flags below can also force the full path
            // through the cleared cursor.
            bool forceFullSync = fullCategoryReplaceIfEmpty;
            if (!CanSync)
            {
                return ProductBootstrapResult.Fail("Bulut API ayarları eksik (CloudBaseUrl, ApiKey, TenantId, FirmaId).");
            }

            try
            {
                // Account and meal-voucher syncs run before the catalog; their failures are logged
                // to their own logs and do not stop the catalog sync.
                await new PosPosAccountSyncService(_settings)
                    .EnsureSyncedAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PosAccountSyncLog.Error("catalog-before " + ex.Message);
            }

            try
            {
                await new PosMealVoucherSyncService(_settings)
                    .EnsureSyncedAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MealVoucherSyncLog.Error("catalog-before " + ex.Message);
            }

            var incremental = new ProductIncrementalSyncService(_settings);
            // Each migration flag counts as done only when the stored value is exactly "1"; any
            // other value, or none, triggers a full catalog pull.
            bool pruneMigration = (_settings.GetValue("CatalogProductPruneV4", null) ?? string.Empty).Trim() != "1";
            bool unitPullMigration = (_settings.GetValue("CatalogUnitPullV1", null) ?? string.Empty).Trim() != "1";
            if (forceFullSync || pruneMigration || unitPullMigration)
            {
                // Clearing ProductsLastSyncUtc removes the incremental cursor, which
                // ShouldUseFullSync below is expected to treat as a reason for a full pull.
                _settings.Upsert("ProductsLastSyncUtc", string.Empty);
                _settings.Upsert("CatalogProductPruneV4", "1");
                CatalogBootstrapFileLog.AppendLine(
                    forceFullSync ? "forceFullSync: full catalog + prune" :
                    unitPullMigration ? "full catalog (unit pull)" : "full catalog (prune)");
            }

            // Incremental path: taken only when neither a forced run nor the incremental service
            // asks for a full sync.
            if (!forceFullSync && !incremental.ShouldUseFullSync())
            {
                var catInc = new CategoryIncrementalSyncService(_settings);
                try
                {
                    // Categories are synced before products so new groups exist locally first; a
                    // failure here is ignored and the product sync still runs.
                    await catInc.SyncAsync("before-product-incremental", cancellationToken).ConfigureAwait(false);
                }
                catch { }

                ProductBootstrapResult incResult = await incremental.SyncAsync("catalog-sync", cancellationToken).ConfigureAwait(false);
                // A protocol mismatch returns the failed result at once, with no fallback to the
                // full path.
                if (incResult != null && !incResult.Success &&
                    ProductChangeTrackingProtocol.IsProtocolMismatchMessage(incResult.Message))
                {
                    CatalogBootstrapFileLog.AppendLine("INCREMENTAL protocol mismatch — no timestamp fallback");
                    return incResult;
                }

                if (incResult != null && incResult.Success)
                {
                    // Adds group warnings found by the category sync to the product result.
                    incResult.MergeGroupWarnings(catInc.LastMetrics);
                    // Round-trip "o" format in UTC keeps the stored bootstrap time unambiguous.
                    string stamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    _settings.Upsert("CatalogLastBootstrapUtc", stamp);
                    _settings.Upsert("CatalogLastBootstrapStatus", "Success");
                    try
                    {
                        // Go-live purge failure is logged but does not change the successful
                        // result.
                        await new FirmGoLiveLocalSyncService(_settings)
                            .TryPurgeLocalSalesIfCloudGoLiveChangedAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        CatalogBootstrapFileLog.AppendException("GO-LIVE after incremental", ex);
                    }

                    await TrySyncCustomersAsync(cancellationToken).ConfigureAwait(false);
                    TryReconcileBekoFiscalMappings();
                    return incResult;
                }

                // Any other incremental failure, including a null result, falls through to the
                // full pull below.
                CatalogBootstrapFileLog.AppendLine("INCREMENTAL fallback to full sync");
            }

            System.Diagnostics.Stopwatch sw = SyncPerfLog.StartTimer();
            SyncPerfLog.CatalogPullStarted("full", "bootstrap");

            // A stored full-sync start cursor means an earlier full pull did not complete; it is
            // reused so the run resumes against the same cursor.
            string serverWatermark = (_settings.GetValue("ProductsFullSyncStartUtc", null) ?? string.Empty).Trim();
            string serverWatermarkNormalized;
            // The cursor is normalized when it parses as a UTC timestamp; a value that does not
            // parse is kept as stored.
            if (ProductIncrementalSyncService.TryNormalizeTimestampUtc(serverWatermark, out DateTime _, out serverWatermarkNormalized))
            {
                serverWatermark = serverWatermarkNormalized;
            }

            if (serverWatermark.Length == 0)
            {
                try
                {
                    // No stored cursor, so the server is asked for its current change-tracking
                    // cursor before the pull.
                    ProductChangeTrackingProbe probe =
                        await new ProductIncrementalSyncService(_settings).ProbeChangeTrackingAsync(cancellationToken).ConfigureAwait(false);
                    // The server answered but without a compatible cursor, so the full pull is
                    // refused instead of falling back to timestamps.
                    if (probe != null && probe.HttpOk && !probe.Compatible)
                    {
                        CatalogBootstrapFileLog.AppendLine("FULL probe protocol mismatch — no timestamp fallback");
                        return ProductBootstrapResult.Fail(
                            "Bulut API Change Tracking (nextChangeVersion) döndürmedi. Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin.");
                    }

                    // A probe that threw or returned a failed HTTP call leaves the cursor empty,
                    // and the full pull still runs without one.
                    if (probe != null && probe.Compatible)
                    {
                        serverWatermark = probe.Cursor;
                    }
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendLine("FULL cursor probe failed " + ex.Message);
                }

                if (!string.IsNullOrWhiteSpace(serverWatermark))
                {
                    string normalizedProbeCursor;
                    if (ProductIncrementalSyncService.TryNormalizeTimestampUtc(serverWatermark, out DateTime _, out normalizedProbeCursor))
                    {
                        serverWatermark = normalizedProbeCursor;
                    }

                    // Stored before the pull, so a later run that finds it takes the resume branch
                    // above.
                    _settings.Upsert("ProductsFullSyncStartUtc", serverWatermark);
                }
            }
            else
            {
                CatalogBootstrapFileLog.AppendLine("FULL resume watermark=" + serverWatermark);
            }

            // Captured before the pull, so CatalogLastBootstrapUtc records when this full run
            // started, on success and on failure.
            string nowIsoFull = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var svc = new ProductBootstrapService();
            // Full pull with a fixed early since-value, so the request covers the whole catalog.
            ProductBootstrapResult result = await svc.RunInitialCatalogAsync("2000-01-01T00:00:00", cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                // On success the incremental cursor becomes the one taken before the pull, not the
                // time the pull finished.
                if (!string.IsNullOrWhiteSpace(serverWatermark))
                {
                    string normalizedFullCursor;
                    if (ProductIncrementalSyncService.TryNormalizeTimestampUtc(serverWatermark, out DateTime _, out normalizedFullCursor))
                    {
                        serverWatermark = normalizedFullCursor;
                    }

                    _settings.Upsert("ProductsLastSyncUtc", serverWatermark);
                }
                else
                {
                    CatalogBootstrapFileLog.AppendLine("FULL cursor unchanged; server watermark missing");
                }

                // Clears the full-sync progress, which the resume branch above depends on.
                CatalogFullSyncProgress.Clear(_settings);

                // Category sync after the full product pull; its warnings are merged, and any
                // exception is ignored.
                try
                {
                    var catFull = new CategoryIncrementalSyncService(_settings);
                    await catFull.SyncAsync("full-bootstrap", cancellationToken).ConfigureAwait(false);
                    result.MergeGroupWarnings(catFull.LastMetrics);
                }
                catch { }
            }

            // Logs duration, the local Products row count and the pulled count for both success
            // and failure.
            SyncPerfLog.CatalogPullCompleted("full", sw.ElapsedMilliseconds, CountLocalProducts(), result.ProductCount, result.Success);

            _settings.Upsert("CatalogLastBootstrapUtc", nowIsoFull);
            _settings.Upsert("CatalogLastBootstrapStatus", result.Success ? "Success" : "Failed");
            // Follow-up steps run only after a successful full pull; each one logs its own failure
            // and does not change the result.
            if (result.Success)
            {
                try
                {
                    await new PosPosAccountSyncService(_settings)
                        .EnsureSyncedAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    PosAccountSyncLog.Error("catalog-after " + ex.Message);
                }

                try
                {
                    await new FirmGoLiveLocalSyncService(_settings)
                        .TryPurgeLocalSalesIfCloudGoLiveChangedAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("GO-LIVE after catalog", ex);
                }

                await TrySyncCustomersAsync(cancellationToken).ConfigureAwait(false);
                TryReconcileBekoFiscalMappings();
            }

            return result;
        }

        /// <summary>Katalog sync sonrası bölüm no yeniden çözümceleri — BEKO POS kuralı.</summary>
        private static void TryReconcileBekoFiscalMappings()
        {
            // Failures are logged to the bootstrap log and never reach the caller.
            try
            {
                FiscalSectionLocalMappingService.TryReconcileAfterCatalogSync();
            }
            catch (Exception ex)
            {
                CatalogBootstrapFileLog.AppendException("BEKO fiscal-map reconcile", ex);
            }
        }

        /// <summary>
        /// Customer sync after the catalog; a failure is written to the customer sync log only.
        /// </summary>
        private async Task TrySyncCustomersAsync(CancellationToken cancellationToken)
        {
            try
            {
                await new CustomerCatalogSyncService(_settings)
                    .SyncFromCloudAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CustomerSyncLog.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Row count of the local Products table for the performance log, or 0 when the query
        /// fails.
        /// </summary>
        private static int CountLocalProducts()
        {
            try
            {
                using (SqliteConnection c = LocalDbContext.CreateOpenConnection(null))
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM Products;";
                    // A null scalar is treated as 0 before the conversion.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
