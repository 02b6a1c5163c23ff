/*
 * Pulls product changes from the cloud changes endpoint page by page and applies them to the local
 * catalog, keeping two cursors in settings: a timestamp (ProductsLastSyncUtc) and a
 * change-tracking version (ProductsLastChangeVersion). SyncAsync checks settings and full-sync
 * state, refreshes the device branch scope, then loops over pages keyed by afterId. Each page is
 * applied through ProductBootstrapService and its persist metrics are summed, and only after the
 * last page does it decide whether to advance both cursors or hold the timestamp at the oldest
 * deferred change. CatchUpDuringFullCatalogAsync runs the same paging from a given start watermark
 * while a full catalog loads, recording seen product IDs and leaving both cursors alone.
 * ProbeChangeTrackingAsync asks for one row with a far-future since to test whether the server
 * reports a change version, and stores that version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using BrilaTro.Data;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Bulut <c>since</c> + aktif şube scope ile ürün delta senkronu.
    /// Bootstrap tamamlanmadan delta senkron yok — tam katalog kullanılır.
    /// </summary>
    public sealed class ProductIncrementalSyncService
    {
        /// <summary>
        /// Fallback for a stored timestamp that cannot be parsed. TryNormalizeTimestampUtc rejects
        /// years before 2001, so this value itself never normalizes, and the cursor rewrite in
        /// SyncAsync uses that to recognise it and avoid writing it back.
        /// </summary>
        private const string FullSyncSinceIso = "1970-01-01T00:00:00Z";

        /// <summary>
        /// Holds both sync cursors, the API connection values and ActiveEmployeeId; every read and
        /// write of sync state in this class goes through it.
        /// </summary>
        private readonly AppSettingsService _settings;

        public ProductIncrementalSyncService(AppSettingsService settings = null)
        {
            // A null argument gets a fresh AppSettingsService instance of its own.
            _settings = settings ?? new AppSettingsService();
        }

        /// <summary>
        /// SyncAsync, CatchUpDuringFullCatalogAsync and ProbeChangeTrackingAsync return a failure
        /// before any HTTP call when this is false.
        /// </summary>
        public bool CanSync =>
            PosBootstrapGuard.HasMinimumCloudCatalogSettings(_settings);

        /// <summary>Bootstrap tamamlanmadan incremental sync yok.</summary>
        public bool ShouldUseFullSync()
        {
            // The decision is delegated to ProductChangeTrackingProtocol with the bootstrap flag
            // and the raw, unparsed stored timestamp and version strings; SyncAsync calls this
            // before touching either cursor.
            return ProductChangeTrackingProtocol.MustFullSyncBeforeIncremental(
                PosBootstrapGuard.IsBootstrapCompleted(_settings),
                _settings.GetValue("ProductsLastSyncUtc", null),
                _settings.GetValue("ProductsLastChangeVersion", null));
        }

        /// <summary>
        /// Returns three kinds of result. Fail covers missing settings, scope, HTTP, parse,
        /// protocol or paging problems; null means a full catalog sync is needed (full-sync state,
        /// no local version, or a server requiresFullResync); Ok carries the summed metrics.
        /// Failure paths write no cursor, apart from the timestamp normalisation done before the
        /// first request.
        /// </summary>
        public async Task<ProductBootstrapResult> SyncAsync(
            string reason,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!CanSync)
            {
                return ProductBootstrapResult.Fail("Bulut API ayarları eksik.");
            }

            // Returning null here, before either cursor is read, leaves the caller to run the full
            // catalog instead.
            if (ShouldUseFullSync())
            {
                return null;
            }

            string rawSince = _settings.GetValue("ProductsLastSyncUtc", null);
            // The stored timestamp is re-expressed as ISO "o" UTC, and an empty or unparseable
            // value falls back to the epoch constant. For example, "2024-05-01T10:00:00Z" becomes
            // "2024-05-01T10:00:00.0000000Z".
            string since = NormalizeTimestampToUtcIso(rawSince, FullSyncSinceIso);
            // The normalised form is written back only when a raw value existed, the text changed,
            // and normalisation did not fall back to the epoch. An unreadable stored value is
            // therefore left as it was rather than replaced by the epoch.
            if (!string.IsNullOrWhiteSpace(rawSince)
                && !string.Equals(since, rawSince, StringComparison.Ordinal)
                && !string.Equals(since, FullSyncSinceIso, StringComparison.Ordinal))
            {
                _settings.Upsert("ProductsLastSyncUtc", since);
            }

            // Requests page by change version as well as by timestamp. Without a parseable stored
            // version the method refuses incremental sync and returns null so a full resync runs.
            long? sinceVersion = ReadStoredChangeVersion();
            if (!sinceVersion.HasValue)
            {
                CatalogBootstrapFileLog.AppendLine(
                    "INCREMENTAL refused: local CT version missing — full resync");
                return null;
            }

            // This timer covers scope refresh, all pages and persistence. The failure paths inside
            // the loop and the final exits report it through CatalogPullCompleted.
            Stopwatch sw = SyncPerfLog.StartTimer();
            SyncPerfLog.CatalogPullStarted("incremental", reason ?? "sync");

            DeviceScopeResult scope = await PosDesktopBranch.RefreshScopeAsync(_settings, cancellationToken)
                .ConfigureAwait(false);
            // A null scope, or a failed scope on a device not using branches, lets sync continue.
            // Only a failed scope with UseBranches set stops it, using the scope message or a
            // default text.
            if (scope != null && !scope.Ok && scope.UseBranches)
            {
                return ProductBootstrapResult.Fail(scope.Message ?? "POS cihazının çalışma şubesi tanımlanmamış.");
            }

            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings).TrimEnd('/');
            // Trimmed employee id; when it is empty, no employeeId parameter is added to the
            // request URL.
            string employeeId = (_settings.GetValue("ActiveEmployeeId", null) ?? string.Empty).Trim();
            // Paging key: null for the first request, then the afterId returned with the previous
            // page.
            Guid? afterId = null;
            ProductChangesEnvelope lastEnvelope = null;
            // Metrics of every page are summed here; the deferred count and oldest deferred time
            // later decide whether the cursors advance.
            var combined = new CatalogPersistMetrics();
            // Counts rows that survived the null and empty-id filtering, not the raw rows
            // received.
            int mappedTotal = 0;
            int pages = 0;
            const int limit = ProductCatalogPaging.DefaultPageSize;
            var bootstrap = new ProductBootstrapService();

            // One client with a 90 second timeout serves all pages of this run and is disposed
            // when the loop ends or a return leaves it.
            using (HttpClient http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(90)))
            {
                while (true)
                {
                    // Checked once per page. Cancellation between pages throws
                    // OperationCanceledException, and pages already applied stay in the local
                    // database while the cursors stay unchanged.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Every page uses the same since and sinceVersion; only afterId moves between
                    // pages.
                    string url = ProductCatalogPaging.BuildChangesUrl(
                        baseUrl,
                        since,
                        limit,
                        afterId,
                        sinceVersion);
                    if (employeeId.Length > 0)
                    {
                        // Added as an extra query parameter, percent-encoded.
                        url += "&employeeId=" + Uri.EscapeDataString(employeeId);
                    }

                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Auth headers are applied per request because each page is a new
                        // HttpRequestMessage.
                        CloudApiSettings.ApplyAuthHeaders(req, _settings);
                        using (HttpResponseMessage res = await http.SendAsync(req, cancellationToken)
                            .ConfigureAwait(false))
                        {
                            // The body is read before the status check so it can be logged and
                            // handed to the reset check on failure.
                            string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!res.IsSuccessStatusCode)
                            {
                                // The reset service gets the status, body and URL. Its boolean
                                // answer only selects which failure message is returned; the
                                // cursors are left untouched either way.
                                bool authCleared = CloudConnectionResetService.TryResetRevokedCloudConnection(
                                    _settings,
                                    (int)res.StatusCode,
                                    body,
                                    url);
                                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, 0, 0, false);
                                CatalogBootstrapFileLog.AppendLine(
                                    "INCREMENTAL HTTP " + (int)res.StatusCode + " " + body);
                                if (authCleared)
                                {
                                    return ProductBootstrapResult.Fail(
                                        "Bulut yetkilendirmesi başarısız (HTTP " + (int)res.StatusCode +
                                        "). Firma bağlantı bilgileri korundu; internet/API erişimini kontrol edip tekrar deneyin.");
                                }

                                return ProductBootstrapResult.Fail(
                                    "Ürün delta isteği başarısız: HTTP " + (int)res.StatusCode);
                            }

                            ProductChangesEnvelope envelope;
                            // A body that fails to parse, or parses to null, fails the run with no
                            // cursor change.
                            if (!CloudApiJson.TryDeserialize(body, out envelope) || envelope == null)
                            {
                                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, 0, 0, false);
                                return ProductBootstrapResult.Fail("Ürün delta yanıtı okunamadı.");
                            }

                            // Kept so the code after the loop can inspect the final page's
                            // hasMore, cursors and version.
                            lastEnvelope = envelope;

                            // A response without change-tracking data is refused outright instead
                            // of falling back to paging by timestamp alone.
                            if (!ProductChangeTrackingProtocol.ResponseHasChangeTracking(
                                    envelope.NextChangeVersion,
                                    envelope.ChangeTracking,
                                    envelope.RequiresFullResync))
                            {
                                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, 0, 0, false);
                                CatalogBootstrapFileLog.AppendLine(
                                    "INCREMENTAL protocol mismatch — no nextChangeVersion");
                                return ProductBootstrapResult.Fail(
                                    "Bulut API Change Tracking (nextChangeVersion) döndürmedi. " +
                                    "Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin.");
                            }

                            // Both stored cursors are emptied and null is returned so the caller
                            // runs a full catalog. Rows in this page are not applied.
                            if (envelope.RequiresFullResync)
                            {
                                ResetCursor();
                                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, 0, 0, false);
                                CatalogBootstrapFileLog.AppendLine(
                                    "INCREMENTAL requiresFullResync — full catalog");
                                return null;
                            }

                            // A missing data array counts as an empty page: it still increments
                            // pages, and hasMore is still checked.
                            List<ProductChangeApiRow> rows = envelope.Data ?? new List<ProductChangeApiRow>();
                            pages++;
                            // The sample holds the first five rows as barcode:name; a null row
                            // prints as ":".
                            SyncPerfLog.Write(
                                "[PRODUCT-REALTIME-SYNC]",
                                "delta-api since=" + since + " page=" + pages.ToString(CultureInfo.InvariantCulture)
                                + " count=" + rows.Count.ToString(CultureInfo.InvariantCulture)
                                + " hasMore=" + envelope.HasMore
                                + " sample=" + string.Join("|", rows.Take(5).Select(r => r?.Barcode + ":" + r?.ProductName)));

                            if (rows.Count > 0)
                            {
                                // Rows that are null or carry an empty ProductId are dropped
                                // before mapping, so mappedTotal can be lower than the rows
                                // received.
                                List<ProductChangeDto> dtos = rows
                                    .Where(r => r != null && r.ProductId != Guid.Empty)
                                    .Select(MapRow)
                                    .ToList();
                                mappedTotal += dtos.Count;
                                // Each page is persisted as it arrives. If a later page fails,
                                // earlier pages stay applied while the cursors stay put, and the
                                // next run fetches those pages again.
                                CatalogPersistMetrics pageMetrics = bootstrap.ApplyProductChangesOnly(dtos);
                                AddMetrics(combined, pageMetrics);
                            }

                            // Normal end of paging: the server reports no further pages.
                            if (!envelope.HasMore)
                            {
                                break;
                            }

                            // A hasMore without a usable afterId also leaves the loop.
                            // lastEnvelope.HasMore is still true then, so the check after the loop
                            // fails the run instead of advancing cursors.
                            if (!envelope.AfterId.HasValue || envelope.AfterId.Value == Guid.Empty)
                            {
                                break;
                            }

                            // Stops when the server returns the same afterId twice in a row;
                            // otherwise the same request would be repeated forever.
                            if (afterId.HasValue && afterId.Value == envelope.AfterId.Value)
                            {
                                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, mappedTotal, mappedTotal, false);
                                CatalogBootstrapFileLog.AppendLine(
                                    "INCREMENTAL cursor stalled — cursor not advanced");
                                return ProductBootstrapResult.Fail(
                                    "Ürün delta sayfalama ilerlemedi; imleç ilerletilmedi.");
                            }

                            afterId = envelope.AfterId;
                        }
                    }
                }
            }

            if (lastEnvelope == null)
            {
                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, 0, 0, false);
                return ProductBootstrapResult.Fail("Ürün delta yanıtı boş; imleç ilerletilmedi.");
            }

            // Reached only through the missing-afterId break.
            if (lastEnvelope.HasMore)
            {
                SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, mappedTotal, mappedTotal, false);
                CatalogBootstrapFileLog.AppendLine(
                    "INCREMENTAL incomplete page — cursor not advanced");
                return ProductBootstrapResult.Fail(
                    "Sayfalama tamamlanmadı; Change Tracking imleci ilerletilmedi.");
            }

            // lastEnvelope.HasMore is false at this point, because the previous check returned
            // otherwise. Whether the cursors advance is left to ProductChangeTrackingProtocol,
            // which gets the summed deferred count.
            if (!ProductChangeTrackingProtocol.ShouldAdvanceCursors(
                    applyCompleted: combined.ProductsDeferred >= 0,
                    rebaselineRequired: lastEnvelope.HasMore,
                    deferredStockChanges: combined.ProductsDeferred))
            {
                // Hold branch: the change version is not stored here, so the next run asks for the
                // same version range again.
                string holdCursor = ResolveCursor(lastEnvelope, combined);
                // The timestamp is rewritten only when some changes were deferred. ResolveCursor
                // then returns the oldest deferred cloud time when known, so deferred changes
                // stamped 09:30Z and 09:45Z hold the cursor at 09:30Z. Without that time it falls
                // back to the server cursor.
                if (!string.IsNullOrWhiteSpace(holdCursor) && combined.ProductsDeferred > 0)
                {
                    DateTime holdUtc;
                    string normalized;
                    // A cursor that does not parse is stored as it came.
                    if (TryNormalizeTimestampUtc(holdCursor, out holdUtc, out normalized))
                    {
                        holdCursor = normalized;
                    }

                    _settings.Upsert("ProductsLastSyncUtc", holdCursor);
                }

                CatalogBootstrapFileLog.AppendLine(
                    "INCREMENTAL defer-hold deferred=" + combined.ProductsDeferred.ToString(CultureInfo.InvariantCulture)
                    + " — CT version not advanced");
            }
            else
            {
                // Advance branch: the timestamp follows ResolveCursor, then the version and
                // LastSuccessfulProductSyncUtc are written.
                string nextCursor = ResolveCursor(lastEnvelope, combined);
                // If the server gives no cursor and no row carries a date, ProductsLastSyncUtc
                // keeps its previous value while the version still advances.
                if (!string.IsNullOrWhiteSpace(nextCursor))
                {
                    DateTime utcParsed;
                    string normalized;
                    if (TryNormalizeTimestampUtc(nextCursor, out utcParsed, out normalized))
                    {
                        nextCursor = normalized;
                    }

                    _settings.Upsert("ProductsLastSyncUtc", nextCursor);
                }

                // Stores the last page's nextChangeVersion; a null version leaves the stored one
                // unchanged.
                StoreChangeVersion(lastEnvelope);
                _settings.Upsert(
                    "LastSuccessfulProductSyncUtc",
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }

            // Read back after the writes, so the log shows the cursor actually saved by whichever
            // branch ran.
            string savedWm = _settings.GetValue("ProductsLastSyncUtc", null) ?? string.Empty;
            // cursorBefore and sinceSent are both the normalised since, and http=200 is fixed text
            // because only a successful run reaches here.
            SyncPerfLog.Write(
                "[PRODUCT-REALTIME-SYNC]",
                "reason=" + reason + " cursorBefore=" + since + " sinceSent=" + since
                + " serverWatermark=" + (lastEnvelope?.NextCursor ?? lastEnvelope?.ServerUtc ?? "")
                + " http=200 received=" + mappedTotal.ToString(CultureInfo.InvariantCulture)
                + " pages=" + pages.ToString(CultureInfo.InvariantCulture)
                + " applied=" + (combined.ProductsInserted + combined.ProductsUpdated).ToString(CultureInfo.InvariantCulture)
                + " skipped=" + combined.ProductsSkippedUnchanged.ToString(CultureInfo.InvariantCulture)
                + " deferred=" + combined.ProductsDeferred.ToString(CultureInfo.InvariantCulture)
                + " cursorAfter=" + savedWm
                + " durationMs=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            SyncPerfLog.Write(
                "[PRODUCT-PERSIST]",
                "incremental"
                + " inserted=" + combined.ProductsInserted.ToString(CultureInfo.InvariantCulture)
                + " updated=" + combined.ProductsUpdated.ToString(CultureInfo.InvariantCulture)
                + " skippedUnchanged=" + combined.ProductsSkippedUnchanged.ToString(CultureInfo.InvariantCulture)
                + " skippedNoGroup=" + combined.ProductsSkippedNoGroup.ToString(CultureInfo.InvariantCulture));
            // Counted from SQLite only for the completion log; a query error yields 0.
            int active = CountActiveProducts();
            SyncPerfLog.CatalogPullCompleted("incremental", sw.ElapsedMilliseconds, active, mappedTotal, true);
            // Skipped products only change the log label; the result is still Ok.
            CatalogBootstrapFileLog.AppendLine(
                (combined.TotalProductsSkipped > 0 ? "INCREMENTAL COMPLETED WITH SKIPS" : "INCREMENTAL SUCCESS")
                + " changed=" + mappedTotal.ToString(CultureInfo.InvariantCulture)
                + " inserted=" + combined.ProductsInserted.ToString(CultureInfo.InvariantCulture)
                + " updated=" + combined.ProductsUpdated.ToString(CultureInfo.InvariantCulture)
                + " skipped=" + combined.TotalProductsSkipped.ToString(CultureInfo.InvariantCulture)
                + " durationMs=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            CatalogBootstrapFileLog.AppendPersistSummary(combined);
            return ProductBootstrapResult.Ok(0, mappedTotal, combined);
        }

        /// <summary>
        /// Girdi zaman damgasını UTC'ye çevirir ve ISO ("o") biçiminde döndürür; 2001 öncesi tarihler reddedilir.
        /// </summary>
        public static bool TryNormalizeTimestampUtc(string input, out DateTime utcDateTime, out string isoUtc)
        {
            // Outputs are reset first, so every false return leaves default and null.
            utcDateTime = default(DateTime);
            isoUtc = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string raw = input.Trim();
            DateTime parsed;
            // The first attempt keeps any Z or offset. A UTC value is used as is; anything else
            // goes through ToUniversalTime, which treats a zoneless value as machine local time.
            // For example, "2024-05-01T13:00:00+03:00" yields "2024-05-01T10:00:00.0000000Z". A
            // year before 2001 falls through to the later attempts, which apply the same year
            // check.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)
                && parsed.Year >= 2001)
            {
                utcDateTime = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                isoUtc = utcDateTime.ToString("o", CultureInfo.InvariantCulture);
                return true;
            }

            // The later attempts assume a zoneless value is already UTC and adjust zoned ones to
            // UTC; SpecifyKind then marks the result as Utc.
            DateTimeStyles assumeUtc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, assumeUtc, out parsed) && parsed.Year >= 2001)
            {
                utcDateTime = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                isoUtc = utcDateTime.ToString("o", CultureInfo.InvariantCulture);
                return true;
            }

            // Accepts dates written in Turkish culture format when the invariant parses failed.
            CultureInfo trTr = CultureInfo.GetCultureInfo("tr-TR");
            if (DateTime.TryParse(raw, trTr, assumeUtc, out parsed) && parsed.Year >= 2001)
            {
                utcDateTime = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                isoUtc = utcDateTime.ToString("o", CultureInfo.InvariantCulture);
                return true;
            }

            // The last attempt uses the machine's current culture, so what it accepts depends on
            // the host settings.
            if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, assumeUtc, out parsed)
                && parsed.Year >= 2001)
            {
                utcDateTime = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                isoUtc = utcDateTime.ToString("o", CultureInfo.InvariantCulture);
                return true;
            }

            // All four attempts failed or gave a year before 2001.
            return false;
        }

        public static string NormalizeTimestampToUtcIso(string input, string fallbackIso = null)
        {
            string normalized;
            DateTime utc;
            // Wraps TryNormalizeTimestampUtc and returns fallbackIso, null by default, when
            // parsing fails; SyncAsync passes the epoch constant.
            if (TryNormalizeTimestampUtc(input, out utc, out normalized))
            {
                return normalized;
            }

            return fallbackIso;
        }

        /// <summary>Start watermark sonrası tam katalog sırasında kaçan delta'ları çeker.</summary>
        public async Task<ProductBootstrapResult> CatchUpDuringFullCatalogAsync(
            string sinceWatermark,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null watermark becomes empty and fails normalisation, so the catch-up is refused
            // before any request.
            string since = (sinceWatermark ?? string.Empty).Trim();
            DateTime sinceUtcParsed;
            string sinceNormalized;
            if (!TryNormalizeTimestampUtc(since, out sinceUtcParsed, out sinceNormalized)
                || sinceUtcParsed.Year < 2001)
            {
                CatalogBootstrapFileLog.AppendLine("FULL catch-up refused: start watermark missing");
                return ProductBootstrapResult.Fail("Tam katalog başlangıç damgası yok; artımlı yakalama yapılmadı.");
            }

            // The normalised form replaces the input for every request. It is written to
            // ProductsFullSyncStartUtc when it differs from the given text, for example an input
            // with surrounding spaces or an offset.
            since = sinceNormalized;
            if (!string.IsNullOrWhiteSpace(sinceWatermark)
                && !string.Equals(since, sinceWatermark, StringComparison.Ordinal))
            {
                _settings.Upsert("ProductsFullSyncStartUtc", since);
            }

            // Unlike SyncAsync, the stored version is checked before settings, and a missing
            // version is a failure here rather than null.
            long? sinceVersion = ReadStoredChangeVersion();
            if (!sinceVersion.HasValue)
            {
                CatalogBootstrapFileLog.AppendLine("FULL catch-up refused: CT version missing");
                return ProductBootstrapResult.Fail("Change Tracking imleci yok; artımlı yakalama yapılmadı.");
            }

            if (!CanSync)
            {
                return ProductBootstrapResult.Fail("Bulut API ayarları eksik.");
            }

            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings).TrimEnd('/');
            string employeeId = (_settings.GetValue("ActiveEmployeeId", null) ?? string.Empty).Trim();
            Guid? afterId = null;
            ProductChangesEnvelope lastEnvelope = null;
            var bootstrap = new ProductBootstrapService();
            int mappedTotal = 0;
            int pages = 0;
            const int limit = ProductCatalogPaging.DefaultPageSize;

            // This runs the same paging loop as SyncAsync with stricter rules: hasMore without
            // afterId and requiresFullResync both fail. This method writes neither
            // ProductsLastSyncUtc nor ProductsLastChangeVersion.
            using (HttpClient http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(90)))
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string url = ProductCatalogPaging.BuildChangesUrl(baseUrl, since, limit, afterId, sinceVersion);
                    if (employeeId.Length > 0)
                    {
                        url += "&employeeId=" + Uri.EscapeDataString(employeeId);
                    }

                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        CloudApiSettings.ApplyAuthHeaders(req, _settings);
                        using (HttpResponseMessage res = await http.SendAsync(req, cancellationToken)
                            .ConfigureAwait(false))
                        {
                            string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Unlike SyncAsync, no connection-reset check runs on failure and the
                            // body is not logged.
                            if (!res.IsSuccessStatusCode)
                            {
                                CatalogBootstrapFileLog.AppendLine(
                                    "FULL catch-up HTTP " + (int)res.StatusCode);
                                return ProductBootstrapResult.Fail(
                                    "Artımlı yakalama başarısız: HTTP " + (int)res.StatusCode);
                            }

                            ProductChangesEnvelope envelope;
                            if (!CloudApiJson.TryDeserialize(body, out envelope) || envelope == null)
                            {
                                return ProductBootstrapResult.Fail("Artımlı yakalama yanıtı okunamadı.");
                            }

                            lastEnvelope = envelope;

                            if (!ProductChangeTrackingProtocol.ResponseHasChangeTracking(
                                    envelope.NextChangeVersion,
                                    envelope.ChangeTracking,
                                    envelope.RequiresFullResync))
                            {
                                return ProductBootstrapResult.Fail(
                                    "Bulut API Change Tracking (nextChangeVersion) döndürmedi. " +
                                    "Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin.");
                            }

                            // The cursors are not reset here; the failure message tells the caller
                            // that catalog cleanup was skipped.
                            if (envelope.RequiresFullResync)
                            {
                                CatalogBootstrapFileLog.AppendLine("FULL catch-up requiresFullResync");
                                return ProductBootstrapResult.Fail(
                                    "Artımlı yakalama tam senkron istedi; katalog temizliği yapılmadı.");
                            }

                            List<ProductChangeApiRow> rows = envelope.Data ?? new List<ProductChangeApiRow>();
                            pages++;
                            // IDs of this page in "D" format, collected in the same order as the
                            // mapped rows.
                            var pageProductIds = new List<string>();
                            if (rows.Count > 0)
                            {
                                var dtos = new List<ProductChangeDto>();
                                foreach (ProductChangeApiRow row in rows)
                                {
                                    if (row == null || row.ProductId == Guid.Empty)
                                    {
                                        continue;
                                    }

                                    dtos.Add(MapRow(row));
                                    pageProductIds.Add(row.ProductId.ToString("D"));
                                }

                                mappedTotal += dtos.Count;
                                // Persist metrics are discarded here; only the count of mapped
                                // rows reaches the result.
                                bootstrap.ApplyProductChangesOnly(dtos);
                                // Adds this page's product IDs to the seen list kept by
                                // CatalogFullSyncProgress; an empty page adds nothing.
                                CatalogFullSyncProgress.AppendSeen(pageProductIds);
                            }

                            CatalogBootstrapFileLog.AppendLine(
                                "FULL catch-up page=" + pages.ToString(CultureInfo.InvariantCulture)
                                + " count=" + rows.Count.ToString(CultureInfo.InvariantCulture)
                                + " hasMore=" + envelope.HasMore);

                            if (!envelope.HasMore)
                            {
                                break;
                            }

                            // Unlike SyncAsync, a missing afterId while more pages remain ends the
                            // catch-up with a failure.
                            if (!envelope.AfterId.HasValue || envelope.AfterId.Value == Guid.Empty)
                            {
                                CatalogBootstrapFileLog.AppendLine("FULL catch-up hasMore without afterId");
                                return ProductBootstrapResult.Fail(
                                    "Artımlı yakalama sayfası tamamlanmadı; katalog temizliği yapılmadı.");
                            }

                            // Same stall guard as SyncAsync: an unchanged afterId would repeat the
                            // same request.
                            if (afterId.HasValue && afterId.Value == envelope.AfterId.Value)
                            {
                                CatalogBootstrapFileLog.AppendLine("FULL catch-up cursor stalled");
                                return ProductBootstrapResult.Fail(
                                    "Artımlı yakalama ilerlemedi; katalog temizliği yapılmadı.");
                            }

                            afterId = envelope.AfterId;
                        }
                    }
                }
            }

            if (lastEnvelope == null)
            {
                return ProductBootstrapResult.Fail("Artımlı yakalama yanıtı boş; katalog temizliği yapılmadı.");
            }

            CatalogBootstrapFileLog.AppendLine(
                "FULL catch-up success pages=" + pages.ToString(CultureInfo.InvariantCulture)
                + " products=" + mappedTotal.ToString(CultureInfo.InvariantCulture));

            return ProductBootstrapResult.Ok(0, mappedTotal);
        }

        private static void AddMetrics(CatalogPersistMetrics target, CatalogPersistMetrics add)
        {
            // Either side being null makes this a no-op.
            if (target == null || add == null)
            {
                return;
            }

            // Counters are summed field by field across pages.
            target.ProductsInserted += add.ProductsInserted;
            target.ProductsUpdated += add.ProductsUpdated;
            target.ProductsSkippedUnchanged += add.ProductsSkippedUnchanged;
            target.ProductsSkippedNoGroup += add.ProductsSkippedNoGroup;
            target.SkippedProductsEmptyId += add.SkippedProductsEmptyId;
            target.AlternativeBarcodesSynced += add.AlternativeBarcodesSynced;
            target.ProductsDeferred += add.ProductsDeferred;
            // Keeps the earliest deferred time across pages: pages with 10:00Z and 09:30Z leave
            // 09:30Z, and a page without one keeps the existing value.
            if (add.OldestDeferredCloudUtc.HasValue
                && (!target.OldestDeferredCloudUtc.HasValue
                    || add.OldestDeferredCloudUtc.Value < target.OldestDeferredCloudUtc.Value))
            {
                target.OldestDeferredCloudUtc = add.OldestDeferredCloudUtc;
            }
        }

        public void ResetCursor()
        {
            // Writes empty strings to both cursor keys rather than removing them. SyncAsync calls
            // this when the server asks for a full resync.
            _settings.Upsert("ProductsLastSyncUtc", string.Empty);
            _settings.Upsert("ProductsLastChangeVersion", string.Empty);
        }

        /// <summary>CT protokolünün sunucu imlecini yoklar (uyumsuzsa null).</summary>
        public async Task<string> ProbeServerCursorAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ProductChangeTrackingProbe probe = await ProbeChangeTrackingAsync(cancellationToken)
                .ConfigureAwait(false);
            // Null when settings are missing, the request fails, the body cannot be read or the
            // server lacks change tracking; a blank cursor also maps to null.
            if (probe == null || !probe.Compatible)
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(probe.Cursor) ? null : probe.Cursor;
        }

        /// <summary>
        /// Gelecek tarihli since ile Change Tracking desteğini ve imleci yoklar; saklanan CT sürümünü günceller.
        /// </summary>
        public async Task<ProductChangeTrackingProbe> ProbeChangeTrackingAsync(
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The same result object is returned on every path, with Error set on each failure.
            var result = new ProductChangeTrackingProbe();
            if (!CanSync)
            {
                result.Error = "Bulut API ayarları eksik.";
                return result;
            }

            string baseUrl = CloudApiSettings.GetCloudBaseUrl(_settings).TrimEnd('/');
            // A since far in the future, paired with sinceVersion=0 and limit=1, keeps the
            // response to at most one row while the server still reports its change-tracking
            // fields.
            string since = Uri.EscapeDataString("2099-01-01T00:00:00Z");
            // Built directly rather than through BuildChangesUrl, so no employeeId or afterId is
            // sent.
            string url = baseUrl + "/api/pos-sync/products/changes?since=" + since
                + "&sinceVersion=0&limit=1";

            using (HttpClient http = CloudHttpClientFactory.Create(TimeSpan.FromSeconds(30)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                CloudApiSettings.ApplyAuthHeaders(req, _settings);
                using (HttpResponseMessage res = await http.SendAsync(req, cancellationToken)
                    .ConfigureAwait(false))
                {
                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // HttpOk is recorded before the status check, so it is false on a non-success
                    // response.
                    result.HttpOk = res.IsSuccessStatusCode;
                    if (!res.IsSuccessStatusCode)
                    {
                        result.Error = "HTTP " + (int)res.StatusCode;
                        return result;
                    }

                    ProductChangesEnvelope envelope;
                    if (!CloudApiJson.TryDeserialize(body, out envelope) || envelope == null)
                    {
                        result.Error = "Yanıt okunamadı.";
                        return result;
                    }

                    // Set even when the response turns out to be incompatible.
                    result.NextChangeVersion = envelope.NextChangeVersion;
                    result.Compatible = ProductChangeTrackingProtocol.ResponseHasChangeTracking(
                        envelope.NextChangeVersion,
                        envelope.ChangeTracking,
                        envelope.RequiresFullResync);

                    if (!result.Compatible)
                    {
                        result.Error = "Bulut API Change Tracking (nextChangeVersion) döndürmedi. " +
                            "Güvensiz zaman damgası senkronu kullanılmadı. API sürümünü güncelleyin.";
                        return result;
                    }

                    // Side effect: a compatible probe overwrites ProductsLastChangeVersion with
                    // the server's next version, when one is given. A later SyncAsync then
                    // requests changes from that version.
                    StoreChangeVersion(envelope);

                    // Cursor order is nextCursor, then serverUtc. It is normalised to ISO UTC when
                    // parseable, otherwise kept as given apart from trimming.
                    string cursor = FirstCursor(envelope);
                    DateTime utcParsed;
                    string normalized;
                    if (TryNormalizeTimestampUtc(cursor, out utcParsed, out normalized))
                    {
                        cursor = normalized;
                    }

                    result.Cursor = string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim();
                    return result;
                }
            }
        }

        private string ResolveCursor(ProductChangesEnvelope envelope, CatalogPersistMetrics metrics)
        {
            // Priority: the oldest deferred time when changes were deferred, then the server
            // cursor, then the newest row UpdatedAt.
            string apiCursor = FirstCursor(envelope);
            if (metrics != null
                && metrics.ProductsDeferred > 0
                && metrics.OldestDeferredCloudUtc.HasValue)
            {
                SyncPerfLog.Write(
                    "[PRODUCT-REALTIME-SYNC]",
                    "defer-hold deferred=" + metrics.ProductsDeferred.ToString(CultureInfo.InvariantCulture));
                return metrics.OldestDeferredCloudUtc.Value.ToString("o", CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(apiCursor))
            {
                return apiCursor.Trim();
            }

            // Reached only when the server gave neither nextCursor nor serverUtc.
            List<ProductChangeApiRow> rows = envelope?.Data;
            if (rows == null || rows.Count == 0)
            {
                return null;
            }

            DateTime max = DateTime.MinValue;
            bool any = false;
            foreach (ProductChangeApiRow row in rows)
            {
                // Rows without a date are ignored for the cursor.
                if (row == null || row.UpdatedAt == default(DateTime))
                {
                    continue;
                }

                // Zoned values are converted to UTC, while an Unspecified value is taken as
                // already UTC. For example, rows at 10:00Z and 10:05Z give "...10:05:00.0000000Z".
                DateTime u = row.UpdatedAt.Kind != DateTimeKind.Unspecified
                    ? row.UpdatedAt.ToUniversalTime()
                    : DateTime.SpecifyKind(row.UpdatedAt, DateTimeKind.Utc);
                if (!any || u > max)
                {
                    max = u;
                }

                any = true;
            }

            // No dated rows means no cursor, and the caller then keeps the stored timestamp.
            if (!any)
            {
                return null;
            }

            return max.ToString("o", CultureInfo.InvariantCulture);
        }

        private long? ReadStoredChangeVersion()
        {
            long parsed;
            // Parsing is left to ProductChangeTrackingProtocol.TryParseVersion; any value it
            // rejects counts as no version.
            if (!ProductChangeTrackingProtocol.TryParseVersion(
                    _settings.GetValue("ProductsLastChangeVersion", null),
                    out parsed))
            {
                return null;
            }

            return parsed;
        }

        private void StoreChangeVersion(ProductChangesEnvelope envelope)
        {
            // A missing envelope or version leaves the stored version as it was.
            if (envelope == null || !envelope.NextChangeVersion.HasValue)
            {
                return;
            }

            // Invariant culture keeps the stored digits free of culture-specific grouping.
            _settings.Upsert(
                "ProductsLastChangeVersion",
                envelope.NextChangeVersion.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static string FirstCursor(ProductChangesEnvelope envelope)
        {
            if (envelope == null)
            {
                return null;
            }

            // A blank nextCursor falls through to serverUtc, which may itself be null.
            if (!string.IsNullOrWhiteSpace(envelope.NextCursor))
            {
                return envelope.NextCursor;
            }

            return envelope.ServerUtc;
        }

        private static int CountActiveProducts()
        {
            try
            {
                using (SqliteConnection conn = LocalDbContext.CreateOpenConnection())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // A NULL IsActive counts as active.
                    cmd.CommandText = "SELECT COUNT(1) FROM Products WHERE COALESCE(IsActive, 1) != 0;";
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch
            {
                // Any exception while opening or querying yields 0, so a 0 in the log can mean an
                // empty table or a failed query.
                return 0;
            }
        }

        private static ProductChangeDto MapRow(ProductChangeApiRow r)
        {
            // Deleted rows are mapped as inactive, and an empty CategoryId becomes null. Blank
            // code and unit become null, others are trimmed. A missing UpdatedAt is stamped with
            // the current UTC time.
            return new ProductChangeDto
            {
                ProductId = r.ProductId.ToString("D"),
                ProductName = r.ProductName ?? string.Empty,
                Barcode = r.Barcode,
                Code = string.IsNullOrWhiteSpace(r.Code) ? null : r.Code.Trim(),
                CategoryId = r.CategoryId.HasValue && r.CategoryId.Value != Guid.Empty
                    ? r.CategoryId.Value.ToString("D")
                    : null,
                SalePrice = r.SalePrice,
                SalePrice2 = r.SalePrice2,
                SalePrice3 = r.SalePrice3,
                VatRate = r.VatRate,
                StockQuantity = r.StockQuantity,
                IsActive = r.IsActive && !r.IsDeleted,
                IsDeleted = r.IsDeleted,
                IsScaleProduct = r.IsScaleProduct,
                AutoScaleEnabled = r.AutoScaleEnabled,
                Unit = string.IsNullOrWhiteSpace(r.UnitName) ? null : r.UnitName.Trim(),
                AlternativeBarcodes = r.AlternativeBarcodes,
                UpdatedAt = r.UpdatedAt != default(DateTime)
                    ? r.UpdatedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
                    : DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// JSON shape of the changes endpoint response, read by CloudApiJson.TryDeserialize in all
        /// three network methods.
        /// </summary>
        private sealed class ProductChangesEnvelope
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("data")]
            public List<ProductChangeApiRow> Data { get; set; }

            [JsonProperty("nextCursor")]
            public string NextCursor { get; set; }

            [JsonProperty("serverUtc")]
            public string ServerUtc { get; set; }

            /// <summary>
            /// Drives the paging loops together with AfterId; it is false when the key is absent.
            /// </summary>
            [JsonProperty("hasMore")]
            public bool HasMore { get; set; }

            [JsonProperty("afterId")]
            public Guid? AfterId { get; set; }

            /// <summary>
            /// Stored as ProductsLastChangeVersion when the cursors advance, and on a compatible
            /// probe.
            /// </summary>
            [JsonProperty("nextChangeVersion")]
            public long? NextChangeVersion { get; set; }

            [JsonProperty("changeTracking")]
            public bool ChangeTracking { get; set; }

            /// <summary>
            /// SyncAsync resets both cursors and returns null on this flag, while the catch-up
            /// fails.
            /// </summary>
            [JsonProperty("requiresFullResync")]
            public bool RequiresFullResync { get; set; }
        }

        /// <summary>
        /// One changed product as sent by the server; MapRow turns it into a ProductChangeDto.
        /// </summary>
        private sealed class ProductChangeApiRow
        {
            [JsonProperty("productId")]
            public Guid ProductId { get; set; }

            [JsonProperty("barcode")]
            public string Barcode { get; set; }

            [JsonProperty("code")]
            public string Code { get; set; }

            [JsonProperty("productName")]
            public string ProductName { get; set; }

            [JsonProperty("categoryId")]
            public Guid? CategoryId { get; set; }

            [JsonProperty("salePrice")]
            public decimal SalePrice { get; set; }

            [JsonProperty("salePrice2")]
            public decimal SalePrice2 { get; set; }

            [JsonProperty("salePrice3")]
            public decimal SalePrice3 { get; set; }

            [JsonProperty("vatRate")]
            public decimal VatRate { get; set; }

            [JsonProperty("stockQuantity")]
            public decimal StockQuantity { get; set; }

            [JsonProperty("isActive")]
            public bool IsActive { get; set; }

            [JsonProperty("isScaleProduct")]
            public bool IsScaleProduct { get; set; }

            /// <summary>
            /// A legacy "isWeighted" key feeds the same flag as "isScaleProduct". When both appear,
            /// the one read later wins, because Newtonsoft sets members in JSON order; the
            /// JsonProperty attribute makes it use this private setter.
            /// </summary>
            [JsonProperty("isWeighted")]
            private bool IsWeightedCompat { set { IsScaleProduct = value; } }

            [JsonProperty("autoScaleEnabled")]
            public bool AutoScaleEnabled { get; set; }

            [JsonProperty("unitName")]
            public string UnitName { get; set; }

            /// <summary>
            /// Besides being copied, this forces IsActive to false in MapRow.
            /// </summary>
            [JsonProperty("isDeleted")]
            public bool IsDeleted { get; set; }

            [JsonProperty("alternativeBarcodes")]
            public List<PosSyncAlternativeBarcodeDto> AlternativeBarcodes { get; set; }

            /// <summary>
            /// A missing key leaves default(DateTime), which MapRow replaces with the current time
            /// and ResolveCursor skips.
            /// </summary>
            [JsonProperty("updatedAt")]
            public DateTime UpdatedAt { get; set; }
        }
    }
}
