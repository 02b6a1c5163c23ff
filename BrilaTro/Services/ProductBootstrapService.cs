/*
 * Copies the cloud product catalog into a local SQLite database and keeps it aligned by normalized
 * cloud id, with barcode and group-name matching as fallbacks for local rows not yet linked. A
 * full run fetches categories once, then walks product pages by cursor, commits each page in its
 * own transaction, and records the cursor and the ids seen so far so an interrupted run can
 * resume. After an incremental catch-up, a final pass deactivates local products and groups that
 * the cloud no longer lists. PersistCatalogWithMetrics is the write path for full pages, delta
 * batches and pruning, and returns counters that callers add together. A separate reconcile call
 * re-reads every page only to collect ids, then deactivates local products missing from that set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Cloud full sync: cursor-paginated products + categories with transactional local persist
    /// (CloudId upserts, aligned local categories).
    /// </summary>
    public sealed class ProductBootstrapService
    {
        /// <summary>
        /// Used when the caller passes a null or blank value; here it only reaches the run-start
        /// log, because product pages are requested by cursor alone.
        /// </summary>
        public const string InitialSinceIso = "2000-01-01T00:00:00";
        /// <summary>
        /// Cloud id of the local catch-all group. Groups with this CloudId, or with the catch-all
        /// name literal used in the queries below, are left out of name matching, never receive
        /// products through category routing, and are never deactivated by the category prune.
        /// </summary>
        public const string UncategorizedProductGroupCloudId = "__oblalia_uncategorized__";

        /// <summary>
        /// Holds the cloud credentials, the resume cursor ProductsFullSyncPageCursor, the catch-up
        /// start ProductsFullSyncStartUtc and the BootstrapCompleted flag. Each key is read or
        /// written through this one instance.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();

        /// <summary>
        /// The first failure returns a Fail result with a user-facing message and a "BOOTSTRAP
        /// FAILED" log line. Pages already committed stay in the database, and the stored cursor
        /// lets the next call resume. Success returns the number of API categories and the number
        /// of products across all pages, duplicates included.
        /// </summary>
        public async Task<ProductBootstrapResult> RunInitialCatalogAsync(string sinceIso = null, CancellationToken cancellationToken = default)
        {
            // A blank argument falls back to InitialSinceIso; any other value is trimmed. The
            // value is only logged.
            sinceIso = string.IsNullOrWhiteSpace(sinceIso) ? InitialSinceIso : sinceIso.Trim();
            // No HTTP request is made with an invalid config. The reason text comes from the first
            // check that failed in BuildConfig.
            var cfg = BuildConfig();
            if (!cfg.IsValid)
            {
                CatalogBootstrapFileLog.AppendLine("Config invalid: " + (cfg.ValidationError ?? "unknown"));
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                return ProductBootstrapResult.Fail(cfg.ValidationError ?? "Katalog ayarları eksik.");
            }

            // Logged before any request, so a failed run still shows which endpoint and tenant it
            // used.
            CatalogBootstrapFileLog.AppendRunStart(cfg.BaseUrl, cfg.TenantId, cfg.FirmaId, sinceIso);
            var baseUrl = cfg.BaseUrl.TrimEnd('/');
            // One timestamp for the whole run. Every mapped category gets it as UpdatedAt, so all
            // categories written by this run share the same value.
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            // A single client with a five-minute timeout serves the category request, every
            // product page and the parallel image downloads. It is disposed when the method
            // returns.
            using var http = CloudHttpClientFactory.Create(TimeSpan.FromMinutes(5), out var httpHandler);

            // Runs against the same category URL and handler before the real request. Nothing it
            // returns is read, so only an exception thrown from it would stop the run at this
            // point.
            await CloudTlsProbe.RunPreCategoryProbeAsync(
                http,
                httpHandler,
                baseUrl,
                baseUrl + "/api/product-categories",
                cfg.ApiKey,
                cfg.TenantId,
                cfg.FirmaId,
                cfg.DeviceCode,
                cancellationToken).ConfigureAwait(false);

            // Diagnostics are switched on only for this first request, so handler and request
            // details are logged once per run rather than once per page.
            string catJson;
            try
            {
                var catUrl = baseUrl + "/api/product-categories";
                catJson = await GetJsonAsync(http, httpHandler, catUrl, cfg, logDiagnostics: true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error goes both to the diagnostics log and to the bootstrap file log.
                // FormatHttpException flattens the inner exception chain into the returned
                // message.
                CloudHttpRequestDiagnostics.LogException("Category HTTP request", ex);
                CatalogBootstrapFileLog.AppendException("Category HTTP request", ex);
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                return ProductBootstrapResult.Fail("Kategori isteği başarısız: " + FormatHttpException(ex));
            }

            // A false result covers an empty body, a parse failure and a null envelope. The first
            // 1200 characters of the raw body are logged to help diagnose the problem.
            if (!TryDeserialize<CloudListResponseCategories>(catJson, "categories envelope", out var catResp) || catResp == null)
            {
                CatalogBootstrapFileLog.AppendJsonSnippet("categories raw (snippet)", catJson, 1200);
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                return ProductBootstrapResult.Fail("Kategori yanıtı çözümlenemedi.");
            }
            // A well-formed envelope with success=false is a refusal by the server. The server's
            // message is shown when present, otherwise a fixed text.
            if (!catResp.Success)
            {
                CatalogBootstrapFileLog.AppendLine("API categories success=false message=" + (catResp.Message ?? string.Empty));
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                return ProductBootstrapResult.Fail(string.IsNullOrWhiteSpace(catResp.Message) ? "Kategori senkronu reddedildi." : catResp.Message.Trim());
            }

            // Null entries are dropped and ids are normalized, so GUID case and braces do not
            // affect matching. Entries whose id is empty after normalization are removed.
            // DisplayOrder is always 0, and the fiscal section prefers FiscalSectionNo, falling
            // back to YazarkasaKisimNo.
            var categories = (catResp.Data ?? Array.Empty<CategoryApiDto>())
                .Where(x => x != null)
                .Select(x => new CategoryChangeDto
                {
                    Id = NormalizeCloudId(x.Id),
                    Name = x.Name ?? string.Empty,
                    Code = string.IsNullOrWhiteSpace(x.Code) ? null : x.Code.Trim(),
                    IsActive = x.IsActive,
                    DisplayOrder = 0,
                    FiscalSectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(x.FiscalSectionNo ?? x.YazarkasaKisimNo),
                    UpdatedAt = nowIso
                })
                .Where(x => x.Id.Length > 0)
                .ToArray();
            // Counts categories after filtering, so null entries and entries with empty ids are
            // not included.
            CatalogBootstrapFileLog.AppendLine("API category count=" + categories.Length.ToString(CultureInfo.InvariantCulture));

            // A non-empty stored cursor means an earlier run stopped after committing at least one
            // page. That run's last stored cursor is where this run resumes.
            string cursor = (_settings.GetValue("ProductsFullSyncPageCursor", null) ?? string.Empty).Trim();
            var seenCloudIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cursor.Length > 0)
            {
                // The final prune keeps only ids in the seen set. Resuming with an empty set would
                // lose the ids from pages before the cursor and deactivate those products, so the
                // run restarts from the first page instead.
                seenCloudIds = CatalogFullSyncProgress.LoadSeen();
                if (seenCloudIds.Count == 0)
                {
                    CatalogBootstrapFileLog.AppendLine("FULL resume sidecar missing; restart from first page");
                    cursor = string.Empty;
                    _settings.Upsert("ProductsFullSyncPageCursor", string.Empty);
                }
                else
                {
                    CatalogBootstrapFileLog.AppendLine(
                        "FULL resume cursor=" + cursor
                        + " seen=" + seenCloudIds.Count.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Collects the metrics from every page plus the final prune pass into the result
            // returned on success.
            var combined = new CatalogPersistMetrics();
            int totalProducts = 0;
            int pageCount = 0;
            // Categories are written only with the first page this run processes, including a
            // resumed one. Later pages then find their groups already committed when groupByCloud
            // is read.
            bool firstPage = true;
            while (true)
            {
                // Checked once per page. A cancel between pages leaves the stored cursor pointing
                // at the first page not yet processed.
                cancellationToken.ThrowIfCancellationRequested();
                // An empty cursor requests the first page.
                var pageUrl = ProductCatalogPaging.BuildFullCatalogUrl(baseUrl, limit: ProductCatalogPaging.DefaultPageSize, cursor: cursor);

                string prodJson;
                try
                {
                    // Throws on any non-success status. The message carries the status code and up
                    // to 800 characters of the body.
                    prodJson = await GetJsonAsync(http, httpHandler, pageUrl, cfg, logDiagnostics: false, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("Products HTTP request", ex);
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                    return ProductBootstrapResult.Fail("Ürün isteği başarısız: " + FormatHttpException(ex));
                }

                // The same validation as for categories. A bad page stops the run before anything
                // from it is written.
                if (!TryDeserialize<CloudListResponseProducts>(prodJson, "products envelope", out var prodResp) || prodResp == null)
                {
                    CatalogBootstrapFileLog.AppendJsonSnippet("products raw (snippet)", prodJson, 1200);
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                    return ProductBootstrapResult.Fail("Ürün yanıtı çözümlenemedi.");
                }
                if (!prodResp.Success)
                {
                    CatalogBootstrapFileLog.AppendLine("API products success=false message=" + (prodResp.Message ?? string.Empty));
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                    return ProductBootstrapResult.Fail(string.IsNullOrWhiteSpace(prodResp.Message) ? "Ürün senkronu reddedildi." : prodResp.Message.Trim());
                }

                // Null entries are dropped and the rest are mapped. Products whose normalized id
                // is empty are removed here, so they never reach the persist step or its empty-id
                // counter.
                var pageProducts = (prodResp.Data ?? Array.Empty<ProductApiDto>())
                    .Where(x => x != null)
                    .Select(MapProductChangeDto)
                    .Where(x => x.ProductId.Length > 0)
                    .ToArray();

                // These counters include ids repeated across pages. The unique count comes from
                // seenCloudIds.
                pageCount++;
                totalProducts += pageProducts.Length;
                CatalogBootstrapFileLog.AppendLine(
                    "API product page=" + pageCount.ToString(CultureInfo.InvariantCulture)
                    + " count=" + pageProducts.Length.ToString(CultureInfo.InvariantCulture)
                    + " hasMore=" + prodResp.HasMore.ToString()
                    + " cursor=" + (prodResp.NextCursor ?? string.Empty));

                // Fills missing image bytes from the per-product image endpoint. Any failure,
                // including a cancellation, is only logged, and the page is persisted with the
                // bytes it has.
                try
                {
                    await EnrichProductImageBytesAsync(http, cfg, pageProducts, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("Product image bytes download", ex);
                }

                CatalogPersistMetrics pageMetrics;
                try
                {
                    // Each page commits its own transaction. A failure on page N leaves pages 1 to
                    // N-1 written and the cursor still at page N.
                    var pageCategories = firstPage ? categories : Array.Empty<CategoryChangeDto>();
                    // Prune is off while paging. Deactivating anything is only valid once every
                    // page has been seen.
                    pageMetrics = PersistCatalogWithMetrics(pageCategories, pageProducts, false);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("SQLite persist", ex);
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                    return ProductBootstrapResult.Fail("Yerel veritabanına yazılamadı: " + ex.Message);
                }

                AddPersistMetrics(combined, pageMetrics);

                // HashSet.Add returns false for ids already recorded, so only new ids go to the
                // sidecar. For example, with page ids {A, B} and {A} already seen, newSeen is [B].
                var newSeen = new List<string>(pageProducts.Length);
                foreach (var p in pageProducts)
                {
                    if (p != null && p.ProductId.Length > 0 && seenCloudIds.Add(p.ProductId))
                        newSeen.Add(p.ProductId);
                }

                // The sidecar is written before the cursor advances. If the write fails, the run
                // stops, and the next run fetches this page again.
                try
                {
                    CatalogFullSyncProgress.AppendSeen(newSeen);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("FULL seen sidecar", ex);
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                    return ProductBootstrapResult.Fail("Sayfa devam dosyası yazılamadı.");
                }

                // From here on, pages are persisted without categories.
                firstPage = false;

                // The loop ends when the response reports no further page or has no usable next
                // cursor.
                if (!ProductCatalogPaging.HasAnotherPage(prodResp.HasMore, prodResp.NextCursor))
                    break;

                // Trimmed, and compared without regard to case. A cursor that does not change
                // would fetch the same page forever, so the run fails and skips the prune.
                var next = prodResp.NextCursor.Trim();
                if (string.Equals(next, cursor, StringComparison.OrdinalIgnoreCase))
                {
                    CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED cursor stalled");
                    return ProductBootstrapResult.Fail("Ürün sayfalama ilerlemedi; katalog temizliği yapılmadı.");
                }

                cursor = next;
                // The new cursor is stored only after the page, its seen ids and the stall check
                // are done. A resumed run therefore starts at the first page not fully recorded.
                _settings.Upsert("ProductsFullSyncPageCursor", cursor);
            }

            // Read as an empty string when the setting is missing, and passed on unchanged.
            var catchUpSince = (_settings.GetValue("ProductsFullSyncStartUtc", null) ?? string.Empty).Trim();
            CatalogBootstrapFileLog.AppendLine("FULL keyset done; catch-up since=" + catchUpSince);
            // Applies changes made in the cloud while the pages were being read. This must succeed
            // before the prune; otherwise a product added during paging could be missing from the
            // keep set.
            var catchUp = await new ProductIncrementalSyncService(_settings)
                .CatchUpDuringFullCatalogAsync(catchUpSince, cancellationToken).ConfigureAwait(false);
            if (catchUp == null || !catchUp.Success)
            {
                CatalogBootstrapFileLog.AppendLine("FULL catch-up failed; prune skipped");
                // The catch-up's own failure result is returned when it has one. The cursor and
                // sidecar are not cleared, so the next run resumes.
                return catchUp ?? ProductBootstrapResult.Fail("Artımlı yakalama tamamlanmadı; katalog temizliği yapılmadı.");
            }

            // Merges the full sidecar contents back into the keep set, so the prune keeps every id
            // stored there, not only the ones this process added.
            foreach (var seenId in CatalogFullSyncProgress.LoadSeen())
                seenCloudIds.Add(seenId);

            CatalogPersistMetrics metrics;
            try
            {
                // The categories are passed again so the category-level prune runs against the
                // full API list. The category counters in the combined metrics therefore include
                // both the first-page pass and this pass.
                var pruneMetrics = PersistCatalogWithMetrics(categories, Array.Empty<ProductChangeDto>(), true, seenCloudIds);
                AddPersistMetrics(combined, pruneMetrics);
                metrics = combined;
            }
            catch (Exception ex)
            {
                CatalogBootstrapFileLog.AppendException("SQLite persist prune", ex);
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP FAILED");
                return ProductBootstrapResult.Fail("Yerel veritabanına yazılamadı: " + ex.Message);
            }

            // Clears resume state only after the prune has committed, so a failed prune leaves the
            // run resumable.
            CatalogFullSyncProgress.Clear(_settings);
            CatalogBootstrapFileLog.AppendPersistSummary(metrics);
            CatalogBootstrapFileLog.AppendLine(
                "FULL pages=" + pageCount.ToString(CultureInfo.InvariantCulture)
                + " products=" + totalProducts.ToString(CultureInfo.InvariantCulture)
                + " unique=" + seenCloudIds.Count.ToString(CultureInfo.InvariantCulture));
            // Set even when some products were skipped. Only the log line below tells the two
            // outcomes apart.
            _settings.Upsert("BootstrapCompleted", "1");

            // The skip total comes from the metrics object. The log also breaks out the empty-id
            // and no-group counts.
            if (metrics.TotalProductsSkipped > 0)
            {
                CatalogBootstrapFileLog.AppendLine(
                    "BOOTSTRAP COMPLETED WITH SKIPS skipped="
                    + metrics.TotalProductsSkipped.ToString(CultureInfo.InvariantCulture)
                    + " emptyProductId=" + metrics.SkippedProductsEmptyId.ToString(CultureInfo.InvariantCulture)
                    + " nonpersistable=" + metrics.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture));
            }
            else
                CatalogBootstrapFileLog.AppendLine("BOOTSTRAP SUCCESS");
            // Counts API categories after filtering and products across all pages, duplicates
            // included.
            return ProductBootstrapResult.Ok(categories.Length, totalProducts, metrics);
        }

        /// <summary>Delta urunleri katalogla; prune yapmaz.</summary>
        internal CatalogPersistMetrics ApplyProductChangesOnly(IReadOnlyList<ProductChangeDto> products)
        {
            // A null or empty batch returns zeroed metrics without opening the database. A
            // non-empty batch still goes through duplicate-barcode deactivation and the
            // uncategorized-group relocation in the shared write path.
            if (products == null || products.Count == 0)
                return new CatalogPersistMetrics();

            // No categories are passed and prune is off, so only products are inserted, updated or
            // deactivated.
            return PersistCatalogWithMetrics(
                Array.Empty<CategoryChangeDto>(),
                products,
                pruneMissingCloudProducts: false);
        }

        /// <summary>Cloud'da olmayan ürünleri yerelde pasifleştirir.</summary>
        internal CatalogPersistMetrics PruneMissingCloudProducts(ISet<string> keepCloudIds)
        {
            // With no categories, the persist takes its early-commit branch: products outside
            // keepCloudIds are deactivated and groups are never deactivated. A null set falls back
            // to the empty cloudSeen of this call, which deactivates every active cloud-bound
            // product.
            return PersistCatalogWithMetrics(
                Array.Empty<CategoryChangeDto>(),
                Array.Empty<ProductChangeDto>(),
                pruneMissingCloudProducts: true,
                pruneKeepCloudIds: keepCloudIds);
        }

        /// <summary>
        /// Adds the counters field by field into target; a null on either side does nothing. The
        /// per-call row lists filled by NoteAmbiguousGroup and UnknownCategoryRoutedRows are not
        /// merged.
        /// </summary>
        private static void AddPersistMetrics(CatalogPersistMetrics target, CatalogPersistMetrics add)
        {
            if (target == null || add == null)
                return;

            target.CategoriesInserted += add.CategoriesInserted;
            target.CategoriesUpdated += add.CategoriesUpdated;
            target.CategoriesMatchedByCloudId += add.CategoriesMatchedByCloudId;
            target.CategoriesReconciledByName += add.CategoriesReconciledByName;
            target.CategoriesMissing += add.CategoriesMissing;
            target.CategoriesAmbiguous += add.CategoriesAmbiguous;
            target.SkippedCategoriesEmptyId += add.SkippedCategoriesEmptyId;
            target.ProductsInserted += add.ProductsInserted;
            target.ProductsUpdated += add.ProductsUpdated;
            target.ProductsSkippedUnchanged += add.ProductsSkippedUnchanged;
            target.ProductsSkippedNoGroup += add.ProductsSkippedNoGroup;
            target.AlternativeBarcodesSynced += add.AlternativeBarcodesSynced;
            target.SkippedProductsEmptyId += add.SkippedProductsEmptyId;
            target.ProductsDeferred += add.ProductsDeferred;
            target.ProductsRoutedNullApiCategory += add.ProductsRoutedNullApiCategory;
            target.ProductsRoutedUnknownApiCategory += add.ProductsRoutedUnknownApiCategory;
            // Keeps the earlier deferred timestamp. For example, target 10:00 and add 09:30 give
            // 09:30, and a target with no value takes add's value.
            if (add.OldestDeferredCloudUtc.HasValue
                && (!target.OldestDeferredCloudUtc.HasValue
                    || add.OldestDeferredCloudUtc.Value < target.OldestDeferredCloudUtc.Value))
                target.OldestDeferredCloudUtc = add.OldestDeferredCloudUtc;
        }

        /// <summary>
        /// Cloud aktif urun kumesine gore yerelde kalan urunleri pasiflestirir.
        /// Urun sayisi bagimsiz, katalog sayfalamasiyla calisir.
        /// </summary>
        public async Task<int> ReconcileActiveProductsWithCloudAsync(CancellationToken cancellationToken = default)
        {
            // Returns 0 without logging when the config is invalid, the same result as "nothing
            // deactivated".
            var cfg = BuildConfig();
            if (!cfg.IsValid)
                return 0;

            // Collects every normalized id the cloud lists, compared without regard to case. The
            // prune then runs only if paging reached its end.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cursor = string.Empty;
            var pages = 0;
            var reconcileOk = false;

            try
            {
                // Shorter timeout than the full bootstrap, because only ids are read and image
                // downloads are not needed.
                using var http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(90), out var httpHandler);
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Walks the same paged endpoint as the bootstrap, starting from an empty
                    // cursor, so the set always covers the whole catalog.
                    var url = ProductCatalogPaging.BuildFullCatalogUrl(cfg.BaseUrl, ProductCatalogPaging.DefaultPageSize, cursor);
                    var json = await GetJsonAsync(http, httpHandler, url, cfg, false, cancellationToken).ConfigureAwait(false);
                    // Any bad page ends the reconcile without pruning. A partial keep set would
                    // deactivate products on the pages that were never read.
                    if (!TryDeserialize<CloudListResponseProducts>(json, "reconcile products", out var resp) || resp == null || !resp.Success)
                    {
                        CatalogBootstrapFileLog.AppendLine("RECONCILE skipped: products API success=false");
                        return 0;
                    }

                    // Every listed id is kept whatever its IsActive flag, and null entries are
                    // skipped.
                    foreach (var p in resp.Data ?? Array.Empty<ProductApiDto>())
                    {
                        var id = NormalizeCloudId(p?.Id);
                        if (id.Length > 0)
                            keep.Add(id);
                    }

                    pages++;
                    if (!ProductCatalogPaging.HasAnotherPage(resp.HasMore, resp.NextCursor))
                    {
                        reconcileOk = true;
                        break;
                    }

                    var next = resp.NextCursor.Trim();
                    // A cursor that does not change would loop forever, so the reconcile is
                    // abandoned with no changes.
                    if (string.Equals(next, cursor, StringComparison.OrdinalIgnoreCase))
                    {
                        CatalogBootstrapFileLog.AppendLine("RECONCILE skipped: cursor stalled");
                        return 0;
                    }

                    cursor = next;
                }
            }
            catch (Exception ex)
            {
                // ThrowIfCancellationRequested throws inside this try, so a cancellation is also
                // logged here and returns 0 instead of propagating.
                CatalogBootstrapFileLog.AppendException("Reconcile products HTTP", ex);
                return 0;
            }

            if (!reconcileOk)
            {
                CatalogBootstrapFileLog.AppendLine("RECONCILE skipped: paging incomplete");
                return 0;
            }

            var metrics = new CatalogPersistMetrics();
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            // A separate connection and transaction that touches only products; groups and
            // categories are left alone.
            using (var cn = LocalDbContext.CreateOpenConnection("CatalogBootstrap.ReconcilePrune"))
            using (SqliteDiagLog.BeginWriterScope("CatalogBootstrap.ReconcilePrune", "cn#" + cn.GetHashCode().ToString("X")))
            using (var tx = cn.BeginTransaction())
            {
                // Every product with a CloudId outside keep is set inactive. Rows without a
                // CloudId are never affected.
                PruneLocalProductsNotInCloud(cn, tx, keep, nowIso, metrics);
                tx.Commit();
            }

            CatalogBootstrapFileLog.AppendLine(
                "RECONCILE prune deactivated=" + metrics.ProductsUpdated.ToString(CultureInfo.InvariantCulture)
                + " cloudKeep=" + keep.Count.ToString(CultureInfo.InvariantCulture));

            // The prune adds one to ProductsUpdated per row it deactivates, so this is the number
            // of products deactivated.
            return metrics.ProductsUpdated;
        }

        /// <summary>Delta kategorileri katalogla; prune yapilmaz.</summary>
        internal CatalogPersistMetrics ApplyCategoryChangesOnly(IReadOnlyList<CategoryChangeDto> categories)
        {
            // A null or empty batch returns zeroed metrics without opening the database. Otherwise
            // only groups are written and prune stays off.
            if (categories == null || categories.Count == 0)
                return new CatalogPersistMetrics();

            return PersistCatalogWithMetrics(categories, Array.Empty<ProductChangeDto>(), pruneMissingCloudProducts: false);
        }

        /// <summary>
        /// Links one cloud category to a local group, trying in order: a group already holding its
        /// CloudId, then a single group with the same name, then a new insert. Ambiguous names and
        /// nameless categories are counted and left unlinked, so their products later fall to the
        /// unmatched group.
        /// </summary>
        private static void PersistLocalGroupFromCloud(
            SqliteConnection cn,
            SqliteTransaction tx,
            CategoryChangeDto c,
            string nowIso,
            CatalogPersistMetrics metrics)
        {
            // Categories with no usable id are counted and skipped, because nothing could link
            // them later.
            var cloud = NormalizeCloudId(c?.Id);
            if (cloud.Length == 0)
            {
                metrics.SkippedCategoriesEmptyId++;
                return;
            }

            // A blank name becomes "—". The name-matching branch below treats that placeholder as
            // "no name".
            var name = string.IsNullOrWhiteSpace(c.Name) ? "—" : c.Name.Trim();
            // The system catch-all category is never created or updated from the cloud.
            if (ProductGroupLocalService.IsSystemUncategorized(cloud, name))
                return;

            // 1) CloudId ile mevcut yerel grup
            var localId = cn.QuerySingleOrDefault<long?>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(CloudId,''))) = lower(@CloudId)
LIMIT 1;", new { CloudId = cloud }, tx);

            // The log label for the shared UPDATE at the end. The missing, ambiguous and insert
            // outcomes log and return on their own. The CloudId query above compares trimmed,
            // lowercased values, so a stored id that differs only by ASCII case or surrounding
            // spaces still matches.
            string decision;
            if (localId.HasValue)
            {
                decision = "MATCH_BY_CLOUDID";
                metrics.CategoriesMatchedByCloudId++;
            }
            else
            {
                // 2) Aynı isimli yerel grup -> bağla (CloudId yaz, Id koru)
                if (name.Length == 0 || string.Equals(name, "—", StringComparison.Ordinal))
                {
                    // Because of the placeholder substitution above, only "—" reaches this branch
                    // in practice. No group is created, so the category stays counted as missing.
                    metrics.CategoriesMissing++;
                    LogProductGroupDecision("MISSING_PRODUCT_GROUP", name, cloud, null);
                    return;
                }

                // Matching by name lets an existing local group adopt the cloud id while keeping
                // its Id, so products already pointing at it stay attached.
                var matches = FindLocalGroupIdsByName(cn, tx, name);
                if (matches.Count == 1)
                {
                    // The UPDATE below writes the CloudId onto this group. From then on, later
                    // runs match it by CloudId.
                    localId = matches[0];
                    decision = "RECONCILE_BY_NAME";
                    metrics.CategoriesReconciledByName++;
                }
                else if (matches.Count > 1)
                {
                    // With two or more same-named groups, none is chosen. The name is recorded on
                    // the metrics and no CloudId is written.
                    metrics.CategoriesAmbiguous++;
                    metrics.NoteAmbiguousGroup(name);
                    LogProductGroupDecision("AMBIGUOUS_PRODUCT_GROUP", name, cloud, null);
                    return;
                }
                else
                {
                    // A negative DisplayOrder is clamped to 0. Full-sync categories always arrive
                    // with 0.
                    var order = c.DisplayOrder < 0 ? 0 : c.DisplayOrder;
                    // New groups start with VatRate 0. last_insert_rowid() runs in the same
                    // statement batch on this connection, so it returns this group's Id for the
                    // log.
                    var insertedId = cn.ExecuteScalar<long>(@"
INSERT INTO ProductGroups (CloudId, Name, Code, IsActive, DisplayOrder, FiscalSectionNo, VatRate, UpdatedAt)
VALUES (@CloudId, @Name, @Code, @IsActive, @DisplayOrder, @FiscalSectionNo, @VatRate, @UpdatedAt);
SELECT last_insert_rowid();", new
                    {
                        CloudId = cloud,
                        Name = name,
                        Code = string.IsNullOrWhiteSpace(c.Code) ? null : c.Code.Trim(),
                        IsActive = c.IsActive ? 1 : 0,
                        DisplayOrder = order,
                        FiscalSectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(c.FiscalSectionNo),
                        VatRate = 0.0,
                        UpdatedAt = CoalesceIso(c.UpdatedAt, nowIso)
                    }, tx);
                    metrics.CategoriesInserted++;
                    LogProductGroupDecision("INSERT_MISSING_PRODUCT_GROUP", name, cloud, insertedId);
                    return;
                }
            }

            // Counted for both CloudId matches and name reconciliations. DisplayOrder,
            // FiscalSectionNo and VatRate are not in the UPDATE, so values set locally for them
            // survive every sync.
            metrics.CategoriesUpdated++;
            LogProductGroupDecision(decision, name, cloud, localId);
            cn.Execute(@"
UPDATE ProductGroups SET
  CloudId = @CloudId,
  Name = @Name,
  Code = @Code,
  IsActive = @IsActive,
  UpdatedAt = @UpdatedAt
WHERE Id = @Id;", new
            {
                CloudId = cloud,
                Name = name,
                Code = string.IsNullOrWhiteSpace(c.Code) ? null : c.Code.Trim(),
                IsActive = c.IsActive ? 1 : 0,
                UpdatedAt = CoalesceIso(c.UpdatedAt, nowIso),
                Id = localId.Value
            }, tx);
        }

        /// <summary>
        /// Returns the Ids of non-catch-all groups whose name matches. The SQL pass finds exact
        /// matches after trim and SQLite lower(), which folds only ASCII letters. If that finds
        /// nothing, every candidate is compared in .NET using Turkish casing rules.
        /// </summary>
        private static List<long> FindLocalGroupIdsByName(SqliteConnection cn, SqliteTransaction tx, string name)
        {
            // Ordered by Id, so the single-match case in the caller is deterministic.
            var exact = cn.Query<long>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) = lower(@Name)
  AND lower(trim(COALESCE(Name,''))) != lower(@UncatName)
  AND lower(trim(COALESCE(CloudId,''))) != lower(@UncatCloud)
ORDER BY Id;", new
            {
                Name = name,
                UncatName = "Kategorisiz",
                UncatCloud = UncategorizedProductGroupCloudId
            }, tx).ToList();

            if (exact.Count > 0)
                return exact;

            // For example, local "İÇECEK" and cloud "içecek" miss in SQL, because lower() leaves İ
            // and Ç unchanged. The tr-TR comparison in ProductGroupNamesMatch then treats them as
            // equal.
            var userGroups = cn.Query<GroupNameIdRow>(@"
SELECT Id, Name FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) != lower(@UncatName)
  AND lower(trim(COALESCE(CloudId,''))) != lower(@UncatCloud);",
                new { UncatName = "Kategorisiz", UncatCloud = UncategorizedProductGroupCloudId }, tx);

            var matched = new List<long>();
            foreach (var row in userGroups)
            {
                // Null rows and names that fail the comparison are skipped; more than one match is
                // left for the caller to report as ambiguous.
                if (row == null || !ProductGroupNamesMatch(row.Name, name))
                    continue;
                matched.Add(row.Id);
            }
            return matched;
        }

        /// <summary>
        /// A blank name on either side never matches, so nameless groups cannot be linked by name.
        /// </summary>
        private static bool ProductGroupNamesMatch(string left, string right)
        {
            var a = (left ?? string.Empty).Trim();
            var b = (right ?? string.Empty).Trim();
            // The ordinal ignore-case check covers ordinary Latin text. The tr-TR check also pairs
            // dotted and dotless i forms that invariant casing keeps apart.
            if (a.Length == 0 || b.Length == 0)
                return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                return true;

            return string.Compare(a, b, CultureInfo.GetCultureInfo("tr-TR"), CompareOptions.IgnoreCase) == 0;
        }

        /// <summary>
        /// Writes one log line per category decision, with "-" when there is no local Id.
        /// </summary>
        private static void LogProductGroupDecision(string decision, string name, string cloudId, long? localId)
        {
            CatalogBootstrapFileLog.AppendLine(
                "PRODUCT_GROUP_SYNC " + (decision ?? string.Empty)
                + " name=" + (name ?? string.Empty)
                + " cloudId=" + (cloudId ?? string.Empty)
                + " localId=" + (localId.HasValue ? localId.Value.ToString(CultureInfo.InvariantCulture) : "-"));
        }
        /// <summary>
        /// Opens one connection and one transaction, writes the categories, then upserts products.
        /// It deduplicates active barcodes when products were given, optionally prunes products and
        /// groups, relocates the catch-all groups' products and commits. Any exception disposes the
        /// transaction without committing, so nothing from the call is kept.
        /// </summary>
        private CatalogPersistMetrics PersistCatalogWithMetrics(
            IReadOnlyList<CategoryChangeDto> categories,
            IReadOnlyList<ProductChangeDto> products,
            bool pruneMissingCloudProducts,
            ISet<string> pruneKeepCloudIds = null)
        {
            // Runs on every call, before the connection used for the transaction is opened.
            LocalDbInitializer.EnsureCatalogCloudIdIndexesBestEffort();

            // Null lists are treated as empty, so callers may pass either.
            categories ??= Array.Empty<CategoryChangeDto>();
            products ??= Array.Empty<ProductChangeDto>();
            var metrics = new CatalogPersistMetrics();
            var nowIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Ids of non-deleted incoming products. This becomes the keep set when pruning is
            // requested without an explicit set.
            var cloudSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Set when any incoming product carries a unit. The CatalogUnitPullV1 setting is
            // written only after a successful commit.
            var catalogUnitPullPending = false;
            // Loaded before the transaction. Products listed here keep their local stock instead
            // of taking the cloud figure.
            var recoveryPendingByCloudId = PendingSaleStockGuard.LoadPendingQtyByCloudProductId();

            using var cn = LocalDbContext.CreateOpenConnection("CatalogBootstrap.PersistCatalog");
            using (SqliteDiagLog.BeginWriterScope(
                       "CatalogBootstrap.PersistCatalog cats=" + (categories?.Count ?? 0).ToString() + " products=" + (products?.Count ?? 0).ToString(),
                       "cn#" + cn.GetHashCode().ToString("X")))
            using (var tx = cn.BeginTransaction())
            {
                // Categories go first so groups inserted or linked here appear in the groupByCloud
                // map read next.
                foreach (var c in categories)
                    PersistLocalGroupFromCloud(cn, tx, c, nowIso, metrics);

                // Maps each normalized group CloudId to its group Id. When several groups share a
                // key, the first row the query returns wins.
                var groupByCloud =
                    cn.Query<(string CloudId, long Id)>(@"
SELECT CloudId, Id FROM ProductGroups
WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0;",
                        transaction: tx)
                        .Select(x => new { Key = NormalizeCloudId(x.CloudId), x.Id })
                        .Where(x => x.Key.Length > 0)
                        .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

                // Ids of the catch-all groups. Category routing never lands on them, so a cloud
                // category bound to one of these sends its products to the unmatched group.
                var uncategorizedGroupIds = new HashSet<long>(
                    cn.Query<long>(@"
SELECT Id FROM ProductGroups
WHERE lower(trim(COALESCE(Name,''))) = lower(@Name)
   OR lower(trim(COALESCE(CloudId,''))) = lower(@CloudId);",
                        new { Name = "Kategorisiz", CloudId = UncategorizedProductGroupCloudId },
                        tx));

                // productByCloud holds a snapshot of each cloud-bound row, first row winning.
                // productByBarcode indexes only rows with no CloudId, keyed by the trimmed
                // lowercase barcode, so a row bound to one cloud product is never claimed by
                // another product's barcode.
                var productByCloud = new Dictionary<string, LocalProductSnap>(StringComparer.OrdinalIgnoreCase);
                var productByBarcode = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in cn.Query<LocalProductSnap>(@"
SELECT Id,
       COALESCE(CloudId,'') AS CloudId,
       COALESCE(ProductGroupId,0) AS ProductGroupId,
       COALESCE(Barcode,'') AS Barcode,
       COALESCE(Code,'') AS Code,
       COALESCE(Name,'') AS Name,
       COALESCE(Unit,'') AS Unit,
       COALESCE(Price,0) AS Price,
       COALESCE(Price2,0) AS Price2,
       COALESCE(Price3,0) AS Price3,
       COALESCE(VatRate,0) AS VatRate,
       COALESCE(StockQuantity,0) AS StockQuantity,
       COALESCE(ImageUrl,'') AS ImageUrl,
       COALESCE(IsActive,1) AS IsActive,
       COALESCE(IsScaleProduct,0) AS IsScaleProduct,
       COALESCE(AutoScaleEnabled,0) AS AutoScaleEnabled,
       COALESCE(UpdatedAt,'') AS UpdatedAt
FROM Products;",
                             transaction: tx))
                {
                    // Keys are normalized the same way as incoming ids, so the lookups below match
                    // across GUID formatting differences.
                    var ck = NormalizeCloudId(row.CloudId);
                    if (ck.Length > 0)
                    {
                        if (!productByCloud.ContainsKey(ck))
                            productByCloud[ck] = row;
                    }
                    else
                    {
                        var bk = (row.Barcode ?? string.Empty).Trim().ToLowerInvariant();
                        if (bk.Length > 0 && !productByBarcode.ContainsKey(bk))
                            productByBarcode[bk] = row.Id;
                    }
                }

                // Local product ids with queued outbound changes in Pending or Failed status.
                // Cloud data must not overwrite these rows until their changes are sent.
                var pendingSaleProductIds = new HashSet<long>();
                foreach (var entityId in cn.Query<string>(@"
SELECT EntityId FROM SyncQueue
WHERE EntityType='Product' AND Status IN ('Pending','Failed');",
                         transaction: tx))
                {
                    // Only positive integer EntityIds count; anything else in the column is
                    // ignored.
                    if (long.TryParse((entityId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
                        && pid > 0)
                        pendingSaleProductIds.Add(pid);
                }

                // Three commands are prepared once and reused for every product. Their parameters
                // are created once and rebound per row by BindProductWriteParams.
                using (var updWithId = cn.CreateCommand())
                using (var updNoId = cn.CreateCommand())
                using (var insCmd = cn.CreateCommand())
                {
                    updWithId.Transaction = tx;
                    updNoId.Transaction = tx;
                    insCmd.Transaction = tx;

                    // Writes ImageBlob together with the other columns. A null Unit, Price2 or
                    // Price3 keeps the stored value through COALESCE.
                    updWithId.CommandText = @"
UPDATE Products SET
  CloudId = @CloudId,
  ProductGroupId = @ProductGroupId,
  Barcode = @Barcode,
  Code = @Code,
  Name = @Name,
  Unit = COALESCE(@Unit, Unit),
  Price = @Price,
  Price2 = COALESCE(@Price2, Price2),
  Price3 = COALESCE(@Price3, Price3),
  VatRate = @VatRate,
  StockQuantity = @StockQuantity,
  ImageUrl = @ImageUrl,
  ImageBlob = @ImageBlob,
  IsActive = @IsActive,
  IsScaleProduct = @IsScaleProduct,
  AutoScaleEnabled = @AutoScaleEnabled,
  UpdatedAt = @UpdatedAt
WHERE Id = @LocalId;";
                    AddProductWriteParams(updWithId, includeLocalId: true, includeBlob: true);

                    // The same update without ImageBlob, so the stored image bytes are left
                    // exactly as they are.
                    updNoId.CommandText = @"
UPDATE Products SET
  CloudId = @CloudId,
  ProductGroupId = @ProductGroupId,
  Barcode = @Barcode,
  Code = @Code,
  Name = @Name,
  Unit = COALESCE(@Unit, Unit),
  Price = @Price,
  Price2 = COALESCE(@Price2, Price2),
  Price3 = COALESCE(@Price3, Price3),
  VatRate = @VatRate,
  StockQuantity = @StockQuantity,
  ImageUrl = @ImageUrl,
  IsActive = @IsActive,
  IsScaleProduct = @IsScaleProduct,
  AutoScaleEnabled = @AutoScaleEnabled,
  UpdatedAt = @UpdatedAt
WHERE Id = @LocalId;";
                    AddProductWriteParams(updNoId, includeLocalId: true, includeBlob: false);

                    // A null Unit defaults to 'Adet' and null Price2/Price3 to 0. The calls in
                    // this method always pass both prices, so in practice only the Unit default
                    // takes effect.
                    insCmd.CommandText = @"
INSERT INTO Products (CloudId, ProductGroupId, Barcode, Code, Name, Unit, Price, Price2, Price3, VatRate, StockQuantity, ImageUrl, ImageBlob, IsActive, IsScaleProduct, AutoScaleEnabled, UpdatedAt)
VALUES (@CloudId, @ProductGroupId, @Barcode, @Code, @Name, COALESCE(@Unit, 'Adet'), @Price, COALESCE(@Price2, 0), COALESCE(@Price3, 0), @VatRate, @StockQuantity, @ImageUrl, @ImageBlob, @IsActive, @IsScaleProduct, @AutoScaleEnabled, @UpdatedAt);";
                    AddProductWriteParams(insCmd, includeLocalId: false, includeBlob: true);

                    foreach (var p in products)
                    {
                        // Defensive for delta callers; full-sync pages were already filtered for
                        // empty ids.
                        var productCloudId = NormalizeCloudId(p?.ProductId);
                        if (productCloudId.Length == 0)
                        {
                            metrics.SkippedProductsEmptyId++;
                            continue;
                        }

                        // A deleted product is only deactivated, never removed. The UPDATE matches
                        // rows whose stored CloudId equals the normalized id exactly, because
                        // SQLite's = is case-sensitive by default.
                        if (p.IsDeleted)
                        {
                            long? deletedLocalId = null;
                            if (productByCloud.TryGetValue(productCloudId, out var dCloud))
                                deletedLocalId = dCloud.Id;

                            var rows = cn.Execute(@"
UPDATE Products SET IsActive = 0, UpdatedAt = @UpdatedAt
WHERE CloudId = @CloudId AND COALESCE(IsActive, 1) != 0;",
                                new
                                {
                                    CloudId = productCloudId,
                                    UpdatedAt = CoalesceIso(p.UpdatedAt, nowIso)
                                },
                                transaction: tx);
                            // Counted once per deleted product, however many rows the UPDATE
                            // changed.
                            if (rows > 0)
                                metrics.ProductsUpdated++;

                            // Alternate barcodes are removed only for the row found in the map.
                            // That row is then dropped from the map, so later lookups in this call
                            // no longer see it.
                            if (deletedLocalId.HasValue)
                            {
                                cn.Execute("DELETE FROM ProductAlternativeBarcodes WHERE ProductId = @pid;",
                                    new { pid = deletedLocalId.Value },
                                    transaction: tx);
                                productByCloud.Remove(productCloudId);
                            }

                            continue;
                        }

                        // Recorded before any skip below, so a product left unchanged or deferred
                        // is still kept by a prune that uses cloudSeen.
                        cloudSeen.Add(productCloudId);

                        LocalProductSnap existing = null;
                        long? localId = null;
                        // A CloudId match supplies a snapshot. Only this case allows the timestamp
                        // check and the unchanged-skip further down.
                        if (productByCloud.TryGetValue(productCloudId, out existing))
                            localId = existing.Id;
                        else
                        {
                            var bk = (p.Barcode ?? string.Empty).Trim().ToLowerInvariant();
                            // A barcode match claims a legacy row with no CloudId. With no
                            // snapshot, the row is always written, which stamps the CloudId onto
                            // it.
                            if (bk.Length > 0 && productByBarcode.TryGetValue(bk, out var fromBarcodeId))
                            {
                                localId = fromBarcodeId;
                                existing = null;
                            }
                        }

                        // Products with queued outbound changes are not touched. The skip is
                        // counted as unchanged and the cloud timestamp is passed to NoteDeferred.
                        if (localId.HasValue && pendingSaleProductIds.Contains(localId.Value))
                        {
                            CatalogBootstrapFileLog.AppendLine(
                                "PRODUCT_SYNC SKIP_PENDING_OUTBOUND productId=" + productCloudId
                                + " localId=" + localId.Value.ToString(CultureInfo.InvariantCulture));
                            metrics.ProductsSkippedUnchanged++;
                            metrics.NoteDeferred(p.UpdatedAt);
                            continue;
                        }

                        // A change older than the local row (a later local edit) does not revert it.
                        if (existing != null
                            && DateTime.TryParse(p.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var cloudUtc)
                            && DateTime.TryParse(existing.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var localUtc)
                            && cloudUtc < localUtc)
                        {
                            // Both timestamps are read as UTC when they carry no offset. For
                            // example, cloud 10:00Z against local 10:05Z skips the write. If
                            // either value fails to parse, the product is written.
                            metrics.ProductsSkippedUnchanged++;
                            continue;
                        }

                        // A category resolves to a group only through a positive CloudId match
                        // that is not one of the catch-all groups.
                        var incomingCategoryId = NormalizeCloudId(p?.CategoryId);
                        long? groupId = null;
                        if (incomingCategoryId.Length > 0 && groupByCloud.TryGetValue(incomingCategoryId, out var gid) && gid > 0
                            && !uncategorizedGroupIds.Contains(gid))
                            groupId = gid;

                        // Distinguishes products sent with no category from products whose
                        // category has no local group. Only the first 80 of the latter are kept as
                        // sample rows.
                        if (!groupId.HasValue || groupId.Value <= 0)
                        {
                            if (incomingCategoryId.Length == 0)
                                metrics.ProductsRoutedNullApiCategory++;
                            else
                            {
                                metrics.ProductsRoutedUnknownApiCategory++;
                                if (metrics.UnknownCategoryRoutedRows.Count < 80)
                                {
                                    metrics.UnknownCategoryRoutedRows.Add(new SkippedProductRow
                                    {
                                        ProductId = productCloudId,
                                        ProductName = p.ProductName ?? string.Empty,
                                        CategoryId = incomingCategoryId
                                    });
                                }
                            }

                            // Returns a positive group Id or throws. A throw escapes this method
                            // and rolls back the whole transaction.
                            groupId = RequireUnmatchedGroup(cn, tx, uncategorizedGroupIds, productCloudId, p.ProductName, incomingCategoryId);
                        }

                        if (!groupId.HasValue || groupId.Value <= 0)
                            groupId = RequireUnmatchedGroup(cn, tx, uncategorizedGroupIds, productCloudId, p.ProductName, incomingCategoryId);

                        // Blank names become "—" and blank barcodes are stored as NULL.
                        var name = string.IsNullOrWhiteSpace(p.ProductName) ? "—" : p.ProductName.Trim();
                        var barcode = string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode.Trim();
                        var code = string.IsNullOrWhiteSpace(p.Code) ? null : p.Code.Trim();
                        // A blank incoming code keeps the local code. The snapshot is checked
                        // first; a barcode-matched row has no snapshot, so its code is read from
                        // the database.
                        if (code == null && existing != null && !string.IsNullOrWhiteSpace(existing.Code))
                            code = existing.Code.Trim();
                        if (code == null && localId.HasValue)
                        {
                            var existingCode = cn.ExecuteScalar<string>(
                                "SELECT Code FROM Products WHERE Id = @id LIMIT 1;",
                                new { id = localId.Value },
                                transaction: tx);
                            if (!string.IsNullOrWhiteSpace(existingCode))
                                code = existingCode.Trim();
                        }

                        // The cloud timestamp is stored when present, otherwise the time of this
                        // call.
                        var updAt = CoalesceIso(p.UpdatedAt, nowIso);
                        var imageUrl = string.IsNullOrWhiteSpace(p.ImageUrl) ? null : p.ImageUrl.Trim();
                        var isActive = p.IsActive ? 1 : 0;
                        var isScale = p.IsScaleProduct ? 1 : 0;
                        // Auto-scale is stored only for scale products. For example,
                        // IsScaleProduct false with AutoScaleEnabled true stores 0.
                        var isAutoScale = p.IsScaleProduct && p.AutoScaleEnabled ? 1 : 0;
                        // The cloud decimals are converted to double to match the REAL columns and
                        // the snapshot fields.
                        var price = (double)p.SalePrice;
                        var price2 = (double)p.SalePrice2;
                        var price3 = (double)p.SalePrice3;
                        var vat = (double)p.VatRate;
                        var stock = (double)p.StockQuantity;
                        // With pending sale quantities, the local stock is kept, but only when a
                        // snapshot exists; barcode-matched rows take the cloud stock.
                        if (PendingSaleStockGuard.HasPending(recoveryPendingByCloudId, productCloudId) && existing != null)
                            stock = existing.StockQuantity;
                        var incomingBytes = p.ImageBytes != null && p.ImageBytes.Length > 0;
                        var normalizedUnit = string.IsNullOrWhiteSpace(p.Unit) ? null : p.Unit.Trim();
                        // Counts as changed only when a non-blank unit differs from the stored
                        // one, ignoring case. With no snapshot, any non-blank unit counts as
                        // changed.
                        var unitChanged = normalizedUnit != null
                            && !string.Equals(
                                (existing?.Unit ?? string.Empty).Trim(),
                                normalizedUnit,
                                StringComparison.OrdinalIgnoreCase);
                        // Set for any non-blank unit, changed or not.
                        if (normalizedUnit != null)
                            catalogUnitPullPending = true;

                        // Skips the write only when a snapshot exists, no image bytes arrived and
                        // every compared field matches. Doubles are equal within 1e-7, so 12.5 and
                        // 12.50000001 match. A blank incoming unit counts as unchanged, because
                        // the update would keep the stored unit anyway.
                        if (existing != null
                            && !incomingBytes
                            && !unitChanged
                            && existing.ProductGroupId == groupId.Value
                            && string.Equals((existing.Barcode ?? string.Empty).Trim(), barcode ?? string.Empty, StringComparison.Ordinal)
                            && string.Equals((existing.Code ?? string.Empty).Trim(), code ?? string.Empty, StringComparison.Ordinal)
                            && string.Equals((existing.Name ?? string.Empty).Trim(), name, StringComparison.Ordinal)
                            && Math.Abs(existing.Price - price) < 1e-7
                            && Math.Abs(existing.Price2 - price2) < 1e-7
                            && Math.Abs(existing.Price3 - price3) < 1e-7
                            && Math.Abs(existing.VatRate - vat) < 1e-7
                            && Math.Abs(existing.StockQuantity - stock) < 1e-7
                            && string.Equals((existing.ImageUrl ?? string.Empty).Trim(), imageUrl ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                            && existing.IsActive == isActive
                            && existing.IsScaleProduct == isScale
                            && existing.AutoScaleEnabled == isAutoScale)
                        {
                            // Alternate barcodes are still replaced for unchanged rows, since they
                            // are not part of the comparison above.
                            if (p.AlternativeBarcodes != null && localId.HasValue)
                                metrics.AlternativeBarcodesSynced += SyncAlternativeBarcodesForProduct(
                                    cn, tx, localId.Value, productCloudId, p.AlternativeBarcodes, updAt);
                            metrics.ProductsSkippedUnchanged++;
                            continue;
                        }

                        // Counted before the write, and decided only by whether a local row was
                        // found.
                        if (localId.HasValue)
                            metrics.ProductsUpdated++;
                        else
                            metrics.ProductsInserted++;

                        if (localId.HasValue)
                        {
                            // Incoming bytes always replace the stored blob.
                            if (incomingBytes)
                            {
                                BindProductWriteParams(updWithId, productCloudId, groupId.Value, barcode, code, name, normalizedUnit, price, vat, stock, imageUrl, p.ImageBytes,
                                    isActive, isScale, isAutoScale, updAt, localId, price2, price3);
                                updWithId.ExecuteNonQuery();
                            }
                            else if ((existing != null
                                    && string.Equals((existing.ImageUrl ?? string.Empty).Trim(), imageUrl ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                                || string.IsNullOrWhiteSpace(imageUrl))
                            {
                                // The URL matches the stored one, or no URL arrived. The update
                                // leaves out ImageBlob, so the existing image bytes survive a
                                // payload without bytes.
                                BindProductWriteParams(updNoId, productCloudId, groupId.Value, barcode, code, name, normalizedUnit, price, vat, stock, imageUrl, null,
                                    isActive, isScale, isAutoScale, updAt, localId, price2, price3);
                                updNoId.ExecuteNonQuery();
                            }
                            else
                            {
                                // The URL changed but no bytes came, so a NULL blob is written.
                                // This keeps the old URL's image from being shown for the new one.
                                BindProductWriteParams(updWithId, productCloudId, groupId.Value, barcode, code, name, normalizedUnit, price, vat, stock, imageUrl, null,
                                    isActive, isScale, isAutoScale, updAt, localId, price2, price3);
                                updWithId.ExecuteNonQuery();
                            }

                            // A null list leaves the stored alternates alone; an empty list
                            // deletes them all.
                            if (p.AlternativeBarcodes != null)
                                metrics.AlternativeBarcodesSynced += SyncAlternativeBarcodesForProduct(
                                    cn, tx, localId.Value, productCloudId, p.AlternativeBarcodes, updAt);

                            // Refreshes the snapshot so a later entry with the same id in this
                            // call is compared against what was just written. Code and Unit are
                            // left unset in it.
                            productByCloud[productCloudId] = new LocalProductSnap
                            {
                                Id = localId.Value,
                                CloudId = productCloudId,
                                ProductGroupId = groupId.Value,
                                Barcode = barcode ?? string.Empty,
                                Name = name,
                                Price = price,
                                Price2 = price2,
                                Price3 = price3,
                                VatRate = vat,
                                StockQuantity = stock,
                                ImageUrl = imageUrl ?? string.Empty,
                                IsActive = isActive,
                                IsScaleProduct = isScale,
                                AutoScaleEnabled = isAutoScale,
                                UpdatedAt = updAt
                            };
                        }
                        else
                        {
                            // Image bytes are stored only when they arrived; otherwise the blob is
                            // NULL.
                            BindProductWriteParams(insCmd, productCloudId, groupId.Value, barcode, code, name, normalizedUnit, price, vat, stock, imageUrl,
                                incomingBytes ? p.ImageBytes : null,
                                isActive, isScale, isAutoScale, updAt, null, price2, price3);
                            insCmd.ExecuteNonQuery();
                            // Read on the same connection right after the insert, so it returns
                            // this product's Id for the alternate barcodes and the snapshot.
                            var newId = cn.ExecuteScalar<long>("SELECT last_insert_rowid();", transaction: tx);
                            if (p.AlternativeBarcodes != null)
                                metrics.AlternativeBarcodesSynced += SyncAlternativeBarcodesForProduct(
                                    cn, tx, newId, productCloudId, p.AlternativeBarcodes, updAt);
                            productByCloud[productCloudId] = new LocalProductSnap
                            {
                                Id = newId,
                                CloudId = productCloudId,
                                ProductGroupId = groupId.Value,
                                Barcode = barcode ?? string.Empty,
                                Name = name,
                                Price = price,
                                Price2 = price2,
                                Price3 = price3,
                                VatRate = vat,
                                StockQuantity = stock,
                                ImageUrl = imageUrl ?? string.Empty,
                                IsActive = isActive,
                                IsScaleProduct = isScale,
                                AutoScaleEnabled = isAutoScale,
                                UpdatedAt = updAt
                            };
                        }
                    }
                }

                // Runs only when products were passed, and checks every active product in the
                // table, not just this batch.
                if (products.Count > 0)
                    DeactivateDuplicateBarcodeProducts(cn, tx, nowIso, metrics);

                if (pruneMissingCloudProducts)
                {
                    // An explicit HashSet is used as it is, with its own comparer. Any other set
                    // is copied without regard to case. With no set, this call's cloudSeen is
                    // used.
                    var keepSet = pruneKeepCloudIds as HashSet<string> ?? (pruneKeepCloudIds != null ? new HashSet<string>(pruneKeepCloudIds, StringComparer.OrdinalIgnoreCase) : cloudSeen);
                    PruneLocalProductsNotInCloud(cn, tx, keepSet, nowIso, metrics);

                    // With no categories, the group prune is skipped entirely. An empty category
                    // list therefore never deactivates every group.
                    if (categories.Count == 0)
                    {
                        ProductGroupLocalService.RelocateUncategorizedProductsAndRemoveGroups(cn, tx);
                        // Committed here because this branch returns early. The setting is written
                        // only after the commit succeeds.
                        tx.Commit();
                        if (catalogUnitPullPending)
                            new AppSettingsService().Upsert("CatalogUnitPullV1", "1");
                        return metrics;
                    }

                    // Normalized so stored and incoming ids compare the same way the group map
                    // does.
                    var apiGroupCloudIds = new HashSet<string>(categories
                        .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id))
                        .Select(c => NormalizeCloudId(c.Id)), StringComparer.OrdinalIgnoreCase);

                    // Active groups bound to a cloud id, leaving out the catch-all group by exact
                    // CloudId.
                    var localGroupRows = cn.Query<string>(@"
SELECT CloudId FROM ProductGroups
WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
  AND CloudId != @Uncategorized
  AND COALESCE(IsActive, 1) != 0;",
                        new { Uncategorized = UncategorizedProductGroupCloudId },
                        transaction: tx).ToList();

                    var groupsDeactivated = 0;
                    foreach (var gCloud in localGroupRows)
                    {
                        // A group absent from the API list is set inactive, and counted as a
                        // category update.
                        var gk = NormalizeCloudId(gCloud);
                        if (gk.Length == 0 || apiGroupCloudIds.Contains(gk))
                            continue;

                        // Uses the trimmed stored value in the WHERE clause, so the match does not
                        // depend on normalization.
                        cn.Execute(@"
UPDATE ProductGroups SET IsActive = 0, UpdatedAt = @UpdatedAt
WHERE CloudId = @CloudId;",
                            new { CloudId = gCloud.Trim(), UpdatedAt = nowIso },
                            transaction: tx);
                        metrics.CategoriesUpdated++;
                        groupsDeactivated++;
                    }

                    CatalogBootstrapFileLog.AppendLine(
                        "PRUNE missing cloud categories: localActive="
                        + localGroupRows.Count.ToString(CultureInfo.InvariantCulture)
                        + " cloudKeep=" + apiGroupCloudIds.Count.ToString(CultureInfo.InvariantCulture)
                        + " deactivated=" + groupsDeactivated.ToString(CultureInfo.InvariantCulture));
                }

                // Runs on every call after all writes, so catch-all groups are emptied and removed
                // inside the same transaction.
                ProductGroupLocalService.RelocateUncategorizedProductsAndRemoveGroups(cn, tx);

                tx.Commit();
                // Written after the commit and outside the transaction, so the flag is set only
                // when the data is saved.
                if (catalogUnitPullPending)
                    new AppSettingsService().Upsert("CatalogUnitPullV1", "1");
            }

            return metrics;
        }

        private static void DeactivateDuplicateBarcodeProducts(
            SqliteConnection cn,
            SqliteTransaction tx,
            string nowIso,
            CatalogPersistMetrics metrics)
        {
            // Barcode keys, trimmed and lowercased, held by more than one active product anywhere
            // in the table.
            var dupBarcodes = cn.Query<string>(@"
SELECT lower(trim(Barcode)) AS BarcodeKey
FROM Products
WHERE COALESCE(IsActive, 1) != 0
  AND trim(COALESCE(Barcode, '')) != ''
GROUP BY lower(trim(Barcode))
HAVING COUNT(*) > 1;",
                transaction: tx).ToList();

            var deactivated = 0;
            foreach (var bc in dupBarcodes)
            {
                if (string.IsNullOrWhiteSpace(bc))
                    continue;
                // For each key, one product stays active: rows with a CloudId come first, then the
                // lowest Id. For example, Ids 5 (no cloud id), 9 and 12 (both with cloud ids) keep
                // 9 and deactivate 5 and 12.
                var rows = cn.Query<(long Id, string CloudId)>(@"
SELECT Id, COALESCE(CloudId, '') AS CloudId
FROM Products
WHERE lower(trim(COALESCE(Barcode, ''))) = @bc
  AND COALESCE(IsActive, 1) != 0
ORDER BY CASE WHEN trim(COALESCE(CloudId, '')) != '' THEN 0 ELSE 1 END, Id;",
                    new { bc = bc.Trim() },
                    transaction: tx).ToList();
                if (rows.Count < 2)
                    continue;
                // Index 0 is the product that stays active; every later row is deactivated.
                for (var i = 1; i < rows.Count; i++)
                {
                    cn.Execute(@"
UPDATE Products SET IsActive = 0, UpdatedAt = @UpdatedAt
WHERE Id = @Id;",
                        new { Id = rows[i].Id, UpdatedAt = nowIso },
                        transaction: tx);
                    metrics.ProductsUpdated++;
                    deactivated++;
                }
            }

            if (deactivated > 0)
            {
                CatalogBootstrapFileLog.AppendLine(
                    "DEDUPE barcode duplicates deactivated=" + deactivated.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Replaces all alternate barcodes of one local product: deletes the existing rows, then
        /// inserts the incoming list. Barcodes are trimmed and deduplicated without regard to case,
        /// the first one winning. Returns the number of rows inserted.
        /// </summary>
        private static int SyncAlternativeBarcodesForProduct(
            SqliteConnection cn,
            SqliteTransaction tx,
            long localProductId,
            string cloudProductId,
            List<PosSyncAlternativeBarcodeDto> barcodes,
            string updatedAt)
        {
            // A null list returns before the delete, so the stored alternates are kept.
            if (localProductId <= 0 || barcodes == null)
                return 0;

            // Deletion comes first, so an empty list clears the product's alternates.
            cn.Execute("DELETE FROM ProductAlternativeBarcodes WHERE ProductId = @pid;",
                new { pid = localProductId },
                transaction: tx);

            if (barcodes.Count == 0)
                return 0;

            var synced = 0;
            using (var insCmd = cn.CreateCommand())
            {
                insCmd.Transaction = tx;
                insCmd.CommandText = @"
INSERT INTO ProductAlternativeBarcodes (ProductId, CloudProductId, Barcode, Unit, Multiplier, IsActive, UpdatedAt)
VALUES (@ProductId, @CloudProductId, @Barcode, @Unit, @Multiplier, @IsActive, @UpdatedAt);";
                var pPid = insCmd.Parameters.Add("@ProductId", SqliteType.Integer);
                var pCloud = insCmd.Parameters.Add("@CloudProductId", SqliteType.Text);
                var pBc = insCmd.Parameters.Add("@Barcode", SqliteType.Text);
                var pUnit = insCmd.Parameters.Add("@Unit", SqliteType.Text);
                var pMul = insCmd.Parameters.Add("@Multiplier", SqliteType.Real);
                var pAct = insCmd.Parameters.Add("@IsActive", SqliteType.Integer);
                var pUpd = insCmd.Parameters.Add("@UpdatedAt", SqliteType.Text);

                // For example, ["123", " 123", "abc", null] inserts "123" and "abc" and returns 2.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ab in barcodes)
                {
                    if (ab == null || string.IsNullOrWhiteSpace(ab.Barcode))
                        continue;
                    var bc = ab.Barcode.Trim();
                    if (!seen.Add(bc))
                        continue;

                    pPid.Value = localProductId;
                    // The cloud product id is stored NULL when missing.
                    pCloud.Value = cloudProductId ?? (object)DBNull.Value;
                    pBc.Value = bc;
                    // A blank unit defaults to "Adet", matching the product insert default.
                    pUnit.Value = string.IsNullOrWhiteSpace(ab.Unit) ? "Adet" : ab.Unit.Trim();
                    // A zero or negative multiplier becomes 1.
                    pMul.Value = (double)(ab.Multiplier > 0 ? ab.Multiplier : 1m);
                    pAct.Value = ab.IsActive ? 1 : 0;
                    pUpd.Value = updatedAt ?? string.Empty;
                    insCmd.ExecuteNonQuery();
                    synced++;
                }
            }

            return synced;
        }
        private static void AddProductWriteParams(SqliteCommand cmd, bool includeLocalId, bool includeBlob)
        {
            if (includeLocalId)
                cmd.Parameters.Add("@LocalId", SqliteType.Integer);
            cmd.Parameters.Add("@CloudId", SqliteType.Text);
            cmd.Parameters.Add("@ProductGroupId", SqliteType.Integer);
            cmd.Parameters.Add("@Barcode", SqliteType.Text);
            cmd.Parameters.Add("@Code", SqliteType.Text);
            cmd.Parameters.Add("@Name", SqliteType.Text);
            cmd.Parameters.Add("@Unit", SqliteType.Text);
            cmd.Parameters.Add("@Price", SqliteType.Real);
            cmd.Parameters.Add("@Price2", SqliteType.Real);
            cmd.Parameters.Add("@Price3", SqliteType.Real);
            cmd.Parameters.Add("@VatRate", SqliteType.Real);
            cmd.Parameters.Add("@StockQuantity", SqliteType.Real);
            cmd.Parameters.Add("@ImageUrl", SqliteType.Text);
            if (includeBlob)
                cmd.Parameters.Add("@ImageBlob", SqliteType.Blob);
            cmd.Parameters.Add("@IsActive", SqliteType.Integer);
            cmd.Parameters.Add("@IsScaleProduct", SqliteType.Integer);
            cmd.Parameters.Add("@AutoScaleEnabled", SqliteType.Integer);
            cmd.Parameters.Add("@UpdatedAt", SqliteType.Text);
        }

        /// <summary>
        /// Price2/Price3 optional; null keeps the local values on update.
        /// </summary>
        private static void BindProductWriteParams(
            SqliteCommand cmd,
            string cloudId,
            long productGroupId,
            string barcode,
            string code,
            string name,
            string unit,
            double price,
            double vat,
            double stock,
            string imageUrl,
            byte[] imageBlob,
            int isActive,
            int isScale,
            int isAutoScale,
            string updatedAt,
            long? localId,
            double? price2 = null,
            double? price3 = null)
        {
            // Because the commands are reused across rows, every parameter except @LocalId is
            // overwritten on each call. @LocalId is set only when an id is given.
            if (localId.HasValue && cmd.Parameters.Contains("@LocalId"))
                cmd.Parameters["@LocalId"].Value = localId.Value;
            // Null strings become DBNull, because a plain null parameter value is not accepted as
            // SQL NULL.
            cmd.Parameters["@CloudId"].Value = (object)cloudId ?? DBNull.Value;
            cmd.Parameters["@ProductGroupId"].Value = productGroupId;
            cmd.Parameters["@Barcode"].Value = (object)barcode ?? DBNull.Value;
            cmd.Parameters["@Code"].Value = string.IsNullOrWhiteSpace(code) ? (object)DBNull.Value : code.Trim();
            // The name column is never given NULL; a missing name becomes "—".
            cmd.Parameters["@Name"].Value = name ?? "—";
            // A blank unit binds NULL, so the update's COALESCE keeps the stored unit and the
            // insert falls back to 'Adet'.
            cmd.Parameters["@Unit"].Value = string.IsNullOrWhiteSpace(unit) ? (object)DBNull.Value : unit.Trim();
            cmd.Parameters["@Price"].Value = price;
            if (cmd.Parameters.Contains("@Price2"))
                cmd.Parameters["@Price2"].Value = price2.HasValue ? (object)price2.Value : DBNull.Value;
            if (cmd.Parameters.Contains("@Price3"))
                cmd.Parameters["@Price3"].Value = price3.HasValue ? (object)price3.Value : DBNull.Value;
            cmd.Parameters["@VatRate"].Value = vat;
            cmd.Parameters["@StockQuantity"].Value = stock;
            cmd.Parameters["@ImageUrl"].Value = (object)imageUrl ?? DBNull.Value;
            if (cmd.Parameters.Contains("@ImageBlob"))
                cmd.Parameters["@ImageBlob"].Value = (object)imageBlob ?? DBNull.Value;
            cmd.Parameters["@IsActive"].Value = isActive;
            cmd.Parameters["@IsScaleProduct"].Value = isScale;
            cmd.Parameters["@AutoScaleEnabled"].Value = isAutoScale;
            cmd.Parameters["@UpdatedAt"].Value = updatedAt ?? string.Empty;
        }

        /// <summary>
        /// Looks up a local product, trying the cloud id first and then the barcode. The cloud
        /// match compares trimmed, lowercased values.
        /// </summary>
        private static long? TryResolveLocalProductId(
            SqliteConnection cn,
            SqliteTransaction tx,
            string cloudId,
            string barcode)
        {
            cloudId = NormalizeCloudId(cloudId);
            if (cloudId.Length > 0)
            {
                // A stored cloud id that differs only by ASCII case or surrounding spaces still
                // matches.
                var byCloud = cn.QuerySingleOrDefault<long?>(
                    @"
SELECT Id FROM Products
WHERE lower(trim(COALESCE(CloudId, ''))) = lower(@CloudId)
LIMIT 1;",
                    new { CloudId = cloudId },
                    tx);
                if (byCloud.HasValue)
                    return byCloud.Value;
            }

            // Without a barcode there is no fallback, and the result is null.
            var bc = (barcode ?? string.Empty).Trim();
            if (bc.Length == 0)
                return null;

            // Only barcode-claim legacy rows with empty CloudId — never steal a row bound to another cloud product (e.g. placeholder).
            return cn.QuerySingleOrDefault<long?>(
                @"
SELECT Id FROM Products
WHERE lower(trim(COALESCE(Barcode, ''))) = lower(@bc)
  AND (CloudId IS NULL OR trim(COALESCE(CloudId, '')) = '')
ORDER BY Id
LIMIT 1;",
                new { bc },
                tx);
        }

        /// <summary>
        /// Yerel grupta olmayan CloudId kategorisi: «Grup eşleşmeyen ürün» grubu ile katalogta tut, reddetme.
        /// </summary>
        private static long RequireUnmatchedGroup(
            SqliteConnection cn,
            SqliteTransaction tx,
            HashSet<long> uncategorizedGroupIds,
            string cloudId,
            string productName,
            string categoryId)
        {
            // Gets or creates the local unmatched group. A non-positive Id throws, which rolls
            // back the caller's transaction.
            var localGroupId = ProductGroupLocalService.EnsureUnmatchedLocalGroup(cn, tx);
            if (localGroupId <= 0)
            {
                throw new InvalidOperationException(
                    "Grup eşleşmeyen ürün katalogda tutulamadı. productId=" + (cloudId ?? string.Empty));
            }

            // Added to the caller's catch-all set, so category routing never picks this group
            // directly.
            uncategorizedGroupIds.Add(localGroupId);
            // Newlines in the product name are replaced so each log entry stays on one line.
            CatalogBootstrapFileLog.AppendLine(
                "PRODUCT_SYNC PERSIST_UNMATCHED_GROUP productId=" + (cloudId ?? string.Empty)
                + " productName=" + (productName ?? string.Empty).Replace("\r", " ").Replace("\n", " ")
                + " categoryId=" + (categoryId ?? string.Empty)
                + " localGroupId=" + localGroupId.ToString(CultureInfo.InvariantCulture));

            return localGroupId;
        }

        /// <summary>
        /// Deactivates active products whose normalized CloudId is not in the set. Rows without a
        /// CloudId are never touched. For example, active A, B and C with keep {A, C} deactivates B
        /// and adds 1 to ProductsUpdated.
        /// </summary>
        private static void PruneLocalProductsNotInCloud(
            SqliteConnection cn,
            SqliteTransaction tx,
            HashSet<string> seenCloudIds,
            string nowIso,
            CatalogPersistMetrics metrics)
        {
            // With a null set every cloud-bound active product is deactivated, since nothing is
            // kept.
            seenCloudIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The rows are loaded in full before any update, so the loop does not read the table
            // while it writes to it.
            var localRows = cn.Query<(long Id, string CloudId)>(@"
SELECT Id, CloudId FROM Products
WHERE CloudId IS NOT NULL AND length(trim(CloudId)) > 0
  AND COALESCE(IsActive, 1) != 0;",
                transaction: tx).ToList();

            var deactivated = 0;
            foreach (var row in localRows)
            {
                var ck = NormalizeCloudId(row.CloudId);
                // Compared after normalization, so GUID formatting differences do not cause a
                // deactivation.
                if (ck.Length == 0 || seenCloudIds.Contains(ck))
                    continue;

                cn.Execute(@"
UPDATE Products SET IsActive = 0, UpdatedAt = @UpdatedAt
WHERE Id = @Id;",
                    new { Id = row.Id, UpdatedAt = nowIso },
                    transaction: tx);
                metrics.ProductsUpdated++;
                deactivated++;
            }

            CatalogBootstrapFileLog.AppendLine(
                "PRUNE missing cloud products: localActive=" + localRows.Count.ToString(CultureInfo.InvariantCulture)
                + " cloudKeep=" + seenCloudIds.Count.ToString(CultureInfo.InvariantCulture)
                + " deactivated=" + deactivated.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the trimmed API value, or the fallback when it is blank. The format is not
        /// checked.
        /// </summary>
        private static string CoalesceIso(string fromApi, string fallback)
        {
            if (string.IsNullOrWhiteSpace(fromApi))
                return fallback;
            return fromApi.Trim();
        }

        /// <summary>
        /// Cloud may omit <c>ImageData</c> even when <c>ImageUrl</c> points at a file — never wipe a good local blob on that.
        /// </summary>
        private static byte[] ResolveImageBlobForPersist(
            SqliteConnection cn,
            SqliteTransaction tx,
            string cloudId,
            string imageUrl,
            byte[] incomingBytes,
            bool existed)
        {
            // Incoming bytes win. Without them, a new product or one with no URL gets no blob.
            // Otherwise the stored blob is reused only when the stored URL matches the incoming
            // one ignoring case: stored URL x with a blob and incoming x returns that blob, while
            // incoming y returns null.
            if (incomingBytes != null && incomingBytes.Length > 0)
                return incomingBytes;
            if (!existed || string.IsNullOrWhiteSpace(imageUrl))
                return null;

            // The URL and the blob are read by exact CloudId in two separate queries.
            var storedUrl = cn.QuerySingleOrDefault<string>(
                @"SELECT ImageUrl FROM Products WHERE CloudId = @CloudId LIMIT 1;",
                new { CloudId = cloudId },
                tx);
            var storedBlob = cn.QuerySingleOrDefault<byte[]>(
                @"SELECT ImageBlob FROM Products WHERE CloudId = @CloudId LIMIT 1;",
                new { CloudId = cloudId },
                tx);

            if (storedBlob == null || storedBlob.Length == 0)
                return null;
            if (string.Equals((storedUrl ?? string.Empty).Trim(), imageUrl.Trim(), StringComparison.OrdinalIgnoreCase))
                return storedBlob;

            return null;
        }

        /// <summary>Ürün JSON'unda resim baytı yoksa <c>/api/products/{id}/image</c> ile indirir (iki yol da başarısız olabilir).</summary>
        private static async Task EnrichProductImageBytesAsync(HttpClient http, PosCatalogHttpConfig cfg,
            IReadOnlyList<ProductChangeDto> products, CancellationToken cancellationToken)
        {
            // Only products that have an image URL, a GUID id and no bytes yet are fetched. The
            // bytes are written into those DTOs in place.
            var targets = products
                .Where(p => p != null
                            && !string.IsNullOrWhiteSpace(p.ImageUrl)
                            && IsGuidProductId(p.ProductId)
                            && (p.ImageBytes == null || p.ImageBytes.Length == 0))
                .ToList();

            if (targets.Count == 0)
                return;

            // At most four image requests run at once, on the shared client.
            using var gate = new SemaphoreSlim(4, 4);
            await Task.WhenAll(targets.Select(async p =>
            {
                // The wait is outside the try, so a cancellation here propagates through WhenAll
                // to the caller's catch. Failures inside the try are only logged.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (!Guid.TryParse(p.ProductId, out var pid))
                        return;

                    // The id is parsed again and formatted in "D" form, so the path always holds a
                    // canonical GUID.
                    var url = cfg.BaseUrl.TrimEnd('/') + "/api/products/" + pid.ToString("D") + "/image";
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    CloudApiSettings.ApplyAuthHeaders(req, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
                    using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var detail = "image HTTP " + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                            + " productId=" + pid.ToString("D");
                        CatalogBootstrapFileLog.AppendLine(detail);
                        ProductImageFlowLog.PosSync("download FAILED " + detail);
                        return;
                    }

                    // Bodies shorter than 16 bytes are treated as empty and leave the product
                    // without bytes.
                    var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (bytes == null || bytes.Length < 16)
                    {
                        ProductImageFlowLog.PosSync("download FAILED productId=" + pid + " empty body");
                        return;
                    }

                    // The JPEG-normalized bytes are used when they exist; otherwise the raw
                    // response is kept.
                    var normalized = ProductImageBytesLoader.NormalizeToJpegBytes(bytes);
                    p.ImageBytes = normalized != null && normalized.Length > 0 ? normalized : bytes;
                    var okLine = "download ok productId=" + pid.ToString("D") + " bytes=" + p.ImageBytes.Length.ToString(CultureInfo.InvariantCulture);
                    CatalogBootstrapFileLog.AppendLine("image " + okLine);
                    ProductImageFlowLog.PosSync(okLine);
                }
                catch (Exception ex)
                {
                    CatalogBootstrapFileLog.AppendException("image productId=" + p.ProductId, ex);
                }
                finally
                {
                    gate.Release();
                }
            })).ConfigureAwait(false);

            // Counts every product with bytes, including ones whose bytes came from ImageData in
            // the catalog payload.
            var gotBytes = 0;
            foreach (var p in products)
            {
                if (p?.ImageBytes != null && p.ImageBytes.Length > 0)
                    gotBytes++;
            }

            ProductImageFlowLog.PosSync(
                "enrich complete productsWithImageBytes=" + gotBytes.ToString(CultureInfo.InvariantCulture)
                + " endpointFallbackTargets=" + targets.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The image endpoint is built from a parsed Guid, so only GUID ids can be fetched.
        /// </summary>
        private static bool IsGuidProductId(string productId)
        {
            return Guid.TryParse(productId, out _);
        }

        /// <summary>
        /// Converts one API product into the persist DTO. Image bytes from ImageData are normalized
        /// to JPEG when possible, otherwise kept as they are.
        /// </summary>
        private static ProductChangeDto MapProductChangeDto(ProductApiDto x)
        {
            // The URL is normalized here, so the comparisons against the stored ImageUrl during
            // persist use the same form.
            var urlNorm = ProductImageUrlResolver.NormalizeForStorage(x.ImageUrl);
            byte[] imageBytes = null;
            if (x.ImageData != null && x.ImageData.Length > 0)
            {
                var norm = ProductImageBytesLoader.NormalizeToJpegBytes(x.ImageData);
                imageBytes = norm != null && norm.Length > 0 ? norm : x.ImageData;
                ProductImageFlowLog.PosSync("catalog ImageData productId=" + x.Id + " byteLength=" + imageBytes.Length.ToString(CultureInfo.InvariantCulture));
            }

            // StockQuantity defaults to 0 when missing. The barcode passes through untrimmed and
            // is trimmed during persist.
            return new ProductChangeDto
            {
                ProductId = NormalizeCloudId(x.Id),
                ProductName = PickProductName(x),
                Barcode = x.Barcode,
                Code = string.IsNullOrWhiteSpace(x.Code) ? null : x.Code.Trim(),
                CategoryId = NormalizeCloudId(PickCategoryCloudId(x)),
                SalePrice = x.SalePrice,
                SalePrice2 = x.SalePrice2,
                SalePrice3 = x.SalePrice3,
                VatRate = x.VatRate,
                StockQuantity = x.StockQuantity ?? 0,
                IsActive = x.IsActive,
                IsScaleProduct = x.IsScaleProduct,
                AutoScaleEnabled = x.AutoScaleEnabled,
                Unit = string.IsNullOrWhiteSpace(x.UnitName) ? null : x.UnitName.Trim(),
                AlternativeBarcodes = x.AlternativeBarcodes,
                UpdatedAt = FormatProductUpdatedAtIso(x.UpdatedAt),
                ImageUrl = urlNorm,
                ImageBytes = imageBytes
            };
        }

        /// <summary>
        /// Sends an authenticated GET and returns the body on success. A non-success status throws
        /// InvalidOperationException with the status code and the body, or the reason phrase when
        /// the body is blank.
        /// </summary>
        private static async Task<string> GetJsonAsync(
            HttpClient http,
            HttpClientHandler handler,
            string url,
            PosCatalogHttpConfig cfg,
            bool logDiagnostics,
            CancellationToken cancellationToken)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            CloudApiSettings.ApplyAuthHeaders(req, cfg.ApiKey, cfg.TenantId, cfg.FirmaId, cfg.DeviceCode);
            if (logDiagnostics)
                CloudHttpRequestDiagnostics.LogBeforeSend(http, req, handler);
            using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, so error bodies can be logged and passed
            // to the reset handler.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty;
            if (!resp.IsSuccessStatusCode)
            {
                // Every non-success status is handed over with its body and URL; the reset call
                // decides whether the connection is cleared.
                CloudConnectionResetService.TryResetRevokedCloudConnection(
                    new AppSettingsService(),
                    (int)resp.StatusCode,
                    body,
                    url);
                CatalogBootstrapFileLog.AppendHttpError(url, (int)resp.StatusCode, body);
                if (logDiagnostics)
                {
                    CatalogBootstrapFileLog.AppendLine("HTTP DIAG Response.StatusCode=" + ((int)resp.StatusCode).ToString());
                    CatalogBootstrapFileLog.AppendLine("HTTP DIAG Response.ReasonPhrase=" + (resp.ReasonPhrase ?? string.Empty));
                    CatalogBootstrapFileLog.AppendLine("HTTP DIAG Response.RequestUri=" + (resp.RequestMessage?.RequestUri?.ToString() ?? "(null)"));
                }

                // Long bodies are cut to 800 characters plus "…". For example, a 1000-character
                // body becomes 801 characters.
                var trimmed = string.IsNullOrWhiteSpace(body) ? resp.ReasonPhrase : body.Trim();
                if (trimmed != null && trimmed.Length > 800)
                    trimmed = trimmed.Substring(0, 800) + "…";
                throw new InvalidOperationException(
                    "HTTP " + ((int)resp.StatusCode).ToString() + ": " + trimmed);
            }

            return body;
        }

        /// <summary>
        /// Async kapanisinda exception zincirini tek satira indirger (ilk inner sinyal gorunsun diye).
        /// </summary>
        private static string FormatHttpException(Exception ex)
        {
            // Joins the messages of the exception and its inner exceptions with " | ". Blank
            // messages are skipped, and a message equal to the one before it is dropped. For
            // example, outer "A", inner "A", inner "B" gives "A | B".
            if (ex == null)
                return "bilinmeyen hata";
            var segments = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                var m = (e.Message ?? string.Empty).Trim();
                if (m.Length == 0)
                    continue;
                // Only consecutive repeats are dropped; the same message reappearing later in the
                // chain is kept.
                if (segments.Count == 0 || !string.Equals(segments[segments.Count - 1], m, StringComparison.Ordinal))
                    segments.Add(m);
            }

            return string.Join(" | ", segments);
        }

        private PosCatalogHttpConfig BuildConfig()
        {
            // Every value comes from the settings at call time, so changed credentials apply on
            // the next run.
            var config = new PosCatalogHttpConfig
            {
                BaseUrl = CloudApiSettings.GetCloudBaseUrl(_settings),
                ApiKey = CloudApiSettings.GetApiKey(_settings),
                TenantId = CloudApiSettings.GetTenantId(_settings),
                FirmaId = CloudApiSettings.GetFirmaId(_settings),
                DeviceCode = CloudApiSettings.GetDeviceCode(_settings)
            };

            // Only the first failing check is reported. DeviceCode is not required.
            if (!CloudApiSettings.HasValidCloudBaseUrl(_settings))
                config.ValidationError = "CloudBaseUrl geçersiz.";
            else if (string.IsNullOrWhiteSpace(config.ApiKey))
                config.ValidationError = "ApiKey eksik.";
            else if (string.IsNullOrWhiteSpace(config.TenantId))
                config.ValidationError = "TenantId eksik.";
            else if (string.IsNullOrWhiteSpace(config.FirmaId))
                config.ValidationError = "FirmaId eksik.";

            // IsValid is derived from the error text, never set on its own.
            config.IsValid = string.IsNullOrWhiteSpace(config.ValidationError);
            return config;
        }

        private static bool TryDeserialize<T>(string json, string context, out T value) where T : class
        {
            value = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                // The result is false for a blank body, a failed parse, a null value or an
                // exception. Each failure except the blank body is logged with the context label.
                if (!CloudApiJson.TryDeserialize(json, out value))
                {
                    CatalogBootstrapFileLog.AppendLine("Deserialize failed context=" + context);
                    return false;
                }

                return value is not null;
            }
            catch (Exception ex)
            {
                CatalogBootstrapFileLog.AppendLine("Deserialize failed context=" + context + " err=" + ex.Message);
                return false;
            }
        }

        private static string NormalizeCloudId(string value)
        {
            // Blank input gives an empty string, which every caller treats as "no id".
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            var s = value.Trim();
            // GUIDs are rewritten in lowercase hyphenated "D" form, for example "
            // {6F9619FF-8B86-D011-B42D-00C04FC964FF} " becomes
            // "6f9619ff-8b86-d011-b42d-00c04fc964ff". Any other value is only trimmed.
            return Guid.TryParse(s, out var g) ? g.ToString("D") : s;
        }

        /// <summary>
        /// /api/products JSON uses <c>categoryId</c>. Optional <c>productCategoryId</c> for API aliases.
        /// Empty — tüm ürünleri yerelde tutup «Grup eşleşmeyen ürün» gruba düşürür (sayfalama).
        /// </summary>
        private static string PickCategoryCloudId(ProductApiDto x)
        {
            if (x == null)
                return string.Empty;
            // The first non-blank candidate wins, trimmed; CategoryId takes precedence.
            foreach (var candidate in new[] { x.CategoryId, x.ProductCategoryId })
            {
                var t = (candidate ?? string.Empty).Trim();
                if (t.Length > 0)
                    return t;
            }

            return string.Empty;
        }

        /// <summary>Cloud ProductApiDto uses <c>productName</c>; legacy payloads may only expose <c>name</c>.</summary>
        private static string PickProductName(ProductApiDto x)
        {
            if (x == null)
                return string.Empty;
            // ProductName takes precedence over Name; an empty result becomes "—" during persist.
            foreach (var candidate in new[] { x.ProductName, x.Name })
            {
                var t = (candidate ?? string.Empty).Trim();
                if (t.Length > 0)
                    return t;
            }

            return string.Empty;
        }

        private static string FormatProductUpdatedAtIso(DateTime? value)
        {
            // A missing timestamp stays null, so persist falls back to the time of the call.
            // Otherwise it uses round-trip "o" format.
            if (!value.HasValue)
                return null;
            return value.Value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Connection settings for one run. IsValid is true only when ValidationError is blank.
        /// </summary>
        private sealed class PosCatalogHttpConfig
        {
            public string BaseUrl;
            public string ApiKey;
            public string TenantId;
            public string FirmaId;
            public string DeviceCode;
            public bool IsValid;
            public string ValidationError;
        }

        /// <summary>
        /// The row shape for the .NET fallback name comparison.
        /// </summary>
        private sealed class GroupNameIdRow
        {
            public long Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// An in-memory copy of a local product row, used for change detection. The query fills
        /// nulls with empty strings or zeros, and IsActive defaults to 1, so comparisons never see
        /// null columns.
        /// </summary>
        private sealed class LocalProductSnap
        {
            public long Id { get; set; }
            public string CloudId { get; set; }
            public long ProductGroupId { get; set; }
            public string Barcode { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string Unit { get; set; }
            public double Price { get; set; }
            public double Price2 { get; set; }
            public double Price3 { get; set; }
            public double VatRate { get; set; }
            public double StockQuantity { get; set; }
            public string ImageUrl { get; set; }
            public int IsActive { get; set; }
            public int IsScaleProduct { get; set; }
            public int AutoScaleEnabled { get; set; }
            public string UpdatedAt { get; set; }
        }
    }
}
